using UnityEngine.SceneManagement;

namespace Entanglement.Network
{
    /// <summary>
    /// The host's level loads go to its clients, who load them through the scene gate and report
    /// ready once the level is in.
    /// </summary>
    public static class LevelChangeAnnouncer
    {
        /// <summary>
        /// On the host in a lobby: tells every client the level being loaded. Loading the level
        /// already shown is a reload.
        /// </summary>
        public static void Announce(int sceneIndex)
        {
            if (!Node.isServer || !SteamIntegration.hasLobby)
                return;
            bool reload = sceneIndex == SceneManager.GetActiveScene().buildIndex;
            Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, Message(sceneIndex, reload));
        }

        /// <summary>
        /// Tells a user who just joined the level the host is on.
        /// </summary>
        public static void SendCurrent(long userId)
        {
            Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, Message(SceneManager.GetActiveScene().buildIndex, false));
        }

        /// <summary>
        /// The build index of a level name, or -1 when there is none.
        /// </summary>
        public static int ResolveSceneIndex(string sceneName)
        {
            return SceneUtility.GetBuildIndexByScenePath(sceneName);
        }

        /// <summary>
        /// A level is in: a client that loaded the host's level reports ready, so the host replays
        /// the world to it.
        /// </summary>
        public static void OnSceneWasInitialized(int buildIndex)
        {
            if (Client.instance != null)
                Client.instance.currentScene = buildIndex;
            if (!Patching.ClientSceneGate.IsNetworkLoadPending)
                return;
            Patching.ClientSceneGate.Clear();
            Client.instance.pendingScene = -1;
            var ready = NetworkMessage.CreateMessage(BuiltInMessageType.ClientReady, new EmptyMessageData());
            if (SteamIntegration.hasLobby && !Node.isServer)
                Node.activeNode?.BroadcastMessage(NetworkChannel.Reliable, ready.GetBytes());
        }

        private static byte[] Message(int sceneIndex, bool reload)
        {
            return NetworkMessage.CreateMessage(BuiltInMessageType.LevelChange,
                new LevelChangeMessageData { sceneIndex = (byte)sceneIndex, sceneReload = reload }).GetBytes();
        }
    }
}
