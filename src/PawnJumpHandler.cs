/*
 * Keeps a hop animation for each pawn: callers start it, the game ticks it, and the renderer reads
 * it as a vertical offset. StartJump creates or strengthens an entry in one static dictionary
 * shared by all maps. Tick advances each entry's phase and countdown, and drops entries that have
 * expired or whose pawn is despawned or dead. GetDrawOffset turns the current phase into a
 * parabolic height. Nothing moves or expires unless Tick is called once per game tick.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    /// <summary>
    /// Manages excited bounce animations for pawns during arena crowd scenes.
    /// </summary>
    public static class PawnJumpHandler
    {
        /// <summary>
        /// Per-pawn animation state; phase counts ticks within one hop and wraps back to 0 at
        /// cycleLength.
        /// </summary>
        private class JumpState
        {
            public int ticksRemaining;
            public float intensity;
            public int phase;
            public int cycleLength;
            public float hopHeight;
        }

        private static readonly Dictionary<Pawn, JumpState> activeJumps
            = new Dictionary<Pawn, JumpState>();

        public static void StartJump(Pawn pawn, int durationTicks, float intensity)
        {
            // Pawns that are null, unspawned or dead never get an entry.
            if (pawn == null || !pawn.Spawned || pawn.Dead)
                return;

            if (activeJumps.TryGetValue(pawn, out var existing))
            {
                // A request that is neither stronger nor longer leaves the running jump alone.
                // Otherwise duration and intensity each keep the larger value, and cycle and
                // height are recalculated while phase carries over.
                if (intensity <= existing.intensity && durationTicks <= existing.ticksRemaining)
                    return;
                existing.ticksRemaining = Mathf.Max(existing.ticksRemaining, durationTicks);
                existing.intensity = Mathf.Max(existing.intensity, intensity);
                existing.cycleLength = Mathf.RoundToInt(Mathf.Lerp(30f, 15f, existing.intensity))
                                       + Rand.Range(-3, 4);
                existing.cycleLength = Mathf.Max(existing.cycleLength, 8);
                existing.hopHeight = Mathf.Lerp(0.35f, 0.65f, existing.intensity);
                return;
            }

            // Stronger excitement gives faster hops, since Mathf.Lerp clamps intensity to 0..1.
            // Intensity 0 gives 30 ticks plus a jitter of -3 to 3 (27 to 33), and intensity 1
            // gives 15 (12 to 18).
            int cycleLength = Mathf.RoundToInt(Mathf.Lerp(30f, 15f, intensity)) + Rand.Range(-3, 4);
            cycleLength = Mathf.Max(cycleLength, 8);
            float hopHeight = Mathf.Lerp(0.35f, 0.65f, intensity);

            // Starting each pawn at a random phase keeps a crowd started together from hopping in
            // step.
            activeJumps[pawn] = new JumpState
            {
                ticksRemaining = durationTicks,
                intensity = intensity,
                phase = Rand.Range(0, cycleLength),
                cycleLength = cycleLength,
                hopHeight = hopHeight
            };
        }

        public static void StopJump(Pawn pawn) => activeJumps.Remove(pawn);

        public static void StopAll() => activeJumps.Clear();

        public static void Tick()
        {
            if (activeJumps.Count == 0) return;

            var toRemove = new List<Pawn>();
            // Loops over a copy of the keys and removes afterwards, because changing the
            // dictionary inside its own foreach would throw.
            foreach (var pawn in new List<Pawn>(activeJumps.Keys))
            {
                if (pawn == null || !activeJumps.TryGetValue(pawn, out var current) || current == null)
                {
                    toRemove.Add(pawn);
                    continue;
                }

                if (!pawn.Spawned || pawn.Dead)
                {
                    toRemove.Add(pawn);
                    continue;
                }

                current.ticksRemaining--;
                current.phase = (current.phase + 1) % current.cycleLength;

                // An entry is removed in the same tick its countdown reaches zero.
                if (current.ticksRemaining <= 0)
                    toRemove.Add(pawn);
            }

            foreach (var pawn in toRemove)
                activeJumps.Remove(pawn);
        }

        /// <summary>
        /// Returns the vertical draw offset for a jumping pawn.
        /// Parabolic hop: 0 → peak → 0 over one cycle.
        /// </summary>
        public static float GetDrawOffset(Pawn pawn)
        {
            if (!activeJumps.TryGetValue(pawn, out var state)) return 0f;
            if (state.ticksRemaining <= 0) return 0f;

            // Example with hopHeight 0.5 and cycleLength 20: phase 0 gives 0, phase 5 gives
            // 4·0.5·0.25·0.75 = 0.375, and phase 10 gives the peak of 0.5.
            float t = (float)state.phase / state.cycleLength;
            return 4f * state.hopHeight * t * (1f - t);
        }
    }
}
