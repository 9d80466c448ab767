/*
 * Sends a player's shot as shooter, muzzle and cartridge name. Each receiver spawns the same
 * projectile and flare at that muzzle through the shooter's rep, and the host relays the shot to
 * everyone but the shooter. Shots that arrive while a level loads are dropped, not held.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Entanglement.Extensions;
using Entanglement.Representation;
using StressLevelZero.Combat;
using StressLevelZero.Pool;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// A player's shot, fired again from his muzzle on the other machines: its bullet carries his rep's
    /// proxy, so what it hits is dealt on his machine.
    /// </summary>
    [Net.SkipHandleOnLoading]
    public class GunShotMessageHandler : NetworkMessageHandler<GunShotMessageData>
    {
        // The cartridges by name: every machine has the same game assets.
        private static readonly Dictionary<string, BulletObject> bullets = new Dictionary<string, BulletObject>();

        public override byte? MessageIndex => BuiltInMessageType.GunShot;

        public override NetworkMessage CreateMessage(GunShotMessageData data)
        {
            // [shooter:1][muzzle, small, from our root:13][cartridge name, UTF-8, to the end]
            byte[] name = Encoding.UTF8.GetBytes(data.bulletObject.name);
            // The fixed part is 14 bytes: one for the shooter and 13 for the compact muzzle
            // transform. After it the name runs to the end with no length prefix.
            var message = new NetworkMessage { messageData = new byte[14 + name.Length] };
            message.messageData[0] = SteamIntegration.GetByteId(data.userId);
            int offset = 1;
            // The muzzle is stored relative to the sender's synced root and decoded relative to
            // the shooter's rep root, so the offset stays small and the shot lands at the rep.
            message.messageData.AddBytes(data.bulletTransform.GetSmallBytes(PlayerRepresentation.syncedRoot.position), ref offset);
            message.messageData.AddBytes(name, ref offset);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length < 14)
                throw new IndexOutOfRangeException();

            long shooter = SteamIntegration.GetLongId(message.messageData[0]);
            BulletObject bullet = Find(Encoding.UTF8.GetString(message.messageData, 14, message.messageData.Length - 14));
            // An unknown cartridge or a shooter with no rep skips the spawn but not the relay
            // below.
            if (bullet && PlayerRepresentation.representations.TryGetValue(shooter, out PlayerRepresentation rep))
            {
                byte[] muzzle = new byte[Data.SimplifiedTransform.SmallSize];
                Array.Copy(message.messageData, 1, muzzle, 0, Data.SimplifiedTransform.SmallSize);
                var shot = muzzle.FromSmallBytes(rep.repRoot.position);
                Quaternion rotation = shot.rotation.ExpandQuat();
                PoolSpawner.SpawnProjectile(shot.position, rotation, bullet, rep.EnemyProxy);
                PoolSpawner.SpawnMuzzleFlare(shot.position, rotation, PoolSpawner.MuzzleFlareType.PISTOL);
            }

            // The host relays the received bytes unchanged, so other clients still read the
            // original shooter byte.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Attack, message.GetBytes(), shooter);
        }

        private static BulletObject Find(string name)
        {
            // A cached entry whose object was destroyed fails the Unity check and leads to a fresh
            // search.
            if (bullets.TryGetValue(name, out BulletObject known) && known)
                return known;
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. A name
            // with no match returns null and is searched again on the next shot.
            var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<BulletObject>());
            for (int i = 0; i < all.Length; i++)
            {
                BulletObject bullet = all[i] ? all[i].TryCast<BulletObject>() : null;
                if (bullet && bullet.name == name)
                    return bullets[name] = bullet;
            }
            return null;
        }
    }
}
