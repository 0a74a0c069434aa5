/*
 * Permits the arena berserk mental state only while the pawn's map arena is in the Fight phase and
 * only for active participants; a map without an arena manager refuses it. What the pawn does in
 * the state is decided elsewhere.
 */
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Worker gate — controls when the mental state is allowed to occur.
    /// Does NOT control AI behavior — that is MentalStateHandler_ArenaCombat.
    /// </summary>
    public class MentalStateWorker_ArenaBerserk : MentalStateWorker
    {
        public override bool StateCanOccur(Pawn pawn)
        {
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null)                              return false;
            if (manager.CurrentPhase != ArenaPhase.Fight)    return false;
            if (!manager.IsActiveParticipant(pawn))          return false;
            return true;
        }
    }
}
