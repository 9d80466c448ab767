/*
 * Holds a player id, a BulletObject and a SimplifiedTransform for a gun shot.
 */
using UnityEngine;
using StressLevelZero.Combat;
using Entanglement.Data;
using Entanglement.Representation;

namespace Entanglement.Network
{
	public class GunShotMessageData : NetworkMessageData
	{
		public long userId;

		public BulletObject bulletObject;

		public SimplifiedTransform bulletTransform;
	}
}
