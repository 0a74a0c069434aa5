/*
 * A slot building that holds at most one assigned fighter, for a team and mode taken from its def
 * properties. It registers itself with the map's ArenaManager on spawn and deregisters on destroy.
 * The manager is also asked whether a pawn already has another slot, so a pawn is held by only one
 * slot. Assignment goes through a gizmo, shown only while the arena is idle, that either clears
 * the slot or opens a picker dialog, and the assigned pawn is saved by reference.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    public class CompArenaSlot : ThingComp
    {
        /// <summary>
        /// Null when the slot is empty; IsAssigned tests this field.
        /// </summary>
        private Pawn assignedPawn;
        public CompProperties_ArenaSlot Props => (CompProperties_ArenaSlot)props;
        public ArenaTeam Team => Props.team;
        public ArenaSlotMode Mode => Props.mode;
        public Pawn AssignedPawn => assignedPawn;
        public bool IsAssigned => assignedPawn != null;
        private bool forceVisible = false;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            ArenaManager.GetInstance(parent.Map)?.RegisterSlot(this);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            // Deregisters from the manager of previousMap, the map the slot was removed from.
            ArenaManager.GetInstance(previousMap)?.DeregisterSlot(this);
            base.PostDestroy(mode, previousMap);
        }

        /// <summary>
        /// Rejects in this order: a null pawn, an occupied slot, a pawn already held by another
        /// slot, then a dead, downed or mentally broken pawn. Each rejection except the null one
        /// shows a message and returns false. Without a manager the other-slot check is skipped. On
        /// success the pawn is stored and true is returned.
        /// </summary>
        public bool TryAssign(Pawn pawn)
        {
            if (pawn == null) return false;

            // Check if slot already has an occupant
            if (IsAssigned)
            {
                Messages.Message(
                    "RC_SlotAlreadyAssigned".Translate(parent.LabelCap),
                    parent, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            // Check if pawn is already assigned to another slot
            var manager = ArenaManager.GetInstance(parent.Map);
            if (manager != null)
            {
                var existingSlot = manager.FindSlotForPawn(pawn);
                if (existingSlot != null && existingSlot != this)
                {
                    Messages.Message(
                        "RC_PawnAlreadyAssigned".Translate(
                            pawn.LabelShort,
                            existingSlot.parent.LabelCap),
                        parent, MessageTypeDefOf.RejectInput, false);
                    return false;
                }
            }

            // Only block completely incapacitated pawns
            if (pawn.Dead)
            {
                Messages.Message("RC_SlotPawnDead".Translate(pawn.LabelShort),
                    parent, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            if (pawn.Downed)
            {
                Messages.Message("RC_SlotPawnDowned".Translate(pawn.LabelShort),
                    parent, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            if (pawn.InMentalState)
            {
                Messages.Message("RC_SlotPawnMentalState".Translate(pawn.LabelShort),
                    parent, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            assignedPawn = pawn;
            return true;
        }

        public void ClearAssignment() => assignedPawn = null;

        public bool ShouldDraw => ArenaVisibility.ShouldShowArenaObjects();

        /// <summary>
        /// Keeps the material's RGB and sets only its alpha: 1 when ShouldDraw is true and 0
        /// otherwise. A hidden slot becomes fully transparent rather than being skipped.
        /// </summary>
        public override void PostDraw()
        {
            // Get original color
            var originalColor = parent.Graphic.MatSingle.color;
            // Set alpha based on visibility
            float alpha = ShouldDraw ? 1.0f : 0.0f;
            parent.Graphic.MatSingle.color = new Color(
                originalColor.r,
                originalColor.g,
                originalColor.b,
                alpha);
            
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_References.Look(ref assignedPawn, "assignedPawn");
            Scribe_Values.Look(ref forceVisible, "forceVisible", false);
        }

        /// <summary>
        /// Yields nothing unless a manager exists and its phase is Idle, so assignments cannot
        /// change once a fight has begun. One button toggles: it clears an occupied slot or opens
        /// the assign dialog for an empty one.
        /// </summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            var manager = ArenaManager.GetInstance(parent.Map);
            if (manager == null || manager.CurrentPhase != ArenaPhase.Idle)
                yield break;

            yield return new Command_Action
            {
                defaultLabel = IsAssigned ?
                    "RC_ClearSlot".Translate() :
                    "RC_AssignSlot".Translate(),
                defaultDesc = IsAssigned ?
                    "RC_ClearSlotDesc".Translate(assignedPawn?.LabelShort ?? "") :
                    "RC_AssignSlotDesc".Translate(Props.team.ToString()),
                icon = BaseContent.BadTex,
                action = () =>
                {
                    if (IsAssigned)
                        ClearAssignment();
                    else
                        ArenaAssignmentUI.OpenAssignDialog(this);
                }
            };
        }

        /// <summary>
        /// Shows the pawn's short label with team and mode when assigned, otherwise only team and
        /// mode.
        /// </summary>
        public override string CompInspectStringExtra()
        {
            return IsAssigned
                ? "RC_SlotAssignedTo".Translate(
                    assignedPawn.LabelShort,
                    Props.team.ToString(),
                    Props.mode.ToString())
                : "RC_SlotUnassigned".Translate(
                    Props.team.ToString(),
                    Props.mode.ToString());
        }
    }
}
