/*
 * Resolves mod content files to published Thunderstore packages and installs them by download
 * instead of moving raw bytes between players. When sending, a file is matched to an author, name
 * and version from several sources: manifests, the shared index, a remembered file list, the local
 * catalog and name heuristics. The match is then sent to the peer as an offer message. When
 * receiving, offers are validated, deduplicated and held as pending until the player accepts or
 * declines; accepted ones go to Queue, which starts a background thread per package key to find
 * the download URL, fetch the zip with every redirect kept on the Thunderstore host, and extract
 * the wanted files. Worker threads and Tick, which reads Unity time on the game thread, share
 * progress fields, notice text and result lists under the one gate lock, and Tick drains them,
 * shows notifications and runs the registered installer for each applied result. The local catalog
 * and the remembered-file map load lazily on first use.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using MelonLoader;
using Entanglement.Compat.CustomMaps;
using Entanglement.Compat.Playermodels;
using Entanglement.Network;
using Entanglement.UI;

namespace Entanglement.Sync
{
    /// <summary>
    /// Downloads content from Thunderstore instead of moving raw files between
    /// players. Downloads run off the main thread; results are handed back in Tick.
    /// </summary>
    public static class Thunderstore
    {
        /// <summary>
        /// Size cap for a package zip, 4 GiB (4 × 1024³ bytes); Download checks it against the
        /// declared Content-Length and again against the running byte count, so a reply that omits
        /// the length still can't write more than this.
        /// </summary>
        private const long MaxZipBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Timeout for the download client only; API lookups build their own clients with 20
        /// seconds.
        /// </summary>
        private const int DownloadTimeoutMinutes = 180;
        /// <summary>
        /// Built from SyncPrefs on every read, so a changed base address reaches later lookups;
        /// per-package requests append "author/name/".
        /// </summary>
        private static string ApiRoot => SyncPrefs.ThunderstoreBase + "/api/experimental/package/";

        /// <summary>
        /// Guards the fields shared between worker threads and the game thread: notice, busy,
        /// visibleUntil, activeName, received, total, finished, queued, pendingOffers,
        /// deferredOffers and rememberedFiles.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Latest message for the player; SetNotice overwrites it, so only the newest text set
        /// before the next Tick is shown.
        /// </summary>
        private static string notice;
        /// <summary>
        /// True while any job key is in queued; Run's finally recomputes it from queued.Count, so
        /// it clears only after the last job ends.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Unscaled Unity time until which IsBusy reports true even with no job, covering the gap
        /// before the dependency lookups queue anything.
        /// </summary>
        private static float visibleUntil;
        /// <summary>
        /// Name shown by TryGetProgress; the last job to start overwrites it, so with parallel
        /// downloads it names one of them.
        /// </summary>
        private static string activeName = "";
        /// <summary>
        /// Byte counts for the progress bar, written by whichever download is streaming; total
        /// stays 0 when the server sends no Content-Length.
        /// </summary>
        private static long received;
        private static long total;
        /// <summary>
        /// Results handed from worker threads to Tick; Tick copies and clears it under the lock and
        /// handles the entries outside it.
        /// </summary>
        private static readonly List<Done> finished = new List<Done>();
        /// <summary>
        /// Keys of jobs queued or running, "author/name/version/fileName" compared
        /// case-insensitively; Queue refuses a key already here, so one package and file is fetched
        /// once at a time.
        /// </summary>
        private static readonly HashSet<string> queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-category callbacks Tick calls with (fileName, note) after a finished job marked
        /// apply; a category with no entry is downloaded but not applied.
        /// </summary>
        private static readonly Dictionary<FileTransferCategory, Action<string, string>> installers = new Dictionary<FileTransferCategory, Action<string, string>>();

        public static bool IsBusy
        {
            get
            {
                // True during a job and also within the display window set by
                // InstallCustomContentDependencies, so the UI shows activity before the lookup
                // threads queue anything.
                lock (gate)
                    return busy || UnityEngine.Time.unscaledTime < visibleUntil;
            }
        }

        /// <summary>
        /// One finished job as Tick sees it: installMod makes Tick only ask for a restart, apply
        /// decides whether the category's installer runs, and fileName is the file actually
        /// extracted, which the worker sets itself when back-filling a package.
        /// </summary>
        private struct Done
        {
            public FileTransferCategory category;
            public string fileName;
            public string note;
            public bool installMod;
            public bool apply;
            public string label;
        }

        // Files that arrived while we did not have the Thunderstore package needed to reconstruct them.
        // They wait here until the user accepts or declines the download.
        public struct PendingOffer
        {
            /// <summary>
            /// Dedup key "author/name/version/fileName/" ending in "mod" or "file"; AcceptPending
            /// and AcceptAllPending read the install-as-mod flag back from that ending instead of
            /// storing it separately.
            /// </summary>
            public string key;
            public long sender;
            public ThunderstorePackage package;
            public FileTransferCategory category;
            public string fileName;
            public string note;
            public string label;
        }

        /// <summary>
        /// Offers waiting on the player, in arrival order; OfferPackage adds, accept and decline
        /// methods remove.
        /// </summary>
        private static readonly List<PendingOffer> pendingOffers = new List<PendingOffer>();
        public static bool HasPending { get { lock (gate) return pendingOffers.Count > 0; } }
        /// <summary>
        /// The copy is taken under the lock, so the menu can walk it while threads add offers;
        /// PendingOffer is a struct, so changes to the copies don't reach the stored offers.
        /// </summary>
        public static List<PendingOffer> GetPending() { lock (gate) return new List<PendingOffer>(pendingOffers); }

        /// <summary>
        /// Seconds between "downloads waiting" reminders in Tick; a new notice also pushes the next
        /// reminder out by this much.
        /// </summary>
        private const float ReminderInterval = 45f;
        private static float nextReminder;
        /// <summary>
        /// Set by the first Tick or EnsureCatalog, whichever runs first, so these paths call
        /// ThunderstoreIndex.Warmup once.
        /// </summary>
        private static bool indexStarted;

        public static void RegisterInstaller(FileTransferCategory category, Action<string, string> onInstalled)
        {
            // Replaces any earlier callback for the same category, so the last registration wins.
            installers[category] = onInstalled;
        }

        public static void Tick()
        {
            // The first Tick starts the online index warm-up that TryMatchFile, TryMatchModName
            // and the deferred offers depend on.
            if (!indexStarted)
            {
                indexStarted = true;
                ThunderstoreIndex.Warmup();
            }
            // Deferred offers are retried before results are drained, so a file whose package just
            // showed up in the index is offered this frame.
            RetryDeferredOffers();
            string newNotice;
            Done[] done = null;
            int pending;
            // Shared state is copied out and reset under the lock, so the notifications and
            // installer callbacks below run without holding gate and can't stall worker threads.
            lock (gate)
            {
                newNotice = notice;
                notice = null;
                if (finished.Count > 0)
                {
                    done = finished.ToArray();
                    finished.Clear();
                }
                pending = pendingOffers.Count;
            }
            // A new notice wins over the reminder and restarts its timer; with offers pending and
            // no notice, the reminder repeats every 45 seconds. Example: a notice at t=100 means
            // no reminder before t=145.
            if (!string.IsNullOrEmpty(newNotice))
            {
                GameNotify.Show(newNotice, 8f);
                nextReminder = UnityEngine.Time.unscaledTime + ReminderInterval;
            }
            else if (pending > 0 && UnityEngine.Time.unscaledTime >= nextReminder)
            {
                nextReminder = UnityEngine.Time.unscaledTime + ReminderInterval;
                GameNotify.Show(pending == 1
                    ? "A download is waiting for you. Open the circle menu to accept it."
                    : pending + " downloads are waiting for you. Open the circle menu to accept them.", 6f);
            }

            if (done == null)
                return;

            for (int i = 0; i < done.Length; i++)
            {
                // A code mod written into Mods only gets a restart message; the installer is
                // skipped and no "ready" message is shown.
                if (done[i].installMod)
                {
                    GameNotify.Show(done[i].label + " is a code mod, so restart Boneworks to load it.", 8f);
                    continue;
                }

                // Results saved through QueueSaved have apply false and get neither the ready
                // message nor the installer.
                if (done[i].apply && !string.IsNullOrEmpty(done[i].fileName))
                    GameNotify.Show(done[i].fileName + " is ready to use.", 5f);

                Action<string, string> apply;
                // The installer runs here on the game thread, after the file is already on disk at
                // Destination(category, fileName).
                if (done[i].apply && installers.TryGetValue(done[i].category, out apply) && apply != null)
                    apply(done[i].fileName, done[i].note);
            }
        }

        public static bool TryGetProgress(out string name, out float doneMb, out float totalMb, out float progress)
        {
            // All values are read under one lock so name, sizes and fraction describe the same
            // moment. Example: 50 MiB of 200 MiB gives doneMb 50, totalMb 200 and progress 0.25;
            // with total 0 progress shows a fixed 0.05 and totalMb 0. The result is busy alone,
            // without the display window IsBusy adds.
            lock (gate)
            {
                name = activeName;
                doneMb = received / 1024f / 1024f;
                totalMb = total > 0 ? total / 1024f / 1024f : 0f;
                progress = total > 0 ? (float)received / total : 0.05f;
                return busy;
            }
        }

        /// <summary>Queue a code mod package for install.</summary>
        public static void QueueMod(ThunderstorePackage package)
        {
            // Custom1 with installMod true: Run unpacks the zip into Mods, and Tick only asks for
            // a restart when it finishes.
            Queue(package, FileTransferCategory.Custom1, "", "", true);
        }

        // Looks up the newest version on Thunderstore, then queues it as a code mod.
        public static void QueueLatestMod(string author, string name)
        {
            // Both names must pass IsToken here because the lookup thread puts them straight into
            // the API URL.
            if (!IsToken(author) || !IsToken(name))
                return;

            // The version lookup is a blocking HTTP call, so it gets its own background thread;
            // Queue then starts a second thread for the download itself.
            var thread = new Thread(() =>
            {
                try
                {
                    var version = LookupLatestVersion(author, name);
                    if (!IsToken(version))
                        throw new InvalidOperationException("no version listed");
                    // The display name is the package name, since there is no loaded mod or file
                    // to name it after.
                    Queue(new ThunderstorePackage { author = author, name = name, version = version, displayName = name }, FileTransferCategory.Custom1, "", "", true);
                }
                catch (Exception ex)
                {
                    EntangleLogger.Warn("[Thunderstore] Could not look up " + author + "/" + name + ": " + ex.Message);
                    SetNotice("Thunderstore does not have " + author + "/" + name + ".");
                    // No job was queued for it, so busy clears as when a job ends.
                    lock (gate) busy = queued.Count > 0;
                }
            });
            // Background threads don't keep the process alive when the game exits.
            thread.IsBackground = true;
            thread.Name = "EntanglementThunderstoreLookup";
            thread.Start();
        }

        public static void InstallCustomContentDependencies()
        {
            // busy goes up at once with an 8-second display window, because the lookups below run
            // on threads and nothing is queued until their versions come back.
            lock (gate)
            {
                busy = true;
                visibleUntil = UnityEngine.Time.unscaledTime + 8f;
                activeName = "FieldInjector";
                received = 0;
                total = 0;
            }
            SetNotice("Installing Custom Content Dependencies");
            // The three lookups run in parallel, each queuing its own package; a failed one logs,
            // sets a notice and leaves the others running.
            QueueLatestMod("InjectorAuthor", "FieldInjection");
            QueueLatestMod("ContentAuthor", "Custom_Maps");
            QueueLatestMod("ContentAuthor", "Player_Models");
        }

        /// <summary>
        /// For transferred files: find the Thunderstore package that owns the file
        /// and offer that instead of sending bytes. Returns false when there is no
        /// package for it.
        /// notOffered runs when a deferred offer still can't find a package.
        /// </summary>
        public static bool TryOfferFile(long peer, string filePath, FileTransferCategory category, string note, Action notOffered = null)
        {
            // Returns true when the file was offered or parked for a retry; false tells the caller
            // the file won't be sent at all.
            ThunderstorePackage package;
            if (!TryMatchFile(filePath, out package))
            {
                string unmatchedName = Path.GetFileName(filePath);
                // Parking needs a notOffered callback, because that callback is the only way a
                // retry that still finds no package can report back.
                if (notOffered != null && ThunderstoreIndex.OnlineLoading)
                {
                    // The online list is still loading and may simply not have
                    // it yet. Retry later; anything still unmatched when the
                    // retry comes falls through to notOffered, so nothing is
                    // kept forever.
                    lock (gate)
                        deferredOffers.Add(new DeferredOffer
                        {
                            peer = peer,
                            filePath = filePath,
                            category = category,
                            note = note,
                            notOffered = notOffered,
                            since = UnityEngine.Time.realtimeSinceStartup
                        });
                    EntangleLogger.Log("[Thunderstore] " + unmatchedName + " isn't matched to a package yet; trying again when Thunderstore's list is in.", ConsoleColor.White);
                    // True here means "handled for now"; the outcome arrives later through
                    // SendOffer or notOffered.
                    return true;
                }
                EntangleLogger.Warn("[Thunderstore] Not sending " + unmatchedName + ". It is not a published Thunderstore package, so it will not be sent as a raw file.");
                return false;
            }
            return SendOffer(peer, filePath, package, category, note);
        }

        /// <summary>
        /// A parked TryOfferFile call; since holds realtimeSinceStartup at parking so
        /// RetryDeferredOffers can give up on the batch.
        /// </summary>
        struct DeferredOffer
        {
            public long peer;
            public string filePath;
            public FileTransferCategory category;
            public string note;
            public Action notOffered;
            public float since;
        }
        private static readonly List<DeferredOffer> deferredOffers = new List<DeferredOffer>();

        private static void RetryDeferredOffers()
        {
            DeferredOffer[] retry;
            lock (gate)
            {
                // Entries are appended in time order, so the first is the oldest and its age
                // decides for the whole batch. Example: oldest parked at t=30 means at t=151 every
                // entry is retried even if the index is still loading.
                if (deferredOffers.Count == 0) return;
                // Give up waiting for the web list after a while, so an
                // indexing hiccup can't hold a file back forever.
                bool expired = UnityEngine.Time.realtimeSinceStartup - deferredOffers[0].since > DeferredOfferMax;
                if (ThunderstoreIndex.OnlineLoading && !expired) return;
                // The whole batch is taken and cleared under the lock; matching and sending run
                // outside it.
                retry = deferredOffers.ToArray();
                deferredOffers.Clear();
            }
            for (int i = 0; i < retry.Length; i++)
            {
                ThunderstorePackage package;
                bool matched = false;
                // An exception from matching or sending counts as unmatched, so the caller's
                // notOffered still runs.
                try { matched = TryMatchFile(retry[i].filePath, out package) && SendOffer(retry[i].peer, retry[i].filePath, package, retry[i].category, retry[i].note); }
                catch { }
                if (!matched)
                {
                    EntangleLogger.Warn("[Thunderstore] Not sending " + Path.GetFileName(retry[i].filePath) + ". It is not a published Thunderstore package, so it will not be sent as a raw file.");
                    // A throwing callback is only logged, so it doesn't stop the rest of the
                    // batch.
                    try { if (retry[i].notOffered != null) retry[i].notOffered(); }
                    catch (Exception ex) { EntangleLogger.Warn("[Thunderstore] " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Seconds a parked offer waits for the online index before it is retried regardless.
        /// </summary>
        private const float DeferredOfferMax = 120f;

        private static bool SendOffer(long peer, string filePath, ThunderstorePackage package, FileTransferCategory category, string note)
        {
            var fileName = Path.GetFileName(filePath);
            // The receiver rejects names that fail IsFileName, so checking here avoids sending an
            // offer that would be refused.
            if (!IsFileName(fileName))
            {
                EntangleLogger.Warn("[Thunderstore] Not offering " + fileName + ": the file name can't be sent.");
                return false;
            }

            // Only package identifiers and the file name go over the wire; the receiver finds the
            // download itself. A null note is sent as empty.
            var data = new ThunderstoreOfferData
            {
                author = package.author,
                name = package.name,
                version = package.version,
                fileName = fileName,
                note = note ?? "",
                category = category
            };
            var message = NetworkMessage.CreateMessage(BuiltInMessageType.ThunderstoreOffer, data);
            // A null message means it couldn't be built, and the caller gets false.
            if (message == null)
                return false;

            // Sent on the reliable channel to this one peer.
            Node.activeNode?.SendMessage(peer, NetworkChannel.Reliable, message.GetBytes());
            EntangleLogger.Log("[Thunderstore] Offered " + package.author + "/" + package.name + "/" + package.version + " instead of sending " + fileName, ConsoleColor.White);
            return true;
        }

        /// <summary>An offer from another player. The package name comes off the network, so refuse anything unsafe.</summary>
        public static void AcceptOffer(long sender, ThunderstoreOfferData data)
        {
            // Blocked senders are dropped silently, before any field is checked.
            if (SyncPrefs.IsUserBlocked(sender))
                return;

            // Author, name and version must pass IsToken because they become parts of the API URL
            // and of the zip file name in Run.
            if (data == null || !IsToken(data.author) || !IsToken(data.name) || !IsToken(data.version))
            {
                EntangleLogger.Warn("[Thunderstore] Rejected a package offer from " + sender + " with a bad name.");
                return;
            }

            // An empty file name is allowed and means "back-fill whatever the package holds"; a
            // non-empty one must be a bare file name because it later picks the zip entry and the
            // destination path.
            if (!string.IsNullOrEmpty(data.fileName) && !IsFileName(data.fileName))
            {
                EntangleLogger.Warn("[Thunderstore] Rejected a package offer from " + sender + " with a bad file name.");
                return;
            }

            // The peer's file name doubles as display name, so the accept prompt names the file
            // that peer uses.
            var offeredPackage = new ThunderstorePackage
            {
                author = data.author,
                name = data.name,
                version = data.version,
                displayName = string.IsNullOrEmpty(data.fileName) ? data.name : data.fileName
            };
            // Offers from peers never start as mod installs; a .dll file name still turns into one
            // later in ExtractNamed.
            OfferPackage(sender, offeredPackage, data.category, data.fileName ?? "", data.note ?? "", false);
        }

        public static void OfferPackage(long sender, ThunderstorePackage package, FileTransferCategory category, string fileName, string note, bool installMod)
        {
            // The version isn't checked here; Queue swaps in "latest" when it fails IsToken.
            if (!IsToken(package.author) || !IsToken(package.name))
            {
                EntangleLogger.Warn("[Thunderstore] Ignored an offer with an unusable name: '" + package.author + "/" + package.name + "'");
                return;
            }

            bool matchedNoVersion;
            // An installed package is skipped unless this is a mod install or the named file is
            // missing. Custom items are fetched again regardless; maps and playermodels only when
            // no file name is given or that file isn't on disk; any other category is skipped once
            // installed.
            if (HasInstalledVersion(package.author, package.name, package.version, out matchedNoVersion) && !installMod)
            {
                // Already have it. Version strings don't always line up (manifests vs the
                // "latest" file), so don't resend a file that's already on disk.
                bool resend = false;
                if (category == FileTransferCategory.CustomItem)
                {
                    resend = true;
                }
                else if (category == FileTransferCategory.CustomMap)
                {
                    resend = string.IsNullOrEmpty(fileName) || !CustomMapSync.HasLocalMap(fileName);
                }
                else if (category == FileTransferCategory.Playermodel)
                {
                    try
                    {
                        // Path.GetFileName drops any folder part before the join; if building or
                        // checking the path throws, the file is fetched anyway.
                        resend = string.IsNullOrEmpty(fileName) || !File.Exists(Path.Combine(Entanglement.Compat.Playermodels.PlayermodelsPatch.playerModelsPath, Path.GetFileName(fileName)));
                    }
                    catch
                    {
                        resend = true;
                    }
                }

                if (!resend)
                {
                    EntangleLogger.Debug("[Thunderstore] Skipping " + package.author + "/" + package.name + " " + package.version + ": already installed" + (matchedNoVersion ? " (matched without a version)" : "") + ".");
                    return;
                }
            }

            // The "mod"/"file" ending keeps a mod install and a file fetch of the same package as
            // separate offers.
            string key = package.author + "/" + package.name + "/" + package.version + "/" + fileName + "/" + (installMod ? "mod" : "file");
            lock (gate)
            {
                // A key already pending is ignored, so repeated offers from one or several peers
                // make one prompt and the first sender's entry stays.
                for (int i = 0; i < pendingOffers.Count; i++)
                    if (pendingOffers[i].key == key)
                    {
                        EntangleLogger.Debug("[Thunderstore] Already asking for " + key);
                        return;
                    }
                // The label prefers the display name, which AcceptOffer sets to the peer's file
                // name when one was sent.
                string label = string.IsNullOrEmpty(package.displayName) ? package.name : package.displayName;
                pendingOffers.Add(new PendingOffer
                {
                    key = key,
                    sender = sender,
                    package = package,
                    category = category,
                    fileName = fileName ?? "",
                    note = note ?? "",
                    label = label
                });
            }
            var offeredFile = string.IsNullOrEmpty(fileName) ? package.name : Path.GetFileName(fileName);
            SetNotice("Waiting on you to accept " + offeredFile + ".");
            EntangleLogger.Log("[Thunderstore] Asking to download " + package.author + "/" + package.name, ConsoleColor.White);
            // Opening the downloads menu is best effort; a failure is swallowed and the offer
            // stays pending.
            try
            {
                GameRadial.ForceOpenDownloads();
            }
            catch { }
        }

        public static void AcceptPending(string key)
        {
            // The offer is removed under the lock before queuing, so a second accept, or an accept
            // racing a decline, queues it at most once.
            PendingOffer offer = default(PendingOffer);
            bool found = false;
            lock (gate)
            {
                for (int i = 0; i < pendingOffers.Count; i++)
                    if (pendingOffers[i].key == key)
                    {
                        offer = pendingOffers[i];
                        pendingOffers.RemoveAt(i);
                        found = true;
                        break;
                    }
            }
            if (!found) return;
            // Reads the install-as-mod flag back from the key built in OfferPackage.
            bool installMod = offer.key.EndsWith("/mod");
            Queue(offer.package, offer.category, offer.fileName, offer.note, installMod);
        }

        public static void DeclinePending(string key)
        {
            // Work out what we declined BEFORE letting go of it, so the player who sent
            // it can be told straight away instead of waiting out their join timeout.
            string declinedFile = null;
            string declinedNote = null;
            // When the key isn't found these stay null and CustomItem, so the clears below do
            // nothing.
            FileTransferCategory declinedCategory = FileTransferCategory.CustomItem;
            lock (gate)
            {
                for (int i = 0; i < pendingOffers.Count; i++)
                    if (pendingOffers[i].key == key)
                    {
                        declinedFile = pendingOffers[i].fileName;
                        declinedNote = pendingOffers[i].note;
                        declinedCategory = pendingOffers[i].category;
                        pendingOffers.RemoveAt(i);
                        break;
                    }
            }
            // The file name is cleared from both map and playermodel request tracking without
            // checking the category, so whichever one tracks it is covered.
            if (!string.IsNullOrEmpty(declinedFile))
            {
                CustomMapSync.ClearRequested(declinedFile);
                PlayermodelSync.ClearRequested(declinedFile);
            }
            // Custom items can be tracked by note or by file name, so both are cleared.
            if (declinedCategory == FileTransferCategory.CustomItem)
            {
                if (!string.IsNullOrEmpty(declinedNote))
                    CustomItemSync.ClearRequested(declinedNote);
                if (!string.IsNullOrEmpty(declinedFile))
                    CustomItemSync.ClearRequested(declinedFile);
            }
            // Only a join held up by this file is cancelled; the flag tells DownloadGate whether
            // the declined file was a map.
            DownloadGate.CancelDeferredJoinIfRequired(declinedFile, declinedCategory == FileTransferCategory.CustomMap);
        }

        public static void AcceptAllPending()
        {
            PendingOffer[] offers;
            lock (gate)
            {
                // Snapshot and clear under the lock, then queue outside it, so threads start
                // without gate held.
                offers = pendingOffers.ToArray();
                pendingOffers.Clear();
            }
            for (int i = 0; i < offers.Length; i++)
            {
                bool installMod = offers[i].key.EndsWith("/mod");
                // Queue drops entries whose author/name/version/fileName key is already running,
                // so accepting a duplicate does nothing more.
                Queue(offers[i].package, offers[i].category, offers[i].fileName, offers[i].note, installMod);
            }
        }

        public static void DeclineAllPending()
        {
            PendingOffer[] offers;
            lock (gate)
            {
                offers = pendingOffers.ToArray();
                pendingOffers.Clear();
            }
            for (int i = 0; i < offers.Length; i++)
            {
                if (!string.IsNullOrEmpty(offers[i].fileName))
                {
                    CustomMapSync.ClearRequested(offers[i].fileName);
                    PlayermodelSync.ClearRequested(offers[i].fileName);
                }
                if (offers[i].category == FileTransferCategory.CustomItem)
                {
                    if (!string.IsNullOrEmpty(offers[i].note))
                        CustomItemSync.ClearRequested(offers[i].note);
                    if (!string.IsNullOrEmpty(offers[i].fileName))
                        CustomItemSync.ClearRequested(offers[i].fileName);
                }
            }
            // Unlike DeclinePending, this cancels the deferred join outright with a fixed message,
            // even when nothing was pending.
            DownloadGate.CancelDeferredJoin("Declined required downloads. Not joining.");
        }

        /// <summary>True when we already manage this package. A bare author/name match counts
        /// when no version is given.</summary>
        public static bool HasInstalledVersion(string author, string name, string version, out bool matchedWithoutVersion)
        {
            // Author and name compare case-insensitively. An exact version in the catalog gives
            // true; same name but a different requested version gives false so the sender's
            // version gets fetched; same name with no usable requested version gives true flagged
            // as matched without version; no catalog entry falls back to HasInstalled, also
            // flagged.
            matchedWithoutVersion = false;
            if (!IsToken(author) || !IsToken(name))
                return false;

            EnsureCatalog();
            bool sameName = false;
            for (int i = 0; i < catalog.Count; i++)
            {
                if (!string.Equals(catalog[i].author, author, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(catalog[i].name, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                sameName = true;
                // Both versions must be tokens, so a catalog entry without a version never counts
                // as an exact match.
                if (IsToken(version) && IsToken(catalog[i].version) && string.Equals(catalog[i].version, version, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            if (sameName)
            {
                if (IsToken(version))
                {
                    EntangleLogger.Debug("[Thunderstore] Have " + author + "/" + name + " but not version " + version + "; fetching the sender's version.");
                    return false;
                }
                matchedWithoutVersion = true;
                return true;
            }

            // HasInstalled rescans the catalog, which finds nothing here, then checks loaded mods
            // and files on disk.
            if (HasInstalled(author, name))
            {
                matchedWithoutVersion = true;
                return true;
            }

            return false;
        }

        public static bool HasInstalled(string author, string name)
        {
            if (!IsToken(author) || !IsToken(name))
                return false;

            EnsureCatalog();
            for (int i = 0; i < catalog.Count; i++)
            {
                if (string.Equals(catalog[i].author, author, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(catalog[i].name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // A loaded copy counts, even unmanaged, so we don't redownload what's already running.
            try
            {
                // MelonHandler.Mods lists the mods loaded in this process, whether a mod manager
                // installed them or not.
                foreach (MelonMod mod in MelonHandler.Mods)
                {
                    if (mod == null)
                        continue;

                    string displayName = null;
                    // A mod whose Info throws or has no name is skipped instead of ending the
                    // scan.
                    try { displayName = mod.Info.Name; } catch { }
                    if (string.IsNullOrEmpty(displayName))
                        continue;

                    // The display name may be the package name or author plus name, compared after
                    // folding; SharesToken accepts looser overlap down to a shared run of 8 folded
                    // characters.
                    if (NamesMatch(displayName, name) || NamesMatch(displayName, author + name))
                        return true;
                    if (SharesToken(displayName, name))
                        return true;
                }
            }
            catch { }

            // Neither the index nor the mod list say it's there, so look at the
            // files themselves.
            return HasMatchingContentFile(name);
        }

        /// <summary>Every indexed package with a usable name and version, once per author/name.</summary>
        public static List<ThunderstorePackage> GetIndexedPackages()
        {
            // Order follows the catalog, so for a package listed more than once the first entry
            // with a valid author, name and version is returned.
            EnsureCatalog();
            var result = new List<ThunderstorePackage>();
            for (int i = 0; i < catalog.Count; i++)
            {
                var candidate = catalog[i];
                if (!IsToken(candidate.author) || !IsToken(candidate.name) || !IsToken(candidate.version))
                    continue;

                bool seen = false;
                // A linear search keeps duplicates out; the cost grows with the square of the
                // catalog size.
                for (int j = 0; j < result.Count; j++)
                {
                    if (SamePackage(result[j], candidate))
                    {
                        seen = true;
                        break;
                    }
                }
                if (!seen)
                    result.Add(candidate);
            }
            return result;
        }

        /// <summary>Best guess at what kind of content a package holds, from its names.</summary>
        public static FileTransferCategory GuessCategory(ThunderstorePackage package)
        {
            // Name and display name are folded and joined, and the first rule that fires wins, so
            // framework words beat map or model words. Example: name "Custom_Maps" folds to
            // "custommaps" and returns Custom1 before the map rule is reached; a name hitting no
            // rule is a CustomItem.
            string folded = FoldName(package.name) + FoldName(package.displayName);
            if (folded.IndexOf("playermodel") >= 0 || folded == "playermodels")
                return FileTransferCategory.Custom1;
            if (folded.IndexOf("custommaps") >= 0 || folded == "custommap")
                return FileTransferCategory.Custom1;
            if (folded.IndexOf("fieldinject") >= 0 || folded.IndexOf("melonloader") >= 0 || folded.IndexOf("modthatisnotmod") >= 0)
                return FileTransferCategory.Custom1;
            if (folded.IndexOf("playground") >= 0 || folded.IndexOf("wuhu") >= 0 || folded.IndexOf("island") >= 0 || folded.EndsWith("map") || folded.IndexOf("bcm") >= 0)
                return FileTransferCategory.CustomMap;
            if (folded.IndexOf("spider") >= 0 || folded.IndexOf("body") >= 0)
                return FileTransferCategory.Playermodel;
            return FileTransferCategory.CustomItem;
        }

        /// <summary>
        /// True when the userdata folders we already use for content downloads
        /// hold a file whose name lines up with the package name. This catches
        /// content that landed without an indexed manifest, such as a map in a
        /// hand-made folder.
        /// </summary>
        private static bool HasMatchingContentFile(string packageName)
        {
            // Folded names under 4 characters are refused, since a very short stem would turn up
            // inside many unrelated file names.
            string folded = FoldName(packageName);
            if (folded.Length < 4)
                return false;

            // Maps are looked for as .bcm or .cma, playermodels as .body.
            if (FolderHasToken(Entanglement.Compat.CustomMaps.CustomMapsPatch.customMapsPath, folded, ".bcm", ".cma"))
                return true;
            if (FolderHasToken(Entanglement.Compat.Playermodels.PlayermodelsPatch.playerModelsPath, folded, ".body", null))
                return true;

            return false;
        }

        private static bool FolderHasToken(string folder, string folded, string ext1, string ext2)
        {
            // A missing or unreadable folder counts as no match, not as an error.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return false;

            string[] files;
            try
            {
                files = Directory.GetFiles(folder);
            }
            catch
            {
                return false;
            }

            for (int i = 0; i < files.Length; i++)
            {
                string file = Path.GetFileName(files[i]);
                if (string.IsNullOrEmpty(file))
                    continue;

                // An empty ext1 accepts any extension; ext2 is an optional second suffix.
                bool extMatch = string.IsNullOrEmpty(ext1) || file.EndsWith(ext1, StringComparison.OrdinalIgnoreCase) ||
                    (ext2 != null && file.EndsWith(ext2, StringComparison.OrdinalIgnoreCase));
                if (!extMatch)
                    continue;

                // A substring test on folded stems. Example: package "Wuhu_Island" folds to
                // "wuhuisland", found in the stem of "Wuhu Island v2.bcm", which folds to
                // "wuhuislandv2".
                string stem = FoldName(Path.GetFileNameWithoutExtension(file));
                if (stem.IndexOf(folded, StringComparison.Ordinal) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>Save a file the player picked, without applying it.</summary>
        public static void QueueSaved(ThunderstorePackage package, FileTransferCategory category, string fileName)
        {
            // apply false: the file is downloaded and remembered, but Tick neither announces it
            // nor runs the installer.
            Queue(package, category, fileName, "", false, false);
        }

        private static void Queue(ThunderstorePackage package, FileTransferCategory category, string fileName, string note, bool installMod, bool apply = true)
        {
            // A bad author or name drops the request with no log or notice.
            if (!IsToken(package.author) || !IsToken(package.name))
                return;
            // package is a struct copy, so this default affects only this job.
            if (!IsToken(package.version))
                package.version = "latest";

            // The key leaves out installMod, so a mod install and a file fetch of the same package
            // and file name can't run together; the second is dropped.
            string key = package.author + "/" + package.name + "/" + package.version + "/" + fileName;
            lock (gate)
            {
                // Checked and added under the lock, so two threads queuing the same key can't both
                // start it.
                if (!queued.Add(key))
                    return;
                busy = true;
                activeName = string.IsNullOrEmpty(package.name) ? fileName : package.name;
            }

            // One thread per job; different keys download in parallel and share the progress
            // fields.
            var thread = new Thread(() => Run(package, category, fileName, note, installMod, apply, key));
            thread.IsBackground = true;
            thread.Name = "EntanglementThunderstore";
            thread.Start();
        }

        private static void Run(ThunderstorePackage package, FileTransferCategory category, string fileName, string note, bool installMod, bool apply, string key)
        {
            // Used in notices and the Done entry; rebuilt below if the version changes.
            string label = package.name + " " + package.version;
            try
            {
                // Progress is reset at the start of each job; with two jobs running, the later
                // reset and byte counts overwrite the other's.
                lock (gate) { busy = true; activeName = label; received = 0; total = 0; }
                SetNotice("Pulling " + label + " off Thunderstore.");

                // First try the exact version the sender has, or "latest" when none was given.
                var url = LookupDownloadUrl(package);
                if (string.IsNullOrEmpty(url))
                {
                    // The version the sender used isn't downloadable (deleted, or only
                    // "latest" exists). Take the newest version instead of failing.
                    var latest = LookupLatestVersion(package.author, package.name);
                    if (!IsToken(latest))
                        throw new InvalidOperationException("Thunderstore has no download for that version");

                    // The player is warned only when a concrete version was asked for and it
                    // differs from the newest; a "latest" request switches silently.
                    if (IsToken(package.version) && package.version != "latest" &&
                        !string.Equals(package.version, latest, StringComparison.OrdinalIgnoreCase))
                    {
                        EntangleLogger.Warn("[Thunderstore] " + package.author + "/" + package.name + " version " + package.version +
                            " is not downloadable; falling back to " + latest + ". This does NOT match the sender's version and may desync.");
                        SetNotice(package.name + ": they are on " + package.version + ", you are getting " + latest + ".");
                    }
                    package.version = latest;
                    label = package.name + " " + package.version;
                    url = LookupDownloadUrl(package);
                }
                if (string.IsNullOrEmpty(url))
                    throw new InvalidOperationException("Thunderstore has no download for that version");

                // Zips are staged under UserData/Entanglement/Thunderstore and deleted after
                // extraction.
                var userData = Path.Combine(MelonUtils.UserDataDirectory, "Entanglement", "Thunderstore");
                Directory.CreateDirectory(userData);
                // Name and version passed IsToken, so the zip name has no path separators.
                var zipPath = Path.Combine(userData, package.name + "-" + package.version + ".zip");

                Download(url, zipPath);

                // Three paths: a code mod unpacks into Mods; no file name back-fills by category;
                // a named file extracts just that entry, and a .dll name turns the job into a mod
                // install.
                if (installMod)
                {
                    ExtractMod(zipPath);
                }
                else if (string.IsNullOrEmpty(fileName))
                {
                    // Back-filling from an already installed package: just unpack it.
                    if (category == FileTransferCategory.CustomMap)
                        fileName = ExtractMapFile(zipPath);
                    else if (category == FileTransferCategory.Playermodel)
                        fileName = ExtractBodyFiles(zipPath);
                    else
                        fileName = ExtractFirstContentFile(zipPath, category);
                }
                else
                {
                    // A content file arriving from another player. Pull back just that file.
                    bool isMod = ExtractNamed(zipPath, fileName, category);
                    if (isMod)
                        installMod = true;
                }

                // Only content files are remembered, so a later TryMatchFile finds the package
                // from the file name alone.
                if (!installMod && !string.IsNullOrEmpty(fileName))
                    RememberFile(fileName, package);

                // A failed delete is ignored; File.Create overwrites the zip on the next download
                // of the same package and version.
                try { File.Delete(zipPath); } catch { }

                // The result goes to Tick instead of being applied here, so installer callbacks
                // run on the game thread.
                lock (gate)
                    finished.Add(new Done
                    {
                        category = category,
                        fileName = fileName,
                        note = note,
                        installMod = installMod,
                        apply = apply,
                        label = label
                    });

                EntangleLogger.Log("[Thunderstore] Finished " + package.author + "/" + package.name + "/" + package.version);
            }
            catch (Exception ex)
            {
                // Every failure lands here, including HTTP errors, timeouts and missing zip
                // entries; nothing is added to finished, so Tick applies nothing.
                EntangleLogger.Warn("[Thunderstore] " + label + " failed: " + ex.Message);
                SetNotice("Could not download " + label + ".");
            }
            finally
            {
                // Runs on success and failure so the key can be queued again and busy drops after
                // the last job; progress is reset only when no job remains, so a running job keeps
                // its bar.
                lock (gate)
                {
                    queued.Remove(key);
                    busy = queued.Count > 0;
                    if (!busy)
                    {
                        activeName = "";
                        received = 0;
                        total = 0;
                    }
                }
            }
        }

        private static HttpClient NewClient(TimeSpan timeout)
        {
            // Redirects are off for API lookups too, so a 3xx reply makes GetStringAsync throw
            // instead of being followed; compressed replies are decoded by the handler.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                AllowAutoRedirect = false
            };
            var client = new HttpClient(handler);
            // Callers pass 20 seconds for the API lookups.
            client.Timeout = timeout;
            try
            {
                // A failure to add the header is ignored and the request goes out without it.
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EntanglementRedux/2.1.0");
            }
            catch { }
            return client;
        }

        private static string LookupLatestVersion(string author, string name)
        {
            // A client is created and disposed for each lookup.
            using (var client = NewClient(TimeSpan.FromSeconds(20)))
            {
                var url = ApiRoot + author + "/" + name + "/";
                // A blocking wait; the callers are QueueLatestMod's thread and Run, both off the
                // game thread.
                var json = client.GetStringAsync(url).GetAwaiter().GetResult();

                // A plain text scan instead of a JSON parser: find the "latest" key, then take the
                // first version_number after it as the newest version.
                int latestArea = json.IndexOf("\"latest\"", StringComparison.Ordinal);
                if (latestArea < 0)
                    return null;
                int start = json.IndexOf("\"version_number\":\"", latestArea, StringComparison.Ordinal);
                if (start < 0)
                    return null;
                start += "\"version_number\":\"".Length;
                int end = json.IndexOf('"', start);
                if (end < 0)
                    return null;
                return json.Substring(start, end - start);
            }
        }

        private static string LookupDownloadUrl(ThunderstorePackage package)
        {
            using (var client = NewClient(TimeSpan.FromSeconds(20)))
            {
                // Same package endpoint as LookupLatestVersion; FindDownloadUrl picks the
                // requested version out of the listing.
                var url = ApiRoot + package.author + "/" + package.name + "/";
                var json = client.GetStringAsync(url).GetAwaiter().GetResult();
                return FindDownloadUrl(json, package.version);
            }
        }

        private static string FindDownloadUrl(string json, string version)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            // The marker includes the closing quote, so version "1.0" doesn't match "1.0.1".
            var marker = "\"version_number\":\"" + version + "\"";
            int at = json.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0)
                return null;

            int urlKey = json.IndexOf("\"download_url\":\"", at, StringComparison.Ordinal);
            // The download_url must come before the next version_number, so a URL from the
            // following entry is never taken. Example: the wanted version at 500 and the next
            // version_number at 900 make a download_url found at 950 give null.
            int next = json.IndexOf("\"version_number\"", at + marker.Length, StringComparison.Ordinal);
            if (urlKey < 0 || (next > 0 && urlKey > next))
                return null;

            int start = urlKey + "\"download_url\":\"".Length;
            int end = json.IndexOf('"', start);
            if (end < 0)
                return null;

            // JSON may escape slashes as "\/"; only that escape is undone.
            var found = json.Substring(start, end - start).Replace("\\/", "/");
            // A listed URL off the Thunderstore host throws instead of returning null, so Run
            // doesn't try its fallback to the newest version.
            if (!IsAllowedUrl(found))
                throw new InvalidOperationException("download URL is not on Thunderstore");
            return found;
        }

        private static void Download(string url, string zipPath)
        {
            // Redirects are followed by hand so a redirect can't step off Thunderstore.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            // A separate client with decompression off, so the bytes written and counted are the
            // zip as served.
            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(DownloadTimeoutMinutes);
            try
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EntanglementRedux/2.1.0");
            }
            catch { }

            try
            {
                // At most five requests, the first plus four redirects; a fifth redirect ends the
                // loop with "too many redirects".
                for (int hop = 0; hop < 5; hop++)
                {
                    // Every hop, the first included, must pass IsAllowedUrl.
                    if (!IsAllowedUrl(url))
                        throw new InvalidOperationException("refusing a redirect off Thunderstore");

                    // ResponseHeadersRead returns once headers arrive, so the size check runs
                    // before any body is read.
                    var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                    int code = (int)response.StatusCode;
                    if (code >= 300 && code < 400)
                    {
                        var location = response.Headers.Location;
                        response.Dispose();
                        if (location == null)
                            throw new InvalidOperationException("redirect had no target");
                        // A relative Location is resolved against the current URL.
                        url = location.IsAbsoluteUri ? location.AbsoluteUri : new Uri(new Uri(url), location).AbsoluteUri;
                        continue;
                    }
                    if (code < 200 || code >= 300)
                    {
                        response.Dispose();
                        throw new InvalidOperationException("Thunderstore returned " + code);
                    }

                    // A missing Content-Length reads as 0, which passes this check and leaves
                    // total 0; the running count below still holds the cap.
                    long size = response.Content.Headers.ContentLength ?? 0;
                    if (size > MaxZipBytes)
                    {
                        response.Dispose();
                        throw new InvalidOperationException("package is over the size limit");
                    }
                    lock (gate) total = size;

                    using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var output = File.Create(zipPath))
                    {
                        // Reads of 256 KiB, with received updated after each write.
                        var buffer = new byte[262144];
                        int read;
                        long sofar = 0;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            sofar += read;
                            // Checked before writing, so the file never grows past the cap.
                            if (sofar > MaxZipBytes)
                                throw new InvalidOperationException("package is over the size limit");
                            output.Write(buffer, 0, read);
                            lock (gate) received = sofar;
                        }
                    }
                    // The response is disposed once its streams close; the finally disposes client
                    // and handler on every exit.
                    response.Dispose();
                    return;
                }
                throw new InvalidOperationException("too many redirects");
            }
            finally
            {
                client.Dispose();
                handler.Dispose();
            }
        }

        /// <summary>Pull one named file out of the package. Returns true when it was a mod.</summary>
        private static bool ExtractNamed(string zipPath, string fileName, FileTransferCategory category)
        {
            // Checked first because fileName comes from a peer and decides both the zip entry and
            // the destination path.
            if (!IsFileName(fileName))
                throw new InvalidOperationException("refusing that file name");

            // A .dll is handled before the dangerous-extension check, which would refuse it; it
            // goes to Mods through ExtractDll and the caller turns the job into a mod install.
            if (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                ExtractDll(zipPath, fileName);
                return true;
            }

            if (IsDangerous(fileName))
                throw new InvalidOperationException("refusing that file name");

            // Maps and playermodels go to their mod folders, everything else under
            // UserData/Entanglement/SyncedItems.
            var destination = Destination(category, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry found = null;
                // Entries match on their last path segment, case-insensitively, so the file can
                // sit in any folder of the zip; the first safe match wins and overwrites an
                // existing file.
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    if (!string.Equals(entry.Name, fileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!SafeEntry(entry.FullName))
                        continue;
                    found = entry;
                    break;
                }
                if (found == null)
                    throw new InvalidOperationException("package does not contain " + fileName);

                found.ExtractToFile(destination, true);
            }
            return false;
        }

        private static string ExtractBodyFiles(string zipPath)
        {
            string first = null;
            // Every .body in the package is extracted flat into the playermodels folder; the first
            // one's name becomes the job's file name.
            var destination = PlayermodelsPatch.playerModelsPath;
            Directory.CreateDirectory(destination);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    if (!SafeEntry(entry.FullName))
                        continue;
                    if (!entry.Name.EndsWith(".body", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Names still holding a slash or backslash are skipped, so every output lands
                    // directly in the playermodels folder.
                    if (entry.Name.IndexOf('/') >= 0 || entry.Name.IndexOf('\\') >= 0)
                        continue;

                    var outPath = Path.Combine(destination, entry.Name);
                    entry.ExtractToFile(outPath, true);
                    if (first == null)
                        first = entry.Name;
                }
            }

            // A package without any .body entry fails the job.
            if (first == null)
                throw new InvalidOperationException("package has no playermodel");
            return first;
        }

        /// <summary>Back-fill the first content file that fits the category.</summary>
        private static string ExtractFirstContentFile(string zipPath, FileTransferCategory category)
        {
            // Returns the first fitting entry in archive order. CustomMap takes .cma or .bcm,
            // Playermodel takes .body, CustomItem takes .melon, .bundle, a map or a body, and
            // other categories take any of these; the file lands in the folder for its own
            // extension, not for the requested category.
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    if (!SafeEntry(entry.FullName))
                        continue;
                    if (!IsFileName(entry.Name))
                        continue;

                    var lower = entry.Name.ToLowerInvariant();
                    bool isMap = lower.EndsWith(".cma") || lower.EndsWith(".bcm");
                    bool isBody = lower.EndsWith(".body");
                    bool isItem = lower.EndsWith(".melon") || lower.EndsWith(".bundle");

                    if (category == FileTransferCategory.CustomMap && !isMap)
                        continue;
                    if (category == FileTransferCategory.Playermodel && !isBody)
                        continue;
                    if (category == FileTransferCategory.CustomItem && !isItem && !isMap && !isBody)
                        continue;

                    if (!isMap && !isBody && !isItem)
                        continue;

                    FileTransferCategory destinationCategory = isMap ? FileTransferCategory.CustomMap :
                        (isBody ? FileTransferCategory.Playermodel : FileTransferCategory.CustomItem);
                    var destination = Destination(destinationCategory, entry.Name);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                    return entry.Name;
                }
            }
            throw new InvalidOperationException("package has no usable content file");
        }

        private static string ExtractMapFile(string zipPath)
        {
            // Only the first .cma or .bcm entry is extracted; further map files stay in the zip.
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    if (!SafeEntry(entry.FullName))
                        continue;
                    if (!IsFileName(entry.Name))
                        continue;

                    var lower = entry.Name.ToLowerInvariant();
                    if (lower.EndsWith(".cma") || lower.EndsWith(".bcm"))
                    {
                        var destination = Destination(FileTransferCategory.CustomMap, entry.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        entry.ExtractToFile(destination, true);
                        return entry.Name;
                    }
                }
            }
            throw new InvalidOperationException("package has no map file");
        }

        /// <summary>Code mods go into the game's Mods folder, which is where MelonLoader reads them from.</summary>
        private static void ExtractDll(string zipPath, string fileName)
        {
            // Mods sits beside the UserData folder, under its parent; only the first safe entry
            // with the given name is extracted, flat into Mods.
            var modsDir = Path.Combine(Directory.GetParent(MelonUtils.UserDataDirectory).FullName, "Mods");
            Directory.CreateDirectory(modsDir);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (!string.Equals(entry.Name, fileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!SafeEntry(entry.FullName))
                        continue;
                    entry.ExtractToFile(Path.Combine(modsDir, entry.Name), true);
                    return;
                }
            }
            throw new InvalidOperationException("package does not contain " + fileName);
        }

        private static void ExtractMod(string zipPath)
        {
            // Every safe entry with an allowed extension is written flat into Mods by its name, so
            // same-named entries from different zip folders overwrite each other in archive order.
            var modsDir = Path.Combine(Directory.GetParent(MelonUtils.UserDataDirectory).FullName, "Mods");
            Directory.CreateDirectory(modsDir);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    if (!SafeEntry(entry.FullName))
                        continue;
                    // A mod is a .dll, plus whatever accompanies it. Don't drop unknown executables.
                    if (!IsDangerous(entry.Name) || entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // Of the dangerous extensions only .dll gets past the outer test, and this
                        // list further limits output to .dll, metadata, text and image files.
                        if (entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                        {
                            var outPath = Path.Combine(modsDir, entry.Name);
                            entry.ExtractToFile(outPath, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps and playermodels go to the folders their mod patches use; every other category
        /// lands in UserData/Entanglement/SyncedItems.
        /// </summary>
        private static string Destination(FileTransferCategory category, string fileName)
        {
            if (category == FileTransferCategory.CustomMap)
                return Path.Combine(CustomMapsPatch.customMapsPath, fileName);
            if (category == FileTransferCategory.Playermodel)
                return Path.Combine(PlayermodelsPatch.playerModelsPath, fileName);
            return Path.Combine(MelonUtils.UserDataDirectory, "Entanglement", "SyncedItems", fileName);
        }

        private static bool SafeEntry(string fullName)
        {
            // Rejects names that start at the root or hold "..", with backslashes read as slashes.
            // Example: "maps/../x.bcm" and "/x.bcm" fail, "maps/x.bcm" passes.
            if (string.IsNullOrEmpty(fullName))
                return false;
            var normalised = fullName.Replace('\\', '/');
            if (normalised.StartsWith("/"))
                return false;
            if (normalised.IndexOf("..", StringComparison.Ordinal) >= 0)
                return false;
            return true;
        }

        private static bool IsDangerous(string fileName)
        {
            // Lowercased first, so ".EXE" counts as well.
            var lower = fileName.ToLowerInvariant();
            return lower.EndsWith(".exe") || lower.EndsWith(".bat") || lower.EndsWith(".cmd") ||
                   lower.EndsWith(".ps1") || lower.EndsWith(".vbs") || lower.EndsWith(".js") ||
                   lower.EndsWith(".scr") || lower.EndsWith(".msi") || lower.EndsWith(".dll") || lower.EndsWith(".bytes");
        }

        /// <summary>
        /// Only the Thunderstore address's scheme and port on its host or one of its subdomains
        /// pass: by default https on thunderstore.io. The EndsWith test needs the leading dot, so
        /// "evilthunderstore.io" does not count as a subdomain.
        /// </summary>
        private static bool IsAllowedUrl(string url)
        {
            // Both the URL and the configured base must parse as absolute; a base that doesn't
            // parse makes every URL fail.
            Uri uri, store;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !Uri.TryCreate(SyncPrefs.ThunderstoreBase, UriKind.Absolute, out store))
                return false;
            // Default ports count, so https without an explicit port is 443 on both sides and
            // matches.
            if (!string.Equals(uri.Scheme, store.Scheme, StringComparison.OrdinalIgnoreCase) || uri.Port != store.Port)
                return false;
            var host = uri.Host.ToLowerInvariant();
            return host == store.Host || host.EndsWith("." + store.Host);
        }

        public static bool IsToken(string value)
        {
            // Up to 64 ASCII letters, digits, '_', '-' or '.'; "." and ".." alone are refused,
            // since they would be path steps once joined into URLs and file names. "1.0.0" and
            // "Custom_Maps" pass, spaces and slashes fail.
            if (string.IsNullOrEmpty(value) || value.Length > 64)
                return false;
            if (value == "." || value == "..")
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.';
                if (!ok)
                    return false;
            }
            return true;
        }

        public static bool IsFileName(string value)
        {
            // Up to 160 characters, no slash, backslash or "..", and Path.GetFileName must give
            // the value back unchanged, so nothing the platform reads as a folder part remains.
            if (string.IsNullOrEmpty(value) || value.Length > 160)
                return false;
            if (value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0 || value.IndexOf("..", StringComparison.Ordinal) >= 0)
                return false;
            return value == Path.GetFileName(value);
        }

        /// <summary>Who owns this file on Thunderstore. Manifests win over guesses.</summary>
        public static bool TryMatchFile(string filePath, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            // Sources in order: a manifest.json up to six folders above the file, the shared index
            // by file, the remembered map, a single exact catalog match, the web index by name, a
            // single loose catalog match, then fixed known files. Each match found after the
            // remembered map is stored with RememberFile, so the next lookup stops there.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return false;

            var dir = new DirectoryInfo(Path.GetDirectoryName(filePath));
            // Six levels: the file's own folder plus five parents.
            for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
            {
                var manifest = Path.Combine(dir.FullName, "manifest.json");
                if (!File.Exists(manifest))
                    continue;

                // A manifest that can't be read, or whose folder isn't named "author-name",
                // doesn't stop the climb; higher folders are still checked.
                if (TryReadManifest(dir, manifest, out package))
                    return true;
            }

            // Match against the cached index
            if (ThunderstoreIndex.TryFile(filePath, out package))
            {
                package = WithVersion(package);
                return true;
            }

            var fileName = Path.GetFileName(filePath);

            if (TryRemembered(fileName, out package))
                return true;

            var stem = Path.GetFileNameWithoutExtension(filePath);
            EnsureCatalog();

            // exact and loose hold the last candidate seen; they're used only when one distinct
            // author/name matched, so whichever entry of that package is held, the package is the
            // same.
            ThunderstorePackage exact = default(ThunderstorePackage);
            ThunderstorePackage loose = default(ThunderstorePackage);
            var exactPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var loosePackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < catalog.Count; i++)
            {
                var candidate = catalog[i];
                var packageKey = candidate.author + "/" + candidate.name;
                // Exact means equal after folding; loose means SharesToken, tried only when the
                // exact test fails for that entry.
                if (NamesMatch(candidate.name, stem) || NamesMatch(candidate.displayName, stem))
                {
                    exact = candidate;
                    exactPackages.Add(packageKey);
                }
                else if (SharesToken(stem, candidate.name) || SharesToken(stem, candidate.displayName))
                {
                    loose = candidate;
                    loosePackages.Add(packageKey);
                }
            }

            int exactCount = exactPackages.Count;
            int looseCount = loosePackages.Count;
            // Two packages with the same folded name count as ambiguous, and the search moves on
            // to the index instead of picking one.
            if (exactCount == 1)
            {
                package = exact;
                RememberFile(fileName, package);
                return true;
            }

            // The loaded web index knows far more names than the manifests on
            // this PC, so it gets the next say before the thin local lists.
            if (ThunderstoreIndex.TryName(stem, null, out package))
            {
                RememberFile(fileName, package);
                return true;
            }

            // An indexed mod with a shared word is still more reliable than a guess.
            if (exactCount == 0 && looseCount == 1)
            {
                package = loose;
                RememberFile(fileName, package);
                return true;
            }

            if (TryKnownFile(fileName, stem, out package))
            {
                RememberFile(fileName, package);
                return true;
            }

            EntangleLogger.Warn("[Thunderstore] Could not match file '" + fileName + "' to a Thunderstore package.");
            return false;
        }

        /// <summary>Match a loaded mod's display name to a package, for downloads with no file name.</summary>
        public static bool TryMatchModName(string modName, out ThunderstorePackage package)
        {
            // The same search with no author to narrow it.
            return TryMatchModName(modName, null, out package);
        }

        public static bool TryMatchModName(string modName, string author, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            if (string.IsNullOrEmpty(modName))
                return false;

            // Hand-mapped framework mods come first, ahead of any catalog search.
            if (TryKnownMod(modName, out package))
                return true;

            // If the mod's file is on disk, the cached index can identify it by the file.
            var filePath = ModFile(modName);
            ThunderstorePackage fromFile;
            // ModFile gives null when the mod isn't loaded or its path can't be read, which skips
            // the index lookup by file.
            if (!string.IsNullOrEmpty(filePath) && ThunderstoreIndex.TryFile(filePath, out fromFile))
            {
                package = WithVersion(fromFile);
                return true;
            }

            EnsureCatalog();
            ThunderstorePackage exact = default(ThunderstorePackage);
            ThunderstorePackage exactAuthor = default(ThunderstorePackage);
            ThunderstorePackage loose = default(ThunderstorePackage);
            var exactPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var exactAuthorPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var loosePackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The same counting as TryMatchFile, plus a set of exact matches whose author equals
            // the given one; a null or empty author leaves that set empty.
            for (int i = 0; i < catalog.Count; i++)
            {
                var candidate = catalog[i];
                var packageKey = candidate.author + "/" + candidate.name;
                if (NamesMatch(candidate.displayName, modName) || NamesMatch(candidate.name, modName))
                {
                    exact = candidate;
                    exactPackages.Add(packageKey);
                    if (!string.IsNullOrEmpty(author) && string.Equals(candidate.author, author, StringComparison.OrdinalIgnoreCase))
                    {
                        exactAuthor = candidate;
                        exactAuthorPackages.Add(packageKey);
                    }
                }
                else if (SharesToken(modName, candidate.displayName) || SharesToken(modName, candidate.name))
                {
                    loose = candidate;
                    loosePackages.Add(packageKey);
                }
            }

            // When the broadcast included the sender, prefer their exact package
            // over unrelated packages that happen to share a display name.
            if (exactAuthorPackages.Count == 1)
            {
                package = exactAuthor;
                return true;
            }

            if (exactPackages.Count == 1)
            {
                package = exact;
                return true;
            }

            // After the web index come a single loose catalog match and then a direct lookup under
            // the given author.
            if (ThunderstoreIndex.TryName(modName, author, out package))
                return true;

            if (exactPackages.Count == 0 && loosePackages.Count == 1)
            {
                package = loose;
                return true;
            }

            // Only tried with a valid author token, since that author becomes part of the guessed
            // package.
            if (IsToken(author) && TryLookupAuthorPackage(author, modName, out package))
                return true;

            package = default(ThunderstorePackage);
            return false;
        }

        private static bool SamePackage(ThunderstorePackage a, ThunderstorePackage b)
        {
            // Compares author and name only, ignoring version and display name.
            return string.Equals(a.author, b.author, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(a.name, b.name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Path to the .dll a loaded mod came from, or null.</summary>
        private static string ModFile(string modName)
        {
            // Any failure while enumerating mods yields null; the first loaded mod whose name
            // equals modName decides the result, even when no path is found for it.
            try
            {
                foreach (MelonMod mod in MelonHandler.Mods)
                {
                    if (mod == null) continue;
                    string name = null;
                    try { name = mod.Info.Name; } catch { }
                    if (!string.Equals(name, modName, StringComparison.OrdinalIgnoreCase)) continue;

                    string location = null;
                    try
                    {
                        // some MelonLoader versions expose the mod's Assembly
                        var asmProp = mod.GetType().GetProperty("Assembly");
                        var asm = asmProp != null ? asmProp.GetValue(mod, null) as System.Reflection.Assembly : null;
                        if (asm != null) location = asm.Location;
                    }
                    catch { }

                    // otherwise a Location property holds the file path itself
                    if (string.IsNullOrEmpty(location))
                    {
                        try
                        {
                            var prop = mod.GetType().GetProperty("Location");
                            location = prop != null ? prop.GetValue(mod, null) as string : null;
                        }
                        catch { }
                    }
                    return string.IsNullOrEmpty(location) ? null : location;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Give a package a version when the match didn't carry a usable one.</summary>
        private static ThunderstorePackage WithVersion(ThunderstorePackage package)
        {
            // A version counts as usable only as a token with a dot after its first character, so
            // "latest" or "1" are replaced. The order is the catalog version, then the web index's
            // latest, then "latest", which Run resolves at download time.
            if (IsToken(package.version) && package.version.IndexOf('.') > 0)
                return package;

            EnsureCatalog();
            for (int i = 0; i < catalog.Count; i++)
                if (SamePackage(catalog[i], package) && IsToken(catalog[i].version))
                {
                    package.version = catalog[i].version;
                    return package;
                }

            // Not installed, but the web index knows the real latest version.
            bool known; string webVersion;
            if (ThunderstoreIndex.TryKnowsPackage(package.author, package.name, out known, out webVersion) && known && IsToken(webVersion))
            {
                package.version = webVersion;
                return package;
            }

            package.version = "latest";
            return package;
        }

        // Mods that don't identify themselves as a Thunderstore package, so we map them by hand.
        private static bool TryKnownMod(string modName, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            // Folding makes "Custom Maps", "custom-maps" and "CustomMaps" all read as
            // "custommaps".
            string author = null;
            string name = null;
            var folded = FoldName(modName);
            if (folded == "customplayermodels" || folded == "playermodels" || folded == "playermodel")
            {
                author = "ContentAuthor";
                name = "Player_Models";
            }
            else if (folded == "custommaps" || folded == "custommap")
            {
                author = "ContentAuthor";
                name = "Custom_Maps";
            }
            else if (folded == "fieldinjector" || folded == "fieldinjection")
            {
                author = "InjectorAuthor";
                name = "FieldInjection";
            }
            else if (folded == "modthatisnotmod")
            {
                author = "LibraryAuthor";
                name = "ModThatIsNotMod";
            }
            // Names outside the fixed list go back to the caller's catalog and index searches.
            if (name == null)
                return false;

            // Prefer the installed version; otherwise use a known fallback.
            if (TryFillFromCatalog(author, name, modName, out package))
                return true;

            package = new ThunderstorePackage
            {
                author = author,
                name = name,
                version = KnownFallbackVersion(name),
                displayName = string.IsNullOrEmpty(modName) ? name : modName
            };
            // Unlike TryFillLatest, this path uses the fixed fallback without asking the web
            // index.
            return IsToken(package.version);
        }

        /// <summary>
        /// Fixed versions for well-known mods, used when neither the local lists
        /// nor the web index give one.
        /// </summary>
        private static string KnownFallbackVersion(string name)
        {
            // Any name not listed gets "1.0.0".
            if (name == "Player_Models") return "1.3.3";
            if (name == "Custom_Maps") return "2.1.0";
            if (name == "FieldInjection") return "1.1.0";
            if (name == "ModThatIsNotMod") return "0.2.7";
            if (name == "Playground" || name == "Wuhu_Island") return "1.2.0";
            if (name == "Classic_Spiderman") return "1.0.0";
            return "1.0.0";
        }

        /// <summary>
        /// The first catalog entry for author/name with a token version wins; its display name is
        /// filled in only when the entry has none.
        /// </summary>
        private static bool TryFillFromCatalog(string author, string name, string display, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            EnsureCatalog();
            for (int i = 0; i < catalog.Count; i++)
            {
                if (!string.Equals(catalog[i].author, author, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(catalog[i].name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!IsToken(catalog[i].version))
                    continue;

                package = catalog[i];
                if (string.IsNullOrEmpty(package.displayName))
                    package.displayName = display;
                return true;
            }
            return false;
        }

        // Loose files carry no package details, so match a few known ones by file name.
        private static bool TryKnownFile(string fileName, string stem, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            // Checks the folded stem and the lowercased full name; the first word found decides,
            // in the order playground, spider, wuhu. Example: "spiderman_suit.body" folds to
            // "spidermansuit" and maps to the fixed playermodel package.
            var lower = (fileName ?? "").ToLowerInvariant();
            var folded = FoldName(stem);
            if (folded.IndexOf("playground", StringComparison.Ordinal) >= 0 || lower.IndexOf("playground") >= 0)
                return TryFillLatest("MapAuthor", "Playground", stem, out package);
            if (folded.IndexOf("spiderman", StringComparison.Ordinal) >= 0 || lower.IndexOf("spider") >= 0)
                return TryFillLatest("ModelAuthor", "Classic_Spiderman", stem, out package);
            if (folded.IndexOf("wuhuisland", StringComparison.Ordinal) >= 0 || lower.IndexOf("wuhu") >= 0)
                return TryFillLatest("MapAuthor", "Wuhu_Island", stem, out package);
            return false;
        }

        /// <summary>Fill the version on a guessed package from the local lists or the web index.</summary>
        private static bool TryFillLatest(string author, string name, string display, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            // Results, fallback guesses included, are cached by author/name; nothing in this class
            // removes entries, so later calls return the cached package even after the catalog or
            // index learns more.
            var cacheKey = author + "/" + name;
            ThunderstorePackage cached;
            if (lookupCache.TryGetValue(cacheKey, out cached))
            {
                package = cached;
                return true;
            }

            EnsureCatalog();
            for (int i = 0; i < catalog.Count; i++)
            {
                if (!string.Equals(catalog[i].author, author, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(catalog[i].name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!IsToken(catalog[i].version))
                    continue;

                package = catalog[i];
                if (string.IsNullOrEmpty(package.displayName))
                    package.displayName = display;
                lookupCache[cacheKey] = package;
                return true;
            }

            bool known; string webVersion;
            if (ThunderstoreIndex.TryKnowsPackage(author, name, out known, out webVersion))
            {
                // The web index answered that the package doesn't exist; that is a firm no, and
                // nothing is cached.
                if (!known)
                    return false;

                package = new ThunderstorePackage
                {
                    author = author,
                    name = name,
                    version = webVersion,
                    displayName = string.IsNullOrEmpty(display) ? name : display
                };
                lookupCache[cacheKey] = package;
                return true;
            }

            // The web index has not answered. Fall back to a known version so a
            // supported mod still installs.
            string fallback = KnownFallbackVersion(name);
            package = new ThunderstorePackage
            {
                author = author,
                name = name,
                version = fallback,
                displayName = string.IsNullOrEmpty(display) ? name : display
            };
            // Caching the fallback means a later answer from the web index doesn't replace it this
            // session.
            lookupCache[cacheKey] = package;
            // The guessed fallback stays out of the catalog, which lists what is installed.
            EntangleLogger.Debug("[Thunderstore] Mapped '" + display + "' to " + author + "/" + name + "/" + fallback);
            return true;
        }

        /// <summary>Find a package by its author's own account, used when a mod isn't in our local lists.</summary>
        private static bool TryLookupAuthorPackage(string author, string modName, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            // Name variants are tried in order and the first one TryFillLatest resolves wins;
            // while the index hasn't answered, TryFillLatest accepts with a fallback version, so
            // the first candidate passing IsToken wins.
            string[] candidates = NameCandidates(modName);
            for (int i = 0; i < candidates.Length; i++)
            {
                if (string.IsNullOrEmpty(candidates[i]) || !IsToken(candidates[i]))
                    continue;
                if (TryFillLatest(author, candidates[i], modName, out package))
                    return true;
            }
            return false;
        }

        private static string[] NameCandidates(string modName)
        {
            // Example: "Custom Maps" gives "Custom_Maps", "Maps" and "custommaps"; "CustomItems"
            // gives "CustomItems", "Items" and "customitems".
            string underscored = (modName ?? "").Replace(' ', '_').Replace('-', '_');
            string trimmed = underscored;
            if (trimmed.StartsWith("Custom_", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(7);
            else if (trimmed.StartsWith("Custom", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 6)
                trimmed = trimmed.Substring(6);
            return new[] { underscored, trimmed, FoldName(modName) };
        }

        private static bool TryReadManifest(DirectoryInfo dir, string manifestPath, out ThunderstorePackage package)
        {
            package = default(ThunderstorePackage);
            string json;
            try { json = File.ReadAllText(manifestPath); }
            catch { return false; }

            // Read as text: the first "name" and "version_number" string values written with no
            // space around the colon.
            var name = ReadJsonString(json, "name");
            var version = ReadJsonString(json, "version_number");
            if (!IsToken(name) || !IsToken(version))
                return false;

            // A manifest carries no author, so it is taken from the folder name "author-name".
            var author = AuthorFromFolder(dir.Name, name);
            if (!IsToken(author))
                return false;

            package.author = author;
            package.name = name;
            package.version = version;
            package.displayName = name;
            return true;
        }

        private static string AuthorFromFolder(string folder, string packageName)
        {
            // Example: folder "SomeAuthor-Custom_Maps" with name "Custom_Maps" gives "SomeAuthor";
            // a folder equal to "-Custom_Maps", or not ending in the name, gives null.
            var suffix = "-" + packageName;
            if (folder.Length <= suffix.Length)
                return null;
            if (!folder.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return null;
            return folder.Substring(0, folder.Length - suffix.Length);
        }

        /// <summary>Every manifest Thunderstore installed under Mods/.</summary>
        private static void ScanManifests(string root)
        {
            // Walks every subfolder of root; a failing directory walk skips the whole scan.
            if (!Directory.Exists(root))
                return;

            string[] manifests;
            try { manifests = Directory.GetFiles(root, "manifest.json", SearchOption.AllDirectories); }
            catch { return; }

            for (int i = 0; i < manifests.Length; i++)
            {
                ThunderstorePackage package;
                if (TryReadManifest(new DirectoryInfo(Path.GetDirectoryName(manifests[i])), manifests[i], out package))
                    catalog.Add(package);
            }
        }

        /// <summary>r2modman and the official manager keep a profile per mod setup.</summary>
        private static void ScanManagerLists()
        {
            // One profiles folder under each manager game folder the index reports.
            foreach (string managerFolder in ThunderstoreIndex.ManagerGameFolders)
            {
                ScanProfileRoot(Path.Combine(managerFolder, "profiles"));
            }
        }

        private static void ScanProfileRoot(string root)
        {
            if (!Directory.Exists(root))
                return;

            string[] lists;
            // Any depth under profiles; every mods.yml is read, so a package in several profiles
            // is listed several times in the catalog.
            try { lists = Directory.GetFiles(root, "mods.yml", SearchOption.AllDirectories); }
            catch { return; }

            for (int i = 0; i < lists.Length; i++)
                ReadModsYml(lists[i]);
        }

        /// <summary>
        /// Reads a Thunderstore profile list. It is a small fixed layout, so a
        /// line reader beats pulling in a YAML library.
        /// </summary>
        private static void ReadModsYml(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch { return; }

            // Fields of the current entry; a "- " line starts a new entry and commits the previous
            // one.
            string name = null, author = null, display = null, website = null;
            int major = -1, minor = -1, patch = -1;
            bool enabled = true;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                // The "- " line also carries the new entry's first key, so after the reset it
                // still goes through the key parser below.
                if (line.StartsWith("- "))
                {
                    // The first commit, before any entry, has every field null and is dropped by
                    // CommitYml's checks.
                    CommitYml(name, author, display, website, major, minor, patch, enabled);
                    name = author = display = website = null;
                    major = minor = patch = -1;
                    enabled = true;
                }

                string key, value;
                if (!SplitYml(line, out key, out value))
                    continue;

                // Keys other than these are ignored.
                if (key == "name") name = value;
                else if (key == "authorName") author = value;
                else if (key == "displayName") display = value;
                else if (key == "websiteUrl") website = value;
                else if (key == "enabled") enabled = value != "false";
                else if (key == "major") int.TryParse(value, out major);
                else if (key == "minor") int.TryParse(value, out minor);
                else if (key == "patch") int.TryParse(value, out patch);
            }
            // Commits the last entry, which has no following "- " line.
            CommitYml(name, author, display, website, major, minor, patch, enabled);
        }

        private static void CommitYml(string name, string author, string display, string website, int major, int minor, int patch, bool enabled)
        {
            // The website's two path parts override authorName and name when they pass IsToken;
            // prefix stripping runs after that.
            ApplyWebsite(website, ref author, ref name);
            StripAuthorPrefix(ref author, ref name);

            if (!enabled)
                return;
            if (!IsToken(name) || !IsToken(author))
                return;
            // Entries without a major number are skipped.
            if (major < 0)
                return;

            // Example: major 1, minor 3, patch 3 gives "1.3.3".
            string version = major + "." + minor + "." + patch;
            catalog.Add(new ThunderstorePackage
            {
                author = author,
                name = name,
                version = version,
                displayName = string.IsNullOrEmpty(display) ? name : display
            });
        }

        /// <summary>Some lists write "Author-Name", which is not a valid package name.</summary>
        private static void StripAuthorPrefix(ref string author, ref string name)
        {
            if (string.IsNullOrEmpty(author) || string.IsNullOrEmpty(name))
                return;
            // Example: author "SomeAuthor" and name "SomeAuthor-Pack" give "Pack"; a name equal to
            // or shorter than the prefix is left alone.
            var prefix = author + "-";
            if (name.Length <= prefix.Length)
                return;
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(prefix.Length);
        }

        private static void ApplyWebsite(string url, ref string author, ref string name)
        {
            if (string.IsNullOrEmpty(url))
                return;

            // https://thunderstore.io/c/boneworks/p/Author/Package_Name/
            int at = url.IndexOf("/p/", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return;

            // Takes the two path segments after "/p/"; each replaces the current value only when
            // it passes IsToken.
            var parts = url.Substring(at + "/p/".Length).Trim('/').Split('/');
            if (parts.Length < 2)
                return;

            if (IsToken(parts[0]))
                author = parts[0];
            if (IsToken(parts[1]))
                name = parts[1];
        }

        private static bool NamesMatch(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                return true;

            // Ignore case and separators, so "custom-maps" still finds "Custom_Maps".
            string fa = FoldName(a);
            string fb = FoldName(b);
            // A name made only of separators folds to empty and never matches. Example:
            // "custom-maps" and "Custom_Maps" both fold to "custommaps".
            return fa.Length > 0 && fa == fb;
        }

        /// <summary>True when the two names share a meaningful word, so "Bomb Shop Mortar"
        /// matches "BombShopMortar" even though the display names differ.</summary>
        private static bool SharesToken(string a, string b)
        {
            string fa = FoldName(a);
            string fb = FoldName(b);
            // Folded names under 6 characters never match, so short words don't link unrelated
            // packages.
            if (fa.Length < 6 || fb.Length < 6)
                return false;
            if (fa.Contains(fb) || fb.Contains(fa))
                return true;

            // Any common run of 8 or more characters.
            string shorter = fa.Length <= fb.Length ? fa : fb;
            string longer = fa.Length <= fb.Length ? fb : fa;
            // Longest runs are tried first, down to 8 characters. Example: "wuhuislandmap" and
            // "mywuhuisland" share "wuhuisland", 10 characters, and match.
            for (int len = shorter.Length; len >= 8; len--)
            {
                for (int start = 0; start + len <= shorter.Length; start++)
                {
                    if (longer.IndexOf(shorter.Substring(start, len), StringComparison.Ordinal) >= 0)
                        return true;
                }
            }

            return CommonPrefix(fa, fb) >= 10;
        }

        private static int CommonPrefix(string a, string b)
        {
            // Counts equal leading characters, up to the shorter length.
            int limit = Math.Min(a.Length, b.Length);
            int i = 0;
            while (i < limit && a[i] == b[i])
                i++;
            return i;
        }

        private static string FoldName(string value)
        {
            // Lowercases ASCII A–Z only and drops '_', '-', ' ' and '.'; other characters are kept
            // as they are. Example: "Wuhu_Island.v2" gives "wuhuislandv2".
            if (string.IsNullOrEmpty(value))
                return "";
            var chars = new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
                if (c == '_' || c == '-' || c == ' ' || c == '.') continue;
                chars[length++] = c;
            }
            return new string(chars, 0, length);
        }

        /// <summary>
        /// TryFillLatest's results keyed by "author/name", case-insensitive.
        /// </summary>
        private static readonly Dictionary<string, ThunderstorePackage> lookupCache = new Dictionary<string, ThunderstorePackage>(StringComparer.OrdinalIgnoreCase);

        // file name -> package, learned whenever a file is matched
        private static readonly Dictionary<string, ThunderstorePackage> rememberedFiles = new Dictionary<string, ThunderstorePackage>(StringComparer.OrdinalIgnoreCase);

        private static string RememberPath()
        {
            // Append-only text, one "fileName<TAB>author/name/version" line per match.
            return Path.Combine(MelonUtils.UserDataDirectory, "Entanglement", "ts_files.txt");
        }

        private static void RememberFile(string fileName, ThunderstorePackage package)
        {
            // Keyed by bare file name, so the same file in different folders maps to one package.
            fileName = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(fileName) || !IsToken(package.author) || !IsToken(package.name))
                return;

            // The in-memory entry is replaced while the file gets another line; loading keeps the
            // later lines, so the newest mapping survives a restart.
            lock (gate)
                rememberedFiles[fileName] = package;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RememberPath()));
                File.AppendAllText(RememberPath(), fileName + "\t" + package.author + "/" + package.name + "/" + package.version + "\n");
            }
            catch { }
        }

        private static bool TryRemembered(string fileName, out ThunderstorePackage package)
        {
            // Loads the file on first use.
            LoadRemembered();
            lock (gate)
                return rememberedFiles.TryGetValue(fileName, out package);
        }

        private static bool rememberedLoaded = false;
        private static void LoadRemembered()
        {
            if (rememberedLoaded) return;
            // Set before reading, so a missing or unreadable file isn't read again.
            rememberedLoaded = true;
            var path = RememberPath();
            if (!File.Exists(path)) return;
            string[] lines;
            try { lines = File.ReadAllLines(path); } catch { return; }
            for (int i = 0; i < lines.Length; i++)
            {
                int tab = lines[i].IndexOf('\t');
                // Lines with no tab, or a tab first, are skipped; the package part needs exactly
                // three IsToken pieces.
                if (tab <= 0) continue;
                var fileName = lines[i].Substring(0, tab).Trim();
                var parts = lines[i].Substring(tab + 1).Trim().Split('/');
                if (parts.Length != 3) continue;
                if (!IsToken(parts[0]) || !IsToken(parts[1]) || !IsToken(parts[2])) continue;
                lock (gate)
                    rememberedFiles[fileName] = new ThunderstorePackage { author = parts[0], name = parts[1], version = parts[2], displayName = fileName };
            }
        }

        /// <summary>
        /// The catalog is built on first use and never rebuilt here, so packages installed later in
        /// the session aren't in it.
        /// </summary>
        private static bool catalogLoaded = false;
        // Packages found in installed manifests and mod manager profiles.
        private static List<ThunderstorePackage> catalog;
        /// <summary>
        /// Also starts the index warm-up if Tick hasn't, since matchers can run before the first
        /// Tick.
        /// </summary>
        private static void EnsureCatalog()
        {
            if (!indexStarted)
            {
                indexStarted = true;
                ThunderstoreIndex.Warmup();
            }
            if (catalogLoaded) return;
            catalogLoaded = true;
            catalog = new List<ThunderstorePackage>();
            LoadRemembered();

            // The Mods folder beside UserData first, then every mod manager profile; the catalog
            // keeps duplicates, which is why matchers count distinct author/name keys.
            ScanManifests(Path.Combine(Directory.GetParent(MelonUtils.UserDataDirectory).FullName, "Mods"));
            ScanManagerLists();

            EntangleLogger.Log("[Thunderstore] Indexed " + catalog.Count + " package(s) from r2modman/manifests.");
        }

        private static bool SplitYml(string line, out string key, out string value)
        {
            key = null;
            value = null;
            int colon = line.IndexOf(':');
            if (colon < 0)
                return false;
            // The leading list dash is stripped from the key, so "- name: Foo" gives key "name"
            // and value "Foo"; surrounding quotes are trimmed from values.
            key = line.Substring(0, colon).Trim().TrimStart('-').Trim();
            value = line.Substring(colon + 1).Trim().Trim('\'', '"');
            return key.Length > 0;
        }

        private static string ReadJsonString(string json, string key)
        {
            // Needs no space between key, colon and opening quote, and the value ends at the next
            // quote.
            var marker = "\"" + key + "\":\"";
            int start = json.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0)
                return null;
            start += marker.Length;
            int end = json.IndexOf('"', start);
            if (end < 0)
                return null;
            return json.Substring(start, end - start);
        }

        private static void SetNotice(string text)
        {
            // Replaces any notice Tick hasn't shown yet.
            lock (gate)
                notice = text;
        }
    }
}
