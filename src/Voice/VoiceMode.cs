/*
 * Two byte-backed voice modes: Proximity is 0 and therefore the default, Global is 1.
 */
using MelonLoader;
using System;
using Entanglement.Network;
using Entanglement.Sync;
using HarmonyLib;
using System.Net.Http;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using Entanglement.Player;



namespace Entanglement.Voice
{
    public enum VoiceMode : byte
    {
        Proximity,
        Global
    }
}
