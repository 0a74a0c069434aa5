/*
 * A bell building that starts an arena fight when rung and offers a cancel button while a fight
 * runs. Ringing is refused while a cooldown flag is set, or when the manager reports no rule flag,
 * no hostile participants or unready participants; the first failing reason becomes the disabled
 * text. A successful ring calls BeginAssemble on the map's ArenaManager and sets the cooldown. The
 * cooldown stays set until ResetBell runs and is saved with the game.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace RimColosseum
{
    public class CompBell : ThingComp
    {
        // Cooldown flag - prevents multiple fights stacking
        private bool onCooldown = false;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            ArenaManager.GetInstance(parent.Map)?.RegisterBell(this);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            ArenaManager.GetInstance(previousMap)?.DeregisterBell(this);
            base.PostDestroy(mode, previousMap);
        }

        /// <summary>
        /// Outside Idle the gizmos are a cancel action and a permanently disabled bell, and the
        /// method stops there. In Idle only the ring button is shown, disabled with the block
        /// reason if there is one.
        /// </summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            var manager = ArenaManager.GetInstance(parent.Map);

            // INTERRUPT GIZMO - available in every phase except idle
            if (manager != null && manager.CurrentPhase != ArenaPhase.Idle)
            {
                yield return new Command_Action
                {
                    defaultLabel = "RC_CancelFight".Translate(),
                    defaultDesc = "RC_CancelFightDesc".Translate(),
                    icon = BaseContent.BadTex,
                    action = () => manager.CancelArenaFight()
                };

                // Bell shown as disabled while a fight is under way
                yield return new Command_Action
                {
                    defaultLabel = "RC_BellBusy".Translate(),
                    defaultDesc = "RC_BellBusyDesc".Translate(),
                    icon = BaseContent.BadTex,
                    Disabled = true,
                    disabledReason = "RC_BellBusyDisabled".Translate()
                };
                yield break;
            }

            // Normal idle state gizmo
            var ringGizmo = new Command_Action
            {
                defaultLabel = "RC_RingBell".Translate(),
                defaultDesc = "RC_RingBellDesc".Translate(),
                icon = ContentFinder<Texture2D>.Get("UI/Gizmo/Go"),
                action = () => TryRingBell()
            };

            string blockReason = GetBlockReason();
            if (blockReason != null)
            {
                ringGizmo.Disabled = true;
                ringGizmo.disabledReason = blockReason;
            }

            yield return ringGizmo;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure wins: with the cooldown set, the
        /// message is about the cooldown even if the rule flag is also missing. Returns null when
        /// ringing may go ahead.
        /// </summary>
        private string GetBlockReason()
        {
            if (onCooldown)
                return "RC_BellOnCooldown".Translate();
            var manager = ArenaManager.GetInstance(parent.Map);
            if (manager == null)
                return "RC_BellNoManager".Translate();
            if (!manager.HasValidRuleFlag)
                return "RC_BellNoRuleFlag".Translate();
            if (!manager.HasHostileParticipants)
                return "RC_BellInsufficientParticipants".Translate();
            if (!manager.AllParticipantsFightReady)
                return "RC_BellParticipantsNotReady".Translate();
            return null;
        }

        private void TryRingBell()
        {
            // The checks are repeated on click, so a gizmo built earlier cannot start a fight once
            // its conditions fail.
            string reason = GetBlockReason();
            if (reason != null)
            {
                Messages.Message(reason, parent,
                    MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Ring the bell
            SoundDefOf.Click.PlayOneShotOnCamera();

            var manager = ArenaManager.GetInstance(parent.Map);
            if (manager == null) { Log.Error("[RimColosseum] Manager null in TryRingBell"); return; }

            // The cooldown is set only after BeginAssemble is called. A missing manager returns
            // before either step, which leaves the bell usable.
            manager.BeginAssemble();
            onCooldown = true;
        }

        // Called by ArenaManager when cleanup completes - reset cooldown
        public void ResetBell()
        {
            onCooldown = false;
        }

        /// <summary>
        /// Reports the current phase whenever the cooldown is set or the arena is not idle, before
        /// the rule-flag and participant checks.
        /// </summary>
        public override string CompInspectStringExtra()
        {
            var manager = ArenaManager.GetInstance(parent.Map);
            if (manager == null)
                return "RC_BellNoManager".Translate();
            if (onCooldown || manager.CurrentPhase != ArenaPhase.Idle)
                return "RC_BellInProgress".Translate(manager.CurrentPhase.ToString());
            if (!manager.HasValidRuleFlag)
                return "RC_BellNoRuleFlagInspect".Translate();
            if (!manager.HasHostileParticipants)
                return "RC_BellWaitingInspect".Translate();
            return "RC_BellReadyInspect".Translate();
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref onCooldown, "onCooldown", false);
        }
    }
}
