/*
 * Property classes that tie each arena comp to its def and supply defaults. A slot whose def gives
 * no team or mode is Red and Mobile, and a rule flag with no rule is Civilized.
 */
using Verse;

namespace RimColosseum
{
    public class CompProperties_ArenaSlot : CompProperties
    {
        public ArenaTeam team = ArenaTeam.Red;
        public ArenaSlotMode mode = ArenaSlotMode.Mobile;

        public CompProperties_ArenaSlot()
        {
            compClass = typeof(CompArenaSlot);
        }
    }

    /// <summary>
    /// The bell and ritual flag properties carry no settings; they only name their comp class.
    /// </summary>
    public class CompProperties_Bell : CompProperties
    {
        public CompProperties_Bell()
        {
            compClass = typeof(CompBell);
        }
    }

    public class CompProperties_RitualFlag : CompProperties
    {
        public CompProperties_RitualFlag()
        {
            compClass = typeof(CompRitualFlag);
        }
    }

    public class CompProperties_RuleFlag : CompProperties
    {
        public ArenaRule rule = ArenaRule.Civilized;

        public CompProperties_RuleFlag()
        {
            compClass = typeof(CompRuleFlag);
        }
    }
}
