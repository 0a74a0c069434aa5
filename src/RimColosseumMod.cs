/*
 * Loads the saved settings when the mod is constructed, publishes them through the static
 * accessors on the settings class, and applies every Harmony patch in the assembly. The settings
 * window then draws radio buttons, checkboxes and sliders that write straight into the same
 * settings object. Because the static accessors read that object, changes made here take effect
 * for the rest of the mod as soon as they are drawn.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    public class RimColosseumMod : Mod
    {
        private readonly RimColosseumSettings settings;

        public RimColosseumMod(ModContentPack content) : base(content)
        {
            // SetInstance must run before anything reads the static settings properties, which
            // dereference the stored instance.
            settings = GetSettings<RimColosseumSettings>();
            RimColosseumSettings.SetInstance(settings);

            // PatchAll applies every Harmony-annotated patch class in this assembly under this one
            // id.
            var harmony = new Harmony("com.rimcolosseum.mod");
            harmony.PatchAll();
            Log.Message("[RimColosseum] Initialised. Harmony patches applied.");
        }

        public override string SettingsCategory() => "RC_SettingsCategory".Translate();

        /// <summary>
        /// Called on every frame while the window is open, so each control reads the current value
        /// and writes back the user's change at once.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            // ── Slot visibility ───────────────────────────────────────────
            listing.Label("RC_Settings_SlotVisibility".Translate());
            listing.Gap(4f);
            // RadioButton returns true when clicked, so the chosen option overwrites the field and
            // only one of the three can be selected.
            if (listing.RadioButton("RC_Settings_SlotVisibility_BuildMenuOnly".Translate(),
                                     settings.slotVisibility == ArenaSlotVisibility.BuildMenuOnly))
                settings.slotVisibility = ArenaSlotVisibility.BuildMenuOnly;
            if (listing.RadioButton("RC_Settings_SlotVisibility_AlwaysVisible".Translate(),
                                     settings.slotVisibility == ArenaSlotVisibility.AlwaysVisible))
                settings.slotVisibility = ArenaSlotVisibility.AlwaysVisible;
            if (listing.RadioButton("RC_Settings_SlotVisibility_AlwaysHidden".Translate(),
                                     settings.slotVisibility == ArenaSlotVisibility.AlwaysHidden))
                settings.slotVisibility = ArenaSlotVisibility.AlwaysHidden;

            listing.GapLine();

            // ── Gambling ─────────────────────────────────────────────────
            listing.CheckboxLabeled("RC_Settings_GamblingEnabled".Translate(),
                                    ref settings.gamblingEnabled,
                                    "RC_Settings_GamblingEnabledDesc".Translate());
            // The chance slider is shown only while betting is on; the stored chance is kept when
            // it is hidden.
            if (settings.gamblingEnabled)
            {
                listing.Gap(4f);
                // The fraction is shown as a whole percentage, so 0.75 is displayed as "75".
                listing.Label("RC_Settings_GambleChance".Translate(
                    (settings.spectatorGambleChance * 100f).ToString("F0")));
                settings.spectatorGambleChance = listing.Slider(
                    settings.spectatorGambleChance, 0f, 1f);
            }

            listing.GapLine();

            // ── Veteran ──────────────────────────────────────────────────
            listing.CheckboxLabeled("RC_Settings_VeteranProgressionEnabled".Translate(),
                                    ref settings.veteranProgressionEnabled,
                                    "RC_Settings_VeteranProgressionEnabledDesc".Translate());
            if (settings.veteranProgressionEnabled)
            {
                listing.Gap(4f);
                listing.Label("RC_Settings_VeteranBonusScale".Translate(
                    settings.veteranBonusScale.ToString("F2")));
                // Bonus scale ranges from 0 to 2 and is shown with two decimals.
                settings.veteranBonusScale = listing.Slider(settings.veteranBonusScale, 0f, 2f);
            }

            listing.GapLine();

            // ── Pain threshold ────────────────────────────────────────────
            listing.Label("RC_Settings_CivilizedPainThreshold".Translate(
                (settings.civilizedPainThreshold * 100f).ToString("F0")));
            // The lower bound of 0.1 keeps the pain threshold from being set to zero from this
            // screen.
            settings.civilizedPainThreshold = listing.Slider(
                settings.civilizedPainThreshold, 0.1f, 1f);

            listing.GapLine();

            // ── Assemble timeout ─────────────────────────────────────────
            listing.Label("RC_Settings_AssembleTimeout".Translate(settings.assembleTimeoutSeconds));
            // The cast truncates the slider value, so 119.9 is stored as 119; the range is 30 to
            // 300 seconds.
            settings.assembleTimeoutSeconds = (int)listing.Slider(
                settings.assembleTimeoutSeconds, 30f, 300f);

            listing.GapLine();

            // ── Phase messages ────────────────────────────────────────────
            listing.CheckboxLabeled("RC_Settings_ShowPhaseMessages".Translate(),
                                    ref settings.showPhaseMessages,
                                    "RC_Settings_ShowPhaseMessagesDesc".Translate());

            listing.End();
            // Saves the settings to disk on every call, that is, on every frame the window is
            // drawn.
            settings.Write();
        }
    }
}
