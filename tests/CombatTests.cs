/*
 * Exercises arena combat on a live test map. Fighters are placed by building a team slot and
 * assigning a spawned pawn to it. A rule flag is then built, the match is started and the game is
 * ticked until the phase under test. Each test then damages, downs, kills or moves pawns and
 * checks the manager's phase, target choice, records, memories and messages. Fighter calls come
 * before StartFight so the slots are filled when assembly begins. TickUntil follows each step that
 * should change phase, so a phase that never comes fails the test instead of passing silently.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RimColosseum.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// Builds the slot and spawns the pawn on the same cell in row z = 10, so each fighter
        /// starts on its slot. A refused assignment fails the test here rather than in some later
        /// phase check.
        /// </summary>
        private static Pawn Fighter(Map map, string slotDef, string name, int x, string race = "Human")
        {
            var slot = TestHost.Build<CompArenaSlot>(map, slotDef, new IntVec3(x, 0, 10));
            Pawn pawn = TestHost.Spawn(map, race, Faction.OfPlayer, name, new IntVec3(x, 0, 10));
            Assert.True(slot.TryAssign(pawn));
            return pawn;
        }

        /// <summary>Builds the rule flag, starts the match and ticks it into Fight, past its grace if asked.</summary>
        private static ArenaManager StartFight(Map map, string ruleFlag, bool pastGrace = true)
        {
            TestHost.Build<CompRuleFlag>(map, ruleFlag, new IntVec3(2, 0, 2));
            var manager = ArenaManager.GetInstance(map);
            manager.BeginAssemble();
            TickUntil(manager, ArenaPhase.Fight);
            // The 121 extra ticks are spent in Fight. Tests that must read targets or job offers
            // at the very start of Fight pass pastGrace false.
            if (pastGrace) Current.Game.Tick(121);
            return manager;
        }

        /// <summary>
        /// Ticks one at a time and stops once the phase matches. After max ticks (20000 by default)
        /// the assertion reports the phase actually reached, so a stuck match fails rather than
        /// hangs.
        /// </summary>
        private static void TickUntil(ArenaManager manager, ArenaPhase phase, int max = 20000)
        {
            for (int i = 0; i < max && manager.CurrentPhase != phase; i++) Current.Game.Tick();
            Assert.Equal(phase, manager.CurrentPhase);
        }

        /// <summary>
        /// Deals blunt damage equal to a share of max hit points. For example, 0.3 on a pawn with
        /// 100 max hit points is 30 damage.
        /// </summary>
        private static void Hurt(Pawn pawn, float share) =>
            pawn.TakeDamage(new DamageInfo(DamageDefOf.Blunt, pawn.health.MaxHitPoints * share));

        private static List<string> Memories(Pawn pawn) =>
            pawn.needs.mood.thoughts.memories.Memories.Select(m => m.def.defName).ToList();

        [Fact]
        public void Fight_EliminatesByTheActiveRule()
        {
            // Runs Ana against Bo under one rule. The spared harm must leave Bo in after a tick,
            // and the eliminated harm must take him out. With no Blue fighter left, the match must
            // pass through Excitement to Idle and leave Bo with no job.
            void Check(string ruleFlag, System.Action<Pawn> spared, System.Action<Pawn> eliminated)
            {
                Map map = TestHost.NewMap();
                RimColosseumSettings.SetInstance(new RimColosseumSettings { civilizedPainThreshold = 0.2f });
                Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
                Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 14);
                var manager = StartFight(map, ruleFlag);
                spared(bo);
                Current.Game.Tick();
                Assert.True(manager.IsActiveParticipant(bo), ruleFlag);
                eliminated(bo);
                Current.Game.Tick();
                Assert.False(manager.IsActiveParticipant(bo), ruleFlag);
                Assert.Equal(ArenaPhase.Excitement, manager.CurrentPhase);
                TickUntil(manager, ArenaPhase.Idle);
                Assert.Null(bo.jobs.curJob);
            }

            // Under Civilized, the second 0.1 blow is the one expected to cross the 0.2 threshold
            // set above. Under Downed, 0.3 leaves Bo in and a further 0.6 (0.9 in all) takes him
            // out. Under Fatal, even 0.9 is survived and only death counts.
            Check("Arena_RuleFlag_Civilized", bo => Hurt(bo, 0.1f), bo => Hurt(bo, 0.1f));
            Check("Arena_RuleFlag_Downed", bo => Hurt(bo, 0.3f), bo => Hurt(bo, 0.6f));
            Check("Arena_RuleFlag_Fatal", bo => Hurt(bo, 0.9f), bo => bo.Kill());
        }

        [Fact]
        public void Fight_EndsWithOneTeamLeft_AndTwoWhiteSurvivorsFightOn()
        {
            Map map = TestHost.NewMap();
            Pawn ana = Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
            Pawn wes = Fighter(map, "Arena_Slot_White_Immobile", "Wes", 14);
            Pawn wu = Fighter(map, "Arena_Slot_White_Immobile", "Wu", 18);
            var manager = StartFight(map, "Arena_RuleFlag_Downed");

            // With Ana down, Red is gone, but Wes and Wu are both White and still count as foes.
            // So even 6000 ticks later the match is still in Fight.
            TestHost.Down(ana);
            Current.Game.Tick(6000);
            Assert.Equal(ArenaPhase.Fight, manager.CurrentPhase);
            TestHost.Down(wes);
            Current.Game.Tick();
            Assert.Equal(ArenaPhase.Excitement, manager.CurrentPhase);
            TickUntil(manager, ArenaPhase.Idle);
            // White is named winner and the Excitement message appears exactly once. Wes is on the
            // winning colour yet records a loss and no win, while Wu records the win.
            Assert.Contains("RC_MatchWinner".Translate("White"), Messages.Lines);
            Assert.Single(Messages.Lines, l => l == "RC_Phase_Excitement".Translate());
            Assert.Equal((0, 1), (wes.TryGetComp<GladiatorComponent>().Record.winsTotal, wes.TryGetComp<GladiatorComponent>().Record.lossesTotal));
            Assert.Equal(1, wu.TryGetComp<GladiatorComponent>().Record.winsTotal);
        }

        [Fact]
        public void Fight_WithNoTargetLeft_IsADeadlock_ResolvedAfterAHundredSeconds()
        {
            Map map = TestHost.NewMap();
            // The high threshold belongs to the setup in which a downed Ana is no target for Bo,
            // yet the match ends with no winner rather than a Blue win.
            RimColosseumSettings.SetInstance(new RimColosseumSettings { civilizedPainThreshold = 0.95f });
            Pawn ana = Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
            Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 14);
            var manager = StartFight(map, "Arena_RuleFlag_Civilized");
            // Only log lines written after this count are searched for the deadlock warning.
            int logged = Log.Lines.Count;

            TestHost.Down(ana);
            Assert.Null(ArenaTargetValidator.FindBestTarget(bo, manager));
            // StartFight already spent 121 ticks in Fight, so 6000 - 121 more brings the fight to
            // exactly 6000 ticks, a hundred seconds at 60 ticks per second, and it is still in
            // Fight. The next tick ends it with the warning and no winner.
            Current.Game.Tick(6000 - 121);
            Assert.Equal(ArenaPhase.Fight, manager.CurrentPhase);
            Current.Game.Tick();
            Assert.Equal(ArenaPhase.Excitement, manager.CurrentPhase);
            Assert.Contains(Log.Lines.Skip(logged), l => l.StartsWith("Warning: [RimColosseum] Deadlock detected"));
            TickUntil(manager, ArenaPhase.Idle);
            Assert.Contains("RC_MatchNoWinner".Translate(), Messages.Lines);
        }

        [Fact]
        public void Fatal_TheLastStanding_KillsDownedFoesOutOfReach_AndWins()
        {
            Map map = TestHost.NewMap();
            Fighter(map, "Arena_Slot_Red_Pinned", "Ana", 10);
            Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 14);
            Pawn wes = Fighter(map, "Arena_Slot_White_Immobile", "Wes", 18);
            TestHost.Build<CompRuleFlag>(map, "Arena_RuleFlag_Fatal", new IntVec3(2, 0, 2));
            var bell = TestHost.Build<CompBell>(map, "Arena_Bell", new IntVec3(4, 0, 2));
            var manager = ArenaManager.GetInstance(map);
            TestHost.Gizmo(bell, "RC_RingBell").action();
            TickUntil(manager, ArenaPhase.Fight);
            // Under Fatal, with Blue Bo and White Wes downed four and eight cells from Ana's
            // Pinned slot, Ana is the last standing. Both downed foes are expected to end up dead
            // and Red to win.
            TestHost.Down(bo);
            TestHost.Down(wes);
            TickUntil(manager, ArenaPhase.Idle);

            Assert.True(bo.Dead && wes.Dead);
            Assert.Contains("RC_MatchWinner".Translate("Red"), Messages.Lines);
        }

        [Fact]
        public void Targets_AreTheNearestStandingFoe_WhiteFightsWhite_AndTheDownedOnlyUnderFatal()
        {
            Map map = TestHost.NewMap();
            Pawn ana = Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
            Pawn al = Fighter(map, "Arena_Slot_Red_Immobile", "Al", 11);
            Pawn wes = Fighter(map, "Arena_Slot_White_Immobile", "Wes", 16);
            Pawn wu = Fighter(map, "Arena_Slot_White_Immobile", "Wu", 18);
            // Fighters stand along z = 10 at x 10 (Ana), 11 (Al), 16 (Wes) and 18 (Wu).
            var manager = StartFight(map, "Arena_RuleFlag_Fatal", pastGrace: false);

            // Ana's nearest foe is Wes at 6 cells rather than Wu at 8, and her teammate Al is no
            // valid target.
            Assert.Same(wes, ArenaTargetValidator.FindBestTarget(ana, manager));
            Assert.False(ArenaTargetValidator.IsValidTarget(ana, al, manager));
            // Wes, though White, picks White Wu 2 cells away over Al at 5 and Ana at 6.
            Assert.Same(wu, ArenaTargetValidator.FindBestTarget(wes, manager));
            TestHost.Down(wu);
            // Downed Wu is passed over for the nearest standing foe, Al at 5 cells rather than Ana
            // at 6. Once no foe stands, Fatal lets Wes pick downed Wu again.
            Assert.Same(al, ArenaTargetValidator.FindBestTarget(wes, manager));
            TestHost.Down(ana);
            TestHost.Down(al);
            Assert.Same(wu, ArenaTargetValidator.FindBestTarget(wes, manager));
            Assert.True(ArenaTargetValidator.IsValidTarget(wes, wu, manager));
        }

        [Fact]
        public void PinnedAndImmobileSlots_HoldTheirFighters()
        {
            Map map = TestHost.NewMap();
            Pawn ana = Fighter(map, "Arena_Slot_Red_Pinned", "Ana", 10);
            Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 16);
            // Ana in a Pinned slot gets ArenaBerserk and Bo in an Immobile slot gets no mental
            // state. Both are moved four cells off their slots and must be back on them within
            // three ticks, with Bo holding his place through Wait_MaintainPosture.
            StartFight(map, "Arena_RuleFlag_Downed");

            Assert.Equal("ArenaBerserk", ana.MentalStateDef?.defName);
            Assert.Null(bo.MentalStateDef);
            ana.Position = new IntVec3(10, 0, 14);
            bo.Position = new IntVec3(16, 0, 14);
            Current.Game.Tick(3);
            Assert.Equal(new IntVec3(10, 0, 10), ana.Position);
            Assert.Equal(new IntVec3(16, 0, 10), bo.Position);
            Assert.Same(JobDefOf.Wait_MaintainPosture, bo.jobs.curJob.def);
        }

        [Fact]
        public void Spectators_EachGainOneWagerMemory_WonWhenTheyBetOnTheWinner()
        {
            Map map = TestHost.NewMap();
            // With a gamble chance of 1 every fan bets. The variety checks below expect twenty
            // bets to include small and big wagers on both teams.
            RimColosseumSettings.SetInstance(new RimColosseumSettings { spectatorGambleChance = 1f });
            Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
            Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 14);
            var crowd = Enumerable.Range(0, 20)
                .Select(i => TestHost.Spawn(map, "Human", Faction.OfPlayer, "Fan" + i, new IntVec3(i + 5, 0, 25))).ToList();
            var manager = StartFight(map, "Arena_RuleFlag_Downed");
            TestHost.Down(bo);
            TickUntil(manager, ArenaPhase.Idle);

            foreach (Pawn fan in crowd)
            {
                bool won = fan.TryGetComp<DeltaWagerComponent>().WageredTeam == ArenaTeam.Red;
                // Bo is downed, so Red wins. Each fan holds exactly one memory: a won wager of
                // either size if they bet on Red, and a lost one otherwise.
                Assert.Contains(Assert.Single(Memories(fan)), won
                    ? new[] { "RC_WonArenaWager", "RC_WonArenaWagerBig" } : new[] { "RC_LostArenaWager", "RC_LostArenaWagerBig" });
            }
            var kinds = crowd.Select(f => Memories(f)[0]).Distinct().ToList();
            Assert.Contains(kinds, k => k.EndsWith("Big"));
            Assert.Contains(kinds, k => !k.EndsWith("Big"));
            Assert.Contains(kinds, k => k.StartsWith("RC_Won"));
            Assert.Contains(kinds, k => k.StartsWith("RC_Lost"));

            // Two more matches with the same crowd, betting on then off: each spectator gains
            // exactly one memory a match, and with betting off nobody bets.
            foreach (bool betting in new[] { true, false })
            {
                RimColosseumSettings.SetInstance(new RimColosseumSettings { spectatorGambleChance = 1f, gamblingEnabled = betting });
                Current.Game.Tick(60);
                Pawn foe = Fighter(map, "Arena_Slot_Blue_Immobile", "Foe" + betting, betting ? 16 : 18);
                manager.BeginAssemble();
                TickUntil(manager, ArenaPhase.Fight);
                TestHost.Down(foe);
                TickUntil(manager, ArenaPhase.Idle);
                // Memory counts are cumulative: one from the first match, 2 after the betting
                // match and 3 after the one without betting.
                Assert.All(crowd, fan => Assert.Equal(betting ? 2 : 3, Memories(fan).Count));
                Assert.All(crowd, fan => Assert.Equal(betting, fan.TryGetComp<DeltaWagerComponent>().HasWagered));
            }
        }

        [Fact]
        public void Spectators_WhoDoNotBet_Watched_AndARitualMatchGivesTheRitualMemory()
        {
            foreach (bool ritual in new[] { false, true })
            {
                Map map = TestHost.NewMap();
                RimColosseumSettings.SetInstance(new RimColosseumSettings { spectatorGambleChance = -1f });
                // Nobody bets with a negative chance, so Cy's single memory is the watching one.
                // The ritual flag, built only on the second pass, makes it the ritual memory.
                if (ritual) TestHost.Build<CompRitualFlag>(map, "Arena_RitualFlag", new IntVec3(4, 0, 2));
                Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
                Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 14);
                Pawn cy = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy", new IntVec3(5, 0, 25));
                var manager = StartFight(map, "Arena_RuleFlag_Downed");
                TestHost.Down(bo);
                TickUntil(manager, ArenaPhase.Idle);

                Assert.Equal(ritual ? "RC_WatchedRitualEvent" : "RC_WatchedArenaFight", Assert.Single(Memories(cy)));
            }
        }

        [Fact]
        public void Resolution_RecordsTheFight_TheFoesBeaten_TheTierAndTheBuff()
        {
            Map map = TestHost.NewMap();
            RimColosseumSettings.SetInstance(new RimColosseumSettings { veteranBonusScale = 1.5f });
            // Ana alone on Red, in a Mobile slot, faces Bo and a wolf on Blue. The test downs no
            // one and lets the match run to Idle, expecting Red to win by Downed while outnumbered
            // two to one.
            Pawn ana = Fighter(map, "Arena_Slot_Red_Mobile", "Ana", 10);
            Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 13);
            Fighter(map, "Arena_Slot_Blue_Immobile", "Wolf", 7, "Wolf");
            // Bo's level-12 skill goes with him being the only name in Ana's notable list. The
            // wolf is recorded instead as the largest animal defeated.
            bo.skills.skills.Add(new SkillRecord { levelInt = 12 });
            var manager = StartFight(map, "Arena_RuleFlag_Downed");
            TickUntil(manager, ArenaPhase.Idle);

            GladiatorRecord won = ana.TryGetComp<GladiatorComponent>().Record;
            Assert.Equal((1, 1, 1, 1, 1), (won.matchesTotal, won.winsTotal, won.winsDowned, won.matchesOutnumbered, won.veteranTier));
            Assert.Equal(new List<string> { "Bo" }, won.notableOpponentsDefeated);
            Assert.Equal(("Wolf", 0.85f), (won.largestAnimalDefeatedLabel, won.largestAnimalDefeatedSize));
            // 0.15 is the tier-1 severity of 0.1 from the tier test times the 1.5 scale set above,
            // compared to three decimals.
            Assert.Equal(0.15f, ana.health.hediffSet.hediffs.Single(h => h.def.defName == "RC_VeteranCombatBuff").Severity, 3);
            GladiatorRecord lost = bo.TryGetComp<GladiatorComponent>().Record;
            // Bo records a match and a downed loss but is not outnumbered, stays at tier 0 and
            // gets no buff.
            Assert.Equal((1, 0, 1, 0), (lost.matchesTotal, lost.matchesOutnumbered, lost.lossesDowned, lost.veteranTier));
            Assert.DoesNotContain(bo.health.hediffSet.hediffs, h => h.def.defName == "RC_VeteranCombatBuff");
        }

        [Fact]
        public void VeteranTier_FollowsTheWinThresholds_AndNothingCountsWithProgressionOff()
        {
            Map map = TestHost.NewMap();
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(5, 0, 5));
            var glad = ana.TryGetComp<GladiatorComponent>();
            var manager = ArenaManager.GetInstance(map);
            float Buff() => ana.health.hediffSet.hediffs.Single(h => h.def.defName == "RC_VeteranCombatBuff").Severity;

            var seen = new List<(int, int, float)>();
            for (int wins = 1; wins <= 16; wins++)
            {
                glad.RecordFightResult(true, ArenaRule.Fatal, false, null, manager);
                if (new[] { 1, 2, 3, 6, 10, 15, 16 }.Contains(wins)) seen.Add((wins, glad.Record.veteranTier, Buff()));
            }
            // Tiers rise at 1, 3, 6, 10 and 15 wins, each adding 0.2 severity from 0.1, and stop
            // at tier 5, so win 16 changes nothing.
            Assert.Equal(new List<(int, int, float)> { (1, 1, 0.1f), (2, 1, 0.1f), (3, 2, 0.3f), (6, 3, 0.5f), (10, 4, 0.7f), (15, 5, 0.9f), (16, 5, 0.9f) }, seen);

            // With progression off, a further loss leaves the record as it was: matches stay at 16
            // and losses and outnumbered counts at 0.
            RimColosseumSettings.SetInstance(new RimColosseumSettings { veteranProgressionEnabled = false });
            glad.RecordFightResult(false, ArenaRule.Fatal, true, null, manager);
            Assert.Equal((16, 0, 0), (glad.Record.matchesTotal, glad.Record.lossesTotal, glad.Record.matchesOutnumbered));
        }

        [Fact]
        public void WorkAndEscape_AreRefusedForFighters_WhileTheMatchRuns()
        {
            Map map = TestHost.NewMap();
            Pawn ana = Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
            var pipSlot = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Immobile", new IntVec3(14, 0, 10));
            // Pip is a prisoner in the Blue slot. The dirt, steel and designated wall give Ana
            // three work targets to check before, during and after the match.
            Pawn pip = TestHost.Prisoner(map, "Pip", new IntVec3(14, 0, 10));
            Assert.True(pipSlot.TryAssign(pip));
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Filth_Dirt")), new IntVec3(20, 0, 20), map);
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Steel")), new IntVec3(22, 0, 20), map);
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), new IntVec3(24, 0, 20), map);
            map.mineDesignations.Add(new IntVec3(24, 0, 20));
            PrisonBreakUtility.StartPrisonBreak(pip);
            // Collects one HasJob answer for every thing and cell any work giver lists for the
            // pawn. Three entries are expected, one per target placed above.
            List<bool> Offers(Pawn pawn) => WorkGiverUtility.WorkGivers.SelectMany(g =>
                g.PotentialWorkThingsGlobal(pawn).Select(t => g.HasJobOnThing(pawn, t))
                    .Concat(g.PotentialWorkCellsGlobal(pawn).Select(c => g.HasJobOnCell(pawn, c)))).ToList();
            Job Escape() => new JobGiver_PrisonerEscape().TryIssueJob(pip);

            Assert.Equal(new[] { true, true, true }, Offers(ana));
            Assert.NotNull(Escape());
            // Once the match runs, Ana is offered none of the three jobs, Pip's prison break is
            // off and the escape job giver returns null.
            var manager = StartFight(map, "Arena_RuleFlag_Downed", pastGrace: false);
            Assert.Equal(new[] { false, false, false }, Offers(ana));
            Assert.False(PrisonBreakUtility.IsPrisonBreaking(pip));
            Assert.Null(Escape());

            // Downed and out of the match, Pip still does not break out until the match is back at
            // Idle. At that point Ana's work and Pip's prison break both return.
            TestHost.Down(pip);
            Current.Game.Tick(121);
            Assert.False(manager.IsActiveParticipant(pip));
            Assert.False(PrisonBreakUtility.IsPrisonBreaking(pip));
            TickUntil(manager, ArenaPhase.Idle);
            Assert.Equal(new[] { true, true, true }, Offers(ana));
            Assert.True(PrisonBreakUtility.IsPrisonBreaking(pip));
        }
        [Fact]
        public void DamageToAFighter_MakesTheCrowdReact_AndTheVictorsJumpHigherOnScreen()
        {
            Map map = TestHost.NewMap();
            Pawn ana = Fighter(map, "Arena_Slot_Red_Immobile", "Ana", 10);
            Pawn bo = Fighter(map, "Arena_Slot_Blue_Immobile", "Bo", 14);
            Pawn bi = Fighter(map, "Arena_Slot_Blue_Immobile", "Bi", 16);
            TestHost.Spawn(map, "Human", Faction.OfPlayer, "Cy", new IntVec3(5, 0, 25));
            TestHost.DrawSpectatorZone(2, 24, 8, 27);
            var manager = StartFight(map, "Arena_RuleFlag_Downed");

            // Log lines starting with "[text] " are counted as crowd reactions. Each blow Ana
            // lands on a Blue fighter adds exactly one.
            int before = Log.Lines.Count(l => l.StartsWith("[text] "));
            bo.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 99f, instigator: ana));
            Assert.Equal(before + 1, Log.Lines.Count(l => l.StartsWith("[text] ")));
            Current.Game.Tick(90);
            bi.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 99f, instigator: ana));
            Assert.Equal(before + 2, Log.Lines.Count(l => l.StartsWith("[text] ")));
            // Ten ticks after the second blow the match is in Excitement, and Ana, on the winning
            // side, is drawn above her cell's centre.
            Current.Game.Tick(10);
            Assert.Equal(ArenaPhase.Excitement, manager.CurrentPhase);
            Assert.True(ana.DrawPos.z > ana.Position.ToVector3Shifted().z);
        }
    }
}
