/*
 * Drives a fight participant each tick while the arena is in Fight and the pawn is an active
 * participant, and leaves the state as soon as either stops holding. It keeps one target, chosen
 * by ArenaTargetValidator and rechecked every 60 ticks or whenever it stops passing validation.
 * Standing targets are attacked through timed attack jobs, ranged or melee depending on the
 * weapon, with Pinned participants limited to ranged; downed targets are hit directly at most once
 * per 120 ticks. Immobile participants and downed pawns take no action.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Mental state that handles targeting and attack job logic during Fight phase.
    /// </summary>
    public class MentalStateHandler_ArenaCombat : MentalState
    {
        private Pawn currentTarget = null;
        /// <summary>
        /// Ticks between scheduled retargets; counted down by the tick delta.
        /// </summary>
        private const int TargetRefreshInterval = 60;
        private int targetRefreshTicks = 0;
        /// <summary>
        /// Minimum ticks between two hits on a downed target.
        /// </summary>
        private const int AttackCooldownTicks = 120;
        private int attackCooldown = 0;

        public override void MentalStateTick(int delta)
        {
            base.MentalStateTick(delta);

            var manager = ArenaManager.GetInstance(pawn.Map);
            // Leaves the state the moment the fight phase ends, the arena manager disappears or
            // the pawn stops being an active participant.
            if (manager == null || manager.CurrentPhase != ArenaPhase.Fight || !manager.IsActiveParticipant(pawn))
            {
                RecoverFromState();
                return;
            }

            if (pawn.Downed) return;

            var slotMode = manager.GetParticipantSlotMode(pawn);

            // Immobile — bound participants do not auto-fight
            if (slotMode == ArenaSlotMode.Immobile) return;

            // Both counters drop by the elapsed ticks and may go below zero; only whether they are
            // above zero is tested.
            if (targetRefreshTicks > 0) targetRefreshTicks -= delta;
            if (attackCooldown > 0)      attackCooldown -= delta;

            // Find target
            if (targetRefreshTicks <= 0 || !IsCurrentTargetValid(manager))
            {
                targetRefreshTicks = TargetRefreshInterval;
                RefreshTarget(manager);
            }

            if (currentTarget == null) return;

            // Attack downed target once cooled down
            if (currentTarget.Downed)
            {
                if (attackCooldown <= 0)
                {
                    attackCooldown = AttackCooldownTicks;
                    ForceAttackDowned(manager);
                }
                return;
            }

            // A job is issued only when the pawn is not already attacking the current target, so a
            // running attack job is not restarted every tick.
            if (ShouldIssueAttackJob(slotMode))
            {
                if (slotMode == ArenaSlotMode.Pinned)
                    IssuePinnedAttackJob();
                else
                    IssueAttackJob();
            }
        }

        // ── Downed target handling ─────────────────────────────

        /// <summary>
        /// Attacks a downed target directly with the equipped weapon's verb or a melee verb.
        /// If no verb can be used, applies damage directly as a last resort.
        /// </summary>
        private void ForceAttackDowned(ArenaManager manager)
        {
            if (currentTarget == null || !currentTarget.Downed) return;

            // A pawn holding a weapon whose primary verb is missing, unavailable or can't start its
            // cast goes on to direct damage; melee verbs are tried only when nothing is equipped.
            if (pawn.equipment?.Primary != null)
            {
                // Fire the equipped weapon's primary verb at the downed target
                Verb weaponVerb = pawn.equipment.Primary.GetComp<CompEquippable>()?.PrimaryVerb;
                if (weaponVerb != null && weaponVerb.Available()
                    && weaponVerb.TryStartCastOn(currentTarget, false, true))
                    return;
            }
            else
            {
                Verb meleeVerb = pawn.meleeVerbs?.TryGetMeleeVerb(currentTarget);
                if (meleeVerb != null && meleeVerb.TryStartCastOn(currentTarget, false, false))
                    return;
            }

            // No verb started its cast (none usable, or the target out of reach) — apply damage
            // directly as last resort
            var dinfo = new DamageInfo(
                DamageDefOf.Blunt,
                Rand.Range(5f, 15f),
                0f, -1f,
                pawn, null, null,
                DamageInfo.SourceCategory.ThingOrUnknown,
                null);
            currentTarget.TakeDamage(dinfo);
        }

        private void RefreshTarget(ArenaManager manager)
        {
            Pawn newTarget = ArenaTargetValidator.FindBestTarget(pawn, manager);
            // Ending the job lets the next tick issue a fresh attack job for the new target;
            // switching to a downed target or to no target leaves the current job running.
            if (newTarget != currentTarget)
            {
                currentTarget = newTarget;
                // Only end the current job if the target actually changed
                // and the new target is not downed
                if (currentTarget != null && !currentTarget.Downed)
                    pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced, true, true);
            }
        }

        private bool IsCurrentTargetValid(ArenaManager manager)
        {
            if (currentTarget == null) return false;
            return ArenaTargetValidator.IsValidTarget(pawn, currentTarget, manager);
        }

        private bool ShouldIssueAttackJob(ArenaSlotMode slotMode)
        {
            // Returns false only for an AttackStatic or AttackMelee job already aimed at the
            // current target.
            if (pawn.jobs?.curJob == null) return true;
            var curJob = pawn.jobs.curJob;
            if (curJob.targetA.Thing != currentTarget) return true;

            if (curJob.def == JobDefOf.AttackStatic) return false;
            if (curJob.def == JobDefOf.AttackMelee) return false;
            return true;
        }

        private void IssueAttackJob()
        {
            if (currentTarget == null) return;

            // Animals always get melee, even when a ranged weapon is equipped.
            bool hasRangedWeapon = pawn.equipment?.Primary != null &&
                pawn.equipment.Primary.def.IsRangedWeapon &&
                !pawn.RaceProps.Animal;

            Job attackJob;
            if (hasRangedWeapon)
            {
                attackJob = JobMaker.MakeJob(JobDefOf.AttackStatic, currentTarget);
                // Up to 99 shots; when the 240-tick expiry ends the job, the next tick issues a
                // new one aimed at whichever target is current then.
                attackJob.maxNumStaticAttacks = 99;
                attackJob.expiryInterval = 240; // 4 seconds
                attackJob.checkOverrideOnExpire = false;
            }
            else
            {
                attackJob = JobMaker.MakeJob(JobDefOf.AttackMelee, currentTarget);
                attackJob.maxNumMeleeAttacks = 99;
                attackJob.expiryInterval = 240; // 4 seconds
                attackJob.checkOverrideOnExpire = false;
            }
            pawn.jobs.StartJob(attackJob, JobCondition.InterruptForced, null, false, true);
        }

        private void IssuePinnedAttackJob()
        {
            if (currentTarget == null) return;
            // Pinned participants without a ranged weapon get no attack job at all.
            if (pawn.equipment?.Primary == null ||
                !pawn.equipment.Primary.def.IsRangedWeapon) return;

            Job attackJob = JobMaker.MakeJob(JobDefOf.AttackStatic, currentTarget);
            attackJob.maxNumStaticAttacks = 99;
            attackJob.expiryInterval = 240; // 4 seconds
            attackJob.checkOverrideOnExpire = false;
            pawn.jobs.StartJob(attackJob, JobCondition.InterruptForced, null, false, true);
        }

        /// <summary>
        /// Forces an immediate retarget on the next tick.
        /// </summary>
        public void ForceTargetRefresh()
        {
            targetRefreshTicks = 0;
        }

        public override void PostStart(string reason)
        {
            base.PostStart(reason);
            // Starts each episode with no target and both timers at zero, so the first tick picks
            // a target at once.
            currentTarget      = null;
            targetRefreshTicks = 0;
            attackCooldown     = 0;
        }

        public override void PostEnd()
        {
            base.PostEnd();
            currentTarget = null;
            // Cancels attack or goto jobs left over from the fight so the pawn does not keep
            // attacking after the state ends.
            if (pawn.jobs?.curJob?.def == JobDefOf.AttackMelee ||
                pawn.jobs?.curJob?.def == JobDefOf.AttackStatic ||
                pawn.jobs?.curJob?.def == JobDefOf.Goto)
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, true, true);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // The target is saved as a reference so it resolves to the same pawn after loading.
            Scribe_References.Look(ref currentTarget,      "currentTarget");
            Scribe_Values.Look(ref targetRefreshTicks,     "targetRefreshTicks", 0);
            Scribe_Values.Look(ref attackCooldown,         "attackCooldown", 0);
        }
    }
}
