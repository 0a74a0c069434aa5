using RimWorld;
using Verse;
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
            Assert.False(red.TryAssign(bo));
            Assert.Equal("RC_SlotAlreadyAssigned".Translate(red.parent.LabelCap), Messages.Lines[^1]);
            Assert.False(blue.TryAssign(ana));
            Assert.Equal("RC_PawnAlreadyAssigned".Translate("Ana", red.parent.LabelCap), Messages.Lines[^1]);
        }
    }
}
