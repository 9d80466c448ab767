/*
 * Holds a single shared static flag, isApplying, which defaults to false.
 */
using Entanglement.Network;
using Entanglement.Player;
using HarmonyLib;
using UnityEngine;

namespace Entanglement.Patching
{
    public static class FlashlightSync
    {
        public static bool isApplying;
    }
}
