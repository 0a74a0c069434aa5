/*
 * Sends a colonist to an arena seat, or to a plain cell when no seat was given or the seat could
 * not be reserved, then keeps it facing the fighters' centre until the arena returns to Idle or
 * reaches Resolution. Which branch is used is settled once, when the toils are built, by whether
 * targetB still holds a building after reservation. TriggerReaction lets other code make the
 * spectator throw a short text, gated by a random roll and a cooldown that the sit and watch toils
 * count down; both are saved with the job.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    public class JobDriver_Spectate : JobDriver
    {
        private LocalTargetInfo TargetCell => job.targetA;
        private Building        TargetSeat => job.targetB.Thing as Building;

        /// <summary>
        /// Ticks left before another reaction may fire; it is counted down in the sit and watch
        /// toils' ticks.
        /// </summary>
        private int  reactionCooldownTicks = 0;
        private bool isReacting            = false;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reservation never blocks this job: a missing seat or a failed seat reservation still
            // returns true.
            if (TargetSeat == null) return true;
            if (!pawn.Reserve(TargetSeat, job, 1, -1, null, false))
            {
                // Clearing the seat target makes the toil builder below take the cell branch
                // instead.
                job.targetB = LocalTargetInfo.Invalid;
                return true;
            }
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Fails the job in any toil once the arena manager is gone or the phase is Idle or
            // Resolution.
            this.FailOn(() =>
            {
                var m = ArenaManager.GetInstance(pawn.Map);
                return m == null ||
                       m.CurrentPhase == ArenaPhase.Idle ||
                       m.CurrentPhase == ArenaPhase.Resolution;
            });

            // Toil 1 — walk to seat (or cell if seat missing)
            if (TargetSeat != null)
            {
                var goToSeat = new Toil();
                goToSeat.initAction = delegate
                {
                    pawn.pather.StartPath(TargetSeat.Position, PathEndMode.OnCell);
                };
                goToSeat.tickAction = delegate
                {
                    // Pathing has stopped either on arrival or because the seat was unreachable;
                    // both cases move on to sitting.
                    if (!pawn.pather.Moving) ReadyForNextToil();
                };
                goToSeat.socialMode = RandomSocialMode.SuperActive;
                goToSeat.defaultCompleteMode = ToilCompleteMode.Never;
                yield return goToSeat;

                // Toil 2 — sit at seat, face center — exits naturally on phase change
                var sitToil = new Toil();
                sitToil.tickAction = delegate
                {
                    var m = ArenaManager.GetInstance(pawn.Map);
                    // A null manager makes the pawn face its own cell.
                    IntVec3 lookTarget = m?.ParticipantCenter ?? pawn.Position;
                    pawn.rotationTracker.FaceTarget(lookTarget);
                    if (reactionCooldownTicks > 0 && --reactionCooldownTicks == 0) isReacting = false;
                };
                sitToil.handlingFacing = true;
                sitToil.socialMode = RandomSocialMode.SuperActive;
                sitToil.defaultCompleteMode = ToilCompleteMode.Never;
                // Idle or Resolution ends the whole job as succeeded, which is how the spectator
                // leaves.
                sitToil.AddEndCondition(delegate
                {
                    var m = ArenaManager.GetInstance(pawn.Map);
                    if (m == null) return JobCondition.Incompletable;
                    if (m.CurrentPhase == ArenaPhase.Idle ||
                        m.CurrentPhase == ArenaPhase.Resolution) return JobCondition.Succeeded;
                    return JobCondition.Ongoing;
                });
                yield return sitToil;
            }
            else
            {
                var goToSeat = new Toil();
                goToSeat.initAction = delegate
                {
                    // Paths to targetA, the fallback cell given with the job.
                    pawn.pather.StartPath(job.targetA, PathEndMode.OnCell);
                };
                goToSeat.tickAction = delegate
                {
                    if (!pawn.pather.Moving) ReadyForNextToil();
                };
                goToSeat.socialMode = RandomSocialMode.SuperActive;
                goToSeat.defaultCompleteMode = ToilCompleteMode.Never;
                yield return goToSeat;

                var sitToil = new Toil();
                sitToil.tickAction = delegate
                {
                    var m = ArenaManager.GetInstance(pawn.Map);
                    IntVec3 lookTarget = m?.ParticipantCenter ?? pawn.Position;
                    pawn.rotationTracker.FaceTarget(lookTarget);
                    if (reactionCooldownTicks > 0 && --reactionCooldownTicks == 0) isReacting = false;
                };
                sitToil.handlingFacing = true;
                sitToil.socialMode = RandomSocialMode.SuperActive;
                sitToil.defaultCompleteMode = ToilCompleteMode.Never;
                sitToil.AddEndCondition(delegate
                {
                    var m = ArenaManager.GetInstance(pawn.Map);
                    if (m == null) return JobCondition.Incompletable;
                    if (m.CurrentPhase == ArenaPhase.Idle ||
                        m.CurrentPhase == ArenaPhase.Resolution) return JobCondition.Succeeded;
                    return JobCondition.Ongoing;
                });
                yield return sitToil;
            }

            // Toil 3 — watch forever with end condition baked in
            var watch = new Toil();
            watch.tickAction = delegate
            {
                var m = ArenaManager.GetInstance(pawn.Map);
                if (m != null)
                {
                    IntVec3 center = m.ParticipantCenter;
                    // An all-zero centre is treated as no centre and leaves the current facing
                    // unchanged.
                    if (center != IntVec3.Zero)
                        pawn.rotationTracker.FaceTarget(center);
                }
                if (reactionCooldownTicks > 0) reactionCooldownTicks--;
                // Clears the reacting flag once the cooldown has run out.
                if (isReacting && reactionCooldownTicks <= 0) isReacting = false;
            };
            watch.handlingFacing = true;
            watch.socialMode = RandomSocialMode.Off;
            watch.defaultCompleteMode = ToilCompleteMode.Never;
            // End condition on the watch toil itself so it exits on phase change
            watch.AddEndCondition(delegate
            {
                var m = ArenaManager.GetInstance(pawn.Map);
                if (m == null) return JobCondition.Incompletable;
                if (m.CurrentPhase == ArenaPhase.Idle ||
                    m.CurrentPhase == ArenaPhase.Resolution) return JobCondition.Succeeded;
                return JobCondition.Ongoing;
            });
            yield return watch;
        }

        /// <summary>
        /// Fires with probability equal to intensity, since Rand.Value lies between 0 and 1: an
        /// intensity of 0.25 passes about one roll in four and 1 always passes. A success blocks
        /// further reactions for 30 to 89 ticks, as the int form of Rand.Range excludes its upper
        /// bound.
        /// </summary>
        public void TriggerReaction(float intensity)
        {
            if (reactionCooldownTicks > 0) return;
            if (Rand.Value > intensity) return;
            isReacting = true;
            reactionCooldownTicks = Rand.Range(30, 90);
            MoteMaker.ThrowText(pawn.DrawPos, pawn.Map, ReactionText(), Color.white, -1f);
        }

        private string ReactionText()
        {
            string[] reactions = { "!", "!!", "!!!", "Ooh!", "Yeah!" };
            // Picks one of the five texts uniformly; the excluded upper bound keeps the index
            // inside the array.
            return reactions[Rand.Range(0, reactions.Length)];
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref reactionCooldownTicks, "reactionCooldownTicks", 0);
            Scribe_Values.Look(ref isReacting, "isReacting", false);
        }
    }
}
