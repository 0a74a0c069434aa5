/*
 * A drag designator that removes cells from the map's spectator area, taken as the first
 * Area_Spectator in the area list. It never creates an area: when there is none, every cell is
 * rejected and nothing is drawn.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    public class Designator_AreaRemove_Spectator : Designator_Cells
    {
        public Designator_AreaRemove_Spectator()
        {
            defaultLabel = "RC_DesignatorDeleteSpectatorZone".Translate();
            defaultDesc = "RC_DesignatorDeleteSpectatorZoneDesc".Translate();
            icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneDelete", false)
                ?? BaseContent.BadTex;
            soundSucceeded = SoundDefOf.Designate_ZoneDelete;
            soundDragSustain = SoundDefOf.Designate_DragAreaDelete;
            soundDragChanged = SoundDefOf.Designate_DragStandard_Changed;
            useMouseIcon = true;
        }

        public override DrawStyleCategoryDef DrawStyleCategory
            => DefDatabase<DrawStyleCategoryDef>.GetNamed("Areas");

        /// <summary>
        /// Rejects cells not already in the area, so only cells currently in the zone count as
        /// designatable.
        /// </summary>
        public override AcceptanceReport CanDesignateCell(IntVec3 c)
        {
            if (!c.InBounds(Map)) return false;
            var area = GetArea();
            if (area == null) return false;
            if (!area[c]) return false;
            return true;
        }

        public override void DesignateSingleCell(IntVec3 c)
        {
            var area = GetArea();
            if (area != null)
                area[c] = false;
        }

        public override void SelectedUpdate()
        {
            GenUI.RenderMouseoverBracket();
            GetArea()?.MarkForDraw();
        }

        /// <summary>
        /// The same lookup as the add designator, without the creation step; returns null when the
        /// map has no spectator area.
        /// </summary>
        private Area_Spectator GetArea()
        {
            foreach (var area in Map.areaManager.AllAreas)
            {
                if (area is Area_Spectator spectator)
                    return spectator;
            }
            return null;
        }
    }
}
