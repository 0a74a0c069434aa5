/*
 * Plays the host's part, and no more, through the stand-in in stubs/: loads the mod folder and
 * constructs the mod, makes a map with a small colony, builds the arena from the mod's own build
 * menu, then does what a player does through the mod's own tools, gizmos and picker, and ticks the
 * game until the match is over. Messages and log lines go to the console as they happen.
 */
using System;
using System.IO;
using System.Linq;
using RimColosseum;
using RimWorld;
using Verse;

public static class Program
{
    public static int Main(string[] args)
    {
        string modRoot = args.Length > 0 ? args[0] : FindModRoot();
        LoadedModManager.LoadMod(modRoot, typeof(RimColosseumMod).Assembly);

        Current.Game = new Game();
        Map map = Current.Game.MakeMap(30, 30);
        Pawn Spawn(string race, Faction faction, string name, int x, int z)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<ThingDef>.GetNamed(race), faction, name);
            GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), map);
            return pawn;
        }
        Spawn("Human", Faction.OfPlayer, "Ana", 4, 20);
        Spawn("Human", Faction.OfPlayer, "Bo", 6, 20);
        Spawn("Human", Faction.OfPlayer, "Cy", 8, 20);
        Pawn prisoner = Spawn("Human", new Faction("Outlanders"), "Eli", 25, 25);
        prisoner.guest.SetGuestStatus(Faction.OfPlayer, true);
        Pawn wolf = Spawn("Wolf", Faction.OfPlayer, "Rex", 20, 3);
        for (int x = 10; x < 13; x++)
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Chair")), new IntVec3(x, 0, 16), map);

        // The player picks the mod's tools from its build menu and drags them over the map.
        var tools = DefDatabase<DesignationCategoryDef>.GetNamed("Arena").ResolvedAllowedDesignators;
        Thing Place(string defName, int x, int z)
        {
            InspectPane.Click(tools.OfType<Designator_Build>().Single(d => d.PlacingDef.defName == defName));
            Find.DesignatorManager.Drag(new IntVec3(x, 0, z), new IntVec3(x, 0, z));
            return new IntVec3(x, 0, z).GetThingList(map).First(t => t.def.defName == defName);
        }
        Thing red = Place("Arena_Slot_Red_Mobile", 10, 10);
        Thing blue = Place("Arena_Slot_Blue_Mobile", 14, 10);
        Place("Arena_RuleFlag_Downed", 2, 2);
        Thing bell = Place("Arena_Bell", 3, 2);
        InspectPane.Click(tools.OfType<Designator_AreaAdd_Spectator>().Single());
        Find.DesignatorManager.Drag(new IntVec3(8, 0, 14), new IntVec3(16, 0, 15));
        Find.DesignatorManager.Deselect();

        Command Gizmo(Thing thing, string labelKey) =>
            InspectPane.Gizmos(thing).OfType<Command>().Single(g => g.defaultLabel == labelKey.Translate());
        void Assign(Thing slot, string name)
        {
            InspectPane.Click(Gizmo(slot, "RC_AssignSlot"));
            FrameLog.Queue(Widgets.TextFieldLabel, name);
            Find.WindowStack.WindowStackOnGUI();
            FrameLog.Queue("Assign", true);
            Find.WindowStack.WindowStackOnGUI();
        }
        Assign(red, "Eli");
        Assign(blue, "Rex");
        Console.WriteLine(InspectPane.InspectString(bell));
        InspectPane.Click(Gizmo(bell, "RC_RingBell"));

        var manager = ArenaManager.GetInstance(map);
        int ticks = 0;
        while (manager.CurrentPhase != ArenaPhase.Idle && ticks < 30000)
        {
            Current.Game.Tick();
            ticks++;
        }
        Console.WriteLine("Ticks run: " + ticks + ", phase: " + manager.CurrentPhase);

        foreach (Pawn fighter in new[] { prisoner, wolf })
            Console.WriteLine(fighter.LabelCap + ": " + InspectPane.InspectString(fighter));
        var tab = prisoner.def.inspectorTabsResolved.OfType<ITab_Gladiator>().Single();
        bool drawn = InspectPane.DrawTab(prisoner, tab);
        Console.WriteLine(FrameLog.Text);
        return ticks > 0 && manager.CurrentPhase == ArenaPhase.Idle && drawn ? 0 : 1;
    }

    private static string FindModRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "Languages"))) dir = dir.Parent;
        return dir.FullName;
    }
}
