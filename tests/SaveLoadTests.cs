/*
 * Saves and loads a game while a match is in Fight, then checks that the arena state comes back
 * and the match still finishes. Before saving, the setup gathers the state under test: a prior
 * Fatal win on Ana's record, a prisoner fighter already taken out, a spectator's wager and
 * spectate job, and Ana's combat mental state. After loading, each is read again through the new
 * objects and compared with the saved values.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RimColosseum.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void AGameSavedMidFight_LoadsOntoTheMap_AndTheMatchFinishes()
        {
            Map map = TestHost.NewMap();
            RimColosseumSettings.SetInstance(new RimColosseumSettings { spectatorGambleChance = 1f });
            var manager = ArenaManager.GetInstance(map);
            var bell = TestHost.Build<CompBell>(map, "Arena_Bell", new IntVec3(2, 0, 2));
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Downed", new IntVec3(3, 0, 2));
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(10, 0, 10));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Immobile", new IntVec3(14, 0, 10));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(10, 0, 12));
            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(14, 0, 12));
            var crowd = Enumerable.Range(0, 6).Select(i => TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy" + i, new IntVec3(3 + i, 0, 25))).ToList();
            Pawn cy = crowd[0];
            Pawn pip = TestHost.Prisoner(map, "Pip", new IntVec3(18, 0, 10));
            pip.skills.skills.Add(new SkillRecord { levelInt = 12 });
            PrisonBreakUtility.StartPrisonBreak(pip);
            // Pip breaks out and is then assigned to a second Blue slot. His level-12 skill goes
            // with Ana later listing him among notable foes.
            Assert.True(TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Immobile", new IntVec3(18, 0, 10)).TryAssign(pip));
            TestHost.DrawSpectatorZone(2, 20, 6, 22);
            // One Fatal win recorded before the match, so winsFatal is 1 after loading and Ana
            // reaches 2 matches once this one ends.
            ana.GetComp<GladiatorComponent>().RecordFightResult(true, ArenaRule.Fatal, false, new System.Collections.Generic.List<Pawn>(), manager);
            Assert.True(red.TryAssign(ana));
            Assert.True(blue.TryAssign(bo));
            TestHost.Gizmo(bell, "RC_RingBell").action();
            for (int i = 0; i < 20000 && manager.CurrentPhase != ArenaPhase.Fight; i++) Current.Game.Tick();
            // Five ticks into Fight, Ana deals Pip 90% of his max hit points. After 117 more ticks
            // (122 in Fight), Pip must be out while Ana is still in her fight state and no one
            // else is down.
            Current.Game.Tick(5);
            pip.TakeDamage(new DamageInfo(DamageDefOf.Blunt, pip.health.MaxHitPoints * 0.9f, instigator: ana));
            Current.Game.Tick(117);
            Assert.False(manager.IsActiveParticipant(pip));
            Assert.True(ana.InMentalState && !ana.Downed && !bo.Downed);
            var wager = cy.GetComp<DeltaWagerComponent>();
            Assert.True(wager.HasWagered);
            ArenaTeam wageredTeam = wager.WageredTeam;
            string spectateDriver = cy.jobs.curDriver.GetType().Name;

            string path = Path.Combine(Directory.CreateDirectory(TestHost.SettingsFolder).FullName, "midfight.xml");
            GameDataSaveLoader.SaveGame(path);
            GameDataSaveLoader.LoadGame(path);

            // Loading yields a new manager and new comps, so each is fetched again before
            // comparing. The wager comp is a different object carrying the same bet.
            Assert.NotSame(manager, ArenaManager.GetInstance(map));
            manager = ArenaManager.GetInstance(map);
            red = red.parent.GetComp<CompArenaSlot>();
            Assert.Equal(ArenaPhase.Fight, manager.CurrentPhase);
            Assert.Equal(ArenaRule.Downed, manager.ActiveRule);
            Assert.Equal(ArenaTeam.Red, manager.GetParticipantTeam(ana));
            Assert.Equal(ArenaTeam.Blue, manager.GetParticipantTeam(bo));
            Assert.Same(red, manager.FindSlotForPawn(ana));
            Assert.Same(ana, red.AssignedPawn);
            Assert.Equal(ArenaSlotMode.Immobile, manager.GetParticipantSlotMode(bo));
            Assert.Equal(1, ana.GetComp<GladiatorComponent>().Record.winsFatal);
            Assert.NotSame(wager, cy.GetComp<DeltaWagerComponent>());
            Assert.True(cy.GetComp<DeltaWagerComponent>().HasWagered);
            Assert.Equal(wageredTeam, cy.GetComp<DeltaWagerComponent>().WageredTeam);
            Assert.Equal(spectateDriver, cy.jobs.curDriver.GetType().Name);
            Assert.IsType<MentalStateHandler_ArenaCombat>(ana.MentalState);
            // After loading, Pip's prison break stays off and the bell still shows the match in
            // Fight.
            Assert.False(PrisonBreakUtility.IsPrisonBreaking(pip));
            Assert.Equal("RC_BellInProgress".Translate("Fight"), bell.parent.GetComp<CompBell>().CompInspectStringExtra());

            for (int i = 0; i < 20000 && manager.CurrentPhase != ArenaPhase.Idle; i++) Current.Game.Tick();
            Assert.Equal(ArenaPhase.Idle, manager.CurrentPhase);
            Assert.True(ana.Downed || bo.Downed);
            Assert.Equal(2, ana.GetComp<GladiatorComponent>().Record.matchesTotal);
            Assert.Contains("Pip", ana.GetComp<GladiatorComponent>().Record.notableOpponentsDefeated);
            // A big bet placed before the save still gives a big memory: the wager's tier came back.
            Assert.Contains(crowd, f => f.needs.mood.thoughts.memories.Memories.Single().def.defName.EndsWith("Big"));
        }
    }
}
