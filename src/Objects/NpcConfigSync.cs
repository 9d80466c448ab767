/*
 * Carries each enemy's config and scale from the host to the clients. On the host, OnConfigSet,
 * called from the SetBaseConfig postfix, records a config name per brain. Tick then runs once a
 * second and builds a "config|x,y,z" signature for every live poolee, sending it only when it
 * differs from the one last sent for that id, while ReplayTo and SendTo send a joining user
 * everything currently in effect. On a client, Apply starts a coroutine that retries ApplyTo each
 * frame for up to 10 s, or until the scene changes. ApplyTo sets the scale, finds the config by
 * name and calls SetBaseConfig. OnSceneCleanup resets every cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entanglement.Network;
using Entanglement.Representation;
using PuppetMasta;
using StressLevelZero.AI;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace Entanglement.Objects
{
    //brings the enemy config to the clients from the host. two things change what a poolee is
    //without changing the poolee: the config passed to SetBaseConfig, and the scale of the
    //poolee. both are sent whenever they change, and to a new player when they join.
    public static class NpcConfigSync
    {
        /// <summary>
        /// the host's change scan runs at most once per second of real time
        /// </summary>
        const float TickInterval = 1f;
        /// <summary>
        /// seconds of unscaled time a client keeps retrying one signature
        /// </summary>
        const float ApplyWindow = 10f;
        /// <summary>
        /// throttles FindConfig's scan of loaded assets
        /// </summary>
        static float nextConfigScan;

        /// <summary>
        /// brain instance id to config name, "" when SetBaseConfig was given null
        /// </summary>
        static readonly Dictionary<int, string> configByBrain = new Dictionary<int, string>();
        /// <summary>
        /// host: poolee network id to the signature last sent for it
        /// </summary>
        static readonly Dictionary<ushort, string> sent = new Dictionary<ushort, string>();
        /// <summary>
        /// client: poolee instance id (not network id) to the signature last applied to it
        /// </summary>
        static readonly Dictionary<int, string> applied = new Dictionary<int, string>();
        static readonly Dictionary<string, BaseEnemyConfig> configs = new Dictionary<string, BaseEnemyConfig>();
        /// <summary>
        /// config names already logged as not loaded, so each is logged once
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>();
        static float nextTick;

        static int appliedCount;

        public static void OnSceneCleanup()
        {
            configByBrain.Clear();
            sent.Clear();
            applied.Clear();
            configs.Clear();
            missing.Clear();
            nextConfigScan = 0f;
            nextTick = 0f;
        }

        //from the SetBaseConfig patch: remembers the config each brain was given by name
        public static void OnConfigSet(AIBrain brain, BaseEnemyConfig config)
        {
            if (brain == null) return;
            try
            {
                // an empty name is treated by Signature as no config
                configByBrain[brain.GetInstanceID()] = config != null ? config.name : "";
                // forces the next Tick to scan at once instead of waiting up to a second
                nextTick = 0f;
            }
            catch { }
        }

        public static void Forget(ushort id)
        {
            // the id's next signature is sent again even if unchanged
            sent.Remove(id);
            nextTick = 0f;
        }

        //host only: sends the signature of every live poolee whose signature changed since it was
        //last sent. a poolee that carries neither a config nor a scale is not sent.
        public static void Tick()
        {
            if (!SteamIntegration.hasLobby || !Node.isServer || Node.activeNode == null) return;
            // nothing is scanned while no remote player is present
            if (PlayerRepresentation.RemoteCount == 0) return;

            float now = Time.realtimeSinceStartup;
            if (now < nextTick) return;
            nextTick = now + TickInterval;

            // ToArray takes a snapshot, so the lookup may change while sending
            foreach (PooleeSyncable poolee in PooleeSyncable._PooleeLookup.Values.ToArray())
            {
                try
                {
                    if (!ObjectSync.Live(poolee) || poolee.id == 0 || !poolee.gameObject.activeInHierarchy) continue;

                    string signature = Signature(poolee);
                    if (signature == null) continue;

                    string previous;
                    // change-only: a signature is sent again only after the config or scale
                    // differs
                    if (sent.TryGetValue(poolee.id, out previous) && previous == signature) continue;

                    sent[poolee.id] = signature;
                    SceneEventSync.SendEventPath(SceneEventType.NpcConfig, signature, poolee.id);
                }
                catch { }
            }
        }

        //the new-player replay: what is in effect when they joined, which the change-only
        //pass above has already sent and will not send again
        public static void SendTo(long userId, PooleeSyncable poolee)
        {
            if (!Node.isServer || Node.activeNode == null || poolee == null || poolee.id == 0) return;

            try
            {
                string signature = Signature(poolee);
                if (signature == null) return;

                // the signature travels in objectPath and the poolee id in arg, to this one user
                // on the reliable channel
                SceneEventMessageData data = new SceneEventMessageData { eventType = SceneEventType.NpcConfig, arg = poolee.id, objectPath = signature };
                NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, data);
                if (message != null) Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, message.GetBytes());
            }
            catch { }
        }

        //a new player gets what is already in effect in the room, for everything that has one
        public static int ReplayTo(long userId)
        {
            int sentCount = 0;
            foreach (PooleeSyncable poolee in PooleeSyncable._PooleeLookup.Values.ToArray())
            {
                try
                {
                    if (!ObjectSync.Live(poolee) || poolee.id == 0 || !poolee.gameObject.activeInHierarchy) continue;
                    if (Signature(poolee) == null) continue;

                    SendTo(userId, poolee);
                    sentCount++;
                }
                catch { }
            }
            return sentCount;
        }

        //"config|x,y,z", or null when the poolee has no brain, or neither a config nor a scale
        //other than one
        static string Signature(PooleeSyncable poolee)
        {
            // includes inactive children
            AIBrain brain = poolee.GetComponentInChildren<AIBrain>(true);
            if (brain == null) return null;

            string config;
            // a brain OnConfigSet never saw leaves config null
            configByBrain.TryGetValue(brain.GetInstanceID(), out config);

            Vector3 scale = poolee.transform.localScale;
            // within 0.0001 squared, about 0.01 in total, of (1,1,1)
            bool defaultScale = (scale - Vector3.one).sqrMagnitude < 0.0001f;

            // so a scaled poolee without a config is still sent, e.g. "|2.000,2.000,2.000"
            if (string.IsNullOrEmpty(config) && defaultScale) return null;

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // invariant culture keeps '.' as the decimal point, so it cannot clash with the ','
            // between components; F3 gives three decimals
            return (config ?? "") + "|" + scale.x.ToString("F3", inv) + "," + scale.y.ToString("F3", inv) + "," + scale.z.ToString("F3", inv);
        }

        public static void ForgetCopy(PooleeSyncable poolee)
        {
            // the next Apply for this copy runs in full again
            try { applied.Remove(poolee.GetInstanceID()); } catch { }
        }

        public static void Apply(ushort id, string signature)
        {
            // clients only; an empty signature is ignored
            if (Node.isServer || string.IsNullOrEmpty(signature)) return;
            MelonLoader.MelonCoroutines.Start(CoApply(id, signature));
        }

        static System.Collections.IEnumerator CoApply(ushort id, string signature)
        {
            // the scene tag is captured so a level change stops the retries
            ushort scene = SceneEventSync.CurrentSceneTag();
            float waited = 0f;
            while (true)
            {
                PooleeSyncable poolee;
                // the poolee may not exist or be active yet when the message arrives
                if (PooleeSyncable._PooleeLookup.TryGetValue(id, out poolee) && ObjectSync.Live(poolee))
                {
                    bool active = false;
                    try { active = poolee.gameObject.activeInHierarchy; } catch { }
                    if (active && ApplyTo(poolee, signature)) yield break;
                }
                // e.g. at 60 fps about 600 tries before giving up
                if (waited >= ApplyWindow || SceneEventSync.CurrentSceneTag() != scene) yield break;
                yield return null;
                // unscaled, so a slowed timescale does not stretch the window
                waited += Time.unscaledDeltaTime;
            }
        }

        //true when done, or when there is nothing to do; false when the copy should be tried again
        static bool ApplyTo(PooleeSyncable poolee, string signature)
        {
            try
            {
                int key = poolee.GetInstanceID();
                string previous;
                // the same signature already applied to this copy counts as done
                if (applied.TryGetValue(key, out previous) && previous == signature) return true;

                // splits at the last '|', so a config name containing '|' stays whole
                int scaleSep = signature.LastIndexOf('|');
                string configName = scaleSep >= 0 ? signature.Substring(0, scaleSep) : signature;

                Vector3 scale;
                // a bad or out-of-range scale is skipped, but the config part is still applied
                if (TryParseScale(scaleSep >= 0 ? signature.Substring(scaleSep + 1) : "", out scale))
                {
                    if ((poolee.transform.localScale - scale).sqrMagnitude > 0.0001f) poolee.transform.localScale = scale;
                }

                // scale only: done once the scale is handled
                if (string.IsNullOrEmpty(configName))
                {
                    applied[key] = signature;
                    return true;
                }

                AIBrain brain = poolee.GetComponentInChildren<AIBrain>(true);
                if (brain == null) return true;
                // a dead brain gets no config; false makes the coroutine try again
                if (brain.isDead || NpcStateSync.IsDead(brain)) return false;

                BaseEnemyConfig config = FindConfig(configName);
                if (config == null)
                {
                    // HashSet.Add is false for a repeat, so the log is written once per name;
                    // false keeps retrying in case the config loads later
                    if (missing.Add(configName)) NpcTrace.Log("#" + poolee.id + " was set up as " + configName + " on the host; that config isn't loaded here");
                    return false;
                }

                // this call also passes through the SetBaseConfig postfix, which records the
                // config in configByBrain
                brain.SetBaseConfig(config);
                applied[key] = signature;
                appliedCount++;
                NpcTrace.Log("#" + poolee.id + " set up as " + configName + ", as on the host");
                return true;
            }
            catch (Exception e)
            {
                EntangleLogger.Debug("[NpcConfig] #" + poolee.id + ": " + e.Message, ConsoleColor.White);
                // an exception is logged and treated as done, which ends the coroutine
                return true;
            }
        }

        //0.05 to 20, or the scale is not applied
        static bool TryParseScale(string text, out Vector3 scale)
        {
            // left at one whenever false is returned
            scale = Vector3.one;
            string[] p = (text ?? "").Split(',');
            // exactly three parts; an empty string splits into one and fails
            if (p.Length != 3) return false;

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            float x, y, z;
            if (!float.TryParse(p[0], System.Globalization.NumberStyles.Float, culture, out x)
                || !float.TryParse(p[1], System.Globalization.NumberStyles.Float, culture, out y)
                || !float.TryParse(p[2], System.Globalization.NumberStyles.Float, culture, out z)) return false;

            if (x < 0.05f || y < 0.05f || z < 0.05f || x > 20f || y > 20f || z > 20f) return false;

            scale = new Vector3(x, y, z);
            return true;
        }

        static BaseEnemyConfig FindConfig(string name)
        {
            BaseEnemyConfig config;
            // a cached config that Unity reports as destroyed falls through to a rescan
            if (configs.TryGetValue(name, out config) && config != null) return config;
            if (Time.realtimeSinceStartup < nextConfigScan) return null;

            //the configs are not always loaded when poolees are, so they are looked for again,
            //at most once every two seconds
            nextConfigScan = Time.realtimeSinceStartup + 2.0f;
            try
            {
                // FindObjectsOfTypeAll also returns loaded objects that are not in the scene
                var found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<BaseEnemyConfig>());
                for (int i = 0; found != null && i < found.Length; i++)
                {
                    var candidate = found[i] ? found[i].TryCast<BaseEnemyConfig>() : null;
                    // a later object with the same name overwrites an earlier one
                    if (candidate != null && !string.IsNullOrEmpty(candidate.name)) configs[candidate.name] = candidate;
                }
            }
            catch { }

            // null if the scan still did not find the name
            if (!configs.TryGetValue(name, out config)) return null;
            return config;
        }

        /// <summary>
        /// the count covers every SetBaseConfig made by ApplyTo since start, as OnSceneCleanup does
        /// not reset it
        /// </summary>
        public static string Summary() { return "configs applied to " + appliedCount + " copies"; }
    }
}
