/*
 * Shows a pop-up window with one fighter's complete arena record, read from the GladiatorRecord
 * passed in by the character tab. DoWindowContents lays out the sections top to bottom by
 * advancing a running y offset after each row. The private helpers draw dividers, section headers
 * and three-column stat rows, and each one restores the GUI color and font it changes. The list of
 * notable foes is the only scrolled part, and its scroll offset is kept in a field between frames.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimColosseum
{
    public class Dialog_GladiatorFullRecord : Window
    {
        /// <summary>
        /// The pawn supplies only the name in the title; every number shown comes from record.
        /// </summary>
        private readonly Pawn pawn;
        /// <summary>
        /// Because GladiatorRecord is a class, this is the same object the pawn's component holds,
        /// so each frame draws the current values rather than a copy taken when the window opened.
        /// </summary>
        private readonly GladiatorRecord record;
        public override Vector2 InitialSize => new Vector2(600f, 600f);

        /// <summary>
        /// Kept as a field because DoWindowContents runs every frame; a local would snap the list
        /// back to the top each time.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;

        public Dialog_GladiatorFullRecord(Pawn pawn, GladiatorRecord record)
        {
            this.pawn = pawn;
            this.record = record;
            // The window closes only through the corner X. Clicks outside it are swallowed rather
            // than reaching the map, and the game keeps running while it is open.
            doCloseX = true;
            doCloseButton = false;
            absorbInputAroundWindow = true;
            forcePause = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            float x = inRect.x;
            float y = inRect.y;
            float w = inRect.width;

            // ── Title ─────────────────────────────────────────────────────
            Text.Font = GameFont.Medium;
            // The title row is 36 high; the extra 4 in the step below leaves a gap before the
            // summary.
            Widgets.Label(new Rect(x, y, w, 36f), "RC_FullRecord_Title".Translate(pawn.LabelShortCap));
            y += 40f;

            Text.Font = GameFont.Small;
            // The arguments go in the order matches, wins, losses, tier label, and the
            // translation's placeholders must follow that order.
            Widgets.Label(new Rect(x, y, w, 24f),
                "RC_FullRecord_Summary".Translate(record.matchesTotal, record.winsTotal, record.lossesTotal, record.VeteranTierLabel()));
            y += 28f;

            DrawHorizontalLine(inRect.x, y, w);
            y += 10f;

            // ── Win/loss breakdown ────────────────────────────────────────
            DrawSectionHeader(x, y, w, "RC_FullRecord_WinsBreakdown".Translate());
            y += 24f;
            // The helper returns y already moved past its header and value lines (20 + 38 = 58),
            // so its result replaces y rather than being added to it.
            y = DrawBreakdownRow(x, y, w, "RC_Tab_WinsCivilized".Translate(), record.winsCivilized,
                "RC_Tab_WinsDowned".Translate(), record.winsDowned,
                "RC_Tab_WinsFatal".Translate(), record.winsFatal);
            y += 8f;
            DrawSectionHeader(x, y, w, "RC_FullRecord_LossesBreakdown".Translate());
            y += 24f;
            y = DrawBreakdownRow(x, y, w, "RC_Tab_LossesCivilized".Translate(), record.lossesCivilized,
                "RC_Tab_LossesDowned".Translate(), record.lossesDowned,
                "RC_Tab_LossesFatal".Translate(), record.lossesFatal);
            y += 8f;

            DrawHorizontalLine(inRect.x, y, w);
            y += 10f;

            // ── Special conditions ────────────────────────────────────────
            DrawSectionHeader(x, y, w, "RC_FullRecord_SpecialConditions".Translate());
            y += 24f;
            Widgets.Label(new Rect(x, y, w, 20f), "RC_FullRecord_Outnumbered".Translate(record.matchesOutnumbered));
            y += 22f;
            // A size of 0 means no animal has been beaten yet, so the row is skipped and later
            // sections move up by 22.
            if (record.largestAnimalDefeatedSize > 0f)
            {
                Widgets.Label(new Rect(x, y, w, 20f),
                    "RC_FullRecord_LargestAnimal".Translate(record.largestAnimalDefeatedLabel, record.largestAnimalDefeatedSize.ToString("F1")));
                y += 22f;
            }
            y += 4f;

            DrawHorizontalLine(inRect.x, y, w);
            y += 10f;

            // ── Notable opponents (scrollable list) ───────────────────────
            DrawSectionHeader(x, y, w, "RC_FullRecord_NotableOpponents".Translate(record.notableOpponentsDefeated.Count));
            y += 24f;

            // With no names, a dimmed placeholder is shown and no scroll view is created.
            if (record.notableOpponentsDefeated.Count == 0)
            {
                GUI.color = new Color(0.6f, 0.6f, 0.6f);
                Widgets.Label(new Rect(x, y, w, 20f), "RC_FullRecord_NoNotableOpponents".Translate());
                GUI.color = Color.white;
            }
            else
            {
                // Each name takes a 20-high label plus 2 of spacing, so five names give a 110-high
                // inner view.
                float listHeight = record.notableOpponentsDefeated.Count * 22f;
                // The inner view is 16 narrower than the visible area to leave room for the
                // vertical scrollbar.
                Rect viewRect = new Rect(0f, 0f, w - 16f, listHeight);
                // The visible area takes whatever height is left below the header, less a 10
                // margin; names beyond it are reached by scrolling.
                Rect scrollRect = new Rect(x, y, w, inRect.height - y - 10f);

                Widgets.BeginScrollView(scrollRect, ref scrollPosition, viewRect);
                float entryY = 0f;
                foreach (string name in record.notableOpponentsDefeated)
                {
                    Widgets.Label(new Rect(0f, entryY, viewRect.width, 20f), $"· {name}");
                    entryY += 22f;
                }
                Widgets.EndScrollView();
            }
        }

        // ── Layout helpers ─────────────────────────────────────────────────

        private void DrawHorizontalLine(float x, float y, float width)
        {
            // Draws a faint line at 15% opacity, then resets the color to white so later labels
            // draw normally.
            GUI.color = new Color(1f, 1f, 1f, 0.15f);
            Widgets.DrawLineHorizontal(x, y, width);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a dim, upper-cased caption in the tiny font, then restores the small font and
        /// white color so the caller's next rows are unaffected. The caller advances y by 24
        /// itself.
        /// </summary>
        private void DrawSectionHeader(float x, float y, float width, string label)
        {
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.7f, 0.7f, 0.7f);
            Widgets.Label(new Rect(x, y, width, 20f), label.ToUpper());
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        /// <summary>Draws three stat cells (label above, value below).</summary>
        private float DrawBreakdownRow(float x, float y, float width,
            string label1, int val1,
            string label2, int val2,
            string label3, int val3)
        {
            // Each column gets a third of the width, less 4 as a gutter; a 570-wide row gives 190
            // per column and 186 per label.
            float colW = width / 3f;

            // Column headers
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.65f, 0.65f, 0.65f);
            Widgets.Label(new Rect(x, y, colW - 4f, 18f), label1);
            Widgets.Label(new Rect(x + colW, y, colW - 4f, 18f), label2);
            Widgets.Label(new Rect(x + colW * 2f, y, colW - 4f, 18f), label3);
            GUI.color = Color.white;
            y += 20f;

            // Values
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(x, y, colW - 4f, 34f), val1.ToString());
            Widgets.Label(new Rect(x + colW, y, colW - 4f, 34f), val2.ToString());
            Widgets.Label(new Rect(x + colW * 2f, y, colW - 4f, 34f), val3.ToString());
            Text.Font = GameFont.Small;
            // Advances past the 34-high value line plus 4 of spacing.
            y += 38f;

            return y;
        }

        /// <summary>
        /// Draws the label with the value 18 below the label's top, then restores the small font.
        /// </summary>
        private void DrawStatCell(float x, float y, float width, string label, int value)
        {
            GUI.color = new Color(0.7f, 0.7f, 0.7f);
            Widgets.Label(new Rect(x, y, width, 18f), label);
            GUI.color = Color.white;
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(x, y + 18f, width, 24f), value.ToString());
            Text.Font = GameFont.Small;
        }
    }
}
