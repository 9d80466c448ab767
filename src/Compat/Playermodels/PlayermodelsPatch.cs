using System.IO;
using Entanglement.Network;
using HarmonyLib;
using MelonLoader;
using PlayerModels;

namespace Entanglement.Compat.Playermodels
{
    /// <summary>
    /// The player-model mod, when it is there: the model the local player puts on is announced to
    /// the lobby, and the others' models are put on their reps.
    /// </summary>
    [OptionalAssemblyTarget("PlayerModels")]
    public static class PlayermodelsPatch
    {
        public static readonly string playerModelsPath = Path.Combine(MelonUtils.UserDataDirectory, "PlayerModels");

        /// <summary>
        /// The local player's model file, or null while he wears his own body.
        /// </summary>
        public static string lastLoadedPath;

        private static bool patched;

        /// <summary>
        /// Called by OptionalAssemblyPatch when the mod is installed.
        /// </summary>
        public static void Init()
        {
            NetworkMessageRegistry.RegisterHandler(new LoadCustomPlayerMessageHandler());
            EntanglementMod.Instance.HarmonyInstance.Patch(AccessTools.Method(typeof(PlayerModelLoader), nameof(PlayerModelLoader.LoadPlayermodel)),
                postfix: new HarmonyMethod(typeof(PlayermodelsPatch), nameof(LoadPlayermodelPostfix)));
            patched = true;
        }

        private static void LoadPlayermodelPostfix(string path)
        {
            lastLoadedPath = path;
            Announce(false);
        }

        /// <summary>
        /// Tells the lobby which model the local player wears; with requestCallback each player
        /// answers with his own, as on joining.
        /// </summary>
        public static void Announce(bool requestCallback)
        {
            if (!patched || !SteamIntegration.hasLobby)
                return;
            var data = new LoadCustomPlayerMessageData
            {
                userId = SteamIntegration.currentUserId,
                requestCallback = requestCallback,
                modelPath = lastLoadedPath != null ? Path.GetFileName(lastLoadedPath) : ""
            };
            Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, NetworkMessage.CreateMessage(CompatMessageType.PlayerModel, data).GetBytes());
        }
    }
}
