using System.Collections.Generic;
using Steamworks;

namespace Entanglement.Sync
{
    /// <summary>
    /// The Thunderstore packages a lobby needs: the host lists its own in the lobby data, and a
    /// joiner offers itself those it lacks, code mods apart from content.
    /// </summary>
    public static class ModDependency
    {
        /// <summary>
        /// The lobby data key of the host's packages: author/name/version, separated by ';'.
        /// </summary>
        public const string LobbyKey = "ts_packages";

        private static readonly List<ThunderstorePackage> missingMods = new List<ThunderstorePackage>();
        private static readonly List<ThunderstorePackage> missingContent = new List<ThunderstorePackage>();

        /// <summary>
        /// The content packages the last checked lobby needs and we lack.
        /// </summary>
        public static int MissingContentCount => missingContent.Count;

        /// <summary>
        /// The host's packages as its lobby lists them.
        /// </summary>
        public static string LobbyValue()
        {
            var entries = new List<string>();
            foreach (var package in Thunderstore.GetIndexedPackages())
                entries.Add(package.author + "/" + package.name + "/" + package.version);
            return string.Join(";", entries);
        }

        /// <summary>
        /// Compares the lobby's packages with ours. False with the reason when code mods are missing;
        /// missing content is counted in MissingContentCount.
        /// </summary>
        public static bool TryValidateLobbyMods(CSteamID lobby, out string error)
        {
            missingMods.Clear();
            missingContent.Clear();
            foreach (string entry in SteamMatchmaking.GetLobbyData(lobby, LobbyKey).Split(';'))
            {
                string[] parts = entry.Split('/');
                if (parts.Length != 3 || !Thunderstore.IsToken(parts[0]) || !Thunderstore.IsToken(parts[1]) || !Thunderstore.IsToken(parts[2]))
                    continue;
                var package = new ThunderstorePackage { author = parts[0], name = parts[1], version = parts[2], displayName = parts[1] };
                if (Thunderstore.HasInstalledVersion(package.author, package.name, package.version, out _))
                    continue;
                // The code-mod libraries are the packages GuessCategory files under Custom1.
                if (Thunderstore.GuessCategory(package) == FileTransferCategory.Custom1)
                    missingMods.Add(package);
                else
                    missingContent.Add(package);
            }
            var names = new List<string>();
            foreach (var package in missingMods)
                names.Add(package.name);
            error = names.Count > 0 ? "The host runs mods you lack: " + string.Join(", ", names) : null;
            return names.Count == 0;
        }

        /// <summary>
        /// Offers the missing code mods for install; the number offered.
        /// </summary>
        public static int DownloadMissingFromThunderstore()
        {
            foreach (var package in missingMods)
                Thunderstore.OfferPackage(0L, package, FileTransferCategory.Custom1, "", "", true);
            return missingMods.Count;
        }

        /// <summary>
        /// Offers the missing content, unpacked where its kind goes; the number offered.
        /// </summary>
        public static int OfferMissingContent()
        {
            foreach (var package in missingContent)
                Thunderstore.OfferPackage(0L, package, Thunderstore.GuessCategory(package), "", "", false);
            return missingContent.Count;
        }
    }
}
