/*
 * Keeps a fighter's arena record on the pawn and turns it into a combat buff. RecordFightResult is
 * the entry point for a resolved fight: it bumps the counters for the outcome and rule and notes
 * animals and notable foes among those beaten. It then calls UpdateVeteranTier, which derives the
 * tier from total wins and adds, updates or removes the buff hediff to match. The record is saved
 * and loaded with the pawn through PostExposeData, and the inspect pane and character tab read it
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace RimColosseum
{
    /// <summary>
    /// Def-side properties that tie the component class to a thing def, so the comp exists on a
    /// pawn only when its def lists these properties.
    /// </summary>
    public class CompProperties_Gladiator : CompProperties
    {
        public CompProperties_Gladiator()
        {
            compClass = typeof(GladiatorComponent);
        }
    }

    public class GladiatorComponent : ThingComp
    {
        /// <summary>
        /// Starts empty, so a pawn that has never fought still carries a zeroed record.
        /// </summary>
        private GladiatorRecord record = new GladiatorRecord();

        public GladiatorRecord Record => record;
        private Pawn Pawn => (Pawn)parent;

        /// <summary>Records the result of a resolved fight (win or loss) for this pawn.</summary>
        public void RecordFightResult(
            bool won,
            ArenaRule rule,
            bool outnumbered,
            List<Pawn> defeated,
            ArenaManager manager)
        {
            // With progression switched off, the fight is not counted at all: no counters, feats
            // or tier change.
            if (!RimColosseumSettings.VeteranProgressionEnabled)
                return;

            record.matchesTotal++;
            if (outnumbered) record.matchesOutnumbered++;

            // The per-rule switches have no default case, so a rule outside these three would
            // raise only the totals.
            if (won)
            {
                record.winsTotal++;
                switch (rule)
                {
                    case ArenaRule.Civilized: record.winsCivilized++; break;
                    case ArenaRule.Downed:   record.winsDowned++;   break;
                    case ArenaRule.Fatal:    record.winsFatal++;    break;
                }
            }
            else
            {
                record.lossesTotal++;
                switch (rule)
                {
                    case ArenaRule.Civilized: record.lossesCivilized++; break;
                    case ArenaRule.Downed:    record.lossesDowned++;    break;
                    case ArenaRule.Fatal:     record.lossesFatal++;     break;
                }
            }

            // Track notable opponents and the largest animal defeated.
            if (won && defeated != null)
            {
                foreach (Pawn opponent in defeated)
                {
                    if (opponent.RaceProps.Animal)
                    {
                        float size = opponent.RaceProps.baseBodySize;
                        // The comparison is strictly greater, so on a tie the first animal to
                        // reach that size keeps the label.
                        if (size > record.largestAnimalDefeatedSize)
                        {
                            record.largestAnimalDefeatedSize = size;
                            record.largestAnimalDefeatedLabel = opponent.LabelShort;
                        }
                    }

                    // Names are appended with no duplicate check, so a foe beaten in several
                    // fights appears once per fight.
                    if (IsNotableOpponent(opponent))
                        record.notableOpponentsDefeated.Add(opponent.LabelShort);
                }
            }

            UpdateVeteranTier();
        }

        // ── Veteran progression ────────────────────────────────────────────

        private static readonly int[] TierThresholds = { 0, 1, 3, 6, 10, 15 };

        private void UpdateVeteranTier()
        {
            if (!RimColosseumSettings.VeteranProgressionEnabled)
            {
                RemoveVeteranHediff();
                return;
            }

            int newTier = 0;
            // Scans from the top tier down and stops at the first threshold the win count meets.
            // For example, 7 wins fails 15 and 10 but meets 6, giving tier 3, which selects stage
            // 2. Threshold 0 always matches, so the tier is at least 0.
            for (int i = TierThresholds.Length - 1; i >= 0; i--)
            {
                if (record.winsTotal >= TierThresholds[i])
                {
                    newTier = i;
                    break;
                }
            }

            record.veteranTier = newTier;

            // Tier 0 (no wins) carries no buff.
            if (newTier == 0)
            {
                RemoveVeteranHediff();
            }
            else
            {
                // Severity ramps with tier: tier 1 = 0.1, each tier +0.2, cap at 0.9
                ApplyVeteranHediff(newTier - 1); // stage index = tier - 1 (stages are 0-indexed)
            }
        }

        private void ApplyVeteranHediff(int stage)
        {
            // Uses a silent lookup: a missing def logs a warning and leaves the pawn unchanged
            // rather than throwing.
            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("RC_VeteranCombatBuff");
            if (def == null)
            {
                Log.Warning("[RimColosseum] RC_VeteranCombatBuff HediffDef not found.");
                return;
            }

            // Reusing the existing hediff keeps a single buff per pawn; adding a new one after
            // each fight would stack them.
            Hediff existing = Pawn.health.hediffSet.GetFirstHediffOfDef(def);
            float targetSeverity = GetSeverityForStage(stage, def);

            if (existing != null)
            {
                // The stage severity is multiplied by the settings factor; for example, stage 2
                // gives 0.5 and a scale of 1.5 gives 0.75. The stage the game shows therefore
                // follows the scaled value, not the tier directly.
                existing.Severity = targetSeverity * RimColosseumSettings.VeteranBonusScale;
            }
            else
            {
                Hediff h = HediffMaker.MakeHediff(def, Pawn);
                h.Severity = targetSeverity * RimColosseumSettings.VeteranBonusScale;
                Pawn.health.AddHediff(h);
            }
        }

        private void RemoveVeteranHediff()
        {
            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("RC_VeteranCombatBuff");
            if (def == null) return;

            Hediff existing = Pawn.health.hediffSet.GetFirstHediffOfDef(def);
            if (existing != null)
                Pawn.health.RemoveHediff(existing);
        }

        /// <summary>
        /// A negative stage gives 0, and stages past the table clamp to 0.9; the def parameter is
        /// not read.
        /// </summary>
        private float GetSeverityForStage(int stage, HediffDef def)
        {
            // Severity values that map to the defined stage minOffsets
            float[] stageSeverities = { 0.1f, 0.3f, 0.5f, 0.7f, 0.9f };
            if (stage < 0) return 0f;
            if (stage >= stageSeverities.Length) return stageSeverities[stageSeverities.Length - 1];
            return stageSeverities[stage];
        }

        /// <summary>
        /// A foe counts as notable if it has any royal title, any hediff whose class is exactly
        /// Hediff_AddedPart or Hediff_Implant (subclasses do not match), or any skill at level 10
        /// or above. The null-conditional checks let pawns without royalty or skills fall through
        /// to false.
        /// </summary>
        private bool IsNotableOpponent(Pawn pawn)
        {
            if (pawn == null) return false;
            // Royalty: non-empty title list
            if (pawn.royalty?.AllTitlesForReading?.Count > 0) return true;
            // Bionics: bodyPart-added or implant hediffs
            if (pawn.health.hediffSet.hediffs.Any(h =>
                h.def.hediffClass == typeof(Hediff_AddedPart) || h.def.hediffClass == typeof(Hediff_Implant)))
                return true;
            // High skill: any skill level >= 10
            if (pawn.skills?.skills?.Any(s => s.levelInt >= 10) == true) return true;
            return false;
        }

        public override string CompInspectStringExtra()
        {
            // Returning null adds nothing to the inspect pane for pawns that have not fought.
            if (record.matchesTotal == 0) return null;
            return "RC_GladiatorInspect".Translate(record.VeteranTierLabel(), record.WinLossString);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Deep.Look(ref record, "gladiatorRecord");
            // After loading a save with no stored record, a fresh empty record replaces the null,
            // so later reads need no null checks.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && record == null)
                record = new GladiatorRecord();
        }
    }
}
