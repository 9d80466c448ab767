using System;
using UnityEngine;
using StressLevelZero.AI;
using StressLevelZero.Pool;
using MelonLoader;
using Entanglement.UI;

namespace Entanglement.Objects;

// Debug-only. Sits on a replicated rig's bodies and reports when an
// NPC lands a melee attack on it, with a notification when the rig is
// the test dummy.
[MelonLoader.RegisterTypeInIl2Cpp]
public class RepHitProbe : MonoBehaviour
{
    public bool isTestDummy;
    /// <summary>
    /// Rate limit for reports, in game time.
    /// </summary>
    private float nextReport;

    public RepHitProbe(IntPtr intPtr) : base(intPtr) { }

    public void OnCollisionEnter(Collision collision)
    {
        try
        {
            var rb = collision.rigidbody;
            if (!rb) return;
            var brain = FindBrain(rb);
            if (!brain || brain.isDead) return;
            var nav = brain.behaviour;
            if (nav == null) return;
            ReportHit(brain, nav, collision);
        }
        catch { }
    }

    /// <summary>
    /// A Poolee parent is tried first. After that, a PuppetMaster's parent is searched, because the
    /// brain sits beside the puppet rig and not under it.
    /// </summary>
    static AIBrain FindBrain(Rigidbody rb)
    {
        var poolee = rb.GetComponentInParent<Poolee>();
        if (poolee) return poolee.GetComponentInChildren<AIBrain>(true);
        var pm = rb.GetComponentInParent<PuppetMasta.PuppetMaster>();
        if (pm && pm.transform.parent) return pm.transform.parent.GetComponentInChildren<AIBrain>(true);
        return null;
    }

    void ReportHit(AIBrain brain, PuppetMasta.BehaviourBaseNav nav, Collision collision)
    {
        // At most one report per second for each probe.
        if (Time.time < nextReport) return;
        // Only contact while a melee attack is active counts.
        bool attacking = false;
        // Reading the field can throw through il2cpp. A throw counts as not attacking.
        try { attacking = nav.meleeAttackActive; } catch { }
        if (!attacking) return;
        nextReport = Time.time + 1f;
        var attacker = brain.transform.root.name;
        EntangleLogger.Debug("[Rep] " + attacker + " landed an attack on " + transform.root.name + " (impulse " + collision.impulse.magnitude.ToString("F1") + ")", System.ConsoleColor.White);
        if (isTestDummy) GameNotify.Show(attacker + " hit the dummy.", 2f);
    }
}
