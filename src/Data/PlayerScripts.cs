using Entanglement.Objects;
using Entanglement.Representation;
using StressLevelZero.AI;
using StressLevelZero.Interaction;
using StressLevelZero.Rig;
using UnityEngine;

namespace Entanglement.Data
{
    /// <summary>
    /// The local player's rig, found again on every level load.
    /// </summary>
    public static class PlayerScripts
    {
        public static RigManager playerRig;
        public static Transform playerHead;
        public static Hand playerLeftHand;
        public static Hand playerRightHand;
        public static Player_Health playerHealth;

        /// <summary>
        /// Looks the rig up after a level has loaded; its physics rig is the root others see us by.
        /// </summary>
        public static void GetPlayerScripts()
        {
            playerRig = Object.FindObjectOfType<RigManager>();
            PhysicsRig physicsRig = playerRig ? playerRig.physicsRig : null;
            playerHead = physicsRig ? physicsRig.transform.Find("Head") : null;
            playerLeftHand = physicsRig ? physicsRig.leftHand : null;
            playerRightHand = physicsRig ? physicsRig.rightHand : null;
            playerHealth = playerRig ? playerRig.GetComponentInChildren<Player_Health>(true) : null;
            PlayerRepresentation.syncedRoot = physicsRig ? physicsRig.transform : null;
            // Pushes by our body hand loose objects to us.
            if (playerRig)
                LocalBodyContact.AttachTo(playerRig.gameObject);
        }

        /// <summary>
        /// The body the hand holds, or null.
        /// </summary>
        public static Rigidbody GetHeldObject(Hand hand)
        {
            GameObject held = hand.m_CurrentAttachedObject;
            return held ? held.GetComponentInParent<Rigidbody>() : null;
        }

        /// <summary>
        /// The proxy NPCs target the local player by, or null without a rig.
        /// </summary>
        public static TriggerRefProxy LocalProxy()
        {
            return playerRig ? playerRig.GetComponentInChildren<TriggerRefProxy>(true) : null;
        }
    }
}
