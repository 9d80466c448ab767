/*
 * Sends and replays a balloon-gun shot between players. CreateMessage packs the shooter's byte id,
 * the balloon colour and a compact transform taken relative to the local synced root.
 * HandleMessage unpacks it relative to the shooter's representation root, then spawns the
 * projectile and a pistol muzzle flare at that pose and plays the shot sound on the shooter's
 * representation. When this machine is the server, the raw message is then relayed to everyone
 * except the shooter.
 */
using Entanglement.Extensions;
using Entanglement.Representation;
using StressLevelZero.Pool;
using StressLevelZero.Props.Balloon;
using System;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class BalloonShotMessageHandler : NetworkMessageHandler<BalloonShotMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.BalloonShot;

        public override NetworkMessage CreateMessage(BalloonShotMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            // The buffer holds one id byte, one colour byte and SmallSize transform bytes, so the
            // fixed 15 must equal 2 + SmallSize or the copy loop below runs past the end.
            message.messageData = new Byte[15];

            int index = 0;

            message.messageData[index++] = SteamIntegration.GetByteId(data.userId);
            message.messageData[index++] = (byte)data.balloonColor;

            // The position is stored relative to the local synced root, and the receiver decodes
            // it against this player's representation root, so both ends use the shooter's body as
            // the origin.
            var bodyData = data.balloonTransform.GetSmallBytes(PlayerRepresentation.syncedRoot.position);
            for (int i = 0; i < Data.SimplifiedTransform.SmallSize; i++)
                message.messageData[index++] = bodyData[i];

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // Messages shorter than the fixed layout throw instead of being read partially.
            if (message.messageData.Length < 15)
                throw new IndexOutOfRangeException();

            int index = 0;

            Int64 actualId = SteamIntegration.GetLongId(message.messageData[index++]);
            BalloonColor color = (BalloonColor)message.messageData[index++];

            // When the shooter has no representation here, nothing spawns, but the server still
            // relays the message below.
            if (PlayerRepresentation.representations.ContainsKey(actualId))
            {
                PlayerRepresentation representation = PlayerRepresentation.representations[actualId];

                byte[] transform = new byte[Data.SimplifiedTransform.SmallSize];
                for (int i = 0; i < transform.Length; i++)
                    transform[i] = message.messageData[index++];

                var data = transform.FromSmallBytes(representation.repRoot.position);

                Vector3 pos = data.position;
                Quaternion rot = data.rotation.ExpandQuat();

                PoolSpawner.SpawnBalloonProjectile(pos, rot, color);
                PoolSpawner.SpawnMuzzleFlare(pos, rot, PoolSpawner.MuzzleFlareType.PISTOL);

                // The sound object is moved to the shot pose before GunShot plays, so the sound
                // comes from where the projectile spawned.
                data.Apply(representation.repBalloonSFX.transform);

                representation.repBalloonSFX.GunShot();
            }

            // The relay excludes the shooter id decoded from the payload, not the sender argument.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Attack, message.GetBytes(), actualId);
        }
    }

    public class BalloonShotMessageData : NetworkMessageData
    {
        public Int64 userId;
        public BalloonColor balloonColor;
        public Data.SimplifiedTransform balloonTransform;
    }
}
