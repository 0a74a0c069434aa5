/*
 * Postfix on Thing.TakeDamage that, when an active participant is hit during Fight, records the
 * attacker if the damage came from a pawn and tells spectators the damage as a fraction of maximum
 * hit points, from 0 to 1.
 */
using HarmonyLib;
using UnityEngine;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    [HarmonyPatch(typeof(Thing), "TakeDamage")]
    public static class Patch_DamageApplied
    {
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, DamageInfo dinfo)
        {
            if (!(__instance is Pawn victim)) return;
            if (victim.Map == null) return;

            var manager = ArenaManager.GetInstance(victim.Map);
            if (manager == null) return;
            if (manager.CurrentPhase != ArenaPhase.Fight) return;
            if (!manager.IsActiveParticipant(victim)) return;

            var attacker = dinfo.Instigator as Pawn;
            if (attacker != null)
                manager.RecordAttack(attacker, victim);

            // Falls back to 100 when the def reports no positive maximum; 25 damage against 100
            // gives 0.25, and 150 is clamped to 1.
            float maxHp = victim.def.BaseMaxHitPoints > 0 ? victim.def.BaseMaxHitPoints : 100f;
            float damageFraction = Mathf.Clamp01(dinfo.Amount / maxHp);

            manager.NotifySpectators(damageFraction);
        }
    }
}
