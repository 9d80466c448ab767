/*
 * Tracks breakable props so other code can tell where a prop stood, whether it has broken and
 * whether an object is one of its fragments. CaptureHomes records each loaded, unpooled
 * Prop_Health or ObjectDestructable position by GameObject instance ID. MarkBroken turns a prop's
 * recorded position into a broken home, stores the IDs of its prop_Bits and prop_Hero objects as
 * pieces, and drops the negative cache that IsPiece fills. BrokeAt matches a position against
 * broken homes within 0.2 units. All state is static and lives until OnSceneCleanup.
 */
using System;
using System.Collections.Generic;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace Entanglement.Objects
{
    public static class BreakPieces
    {
        /// <summary>
        /// GameObject instance IDs of fragments. Record adds them when a prop breaks, and InGroup
        /// adds them when a lookup finds one; only scene cleanup removes them.
        /// </summary>
        static readonly HashSet<int> pieces = new HashSet<int>();
        /// <summary>
        /// Starting GameObject IDs for which IsPiece found no fragment. It is emptied on every
        /// MarkBroken and once it holds more than 4096 entries.
        /// </summary>
        static readonly HashSet<int> notPieces = new HashSet<int>();
        /// <summary>
        /// Holds Prop_Health component instance IDs, not GameObject IDs, so lookups must use the
        /// component itself.
        /// </summary>
        static readonly HashSet<int> broken = new HashSet<int>();
        static readonly Dictionary<int, Vector3> homes = new Dictionary<int, Vector3>();
        /// <summary>
        /// Scanned linearly by BrokeAt. An entry is added each time a prop goes from whole to
        /// broken, so a prop that is marked whole and breaks again adds its home twice.
        /// </summary>
        static readonly List<Vector3> brokenHomes = new List<Vector3>();

        /// <summary>
        /// Compared squared, so the limit is 0.04 in squared world units.
        /// </summary>
        public const float HomeMatch = 0.2f;

        public static void OnSceneCleanup()
        {
            pieces.Clear();
            notPieces.Clear();
            broken.Clear();
            homes.Clear();
            brokenHomes.Clear();
        }

        /// <summary>
        /// Clears brokenHomes along with homes, so breaks noted before a recapture no longer match
        /// in BrokeAt.
        /// </summary>
        public static void CaptureHomes()
        {
            homes.Clear();
            brokenHomes.Clear();
            Capture(Il2CppType.Of<StressLevelZero.Props.Prop_Health>());
            Capture(Il2CppType.Of<StressLevelZero.Props.ObjectDestructable>());
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets that are outside any
        /// scene, which the scene checks below filter out. A failed lookup leaves homes unchanged,
        /// and an element that throws is skipped.
        /// </summary>
        static void Capture(Il2CppSystem.Type type)
        {
            Il2CppReferenceArray<UnityEngine.Object> found;
            try
            {
                found = Resources.FindObjectsOfTypeAll(type);
            }
            catch
            {
                return;
            }
            if (found == null) return;
            for (int i = 0; i < found.Length; i++)
            {
                try
                {
                    Component component = found[i] ? found[i].TryCast<Component>() : null;
                    if (!component) continue;
                    GameObject go = component.gameObject;
                    if (!go.scene.IsValid() || !go.scene.isLoaded || Pooled(component.transform)) continue;
                    // Keyed by GameObject, so a Prop_Health and an ObjectDestructable on the same
                    // object share one entry.
                    homes[go.GetInstanceID()] = component.transform.position;
                }
                catch { }
            }
        }

        /// <summary>
        /// Walks from t to the root, t included, and returns true at the first transform that has a
        /// Poolee or is named "Pool Manager".
        /// </summary>
        static bool Pooled(Transform t)
        {
            for (Transform walk = t; walk; walk = walk.parent)
            {
                if (walk.GetComponent<StressLevelZero.Pool.Poolee>() || walk.name == "Pool Manager")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// On false, home is Vector3.zero. The key is the GameObject's ID, so the transform must
        /// belong to the captured prop object itself.
        /// </summary>
        public static bool TryGetHome(Transform t, out Vector3 home)
        {
            home = Vector3.zero;
            try { return t && homes.TryGetValue(t.gameObject.GetInstanceID(), out home); }
            catch { return false; }
        }

        public static void NoteBroken(Transform t)
        {
            Vector3 home;
            if (TryGetHome(t, out home)) brokenHomes.Add(home);
        }

        /// <summary>
        /// Example: a home at (1,0,0) and a spot at (1.1,0.1,0) differ by 0.02 squared, which is no
        /// more than 0.04, so the result is true.
        /// </summary>
        public static bool BrokeAt(Vector3 spot)
        {
            for (int i = 0; i < brokenHomes.Count; i++)
            {
                if ((brokenHomes[i] - spot).sqrMagnitude <= HomeMatch * HomeMatch) return true;
            }
            return false;
        }

        public static bool IsBroken(StressLevelZero.Props.Prop_Health health)
        {
            try { return health && broken.Contains(health.GetInstanceID()); }
            catch { return false; }
        }

        public static void MarkBroken(StressLevelZero.Props.Prop_Health health)
        {
            if (!health) return;
            // HashSet.Add is false for a prop that is already broken, so its home is noted only
            // once per break. Its pieces are still re-recorded on every call.
            if (broken.Add(health.GetInstanceID())) NoteBroken(health.transform);
            Record(health);
            // What was checked before the break may be one of its pieces now.
            notPieces.Clear();
        }

        /// <summary>
        /// Forgets only the broken flag; any home already in brokenHomes and any recorded pieces
        /// stay.
        /// </summary>
        public static void MarkWhole(StressLevelZero.Props.Prop_Health health)
        {
            if (health) broken.Remove(health.GetInstanceID());
        }

        static void Record(StressLevelZero.Props.Prop_Health health)
        {
            // Each array is read in its own try, so a failure on prop_Bits still lets prop_Hero be
            // recorded.
            try { Record(health.prop_Bits); } catch { }
            try { Record(health.prop_Hero); } catch { }
        }

        static void Record(Il2CppReferenceArray<GameObject> group)
        {
            if (group == null) return;
            for (int i = 0; i < group.Length; i++)
            {
                GameObject go = group[i];
                if (go) pieces.Add(go.GetInstanceID());
            }
        }

        /// <summary>
        /// Checks t and at most 11 ancestors. The first ancestor that carries a Prop_Health decides
        /// the answer; a Prop_Health on t itself is ignored, so a prop is never its own piece.
        /// Exceptions return false without caching.
        /// </summary>
        public static bool IsPiece(Transform t)
        {
            if (!t) return false;
            try
            {
                int start = t.gameObject.GetInstanceID();
                // A negative result is cached by the starting object's ID until a prop breaks.
                if (notPieces.Contains(start)) return false;
                int hops = 0;
                for (Transform walk = t; walk && hops < 12; walk = walk.parent, hops++)
                {
                    int walkId = walk == t ? start : walk.gameObject.GetInstanceID();
                    if (pieces.Contains(walkId)) return true;
                    if (walk != t)
                    {
                        StressLevelZero.Props.Prop_Health health = walk.GetComponent<StressLevelZero.Props.Prop_Health>();
                        if (health)
                        {
                            // If t sits under none of this prop's fragment roots, the search stops
                            // here and the negative result is cached.
                            if (!InGroup(health.prop_Bits, t) && !InGroup(health.prop_Hero, t)) break;
                            return true;
                        }
                    }
                }
                if (notPieces.Count > 4096) notPieces.Clear();
                notPieces.Add(start);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when t is a group object or lies under one. The matched root is stored in pieces,
        /// so later IsPiece calls on t or its descendants hit the fast check while walking up.
        /// </summary>
        static bool InGroup(Il2CppReferenceArray<GameObject> group, Transform t)
        {
            if (group == null) return false;
            for (int i = 0; i < group.Length; i++)
            {
                GameObject go = group[i];
                if (!go) continue;
                Transform root = go.transform;
                if (root == t || t.IsChildOf(root))
                {
                    pieces.Add(go.GetInstanceID());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only at components on go itself, not on its children or parents.
        /// </summary>
        public static bool IsBreakable(GameObject go)
        {
            if (!go) return false;
            try
            {
                return go.GetComponent<StressLevelZero.Props.Prop_Health>()
                    || go.GetComponent<StressLevelZero.Props.ObjectDestructable>();
            }
            catch { return false; }
        }
    }
}
