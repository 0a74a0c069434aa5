/*
 * Moves a prisoner onto an arena slot in three toils run by the jailer. The jailer walks to the
 * prisoner, then paths to the slot while each tick the prisoner's cell is set directly to a point
 * that trails the jailer, and once the jailer's path ends, on the slot or wherever it stopped, the
 * prisoner is placed on it. A final toil holds the prisoner there and keeps the jailer facing it
 * until the arena reaches the Fight phase. FreezePrisoner runs throughout so the prisoner's own
 * pathing and jobs do not move it, and the trailing state is saved with the job.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// JobDriver — jailer walks to prisoner, then walks to the slot while the prisoner
    /// smoothly follows the jailer, then locks the prisoner onto the slot.
    /// </summary>
    public class JobDriver_HaulToSlot : JobDriver
    {
        /// <summary>
        /// Fraction of the remaining gap the trailing point closes each tick: with the point at x
        /// 10.5 and the jailer at x 14.5, one tick moves it to 10.5 + 0.18 × 4 = 11.22, which still
        /// lies in cell 11.
        /// </summary>
        private const float FollowSpeed = 0.18f;
        /// <summary>
        /// Sub-cell trailing position of the prisoner; only the cell it falls in is applied to the
        /// pawn.
        /// </summary>
        private Vector3 smoothPos;
        private bool smoothPosInitialised = false;
        /// <summary>
        /// Last cell written to the prisoner, used to skip repeated moves and to work out its
        /// facing from the step taken.
        /// </summary>
        private IntVec3 lastAssignedCell = IntVec3.Invalid;

        private Building TargetSlot => job.targetA.Thing as Building;
        private Pawn   TargetPawn => job.targetB.Thing as Pawn;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            if (TargetSlot == null || TargetPawn == null) return false;
            // Only the prisoner is reserved, with a single claimant; the slot itself is not
            // reserved here.
            return pawn.Reserve(TargetPawn, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            this.FailOnDestroyedOrNull(TargetIndex.B);
            // The whole job fails once the arena manager is gone or its phase is anything other
            // than Assemble, Escort or Delay.
            this.FailOn(() =>
            {
                var m = ArenaManager.GetInstance(pawn.Map);
                return m == null ||
                       (m.CurrentPhase != ArenaPhase.Assemble &&
                        m.CurrentPhase != ArenaPhase.Escort &&
                        m.CurrentPhase != ArenaPhase.Delay);
            });

            // ── Toil 1: jailer walks to prisoner ───────────
            var goToPrisoner = Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.Touch);
            goToPrisoner.socialMode = RandomSocialMode.Off;
            // Freezing before the walk starts keeps the prisoner from wandering off while the
            // jailer approaches.
            goToPrisoner.AddPreInitAction(() => FreezePrisoner());
            yield return goToPrisoner;

            // ── Toil 2: walk toward slot, prisoner smoothly follows ──────────
            var escort = new Toil();
            escort.initAction = delegate
            {
                // Seed smoothed position from prisoner's actual spot
                smoothPos = TargetPawn.Position.ToVector3Shifted();
                smoothPosInitialised = true;
                lastAssignedCell = TargetPawn.Position;
                FreezePrisoner();
                // Start own path to slot
                pawn.pather.StartPath(TargetSlot.Position, PathEndMode.OnCell);
            };
            escort.tickAction = delegate
            {
                if (TargetPawn == null || TargetPawn.Dead) { ReadyForNextToil(); return; }
                FreezePrisoner();

                // Seed smooth position once from prisoner's current spot
                if (!smoothPosInitialised)
                {
                    smoothPos = TargetPawn.Position.ToVector3Shifted();
                    smoothPosInitialised = true;
                }

                // Smoothed lead — move toward jailer's current position
                Vector3 leadPos = pawn.Position.ToVector3Shifted();
                smoothPos = Vector3.Lerp(smoothPos, leadPos, FollowSpeed);

                IntVec3 snappedCell = smoothPos.ToIntVec3();
                // The prisoner moves only when the trailing point enters a new cell that is on the
                // map and standable; otherwise it stays in its last cell, so it is never put on a
                // wall or off the map.
                if (snappedCell != lastAssignedCell &&
                    snappedCell.InBounds(pawn.Map) &&
                    snappedCell.Standable(pawn.Map))
                {
                    // Set rotation before position for consistent orientation
                    IntVec3 delta = snappedCell - lastAssignedCell;
                    // Facing follows the larger axis of the step; see RotFromDelta.
                    if (delta != IntVec3.Zero)
                        TargetPawn.Rotation = RotFromDelta(delta);
                    TargetPawn.Position = snappedCell;
                    lastAssignedCell = snappedCell;
                }

                // Lock as soon as jailer has arrived — pather.Moving=false means path
                // complete OR destination unreachable, either way we snap.
                bool jailerArrived = !pawn.pather.Moving;
                if (jailerArrived)
                {
                    SnapPrisonerToSlot();
                    ReadyForNextToil();
                }
            };
            // The toil ends only through ReadyForNextToil, either on arrival or when the prisoner
            // is gone or dead.
            escort.defaultCompleteMode = ToilCompleteMode.Never;
            escort.socialMode = RandomSocialMode.Off;
            yield return escort;

            // ── Toil 3: hold — jailer faces the prisoner ────
            var holdAtSlot = new Toil();
            holdAtSlot.initAction = delegate
            {
                SnapPrisonerToSlot();
                FreezePrisoner();
                pawn.rotationTracker.FaceTarget(TargetPawn.Position);
            };
            holdAtSlot.tickAction = delegate
            {
                if (TargetPawn == null || TargetPawn.Dead) return;
                FreezePrisoner();
                // Puts the prisoner back on the slot on any tick it has been moved off it.
                if (TargetPawn.Position != TargetSlot.Position)
                {
                    TargetPawn.Position = TargetSlot.Position;
                    TargetPawn.Notify_Teleported(false, true);
                }
                // Jailer keeps facing the prisoner
                pawn.rotationTracker.FaceTarget(TargetPawn.Position);
            };
            holdAtSlot.handlingFacing = true;
            holdAtSlot.socialMode = RandomSocialMode.Off;
            holdAtSlot.defaultCompleteMode = ToilCompleteMode.Never;
            // Success at Fight is the only way this job completes normally; until then the hold
            // lasts indefinitely.
            holdAtSlot.AddEndCondition(delegate
            {
                var m = ArenaManager.GetInstance(pawn.Map);
                if (m == null) return JobCondition.Incompletable;
                if (m.CurrentPhase == ArenaPhase.Fight) return JobCondition.Succeeded;
                return JobCondition.Ongoing;
            });
            yield return holdAtSlot;
        }

        /// <summary>
        /// Also resets the trailing state to the slot, so any later movement logic starts from the
        /// slot rather than the old point.
        /// </summary>
        private void SnapPrisonerToSlot()
        {
            if (TargetPawn == null || !TargetPawn.Spawned) return;
            TargetPawn.Position = TargetSlot.Position;
            TargetPawn.Notify_Teleported(false, true);
            smoothPos           = TargetSlot.Position.ToVector3Shifted();
            lastAssignedCell    = TargetSlot.Position;
        }

        /// <summary>
        /// Stops the prisoner's path and ends whatever job it has unless that job is
        /// Wait_MaintainPosture, so positions set directly are not undone by its own movement; it
        /// runs on every tick of both later toils.
        /// </summary>
        private void FreezePrisoner()
        {
            if (TargetPawn == null || TargetPawn.Dead) return;
            TargetPawn.pather?.StopDead();
            if (TargetPawn.jobs?.curJob != null &&
                TargetPawn.jobs.curJob.def != JobDefOf.Wait_MaintainPosture)
                TargetPawn.jobs.EndCurrentJob(JobCondition.InterruptForced, false, true);
        }

        private static Rot4 RotFromDelta(IntVec3 delta)
        {
            // Ties go to the z axis: a diagonal step of (1, 0, 1) gives North, and (-2, 0, 1)
            // gives West.
            if (Mathf.Abs(delta.x) > Mathf.Abs(delta.z))
                return delta.x > 0 ? Rot4.East : Rot4.West;
            return delta.z > 0 ? Rot4.North : Rot4.South;
        }

        /// <summary>
        /// Saves the trailing state so an escort in progress resumes from the same point after
        /// loading.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref smoothPos,            "smoothPos",            Vector3.zero);
            Scribe_Values.Look(ref smoothPosInitialised, "smoothPosInitialised", false);
            Scribe_Values.Look(ref lastAssignedCell,     "lastAssignedCell",     IntVec3.Invalid);
        }
    }
}
