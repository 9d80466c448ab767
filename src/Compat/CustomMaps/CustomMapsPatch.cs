using System.IO;
using Entanglement.Network;
using CustomMaps;
using HarmonyLib;
using MelonLoader;

namespace Entanglement.Compat.CustomMaps
{
    /// <summary>
    /// The custom-maps mod, when it is there: a host publishes the custom map it loads.
    /// </summary>
    [OptionalAssemblyTarget("CustomMaps")]
    public static class CustomMapsPatch
    {
        public static readonly string customMapsPath = Path.Combine(MelonUtils.UserDataDirectory, "CustomMaps");

        /// <summary>
        /// The file of the custom map loaded last, or null.
        /// </summary>
        public static string currentMap;

        /// <summary>
        /// Called by OptionalAssemblyPatch when the mod is installed.
        /// </summary>
        public static void Init()
        {
            EntanglementMod.Instance.HarmonyInstance.Patch(AccessTools.Method(typeof(MapLoader), nameof(MapLoader.LoadMap)),
                postfix: new HarmonyMethod(typeof(CustomMapsPatch), nameof(LoadMapPostfix)));
        }

        private static void LoadMapPostfix(string path)
        {
            currentMap = Path.GetFileName(path);
            Server.instance?.UpdateLobbyConfig();
        }
    }
}
