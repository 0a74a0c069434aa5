/*
 * Runs one full match from the bell. The bell must be disabled with no rule flag and enabled once
 * a flag is built and both slots are filled. Ringing it must lead through Fight back to Idle, with
 * one side downed, the matching winner announced and the bell not on cooldown.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimColosseum.Tests
{
    public class MatchTests
    {
        [Fact]
        public void RingingTheBell_RunsTheMatchToItsEnd_AndTheBellResets()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            var bell = TestHost.Build<CompBell>(map, "Arena_Bell", new IntVec3(2, 0, 2));
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(14, 0, 10));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(5, 0, 20));
            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(20, 0, 20));
            TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy", new IntVec3(3, 0, 25));

            Assert.True(TestHost.Gizmo(bell, "RC_RingBell").Disabled);
            Assert.Equal("RC_BellNoRuleFlag".Translate(), TestHost.Gizmo(bell, "RC_RingBell").disabledReason);
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(3, 0, 2));
            Assert.True(red.TryAssign(ana));
            Assert.True(blue.TryAssign(bo));
            Assert.False(TestHost.Gizmo(bell, "RC_RingBell").Disabled);

            TestHost.Gizmo(bell, "RC_RingBell").action();
            Assert.Equal(ArenaPhase.Assemble, manager.CurrentPhase);
            var seen = new System.Collections.Generic.HashSet<ArenaPhase>();
            // Stops at Idle only after at least two phases have been seen, within 20000 ticks.
            // Each phase is recorded so Fight can be checked afterwards.
            for (int i = 0; i < 20000 && (manager.CurrentPhase != ArenaPhase.Idle || seen.Count < 2); i++)
            {
                Current.Game.Tick();
                seen.Add(manager.CurrentPhase);
            }

            Assert.Equal(ArenaPhase.Idle, manager.CurrentPhase);
            Assert.Contains(ArenaPhase.Fight, seen);
            Assert.True(ana.Downed || bo.Downed);
            // The downed side loses: Blue wins if Ana is down, Red otherwise.
            Assert.Contains(Messages.Lines, l => l == "RC_MatchWinner".Translate(ana.Downed ? "Blue" : "Red"));
            Assert.NotEqual("RC_BellOnCooldown".Translate(), TestHost.Gizmo(bell, "RC_RingBell").disabledReason);
        }
    }
}
