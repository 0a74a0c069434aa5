/*
 * Holds the mod's six mood ThoughtDefs, filled by name from loaded defs.
 */
using RimWorld;

namespace RimColosseum
{
    [DefOf]
    public static class ThoughtDefOf_RC
    {
        public static ThoughtDef RC_WonArenaWager;
        public static ThoughtDef RC_LostArenaWager;
        public static ThoughtDef RC_WonArenaWagerBig;
        public static ThoughtDef RC_LostArenaWagerBig;
        public static ThoughtDef RC_WatchedArenaFight;
        public static ThoughtDef RC_WatchedRitualEvent;

        static ThoughtDefOf_RC()
        {
            // Warns if these fields are read before the defs have been bound.
            DefOfHelper.EnsureInitializedInCtor(typeof(ThoughtDefOf_RC));
        }
    }
}
