/*
 * Holds one pawn's arena history as plain data: public counters, feat fields and the stored tier.
 * ExposeData writes each of these under a fixed key. All changes to the counters come from the
 * gladiator component; the only logic here turns the tier into a label and formats wins and
 * losses.
 */
using System.Collections.Generic;
using Verse;

namespace RimColosseum
{
    /// <summary>
    /// Per-pawn gladiator combat history. Embedded inside GladiatorComponent as
    /// a ThingComp on the Pawn, serialized with PostExposeData.
    /// </summary>
    public class GladiatorRecord : IExposable
    {
        // Win/loss summary
        public int winsTotal = 0;
        public int lossesTotal = 0;

        // Win/loss by rule
        public int winsCivilized = 0;
        public int winsDowned   = 0;
        public int winsFatal    = 0;
        public int lossesCivilized = 0;
        public int lossesDowned    = 0;
        public int lossesFatal     = 0;

        // Fight counts
        public int matchesTotal = 0;
        public int matchesOutnumbered = 0;

        // Notable feats
        public float largestAnimalDefeatedSize = 0f;
        /// <summary>
        /// Paired with the size above; stays empty until an animal is beaten.
        /// </summary>
        public string largestAnimalDefeatedLabel = "";
        /// <summary>Names (LabelShort) of notable Humanlike opponents defeated.</summary>
        public List<string> notableOpponentsDefeated = new List<string>();

        // Veteran progression — tier 0 = unranked, 1–5 ascending
        public int veteranTier = 0;

        /// <summary>
        /// The same value as matchesTotal under another name.
        /// </summary>
        public int TotalFights => matchesTotal;
        /// <summary>
        /// For example, 7 wins and 2 losses give "7W / 2L".
        /// </summary>
        public string WinLossString => string.Format("{0}W / {1}L", winsTotal, lossesTotal);

        public string VeteranTierLabel()
        {
            // Tiers 0 to 5 match the indexes of the threshold tables; any other value falls to the
            // unknown label.
            switch (veteranTier)
            {
                case 0: return "RC_VeteranTier_None".Translate();
                case 1: return "RC_VeteranTier_Novice".Translate();
                case 2: return "RC_VeteranTier_Seasoned".Translate();
                case 3: return "RC_VeteranTier_Veteran".Translate();
                case 4: return "RC_VeteranTier_Champion".Translate();
                case 5: return "RC_VeteranTier_Legend".Translate();
                default: return "RC_VeteranTier_Unknown".Translate();
            }
        }

        public void ExposeData()
        {
            // These keys must stay unchanged, or existing saves load the affected fields as the
            // default given in the third argument.
            Scribe_Values.Look(ref winsTotal, "winsTotal", 0);
            Scribe_Values.Look(ref lossesTotal, "lossesTotal", 0);
            Scribe_Values.Look(ref winsCivilized, "winsCivilized", 0);
            Scribe_Values.Look(ref winsDowned, "winsDowned", 0);
            Scribe_Values.Look(ref winsFatal, "winsFatal", 0);
            Scribe_Values.Look(ref lossesCivilized, "lossesCivilized", 0);
            Scribe_Values.Look(ref lossesDowned, "lossesDowned", 0);
            Scribe_Values.Look(ref lossesFatal, "lossesFatal", 0);
            Scribe_Values.Look(ref matchesTotal, "matchesTotal", 0);
            Scribe_Values.Look(ref matchesOutnumbered, "matchesOutnumbered", 0);
            Scribe_Values.Look(ref largestAnimalDefeatedSize, "largestAnimalDefeatedSize", 0f);
            Scribe_Values.Look(ref largestAnimalDefeatedLabel, "largestAnimalDefeatedLabel", "");
            // Names are stored as plain values, one entry per string.
            Scribe_Collections.Look(ref notableOpponentsDefeated, "notableOpponentsDefeated", LookMode.Value);
            Scribe_Values.Look(ref veteranTier, "veteranTier", 0);
        }
    }
}
