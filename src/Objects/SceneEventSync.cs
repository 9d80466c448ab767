using System;
using System.Collections.Generic;
using System.Globalization;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Patching;
using StressLevelZero.AI;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Weapons;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// What a player does to the level (a door, a button, a lever, power, a lift, a train, a zone) goes
    /// to the lobby as a SceneEvent addressed by the object's path, and is done to the object of that
    /// path on every other machine. The host keeps the level's events for players who come later.
    /// </summary>
    public static class SceneEventSync
    {
        /// <summary>
        /// True while a received event is applied: what the game does because of it is done on every
        /// machine already, so nothing is sent meanwhile.
        /// </summary>
        public static bool applyingRemote;

        /// <summary>
        /// Logs every event sent and applied.
        /// </summary>
        public static bool traceEnabled;

        // One action reported twice (two sensors on one switch) within this many seconds is one event;
        // the same action after it is a new one.
        private const float MarkWindow = 1f;

        // What a level's scripts do as it comes up happens on every machine by itself.
        private const float SettleTime = 2f;

        // An event whose object isn't there yet is tried again this often, for this long.
        private const float RetryEvery = 0.5f;
        private const float RetryFor = 10f;

        private static readonly Dictionary<long, float> marks = new Dictionary<long, float>();
        private static readonly List<SceneEventMessageData> kept = new List<SceneEventMessageData>();
        private static readonly List<KeyValuePair<SceneEventMessageData, float>> retries = new List<KeyValuePair<SceneEventMessageData, float>>();
        private static ushort sceneTag;
        private static float readyAt;
        private static float nextRetry;

        /// <summary>
        /// Seconds since the scene became ready.
        /// </summary>
        public static float SinceReady => Time.realtimeSinceStartup - readyAt;

        /// <summary>
        /// While the level sets itself up: events are marked, not sent.
        /// </summary>
        public static bool Settling => SinceReady < SettleTime;

        public static int RetriesPending => retries.Count;

        /// <summary>
        /// The same on every machine for one level and another for the next (0 before any), so an
        /// event from a level already left is told apart.
        /// </summary>
        public static ushort CurrentSceneTag()
        {
            return sceneTag;
        }

        /// <summary>
        /// The objects' instance ids the keys are made of hold for one scene only.
        /// </summary>
        public static void OnSceneWasInitialized(string sceneName)
        {
            marks.Clear();
            kept.Clear();
            retries.Clear();
            // A hash of our own, since string.GetHashCode differs between processes.
            uint hash = 2166136261;
            foreach (char c in sceneName ?? "")
                hash = (hash ^ c) * 16777619;
            sceneTag = (ushort)(hash ^ (hash >> 16));
            if (sceneTag == 0)
                sceneTag = 1;
            readyAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// One key per object and kind of event; the arg is not part of it.
        /// </summary>
        public static long EventKey(int instanceId, SceneEventType type)
        {
            return ((long)instanceId << 8) | (byte)type;
        }

        /// <summary>
        /// True the first time, false for the same key again within MarkWindow.
        /// </summary>
        public static bool MarkEvent(long key)
        {
            float now = Time.realtimeSinceStartup;
            if (marks.TryGetValue(key, out float at) && now - at < MarkWindow)
                return false;
            marks[key] = now;
            return true;
        }

        public static string BuildEventPath(Transform t)
        {
            return t.GetFullPath();
        }

        /// <summary>
        /// "@x,y,z" of where the object sat when the scene came up (else where it is), which tells
        /// apart objects of the same path.
        /// </summary>
        public static string SpotSuffix(Transform t)
        {
            Vector3 spot = BreakPieces.TryGetHome(t, out Vector3 home) ? home : t.position;
            return string.Format(CultureInfo.InvariantCulture, "@{0:F2},{1:F2},{2:F2}", spot.x, spot.y, spot.z);
        }

        public static void SendEvent(SceneEventType type, Transform target, ushort arg = 0, bool record = false, string pathSuffix = null)
        {
            if (target)
                SendEventPath(type, BuildEventPath(target) + pathSuffix, arg, record);
        }

        /// <summary>
        /// Sends an event to the lobby; with record the host keeps it for players who come later.
        /// </summary>
        public static void SendEventPath(SceneEventType type, string path, ushort arg, bool record = false)
        {
            if (applyingRemote || !SteamIntegration.hasLobby || Node.activeNode == null)
                return;
            if (record && Node.isServer)
                Keep(type, arg, path);
            if (traceEnabled)
                EntangleLogger.Debug("[SceneEvent] Sent " + type + " " + arg + " " + path);
            var data = new SceneEventMessageData { eventType = type, arg = arg, objectPath = path, sceneTag = sceneTag };
            Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, data).GetBytes());
        }

        private static void Keep(SceneEventType type, ushort arg, string path)
        {
            kept.Add(new SceneEventMessageData { eventType = type, arg = arg, objectPath = path, sceneTag = sceneTag, replay = true });
        }

        /// <summary>
        /// Sends a player who has loaded the level what happened in it before, in order.
        /// </summary>
        public static void ReplayTo(long userId)
        {
            foreach (SceneEventMessageData data in kept)
                Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, data).GetBytes());
        }

        /// <summary>
        /// Does a received event to the object its key names; one whose object isn't there yet is
        /// tried again for a while.
        /// </summary>
        public static void ApplyRemoteEvent(SceneEventType type, ushort arg, string key, bool replay, bool isServer, long sender)
        {
            // The message doesn't say whether its sender keeps it, so the host keeps a client's event
            // by its kind.
            if (isServer && !replay && KeptKind(type))
                Keep(type, arg, key);
            var data = new SceneEventMessageData { eventType = type, arg = arg, objectPath = key, replay = replay, sender = sender };
            if (!Apply(data))
                retries.Add(new KeyValuePair<SceneEventMessageData, float>(data, Time.realtimeSinceStartup + RetryFor));
        }

        /// <summary>
        /// False for the kinds no sender keeps: hand-ins to the host, streams, and states that a
        /// later message repairs.
        /// </summary>
        private static bool KeptKind(SceneEventType type)
        {
            switch (type)
            {
                case SceneEventType.MonoMatInsert:
                case SceneEventType.NpcDespawn:
                case SceneEventType.TurretState:
                case SceneEventType.TurretFire:
                case SceneEventType.MonoMatBullets:
                case SceneEventType.PlayerTriggerEnter:
                case SceneEventType.PlayerTriggerExit:
                case SceneEventType.LaserTriggerEnter:
                case SceneEventType.LaserTriggerExit:
                case SceneEventType.NpcFizzle:
                case SceneEventType.NpcConfig:
                case SceneEventType.ClawPounce:
                case SceneEventType.ClawScoop:
                case SceneEventType.ClawMental:
                case SceneEventType.ClawExtend:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Retries the events whose objects weren't there.
        /// </summary>
        public static void Tick()
        {
            if (retries.Count == 0 || Time.realtimeSinceStartup < nextRetry)
                return;
            nextRetry = Time.realtimeSinceStartup + RetryEvery;
            foreach (var retry in retries.ToArray())
                if (Apply(retry.Key) || Time.realtimeSinceStartup > retry.Value)
                    retries.Remove(retry);
        }

        /// <summary>
        /// False when the object or the part of it the event acts on isn't there.
        /// </summary>
        private static bool Apply(SceneEventMessageData data)
        {
            applyingRemote = true;
            try
            {
                // NPCs are named by id, and these paths are not paths: a bind's carries the body count,
                // a config's is the config itself.
                switch (data.eventType)
                {
                    case SceneEventType.NpcBind:
                        SceneNpcSync.Apply(data.arg, data.objectPath);
                        return true;
                    case SceneEventType.NpcConfig:
                        NpcConfigSync.Apply(data.arg, data.objectPath);
                        return true;
                    case SceneEventType.NpcDeath:
                        return NpcPending.HoldDeath(data.arg) || ApplyNpcEvent(data.eventType, data.arg, data.objectPath);
                    case SceneEventType.NpcDespawn:
                        return NpcPending.HoldDespawn(data.arg) || ApplyNpcEvent(data.eventType, data.arg, data.objectPath);
                    case SceneEventType.NpcFizzle:
                        return ApplyNpcEvent(data.eventType, data.arg, data.objectPath);
                    case SceneEventType.ClawBind:
                    case SceneEventType.ClawPounce:
                    case SceneEventType.ClawScoop:
                    case SceneEventType.ClawMental:
                    case SceneEventType.ClawExtend:
                        // A bind's path carries the body count after a bar, an extension's the values.
                        return BossClawSync.ApplyEvent(data.eventType, data.arg, ResolvePath(data.objectPath.Split('|')[0]), data.objectPath);
                }
                Transform target = ResolvePath(data.objectPath);
                if (traceEnabled)
                    EntangleLogger.Debug("[SceneEvent] " + (data.replay ? "Replaying " : "Applying ") + data.eventType + " " + data.arg + " " + data.objectPath + (target ? "" : " (not here)"));
                // The host plays a client's zone entry even without the zone (it may be elsewhere).
                if (TriggerRelay.Apply(data.eventType, target, data.sender))
                    return true;
                if (!target)
                    return false;
                if (GarageDoorSync.Apply(data.eventType, target, data.arg) || BreakSync.Apply(data.eventType, data.arg, target, data.replay))
                    return true;
                switch (data.eventType)
                {
                    case SceneEventType.TurretState:
                    case SceneEventType.TurretFire:
                    case SceneEventType.TurretKill:
                        return TurretEventSync.Apply(data.eventType, data.arg, target);
                    case SceneEventType.ButtonPress:
                    case SceneEventType.ButtonDepress:
                        return ApplyButton(target.GetComponent<ButtonToggle>(), data.eventType == SceneEventType.ButtonPress);
                    case SceneEventType.MonoMatInsert:
                    case SceneEventType.MonoMatBullets:
                        return ApplyMonoMat(data.eventType, data.arg, target.GetComponent<Control_MonoMat>());
                    case SceneEventType.KeyLock:
                    case SceneEventType.KeyUnlock:
                        var receiver = target.GetComponent<KeyReciever>();
                        if (!receiver)
                            return false;
                        if (data.eventType == SceneEventType.KeyLock) receiver.OnMagazineLocked(); else receiver.OnMagazineUnlocked();
                        return true;
                    default:
                        return StoryInteractSync.Apply(data.eventType, data.arg, target);
                }
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[SceneEvent] " + data.eventType + " on " + data.objectPath + " failed: " + e.Message);
                return true;
            }
            finally
            {
                applyingRemote = false;
            }
        }

        /// <summary>
        /// An NPC's death, despawn or fizzle, to the NPC of the id, else of the path; false when it isn't
        /// here. Held events come here once the NPC is built.
        /// </summary>
        public static bool ApplyNpcEvent(SceneEventType type, ushort id, string path)
        {
            PooleeSyncable poolee = id != 0 && PooleeSyncable._PooleeLookup.TryGetValue(id, out PooleeSyncable byId) && ObjectSync.Live(byId) ? byId : null;
            Transform target = poolee ? poolee.transform : !string.IsNullOrEmpty(path) ? ResolvePath(path) : null;
            if (!target)
                return false;
            bool wasApplying = applyingRemote;
            applyingRemote = true;
            try
            {
                if (!poolee)
                    poolee = FindPooleeSyncable(target);
                Transform root = poolee ? poolee.transform : target;
                switch (type)
                {
                    case SceneEventType.NpcDeath:
                        AIBrain brain = target.GetComponentInChildren<AIBrain>(true);
                        if (!brain)
                            return false;
                        if (poolee)
                            poolee.BeforeRemoteDeath();
                        // The sender reported it; it is not reported from here again.
                        CorpseCleanup.NoteDeathSent(brain);
                        if (!brain.isDead)
                            brain.OnDeath();
                        return true;
                    case SceneEventType.NpcFizzle:
                        CorpseCleanup.FizzleNow(root, fromHost: true);
                        return true;
                    default:
                        // A corpse fizzles out, a living body goes back to its pool.
                        if (CorpseCleanup.IsFizzling(root) || CorpseCleanup.FizzleNow(root))
                            return true;
                        if (poolee && poolee.Poolee)
                            PooleeSyncable.DespawnPoolee(poolee.Poolee);
                        else
                            root.gameObject.SetActive(false);
                        return true;
                }
            }
            finally
            {
                applyingRemote = wasApplying;
            }
        }

        /// <summary>
        /// Another player's magazine went into the machine: ours goes in as a copy, as its rounds are
        /// counted by the host. A client's deposit is counted by the host, whose recount goes to all.
        /// </summary>
        private static bool ApplyMonoMat(SceneEventType type, ushort arg, Control_MonoMat machine)
        {
            if (!machine)
                return false;
            if (type == SceneEventType.MonoMatBullets)
            {
                if (Node.isServer)
                    machine.AddBullets(arg >> 1, (arg & 1) != 0);
                return true;
            }
            Magazine magazine = arg != 0 && ObjectSync.TryGetSyncable(arg, out Syncable sync) && sync ? sync.GetComponentInChildren<Magazine>(true) : null;
            if (!MonoMatSync.ConsumeCopy(machine, magazine))
                MonoMatSync.ConsumeNear(machine);
            return true;
        }

        /// <summary>
        /// The synced entity the transform is part of, or null; never throws.
        /// </summary>
        public static PooleeSyncable FindPooleeSyncable(Transform t)
        {
            try
            {
                for (Transform walk = t; walk; walk = walk.parent)
                {
                    PooleeSyncable found = PooleeSyncable._Cache.Get(walk.gameObject);
                    if (found)
                        return found;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// A path with a spot names the one of that path nearest the spot, within BreakPieces.HomeMatch.
        /// </summary>
        private static Transform ResolvePath(string key)
        {
            int at = key.LastIndexOf('@');
            if (at < 0 || key.StartsWith("~") || key.IndexOf('/', at) >= 0)
                return key.GetFromFullPath();
            string path = key.Substring(0, at);
            string[] xyz = key.Substring(at + 1).Split(',');
            if (xyz.Length != 3)
                return null;
            var spot = new Vector3(float.Parse(xyz[0], CultureInfo.InvariantCulture), float.Parse(xyz[1], CultureInfo.InvariantCulture), float.Parse(xyz[2], CultureInfo.InvariantCulture));
            Transform best = null;
            float bestSq = BreakPieces.HomeMatch * BreakPieces.HomeMatch;
            foreach (Transform candidate in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (!path.EndsWith(candidate.name) || candidate.GetFullPath() != path)
                    continue;
                Vector3 place = BreakPieces.TryGetHome(candidate, out Vector3 home) ? home : candidate.position;
                if ((place - spot).sqrMagnitude <= bestSq)
                {
                    bestSq = (place - spot).sqrMagnitude;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// A remote press holds the button down until its release comes.
        /// </summary>
        private static bool ApplyButton(ButtonToggle button, bool press)
        {
            if (!button)
                return false;
            if (press)
            {
                // A press seen here just now was this one, made by the presser's body here: the button
                // has run its onPress.
                bool seen = ButtonTogglePatch.PressedByOtherJustNow(button);
                ButtonTogglePatch.HoldForRemote(button);
                button._isPressed = true;
                if (!seen)
                    InvokeButtonEvent(button.onPress, button, "onPress");
            }
            else
            {
                ButtonTogglePatch.ReleaseRemote(button);
                if (button._isPressed)
                {
                    button._isPressed = false;
                    InvokeButtonEvent(button.onDepress, button, "onDepress");
                }
            }
            return true;
        }

        /// <summary>
        /// Runs a button's event; what the level wired to it may throw, which is logged.
        /// </summary>
        public static void InvokeButtonEvent(UnityEngine.Events.UnityEvent evt, ButtonToggle button, string name)
        {
            try
            {
                evt?.Invoke();
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[Button] " + button.name + " " + name + " failed: " + e.Message);
            }
        }
    }
}
