using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Entanglement.Sync
{
    /// <summary>Maps a filename (or a mod's title) to the Thunderstore package it belongs to.</summary>
    /// <remarks>
    /// Two lookups:
    ///
    ///   1. THE INSTALLED PACKAGES. The mod managers unpack every package into
    ///      &lt;data&gt;/cache/&lt;author&gt;-&lt;name&gt;/&lt;version&gt;/, and every profile keeps an
    ///      &lt;author&gt;-&lt;name&gt;-state.yml per install, listing the files it deployed. Both are read,
    ///      along with the manifests inside the running profile.
    ///
    ///   2. THE CATALOG. The full package list carries the name, the author and the newest version,
    ///      so a title alone can resolve the package.
    ///
    /// Both are best-effort: an unknown file or title just answers "don't know".
    /// </remarks>
    public static class ThunderstoreIndex
    {
        /// <summary>Every Thunderstore package, newest version each. Public listing, no auth.</summary>
        private static string CatalogUrl => SyncPrefs.ThunderstoreBase + "/c/boneworks/api/v1/package/";

        /// <summary>How long a downloaded catalog is trusted before it is fetched again.</summary>
        private const double CatalogMaxAgeHours = 24.0;

        /// <summary>
        /// Guards files, online, onlineList, onlineState and localBuilt, because the warmup thread
        /// writes them while lookups read from other threads.
        /// </summary>
        private static readonly object gate = new object();

        // filename -> every place it was found (the same file can be left behind by several versions)
        private static readonly Dictionary<string, List<FileEntry>> files =
            new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);

        // "author/name" -> newest listed version, plus the list of packages, for titles
        private static readonly Dictionary<string, string> online = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled together with online in catalog order; online is its author/name index, and the
        /// first entry for a key wins in both.
        /// </summary>
        private static readonly List<ThunderstorePackage> onlineList = new List<ThunderstorePackage>();
        /// <summary>
        /// NotStarted, then Loading when Warmup starts, then Ready or Failed at the end of
        /// LoadOnline. Failed is never retried.
        /// </summary>
        private static OnlineState onlineState = OnlineState.NotStarted;

        private static bool localBuilt;

        /// <summary>Each mod manager's data folder for this game.</summary>
        public static readonly string[] ManagerGameFolders = BuildManagerGameFolders();

        /// <summary>
        /// Metadata that almost every package ships; indexing these names would make each of them
        /// ambiguous.
        /// </summary>
        private static readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "manifest.json", "icon.png", "readme.md", "changelog.md", "license", "license.txt", "license.md"
        };

        /// <summary>True once the package list has been loaded.</summary>
        public static bool OnlineReady
        {
            get
            {
                lock (gate) { return onlineState == OnlineState.Ready; }
            }
        }

        /// <summary>True while the package list has not been started or is still loading.</summary>
        public static bool OnlineLoading
        {
            get
            {
                // A caller that runs before Warmup sees "loading", not "failed".
                lock (gate) { return onlineState == OnlineState.Loading || onlineState == OnlineState.NotStarted; }
            }
        }

        // ------------------------------------------------------------------ building -----

        /// <summary>Start reading the installed packages and getting the package list, on a worker thread.</summary>
        /// <remarks>
        /// Nobody waits on this. Until <see cref="OnlineReady"/> is true, <see cref="TryName"/> and
        /// <see cref="TryKnowsPackage"/> answer "don't know".
        /// </remarks>
        public static void Warmup()
        {
            lock (gate)
            {
                // Warmup runs at most once per process, even after a failed load.
                if (onlineState != OnlineState.NotStarted) { return; }
                onlineState = OnlineState.Loading;
            }

            new Thread(() =>
            {
                try
                {
                    // a thread's exception is fatal. EnsureLocal scans disk; the manifests under the
                    // running profile can be anything a mod left there.
                    EnsureLocal();
                }
                catch (Exception e)
                {
                    EntangleLogger.Warn($"[Thunderstore] Could not index installed packages: {e.Message}");
                }

                // The catalog is loaded even when the disk scan threw.
                LoadOnline();
            })
            { IsBackground = true, Name = "EntanglementThunderstoreIndex" }.Start();
        }

        private static string[] BuildManagerGameFolders()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] managers =
            {
                Path.Combine(appData, "r2modmanPlus-local"),
                Path.Combine(appData, "r2modmanPlus"),
                Path.Combine(appData, "Thunderstore Mod Manager", "DataFolder")
            };

            List<string> folders = new List<string>();
            for (int i = 0; i < managers.Length; i++)
            {
                // Each manager keeps this game's data in a "Boneworks" subfolder.
                folders.Add(Path.Combine(managers[i], "Boneworks"));
            }
            return folders.ToArray();
        }

        /// <summary>Reads the installed packages (disk only, so cheap and fully synchronous).</summary>
        private static void EnsureLocal()
        {
            lock (gate)
            {
                if (localBuilt) { return; }
                // Set before scanning, so a concurrent TryFile returns at once and may read a
                // partly built index instead of scanning twice.
                localBuilt = true;
            }

            // Counted first so the log reports only names this scan added.
            int before = FileCount();

            // r2modmanPlus[-local], then the old Thunderstore Mod Manager's
            for (int i = 0; i < ManagerGameFolders.Length; i++)
            {
                string root = ManagerGameFolders[i];
                if (!Directory.Exists(root)) { continue; }
                IndexCache(Path.Combine(root, "cache"));
                IndexStates(Path.Combine(root, "profiles"));
            }

            // and whatever is in the running profile right now: the game's Mods folder (one level
            // above UserData) and UserData itself
            try
            {
                // The surrounding catch also covers a UserData path with no parent.
                IndexManifests(Path.Combine(Directory.GetParent(MelonLoader.MelonUtils.UserDataDirectory).FullName, "Mods"));
                IndexManifests(MelonLoader.MelonUtils.UserDataDirectory);
            }
            catch { }

            EntangleLogger.Log($"[Thunderstore] Indexed {FileCount() - before} file name(s) from installed packages.", ConsoleColor.White);
        }

        private static int FileCount()
        {
            lock (gate) { return files.Count; }
        }

        /// <summary>`cache` holds one folder per installed version: &lt;author&gt;-&lt;name&gt;/&lt;version&gt;/.</summary>
        private static void IndexCache(string cache)
        {
            if (!Directory.Exists(cache)) { return; }

            string[] nameDirs;
            try { nameDirs = Directory.GetDirectories(cache); }
            catch { return; }

            for (int i = 0; i < nameDirs.Length; i++)
            {
                // Folders that do not split into an author token and a dash-free name are not
                // packages in this layout.
                if (!SplitFullName(Path.GetFileName(nameDirs[i]), out string author, out string name)) { continue; }

                string[] versionDirs;
                try { versionDirs = Directory.GetDirectories(nameDirs[i]); }
                catch { continue; }

                for (int v = 0; v < versionDirs.Length; v++)
                {
                    string version = Path.GetFileName(versionDirs[v]);
                    if (!IsVersion(version)) { continue; }

                    // The folder carries no title, so displayName falls back to the package name.
                    ThunderstorePackage package = new ThunderstorePackage { author = author, name = name, version = version, displayName = name };
                    IndexFolder(versionDirs[v], package);
                }
            }
        }

        /// <summary>profiles/&lt;profile&gt;/&lt;author&gt;-&lt;name&gt;-state.yml lists everything that package deployed.</summary>
        private static void IndexStates(string profiles)
        {
            if (!Directory.Exists(profiles)) { return; }

            string[] states;
            try { states = Directory.GetFiles(profiles, "*-state.yml", SearchOption.AllDirectories); }
            catch { return; }

            for (int i = 0; i < states.Length; i++)
            {
                string scope = Path.GetFileName(states[i]);
                // For example, "SomeTeam-CoolMod-state.yml" becomes "SomeTeam-CoolMod"; the search
                // pattern guarantees the suffix.
                scope = scope.Substring(0, scope.Length - "-state.yml".Length);
                if (!SplitFullName(scope, out string author, out string name)) { continue; }

                // A state file has no version, so Add lets any versioned entry for the same
                // package replace this one.
                ThunderstorePackage package = new ThunderstorePackage { author = author, name = name, version = null, displayName = name };

                string[] lines;
                try { lines = File.ReadAllLines(states[i]); }
                catch { continue; }

                for (int l = 0; l < lines.Length; l++)
                {
                    // each entry's target (and source) is a full path inside the profile
                    int colon = lines[l].IndexOf(':');
                    if (colon < 0) { continue; }
                    string value = lines[l].Substring(colon + 1).Trim().Trim('\'', '"');
                    // Only values with a slash count as paths; other keys such as names or flags
                    // are skipped.
                    if (value.IndexOf('/') < 0 && value.IndexOf('\\') < 0) { continue; }

                    string fileName;
                    try { fileName = Path.GetFileName(value.Replace('/', Path.DirectorySeparatorChar)); }
                    catch { continue; }
                    // Requires a dot after the first character, so names without an extension and
                    // dotfiles are skipped.
                    if (fileName.IndexOf('.') <= 0) { continue; }

                    // Size -1 means unknown; such an entry never wins the size check in TryFile.
                    Add(fileName, package, -1L);
                }
            }
        }

        /// <summary>
        /// Every package under a folder that sits inside the running profile, found by its manifest.json.
        /// </summary>
        private static void IndexManifests(string root)
        {
            if (!Directory.Exists(root)) { return; }

            string[] manifests;
            try { manifests = Directory.GetFiles(root, "manifest.json", SearchOption.AllDirectories); }
            catch { return; }

            for (int i = 0; i < manifests.Length; i++)
            {
                try
                {
                    string folder = Path.GetDirectoryName(manifests[i]);
                    string json = File.ReadAllText(manifests[i]);

                    string name = ReadJsonString(json, "name");
                    string version = ReadJsonString(json, "version_number");

                    // the folder is <author>-<manifest name>. A manifest that won't give up both parts
                    // is skipped: better "unknown" than a wrong id
                    string author = null;
                    string folderName = Path.GetFileName(folder);
                    // For example, folder "SomeTeam-CoolMod" with manifest name "CoolMod" gives
                    // author "SomeTeam".
                    if (!string.IsNullOrEmpty(name) && folderName.EndsWith("-" + name, StringComparison.OrdinalIgnoreCase))
                    {
                        author = folderName.Substring(0, folderName.Length - name.Length - 1);
                    }
                    // A missing or malformed author, name or version skips the manifest.
                    if (!Thunderstore.IsToken(author) || !Thunderstore.IsToken(name) || !IsVersion(version)) { continue; }

                    IndexFolder(folder, new ThunderstorePackage { author = author, name = name, version = version, displayName = name });
                }
                catch { /* one odd manifest isn't worth more than skipping it */ }
            }
        }

        private static void IndexFolder(string folder, ThunderstorePackage package)
        {
            string[] files;
            try { files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories); }
            catch { return; }

            for (int f = 0; f < files.Length; f++)
            {
                string fileName = Path.GetFileName(files[f]);
                if (string.IsNullOrEmpty(fileName) || Skipped.Contains(fileName)) { continue; }

                // Stays -1 (unknown) when the file cannot be read.
                long size = -1L;
                try { size = new FileInfo(files[f]).Length; }
                catch { }

                Add(fileName, package, size);
            }
        }

        private static void Add(string fileName, ThunderstorePackage package, long size)
        {
            lock (gate)
            {
                if (!files.TryGetValue(fileName, out List<FileEntry> entries))
                {
                    entries = new List<FileEntry>();
                    files[fileName] = entries;
                }

                // same package, several versions left behind: keep the newest
                for (int i = 0; i < entries.Count; i++)
                {
                    ThunderstorePackage existing = entries[i].package;
                    if (!string.Equals(existing.author, package.author, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(existing.name, package.name, StringComparison.OrdinalIgnoreCase)) { continue; }

                    // the state file knows only the author/name, a cache folder knows the version
                    if (IsVersion(package.version) && (!IsVersion(existing.version) || CompareVersions(package.version, existing.version) > 0))
                    {
                        // A versioned entry replaces an unversioned or older one. Its size
                        // overwrites the old size only when known.
                        entries[i].package = package;
                        if (size >= 0L) { entries[i].size = size; }
                    }
                    else if (entries[i].size < 0L && size >= 0L)
                    {
                        entries[i].size = size;
                    }
                    // One entry per author/name for each file name; distinct packages sharing a
                    // name get separate entries.
                    return;
                }

                entries.Add(new FileEntry { package = package, size = size });
            }
        }

        // ------------------------------------------------------------------ lookup -----

        /// <summary>Which package does this (exact) file name belong to? False when it is unknown, or ambiguous.</summary>
        public static bool TryFile(string filePath, out ThunderstorePackage package)
        {
            package = default;
            if (string.IsNullOrEmpty(filePath)) { return false; }

            // Builds the local index on demand when Warmup has not; a failure just leaves it
            // smaller.
            try { EnsureLocal(); } catch { }

            string fileName = Path.GetFileName(filePath);
            long size = -1L;
            // Stays -1 when the path does not exist, for example a bare name. A shared name then
            // cannot be resolved.
            try { size = new FileInfo(filePath).Length; } catch { }

            lock (gate)
            {
                if (!files.TryGetValue(fileName, out List<FileEntry> entries) || entries.Count == 0) { return false; }
                // A single entry is returned without comparing sizes.
                if (entries.Count == 1) { package = entries[0].package; return true; }

                // share a name - disambiguate by size (an exact byte count, so not a guess), else stop
                int matches = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    if (size >= 0L && entries[i].size == size) { package = entries[i].package; matches++; }
                }
                // Two entries of the same size count as ambiguous, as does none matching.
                if (matches == 1) { return true; }

                package = default;
                EntangleLogger.Warn($"[Thunderstore] {entries.Count} packages have a file named {fileName}; can't tell which this one is.");
                return false;
            }
        }

        // --------------------------------------------------------------- the catalog -----

        private static string CatalogPath() => Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "Entanglement", "ts_catalog.txt");

        private static void LoadOnline()
        {
            bool loaded = false;

            try
            {
                string path = CatalogPath();
                // A cache younger than 24 hours is used as is; one written 25 hours ago is fetched
                // again.
                if (File.Exists(path) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalHours < CatalogMaxAgeHours)
                {
                    // An empty or unreadable cache leaves loaded false and falls through to the
                    // fetch.
                    loaded = ReadCatalogFile(path);
                }
            }
            catch { }

            if (!loaded)
            {
                try
                {
                    string json = Fetch();
                    int count = ParseCatalog(json);
                    // A response that parses to nothing leaves the cache file untouched and does
                    // not fall back to it.
                    if (count > 0)
                    {
                        WriteCatalogFile();
                        EntangleLogger.Log($"[Thunderstore] Thunderstore lists {count} BONEWORKS package(s).", ConsoleColor.White);
                    }
                }
                catch (Exception e)
                {
                    EntangleLogger.Warn($"[Thunderstore] Could not get the package list from Thunderstore: {e.Message}");
                    // When the fetch throws, the cache is used whatever its age.
                    try { if (File.Exists(CatalogPath())) { loaded = ReadCatalogFile(CatalogPath()); } } catch { }
                }
            }

            // Ready only depends on having at least one entry, from either source.
            lock (gate) { onlineState = online.Count > 0 ? OnlineState.Ready : OnlineState.Failed; }
        }

        private static string Fetch()
        {
            // With redirects off, a redirect response is a non-success status, so GetStringAsync
            // throws and the stale-cache fallback runs.
            System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                AllowAutoRedirect = false
            };

            using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(handler))
            {
                // This blocks only the warmup thread, never a lookup.
                http.Timeout = TimeSpan.FromSeconds(90);
                try { http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EntanglementRedux/2.1.0"); } catch { }
                return http.GetStringAsync(CatalogUrl).GetAwaiter().GetResult();
            }
        }

        private static int ParseCatalog(string json)
        {
            if (string.IsNullOrEmpty(json)) { return 0; }
            int count = 0;

            lock (gate)
            {
                // Matches the raw text instead of parsing JSON; only three-part versions are
                // recognised.
                var matches = VersionName.Matches(json);
                for (int i = 0; i < matches.Count; i++)
                {
                    // full_name is Author-Name-Version: three groups
                    string key = matches[i].Groups[1].Value + "/" + matches[i].Groups[2].Value;
                    // The first full_name per author/name wins; later ones, such as other versions
                    // of the same package, are ignored.
                    if (online.ContainsKey(key)) { continue; }

                    online[key] = matches[i].Groups[3].Value;
                    onlineList.Add(new ThunderstorePackage
                    {
                        author = matches[i].Groups[1].Value,
                        name = matches[i].Groups[2].Value,
                        version = matches[i].Groups[3].Value,
                        displayName = matches[i].Groups[2].Value
                    });
                    count++;
                }
            }

            return count;
        }

        private static bool ReadCatalogFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            int count = 0;

            lock (gate)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    // One line per package: author/name/version.
                    string[] parts = lines[i].Trim().Split('/');
                    // The slash separator holds because tokens and versions contain none;
                    // malformed lines are skipped.
                    if (parts.Length != 3 || !Thunderstore.IsToken(parts[0]) || !Thunderstore.IsToken(parts[1]) || !IsVersion(parts[2])) { continue; }

                    string key = parts[0] + "/" + parts[1];
                    if (online.ContainsKey(key)) { continue; }

                    online[key] = parts[2];
                    onlineList.Add(new ThunderstorePackage { author = parts[0], name = parts[1], version = parts[2], displayName = parts[1] });
                    count++;
                }
            }
            return count > 0;
        }

        private static void WriteCatalogFile()
        {
            try
            {
                List<string> lines = new List<string>();
                lock (gate)
                {
                    // Copied under the lock and written outside it, so readers do not wait on
                    // disk.
                    for (int i = 0; i < onlineList.Count; i++) { lines.Add(onlineList[i].author + "/" + onlineList[i].name + "/" + onlineList[i].version); }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(CatalogPath()));
                File.WriteAllLines(CatalogPath(), lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Whether the catalog lists the package Author/Name, and its newest listed version.
        /// </summary>
        /// <returns>False when the catalog isn't loaded yet - the caller assumes nothing.</returns>
        public static bool TryKnowsPackage(string author, string name, out bool exists, out string latest)
        {
            exists = false;
            latest = null;
            lock (gate)
            {
                // False means "not loaded", which callers must keep apart from exists == false.
                if (onlineState != OnlineState.Ready) { return false; }
                // The key lookup ignores case.
                exists = online.TryGetValue(author + "/" + name, out latest);
                return true;
            }
        }

        /// <summary>Resolve a mod's title (`modName`) to a package by exact name, tolerating a version suffix.</summary>
        /// <remarks>
        /// Exact name first, then - only when exact finds nothing - a name where one side contains
        /// the other.
        /// </remarks>
        public static bool TryName(string title, string author, out ThunderstorePackage package)
        {
            package = default;
            string folded = Fold(title);
            // For example, "Cool Mod v1.2.0" gives bare "coolmod", while folded is "coolmodv120".
            string bare = Fold(TrimVersion(title));
            // the version the title explicitly carries, used to disambiguate same-named packages
            string named = VersionIn(title);
            // Titles that fold to fewer than 3 characters, such as "v1", are too short to match.
            if (folded.Length < 3) { return false; }

            lock (gate)
            {
                // the list isn't here until the warmup has finished
                if (onlineState != OnlineState.Ready) { return false; }

                List<ThunderstorePackage> exact = new List<ThunderstorePackage>();
                List<ThunderstorePackage> fuzzy = new List<ThunderstorePackage>();
                for (int i = 0; i < onlineList.Count; i++)
                {
                    string candidate = Fold(onlineList[i].name);
                    if (candidate == folded || candidate == bare) { exact.Add(onlineList[i]); continue; }
                    // Both sides need at least 6 characters. For example, "coolmodredux" contains
                    // "coolmod".
                    if (bare.Length >= MinNearName && candidate.Length >= MinNearName && (candidate.Contains(bare) || bare.Contains(candidate)))
                    {
                        fuzzy.Add(onlineList[i]);
                    }
                }

                if (exact.Count == 1) { package = exact[0]; return true; }
                if (exact.Count > 1) { return Settle(exact, author, named, out package); }
                // Settle still needs an author or version match, so a lone fuzzy candidate is not
                // accepted by itself.
                return Settle(fuzzy, author, named, out package);
            }
        }

        /// <summary>Narrow same-named candidates the way a person would, or stop: by author, then by an explicit version.</summary>
        private static bool Settle(List<ThunderstorePackage> candidates, string author, string version, out ThunderstorePackage package)
        {
            package = default;
            if (candidates.Count == 0) { return false; }

            string team = Fold(author);
            // An empty author skips straight to the version test.
            if (team.Length > 0 && Single(candidates, c => Fold(c.author) == team, out package)) { return true; }

            if (!string.IsNullOrEmpty(version) && Single(candidates, c => SameVersion(c.version, version), out package)) { return true; }

            package = default;
            return false;
        }

        private static bool Single(List<ThunderstorePackage> candidates, Func<ThunderstorePackage, bool> test, out ThunderstorePackage package)
        {
            package = default;
            int matches = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (test(candidates[i])) { package = candidates[i]; matches++; }
            }
            return matches == 1;
        }

        /// <summary>The named version and the listed one agree: equal, or the listed one extends it by further parts.</summary>
        private static bool SameVersion(string listed, string named)
        {
            if (string.IsNullOrEmpty(listed)) { return false; }
            // The dot keeps "1.2" matching "1.2.0" and "1.2.5" but not "1.20.0".
            return listed == named || listed.StartsWith(named + ".");
        }

        /// <summary>The version at the end of a title, or null when the title carries none.</summary>
        private static string VersionIn(string title)
        {
            if (string.IsNullOrEmpty(title)) { return null; }
            // No separator is required, so "Mod2" yields "2" just as "Mod v2" does.
            Match m = VersionOnly.Match(title.Trim());
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Remove a trailing version tag ("v1.2.0", "-1.2.0", " 3") so the bare
        /// mod name can be matched against the Thunderstore package names.
        /// </summary>
        private static string TrimVersion(string title)
        {
            if (string.IsNullOrEmpty(title)) { return title; }
            // "Cool_Mod-1.2.0" becomes "Cool_Mod"; any trailing digits count, so "Mod2" becomes
            // "Mod".
            return VersionTail.Replace(title, "");
        }

        /// <summary>Lowercase, with the separators mod names and package names disagree about removed.</summary>
        private static string Fold(string value)
        {
            if (string.IsNullOrEmpty(value)) { return ""; }
            char[] chars = new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = char.ToLowerInvariant(value[i]);
                // For example, "Cool_Mod-Redux" folds to "coolmodredux".
                if (ch == '_' || ch == '-' || ch == ' ' || ch == '.') { continue; }
                chars[length++] = ch;
            }
            return new string(chars, 0, length);
        }

        /// <summary>Split an installed package's "&lt;author&gt;-&lt;name&gt;" folder into its parts.</summary>
        /// <remarks>
        /// The name is only accepted when it looks like a catalog name: the alphabet the catalog uses
        /// and no separator inside (the first dash is always the author's), so a folder that is not a
        /// package by this format is skipped.
        /// </remarks>
        private static bool SplitFullName(string fullName, out string author, out string name)
        {
            author = null;
            name = null;
            if (string.IsNullOrEmpty(fullName)) { return false; }

            int dash = fullName.IndexOf('-');
            // A dash at either end leaves the author or the name empty.
            if (dash <= 0 || dash >= fullName.Length - 1) { return false; }

            author = fullName.Substring(0, dash);
            name = fullName.Substring(dash + 1);
            // The first dash is taken as the split, so "A-B-C" is rejected rather than guessed.
            return Thunderstore.IsToken(author) && Thunderstore.IsToken(name) && name.IndexOf('-') < 0;
        }

        /// <summary>A Thunderstore version: two to four dotted non-negative integers.</summary>
        private static bool IsVersion(string value)
        {
            if (string.IsNullOrEmpty(value)) { return false; }
            string[] parts = value.Split('.');
            if (parts.Length < 2 || parts.Length > 4) { return false; }
            for (int i = 0; i < parts.Length; i++)
            {
                int whole;
                if (!int.TryParse(parts[i], out whole) || whole < 0) { return false; }
            }
            return true;
        }

        private static int CompareVersions(string a, string b)
        {
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            // Missing parts count as 0, so "1.2" equals "1.2.0".
            int count = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < count; i++)
            {
                int va = 0, vb = 0;
                if (i < pa.Length) { int.TryParse(pa[i], out va); }
                if (i < pb.Length) { int.TryParse(pb[i], out vb); }
                if (va != vb) { return va.CompareTo(vb); }
            }
            return 0;
        }

        private static string ReadJsonString(string json, string key)
        {
            // Reads the first flat string value for the key anywhere in the text, including nested
            // objects; values with escaped quotes do not match.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private class FileEntry
        {
            public ThunderstorePackage package;
            public long size;
        }

        private enum OnlineState { NotStarted, Loading, Ready, Failed }

        // "full_name": "Author-Name-Version".
        private static readonly Regex VersionName = new Regex(
            "\"full_name\"\\s*:\\s*\"([A-Za-z0-9_]+)-([A-Za-z0-9_]+)-([0-9]+\\.[0-9]+\\.[0-9]+)\"",
            RegexOptions.Compiled);

        private static readonly Regex VersionOnly = new Regex(@"[vV]?([0-9]+(\.[0-9]+)*)$", RegexOptions.Compiled);
        /// <summary>
        /// Also eats separators before the number, so "Mod - 3" becomes "Mod".
        /// </summary>
        private static readonly Regex VersionTail = new Regex(@"[ _\-.]*[vV]?[0-9]+(\.[0-9]+)*$", RegexOptions.Compiled);

        /// <summary>Below this, a containment match is too weak to trust.</summary>
        private const int MinNearName = 6;
    }
}
