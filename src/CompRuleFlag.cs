/*
 * A rule flag that carries the ArenaRule from its def, with only one active rule flag allowed per
 * map. On first spawn it scans every thing on the map. If another unconflicted rule flag exists,
 * it marks itself conflicted, plays a reject sound and posts a message. Only unconflicted flags
 * register with the ArenaManager, and the saved conflict state lets loading skip the scan.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace RimColosseum
{
    public class CompRuleFlag : ThingComp
    {
        private bool isConflicted = false;

        public CompProperties_RuleFlag Props => (CompProperties_RuleFlag)props;
        public bool IsConflicted => isConflicted;

        /// <summary>
        /// Read from the def's properties each time rather than saved per flag.
        /// </summary>
        public ArenaRule Rule => Props.rule;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            if (!respawningAfterLoad)
                ValidatePlacement();
            if (!isConflicted)
                ArenaManager.GetInstance(parent.Map)?.RegisterRuleFlag(this);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            // Deregistration also runs for conflicted flags, which were never registered.
            ArenaManager.GetInstance(previousMap)?.DeregisterRuleFlag(this);
            base.PostDestroy(mode, previousMap);
        }

        private void ValidatePlacement()
        {
            foreach (Thing thing in parent.Map.listerThings.AllThings)
            {
                if (thing == parent) continue;
                var comp = thing.TryGetComp<CompRuleFlag>();
                if (comp != null && !comp.IsConflicted)
                {
                    isConflicted = true;
                    AlertConflict();
                    return;
                }
            }
            isConflicted = false;
        }

        public override string CompInspectStringExtra()
        {
            // The inspect text names the rule only for an active flag.
            return isConflicted
                ? "RC_RuleFlagConflictInspect".Translate()
                : "RC_RuleFlagActiveInspect".Translate(Props.rule.ToString());
        }

        private void AlertConflict()
        {
            SoundDefOf.ClickReject.PlayOneShotOnCamera();
            Messages.Message(
                "RC_RuleFlagConflict".Translate(
                    parent.LabelCap),
                parent, MessageTypeDefOf.RejectInput, false);
        }

        public override void PostDraw()
        {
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
