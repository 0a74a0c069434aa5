/*
 * Decides which arena fighters may attack which, either by checking one attacker and candidate
 * pair or by picking a target for an attacker. Both paths read participation, team and the active
 * rule from the passed ArenaManager and share AreHostile for the team test. A downed candidate
 * counts only under the Fatal rule.
 */
using System.Collections.Generic;
using Verse;

namespace RimColosseum
{
    public static class ArenaTargetValidator
    {
        // Checks whether attacker may target candidate in the current fight.
        public static bool IsValidTarget(Pawn attacker, Pawn candidate, ArenaManager manager)
        {
            // Returns false at the first failing check, in this order: nulls, participation of
            // both pawns, self, death, team lookup, hostility, then downed outside Fatal. A downed
            // enemy is rejected under Civilized, while the same enemy passes under Fatal.
            if (attacker == null || candidate == null || manager == null) return false;

            // BOTH must be active arena participants
            if (!manager.IsActiveParticipant(attacker)) return false;
            if (!manager.IsActiveParticipant(candidate)) return false;

            // Never target self
            if (attacker == candidate) return false;

            // Never target the dead
            if (candidate.Dead) return false;

            // Check hostility
            ArenaTeam? attackerTeam = manager.GetParticipantTeam(attacker);
            ArenaTeam? candidateTeam = manager.GetParticipantTeam(candidate);
            if (!attackerTeam.HasValue || !candidateTeam.HasValue) return false;
            if (!AreHostile(attackerTeam.Value, candidateTeam.Value)) return false;

            // Downed participants — only in Fatal rule
            if (candidate.Downed && manager.ActiveRule != ArenaRule.Fatal) return false;

            return true;
        }

        // Picks the target for an attacker, used by the combat state and the deadlock check.
        public static Pawn FindBestTarget(Pawn attacker, ArenaManager manager)
        {
            if (manager == null) return null;

            // Sorts hostile living candidates into standing and downed lists. It returns the
            // nearest standing one and falls back to the nearest downed one only under Fatal, or
            // null when neither list has anyone. The attacker's own team is looked up for each
            // candidate, so an attacker with no team finds nothing.
            var participants = manager.GetAllActiveParticipants();
            var validMobile = new List<Pawn>();
            var validDowned = new List<Pawn>();

            foreach (var candidate in participants)
            {
                if (candidate == attacker) continue;
                if (candidate.Dead) continue;

                var attackerTeam = manager.GetParticipantTeam(attacker);
                var candidateTeam = manager.GetParticipantTeam(candidate);
                if (!attackerTeam.HasValue || !candidateTeam.HasValue) continue;
                if (!AreHostile(attackerTeam.Value, candidateTeam.Value)) continue;

                if (candidate.Downed)
                {
                    // Only valid in Fatal rule
                    if (manager.ActiveRule == ArenaRule.Fatal)
                        validDowned.Add(candidate);
                }
                else
                {
                    validMobile.Add(candidate);
                }
            }

            // Prefer non-downed targets
            if (validMobile.Count > 0)
                return NearestPawn(attacker, validMobile);

            // Only fall back to downed in Fatal rule
            if (manager.ActiveRule == ArenaRule.Fatal && validDowned.Count > 0)
                return NearestPawn(attacker, validDowned);

            return null;
        }

        /// <summary>
        /// Example: Red against White is hostile, and Red against Red is not, but White against
        /// White is, so White fighters also attack each other.
        /// </summary>
        public static bool AreHostile(ArenaTeam a, ArenaTeam b)
        {
            // Same team is never hostile, except White
            if (a == b && a != ArenaTeam.White) return false;
            // Everyone else is hostile
            return true;
        }

        /// <summary>
        /// Compares squared cell distances, which keep the same order as real distances without a
        /// square root. With equal distances the earlier candidate wins because the test is
        /// strictly less-than, and an empty list gives null.
        /// </summary>
        private static Pawn NearestPawn(Pawn from, List<Pawn> candidates)
        {
            Pawn nearest = null;
            float nearestDist = float.MaxValue;
            foreach (var p in candidates)
            {
                float dist = from.Position.DistanceToSquared(p.Position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = p;
                }
            }
            return nearest;
        }
    }
}
