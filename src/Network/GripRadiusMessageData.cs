/*
 * Player id, hand and grip radius; the handler sends the radius quantized to one byte.
 */
using MelonLoader;
using UnityEngine;
using StressLevelZero;

namespace Entanglement.Network
{
	public class GripRadiusMessageData : NetworkMessageData
	{
		public long userId;

		public Handedness hand;

		public float radius;
	}
}
