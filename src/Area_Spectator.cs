/*
 * A player-drawn map area that marks where spectators go. It lists free seats inside the area
 * nearest first, picks a random reachable standing cell, and collects the spectate job drivers of
 * pawns currently standing on its cells.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    public class Area_Spectator : Area
    {
        public override string Label => "RC_SpectatorZoneLabel".Translate();
        /// <summary>
        /// Light blue, drawn at 40% opacity.
        /// </summary>
        public override Color Color => new Color(0.3f, 0.6f, 1.0f, 0.4f);
        public override int ListPriority => 5000;
        public override string GetUniqueLoadID() => "Area_Spectator_" + ID;
        public override bool Mutable => true;

        public Area_Spectator() { }
        public Area_Spectator(AreaManager areaManager) : base(areaManager) { }

        /// <summary>
        /// Keeps sittable buildings inside the area whose cell is standable and holds no pawn,
        /// ordered by straight-line distance from `from`. The query is lazy and runs again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<Building> AvailableSeats(IntVec3 from)
            => this.Map.listerThings.ThingsInGroup(ThingRequestGroup.BuildingArtificial)
                .OfType<Building>()
                .Where(b => this[b.Position] && b.def.building.isSittable &&
                            GenGrid.Standable(b.Position, Map) &&
                            !b.Position.GetThingList(Map).OfType<Pawn>().Any())
                .OrderBy(b => b.Position.DistanceTo(from));

        public bool TryGetStandCell(Pawn spectator, out IntVec3 cell)
        {
            // The first pass prefers reachable standable cells that no pawn occupies.
            var candidates = this.ActiveCells
                .Where(c => GenGrid.Standable(c, Map) &&
                            !c.GetThingList(Map).OfType<Pawn>().Any() &&
                            spectator.CanReach(c, PathEndMode.OnCell, Danger.None))
                .ToList();

            if (candidates.Count > 0)
            {
                cell = candidates.RandomElement();
                return true;
            }

            // The fallback drops the occupancy check, so a spectator may share a cell with another
            // pawn. A cell must still be reachable, or the method returns false with
            // IntVec3.Invalid.
            var edgeCells = this.ActiveCells
                .Where(c => GenGrid.Standable(c, Map) &&
                            spectator.CanReach(c, PathEndMode.OnCell, Danger.None))
                .ToList();

            if (edgeCells.Count > 0)
            {
                cell = edgeCells.RandomElement();
                return true;
            }

            cell = IntVec3.Invalid;
            return false;
        }

        /// <summary>
        /// Scans every cell of the area, so a spectating pawn standing outside the drawn area is
        /// not counted.
        /// </summary>
        public List<JobDriver_Spectate> ActiveSpectateDrivers()
        {
            var result = new List<JobDriver_Spectate>();
            foreach (var cell in this.ActiveCells)
                foreach (var thing in cell.GetThingList(Map))
                    if (thing is Pawn p && p.jobs?.curDriver is JobDriver_Spectate driver)
                        result.Add(driver);
            return result;
        }

        public override void ExposeData()
        {
            base.ExposeData();
        }
    }
}
