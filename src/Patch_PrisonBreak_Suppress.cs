/*
 * Two Harmony prefixes keep arena participants from escaping whenever the arena is in any phase
 * except Idle. They cover both pawns still taking part and pawns registered earlier, so prisoners
 * keep this cover after leaving the active roster until the arena is Idle again. One forces the
 * prison-break check to report false and the other makes the escape job giver return no job, each
 * by returning false so the original method is skipped.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Suppresses PrisonBreakUtility.IsPrisonBreaking for arena participants
    /// while an arena event is running.
    /// </summary>
    [HarmonyPatch(typeof(PrisonBreakUtility), "IsPrisonBreaking")]
    public static class Patch_PrisonBreak
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn pawn, ref bool __result)
        {
            if (pawn?.Map == null) return true;
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null) return true;
            // Idle means no event is running, so normal prison-break rules apply.
            if (manager.CurrentPhase == ArenaPhase.Idle) return true;

            // Suppress for both current and previously registered participants.
            if (manager.IsActiveParticipant(pawn) || manager.WasRegisteredParticipant(pawn))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Belt and suspenders — also suppress the escape job itself for arena participants.
    /// </summary>
    [HarmonyPatch(typeof(JobGiver_PrisonerEscape), "TryGiveJob")]
    public static class Patch_PrisonerEscape
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn pawn, ref Job __result)
        {
            if (pawn?.Map == null) return true;
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null) return true;
            if (manager.CurrentPhase == ArenaPhase.Idle) return true;
            if (manager.IsActiveParticipant(pawn) || manager.WasRegisteredParticipant(pawn))
            {
                __result = null;
                return false;
            }
            return true;
        }
    }
}
