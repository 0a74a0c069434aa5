/*
 * Checks the buildings that gate a match. For rule and ritual flags, the first one built stays
 * active and a later one is marked conflicted. It also checks which team mixes count as hostile,
 * and that the bell's ring gizmo is disabled with the first failing reason until a match can
 * start. Each test uses a fresh map and reads state through the per-map ArenaManager, the gizmo's
 * disabled reason and the comps' inspect strings.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimColosseum.Tests
{
    public class FlagAndBellTests
    {
        /// <summary>
        /// A null reason means the bell can be rung.
        /// </summary>
        private static string RingReason(CompBell bell) =>
            TestHost.Gizmo(bell, "RC_RingBell").disabledReason;

        [Fact]
        public void ASecondRuleFlag_IsConflicted_AndTheFirstStaysActiveUntilDestroyed()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            var first = TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Fatal", new IntVec3(2, 0, 2));
            // The reject sound is looked for only among lines logged after the second flag is
            // built.
            int logged = Log.Lines.Count;
            var second = TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Civilized", new IntVec3(4, 0, 2));

            Assert.False(first.IsConflicted);
            Assert.True(second.IsConflicted);
            // The conflict message names the second flag and must be the latest message, read with
            // [^1].
            Assert.Equal("RC_RuleFlagConflict".Translate(second.parent.LabelCap), Messages.Lines[^1]);
            Assert.Contains("[sound] ClickReject", Log.Lines.Skip(logged));
            Assert.Equal("RC_RuleFlagActiveInspect".Translate("Fatal"), first.CompInspectStringExtra());
            Assert.Equal("RC_RuleFlagConflictInspect".Translate(), second.CompInspectStringExtra());
            Assert.True(manager.HasValidRuleFlag);

            // Destroying the conflicted flag leaves a valid rule. Only destroying the active first
            // flag clears it.
            second.parent.Destroy();
            Assert.True(manager.HasValidRuleFlag);
            first.parent.Destroy();
            Assert.False(manager.HasValidRuleFlag);
        }

        [Fact]
        public void ASecondRitualFlag_IsConflicted_AndTheActiveOneMakesTheMatchARitual()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            var first = TestHost.Build<CompRitualFlag>(map, "Arena_RitualFlag", new IntVec3(2, 0, 2));
            var second = TestHost.Build<CompRitualFlag>(map, "Arena_RitualFlag", new IntVec3(4, 0, 2));
            Assert.True(second.IsConflicted);
            Assert.Equal("RC_RitualFlagConflict".Translate(second.parent.LabelCap), Messages.Lines[^1]);
            Assert.Equal("RC_RitualFlagActiveInspect".Translate(), first.CompInspectStringExtra());

            // Two White fighters and a rule flag are enough for BeginAssemble, and the match it
            // starts is in ritual mode.
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(6, 0, 2));
            TestHost.Build<CompArenaSlot>(map, "Arena_Slot_White_Mobile", new IntVec3(10, 0, 10)).TryAssign(TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(10, 0, 10)));
            TestHost.Build<CompArenaSlot>(map, "Arena_Slot_White_Mobile", new IntVec3(12, 0, 10)).TryAssign(TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(12, 0, 10)));
            manager.BeginAssemble();
            Assert.True(manager.RitualModeActive);
        }

        [Theory]
        [InlineData("Red,Blue", true)]
        [InlineData("Red,White", true)]
        [InlineData("Blue,White", true)]
        [InlineData("White,White", true)]
        [InlineData("Red,Red,Red", false)]
        public void HostileParticipants_NeedTwoTeamsOrTwoWhites(string teams, bool hostile)
        {
            Map map = TestHost.NewMap();
            string[] list = teams.Split(',');
            for (int i = 0; i < list.Length; i++)
                TestHost.Build<CompArenaSlot>(map, $"Arena_Slot_{list[i]}_Mobile", new IntVec3(5 + 2 * i, 0, 5))
                    .TryAssign(TestHost.Spawn(map, "Human", Faction.OfPlayer, "P" + i, new IntVec3(5 + 2 * i, 0, 8)));
            // Every case gets an extra empty Blue slot, and Red,Red,Red shows that an unfilled
            // slot does not make its team count.
            TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(20, 0, 20));
            Assert.Equal(hostile, ArenaManager.GetInstance(map).HasHostileParticipants);
        }

        [Fact]
        public void TheBell_GivesTheFirstFailingReason_InOrder_ThenRingsAndShowsTheMatchInProgress()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            var bell = TestHost.Build<CompBell>(map, "Arena_Bell", new IntVec3(2, 0, 2));
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(14, 0, 10));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(10, 0, 12));
            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(14, 0, 12));
            red.TryAssign(ana);
            blue.TryAssign(bo);
            // Bo is downed before any flag exists, so the reasons come off one at a time. First
            // comes no rule flag, then a fighter not ready, then too few fighters once Blue is
            // emptied, then no reason once Cy fills it.
            TestHost.Down(bo);

            Assert.Equal("RC_BellNoRuleFlag".Translate(), RingReason(bell));
            Assert.Equal("RC_BellNoRuleFlagInspect".Translate(), bell.CompInspectStringExtra());
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(3, 0, 2));
            Assert.Equal("RC_BellParticipantsNotReady".Translate(), RingReason(bell));
            blue.ClearAssignment();
            Assert.Equal("RC_BellInsufficientParticipants".Translate(), RingReason(bell));
            Assert.Equal("RC_BellWaitingInspect".Translate(), bell.CompInspectStringExtra());
            Pawn cy = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy", new IntVec3(14, 0, 12));
            blue.TryAssign(cy);
            Assert.Null(RingReason(bell));
            Assert.Equal("RC_BellReadyInspect".Translate(), bell.CompInspectStringExtra());

            // The bell's single Command_Action rings it, moving the manager to Assemble and the
            // inspect string to in progress.
            bell.CompGetGizmosExtra().OfType<Command_Action>().Single().action();
            Assert.Equal(ArenaPhase.Assemble, manager.CurrentPhase);
            Assert.Equal("RC_BellInProgress".Translate("Assemble"), bell.CompInspectStringExtra());
        }
    }
}
