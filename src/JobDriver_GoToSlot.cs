/*
 * Walks an arena participant onto their slot building and holds them there, facing the arena
 * center, until the arena manager reaches the fight phase. The job fails if the slot disappears,
 * the map has no manager, or the phase leaves assembly, delay, escort and fight. The waiting step
 * ends successfully once the phase is Fight.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Moves a participant to their blueprint slot, faces center, and waits until FIGHT begins.
    /// </summary>
    public class JobDriver_GoToSlot : JobDriver
    {
        private Building TargetSlot => (Building)job.targetA.Thing;

        /// <summary>
        /// Reserves nothing; it refuses the job only when the slot is missing or cannot be reached,
        /// even through deadly danger.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return TargetSlot != null && pawn.CanReach(TargetSlot, PathEndMode.OnCell, Danger.Deadly);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            this.FailOn(() =>
            {
                ArenaManager manager = ArenaManager.GetInstance(pawn.Map);
                return manager == null || (manager.CurrentPhase != ArenaPhase.Assemble && manager.CurrentPhase != ArenaPhase.Delay && manager.CurrentPhase != ArenaPhase.Escort
                    && manager.CurrentPhase != ArenaPhase.Fight);
            });

            Toil goToSlot = Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.OnCell);
            goToSlot.socialMode = RandomSocialMode.Off;
            yield return goToSlot;

            Toil waitAtSlot = new Toil();
            // Runs every tick so the pawn keeps facing the center even if that cell changes;
            // without a manager, the pawn faces its own cell.
            waitAtSlot.tickAction = delegate
            {
                IntVec3 centerCell = ArenaManager.GetInstance(pawn.Map)?.ParticipantCenter ?? pawn.Position;
                pawn.rotationTracker.FaceTarget(centerCell);
            };
            // Tells the game that this toil sets the pawn's facing itself.
            waitAtSlot.handlingFacing = true;
            waitAtSlot.socialMode = RandomSocialMode.Off;
            // The toil never completes on its own; only the end condition below or the job's fail
            // conditions end it.
            waitAtSlot.defaultCompleteMode = ToilCompleteMode.Never;
            waitAtSlot.AddEndCondition(() =>
            {
                ArenaManager manager = ArenaManager.GetInstance(pawn.Map);
                if (manager == null)
                    return JobCondition.Incompletable;

                return manager.CurrentPhase == ArenaPhase.Fight ? JobCondition.Succeeded : JobCondition.Ongoing;
            });
            yield return waitAtSlot;
        }
    }
}
