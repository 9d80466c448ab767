using System;
using System.Runtime.CompilerServices;
using MelonLoader;
using Entanglement.Data;
using Entanglement.Managers;
using Entanglement.Network;
using Entanglement.Representation;
using Entanglement.Objects;
using Entanglement.Patching;
using Entanglement.Sync;
using Entanglement.UI;

[assembly: MelonInfo(typeof(Entanglement.EntanglementMod), "Entanglement", "2.1.0", "talrolix")]

namespace Entanglement
{
    /// <summary>
    /// The class the mod loader starts: it calls each part at start, every frame, on level load and
    /// at quit.
    /// </summary>
    public class EntanglementMod : MelonMod
    {
        public static EntanglementMod Instance;

        /// <summary>
        /// The three parts joined with dots, so 2, 1 and 0 give "2.1.0".
        /// </summary>
        public static readonly string VersionString = EntanglementVersion.versionMajor + "." + EntanglementVersion.versionMinor + "." + EntanglementVersion.versionPatch;

        public override void OnApplicationStart()
        {
            // Set before Start, so any part that reaches for Instance while starting finds it.
            Instance = this;
            // Steamworks.NET must be resolvable before any method that names a Steam type is compiled.
            SteamworksEmbed.HookResolve();
            Start();
        }

        /// <summary>
        /// Kept out of line so that its Steam types are resolved only when Start is compiled, which
        /// is after the hook above is in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            EntangleLogger.Log("Entanglement " + VersionString + " (" + EntanglementVersion.BuildTag + ")", ConsoleColor.Cyan);
            ChecksumTool.CalculateMod();
            DebugLog.Initialize();
            // Handlers are registered before any networking starts, so no packet is read before
            // its handler exists.
            NetworkMessageRegistry.RegisterHandlers(typeof(EntanglementMod).Assembly);
            Patcher.Initialize();
            // Steam comes up before the client and the invite and update parts that run over it.
            SteamIntegration.Init();
            Client.StartClient();
            DiscordInvite.Start();
            UpdateCheck.Start();
            // A package downloaded in place of a requested file lands as a received file would.
            Thunderstore.RegisterInstaller(FileTransferCategory.CustomItem, (file, note) => CustomItemSync.OnFileDone(new FileTransfer { fileName = file }, System.IO.Path.Combine(MelonUtils.UserDataDirectory, "Entanglement", "SyncedItems", file)));
            Thunderstore.RegisterInstaller(FileTransferCategory.Playermodel, (file, note) => PlayermodelSync.OnFileDone(new FileTransfer { fileName = file }, System.IO.Path.Combine(Compat.Playermodels.PlayermodelsPatch.playerModelsPath, file)));
            // A map needs no install step here; only its pending request is dropped.
            Thunderstore.RegisterInstaller(FileTransferCategory.CustomMap, (file, note) => CustomMapSync.ClearRequested(file));
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // The old level's objects are gone: what was kept by their ids goes before any message
            // held during the load is handled.
            ObjectSync.OnSceneCleanup();
            NpcOwnership.Clear();
            NpcTrace.OnSceneCleanup();
            PooleeSyncable.OnSceneCleanup();
            NpcPending.OnSceneCleanup();
            CorpseCleanup.Clear();
            NpcConfigSync.OnSceneCleanup();
            SpawnCatchUp.OnSceneCleanup();
            NpcPoolGuard.OnSceneCleanup();
            NpcDespawnSync.OnSceneCleanup();
            NpcOwnerWatch.OnSceneCleanup();
            SceneNpcSync.OnSceneCleanup();
            TurretSync.OnSceneCleanup();
            BossClawSync.OnSceneCleanup();
            // The reps outlive the level: their proxies go back into the claw's map.
            foreach (var remote in PlayerRepresentation.Remotes())
                remote.Value.EnsureEnemyTarget();
            TurretSight.OnSceneCleanup();
            LargePropSync.OnSceneCleanup();
            RepCollisionGuard.OnSceneCleanup();
            ManipulatorSync.OnSceneCleanup();
            TransformMirrorPatch.OnSceneCleanup();
            SceneNpcHost.OnSceneCleanup();
            BreakSync.OnSceneCleanup();
            // Runs after BreakSync's cleanup, so the homes are taken from the new level's pieces.
            BreakPieces.CaptureHomes();
            HolsterSync.Clear();
            TransformCollisionMessageHandler.Clear();
            HeldGripGuard.OnSceneCleanup();
            SceneEventSync.OnSceneWasInitialized(sceneName);
            StoryInteractSync.OnSceneCleanup();
            ButtonTogglePatch.ClearRemoteHolds();
            ButtonTogglePatch.ClearTurretButtons();
            TriggerRelay.OnSceneCleanup();
            ZoneTrackingUtilities.OnSceneCleanup();
            RepTargetEmulator.OnSceneCleanup();
            RemoteZonePresence.OnSceneCleanup();
            GunSlideSync.Clear();
            // This runs once the old level's state is cleared, since it is keyed to objects that
            // no longer exist.
            SlowMoSync.OnSceneLoaded();
            SceneLoader.OnSceneWasInitialized();
            GameNotify.OnSceneWasInitialized();
            EntanglementRadial.OnSceneWasInitialized();
            GameRadial.OnSceneWasInitialized();
            DownloadUI.OnSceneWasInitialized();
            LevelChangeAnnouncer.OnSceneWasInitialized(buildIndex);
            // The player's scripts are found again for the new level before presence is updated
            // and the ready steps run.
            PlayerScripts.GetPlayerScripts();
            SteamIntegration.UpdateActivity();
            // The ready steps come last, after every cleanup has emptied what they fill.
            NpcPoolGuard.OnSceneReady();
            TurretSync.OnSceneReady();
            LargePropSync.OnSceneReady();
        }

        /// <summary>
        /// The old level goes as a new one starts loading.
        /// </summary>
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            PlayerDeathManager.OnLevelLoadStarting();
        }

        public override void OnUpdate()
        {
            // BeginFrame opens the frame's stats and NetStats.Tick closes them last.
            NetStats.BeginFrame();
            HitSource.BeginFrame();
            // Packets are handed to the node before the node ticks, so it acts on this frame's
            // messages.
            SteamIntegration.Tick();
            Node.activeNode?.Tick();
            PhysicsCatchUp.Tick();
            GameNotify.Tick();
            PlayerDeathManager.Tick();
            PlayerRepresentation.Tick();
            // Pins go on the reps where their poses have just put them.
            HolsterSync.Tick();
            HeldGripGuard.Tick();
            Voice.VoiceManager.Tick();
            SceneEventSync.Tick();
            GunSlideSync.Tick();
            SlowMoSync.Tick();
            // The slow-motion state is brought up to date before it is applied.
            SlowMoSync.Apply();
            Sync.FileTransferManager.Tick();
            Sync.CustomMapSync.Tick();
            DiscordInvite.DrainJoins();
            SpawnCatchUp.Tick();
            SceneNpcSync.Tick();
            TurretSync.Tick();
            BossClawSync.Tick();
            NpcConfigSync.Tick();
            NpcOwnerWatch.Tick();
            NpcPoolGuard.Tick();
            NpcDespawnSync.Tick();
            CorpseCleanup.Tick();
            LargePropSync.Tick();
            RepCollisionGuard.Tick();
            ManipulatorSync.Tick();
            RepTargetEmulator.Tick();
            RemoteZonePresence.Tick();
            Thunderstore.Tick();
            UpdateCheck.Tick();
            EntanglementRadial.Tick();
            GameRadial.Tick();
            DownloadUI.Update();
            NetStats.Tick();
        }

        public override void OnFixedUpdate()
        {
            NetStats.MarkFixed();
        }

        public override void OnLateUpdate()
        {
            NetStats.MarkLateEnd();
        }

        public override void OnApplicationQuit()
        {
            // A host closes the whole server; a client only leaves it.
            if (Server.instance != null)
                Server.instance.Shutdown();
            else
                Client.instance?.DisconnectFromServer(false);
            DiscordInvite.Stop();
            // Steam goes last, after the leaving messages above have been sent.
            SteamIntegration.Shutdown();
        }
    }
}
