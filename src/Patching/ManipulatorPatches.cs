using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using StressLevelZero.Props.Weapons;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Extensions;

namespace Entanglement.Patching;

// What a gravity tool holds is announced like a grip, so the other sides know this side is leading it.

public static class ManipulatorSync
{
	/// <summary>
	/// Per held tool: grabbed is what has been claimed for it, now is the snapshot from the latest
	/// poll, and gone is reused scratch so a poll allocates nothing. All three are keyed by
	/// rigidbody instance id.
	/// </summary>
	private class Held
	{
		public Component tool;
		public readonly Dictionary<int, Rigidbody> grabbed = new();
		public readonly Dictionary<int, Rigidbody> now = new();
		public readonly List<int> gone = new();
	}

	/// <summary>
	/// Tools are read at most ten times a second of scaled game time, not every frame.
	/// </summary>
	private const float PollInterval = 0.1f;
	private static float nextPoll;
	private static readonly List<Held> held = new();

	// How much grip this side has on each object, counted. It is announced on the first count and let go on the last.

	private static readonly Dictionary<GameObject, int> claimed = new(new UnityComparer());
	/// <summary>
	/// Only the first 24 rigidbodies of a manipulator's set are collected on each poll, and the
	/// rest are not claimed.
	/// </summary>
	private const int MaxFieldObjects = 24;

	// What the owner is leading in tow, taken from the pull points themselves.

	private static readonly List<GameObject> fieldClaims = new();

	/// <summary>
	/// A tool is in somebody's hand. From here on this can see what it is holding.
	/// </summary>

	public static void Register(Component tool)
	{
		if (tool == null) return;

		// A second attach for the same tool is ignored, so its objects are not claimed twice.
		for (var a = 0; a < held.Count; a++)
			if (held[a].tool.Pointer == tool.Pointer) return;

		held.Add(new Held { tool = tool });
	}

	public static void Unregister(Component tool)
	{
		if (tool == null) return;

		// This walks backwards so RemoveAt skips nothing. Claims are dropped before the entry
		// goes, or their counts would never fall.
		for (var a = held.Count - 1; a >= 0; a--)
		{
			if (held[a].tool.Pointer != tool.Pointer) continue;

			ReleaseAll(held[a]);
			held.RemoveAt(a);
		}
	}

	private static void ReleaseAll(Held entry)
	{
		// Each object loses only the count this tool added, and it is cancelled only if nothing
		// else still claims it.
		foreach (var rb in entry.grabbed.Values) Release(rb);

		entry.grabbed.Clear();
	}

	private static void Add(Held entry, Rigidbody rb)
	{
		try
		{
			// Entries are keyed by instance id, so a rigidbody reached as the locked one and again
			// through the set counts once for this tool.
			if (rb != null && rb.gameObject != null)
				entry.now[rb.GetInstanceID()] = rb;
		}
		catch
		{
			// nothing worth saying about a rigidbody that came off while it was being read

		}
	}

	/// <summary>
	/// Everything the tool is doing with a grip of it at the instant asked.
	/// </summary>

	private static void Collect(Held entry, Component tool)
	{
		GravityManipulatorJob manipulator = null;

		var gun = tool.TryCast<GravityGun>();

		if (gun != null)
		{
			Add(entry, gun.m_GrabbedRigidbody);
		}

		var dev = tool.TryCast<DevManipulatorGun>();

		if (dev != null)
		{
			Add(entry, dev.m_GrabbedRigidbody);
			manipulator = dev.gravityManipulator;
		}

		var staff = tool.TryCast<GravityStaff>();

		if (staff != null)
		{
			manipulator = staff.gravityManipulator;
		}

		// A plain gravity gun has no manipulator, so only its single grabbed rigidbody is
		// collected.
		if (manipulator == null) return;

		Add(entry, manipulator.m_LockedRigidbody);

		try
		{
			var points = manipulator.m_RigidbodyHashSet;
			if (points == null) return;

			var seen = 0;

			Il2CppSystem.Collections.Generic.HashSet<Rigidbody>.Enumerator it = points.GetEnumerator();

			while (it.MoveNext() && seen++ < MaxFieldObjects) Add(entry, it.Current);
		}
		catch
		{
			// a field could not be read, so what was collected before it stands

		}
	}

	/// <summary>
	/// One of the points the owner is leading things in with.
	/// </summary>

	public static void ClaimField(Rigidbody rb)
	{
		if (rb == null) return;

		try
		{
			var go = rb.gameObject;

			if (go == null) return;

			// A pull point added twice is claimed once, matching the single release ReleaseField
			// gives it.
			for (var a = 0; a < fieldClaims.Count; a++)
				if (ReferenceEquals(fieldClaims[a], go)) return;

			fieldClaims.Add(go);
			Claim(rb);
		}
		catch
		{
			// nothing worth saying about an object that came off while it was being read

		}
	}

	/// <summary>
	/// The pull points went, so every claim made for them is let go.
	/// </summary>

	public static void ReleaseField()
	{
		for (var a = 0; a < fieldClaims.Count; a++) Release(fieldClaims[a]);

		fieldClaims.Clear();
	}

	public static void OnSceneCleanup()
	{
		// The counts are wiped without sending any release.
		held.Clear();
		claimed.Clear();
		fieldClaims.Clear();
		nextPoll = 0f;
	}

	public static void Tick()
	{
		if (!SteamIntegration.hasLobby) return;
		if (held.Count == 0) return;
		if (Time.time < nextPoll) return;

		nextPoll = Time.time + PollInterval;

		// This walks backwards because dead tools are removed in place.
		for (var a = held.Count - 1; a >= 0; a--)
		{
			var entry = held[a];

			var alive = true;

			entry.now.Clear();

			try
			{
				// A destroyed tool compares equal to null through Unity. That, or any failure
				// reading it, counts as dead, and all its claims are let go.
				if (entry.tool == null)
					alive = false;
				else
					Collect(entry, entry.tool);
			}
			catch
			{
				alive = false;
			}

			if (!alive)
			{
				ReleaseAll(entry);
				held.RemoveAt(a);
				continue;
			}

			// Keys are gathered first because the dictionary cannot change while it is enumerated.
			entry.gone.Clear();

			// released before claimed

			foreach (var kvp in entry.grabbed)
				if (!entry.now.ContainsKey(kvp.Key)) entry.gone.Add(kvp.Key);

			for (var b = 0; b < entry.gone.Count; b++)
			{
				Release(entry.grabbed[entry.gone[b]]);
				entry.grabbed.Remove(entry.gone[b]);
			}

			foreach (var kvp in entry.now)
			{
				if (entry.grabbed.ContainsKey(kvp.Key)) continue;

				entry.grabbed[kvp.Key] = kvp.Value;
				Claim(kvp.Value);
			}
		}
	}

	/// <summary>
	/// This side is leading this object around. The first claim announces it as a grip.
	/// </summary>

	public static void Claim(Rigidbody rb)
	{
		if (rb == null) return;
		// Outside a lobby nothing is counted, so a later Release of the object finds no entry and
		// sends nothing.
		if (!SteamIntegration.hasLobby) return;

		try
		{
			var go = rb.gameObject;

			if (go == null) return;
			if (ObjectBlacklist.IsBlacklisted(go)) return;

			// A missing entry reads as zero, so the first claim stores 1 and announces the grip.
			claimed.TryGetValue(go, out var count);
			claimed[go] = count + 1;

			// straight back through the same call the palm uses

			if (count == 0) ObjectSync.OnGripAttached(go);
		}
		catch (Exception e)
		{
			EntangleLogger.Warn("[Manipulator] Could not claim an object: " + e.Message);
		}
	}

	public static void Release(Rigidbody rb)
	{
		if (rb == null) return;

		// Reading gameObject from a destroyed rigidbody can throw, and that is swallowed.
		try { Release(rb.gameObject); }
		catch { }
	}

	/// <summary>
	/// Back down one claim. The last one to go cancels the pull.
	/// </summary>

	public static void Release(GameObject go)
	{
		if (go == null) return;

		try
		{
			// Objects never counted, such as blacklisted ones, are ignored.
			if (!claimed.TryGetValue(go, out var count)) return;

			count--;

			// With two tools on one object the count is 2. The first release leaves 1 and sends
			// nothing, and the second cancels the pull.
			if (count > 0)
			{
				claimed[go] = count;
				return;
			}

			claimed.Remove(go);
			ObjectSync.OnForcePullCancelled(go);
		}
		catch { }
	}
}

[HarmonyPatch(typeof(GravityGun), nameof(GravityGun.OnTriggerGripAttached))]
public static class GravityGunHeldPatch
{
	/// <summary>
	/// As a postfix this runs after the game has handled the grip. An exception is reported rather
	/// than thrown into the game's method.
	/// </summary>
	public static void Postfix(GravityGun __instance)
	{
		try { ManipulatorSync.Register(__instance); }
		catch (Exception ex) { PatchGuard.Report("ManipulatorPatches.GravityGunHeld", ex); }
	}
}

[HarmonyPatch(typeof(GravityGun), nameof(GravityGun.OnTriggerGripDetached))]
public static class GravityGunDroppedPatch
{
	public static void Postfix(GravityGun __instance)
	{
		try { ManipulatorSync.Unregister(__instance); }
		catch (Exception ex) { PatchGuard.Report("ManipulatorPatches.GravityGunDropped", ex); }
	}
}

[HarmonyPatch(typeof(DevManipulatorGun), nameof(DevManipulatorGun.OnTriggerGripAttached))]
public static class DevManipulatorHeldPatch
{
	public static void Postfix(DevManipulatorGun __instance)
	{
		try { ManipulatorSync.Register(__instance); }
		catch (Exception ex) { PatchGuard.Report("ManipulatorPatches.DevManipulatorHeld", ex); }
	}
}

[HarmonyPatch(typeof(DevManipulatorGun), nameof(DevManipulatorGun.OnTriggerGripDetached))]
public static class DevManipulatorDroppedPatch
{
	public static void Postfix(DevManipulatorGun __instance)
	{
		try { ManipulatorSync.Unregister(__instance); }
		catch (Exception ex) { PatchGuard.Report("ManipulatorPatches.DevManipulatorDropped", ex); }
	}
}

[HarmonyPatch(typeof(GravityStaff), nameof(GravityStaff.OnHandAttached))]
public static class GravityStaffHeldPatch
{
	public static void Postfix(GravityStaff __instance)
	{
		try { ManipulatorSync.Register(__instance); }
		catch (Exception ex) { PatchGuard.Report("ManipulatorPatches.GravityStaffHeld", ex); }
	}
}

[HarmonyPatch(typeof(GravityStaff), nameof(GravityStaff.OnHandDetached))]
public static class GravityStaffDroppedPatch
{
	public static void Postfix(GravityStaff __instance)
	{
		try { ManipulatorSync.Unregister(__instance); }
		catch (Exception ex) { PatchGuard.Report("ManipulatorPatches.GravityStaffDropped", ex); }
	}
}

[HarmonyPatch(typeof(StressLevelZero.Interaction.GravityGun), nameof(StressLevelZero.Interaction.GravityGun.AddPullPoint))]
public static class GravityFieldPullPatch
{
	/// <summary>
	/// Harmony fills this by name, so it must keep the patched method's parameter name.
	/// </summary>
	public static void Postfix(UnityEngine.Rigidbody rigidbody)
	{
		try
		{
			ManipulatorSync.ClaimField(rigidbody);
		}
		catch (Exception ex)
		{
			PatchGuard.Report("ManipulatorPatches.AddPullPoint", ex);
		}
	}
}

[HarmonyPatch(typeof(StressLevelZero.Interaction.GravityGun), nameof(StressLevelZero.Interaction.GravityGun.ClearPullPoints))]
public static class GravityFieldReleasePatch
{
	public static void Postfix()
	{
		try
		{
			ManipulatorSync.ReleaseField();
		}
		catch (Exception ex)
		{
			PatchGuard.Report("ManipulatorPatches.ClearPullPoints", ex);
		}
	}
}
