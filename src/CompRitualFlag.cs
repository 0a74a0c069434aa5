/*
 * A ritual flag that allows only one active instance per map. A newly built flag scans every thing
 * on the map, and if any other unconflicted ritual flag exists it marks itself conflicted, plays a
 * reject sound and posts a message. Conflicted flags never register with the ArenaManager. The
 * conflict state is saved, so a loaded flag keeps it without rescanning.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace RimColosseum
{
    public class CompRitualFlag : ThingComp
    {
        private bool isConflicted = false;
        public bool IsConflicted => isConflicted;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            if (!respawningAfterLoad) ValidatePlacement();
            if (!isConflicted) ArenaManager.GetInstance(parent.Map)?.RegisterRitualFlag(this);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            ArenaManager.GetInstance(previousMap)?.DeregisterRitualFlag(this);
            base.PostDestroy(mode, previousMap);
        }

        private void ValidatePlacement()
        {
            // Only unconflicted flags count. A second flag is conflicted, and a third built later
            // also sees the first and is conflicted too.
            foreach (var thing in parent.Map.listerThings.AllThings)
            {
                if (thing == parent) continue;
                var comp = thing.TryGetComp<CompRitualFlag>();
                if (comp != null && !comp.IsConflicted)
                {
                    isConflicted = true;
                    AlertConflict();
                    return;
                }
            }
            isConflicted = false;
        }

        private void AlertConflict()
        {
            SoundDefOf.ClickReject.PlayOneShotOnCamera();
            Messages.Message(
                "RC_RitualFlagConflict".Translate(parent.LabelCap),
                parent, MessageTypeDefOf.RejectInput, false);
        }

        public override string CompInspectStringExtra()
        {
            return isConflicted
                ? "RC_RitualFlagConflictInspect".Translate()
                : "RC_RitualFlagActiveInspect".Translate();
        }

        public override void PostDraw()
        {
            // Visibility is set through alpha only, 1 when shown and 0 when hidden, with a white
            // tint.
            Color color = ArenaVisibility.ShouldShowArenaObjects()
                ? new Color(1f, 1f, 1f, 1f)
                : new Color(1f, 1f, 1f, 0f);

            parent.Graphic.MatSingle.color = color;
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref isConflicted, "isConflicted", false);
        }
    }
}
