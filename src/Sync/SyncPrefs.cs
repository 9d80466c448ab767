using MelonLoader;

namespace Entanglement.Sync
{
    /// <summary>
    /// The saved file sync settings. Each end honours its own: a player with a kind turned off neither
    /// asks for nor hands out files of that kind.
    /// </summary>
    public static class SyncPrefs
    {
        private static readonly MelonPreferences_Category category = MelonPreferences.CreateCategory("EntanglementSync");

        public static readonly MelonPreferences_Entry<bool> itemSyncEnabled = category.CreateEntry("itemSyncEnabled", true, "Custom items");
        public static readonly MelonPreferences_Entry<bool> playermodelSyncEnabled = category.CreateEntry("playermodelSyncEnabled", true, "Player models");
        public static readonly MelonPreferences_Entry<bool> mapSyncEnabled = category.CreateEntry("mapSyncEnabled", true, "Custom maps");
        /// <summary>
        /// While on, a file that arrives waits on the downloads page until accepted.
        /// </summary>
        public static readonly MelonPreferences_Entry<bool> requireDownloadConsent = category.CreateEntry("requireDownloadConsent", true, "Ask first");
        /// <summary>
        /// Larger files are refused as they are announced.
        /// </summary>
        public static readonly MelonPreferences_Entry<int> maxSyncSizeKB = category.CreateEntry("maxSyncSizeKB", 100 * 1024, "Max size (KB)");
        public static readonly MelonPreferences_Entry<string> blockedUsers = category.CreateEntry("blockedUsers", "", "Blocked users",
            "Steam ids, comma separated, whose files and requests are refused.");
        /// <summary>
        /// The base address of Thunderstore's catalogue, package, download and update-check URLs.
        /// </summary>
        public static readonly MelonPreferences_Entry<string> thunderstoreUrl = category.CreateEntry("thunderstoreUrl", "https://thunderstore.io", "Thunderstore address");

        public static string ThunderstoreBase => thunderstoreUrl.Value.TrimEnd('/');

        /// <summary>
        /// Whether the user is on the saved block list.
        /// </summary>
        public static bool IsUserBlocked(long userId)
        {
            foreach (string id in blockedUsers.Value.Split(','))
                if (id.Trim() == userId.ToString())
                    return true;
            return false;
        }
    }
}
