/*
 * A drag designator that adds cells to the map's spectator area. It reuses the first
 * Area_Spectator in the map's area list and creates and adds one when none exists, so cells from
 * every drag land in one area.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    public class Designator_AreaAdd_Spectator : Designator_Cells
    {
        public Designator_AreaAdd_Spectator()
        {
            defaultLabel = "RC_DesignatorSpectatorZone".Translate();
            defaultDesc = "RC_DesignatorSpectatorZoneDesc".Translate();
            icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneCreate_Spectator", false) 
                ?? BaseContent.BadTex;
            soundSucceeded = SoundDefOf.Designate_ZoneAdd;
            soundDragSustain = SoundDefOf.Designate_DragAreaAdd;
            soundDragChanged = SoundDefOf.Designate_DragStandard_Changed;
            useMouseIcon = true;
        }

        public override DrawStyleCategoryDef DrawStyleCategory
            => DefDatabase<DrawStyleCategoryDef>.GetNamed("Areas");

        /// <summary>
        /// Only in-bounds, standable cells are accepted, so walls and impassable terrain stay out
        /// of the zone.
        /// </summary>
        public override AcceptanceReport CanDesignateCell(IntVec3 c)
        {
            if (!c.InBounds(Map)) return false;
            if (!c.Standable(Map)) return false;
            return true;
        }

        public override void DesignateSingleCell(IntVec3 c)
        {
            // Get or create spectator area
            var area = GetOrCreateArea();
            area[c] = true;
        }

        /// <summary>
        /// Calls GetOrCreateArea to draw the area, so just selecting the tool creates the spectator
        /// area if the map has none.
        /// </summary>
        public override void SelectedUpdate()
        {
            GenUI.RenderMouseoverBracket();
            var area = GetOrCreateArea();
            area.MarkForDraw();
        }

        private Area_Spectator GetOrCreateArea()
        {
            foreach (var area in Map.areaManager.AllAreas)
            {
                if (area is Area_Spectator spectator)
                    return spectator;
            }
            // Create new spectator area
            var newArea = new Area_Spectator(Map.areaManager);
            Map.areaManager.AllAreas.Add(newArea);
            return newArea;
        }
    }
}
