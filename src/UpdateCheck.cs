using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Entanglement.UI;

namespace Entanglement
{
    /// <summary>
    /// Warns on the console (and as a little on-screen tag) when a newer build
    /// is up on Thunderstore than the one running, and reports back if you're current.
    /// Grabs the latest version off Thunderstore's public package endpoint on a
    /// background thread, and logs a warning if the network isn't there.
    /// </summary>
    public static class UpdateCheck
    {
        private static string packageUrl => Sync.SyncPrefs.ThunderstoreBase + "/api/experimental/package/talrolix/Entanglement_Redux/";

        private static string pendingMessage;
        private static int started;

        public static void Start()
        {
            // Only the first call starts a thread, and later calls return at once.
            if (Interlocked.Exchange(ref started, 1) != 0) return;

            // As a background thread it doesn't keep the game alive at exit.
            var thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "EntanglementUpdateCheck"
            };
            thread.Start();
        }

        /// <summary>Interface thread: show anything the background check has stashed.</summary>
        public static void Tick()
        {
            // Taking the message and clearing it in one step means each notice shows once, even
            // when the check finishes mid-frame.
            var msg = Interlocked.Exchange(ref pendingMessage, null);
            if (!string.IsNullOrEmpty(msg))
                GameNotify.Show(msg, 8f);
        }

        private static void Run()
        {
            try
            {
                using var handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
                using var http = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(8)
                };

                var json = http.GetStringAsync(packageUrl).GetAwaiter().GetResult();

                var latest = ReadLatestVersion(json);
                if (string.IsNullOrEmpty(latest))
                {
                    EntangleLogger.Warn("Thunderstore didn't return a version for Entanglement Redux.");
                    return;
                }

                // Version.TryParse accepts only two to four dot-separated numbers, so a tag like
                // "1.2.0-beta" lands here. Note "1.2" sorts below "1.2.0".
                if (!Version.TryParse(EntanglementMod.VersionString, out var current) ||
                    !Version.TryParse(latest, out var newest))
                {
                    EntangleLogger.Warn($"Couldn't compare versions (yours {EntanglementMod.VersionString}, Thunderstore {latest}).");
                    return;
                }

                // This compares the numbers part by part, so 1.10.0 is newer than 1.9.0.
                var cmp = current.CompareTo(newest);
                if (cmp < 0)
                {
                    var msg = $"Entanglement Redux is out of date. Yours: {current}. Latest: {newest}.";
                    EntangleLogger.Warn(msg);
                    pendingMessage = msg;
                }
                else if (cmp == 0)
                    EntangleLogger.Log($"You're on the latest Entanglement Redux ({current}).", ConsoleColor.White);
                else
                    EntangleLogger.Log($"This build ({current}) is newer than Thunderstore ({newest}).", ConsoleColor.White);
            }
            catch (Exception e)
            {
                // This also catches the 8-second timeout, and only the exception's type name is
                // logged.
                EntangleLogger.Warn($"Couldn't reach Thunderstore to check for an update ({e.GetType().Name}).");
            }
        }

        /// <summary>
        /// Pulls "version_number" out of the "latest" object in the API's JSON reply
        /// without dragging in a JSON library just for this one line.
        /// </summary>
        private static string ReadLatestVersion(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;

            var latestAt = json.IndexOf("\"latest\"", StringComparison.Ordinal);
            if (latestAt < 0) return null;

            const string key = "\"version_number\":\"";
            // The search starts after "latest" so that an earlier version_number elsewhere in the
            // reply is never picked. The key has no space after the colon, so this relies on
            // compact JSON.
            var keyAt = json.IndexOf(key, latestAt, StringComparison.Ordinal);
            if (keyAt < 0) return null;

            var start = keyAt + key.Length;
            // The first quote after the value ends it, so "version_number":"1.4.2" yields 1.4.2.
            var end = json.IndexOf('"', start);
            if (end < 0) return null;

            return json.Substring(start, end - start);
        }
    }
}
