/*
 * Adds the jump handler's vertical offset to every pawn's drawn position, raising it on screen and
 * its draw depth by a tenth as much; a zero offset leaves the position unchanged.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.DrawPos), MethodType.Getter)]
    public static class Patch_PawnRender
    {
        [HarmonyPostfix]
        public static void Postfix(Pawn __instance, ref Vector3 __result)
        {
            float z = PawnJumpHandler.GetDrawOffset(__instance);
            if (z == 0f) return;
            __result.z += z;
            __result.y += z * 0.1f;
        }
    }
}
