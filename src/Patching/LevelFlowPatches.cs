using Entanglement.Network;
using Entanglement.Representation;
using Entanglement.UI;
using HarmonyLib;
using StressLevelZero.Utilities;
using System;

namespace Entanglement.Patching;

#region One map for the whole lobby

/// <summary>
/// Reloading the level is blocked for everyone while in a lobby.
/// </summary>
[HarmonyPatch(typeof (GameControl), "RELOADLEVEL")]
public static class ReloadLevelPatch
{
    /// <summary>
    /// Reload is refused for every lobby member, the host included.
    /// </summary>
    public static bool Prefix()
    {
        if (!SteamIntegration.hasLobby)
            return true;

        return false;
    }
}

[HarmonyPatch(typeof (GameControl), "NEXTLEVEL")]
public static class NextLevelPatch
{
    /// <summary>
    /// Only the host may advance to the next level while in a lobby.
    /// </summary>
    public static bool Prefix()
    {
        if (!SteamIntegration.hasLobby)
            return true;
        if (Node.isServer)
            return true;

        GameNotify.Show("Only the host can change the map.", 3);
        return false;
    }
}

/// <summary>
/// Whether THIS client is in the middle of loading the map the host announced.
/// </summary>
public static class ClientSceneGate
{
    /// <summary>
    /// Once set, this stays true until Clear is called, so every load the host announced must be
    /// followed by Clear.
    /// </summary>
    private static bool networkLoadPending;

    /// <summary>An announced map is loading.</summary>
    public static bool IsNetworkLoadPending => networkLoadPending;

    public static void AllowNetworkLoad() => networkLoadPending = true;

    public static void Clear() => networkLoadPending = false;

    /// <summary>
    /// A client load is allowed only while no lobby exists, while this machine is the host,
    /// or while applying the host's own announcement. Everything else is declined.
    /// </summary>
    public static bool CanLoadScene()
    {
        if (!SteamIntegration.hasLobby)
            return true;
        if (Node.isServer)
            return true;
        if (networkLoadPending)
            return true;

        GameNotify.Show("Only the host can change the map.", 3);
        return false;
    }
}

[HarmonyPatch(typeof (BoneworksSceneManager), "LoadScene", new[] {typeof (int)})]
public static class LoadSceneIndexPatch
{
    public static bool Prefix(int sceneBuildIndex)
    {
        // A declined load is neither announced nor faded.
        if (!ClientSceneGate.CanLoadScene())
            return false;

        LevelChangeAnnouncer.Announce(sceneBuildIndex);
        LevelFade.Starting();
        return true;
    }
}

[HarmonyPatch(typeof (BoneworksSceneManager), "LoadScene", new[] {typeof (string)})]
public static class LoadSceneNamePatch
{
    public static bool Prefix(string sceneName)
    {
        if (!ClientSceneGate.CanLoadScene())
            return false;

        // A negative index means the name did not resolve. The load still goes ahead, but nothing
        // is announced.
        var index = LevelChangeAnnouncer.ResolveSceneIndex(sceneName);

        if (index >= 0)
            LevelChangeAnnouncer.Announce(index);

        LevelFade.Starting();
        return true;
    }
}

[HarmonyPatch(typeof (BoneworksSceneManager), nameof (BoneworksSceneManager.LoadNext))]
public static class LoadNextPatch
{
    /// <summary>
    /// This repeats the CanLoadScene checks inline and announces nothing, so the fade starts only
    /// on an allowed path.
    /// </summary>
    public static bool Prefix()
    {
        if (!SteamIntegration.hasLobby)
        {
            LevelFade.Starting();
            return true;
        }

        if (Node.isServer)
        {
            LevelFade.Starting();
            return true;
        }

        if (ClientSceneGate.IsNetworkLoadPending)
        {
            LevelFade.Starting();
            return true;
        }

        GameNotify.Show("Only the host can change the map.", 3);
        return false;
    }
}

#endregion

/// <summary>
/// Failures from the representation are logged and swallowed so they never stop the scene load.
/// </summary>
public static class LevelFade
{
    public static void Starting()
    {
        try
        {
            PlayerRepresentation.OnLocalLoadStarting();
        }
        catch (Exception ex)
        {
            EntangleLogger.Debug($"[Rep] Level fade: {ex.Message}", ConsoleColor.White);
        }
    }
}
