/*
 * Holds the player options and saves and loads them. The mod constructor registers a single
 * instance, and static properties let other code read the current values without holding a
 * reference.
 */
using RimWorld;
using Verse;

namespace RimColosseum
{
    public class RimColosseumSettings : ModSettings
    {
        // ── Singleton (set in RimColosseumMod ctor) ───────────────────────
        private static RimColosseumSettings _instance;
        /// <summary>
        /// Every static accessor dereferences _instance, so reading any of them before SetInstance
        /// throws a NullReferenceException.
        /// </summary>
        public static ArenaSlotVisibility SlotVisibility => _instance.slotVisibility;
        public static bool GamblingEnabled => _instance.gamblingEnabled;
        public static float SpectatorGambleChance => _instance.spectatorGambleChance;
        public static bool VeteranProgressionEnabled => _instance.veteranProgressionEnabled;
        public static float VeteranBonusScale => _instance.veteranBonusScale;
        public static float CivilizedPainThreshold => _instance.civilizedPainThreshold;
        public static int AssembleTimeoutSeconds => _instance.assembleTimeoutSeconds;
        public static bool ShowPhaseMessages => _instance.showPhaseMessages;
        public static void SetInstance(RimColosseumSettings instance) => _instance = instance;

        // ── Fields ────────────────────────────────────────────────────────
        public ArenaSlotVisibility slotVisibility = ArenaSlotVisibility.BuildMenuOnly;
        public bool gamblingEnabled = true;
        /// <summary>
        /// Fraction from 0 to 1; the settings slider shows it as a percentage.
        /// </summary>
        public float spectatorGambleChance = 0.75f;
        public bool veteranProgressionEnabled = true;
        public float veteranBonusScale = 1.0f;
        /// <summary>
        /// Fraction from 0.1 to 1 when set through the settings slider.
        /// </summary>
        public float civilizedPainThreshold = 0.75f;
        public int assembleTimeoutSeconds = 120;
        public bool showPhaseMessages = true;

        /// <summary>
        /// Each key's default matches the field's initializer, so an option missing from the saved
        /// file loads with the same value a fresh install has.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref slotVisibility, "slotVisibility", ArenaSlotVisibility.BuildMenuOnly);
            Scribe_Values.Look(ref gamblingEnabled, "gamblingEnabled", true);
            Scribe_Values.Look(ref spectatorGambleChance, "spectatorGambleChance", 0.75f);
            Scribe_Values.Look(ref veteranProgressionEnabled, "veteranProgressionEnabled", true);
            Scribe_Values.Look(ref veteranBonusScale, "veteranBonusScale", 1.0f);
            Scribe_Values.Look(ref civilizedPainThreshold, "civilizedPainThreshold", 0.75f);
            Scribe_Values.Look(ref assembleTimeoutSeconds, "assembleTimeoutSeconds", 120);
            Scribe_Values.Look(ref showPhaseMessages, "showPhaseMessages", true);
        }
    }
}
