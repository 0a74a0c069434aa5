/*
 * Three Harmony prefixes stop arena participants from being given work while the arena is in Fight
 * or Excitement. Each checks the pawn's map, its arena manager, the phase and active
 * participation; when all match, it sets the result to false and returns false, which skips the
 * patched method so no job is found. Any other pawn or phase returns true and lets the original
 * check run. One patch targets WorkGiver_CleanFilth directly, and the other two cover
 * HasJobOnThing and HasJobOnCell on WorkGiver_Scanner.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Suppresses WorkGiver_CleanFilth for arena participants.
    /// </summary>
    [HarmonyPatch(typeof(WorkGiver_CleanFilth), "HasJobOnThing")]
    public static class Patch_SuppressCleanup
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn pawn, ref bool __result)
        {
            // A pawn with no map passes through to the original method.
            if (pawn?.Map == null) return true;
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null) return true;
            if (manager.CurrentPhase != ArenaPhase.Fight &&
                manager.CurrentPhase != ArenaPhase.Excitement) return true;
            if (!manager.IsActiveParticipant(pawn)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Safety net — suppress any WorkGiver_Scanner job generation
    /// for active participants during Fight and Excitement phases.
    /// </summary>
    [HarmonyPatch(typeof(WorkGiver_Scanner), "HasJobOnThing")]
    public static class Patch_SuppressWork_Thing
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn pawn, ref bool __result)
        {
            if (pawn?.Map == null) return true;
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null) return true;
            if (manager.CurrentPhase != ArenaPhase.Fight &&
                manager.CurrentPhase != ArenaPhase.Excitement) return true;
            if (!manager.IsActiveParticipant(pawn)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Same safety net for WorkGiver_Scanner.HasJobOnCell overload.
    /// </summary>
    [HarmonyPatch(typeof(WorkGiver_Scanner), "HasJobOnCell")]
    public static class Patch_SuppressWork_Cell
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn pawn, ref bool __result)
        {
            if (pawn?.Map == null) return true;
            var manager = ArenaManager.GetInstance(pawn.Map);
            if (manager == null) return true;
            if (manager.CurrentPhase != ArenaPhase.Fight &&
                manager.CurrentPhase != ArenaPhase.Excitement) return true;
            if (!manager.IsActiveParticipant(pawn)) return true;
            __result = false;
            return false;
        }
    }
}
