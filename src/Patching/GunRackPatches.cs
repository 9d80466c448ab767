using System;
using StressLevelZero.Props.Weapons;
using HarmonyLib;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Extensions;

namespace Entanglement.Patching;

// A rack made on a side that does not own the gun is sent as a rack to the gun's owner, which racks it there.

public static class GunRackSync
{
	// this is set while this is moving a rack somebody else made, so what happens next is not sent back as side A's own rack

	public static bool applying;

	/// <summary>
	/// A rack has just finished here, so the owner is told.
	/// </summary>

	public static void OnRackComplete(Gun gun)
	{
		if (applying) return;
		if (!SteamIntegration.hasLobby) return;
		if (Node.activeNode == null) return;
		if (!gun) return;

		// GetOrAdd is used here, while the slide sync only looks the gun up.
		var sync = TransformSyncable.cache.GetOrAdd(gun.gameObject);
		if (!sync || sync.objectId == 0) return;

		// only a side that does not own the gun sends, and only to a known owner

		if (sync.IsOwner()) return;
		if (sync.staleOwner == 0) return;

		var message = NetworkMessage.CreateMessage(
			BuiltInMessageType.GunRack,
			new GunRackMessageData { gunId = sync.objectId });

		// The rack goes reliably and only to the owner, since it is a single event that no later
		// message repairs.
		if (message != null)
			Node.activeNode.SendMessage(sync.staleOwner, NetworkChannel.Reliable, message.GetBytes());
	}

	/// <summary>
	/// A rack another side made applies here, where the gun is owned.
	/// The actual chambering then runs the normal rack on this side.
	/// </summary>

	public static void Apply(ushort gunId)
	{
		if (!ObjectSync.TryGetSyncable(gunId, out var syncable)) return;

		var sync = syncable.TryCast<TransformSyncable>();
		if (!sync) return;

		if (!sync.IsOwner()) return;
		if (!sync._CachedGun) return;

		// This is set before the rack calls, so the CompleteSlideReturn postfix neither sends a
		// rack back nor broadcasts slide steps. The finally block clears it even if the rack
		// throws.
		applying = true;

		try
		{
			// Pull runs before return, so the whole rack cycle happens in the game's own order.
			sync._CachedGun.CompleteSlidePull();
			sync._CachedGun.CompleteSlideReturn();
		}
		catch (Exception e)
		{
			EntangleLogger.Warn("[GunRack] Could not rack gun " + gunId + ": " + e.Message);
		}
		finally
		{
			applying = false;
		}
	}
}

[HarmonyPatch(typeof(Gun), nameof(Gun.CompleteSlideReturn))]
public static class GunRackPatch
{
	public static void Postfix(Gun __instance)
	{
		try
		{
			// The rack check runs first. Neither call sends anything while a forwarded rack is
			// being applied.
			GunRackSync.OnRackComplete(__instance);
			GunSlideSync.OnReturned(__instance);
		}
		catch (Exception ex)
		{
			PatchGuard.Report("GunRackPatches.CompleteSlideReturn", ex);
		}
	}
}
