/*
 * Allows the arena combat mental state for an animal only when its map has an arena manager, that
 * arena is in the Fight phase and the animal is an active participant; in every other case the
 * state cannot occur.
 */
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Worker gate for animals — allows combat state to occur during Fight phase
    /// for animals who are active participants.
    /// </summary>
    public class MentalStateWorker_ArenaAnimalCombat : MentalStateWorker
    {
        public override bool StateCanOccur(Pawn pawn)
        {
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null)                               return false;
            if (manager.CurrentPhase != ArenaPhase.Fight)     return false;
            if (!manager.IsActiveParticipant(pawn))           return false;
            return true;
        }
    }
}
