/*
 * Walks every thing def once at startup, after defs are loaded, and gives each humanlike pawn def
 * the gladiator tab. The tab is added to both the def's type list and its list of tab instances.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimColosseum
{
    /// <summary>
    /// Injects ITab_Gladiator into every Humanlike ThingDef's inspectorTabs list
    /// at startup, once defs are loaded.
    /// This avoids modifying XML defs and keeps the injection within the mod.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class GladiatorTabInjector
    {
        static GladiatorTabInjector()
        {
            InjectGladiatorTab();
        }

        private static void InjectGladiatorTab()
        {
            // Skips, in turn, non-pawn defs, pawns without race data and non-humanlike races; the
            // race null check must come before Humanlike is read.
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs)
            {
                if (def.category != ThingCategory.Pawn)
                    continue;
                if (def.race == null)
                    continue;
                if (!def.race.Humanlike)
                    continue;

                // Ensure the list exists
                if (def.inspectorTabs == null)
                    def.inspectorTabs = new List<System.Type>();

                // Ensure the resolved list exists
                if (def.inspectorTabsResolved == null)
                    def.inspectorTabsResolved = new List<InspectTabBase>();

                // Skipping defs that already list the tab keeps it from appearing twice.
                if (def.inspectorTabs.Contains(typeof(ITab_Gladiator)))
                    continue;

                // Both lists are extended together so the types and the tab instances stay in
                // step; the resolved entry is the single shared instance for this tab type.
                def.inspectorTabs.Add(typeof(ITab_Gladiator));
                def.inspectorTabsResolved.Add(InspectTabManager.GetSharedInstance(typeof(ITab_Gladiator)));
            }
        }
    }
}
