/*
 * Loads the mod folder and checks its defs. No error may be logged, every ThoughtDefOf_RC field
 * must hold the def of its own name, and the gladiator tab must be added to Human, last among its
 * resolved tabs, but not to the wolf.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimColosseum.Tests
{
    public class ContentTests
    {
        [Fact]
        public void LoadingTheModFolder_BindsTheThoughtsAndGivesTheTabToHumanlikeRacesOnly()
        {
            _ = TestHost.Mod;

            Assert.DoesNotContain(Log.Lines, l => l.StartsWith("Error"));
            foreach (var field in typeof(ThoughtDefOf_RC).GetFields())
                Assert.Equal(field.Name, ((ThoughtDef)field.GetValue(null)).defName);
            Assert.Contains(typeof(ITab_Gladiator), DefDatabase<ThingDef>.GetNamed("Human").inspectorTabs);
            Assert.IsType<ITab_Gladiator>(DefDatabase<ThingDef>.GetNamed("Human").inspectorTabsResolved.Last());
            Assert.Null(DefDatabase<ThingDef>.GetNamed("Wolf").inspectorTabs);
        }
    }
}
