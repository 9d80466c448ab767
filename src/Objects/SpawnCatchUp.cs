using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using StressLevelZero.Pool;
using Entanglement.Data;
using Entanglement.Network;

namespace Entanglement.Objects
{
  /// <summary>
  /// Host-side record of which spawns each client has been sent, plus the timers that throttle
  /// respawns and delay poses after a spawn reaches a client.
  /// </summary>
  public static class SpawnCatchUp
  {
    /// <summary>
    /// Per user, the spawn ids that user counts as having; a user absent here is treated as knowing
    /// nothing.
    /// </summary>
    static readonly Dictionary<long, HashSet<ushort>> known = new();
    static readonly Dictionary<ushort, float> lastRespawn = new();
    /// <summary>
    /// Only the latest poolee per id is kept while held, so several respawns inside the gap
    /// collapse into one send.
    /// </summary>
    static readonly Dictionary<ushort, PooleeSyncable> heldRespawns = new();
    static readonly List<ushort> dueRespawns = new();

    /// <summary>
    /// A pose send waiting until due, so the client has had time to build the spawn before its
    /// transforms arrive.
    /// </summary>
    private struct PendingPose { public PooleeSyncable poolee; public long user; public float due; }
    static readonly List<PendingPose> poses = new();

    static float nextCheck;
    const float CheckInterval = 2f;

    // A respawn of the same id within this gap is held back and sent once the gap has passed,
    // so a burst of respawns goes out as a single one.
    const float RespawnGap = 0.5f;

    const float PoseDelay = 0.75f;

    /// <summary>
    /// Clears every per-scene record; user entries in known are dropped too, so every client gets
    /// the new scene's spawns from catch-up.
    /// </summary>
    public static void OnSceneCleanup()
    {
      known.Clear();
      poses.Clear();
      lastRespawn.Clear();
      heldRespawns.Clear();
      nextCheck = 0f;
    }

    public static void BroadcastRespawn(PooleeSyncable poolee)
    {
      if (poolee == null || poolee.id == 0) return;
      float now = Time.realtimeSinceStartup;
      // The gap is measured from the last send, not the last request, so a steady stream of
      // respawns still goes out once every RespawnGap.
      if (lastRespawn.TryGetValue(poolee.id, out var last) && now - last < RespawnGap)
      {
        heldRespawns[poolee.id] = poolee;
        return;
      }
      lastRespawn[poolee.id] = now;
      heldRespawns.Remove(poolee.id);
      Broadcast(poolee);
    }

    static void SendHeldRespawns()
    {
      if (heldRespawns.Count == 0) return;
      float now = Time.realtimeSinceStartup;
      dueRespawns.Clear();
      foreach (var pair in heldRespawns)
      {
        // An id missing from lastRespawn reads as zero, which is always past the gap, so it is
        // sent.
        lastRespawn.TryGetValue(pair.Key, out var last);
        if (now - last >= RespawnGap) dueRespawns.Add(pair.Key);
      }
      for (int i = 0; i < dueRespawns.Count; i++)
      {
        var id = dueRespawns[i];
        // Ids are collected first because heldRespawns cannot be changed while it is being
        // enumerated.
        var poolee = heldRespawns[id];
        heldRespawns.Remove(id);
        lastRespawn[id] = now;
        // The poolee may have been destroyed or given another id while held; then it is dropped
        // without a send.
        try { if (ObjectSync.Live(poolee) && poolee.id == id && poolee.gameObject.activeInHierarchy) Broadcast(poolee); }
        catch { }
      }
    }

    // A client that leaves and comes back forgets what it had, so it gets everything again.
    public static void OnUserLeft(long userId) => known.Remove(userId);

    static HashSet<ushort> KnownBy(long userId)
    {
      if (!known.TryGetValue(userId, out var set))
      {
        set = new HashSet<ushort>();
        known[userId] = set;
      }
      return set;
    }

    static byte[] BuildMessage(PooleeSyncable poolee)
    {
      try
      {
        // Pathed spawns and spawns whose pool has no title cannot be rebuilt from a SpawnClient
        // message, so null means skip.
        if (poolee == null || poolee.id == 0 || poolee.pathAddressed) return null;
        var pooled = poolee.Poolee;
        if (!pooled || !pooled.pool) return null;
        string title = SpawnManager.GetPoolTitle(pooled.pool);
        if (string.IsNullOrEmpty(title)) return null;

        var message = new SpawnClientMessageData
        {
          rbCount = poolee.rbCount,
          spawnId = poolee.id,
          title = title,
          transform = new SimplifiedTransform(poolee.transform),
        };
        return NetworkMessage.CreateMessage(BuiltInMessageType.SpawnClient, message)?.GetBytes();
      }
      catch { return null; }
    }

    // Live event: every client, right away, and everyone now counts as knowing it.
    public static void Broadcast(PooleeSyncable poolee)
    {
      if (Node.activeNode == null) return;
      var bytes = BuildMessage(poolee);
      if (bytes == null) return;

      Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, bytes);
      foreach (var user in Node.activeNode.connectedUsers)
      {
        // Marking everyone as knowing it keeps the catch-up scan from sending this spawn a second
        // time.
        KnownBy(user).Add(poolee.id);
        QueuePose(poolee, user);
      }
      // A fresh spawn starts with no sent NPC config, so the next config for this id goes out
      // again.
      NpcConfigSync.Forget(poolee.id);
    }

    // One client that missed it. Returns false if that client still can't be sent this spawn.
    public static bool SendTo(long userId, PooleeSyncable poolee)
    {
      if (Node.activeNode == null) return false;
      var bytes = BuildMessage(poolee);
      if (bytes == null) return false;

      Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, bytes);
      // The id is marked only after a successful send, so a spawn that failed to build is retried
      // on the next check.
      KnownBy(userId).Add(poolee.id);
      QueuePose(poolee, userId);
      // Sent after the spawn on the same reliable channel.
      NpcConfigSync.SendTo(userId, poolee);
      // And after both, so an NPC that died before the client got here comes up dead.
      try
      {
        var brain = poolee.GetComponentInChildren<StressLevelZero.AI.AIBrain>(true);
        if (brain && NpcStateSync.IsDead(brain)) NpcStateSync.SendDeath(userId, poolee.id);
      }
      catch { }
      return true;
    }

    // Puts every connected client on the current pose of this spawn.
    public static void QueuePoseForEveryone(PooleeSyncable poolee)
    {
      if (Node.activeNode == null || poolee == null) return;
      foreach (var user in Node.activeNode.connectedUsers)
      {
        KnownBy(user).Add(poolee.id);
        QueuePose(poolee, user);
      }
    }

    // A spawn without rigidbodies has no pose to send.
    static void QueuePose(PooleeSyncable poolee, long user)
    {
      if (poolee == null || poolee.rbCount == 0) return;
      poses.Add(new PendingPose { poolee = poolee, user = user, due = Time.realtimeSinceStartup + PoseDelay });
    }

    static void SendDuePoses()
    {
      if (poses.Count == 0) return;
      float now = Time.realtimeSinceStartup;
      // Walking backwards lets RemoveAt run inside the loop without skipping entries.
      for (int i = poses.Count - 1; i >= 0; i--)
      {
        if (poses[i].due > now) continue;
        var p = poses[i];
        poses.RemoveAt(i);
        try { SendPose(p.poolee, p.user); }
        catch { }
      }
    }

    static void SendPose(PooleeSyncable poolee, long user)
    {
      if (Node.activeNode == null || !ObjectSync.Live(poolee) || poolee.transforms == null) return;
      if (!poolee.gameObject.activeInHierarchy) return;

      var batch = new TransformSyncBatchData();
      for (int i = 0; i < poolee.transforms.Length; i++)
      {
        var t = poolee.transforms[i];
        // Velocities are zeroed and resting is false, so the client places the object at this pose
        // and leaves it awake.
        if (!ObjectSync.Live(t) || t.objectId == 0) continue;
        batch.entries.Add(new TransformSyncMessageData
        {
          objectId = t.objectId,
          simplifiedTransform = new SimplifiedTransform(t.transform),
          velocity = Vector3.zero,
          angularVelocity = Vector3.zero,
          resting = false,
        });
        // Batches hold at most 24 transforms; larger spawns go out as several messages.
        if (batch.entries.Count >= TransformSyncBatchMessageHandler.maxEntriesPerMessage) { SendBatch(batch, user); batch.entries.Clear(); }
      }
      if (batch.entries.Count > 0) SendBatch(batch, user);
    }

    static void SendBatch(TransformSyncBatchData batch, long user)
    {
      var message = NetworkMessage.CreateMessage(BuiltInMessageType.TransformSyncBatch, batch);
      if (message != null) Node.activeNode.SendMessage(user, NetworkChannel.Reliable, message.GetBytes());
    }

    // ---------------------------------------------------------------- detection

    public static void Tick(bool force = false)
    {
      if (!SteamIntegration.hasLobby || Server.instance == null) return;

      // Poses and held respawns are handled every tick; only the catch-up scan is limited to
      // CheckInterval.
      SendDuePoses();
      SendHeldRespawns();

      float now = Time.realtimeSinceStartup;
      if (now < nextCheck && !force) return;
      nextCheck = now + CheckInterval;

      // Catch-up goes only to users in replayedUsers; other connected users are reached only
      // through live broadcasts.
      if (Server.instance.replayedUsers.Count == 0) return;

      // Every replayed user gets each active spawn it has not been sent yet.
      var values = PooleeSyncable._PooleeLookup.Values.ToArray();
      int sent = 0;

      foreach (var user in Server.instance.replayedUsers)
      {
        var set = KnownBy(user);
        for (int i = 0; i < values.Length; i++)
        {
          // Each spawn is guarded on its own so one failure does not stop the scan for the rest.
          try
          {
            var poolee = values[i];
            if (!poolee || set.Contains(poolee.id)) continue;
            if (!poolee.gameObject.activeInHierarchy) continue;

            // A pathed spawn isn't sent as a spawn; count it as known and send only its pose.
            if (poolee.pathAddressed) { set.Add(poolee.id); QueuePose(poolee, user); continue; }

            if (SendTo(user, poolee)) sent++;
          }
          catch { }
        }
      }

      if (sent > 0) NpcTrace.Log($"catch-up sent {sent} spawn(s) a client did not have yet");
    }
  }
}
