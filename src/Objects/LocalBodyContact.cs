using System;
using MelonLoader;
using UnityEngine;
using Entanglement.Network;

namespace Entanglement.Objects
{
    /// <summary>
    /// Put on each body part of the local rig. Collisions with loose non-kinematic bodies are
    /// passed to ObjectSync while in a lobby, and strikes on NPC bones to the NPC's runner.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public class LocalBodyContact : MonoBehaviour
    {
        public LocalBodyContact(IntPtr intPtr) : base(intPtr) { }

        public void OnCollisionEnter(Collision collision)
        {
            try
            {
                if (!SteamIntegration.hasLobby) return;
                Rigidbody rb = collision.rigidbody;
                if (!rb || rb.isKinematic) return;
                // An NPC's bone is struck, not taken: the strike goes to whoever runs the NPC.
                if (PooleeSyncable.IsNpcBody(rb.transform))
                    PooleeSyncable.ReportLocalHit(collision, collision.impulse.magnitude, transform.position);
                else
                    ObjectSync.OnBodyContact(rb);
            }
            catch { }
        }

        /// <summary>
        /// Can run more than once on the same rig. Parts that already carry the component are
        /// skipped, and inactive children are included.
        /// </summary>
        public static void AttachTo(GameObject rigRoot)
        {
            if (!rigRoot) return;
            try
            {
                Rigidbody[] bodies = rigRoot.GetComponentsInChildren<Rigidbody>(true);
                int added = 0;
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody rb = bodies[i];
                    if (!rb) continue;
                    if (rb.GetComponent<LocalBodyContact>()) continue;
                    rb.gameObject.AddComponent<LocalBodyContact>();
                    added++;
                }
                if (added > 0)
                    EntangleLogger.Debug($"[BodyContact] Watching {added} body part(s) for pushes.", ConsoleColor.White);
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[BodyContact] Could not attach: " + e.Message);
            }
        }
    }
}
