/*
 * Drives the mod's player-facing surfaces through the headless test UI. InspectPane yields and
 * clicks gizmos, FrameLog records each drawn frame as text lines, and input queued on FrameLog
 * (clicks, slider values, typed text) is picked up by the next drawn frame. WindowStackOnGUI draws
 * open dialogs. Each test checks what was drawn and the state the input left behind: settings,
 * spectator areas, slot assignments, arena phase, gladiator records and the alpha of slot and flag
 * graphics.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimColosseum.Tests
{
    public class UiTests
    {
        /// <summary>
        /// Unlike TestHost.Gizmo, this searches every gizmo the inspect pane collects for the thing
        /// and returns null when none carries the label, so a test can assert that a gizmo is gone.
        /// </summary>
        private static Command_Action Gizmo(Thing thing, string labelKey) =>
            InspectPane.Gizmos(thing).OfType<Command_Action>().SingleOrDefault(g => g.defaultLabel == labelKey.Translate());

        /// <summary>
        /// Counts the sliders drawn in the latest frame, from FrameLog lines prefixed "[slider]".
        /// </summary>
        private static int Sliders => FrameLog.Lines.Count(l => l.StartsWith("[slider]"));

        [Fact]
        public void SettingsPage_ClicksAndSlidersLandInTheSettings_HiddenSlidersKeepTheirValues_AndAreSaved()
        {
            // The settings file is deleted first, so the newly constructed mod starts from default
            // values, and reconstructing it at the end shows what was kept.
            TestHost.WithoutSettingsFile(() =>
            {
                RimColosseumMod mod = TestHost.ConstructMod();
                // Each call starts a new frame log and draws the whole settings page, consuming
                // the input queued since the previous frame.
                void Frame()
                {
                    FrameLog.BeginFrame();
                    mod.DoSettingsWindowContents(new UnityEngine.Rect(0f, 0f, 600f, 700f));
                }
                string gambling = "RC_Settings_GamblingEnabled".Translate(), veteran = "RC_Settings_VeteranProgressionEnabled".Translate();

                // The defaults are visibility on BuildMenuOnly, gambling ticked with a 75 chance,
                // and four sliders.
                Frame();
                Assert.Contains("(*) " + "RC_Settings_SlotVisibility_BuildMenuOnly".Translate(), FrameLog.Lines);
                Assert.Contains("[x] " + gambling, FrameLog.Lines);
                Assert.Contains("RC_Settings_GambleChance".Translate("75"), FrameLog.Lines);
                Assert.Equal(4, Sliders);

                // These clicks pick the always-hidden option and untick gambling and veteran
                // progression. The slider index counts sliders in drawing order, so once the two
                // dependent sliders vanish in this frame, indexes 0 and 1 reach the pain threshold
                // and the assemble timeout.
                FrameLog.Queue("RC_Settings_SlotVisibility_AlwaysHidden".Translate(), true);
                FrameLog.Queue(gambling, true);
                FrameLog.Queue(veteran, true);
                FrameLog.Queue(Listing_Standard.SliderLabel, 0.3f, 0);
                FrameLog.Queue(Listing_Standard.SliderLabel, 90f, 1);
                Frame();
                // Only two sliders remain, because the gamble chance and veteran bonus sliders are
                // drawn only while their features are on.
                Assert.Equal(2, Sliders);
                Assert.Equal(ArenaSlotVisibility.AlwaysHidden, RimColosseumSettings.SlotVisibility);
                Assert.False(RimColosseumSettings.GamblingEnabled);
                Assert.False(RimColosseumSettings.VeteranProgressionEnabled);
                Assert.Equal(0.3f, RimColosseumSettings.CivilizedPainThreshold);
                Assert.Equal(90, RimColosseumSettings.AssembleTimeoutSeconds);

                // Turning both features back on shows their sliders with the old 75 and 1.00
                // values, so hiding a slider does not reset its setting.
                FrameLog.Queue(gambling, true);
                FrameLog.Queue(veteran, true);
                Frame();
                Assert.Contains("RC_Settings_GambleChance".Translate("75"), FrameLog.Lines);
                Assert.Contains("RC_Settings_VeteranBonusScale".Translate("1.00"), FrameLog.Lines);
                // With both features on again, the dependent sliders take indexes 0 and 1. The 0.5
                // lands as the gamble chance, and the queued 5 ends up as 2 for the bonus scale.
                FrameLog.Queue(Listing_Standard.SliderLabel, 0.5f, 0);
                FrameLog.Queue(Listing_Standard.SliderLabel, 5f, 1);
                Frame();
                Assert.Equal(0.5f, RimColosseumSettings.SpectatorGambleChance);
                Assert.Equal(2f, RimColosseumSettings.VeteranBonusScale);

                // The changed values come back after the mod is constructed again, so the page's
                // changes were saved.
                TestHost.ConstructMod();
                Assert.Equal(0.5f, RimColosseumSettings.SpectatorGambleChance);
                Assert.Equal(ArenaSlotVisibility.AlwaysHidden, RimColosseumSettings.SlotVisibility);
            });
        }

        [Fact]
        public void SpectatorTools_AddStandableCellsToOneArea_AndRemoveNeverCreatesOne()
        {
            Map map = TestHost.NewMap();
            // A wall at (3,0,3) makes that cell unusable for spectators.
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), new IntVec3(3, 0, 3), map);
            var tools = DefDatabase<DesignationCategoryDef>.GetNamed("Arena").ResolvedAllowedDesignators;
            List<Area_Spectator> Areas() => map.areaManager.AllAreas.OfType<Area_Spectator>().ToList();

            // Removing cells on a map with no spectator area must not create one.
            InspectPane.Click(tools.OfType<Designator_AreaRemove_Spectator>().Single());
            Find.DesignatorManager.Drag(new IntVec3(0, 0, 0), new IntVec3(3, 0, 3));
            Assert.Empty(Areas());

            InspectPane.Click(tools.OfType<Designator_AreaAdd_Spectator>().Single());
            // The drag covers x -1..3 and z 2..3, which is 10 cells. The two cells at x=-1 lie off
            // the map and the wall cell is skipped, leaving 7.
            Find.DesignatorManager.Drag(new IntVec3(-1, 0, 2), new IntVec3(3, 0, 3));
            Assert.Equal(7, Areas().Single().ActiveCells.Count());
            // A second drag adds (3,0,5) and (4,0,5) to the same single area, so 7 + 2 = 9.
            Find.DesignatorManager.Drag(new IntVec3(3, 0, 5), new IntVec3(4, 0, 5));
            Assert.Equal(9, Areas().Single().ActiveCells.Count());

            InspectPane.Click(tools.OfType<Designator_AreaRemove_Spectator>().Single());
            // Removing the 2x2 block at x 0..1, z 2..3 takes away 4 cells, so 9 - 4 = 5.
            Find.DesignatorManager.Drag(new IntVec3(0, 0, 2), new IntVec3(1, 0, 3));
            Assert.Equal(5, Areas().Single().ActiveCells.Count());
            Assert.False(Areas().Single()[new IntVec3(0, 0, 2)]);
        }

        [Fact]
        public void SlotGizmo_OpensThePicker_WhichFiltersAssignsAndRefuses_AndTheGizmosGoOutsideIdle()
        {
            Map map = TestHost.NewMap();
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(14, 0, 10));
            TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(5, 0, 5));
            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(6, 0, 5));
            TestHost.Prisoner(map, "Cy", new IntVec3(7, 0, 5));
            TestHost.Spawn(map, "Wolf", Faction.OfPlayer, "Rex", new IntVec3(8, 0, 5));
            TestHost.Spawn(map, "Human", new Faction("Outlanders"), "Dag", new IntVec3(9, 0, 5));

            // Opens the picker from the slot's gizmo, types the search on the first GUI pass and
            // presses Assign on the second. The dialog must close whether or not the slot accepted
            // the pawn.
            void Pick(CompArenaSlot slot, string search)
            {
                InspectPane.Click(Gizmo(slot.parent, "RC_AssignSlot"));
                Assert.IsType<Dialog_AssignSlot>(Find.WindowStack.Top);
                FrameLog.Queue(Widgets.TextFieldLabel, search);
                Find.WindowStack.WindowStackOnGUI();
                FrameLog.Queue("Assign", true);
                Find.WindowStack.WindowStackOnGUI();
                Assert.Null(Find.WindowStack.Top);
            }

            InspectPane.Click(Gizmo(red.parent, "RC_AssignSlot"));
            Find.WindowStack.WindowStackOnGUI();
            // The unfiltered list shows the colonists, the prisoner Cy and the player's wolf, but
            // not Dag, an Outlander who is not a prisoner.
            Assert.Equal(new[] { "Ana", "Bo", "Cy", "Rex" }, FrameLog.Lines.Where(l => l.StartsWith("[icon] ")).Select(l => l.Substring(7)));
            Find.WindowStack.Top.Close();
            // Lower-case "b" still finds Bo, so the search ignores case.
            Pick(red, "b");
            Assert.Same(bo, red.AssignedPawn);
            // Blue's picker also offers Bo, and TryAssign's already-assigned check refuses him
            // with a message.
            Pick(blue, "B");
            Assert.False(blue.IsAssigned);
            Assert.Equal("RC_PawnAlreadyAssigned".Translate("Bo", red.parent.LabelCap), Messages.Lines.Last());

            InspectPane.Click(Gizmo(red.parent, "RC_ClearSlot"));
            Assert.False(red.IsAssigned);
            // With a rule flag placed, BeginAssemble takes the arena out of Idle, and the slot
            // then shows no gizmos at all.
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(2, 0, 2));
            ArenaManager.GetInstance(map).BeginAssemble();
            Assert.Empty(InspectPane.Gizmos(red.parent));
        }

        [Fact]
        public void BellGizmos_GiveTheFirstFailingReason_RingStartsTheMatch_CancelEndsIt()
        {
            Map map = TestHost.NewMap();
            var bell = TestHost.Build<CompBell>(map, "Arena_Bell", new IntVec3(2, 0, 2));
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(3, 0, 2));
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(14, 0, 10));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(5, 0, 5));
            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(6, 0, 5));
            Assert.True(red.TryAssign(ana));
            // With only red assigned, the bell gives too few participants as its reason.
            Assert.Equal("RC_BellInsufficientParticipants".Translate(), Gizmo(bell.parent, "RC_RingBell").disabledReason);
            Assert.True(blue.TryAssign(bo));
            TestHost.Down(bo);
            // With both slots filled but Bo downed, the reason changes to participants not ready.
            Assert.Equal("RC_BellParticipantsNotReady".Translate(), Gizmo(bell.parent, "RC_RingBell").disabledReason);
            // Clicking the gizmo anyway does not start the match: the phase stays Idle and the
            // same reason appears as a message.
            InspectPane.Click(Gizmo(bell.parent, "RC_RingBell"));
            Assert.Equal(ArenaPhase.Idle, ArenaManager.GetInstance(map).CurrentPhase);
            Assert.Equal("RC_BellParticipantsNotReady".Translate(), Messages.Lines.Last());

            // Replacing Bo with the healthy Cy removes the last failing condition.
            blue.ClearAssignment();
            Assert.True(blue.TryAssign(TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy", new IntVec3(7, 0, 5))));
            InspectPane.Click(Gizmo(bell.parent, "RC_RingBell"));
            Assert.Equal(ArenaPhase.Assemble, ArenaManager.GetInstance(map).CurrentPhase);
            // During Assemble the ring gizmo is replaced by a disabled busy gizmo.
            Assert.Null(Gizmo(bell.parent, "RC_RingBell"));
            Command_Action busy = Gizmo(bell.parent, "RC_BellBusy");
            Assert.True(busy.Disabled);
            Assert.Equal("RC_BellBusyDisabled".Translate(), busy.disabledReason);

            // Cancelling returns the arena to Idle with a cancel message and enables ringing
            // again.
            InspectPane.Click(Gizmo(bell.parent, "RC_CancelFight"));
            Assert.Equal(ArenaPhase.Idle, ArenaManager.GetInstance(map).CurrentPhase);
            Assert.Equal("RC_MatchCancelled".Translate(), Messages.Lines.Last());
            Assert.False(Gizmo(bell.parent, "RC_RingBell").Disabled);
        }

        [Fact]
        public void GladiatorTab_ShowsAfterTheFirstMatch_AndItsButtonOpensTheFullRecord()
        {
            Map map = TestHost.NewMap();
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(5, 0, 5));
            var tab = ana.def.inspectorTabsResolved.OfType<ITab_Gladiator>().Single();
            var comp = ana.GetComp<GladiatorComponent>();
            string button = "[button] " + "RC_Tab_ViewFullRecord".Translate();
            // Before any fight is recorded, the tab is not drawn.
            Assert.False(InspectPane.DrawTab(ana, tab));

            // One win under the Downed rule is enough to show the tab, but not the full-record
            // button.
            comp.RecordFightResult(true, ArenaRule.Downed, false, new List<Pawn>(), ArenaManager.GetInstance(map));
            Assert.True(InspectPane.DrawTab(ana, tab));
            Assert.Contains("RC_Tab_TotalFights".Translate(), FrameLog.Lines);
            Assert.Contains("[bar] 33% ", FrameLog.Text);
            Assert.DoesNotContain(button, FrameLog.Lines);

            // Four Fatal-rule losses bring the total to five fights. With the button click queued,
            // drawing the tab now shows the button and opens the full-record dialog.
            for (int i = 0; i < 4; i++)
                comp.RecordFightResult(false, ArenaRule.Fatal, false, new List<Pawn>(), ArenaManager.GetInstance(map));
            FrameLog.Queue("RC_Tab_ViewFullRecord".Translate(), true);
            Assert.True(InspectPane.DrawTab(ana, tab));
            Assert.Contains(button, FrameLog.Lines);
            Assert.IsType<Dialog_GladiatorFullRecord>(Find.WindowStack.Top);
            Find.WindowStack.WindowStackOnGUI();
            Assert.Contains("[window] Dialog_GladiatorFullRecord", FrameLog.Lines);
            // The summary is formatted from 5, 1 and 4, which are the fight total, the single win
            // and the four losses, plus the veteran tier label.
            Assert.Contains(FrameLog.Lines, l => l.StartsWith("RC_FullRecord_Summary".Translate(5, 1, 4, comp.Record.VeteranTierLabel())));
        }

        [Fact]
        public void SlotsAndFlags_AreDrawnPerTheVisibilitySetting_BuildMenuOnlyFollowsTheSelectedTool()
        {
            Map map = TestHost.NewMap();
            var slot = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var flag = TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(2, 0, 2));
            // Draws the map's things, then reads the alpha of the slot's material colour and then
            // the flag's.
            float[] Alphas()
            {
                map.DrawThings();
                return new[] { slot.parent.Graphic.MatSingle.color.a, flag.parent.Graphic.MatSingle.color.a };
            }
            void Check(ArenaSlotVisibility visibility, Designator selected, float alpha)
            {
                // Installs a new settings instance directly, bypassing the mod's saved settings,
                // with only the visibility value set.
                RimColosseumSettings.SetInstance(new RimColosseumSettings { slotVisibility = visibility });
                Find.DesignatorManager.Select(selected);
                Assert.Equal(new[] { alpha, alpha }, Alphas());
            }

            Check(ArenaSlotVisibility.AlwaysVisible, null, 1f);
            // AlwaysHidden hides the markers even when a spectator tool is selected.
            Check(ArenaSlotVisibility.AlwaysHidden, new Designator_AreaAdd_Spectator(), 0f);
            // Under BuildMenuOnly the markers are hidden with no tool selected. They show for the
            // spectator add and remove tools and for building the bell, and stay hidden for
            // building a plain wall.
            Check(ArenaSlotVisibility.BuildMenuOnly, null, 0f);
            Check(ArenaSlotVisibility.BuildMenuOnly, new Designator_AreaAdd_Spectator(), 1f);
            Check(ArenaSlotVisibility.BuildMenuOnly, new Designator_AreaRemove_Spectator(), 1f);
            Check(ArenaSlotVisibility.BuildMenuOnly, new Designator_Build(DefDatabase<ThingDef>.GetNamed("Wall")), 0f);
            Check(ArenaSlotVisibility.BuildMenuOnly, new Designator_Build(DefDatabase<ThingDef>.GetNamed("Arena_Bell")), 1f);
        }
    }
}
