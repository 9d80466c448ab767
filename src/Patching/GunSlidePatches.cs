using System;
using System.Collections.Generic;
using StressLevelZero.Props.Weapons;
using HarmonyLib;
using Entanglement.Network;
using Entanglement.Objects;

namespace Entanglement.Patching;

// This sends where the slide is while the gun is in a hand and once more when it is let go, and the other machines replay it on their copy.

public static class GunSlideSync
{
	/// <summary>
	/// Steps go out as a byte, so member order fixes their values on the wire. New members belong
	/// at the end.
	/// </summary>
	public enum Step : byte
	{
		Grab,
		Percent,
		Pulled,
		LetGo,
		Returned,
	}

	// the slide position is sent no faster than 30 times a second

	private const float SendEvery = 1f / 30f;

	// How long after the hand lets go the slide is still followed.

	private const float AfterLetGo = 1f;

	// How long the copy's slide takes to go home.

	private const float ReturnTime = 0.08f;
	private const float MirrorTimeout = 30f;

	public static int MirrorCount => mirrors.Count;

	/// <summary>
	/// Keyed by gun instance id. float.MaxValue means the slide is held now. A finite value is the
	/// real time up to which it is still followed after let-go.
	/// </summary>
	private static readonly Dictionary<int, float> handOn = new();
	private static readonly Dictionary<int, byte> lastSent = new();
	/// <summary>
	/// lastSent and lastSendAt hold the last byte sent and when it went. pending holds only the
	/// newest value the rate limit held back.
	/// </summary>
	private static readonly Dictionary<int, float> lastSendAt = new();
	private static readonly Dictionary<int, Pending> pending = new();
	/// <summary>
	/// Keyed by network id. gunInstance shows when that id now points at another Gun, and before is
	/// the state Rest puts back.
	/// </summary>
	private static readonly Dictionary<ushort, Mirror> mirrors = new();
	private static readonly List<ushort> finished = new();
	private static readonly List<int> expired = new();

	private class Pending
	{
		public TransformSyncable sync;
		public byte value;
	}

	private class Mirror
	{
		public Gun gun;
		public int gunInstance;
		public Gun.AnimationStates before;
		public float perc;
		public bool returning;
		public float returnFrom;
		public float returnStart;
		public float seenAt;
	}

	public static void Clear()
	{
		handOn.Clear();
		lastSent.Clear();
		lastSendAt.Clear();
		pending.Clear();
		mirrors.Clear();
	}

	// Only the owner sends. The gun's own syncable is used, or else the one of its host's rigidbody.

	private static TransformSyncable OwnedSync(Gun gun)
	{
		if (!SteamIntegration.hasLobby) return null;
		if (Node.activeNode == null) return null;
		if (!gun) return null;
		if (GunRackSync.applying) return null;

		// Get only looks up, so no syncable is created just to send slide steps.
		var sync = TransformSyncable.cache.Get(gun.gameObject);

		if (!sync && gun.host && gun.host.rb)
			sync = TransformSyncable.cache.Get(gun.host.rb.gameObject);

		if (!sync || sync.objectId == 0) return null;
		if (!sync.IsOwner()) return null;

		return sync;
	}

	private static void Send(TransformSyncable sync, Step step, byte value)
	{
		var message = NetworkMessage.CreateMessage(
			BuiltInMessageType.GunSlide,
			new GunSlideMessageData { gunId = sync.objectId, step = step, value = value });

		// This is broadcast on the object channel to every other player, while a rack goes
		// reliably to one owner.
		if (message != null)
			Node.activeNode.BroadcastMessage(NetworkChannel.Object, message.GetBytes());
	}

	private static bool InHand(int id)
	{
		// True while held, and for AfterLetGo seconds after the hand lets go.
		return handOn.TryGetValue(id, out var until) && UnityEngine.Time.realtimeSinceStartup <= until;
	}

	public static void OnGrabbed(Gun gun)
	{
		if (!SteamIntegration.hasLobby) return;
		if (GunRackSync.applying) return;
		if (!gun) return;

		var id = gun.GetInstanceID();
		// The gun is tracked whether or not this side owns it. Clearing lastSent makes the first
		// position after a grab always go out, while lastSendAt keeps the rate limit running.
		handOn[id] = float.MaxValue;
		lastSent.Remove(id);
		pending.Remove(id);

		var sync = OwnedSync(gun);
		if (sync) Send(sync, Step.Grab, 0);
	}

	// How open the slide is, sent no faster than 30 times a second while the hand is moving it, and at once when it gets to either end because that has to land exactly.

	public static void OnPercent(Gun gun, float perc)
	{
		if (handOn.Count == 0) return;
		if (!gun) return;

		var id = gun.GetInstanceID();

		// Positions are sent only while the hand is on the slide, not during the window after
		// let-go.
		if (!handOn.TryGetValue(id, out var until) || until != float.MaxValue) return;

		var sync = OwnedSync(gun);
		if (!sync) return;

		// For example, perc 0.25 gives 64, and values outside 0..1 clamp to 0 or 255.
		var send = (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(perc * 255f), 0, 255);

		// An unchanged value is not sent. A held-back one is dropped because the slide is back
		// where the other side already has it.
		if (lastSent.TryGetValue(id, out var previous) && previous == send)
		{
			pending.Remove(id);
			return;
		}

		var now = UnityEngine.Time.realtimeSinceStartup;

		// the end positions are sent at once rather than held for the next boundary

		var atEnd = send == 0 || send == 255;

		// For example, after a send at 1.000 s, a change at 1.010 s is held as pending, and Tick
		// sends it from about 1.033 s.
		if (!atEnd && lastSendAt.TryGetValue(id, out var lastAt) && now - lastAt < SendEvery)
		{
			pending[id] = new Pending { sync = sync, value = send };
			return;
		}

		pending.Remove(id);
		lastSent[id] = send;
		lastSendAt[id] = now;
		Send(sync, Step.Percent, send);
	}

	public static void OnPulled(Gun gun)
	{
		if (handOn.Count == 0) return;
		if (!gun || !InHand(gun.GetInstanceID())) return;

		var sync = OwnedSync(gun);
		if (sync) Send(sync, Step.Pulled, 0);
	}

	// The hand let go: the slide is followed a little longer, and its state is sent so the other side knows whether it goes home or stays back.
	public static void OnLetGo(Gun gun)
	{
		if (!gun) return;

		var id = gun.GetInstanceID();

		// A let-go for a slide never seen grabbed here is ignored.
		if (!handOn.ContainsKey(id)) return;

		handOn[id] = UnityEngine.Time.realtimeSinceStartup + AfterLetGo;
		// A held-back position is dropped, because the let-go message follows it.
		pending.Remove(id);

		var sync = OwnedSync(gun);
		if (sync) Send(sync, Step.LetGo, (byte)gun.slideState);
	}

	// Only sent for a slide this side saw in a hand.

	public static void OnReturned(Gun gun)
	{
		if (handOn.Count == 0) return;
		if (!gun || !InHand(gun.GetInstanceID())) return;

		var sync = OwnedSync(gun);
		if (sync) Send(sync, Step.Returned, 0);
	}

	// Only the other machine follows it, pinning the copy's own slide position where the owner's is.
	public static void Apply(ushort gunId, Step step, byte value)
	{
		if (!ObjectSync.TryGetSyncable(gunId, out var syncable)) return;

		var sync = syncable.TryCast<TransformSyncable>();
		if (!sync) return;
		if (sync.IsOwner()) return;
		if (!sync._CachedGun) return;

		var gun = sync._CachedGun;

		try
		{
			var id = gun.GetInstanceID();

			// A new mirror records the copy's animation state to put back later. A Gun object that
			// was replaced gets a fresh one.
			if (!mirrors.TryGetValue(gunId, out var mirror) || mirror.gunInstance != id)
			{
				mirror = new Mirror
				{
					gun = gun,
					gunInstance = id,
					before = gun.animationState,
				};

				mirrors[gunId] = mirror;
			}

			// Every step refreshes seenAt, which the timeout in Tick counts from.
			mirror.seenAt = UnityEngine.Time.realtimeSinceStartup;

			switch (step)
			{
				case Step.Grab:
					mirror.returning = false;
					EntangleLogger.Debug("[GunSlide] " + gun.name + ": the owner took hold of the slide", ConsoleColor.White);
					break;

				case Step.Percent:
					mirror.returning = false;
					// For example, 128 gives about 0.502.
					mirror.perc = value / 255f;
					Pose(gun, mirror.perc);
					break;

				case Step.Pulled:
					mirror.returning = false;
					mirror.perc = 1f;
					Pose(gun, 1f);

					if (gun.gunSFX) gun.gunSFX.SlidePull();
					break;

				case Step.LetGo:
					// A slide left locked back stays open; anything else goes home.

					if (value == (byte)Gun.SlideStates.LOCKED)
					{
						mirror.perc = 1f;
						Pose(gun, 1f);
						EntangleLogger.Debug("[GunSlide] " + gun.name + ": let go, slide locked back", ConsoleColor.White);
						break;
					}

					// The return glides from the last position received.
					StartReturn(mirror);
					EntangleLogger.Debug("[GunSlide] " + gun.name + ": let go, slide going home", ConsoleColor.White);
					break;

				case Step.Returned:
					if (gun.gunSFX) gun.gunSFX.SlideRelease();

					// a return not already under way is started
					if (!mirror.returning) StartReturn(mirror);
					break;
			}
		}
		catch (Exception e)
		{
			EntangleLogger.Debug("[GunSlide] Could not show the slide on gun " + gunId + ": " + e.Message, ConsoleColor.White);
		}
	}

	private static void StartReturn(Mirror mirror)
	{
		mirror.returning = true;
		mirror.returnFrom = mirror.perc;
		mirror.returnStart = UnityEngine.Time.realtimeSinceStartup;
	}

	private static void Pose(Gun gun, float perc)
	{
		gun.SetAnimationState(Gun.AnimationStates.Slide, perc);
	}

	// The animation state the copy had before is put back once the slide is home.

	private static void Rest(Mirror mirror)
	{
		Pose(mirror.gun, 0f);
		mirror.gun.animationState = mirror.before;
	}

	public static void Tick()
	{
		if (pending.Count > 0)
		{
			var now = UnityEngine.Time.realtimeSinceStartup;

			expired.Clear();

			foreach (var kvp in pending)
			{
				// Values still inside the window stay for a later Tick. The rest are removed
				// whether or not they get sent.
				if (lastSendAt.TryGetValue(kvp.Key, out var at) && now - at < SendEvery) continue;

				expired.Add(kvp.Key);

				try
				{
					// Ownership is checked again, since it may have changed after the value was
					// held back.
					if (!kvp.Value.sync || !kvp.Value.sync.IsOwner()) continue;

					lastSent[kvp.Key] = kvp.Value.value;
					lastSendAt[kvp.Key] = now;
					Send(kvp.Value.sync, Step.Percent, kvp.Value.value);
				}
				catch { }
			}

			// Removal waits until after the loop because a dictionary cannot change while it is
			// enumerated.
			for (var a = 0; a < expired.Count; a++) pending.Remove(expired[a]);
		}

		if (handOn.Count > 0)
		{
			var now = UnityEngine.Time.realtimeSinceStartup;

			expired.Clear();

			foreach (var kvp in handOn)
				if (now > kvp.Value) expired.Add(kvp.Key);

			for (var a = 0; a < expired.Count; a++)
			{
				handOn.Remove(expired[a]);
				lastSent.Remove(expired[a]);
				lastSendAt.Remove(expired[a]);
			}
		}

		if (mirrors.Count == 0) return;

		var realtime = UnityEngine.Time.realtimeSinceStartup;

		finished.Clear();

		foreach (var kvp in mirrors)
		{
			var mirror = kvp.Value;

			try
			{
				// A mirror not heard from for MirrorTimeout seconds is sent home.

				if (!mirror.gun)
				{
					finished.Add(kvp.Key);
					continue;
				}

				// A mirror that is not returning keeps its last pose until the next message or the
				// timeout.
				if (!mirror.returning)
				{
					if (realtime - mirror.seenAt > MirrorTimeout)
						StartReturn(mirror);

					continue;
				}

				// For example, from 0.6, t is 0.5 after 0.04 s and the slide sits at 0.3. At 0.08
				// s it rests and the mirror is dropped.
				var t = UnityEngine.Mathf.Clamp01((realtime - mirror.returnStart) / ReturnTime);
				mirror.perc = UnityEngine.Mathf.Lerp(mirror.returnFrom, 0f, t);

				if (t < 1f)
				{
					Pose(mirror.gun, mirror.perc);
					continue;
				}

				Rest(mirror);
				finished.Add(kvp.Key);
			}
			catch
			{
				// A mirror that throws is dropped so it is not retried every frame.
				finished.Add(kvp.Key);
			}
		}

		for (var a = 0; a < finished.Count; a++) mirrors.Remove(finished[a]);
	}
}

[HarmonyPatch(typeof(Gun), nameof(Gun.SlideGrabbed))]
public static class GunSlideGrabPatch
{
	public static void Postfix(Gun __instance)
	{
		try
		{
			GunSlideSync.OnGrabbed(__instance);
		}
		catch (Exception ex)
		{
			PatchGuard.Report("GunSlidePatches.SlideGrabbed", ex);
		}
	}
}

[HarmonyPatch(typeof(Gun), nameof(Gun.UpdateSlidePercentage))]
public static class GunSlidePercentPatch
{
	/// <summary>
	/// Harmony matches perc by name to the patched method's parameter.
	/// </summary>
	public static void Postfix(Gun __instance, float perc)
	{
		try
		{
			GunSlideSync.OnPercent(__instance, perc);
		}
		catch (Exception ex)
		{
			PatchGuard.Report("GunSlidePatches.UpdateSlidePercentage", ex);
		}
	}
}

[HarmonyPatch(typeof(Gun), nameof(Gun.CompleteSlidePull))]
public static class GunSlidePulledPatch
{
	public static void Postfix(Gun __instance)
	{
		try
		{
			GunSlideSync.OnPulled(__instance);
		}
		catch (Exception ex)
		{
			PatchGuard.Report("GunSlidePatches.CompleteSlidePull", ex);
		}
	}
}

[HarmonyPatch(typeof(Gun), nameof(Gun.SlideGrabbedReleased))]
public static class GunSlideLetGoPatch
{
	public static void Postfix(Gun __instance)
	{
		try
		{
			GunSlideSync.OnLetGo(__instance);
		}
		catch (Exception ex)
		{
			PatchGuard.Report("GunSlidePatches.SlideGrabbedReleased", ex);
		}
	}
}
