/*
 * Intercepts the game's native OnMuscleHit so that, in a lobby, each NPC hit is handled only where
 * it should be. HitLayout reads once, by field name, where the attack's proxy pointer sits inside
 * a MuscleHit value. NpcHitHook's detour combines HitSource, that layout and the hit object's
 * PooleeSyncable to run the game's method, skip it or forward the attack. It reaches the game's
 * method through the hook's kept method info.
 */
using System;
using Entanglement.Network;
using Entanglement.Objects;
using StressLevelZero;
using UnhollowerBaseLib;

namespace Entanglement.Patching
{
    /// <summary>
    /// MuscleHit's layout, by field names. The value size comes from the
    /// class, so strides track the game.
    /// </summary>
    public static class HitLayout
    {
        public static int hitSize;
        public static int muscleIndex;
        public static int attack;
        public static int damage;
        public static int normal;
        public static int origin;
        public static int force;
        public static int collider;
        public static int attackType;
        public static int proxy;

        static bool read;
        static bool ok;

        public static bool Ok
        {
            get
            {
                if (read) return ok;
                // read is set before the lookup, so a failure is logged once and never retried.
                read = true;
                try
                {
                    IntPtr klass = Il2CppClassPointerStore<PuppetMasta.MuscleHit>.NativeClassPtr;
                    IntPtr attackClass = Il2CppClassPointerStore<StressLevelZero.Combat.Attack>.NativeClassPtr;
                    uint align = 0;
                    hitSize = IL2CPP.il2cpp_class_value_size(klass, ref align);
                    muscleIndex = GameCalls.FieldOffset(klass, "muscleIndex");
                    // The Attack offsets are relative to the start of the Attack value, and attack
                    // is its offset inside MuscleHit. A field of the hit's attack therefore lives
                    // at hit + attack + that field's offset.
                    attack = GameCalls.FieldOffset(klass, "attack");
                    damage = GameCalls.FieldOffset(attackClass, "damage");
                    normal = GameCalls.FieldOffset(attackClass, "normal");
                    origin = GameCalls.FieldOffset(attackClass, "origin");
                    force = GameCalls.FieldOffset(attackClass, "force");
                    collider = GameCalls.FieldOffset(attackClass, "collider");
                    attackType = GameCalls.FieldOffset(attackClass, "attackType");
                    proxy = GameCalls.FieldOffset(attackClass, "proxy");
                    // The last check keeps the pointer-sized read of proxy inside the hit value.
                    // For example, with attack 8, proxy 64 and 8-byte pointers, hitSize must be at
                    // least 80.
                    ok = hitSize > 0 && hitSize <= 256 && muscleIndex >= 0 && attack >= 0
                        && damage >= 0 && normal >= 0 && origin >= 0 && force >= 0
                        && collider >= 0 && attackType >= 0 && proxy >= 0
                        && attack + proxy + IntPtr.Size <= hitSize;
                }
                catch { ok = false; }
                if (!ok) EntangleLogger.Warn("[NpcHit] Could not read the attack layout; NPC hits stay local");
                return ok;
            }
        }
    }

    public static class NpcHitHook
    {
        static readonly NativeHook hook = new NativeHook("BehaviourBase.OnMuscleHit");

        public static void Attach()
            => hook.Attach(typeof(PuppetMasta.BehaviourBase), "OnMuscleHit", new HitFn(OnMuscleHit));

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void HitFn(IntPtr behaviour, IntPtr hit, IntPtr method);

        static void OnMuscleHit(IntPtr behaviour, IntPtr hit, IntPtr method)
        {
            try
            {
                // Outside a lobby, or with a null hit, the game's method always runs. An exception
                // in the decision is reported and the method still runs.
                if (SteamIntegration.hasLobby && hit != IntPtr.Zero && !RunsHere(behaviour, hit))
                    return;
            }
            catch (Exception e) { PatchGuard.Report("NpcHitHook", e); }
            Run(behaviour, hit);
        }

        static unsafe bool RunsHere(IntPtr behaviour, IntPtr hit)
        {
            PooleeSyncable syncable = PooleeSyncable.OfBehaviour(behaviour);
            // An object without a syncable is handled locally unless RemoteShot.active is set.
            if (syncable == null) return !RemoteShot.active;
            if (!HitLayout.Ok) return true;
            // A side already set for this strike by RemoteShot or HitSource.Begin wins. The proxy
            // inside the hit is read only when neither gave one.
            HitSource.Side side = RemoteShot.active ? HitSource.Side.Remote : HitSource.current;
            if (side == HitSource.Side.Unknown)
            {
                IntPtr proxy = *(IntPtr*)((byte*)hit + HitLayout.attack + HitLayout.proxy);
                side = HitSource.SideOf(proxy);
            }
            // When syncable.RunsHere is false, the game's handling is skipped here: a local hit is
            // passed on through ForwardAttack and any other hit is dropped. Otherwise only hits
            // known to be remote are skipped, so Unknown runs.
            if (!syncable.RunsHere)
            {
                if (side == HitSource.Side.Local) syncable.ForwardAttack(hit);
                return false;
            }
            return side != HitSource.Side.Remote;
        }

        /// <summary>
        /// The game's own OnMuscleHit, by the method the hook kept.
        /// </summary>
        public static unsafe void Run(IntPtr behaviour, IntPtr hit)
        {
            // The hit pointer is passed through unchanged as the runtime's pointer to the
            // MuscleHit value.
            var args = stackalloc IntPtr[1];
            *args = hit;
            hook.Invoke(behaviour, args);
        }
    }
}
