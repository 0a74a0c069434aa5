/*
 * Draws the character panel's arena tab for the selected pawn, and shows it only once that pawn
 * has fought. FillTab wraps DrawGladiatorRecord in a scroll view whose inner height comes from
 * CalculateContentHeight. That method is a separate estimate of the same layout, so the two must
 * change together. DrawGladiatorRecord stacks its sections down a running y offset and ends with
 * progress toward the next tier, using this class's copy of the tier thresholds. It can also open
 * the full record window for the same pawn.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    public class ITab_Gladiator : ITab
    {
        /// <summary>
        /// Fixed tab size; FillTab also derives its content area from it.
        /// </summary>
        private static readonly Vector2 TabSize = new Vector2(500f, 450f);

        // Tier thresholds — must match GladiatorComponent
        private static readonly int[] TierThresholds = { 0, 1, 3, 6, 10, 15 };

        /// <summary>
        /// One progress bar fill per tier, made on first use and kept, so redrawing the tab each
        /// frame makes no new texture.
        /// </summary>
        private static readonly Texture2D[] BarFillTextures = new Texture2D[TierThresholds.Length];

        /// <summary>
        /// Kept per tab instance so the scroll offset persists between frames.
        /// </summary>
        private Vector2 tabScrollPosition = Vector2.zero;

        public ITab_Gladiator()
        {
            size = TabSize;
            labelKey = "RC_GladiatorTabLabel";
        }

        public override bool IsVisible
        {
            get
            {
                // Hidden for non-pawns, pawns without the component, and pawns whose record has no
                // matches yet.
                Pawn pawn = SelPawn;
                if (pawn == null) return false;
                GladiatorComponent comp = pawn.TryGetComp<GladiatorComponent>();
                return comp != null && comp.Record.matchesTotal > 0;
            }
        }

        private Pawn SelPawn => SelThing as Pawn;

        protected override void FillTab()
        {
            Pawn pawn = SelPawn;
            if (pawn == null) return;
            GladiatorComponent comp = pawn.TryGetComp<GladiatorComponent>();
            if (comp == null) return;

            GladiatorRecord record = comp.Record;
            // Leaves a 10 margin on every side, so 500 × 450 becomes 480 × 430.
            Rect contentRect = new Rect(0f, 0f, TabSize.x, TabSize.y).ContractedBy(10f);

            // Estimate content height
            float contentHeight = CalculateContentHeight(record);
            // The inner view is 16 narrower than the visible area to leave room for the scrollbar.
            Rect viewRect = new Rect(0f, 0f, contentRect.width - 16f, contentHeight);

            Widgets.BeginScrollView(contentRect, ref tabScrollPosition, viewRect);
            DrawGladiatorRecord(new Rect(0f, 0f, viewRect.width, contentHeight), pawn, record);
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Sums a fixed height per block plus per-row amounts for the optional rows. If the sum
        /// runs short, the last rows cannot be scrolled into view; if it runs long, blank space is
        /// left at the bottom. For example, three notable names add 24 + 3 × 20 + 4 = 88.
        /// </summary>
        private float CalculateContentHeight(GladiatorRecord record)
        {
            float h = 0f;
            h += 76f;              // pawn name + tier label header + divider
            h += 122f;             // win/loss section
            h += 122f;             // wins by rule section
            h += 122f;             // losses by rule section

            // Notable feats section
            h += 34f;              // divider + section header
            if (record.largestAnimalDefeatedSize > 0f) h += 24f;
            if (record.notableOpponentsDefeated.Count > 0)
            {
                h += 24f;          // notable opponents count row
                h += record.notableOpponentsDefeated.Count * 20f;
                h += 4f;
            }

            // Veteran section
            h += 58f;              // divider + section header + current tier row
            // The next threshold is -1 only at the top tier, where a single max-tier line replaces
            // the count row and bar.
            if (NextTierThreshold(record.veteranTier) > 0) h += 46f; // winsToNextTier + bar
            else h += 24f;
            h += 40f;              // spacing + view full record button
            h += 24f;              // bottom padding

            return h;
        }

        private void DrawGladiatorRecord(Rect rect, Pawn pawn, GladiatorRecord record)
        {
            float x = rect.x;
            float y = rect.y;
            float width = rect.width;

            // ── Header ───────────────────────────────────────────────────
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(x, y, width, 32f), pawn.LabelShortCap);
            y += 36f;

            Text.Font = GameFont.Small;
            // Colors the tier line by tier and resets to white right after, so only this label is
            // tinted.
            GUI.color = ColorFor(record.veteranTier);
            Widgets.Label(new Rect(x, y, width, 24f), record.VeteranTierLabel().ToUpper());
            GUI.color = Color.white;
            y += 28f;

            // ── Divider ──────────────────────────────────────────────────
            DrawDivider(x, y, width);
            y += 12f;

            // ── Win/loss section ──────────────────────────────────────────
            DrawRowHeader(x, y, width, "RC_Tab_WinLoss".Translate());
            y += 22f;
            DrawStatRow(x, y, width, "RC_Tab_TotalRecord".Translate(), record.WinLossString);
            y += 24f;
            DrawStatRow(x, y, width, "RC_Tab_TotalFights".Translate(), record.matchesTotal.ToString());
            y += 24f;
            DrawStatRow(x, y, width, "RC_Tab_OutnumberedFights".Translate(), record.matchesOutnumbered.ToString());
            y += 28f;

            // Wins by rule
            DrawRowHeader(x, y, width, "RC_Tab_WinsByRule".Translate());
            y += 22f;
            DrawStatRow(x, y, width, "RC_Tab_WinsCivilized".Translate(), record.winsCivilized.ToString());
            y += 24f;
            DrawStatRow(x, y, width, "RC_Tab_WinsDowned".Translate(), record.winsDowned.ToString());
            y += 24f;
            DrawStatRow(x, y, width, "RC_Tab_WinsFatal".Translate(), record.winsFatal.ToString());
            y += 28f;

            // Losses by rule
            DrawRowHeader(x, y, width, "RC_Tab_LossesByRule".Translate());
            y += 22f;
            DrawStatRow(x, y, width, "RC_Tab_LossesCivilized".Translate(), record.lossesCivilized.ToString());
            y += 24f;
            DrawStatRow(x, y, width, "RC_Tab_LossesDowned".Translate(), record.lossesDowned.ToString());
            y += 24f;
            DrawStatRow(x, y, width, "RC_Tab_LossesFatal".Translate(), record.lossesFatal.ToString());
            y += 28f;

            // ── Notable feats ─────────────────────────────────────
            DrawDivider(x, y, width);
            y += 12f;
            DrawRowHeader(x, y, width, "RC_Tab_NotableFeats".Translate());
            y += 22f;
            if (record.largestAnimalDefeatedSize > 0f)
            {
                DrawStatRow(x, y, width, "RC_Tab_LargestAnimal".Translate(), record.largestAnimalDefeatedLabel);
                y += 24f;
            }
            if (record.notableOpponentsDefeated.Count > 0)
            {
                DrawStatRow(x, y, width, "RC_Tab_NotableOpponents".Translate(), record.notableOpponentsDefeated.Count.ToString());
                y += 24f;
                foreach (string name in record.notableOpponentsDefeated)
                {
                    GUI.color = new Color(0.8f, 0.8f, 0.8f);
                    Widgets.Label(new Rect(x + 16f, y, width - 16f, 20f), $"· {name}");
                    GUI.color = Color.white;
                    y += 20f;
                }
                y += 4f;
            }

            // ── Veteran progression ───────────────────────────────────
            DrawDivider(x, y, width);
            y += 12f;
            DrawRowHeader(x, y, width, "RC_Tab_VeteranStatus".Translate());
            y += 22f;
            DrawStatRow(x, y, width, "RC_Tab_CurrentTier".Translate(), record.VeteranTierLabel());
            y += 24f;

            // For example, at tier 2 with 4 wins, the threshold for tier 3 is 6 and the row shows
            // "4 / 6".
            int nextThreshold = NextTierThreshold(record.veteranTier);
            if (nextThreshold > 0)
            {
                DrawStatRow(x, y, width, "RC_Tab_WinsToNextTier".Translate(),
                    $"{record.winsTotal} / {nextThreshold}");
                y += 24f;

                // Progress bar
                Rect barRect = new Rect(x, y, width, 14f);
                // The fill is wins divided by the next threshold, clamped to 0..1, so 4 of 6 fills
                // about 0.67. The bar uses the color of the tier being worked toward.
                Widgets.FillableBar(barRect,
                    Mathf.Clamp01((float)record.winsTotal / nextThreshold),
                    BarFillTextures[record.veteranTier + 1] ??=
                        SolidColorMaterials.NewSolidColorTexture(ColorFor(record.veteranTier + 1)));
                y += 22f;
            }
            else
            {
                GUI.color = new Color(1f, 0.85f, 0.2f);
                Widgets.Label(new Rect(x, y, width, 20f), "RC_Tab_MaxTierReached".Translate());
                GUI.color = Color.white;
                y += 24f;
            }

            // View full record button
            y += 8f;
            // The button appears only once the pawn has beaten a notable foe or fought at least 5
            // matches.
            if (record.notableOpponentsDefeated.Count > 0 || record.matchesTotal >= 5)
            {
                if (Widgets.ButtonText(new Rect(x, y, width, 32f), "RC_Tab_ViewFullRecord".Translate()))
                {
                    // The window is given the same record object, so it shows the current values.
                    Find.WindowStack.Add(new Dialog_GladiatorFullRecord(pawn, record));
                }
            }
        }

        private void DrawDivider(float x, float y, float width)
        {
            GUI.color = new Color(1f, 1f, 1f, 0.15f);
            Widgets.DrawLineHorizontal(x, y, width);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a dim, upper-cased caption, then restores the small font and white color; the
        /// caller advances y by 22 afterwards.
        /// </summary>
        private void DrawRowHeader(float x, float y, float width, string label)
        {
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.7f, 0.7f, 0.7f);
            Widgets.Label(new Rect(x, y, width, 20f), label.ToUpper());
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// The label fills the left 60% and the value is right-aligned in the remaining 40%. Anchor
        /// and color are global, so they are restored afterwards or every later label would be
        /// affected.
        /// </summary>
        private void DrawStatRow(float x, float y, float width, string label, string value)
        {
            Widgets.Label(new Rect(x, y, width * 0.6f, 22f), label);
            Text.Anchor = TextAnchor.UpperRight;
            GUI.color = new Color(0.9f, 0.9f, 0.9f);
            Widgets.Label(new Rect(x + width * 0.6f, y, width * 0.4f, 22f), value);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Returns the win count needed for the tier above, or -1 past tier 5; for example, tier 0
        /// gives 1 and tier 4 gives 15.
        /// </summary>
        private int NextTierThreshold(int currentTier)
        {
            int next = currentTier + 1;
            if (next >= TierThresholds.Length) return -1; // max tier
            return TierThresholds[next];
        }

        /// <summary>
        /// Tiers outside 0–5 draw white. The progress bar asks for tier + 1, which reaches at most
        /// 5 because the bar is skipped at the top tier.
        /// </summary>
        private Color ColorFor(int tier)
        {
            switch (tier)
            {
                case 0: return new Color(0.6f, 0.6f, 0.6f); // gray   — Unranked
                case 1: return new Color(0.6f, 0.9f, 0.6f); // lt green — Novice
                case 2: return new Color(0.3f, 0.8f, 0.3f); // green  — Seasoned
                case 3: return new Color(0.2f, 0.6f, 1f);   // blue   — Veteran
                case 4: return new Color(0.8f, 0.4f, 1f);   // purple — Champion
                case 5: return new Color(1f, 0.85f, 0.2f);  // gold   — Legend
                default: return Color.white;
            }
        }
    }
}
