using Entanglement.Extensions;
using Entanglement.Objects;
using Entanglement.Patching;
using MelonLoader;
using StressLevelZero.Interaction;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Entanglement.Network
{
    // Two bodies, one op. A plug enters or leaves two sockets at once, so a single transfer
    // cannot say it: the receiving side snaps the one it holds and the other half is lost.
    // The sender therefore moves nobody. It reports the op, the receiver performs the same
    // op on its own copies, and the transforms arrive as ordinary syncs either way.
    [Net.SkipHandleOnLoading]
    public class MagazinePlugMessageHandler : NetworkMessageHandler<MagazinePlugMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.MagazinePlug;

        // while true the patches behind CoInsert and Eject stand down: we are replaying what
        // happened elsewhere, not doing it locally, so nothing must be reported back.
        public static bool applying;

        // the id of each mag we recently replayed, and when. Keyed per mag rather than global,
        // because the other half of an insert is applied in the same instant and must not be
        // mistaken for a second author of the mag.
        private static readonly Dictionary<ushort, float> replayedAt = new Dictionary<ushort, float>();

        // long enough to cover anything that set one of them
        private const float ReplayWindow = 1f;

        // longer still, for entering an eject window: the coroutine below waits for the mag
        // to leave the socket for a while before forcing it out
        private const float EjectQuiet = 2f;

        /// <summary>
        /// Id 0 never counts as replayed. An insert stamped at t = 10 reads as replayed until t =
        /// 11. An eject stamp is pushed ahead by EjectQuiet, so one set at t = 10 holds until t =
        /// 13.
        /// </summary>
        public static bool Replayed(ushort magId) => magId != 0
            && replayedAt.TryGetValue(magId, out float at)
            && Time.realtimeSinceStartup - at < ReplayWindow;

        // an exit that does not complete is not an exit. Releasing the mag mid-window leaves
        // it with no pull, so it stays put while the gun clears the socket: the gun reads as
        // ejected, the synced mag reads as still seated, and nothing after is trustworthy.
        // Give the window a moment; if the mag did not come out, take it out.
        private static IEnumerator CoEject(TransformSyncable syncMag, ushort magId)
        {
            // The mag gets 1.5 s to leave the socket on its own, checked once per frame.
            float until = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;

                // If the mag body or its plug is gone, there is nothing left to eject.
                if (!syncMag || !syncMag._CachedPlug)
                    yield break;

                var cplug = syncMag._CachedPlug;
                // The wait ends early once the mag is neither seated nor mid-exit.
                if (!Magazine_Settings.InGun(cplug) && !cplug._isExitTransition)
                    yield break; // it left on its own
            }

            // The loop also ends by timeout, so the state is checked again before forcing
            // anything.
            if (!syncMag || !syncMag._CachedPlug)
                yield break;

            var plug = syncMag._CachedPlug;
            if (!Magazine_Settings.InGun(plug) && !plug._isExitTransition)
                yield break;

            EntangleLogger.Debug($"[Mag] #{magId} did not leave the socket on its own; forcing it out");
            // Same guard and wide stamp as the replay path, so the forced eject is not reported
            // back as a new local op.
            applying = true;
            replayedAt[magId] = Time.realtimeSinceStartup + EjectQuiet;
            try { Magazine_Settings.ForceEject(plug); }
            catch { /* body gone */ }
            finally { applying = false; }
        }

        public override NetworkMessage CreateMessage(MagazinePlugMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            // 5 bytes: 2 for the mag id, 2 for the gun id, and 1 for the insert flag.
            message.messageData = new Byte[5];

            int index = 0;

            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.magId), ref index);
            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.gunId), ref index);

            message.messageData[index++] = Convert.ToByte(data.isInsert);

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // The insert flag is the fifth byte, so anything shorter cannot be read.
            if (message.messageData.Length < 5)
                throw new IndexOutOfRangeException();

            int index = 0;

            ushort magId = BitConverter.ToUInt16(message.messageData, index);
            index += 2;

            ushort gunId = BitConverter.ToUInt16(message.messageData, index);
            index += 2;

            // If either id is unknown, the local apply is skipped. The message is still relayed,
            // because other players may hold both bodies.
            if (!ObjectSync.TryGetSyncable(magId, out Syncable magSyncable)
                || !ObjectSync.TryGetSyncable(gunId, out Syncable gunSyncable))
            {
                EntangleLogger.Debug($"[Mag] Can't apply: mag #{magId} or gun #{gunId} isn't known here.");
                goto Broadcast;
            }

            var syncMag = magSyncable.TryCast<TransformSyncable>();
            var syncGun = gunSyncable.TryCast<TransformSyncable>();

            if (!syncMag || !syncGun)
            {
                EntangleLogger.Debug($"[Mag] Can't apply: #{magId} or #{gunId} isn't a synced body here.");
                goto Broadcast;
            }

            if (!syncMag._CachedPlug || !syncGun._CachedGun)
            {
                EntangleLogger.Debug($"[Mag] Can't apply: #{magId} {syncMag.name} has no plug or #{gunId} {syncGun.name} is no gun here.");
                goto Broadcast;
            }

            // The flag is read only after every check has passed.
            bool isInsert = Convert.ToBoolean(message.messageData[index++]);
            EntangleLogger.Debug($"[Mag] {(isInsert ? "Insert of" : "Eject of")} #{magId} {(isInsert ? "into" : "from")} gun #{gunId} from another player");

            // The socket the replayed op belongs to, and none other. A plug can only be in one
            // socket at a time, so this is the same socket the origin used; taking it from the
            // gun's own reference rather than the first one found is what keeps the two holders
            // in step.
            var socket = syncGun._CachedGun.magazineSocket;

            // Raised for the whole move. The finally below clears it even if the move throws.
            applying = true;
            // before the move, not after: the body only knows which way it went once it is
            // running, and the coroutine that settles an eject is started on this same line.
            // Keyed on the mag, not the gun: the move this stamps is the mag's, and the gun's
            // own half arrives on its own sync a packet later.
            replayedAt[magId] = Time.realtimeSinceStartup;

            try
            {
                if (isInsert)
                {
                    syncMag._CachedPlug.InsertPlug(socket);
                    // When the gun has a nonzero staleOwner, the inserted mag is given to that
                    // same owner.
                    if (syncGun.staleOwner != 0)
                        syncMag.ForceOwner(syncGun.staleOwner, false);
                }
                else
                {
                    // open the wide window before the release, so the moves the eject
                    // produces are still taken as replayed.
                    replayedAt[magId] = Time.realtimeSinceStartup + EjectQuiet;
                    syncMag._CachedPlug.EjectPlug();
                    // Once the eject has settled, take it from the gun outright, so a mag
                    // thrown on one machine is thrown on the machine being mirrored.
                    MelonCoroutines.Start(CoEject(syncMag, magId));
                }
            }
            finally
            {
                applying = false;
            }

            // Every path reaches the relay, including those that could not apply the op here.
            Broadcast:
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class MagazinePlugMessageData : NetworkMessageData
    {
        public ushort magId;
        public ushort gunId;
        /// <summary>
        /// Defaults to insert. False means eject.
        /// </summary>
        public bool isInsert = true;
    }
}
