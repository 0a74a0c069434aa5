/*
 * Tests the arena's assemble phase on a fresh test map. Each test builds a rule flag and colour
 * slots, spawns and assigns pawns, then calls BeginAssemble. It then advances the shared game
 * clock tick by tick and checks the phase sequence, the jobs the pawns were given, where the
 * fighters end up and the log lines written since assembling began. The first test covers a normal
 * assemble; the second covers a fighter that is still away when the timeout tick comes.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimColosseum.Tests
{
    public class AssembleTests
    {
        /// <summary>
        /// Gives null unless the pawn's current job driver is of type T, so asserting not-null
        /// checks both that a job started and what kind it is.
        /// </summary>
        private static T Driver<T>(Pawn pawn) where T : class => pawn.jobs.curDriver as T;

        [Fact]
        public void Assemble_WalksColonists_CarriesPrisonersAndAnimals_SeatsSpectators_ThenDelays()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(2, 0, 2));
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Pinned", new IntVec3(14, 0, 10));
            var white = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_White_Mobile", new IntVec3(12, 0, 14));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(2, 0, 10));
            Pawn pip = TestHost.Prisoner(map, "Pip", new IntVec3(25, 0, 5));
            Pawn wolf = TestHost.Spawn(map, "Wolf", Faction.OfPlayer, "Wolf", new IntVec3(5, 0, 20));
            Pawn cy = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy", new IntVec3(24, 0, 6));
            Pawn di = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Di", new IntVec3(6, 0, 20));
            Pawn ed = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ed", new IntVec3(20, 0, 20));
            Thing chair = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Chair")), new IntVec3(3, 0, 26), map);
            TestHost.DrawSpectatorZone(2, 25, 6, 27);
            red.TryAssign(ana);
            blue.TryAssign(pip);
            white.TryAssign(wolf);

            // Only log lines written after this count are searched, so warnings left by earlier
            // setup or other tests cannot affect the result.
            int logged = Log.Lines.Count;
            manager.BeginAssemble();
            Assert.NotNull(Driver<JobDriver_GoToSlot>(ana));
            Assert.NotNull(Driver<JobDriver_HaulToSlot>(cy));
            Assert.NotNull(Driver<JobDriver_HaulToSlot>(di));
            var phases = new List<ArenaPhase>();
            // Stops as soon as Delay is reached, or after at most 1500 ticks. A phase is recorded
            // only when it differs from the last one recorded, so the list holds the distinct
            // phases in order.
            for (int i = 0; i < 1500 && manager.CurrentPhase != ArenaPhase.Delay; i++)
            {
                Current.Game.Tick();
                if (phases.LastOrDefault() != manager.CurrentPhase) phases.Add(manager.CurrentPhase);
            }

            Assert.Equal(new[] { ArenaPhase.Assemble, ArenaPhase.Escort, ArenaPhase.Delay }, phases);
            Assert.DoesNotContain("Warning: [RimColosseum] Assemble timeout.", Log.Lines.Skip(logged));
            Assert.Equal(red.parent.Position, ana.Position);
            Assert.Equal(blue.parent.Position, pip.Position);
            Assert.Equal(white.parent.Position, wolf.Position);
            // All three non-fighters must be spectating. Exactly one of them has the single chair
            // as its second target, and each one's first target cell lies inside the only
            // spectator area on the map.
            var spectating = new[] { cy, di, ed }.Select(Driver<JobDriver_Spectate>).ToList();
            Assert.All(spectating, Assert.NotNull);
            Assert.Single(spectating, d => d.job.targetB.Thing == chair);
            Assert.All(spectating, d => Assert.True(map.areaManager.AllAreas.OfType<Area_Spectator>().Single()[d.job.targetA.Cell]));
        }

        [Fact]
        public void Assemble_PutsAFighterThatHasNotArrived_OnItsSlotAtTheTimeout()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(2, 0, 2));
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(14, 0, 10));
            // Ana starts on the red slot's own cell. The wolf starts far away at (25, 0, 25), so
            // it is the only fighter that can still be missing at the timeout.
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(10, 0, 10));
            Pawn wolf = TestHost.Spawn(map, "Wolf", Faction.OfPlayer, "Wolf", new IntVec3(25, 0, 25));
            red.TryAssign(ana);
            blue.TryAssign(wolf);

            int logged = Log.Lines.Count;
            manager.BeginAssemble();
            // The setting is in seconds and is turned into ticks at 60 per second. After timeout −
            // 1 ticks, the phase must still be Assemble with the wolf off its slot. The next tick
            // must move to Escort, place the wolf on the blue slot and log the timeout warning.
            int timeout = RimColosseumSettings.AssembleTimeoutSeconds * 60;
            Current.Game.Tick(timeout - 1);
            Assert.Equal(ArenaPhase.Assemble, manager.CurrentPhase);
            Assert.NotEqual(blue.parent.Position, wolf.Position);
            Current.Game.Tick();
            Assert.Equal(ArenaPhase.Escort, manager.CurrentPhase);
            Assert.Equal(blue.parent.Position, wolf.Position);
            Assert.Contains("Warning: [RimColosseum] Assemble timeout.", Log.Lines.Skip(logged));
        }
    }
}
