/*
 * Exercises the arena slot's assignment rules on a fresh map from TestHost. Each test builds slot
 * things, spawns named pawns, calls TryAssign and checks both the returned result and the refusal
 * text, which is the last entry in Messages.Lines. The third test also advances game ticks and
 * destroys a slot, to check how the map's ArenaManager tracks the slot from spawn to destruction.
 */
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RimColosseum.Tests
{
    public class SlotTests
    {
        [Fact]
        public void TryAssign_RefusesAnOccupiedSlotThenAPawnOnAnotherSlot_WithTheirMessages()
        {
            Map map = TestHost.NewMap();
            var red = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Mobile", new IntVec3(5, 0, 5));
            var blue = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Blue_Mobile", new IntVec3(9, 0, 5));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(1, 0, 1));
            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(2, 0, 1));

            Assert.True(red.TryAssign(ana));
            // Bo is refused only because red already holds Ana, and the message names red by its
            // capitalised label.
            Assert.False(red.TryAssign(bo));
            Assert.Equal("RC_SlotAlreadyAssigned".Translate(red.parent.LabelCap), Messages.Lines[^1]);
            // Ana is in good condition but already sits on red, so blue refuses her and the
            // message names red.
            Assert.False(blue.TryAssign(ana));
            Assert.Equal("RC_PawnAlreadyAssigned".Translate("Ana", red.parent.LabelCap), Messages.Lines[^1]);

            // Even once Ana is downed, blue still reports the earlier assignment rather than her
            // downed state, so the already-assigned check runs before the pawn-condition checks.
            TestHost.Down(ana);
            Assert.False(blue.TryAssign(ana));
            Assert.Equal("RC_PawnAlreadyAssigned".Translate("Ana", red.parent.LabelCap), Messages.Lines[^1]);
        }

        [Fact]
        public void TryAssign_RefusesDeadDownedAndBrokenPawns_WithTheirMessages()
        {
            Map map = TestHost.NewMap();
            var slot = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_White_Pinned", new IntVec3(5, 0, 5));
            Pawn dead = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Dee", new IntVec3(1, 0, 1));
            Pawn downed = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Don", new IntVec3(2, 0, 1));
            Pawn broken = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bri", new IntVec3(3, 0, 1));
            dead.Kill();
            TestHost.Down(downed);
            // Forcing ArenaBerserk puts Bri into a mental state for the third kind of refusal.
            broken.mindState.mentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("ArenaBerserk"), forced: true);

            // A null pawn is refused, and no message is asserted for it.
            Assert.False(slot.TryAssign(null));
            Assert.False(slot.TryAssign(dead));
            Assert.Equal("RC_SlotPawnDead".Translate("Dee"), Messages.Lines[^1]);
            Assert.False(slot.TryAssign(downed));
            Assert.Equal("RC_SlotPawnDowned".Translate("Don"), Messages.Lines[^1]);
            Assert.False(slot.TryAssign(broken));
            Assert.Equal("RC_SlotPawnMentalState".Translate("Bri"), Messages.Lines[^1]);
            // After all four refusals the slot must still be empty.
            Assert.False(slot.IsAssigned);
        }

        [Fact]
        public void Slot_RegistersOnSpawn_AutoClearsADownedPawnWhileIdle_AndLeavesOnDestroy()
        {
            Map map = TestHost.NewMap();
            var manager = ArenaManager.GetInstance(map);
            var slot = TestHost.Build<CompArenaSlot>(map, "Arena_Slot_Red_Immobile", new IntVec3(5, 0, 5));
            Pawn ana = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(1, 0, 1));
            // Before anything is assigned, the inspect line shows only the slot's colour and
            // mobility words.
            Assert.Equal("RC_SlotUnassigned".Translate("Red", "Immobile"), slot.CompInspectStringExtra());

            Assert.True(slot.TryAssign(ana));
            // Spawning registered the slot with the map's manager, so the manager maps Ana back to
            // it.
            Assert.Same(slot, manager.FindSlotForPawn(ana));
            Assert.Equal("RC_SlotAssignedTo".Translate("Ana", "Red", "Immobile"), slot.CompInspectStringExtra());

            // Sixty ticks with a healthy pawn leave the assignment in place, while the same span
            // after downing Ana clears it, so the idle check runs within that window.
            Current.Game.Tick(60);
            Assert.True(slot.IsAssigned);
            TestHost.Down(ana);
            Current.Game.Tick(60);
            Assert.False(slot.IsAssigned);
            Assert.Equal("RC_SlotAutoCleared".Translate("Ana"), Messages.Lines[^1]);

            Pawn bo = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Bo", new IntVec3(2, 0, 1));
            Assert.True(slot.TryAssign(bo));
            // Destroying the slot's thing must drop it from the manager, so Bo no longer resolves
            // to any slot.
            slot.parent.Destroy();
            Assert.Null(manager.FindSlotForPawn(bo));
        }
    }
}
