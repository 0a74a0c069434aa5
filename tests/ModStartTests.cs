/*
 * Checks that a pawn given a jump through PawnJumpHandler is drawn higher within three ticks than
 * before, showing the mod's drawing patch is in force. StopAll ends the jump afterwards.
 */
using RimWorld;
using Verse;
using Xunit;

namespace RimColosseum.Tests
{
    public class ModStartTests
    {
        [Fact]
        public void ConstructingTheModAppliesItsPatches_AJumpingPawnIsDrawnHigher()
        {
            Map map = TestHost.NewMap();
            Pawn pawn = TestHost.Spawn(map, "Human", Faction.OfPlayer, "Ana", new IntVec3(5, 0, 5));
            float before = pawn.DrawPos.z;

            PawnJumpHandler.StartJump(pawn, durationTicks: 100, intensity: 1f);
            float highest = before;
            for (int i = 0; i < 3; i++)
            {
                Current.Game.Tick();
                highest = System.Math.Max(highest, pawn.DrawPos.z);
            }
            PawnJumpHandler.StopAll();

            Assert.True(highest > before);
        }
    }
}
