/*
 * Keeps the host's ban list in memory and in a text file. The first read of bannedUsers loads the
 * file, and each ban or unban rewrites the whole file from the list.
 */
using System.Collections.Generic;
using System.IO;
using MelonLoader;

namespace Entanglement.Network
{
    /// <summary>
    /// The players the host refuses, saved to UserData/EntanglementBans.txt as "id name" lines.
    /// </summary>
    public static class BanList
    {
        private static List<(long, string)> bans;

        public static List<(long, string)> bannedUsers
        {
            get
            {
                // Loaded once, on first use; a missing file gives an empty list rather than null.
                if (bans == null)
                    Load();
                return bans;
            }
        }

        private static string FilePath => Path.Combine(MelonUtils.UserDataDirectory, "EntanglementBans.txt");

        public static bool IsBanned(long userId)
        {
            return bannedUsers.Exists(ban => ban.Item1 == userId);
        }

        public static void BanUser(long userId, string name)
        {
            // Banning an id that is already listed leaves both the list and the file untouched.
            if (IsBanned(userId))
                return;
            bannedUsers.Add((userId, name));
            Save();
        }

        public static void UnbanUser(long userId, string name)
        {
            bannedUsers.RemoveAll(ban => ban.Item1 == userId);
            Save();
        }

        private static void Load()
        {
            bans = new List<(long, string)>();
            if (!File.Exists(FilePath))
                return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                // The id ends at the first space, so a name may hold spaces: "42 Some Name" gives
                // (42, "Some Name"). A line with no space, a leading space or a non-numeric id is
                // skipped.
                int space = line.IndexOf(' ');
                if (space > 0 && long.TryParse(line.Substring(0, space), out long id))
                    bans.Add((id, line.Substring(space + 1)));
            }
        }

        private static void Save()
        {
            var lines = new List<string>();
            foreach (var ban in bannedUsers)
                lines.Add(ban.Item1 + " " + ban.Item2);
            // Creates the UserData folder when it is absent, because WriteAllLines does not create
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }
    }
}
