/*
 * Holds one shared static flag, isRemoteDespawn, which starts false and any code can set.
 */
using HarmonyLib;
using Entanglement.Data;
using Entanglement.Network;
using UnityEngine;

namespace Entanglement.Patching
{
    public static class AIBrainDespawnPatch
    {
        public static bool isRemoteDespawn = false;
    }
}
