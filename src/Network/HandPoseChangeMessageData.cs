/*
 * Player id, hand and 16-bit pose index, sent by its handler as four bytes.
 */
using UnityEngine;
using StressLevelZero;
using Entanglement.Representation;
using Entanglement.Network;

namespace Entanglement.Network
{
	public class HandPoseChangeMessageData : NetworkMessageData
	{
		public long userId;

		public Handedness hand;

		public ushort poseIndex;
	}
}
