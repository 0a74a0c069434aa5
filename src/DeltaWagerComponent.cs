/*
 * A per-pawn spectator comp that may bet on a team when a fight begins and later turns the outcome
 * into a mood memory. RollWager decides whether to bet and how much, then ResolveWager or
 * ResolveRitual applies exactly one thought. A saved resolved flag makes any later resolve or roll
 * call in the same match do nothing; ResetWager starts each match afresh. Whether a bet was placed,
 * its team and its size are saved with the pawn.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimColosseum
{
    public class DeltaWagerComponent : ThingComp
    {
        private bool hasWagered = false;
        private ArenaTeam wageredTeam = ArenaTeam.Red;
        private int wagerTier = 0;
        private bool resolved = false;

        public bool HasWagered => hasWagered;
        public bool IsResolved => resolved;
        public ArenaTeam WageredTeam => wageredTeam;

        /// <summary>
        /// Casts the parent, so the comp must sit on a Pawn.
        /// </summary>
        private Pawn Pawn => (Pawn)parent;

        // Called when a match assembles its spectators: no bet, not resolved
        public void ResetWager()
        {
            hasWagered = false;
            wagerTier = 0;
            resolved = false;
        }

        // Called when arena fight begins
        // Spectator decides whether to wager
        public void RollWager(List<ArenaTeam> availableTeams)
        {
            if (resolved) return;

            // Example: a base chance of 0.5 becomes 0.75 for a Greedy pawn, 0.15 for an Ascetic
            // one and 0.4 for a pawn with both. A Rand.Value above the chance means no bet, so a
            // chance of 1 or more always bets and a negative chance never does.
            float chance = RimColosseumSettings.SpectatorGambleChance;

            // Trait modifiers on spectator gambling
            chance += GetTraitGambleModifier();

            if (Rand.Value > chance)
            {
                hasWagered = false;
                wagerTier = 0;
                return;
            }

            // Pick a random team to wager on from available teams
            wageredTeam = availableTeams.RandomElement();
            hasWagered = true;

            // Determine wager size
            float bigWagerChance = 0.3f + GetTraitLargeWagerModifier();
            // Tier 2 marks a big bet, chosen 30% of the time or 50% for Greedy pawns; otherwise
            // the tier is 1.
            wagerTier = Rand.Value < bigWagerChance ? 2 : 1;
        }

        // Called when fight resolves with a winner
        public void ResolveWager(ArenaTeam? winner)
        {
            if (resolved) return;
            resolved = true;

            if (!hasWagered)
            {
                // Spectator watched but didn't wager
                ApplyThought(ThoughtDefOf_RC.RC_WatchedArenaFight);
                return;
            }

            // A null winner counts as a loss for a pawn who bet.
            bool won = winner.HasValue && winner.Value == wageredTeam;

            if (won)
            {
                ThoughtDef thought = wagerTier >= 2
                    ? ThoughtDefOf_RC.RC_WonArenaWagerBig
                    : ThoughtDefOf_RC.RC_WonArenaWager;
                ApplyThought(thought);
            }
            else
            {
                ThoughtDef thought = wagerTier >= 2
                    ? ThoughtDefOf_RC.RC_LostArenaWagerBig
                    : ThoughtDefOf_RC.RC_LostArenaWager;
                ApplyThought(thought);
            }
        }

        // Called for ritual events - spectator watched event without wager
        public void ResolveRitual()
        {
            if (resolved) return;
            resolved = true;
            ApplyThought(ThoughtDefOf_RC.RC_WatchedRitualEvent);
        }

        /// <summary>
        /// Pawns without a mood need get no thought, and a missing def is ignored.
        /// </summary>
        private void ApplyThought(ThoughtDef def)
        {
            if (def == null) return;
            if (Pawn?.needs?.mood == null) return;
            Pawn.needs.mood.thoughts.memories.TryGainMemory(def);
        }

        // Trait modifies gambling chance
        // Greedy → more likely to wager
        // Ascetic → less likely to wager
        private float GetTraitGambleModifier()
        {
            if (Pawn?.story?.traits == null) return 0f;

            float modifier = 0f;

            if (Pawn.story.traits.HasTrait(TraitDefOf.Greedy))
                modifier += 0.25f;

            if (Pawn.story.traits.HasTrait(TraitDefOf.Ascetic))
                modifier -= 0.35f;

            return modifier;
        }

        // Greedy also more likely to wager big
        private float GetTraitLargeWagerModifier()
        {
            if (Pawn?.story?.traits == null) return 0f;

            float modifier = 0f;

            if (Pawn.story.traits.HasTrait(TraitDefOf.Greedy))
                modifier += 0.20f;

            return modifier;
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref hasWagered, "hasWagered", false);
            Scribe_Values.Look(ref wageredTeam, "wageredTeam", ArenaTeam.Red);
            Scribe_Values.Look(ref wagerTier, "wagerTier", 0);
            Scribe_Values.Look(ref resolved, "resolved", false);
        }
    }

    public class CompProperties_DeltaWager : CompProperties
    {
        public CompProperties_DeltaWager()
        {
            compClass = typeof(DeltaWagerComponent);
        }
    }
}
