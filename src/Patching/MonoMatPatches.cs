/*
 * Keeps ammo vending machines' small and medium bullet balances and their opened and unlocked
 * flags the same across a networked session through Harmony patches. Each AddBullets call
 * publishes the machine's state unless a magazine copy is being taken in. A GiveChange call also
 * publishes, so a client's change reaches the others. State from the network goes through
 * ApplyState with isRemote set, so it is neither echoed back nor able to give change. A magazine
 * owned by another player that enters a slot is ignored and watched, and if it is still lying
 * loose at the slot later it is taken in through ConsumeCopy without its cartridges being counted.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MelonLoader;
using Entanglement.Network;
using Entanglement.Extensions;
using Entanglement.Objects;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Weapons;

namespace Entanglement.Patching
{
    // Monomat: ammo vending machine. Its balance and state are kept the same on
    // every machine.
    public static class MonoMatSync
    {
        /// <summary>
        /// Set only while ApplyState writes the host's values. While it is set, SendState returns
        /// early and the GiveChange prefix blocks change.
        /// </summary>
        public static bool isRemote = false;
        // While set, a magazine copy is taken in without its cartridges being added
        // to the balance.
        public static bool consumingCopy = false;

        // Takes a magazine copy into the machine without counting its cartridges.
        // Returns whether it was taken in.
        public static bool ConsumeCopy(Control_MonoMat machine, Magazine magazine)
        {
            if (machine == null || magazine == null) return false;
            // Both flags stay set for the whole InsertMagazine call, and the finally clears them
            // even when the insert throws.
            MonoMatInsertPatch.isRemoteInsert = true;
            // While this is set, MonoMatAddBulletsPatch skips AddBullets and publishes nothing.
            consumingCopy = true;
            try
            {
                machine.InsertMagazine(magazine);
                // True only means that InsertMagazine did not throw.
                return true;
            }
            catch (Exception e)
            {
                EntangleLogger.Debug("[MonoMat] Could not take a magazine copy: " + e.Message, ConsoleColor.White);
                return false;
            }
            finally
            {
                MonoMatInsertPatch.isRemoteInsert = false;
                consumingCopy = false;
            }
        }

        // A loose magazine resting at one of the machine's slots that nobody holds
        // and nobody owns.
        private static Magazine LooseMagazineAt(Control_MonoMat machine)
        {
            // Passing true includes inactive slot objects.
            AmmoReciever[] slots = machine.GetComponentsInChildren<AmmoReciever>(true);
            for (int s = 0; slots != null && s < slots.Length; s++)
            {
                if (!slots[s]) continue;
                // Searches a 0.6 m radius around each slot. Slots are checked in hierarchy order,
                // and the first magazine that qualifies is returned.
                Collider[] hits = Physics.OverlapSphere(slots[s].transform.position, 0.6f);
                for (int h = 0; hits != null && h < hits.Length; h++)
                {
                    Magazine m = hits[h] ? hits[h].GetComponentInParent<Magazine>() : null;
                    // Qualifies only if it is active, has no parent transform and is not held
                    // here.
                    if (m && m.gameObject.activeInHierarchy && !m.transform.parent && !Magazine_Settings.HeldHere(m.transform))
                    {
                        var owned = TransformSyncable.cache.Get(m.gameObject);
                        // A magazine with anyone in its owner queue is in someone's hands, so it
                        // is skipped.
                        if (owned && owned.ownerQueue != null && owned.ownerQueue.Count > 0) continue;
                        return m;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes in the first loose magazine at the machine without counting it. Any exception is
        /// swallowed.
        /// </summary>
        public static void ConsumeNear(Control_MonoMat machine)
        {
            try
            {
                Magazine m = LooseMagazineAt(machine);
                if (m && ConsumeCopy(machine, m))
                    EntangleLogger.Debug("[MonoMat] Took the magazine sitting at " + machine.name + " instead",
                        ConsoleColor.White);
            }
            catch { }
        }

        // Magazines whose slot entry was ignored, watched so that one still resting
        // at the slot later is taken in after all.
        private static readonly HashSet<int> watching = new HashSet<int>();

        public static void WatchIgnored(AmmoReciever receiver, InteractableHost host)
        {
            if (!receiver || !host) return;
            // Keyed by instance id, so each host has at most one watch running. A duplicate entry
            // returns here because Add yields false.
            int key = host.GetInstanceID();
            if (!watching.Add(key)) return;
            MelonCoroutines.Start(CoWatch(receiver, host, key));
        }

        private static System.Collections.IEnumerator CoWatch(AmmoReciever receiver, InteractableHost host, int key)
        {
            // The finally removes the key on every exit, so the same host can be watched again
            // later.
            try
            {
                // Checks come at 2.5 s, 4.0 s, 5.5 s and 7.0 s after entry, with four attempts
                // spaced 1.5 s apart.
                yield return new WaitForSeconds(2.5f);
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (!receiver || !host) yield break;
                    Magazine m = host.GetComponentInParent<Magazine>();
                    if (!m || !m.gameObject.activeInHierarchy) yield break;
                    Control_MonoMat machine = receiver.GetComponentInParent<Control_MonoMat>();
                    if (!machine) yield break;
                    // Only while it is resting at the slot.
                    if ((m.transform.position - receiver.transform.position).sqrMagnitude > 0.36f) yield break;
                    var owned = TransformSyncable.cache.Get(m.gameObject);
                    bool held = Magazine_Settings.HeldHere(m.transform) ||
                        (owned && owned.ownerQueue != null && owned.ownerQueue.Count > 0);
                    // A held or parented magazine waits for the next attempt. It is dropped after
                    // the fourth attempt.
                    if (!held && !m.transform.parent)
                    {
                        if (ConsumeCopy(machine, m))
                            EntangleLogger.Debug("[MonoMat] " + m.name + " was still outside " + machine.name +
                                " with no insert coming: taking it in", ConsoleColor.White);
                        yield break;
                    }
                    yield return new WaitForSeconds(1.5f);
                }
            }
            finally { watching.Remove(key); }
        }

        // A client tells the host how many rounds it put into a machine; the count
        // and the size share one value.
        public static void SendDeposit(Control_MonoMat machine, int count, bool small)
        {
            // Only clients send deposits, because the host's own balance is what gets published.
            if (count <= 0 || machine == null || Node.isServer) return;
            // The cap keeps the packed value inside a ushort: (32767 << 1) | 1 = 65535. For
            // example, 5 small rounds pack to (5 << 1) | 1 = 11.
            count = Math.Min(count, 32767);
            EntangleLogger.Debug("[MonoMat] Deposited " + count + (small ? " small" : " medium") +
                " into " + machine.name + ", telling the host", ConsoleColor.White);
            SceneEventSync.SendEvent(SceneEventType.MonoMatBullets, machine.transform,
                (ushort)((count << 1) | (small ? 1 : 0)));
        }

        /// <summary>
        /// Also skipped with no lobby or no active node, and while isRemote is set, so an applied
        /// host state is not sent back.
        /// </summary>
        public static void SendState(Control_MonoMat machine, bool afterChange = false)
        {
            // The host publishes every recount; a client publishes only after a change.
            if (isRemote || !SteamIntegration.hasLobby || ((!Node.isServer && !afterChange) || machine == null || Node.activeNode == null)) return;
            try
            {
                MonoMatStateMessageData data = new MonoMatStateMessageData();
                // The machine is addressed by its full transform path, which ApplyState resolves
                // with GetFromFullPath, so the path must match on every machine.
                data.objectPath = machine.transform.GetFullPath();
                data.smallBullets = machine._smallBullets;
                data.mediumBullets = machine._mediumBullets;
                data.opened = machine._opened;
                data.unlocked = machine._unlocked;
                NetworkMessage msg = NetworkMessage.CreateMessage(BuiltInMessageType.MonoMatState, data);
                if (msg != null)
                    Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, msg.GetBytes());
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[MonoMat] Could not publish state: " + e.Message);
            }
        }

        /// <summary>
        /// Host only. Sends every machine's current state to one user and returns how many messages
        /// went out. A machine that fails is skipped.
        /// </summary>
        public static int ReplayTo(long userId)
        {
            if (!SteamIntegration.isHost || Node.activeNode == null) return 0;
            int sent = 0;
            try
            {
                var machines = UnityEngine.Object.FindObjectsOfType<Control_MonoMat>();
                if (machines == null) return 0;
                for (int i = 0; i < machines.Length; i++)
                {
                    var machine = machines[i];
                    // Unity's overloaded null check also skips destroyed machines.
                    if (machine == null) continue;
                    try
                    {
                        MonoMatStateMessageData data = new MonoMatStateMessageData();
                        data.objectPath = machine.transform.GetFullPath();
                        data.smallBullets = machine._smallBullets;
                        data.mediumBullets = machine._mediumBullets;
                        data.opened = machine._opened;
                        data.unlocked = machine._unlocked;
                        NetworkMessage msg = NetworkMessage.CreateMessage(BuiltInMessageType.MonoMatState, data);
                        if (msg == null) continue;
                        Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, msg.GetBytes());
                        sent++;
                    }
                    catch { }
                }
            }
            catch { }
            // Stays 0 when the scene has no machines or the outer lookup throws.
            return sent;
        }

        public static void ApplyState(string objectPath, int smallBullets, int mediumBullets, bool opened, bool unlocked)
        {
            try
            {
                // An unknown path or an object without the component leaves everything untouched.
                UnityEngine.Transform t = objectPath.GetFromFullPath();
                if (!t) return;

                Control_MonoMat machine = t.GetComponent<Control_MonoMat>();
                if (machine == null) return;

                // Logs only when at least one value differs from what the machine already had.
                if (machine._smallBullets != smallBullets || machine._mediumBullets != mediumBullets ||
                    machine._opened != opened || machine._unlocked != unlocked)
                    EntangleLogger.Debug("[MonoMat] " + machine.name + " set to the host's balance: " + smallBullets + " small, " + mediumBullets + " medium" + (unlocked ? ", unlocked" : "") + (opened ? ", open" : "") + " (had " + machine._smallBullets + " small, " + machine._mediumBullets + " medium)", ConsoleColor.White);

                // Keeps the AddBullets postfix from publishing and the GiveChange prefix from
                // giving change while the host's values go in.
                isRemote = true;
                try
                {
                    machine._smallBullets = smallBullets;
                    machine._mediumBullets = mediumBullets;
                    machine._opened = opened;
                    machine._unlocked = unlocked;
                    // Adding zero runs the machine's AddBullets path with the new fields already
                    // in place.
                    machine.AddBullets(0, true);
                }
                finally { isRemote = false; }
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[MonoMat] Could not apply state: " + e.Message);
            }
        }
    }

    // A magazine another player owns entering an ammo slot here is ignored: its
    // insert arrives over the network, so taking it here as well would count it twice.
    [HarmonyPatch(typeof(AmmoReciever), "OnInteractableHostEnter")]
    public static class AmmoRecieverEnterPatch
    {
        /// <summary>
        /// Returning false skips the game's handling of the entry. Returning true lets it run.
        /// </summary>
        public static bool Prefix(AmmoReciever __instance, InteractableHost host)
        {
            try
            {
                if (!SteamIntegration.hasLobby || host == null) return true;
                TransformSyncable owned = TransformSyncable.cache.Get(host.gameObject);
                // Falls back to the rigidbody's object when the host's own object is not cached.
                if (!owned && host.rb) owned = TransformSyncable.cache.Get(host.rb.gameObject);
                // Passes the entry through when the magazine is untracked or owned locally, and
                // also when staleOwner is 0 or -2.
                if (!owned || owned.staleOwner == 0 || owned.IsOwner() || owned.staleOwner == -2L) return true;
                EntangleLogger.Debug("[MonoMat] Ignored " + host.name + " entering an ammo slot: it's " + owned.staleOwner + "'s, their insert comes over the network", ConsoleColor.White);
                // If the magazine is still resting at the slot later with no insert
                // arrived, it is taken in then.
                MonoMatSync.WatchIgnored(__instance, host);
                // The slot does not take the magazine now. The watch started above may take it in
                // later.
                return false;
            }
            catch (Exception e) { PatchGuard.Report("MonoMatPatches.AmmoRecieverEnter", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Control_MonoMat), "AddBullets")]
    public static class MonoMatAddBulletsPatch
    {
        /// <summary>
        /// Skips AddBullets entirely while a copy is being taken in, so its cartridges never reach
        /// the balance.
        /// </summary>
        public static bool Prefix() { return !MonoMatSync.consumingCopy; }

        public static void Postfix(Control_MonoMat __instance)
        {
            // A copy adds nothing, so there is no new state to publish.
            if (MonoMatSync.consumingCopy) return;
            try { MonoMatSync.SendState(__instance); }
            catch (Exception e) { PatchGuard.Report("MonoMatPatches.AddBullets", e); }
        }
    }

    // Change is given only for a local press, never while a remote event or state
    // is being applied; the state afterwards is published.
    [HarmonyPatch(typeof(Control_MonoMat), "GiveChange")]
    public static class MonoMatGiveChangePatch
    {
        public static bool Prefix()
        {
            try
            {
                if (!SteamIntegration.hasLobby) return true;
                // Change is refused while a remote scene event or a host state is being applied.
                return !SceneEventSync.applyingRemote && !MonoMatSync.isRemote;
            }
            catch (Exception e) { PatchGuard.Report("MonoMatPatches.GiveChange", e); return true; }
        }

        public static void Postfix(Control_MonoMat __instance)
        {
            // Passing true lets a client publish as well. Harmony runs this postfix even when the
            // prefix skipped the original, in which case SendState's own checks decide whether to
            // publish.
            try { if (!SceneEventSync.applyingRemote) MonoMatSync.SendState(__instance, true); }
            catch (Exception e) { PatchGuard.Report("MonoMatPatches.GiveChange.Post", e); }
        }
    }
}
