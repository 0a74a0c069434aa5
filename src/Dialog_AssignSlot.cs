/*
 * Shows a paused, modal picker for one arena slot, listing pawns from the slot's map
 * alphabetically by short label. The window redraws every frame; each time, it rebuilds the
 * candidate list with GetCandidates and applies the search text typed into the same window. A pawn
 * the map's ArenaManager reports as an active participant gets a grey label; every other pawn gets
 * an Assign button. Pressing Assign passes that pawn to the slot's TryAssign and closes the
 * window.
 */
using RimWorld;
using UnityEngine;
using Verse;
using System.Linq;
using System.Collections.Generic;

namespace RimColosseum;

public static class ArenaAssignmentUI
{
    public static void OpenAssignDialog(CompArenaSlot slot)
    {
        Find.WindowStack.Add(new Dialog_AssignSlot(slot));
    }
}

public class Dialog_AssignSlot : Window
{
    private readonly CompArenaSlot slot;
    /// <summary>
    /// Kept as fields because DoWindowContents runs every frame, so the scroll offset and typed
    /// search text must persist between frames.
    /// </summary>
    private Vector2 scrollPosition = Vector2.zero;
    private string searchFilter = "";

    public override Vector2 InitialSize => new Vector2(400f, 500f);

    public Dialog_AssignSlot(CompArenaSlot slot)
    {
        this.slot = slot;
        doCloseX = true;
        doCloseButton = false;
        absorbInputAroundWindow = true;
        forcePause = true;
    }

    public override void DoWindowContents(Rect inRect)
    {
        float curY = inRect.y;

        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inRect.x, curY, inRect.width, 32f), "RC_AssignSlot".Translate() + " — " + slot.Team);
        curY += 36f;

        Text.Font = GameFont.Small;
        Widgets.Label(new Rect(inRect.x, curY, 60f, 24f), "Search:");
        // TextField returns the edited text, so writing it back each frame is what keeps
        // keystrokes.
        searchFilter = Widgets.TextField(new Rect(inRect.x + 64f, curY, inRect.width - 64f, 24f), searchFilter);
        curY += 30f;

        List<Pawn> candidates = GetCandidates();
        if (!searchFilter.NullOrEmpty())
            candidates = candidates.Where(p => p.LabelShortCap.ToLower().Contains(searchFilter.ToLower())).ToList();

        // Rows are 32 high with a 4-pixel gap, so 10 candidates give a 360-high scroll area.
        float height = candidates.Count * 36f;
        Rect outRect = new Rect(inRect.x, curY, inRect.width, inRect.height - curY - 10f);
        // The 16-pixel reduction leaves room for the vertical scrollbar.
        Rect viewRect = new Rect(0f, 0f, outRect.width - 16f, height);

        Widgets.BeginScrollView(outRect, ref scrollPosition, viewRect);
        float rowY = 0f;
        foreach (Pawn pawn in candidates)
        {
            Rect rowRect = new Rect(0f, rowY, viewRect.width, 32f);
            Widgets.DrawHighlightIfMouseover(rowRect);

            Rect iconRect = new Rect(0f, rowY, 32f, 32f);
            Widgets.ThingIcon(iconRect, pawn, 1f);

            Widgets.Label(new Rect(36f, rowY + 6f, viewRect.width - 120f, 24f), pawn.LabelShortCap);

            ArenaManager manager = ArenaManager.GetInstance(slot.parent.Map);
            // With no manager on the map, no pawn counts as in the arena.
            bool inArena = manager != null && manager.IsActiveParticipant(pawn);

            if (inArena)
            {
                GUI.color = Color.gray;
                Widgets.Label(new Rect(viewRect.width - 110f, rowY + 6f, 110f, 24f), "assigned");
                GUI.color = Color.white;
            }
            else
            {
                if (Widgets.ButtonText(new Rect(viewRect.width - 80f, rowY + 4f, 80f, 24f), "Assign"))
                {
                    slot.TryAssign(pawn);
                    Close();
                }
            }

            rowY += 36f;
        }
        Widgets.EndScrollView();
    }

    private List<Pawn> GetCandidates()
    {
        Map map = slot.parent.Map;
        List<Pawn> candidates = new List<Pawn>();
        candidates.AddRange(map.mapPawns.FreeColonists);
        candidates.AddRange(map.mapPawns.PrisonersOfColony);
        candidates.AddRange(map.mapPawns.PawnsInFaction(Faction.OfPlayer).Where(p => p.RaceProps.Animal));
        // Drops the pawn already in this slot so it is not offered again.
        if (slot.IsAssigned)
            candidates.Remove(slot.AssignedPawn);
        return candidates.OrderBy(p => p.LabelShortCap).ToList();
    }
}
