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
			int num = 0;
			networkMessage.messageData[num++] = SteamIntegration.GetByteId(data.userId);
			networkMessage.messageData[num++] = (byte)data.hand;
			byte[] bytes = BitConverter.GetBytes(data.poseIndex);
			for (int i = 0; i < 2; i++)
			{
				networkMessage.messageData[num++] = bytes[i];
			}
			return networkMessage;
		}

		public override void HandleMessage(NetworkMessage message, long sender)
		{
			if (message.messageData.Length == 0)
			{
				throw new IndexOutOfRangeException();
			}
			int num = 0;
			long longId = SteamIntegration.GetLongId(message.messageData[num++]);
			if (longId != sender && sender != SteamIntegration.lobbyOwnerId)
			{
				return;
			}
			if (PlayerRepresentation.representations.ContainsKey(longId))
			{
				PlayerRepresentation representation = PlayerRepresentation.representations[longId];
				if (representation.repFord)
				{
					Handedness handedness = (Handedness)message.messageData[num];
					num++;
					int num2 = BitConverter.ToUInt16(message.messageData, num);
					num += 2;
					representation.UpdatePose(handedness, (ushort)num2);
				}
			}
			if (Server.instance != null)
			{
				byte[] bytes = message.GetBytes();
				Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, bytes, longId);
			}
		}
	}
}
