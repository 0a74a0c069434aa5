/*
 * Decides whether arena objects such as slots and flags are drawn, based on the slot visibility
 * setting. In BuildMenuOnly mode they appear only while an arena-related designator is selected.
 */
using RimWorld;
using Verse;

namespace RimColosseum
{
    public static class ArenaVisibility
    {
        public static bool ShouldShowArenaObjects()
        {
            switch (RimColosseumSettings.SlotVisibility)
            {
                case ArenaSlotVisibility.AlwaysVisible:
                    return true;
                case ArenaSlotVisibility.AlwaysHidden:
                    return false;
                case ArenaSlotVisibility.BuildMenuOnly:
                    return IsArenaTabOpen();
                default:
                    return false;
            }
        }

        public static bool IsArenaTabOpen()
        {
            // Either spectator zone designator counts as the arena tab, and so does any build
            // designator whose def name starts with "Arena_". With nothing selected the result is
            // false.
            var designator = Find.DesignatorManager?.SelectedDesignator;
            if (designator == null) return false;

            // Arena zone designators
            if (designator is Designator_AreaAdd_Spectator) return true;
            if (designator is Designator_AreaRemove_Spectator) return true;

            // Arena build menu items
            var buildDesignator = designator as Designator_Build;
            if (buildDesignator?.PlacingDef?.defName?.StartsWith("Arena_") == true) return true;

            return false;
        }
    }
}
