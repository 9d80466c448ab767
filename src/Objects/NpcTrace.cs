using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;
using Entanglement.Network;

namespace Entanglement.Objects;

// Switchable NPC trace logging.
//
// Set enabled to true, play, and read the log: spawns, registrations,
// held messages and ownership changes of synced NPCs are written out,
// each ownership change with the chain of callers that made it.
//
// When false every call here is a single branch.
public static class NpcTrace
{
    public static bool enabled;

    // A cap keeps a running trace from filling the disk, and says where
    // it stopped rather than truncating silently.
    const int MaxLinesPerScene = 600;
    /// <summary>
    /// Counts the lines of this level against the cap. Reset by OnSceneCleanup.
    /// </summary>
    static int lines;
    static bool warnedCap;

    /// <summary>
    /// How long a frozen NPC's ignored state says nothing more of itself.
    /// </summary>
    public const float FrozenSuppress = 5f;
    static readonly System.Collections.Generic.Dictionary<string, float> lastByKey = new();

    public static void OnSceneCleanup()
    {
        lines = 0;
        warnedCap = false;
        lastByKey.Clear();
    }

    // A line that repeats while a state lasts is written once per interval.
    public static void Throttled(string key, float interval, string message)
    {
        if (!enabled) return;
        float now = Time.realtimeSinceStartup;
        if (lastByKey.TryGetValue(key, out var last) && now - last < interval) return;
        lastByKey[key] = now;
        Log(message);
    }

    static bool Allowed()
    {
        if (!enabled || !SteamIntegration.hasLobby) return false;
        if (lines >= MaxLinesPerScene)
        {
            if (!warnedCap)
            {
                warnedCap = true;
                EntangleLogger.Log("[NpcTrace] Hit " + MaxLinesPerScene + " lines for this level, going quiet until the next one.", ConsoleColor.White);
            }
            return false;
        }
        // Counted only when the line is allowed, so a line over the cap costs just the checks.
        lines++;
        return true;
    }

    public static void Log(string message)
    {
        if (!Allowed()) return;
        EntangleLogger.Log("[NpcTrace] " + (Node.isServer ? "HOST " : "CLIENT ") + message, ConsoleColor.White);
    }

    public static string Name(GameObject go)
    {
        try { return go ? go.name : "null"; }
        catch { return "dead"; }
    }

    // An ownership change, with the callers that made it, because the
    // same change is reached from several routes.
    public static void Owner(Syncable sync, long from, long to, string how)
    {
        // Checked early so the caller stack and the names are not built when tracing is off or
        // nothing changes.
        if (!enabled || from == to) return;
        var name = "?";
        try { name = sync.transform.root.name + "/" + sync.name; }
        catch { }
        Log("owner #" + sync.objectId + " " + name + ": " + from + " -> " + to + " via " + how + " from " + Callers());
    }

    // Up to four calling frames, innermost first, leaving out Syncable
    // and this class.
    static string Callers()
    {
        try
        {
            // Skips two frames, Callers and the method that called it. Frames from Syncable and
            // NpcTrace are also left out, so the four shown are outside code.
            var stack = new StackTrace(2, false);
            var sb = new StringBuilder();
            for (int f = 0, shown = 0; f < stack.FrameCount && shown < 4; f++)
            {
                var m = stack.GetFrame(f).GetMethod();
                if (m == null || m.DeclaringType == null) continue;
                var type = m.DeclaringType.Name;
                if (type == "Syncable" || type == "NpcTrace") continue;
                if (sb.Length > 0) sb.Append(" < ");
                sb.Append(type).Append('.').Append(m.Name);
                shown++;
            }
            return sb.ToString();
        }
        catch (Exception) { return "?"; }
    }
}
