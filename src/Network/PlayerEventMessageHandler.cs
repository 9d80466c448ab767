/*
 * Broadcasts a one-byte player event from this peer and reacts to events from others by changing
 * the sender's representation: a death spawns a ragdoll and hides the player, a respawn shows them
 * again, and loading fades them out. Deaths are debounced per sender through a shared timestamp
 * table.
 */
using System;
using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Presets;
using Entanglement.Representation;
using StressLevelZero.Pool;
using UnityEngine;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class PlayerEventMessageHandler : NetworkMessageHandler<PlayerEventMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.PlayerEvent;

        /// <summary>
        /// Seconds during which a second death from the same sender is ignored.
        /// </summary>
        private const float DeathRepeatWindow = 2f;
        /// <summary>
        /// Last accepted death time per sender, in realtimeSinceStartup seconds.
        /// </summary>
        private static readonly Dictionary<long, float> lastDeath = new Dictionary<long, float>();

        public static void Send(PlayerEventType type)
        {
            // Does nothing outside a lobby or without an active node.
            if (Node.activeNode == null || !SteamIntegration.hasLobby)
                return;

            var message = NetworkMessage.CreateMessage(BuiltInMessageType.PlayerEvent, new PlayerEventMessageData { type = type });
            if (message != null)
                Node.activeNode.BroadcastMessageP2P(NetworkChannel.Reliable, message.GetBytes());
        }

        public override NetworkMessage CreateMessage(PlayerEventMessageData data)
        {
            NetworkMessage message = new NetworkMessage();
            message.messageData = new byte[] { (byte)data.type };
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            var type = (PlayerEventType)message.messageData[0];
            // Event types other than these three are ignored.
            switch (type)
            {
                case PlayerEventType.Death:
                    // Example: a death at 10.0 s is accepted, one at 11.5 s is dropped, one at
                    // 12.1 s is accepted. The timestamp is stored even when no representation is
                    // found.
                    if (lastDeath.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < DeathRepeatWindow)
                        break;
                    lastDeath[sender] = Time.realtimeSinceStartup;

                    // The player is hidden only when the representation exists, is not parked and
                    // a ragdoll was created.
                    if (PlayerRepresentation.representations.TryGetValue(sender, out PlayerRepresentation representation)
                        && representation != null && !representation.Parked
                        && representation.CreateRagdoll())
                        representation.HideWhileDead();
                    break;

                case PlayerEventType.Respawn:
                    if (PlayerRepresentation.representations.TryGetValue(sender, out PlayerRepresentation spawned)
                        && spawned != null)
                        spawned.ShowAfterDeath();
                    break;

                case PlayerEventType.Loading:
                    if (PlayerRepresentation.representations.TryGetValue(sender, out PlayerRepresentation loader)
                        && loader != null)
                        loader.FadeOutForLoad(true);
                    break;
            }
        }
    }
}
