/*
 * Stands in for the host game's API (UI) with no real screen: every label and control drawn is a
 * line in the frame log, and a control returns the input queued for its label. Windows and their
 * stack, gizmos, the inspect pane and tabs, designators, messages, sounds and placeholder textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Verse.Sound;

namespace Verse
{
    /// <summary>
    /// What was drawn this frame, one line a label or control, and the input waiting for controls:
    /// queued under a control's label and the count of controls with that label drawn before it.
    /// </summary>
    public static class FrameLog
    {
        public static readonly List<string> Lines = new List<string>();
        private static readonly Dictionary<string, int> drawnThisFrame = new Dictionary<string, int>();
        private static readonly Dictionary<(string, int), object> queued = new Dictionary<(string, int), object>();

        public static string Text => string.Join("\n", Lines);

        public static void BeginFrame()
        {
            Lines.Clear();
            drawnThisFrame.Clear();
        }

        public static void Write(string line) => Lines.Add(line);

        /// <summary>Queues input for the control with this label; which picks among several that share it.</summary>
        public static void Queue(string label, object input, int which = 0) => queued[(label, which)] = input;

        internal static bool TryTake(string label, out object input)
        {
            drawnThisFrame.TryGetValue(label, out int n);
            drawnThisFrame[label] = n + 1;
            return queued.Remove((label, n), out input);
        }

        internal static void WriteLabel(string text)
        {
            string style = (Verse.Text.Font != GameFont.Small ? " {" + Verse.Text.Font + "}" : "")
                + (Verse.Text.Anchor != TextAnchor.UpperLeft ? " {" + Verse.Text.Anchor + "}" : "")
                + (GUI.color != Color.white ? " {" + GUI.color + "}" : "");
            Write(text + style);
        }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public static class Widgets
    {
        public const string TextFieldLabel = "TextField";

        /// <summary>
        /// rect is ignored and nothing is drawn; the text goes to the frame log with any font,
        /// anchor or color that differs from the defaults.
        /// </summary>
        public static void Label(Rect rect, string label) => FrameLog.WriteLabel(label);

        /// <summary>
        /// Answers the queued input, not a mouse click as the real Widgets.ButtonText does; rect
        /// and drawBackground are ignored.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true)
        {
            FrameLog.Write("[button] " + label);
            return FrameLog.TryTake(label, out object input) && (bool)input;
        }

        public static string TextField(Rect rect, string text)
        {
            if (FrameLog.TryTake(TextFieldLabel, out object input)) text = (string)input;
            FrameLog.Write("[text field] " + text);
            return text;
        }

        /// <summary>
        /// Empty bodies: the real scroll view clips and moves its contents, while here
        /// scrollPosition never changes.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
        public static void DrawHighlightIfMouseover(Rect rect) { }
        public static void ThingIcon(Rect rect, Thing thing, float alpha = 1f) => FrameLog.Write("[icon] " + thing.LabelCap);
        public static void DrawLineHorizontal(float x, float y, float length) => FrameLog.Write("[line]");

        public static void FillableBar(Rect rect, float fillPercent, Texture2D fillTex) =>
            FrameLog.Write("[bar] " + Mathf.RoundToInt(fillPercent * 100f) + "% " + fillTex.color);
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);

        public static void RenderMouseoverBracket() { }
    }

    public class Listing_Standard
    {
        public const string SliderLabel = "Slider";
        private Rect rect;
        public float CurHeight;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            CurHeight = 0f;
        }

        public void End() { }
        /// <summary>
        /// Each row adds a fixed 24 to CurHeight, where the real Listing_Standard measures the
        /// label's text height.
        /// </summary>
        public void Label(string label) { FrameLog.WriteLabel(label); CurHeight += 24f; }
        public void Gap(float gapHeight = 12f) => CurHeight += gapHeight;
        public void GapLine(float gapHeight = 12f) { FrameLog.Write("[line]"); CurHeight += gapHeight; }

        /// <summary>True when the queued input clicks it.</summary>
        public bool RadioButton(string label, bool active, float tabIn = 0f, string tooltip = null)
        {
            FrameLog.Write((active ? "(*) " : "( ) ") + label);
            CurHeight += 24f;
            return FrameLog.TryTake(label, out object input) && (bool)input;
        }

        /// <summary>A queued click flips the value.</summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            FrameLog.Write((checkOn ? "[x] " : "[ ] ") + label);
            CurHeight += 24f;
            if (FrameLog.TryTake(label, out object input) && (bool)input) checkOn = !checkOn;
        }

        /// <summary>The queued value, kept within the range, or the value given.</summary>
        public float Slider(float val, float min, float max)
        {
            if (FrameLog.TryTake(SliderLabel, out object input)) val = Mathf.Clamp(Convert.ToSingle(input, CultureInfo.InvariantCulture), min, max);
            FrameLog.Write(string.Format(CultureInfo.InvariantCulture, "[slider] {0:0.###} ({1}..{2})", val, min, max));
            CurHeight += 24f;
            return val;
        }
    }

    public abstract class Window
    {
        public bool doCloseX;
        public bool doCloseButton;
        public bool absorbInputAroundWindow;
        public bool forcePause;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        /// <summary>
        /// doCloseSound is ignored; the real Window.Close plays the close sound when it is set.
        /// </summary>
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();

        public Window Top => windows.LastOrDefault();

        public void Add(Window window) => windows.Add(window);
        public bool TryRemove(Window window) => windows.Remove(window);

        /// <summary>One frame: the top window draws its contents inside its margins.</summary>
        public void WindowStackOnGUI()
        {
            // Only the top window is drawn, while the real WindowStack draws every window it
            // holds.
            FrameLog.BeginFrame();
            Window top = Top;
            if (top == null) return;
            FrameLog.Write("[window] " + top.GetType().Name);
            top.DoWindowContents(new Rect(0f, 0f, top.InitialSize.x - 36f, top.InitialSize.y - 36f));
        }
    }

    public class Gizmo
    {
        public bool Disabled;
        public string disabledReason;
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;

        public virtual void ProcessInput() { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput() => action();
    }

    public abstract class InspectTabBase
    {
        public string labelKey;
        public Vector2 size;

        public virtual bool IsVisible => true;
        public string LabelTranslated => labelKey.Translate();
        protected abstract void FillTab();
        public void DoTabGUI() => FillTab();
    }

    public abstract class ITab : InspectTabBase
    {
        protected Thing SelThing => Find.Selector.SingleSelectedThing;
    }

    public static class InspectTabManager
    {
        private static readonly Dictionary<Type, InspectTabBase> sharedInstances = new Dictionary<Type, InspectTabBase>();

        public static InspectTabBase GetSharedInstance(Type tabType)
        {
            if (!sharedInstances.TryGetValue(tabType, out InspectTabBase tab))
                sharedInstances[tabType] = tab = (InspectTabBase)Activator.CreateInstance(tabType);
            return tab;
        }
    }

    /// <summary>The host's inspect pane for a selected thing: its gizmos, its text and its visible tabs.</summary>
    public static class InspectPane
    {
        public static List<Gizmo> Gizmos(Thing thing) => thing.GetGizmos().ToList();

        public static string InspectString(Thing thing) => thing.GetInspectString();

        /// <summary>A click on a gizmo: a disabled one shows its reason instead.</summary>
        public static void Click(Command command)
        {
            if (command.Disabled) Messages.Message(command.disabledReason, MessageTypeDefOf_Host.Rejected);
            else command.ProcessInput();
        }

        public static List<InspectTabBase> VisibleTabs(Thing thing)
        {
            Find.Selector.Select(thing);
            return (thing.def.inspectorTabsResolved ?? new List<InspectTabBase>()).Where(t => t.IsVisible).ToList();
        }

        /// <summary>One frame of a tab: selects the thing and fills the tab when it is visible.</summary>
        public static bool DrawTab(Thing thing, InspectTabBase tab)
        {
            FrameLog.BeginFrame();
            if (!VisibleTabs(thing).Contains(tab)) return false;
            FrameLog.Write("[tab] " + tab.LabelTranslated);
            tab.DoTabGUI();
            return true;
        }
    }

    internal static class MessageTypeDefOf_Host
    {
        public static MessageTypeDef Rejected => DefDatabase<MessageTypeDef>.GetNamedSilentFail("RejectInput");
    }

    public class DrawStyleCategoryDef : Def { }

    public struct AcceptanceReport
    {
        public readonly bool Accepted;

        private AcceptanceReport(bool accepted) { Accepted = accepted; }

        public static implicit operator AcceptanceReport(bool accepted) => new AcceptanceReport(accepted);
        /// <summary>
        /// The reason text is dropped, unlike the real AcceptanceReport, which keeps it as its
        /// Reason.
        /// </summary>
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport(false);
    }

    public abstract class Designator : Command
    {
        public SoundDef soundSucceeded;
        public SoundDef soundDragSustain;
        public SoundDef soundDragChanged;
        public bool useMouseIcon;

        public Map Map => Find.CurrentMap;
        public virtual DrawStyleCategoryDef DrawStyleCategory => null;
        public virtual AcceptanceReport CanDesignateCell(IntVec3 loc) => false;
        public virtual void DesignateSingleCell(IntVec3 c) { }
        public virtual void SelectedUpdate() { }

        /// <summary>Designates each cell the designator accepts, with its success sound when any was.</summary>
        public virtual void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            var accepted = cells.Where(c => CanDesignateCell(c).Accepted).ToList();
            foreach (IntVec3 c in accepted) DesignateSingleCell(c);
            if (accepted.Count > 0) soundSucceeded?.PlayOneShotOnCamera();
        }

        public override void ProcessInput() => Find.DesignatorManager.Select(this);
    }

    public abstract class Designator_Cells : Designator { }

    public class DesignatorManager
    {
        public Designator SelectedDesignator { get; private set; }

        public void Select(Designator d) => SelectedDesignator = d;
        public void Deselect() => SelectedDesignator = null;

        /// <summary>The frame update of the selected tool.</summary>
        public void DesignatorManagerUpdate() => SelectedDesignator?.SelectedUpdate();

        /// <summary>A drag of the selected tool over the rectangle between two corners.</summary>
        public void Drag(IntVec3 a, IntVec3 b)
        {
            if (SelectedDesignator == null) return;
            var cells = new List<IntVec3>();
            for (int z = Math.Min(a.z, b.z); z <= Math.Max(a.z, b.z); z++)
                for (int x = Math.Min(a.x, b.x); x <= Math.Max(a.x, b.x); x++)
                    cells.Add(new IntVec3(x, 0, z));
            SelectedDesignator.DesignateMultiCell(cells);
        }
    }

    [StaticConstructorOnStartup]
    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D();
    }

    /// <summary>Every texture is a blank placeholder.</summary>
    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// Never fails: itemPath and reportFailure are ignored, and any T other than Texture2D
        /// gives null; the real ContentFinder loads the asset and reports an error for a missing
        /// one when reportFailure is set.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true) => new Texture2D() as T;
    }

    public static class SolidColorMaterials
    {
        public static Texture2D NewSolidColorTexture(Color color) => new Texture2D { color = color };
    }

    public class MessageTypeDef : Def { }

    public class LookTargets
    {
        public readonly Thing thing;
        public LookTargets(Thing thing) { this.thing = thing; }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
    }

    public static class Messages
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);

        /// <summary>
        /// Nothing is shown on screen, and lookTargets and historical are ignored; the text is kept
        /// in Lines and logged.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Lines.Add(text);
            Log.Message("[message " + def?.defName + "] " + text);
        }
    }

    public class SoundDef : Def { }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// No sound plays and onlyThisMap is ignored; the def's name is only logged.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) =>
            Log.Message("[sound] " + soundDef?.defName);
    }
}
