using System;
using MelonLoader;
using Entanglement.Data;
using Entanglement.UI;

namespace Entanglement
{
    /// <summary>
    /// The class the mod loader starts: it calls each part at start, every frame, on level load and
    /// at quit.
    /// </summary>
    public class EntanglementMod : MelonMod
    {
        public static EntanglementMod Instance;

        public static readonly string VersionString = EntanglementVersion.versionMajor + "." + EntanglementVersion.versionMinor + "." + EntanglementVersion.versionPatch;

        public override void OnApplicationStart()
        {
            Instance = this;
            // Steamworks.NET must be resolvable before any method that names a Steam type is compiled.
            SteamworksEmbed.HookResolve();
            EntangleLogger.Log("Entanglement " + VersionString + " (" + EntanglementVersion.BuildTag + ")", ConsoleColor.Cyan);
            ChecksumTool.CalculateMod();
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            GameNotify.OnSceneWasInitialized();
        }

        public override void OnUpdate()
        {
            GameNotify.Tick();
        }
    }
}
