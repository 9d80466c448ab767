/*
 * Sends a player's hand pose index as four bytes and applies it on receipt to the matching
 * representation. The sender must be the player named in the first byte or the lobby owner, and a
 * server then forwards the bytes on the reliable channel to every other peer except that player.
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
	public class HandPoseChangeMessageHandler : NetworkMessageHandler<HandPoseChangeMessageData>
	{
		public override byte? MessageIndex => BuiltInMessageType.HandPose;

		public override NetworkMessage CreateMessage(HandPoseChangeMessageData data)
		{
			NetworkMessage networkMessage = new NetworkMessage();
			networkMessage.messageData = new byte[4];
			int index = 0;
			networkMessage.messageData[index++] = SteamIntegration.GetByteId(data.userId);
			networkMessage.messageData[index++] = (byte)data.hand;
			// BitConverter writes the ushort in machine byte order, and the reader decodes it with
			// the same class at offset 2, so both ends must share endianness.
			byte[] bytes = BitConverter.GetBytes(data.poseIndex);
			for (int i = 0; i < 2; i++)
			{
				networkMessage.messageData[index++] = bytes[i];
			}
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
					ushort poseIndex = BitConverter.ToUInt16(message.messageData, index);
					index += 2;
					representation.UpdatePose(handedness, poseIndex);
				}
			}
			// Forwarding happens even when no representation exists here or repFord is false.
			if (Server.instance != null)
			{
				byte[] bytes = message.GetBytes();
				Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, bytes, longId);
			}
		}
	}
}
