/*
 * Packs a player's grip radius for one hand into three bytes and, on receipt, applies it to that
 * player's representation. Only the named player or the lobby owner may send it, and a server
 * relays each accepted message to everyone except the named player.
 */
using System;
using UnityEngine;
using Entanglement;
using Entanglement.Extensions;
using Entanglement.Representation;
using StressLevelZero;

namespace Entanglement.Network
{
	[Net.SkipHandleOnLoading]
	public class GripRadiusMessageHandler : NetworkMessageHandler<GripRadiusMessageData>
	{
		public override byte? MessageIndex => BuiltInMessageType.GripRadius;

		public override NetworkMessage CreateMessage(GripRadiusMessageData data)
		{
			NetworkMessage networkMessage = new NetworkMessage
			{
				messageData = new byte[3]
			};
			int index = 0;
			networkMessage.messageData[index++] = SteamIntegration.GetByteId(data.userId);
			networkMessage.messageData[index++] = (byte)data.hand;
			// The radius is scaled to a byte and truncated, so 0.5 becomes 127 and decodes back as
			// about 0.498.
			networkMessage.messageData[index++] = (byte)(data.radius * 255f);
			return networkMessage;
		}

		public override void HandleMessage(NetworkMessage message, long sender)
		{
			if (message.messageData.Length == 0)
			{
				throw new IndexOutOfRangeException();
			}
			int index = 0;
			long longId = SteamIntegration.GetLongId(message.messageData[index++]);
			// A sender other than the named player is accepted only when it is the lobby owner
			// relaying the message.
			if (longId != sender && sender != SteamIntegration.lobbyOwnerId)
			{
				return;
			}
			if (PlayerRepresentation.representations.ContainsKey(longId))
			{
				PlayerRepresentation representation = PlayerRepresentation.representations[longId];
				if (representation.repFord)
				{
					Handedness handedness = (Handedness)message.messageData[index];
					index++;
					float radius = message.messageData[index] / 255f;
					representation.UpdatePoseRadius(handedness, radius);
				}
			}
			// The relay runs whether or not a representation was found here.
			if (Server.instance != null)
			{
				byte[] bytes = message.GetBytes();
				Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, bytes, longId);
			}
		}
	}
}
