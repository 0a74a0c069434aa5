using System;
using System.IO;
using System.Linq;
using RimColosseum;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RimColosseum.Tests
{
    /// <summary>Loads the mod folder once, as the host does, and gives each test a fresh game and map.</summary>
    public static class TestHost
    {
        public static readonly string ModRoot = FindModRoot();
        public static readonly string SettingsFolder = Path.Combine(Path.GetTempPath(), "rc-tests-" + Environment.ProcessId);
        private static RimColosseumMod mod;

        public static RimColosseumMod Mod
        {
            get
            {
                if (mod != null) return mod;
                Environment.SetEnvironmentVariable(LoadedModManager.SettingsFolderVariable, SettingsFolder);
                mod = LoadedModManager.LoadMod(ModRoot, typeof(RimColosseumMod).Assembly).OfType<RimColosseumMod>().Single();
                return mod;
            }
        }

        /// <summary>Constructs the mod again as the host does, keeping one set of its patches applied.</summary>
        public static RimColosseumMod ConstructMod()
        {
            new HarmonyLib.Harmony("com.rimcolosseum.mod").UnpatchAll("com.rimcolosseum.mod");
            return new RimColosseumMod(Mod.Content);
        }

        /// <summary>Runs body with no settings file for the mod, then removes the one that it wrote.</summary>
        public static void WithoutSettingsFile(Action body)
        {
            string file = LoadedModManager.SettingsFile(Mod.Content.FolderName, nameof(RimColosseumSettings));
            Directory.CreateDirectory(SettingsFolder);
            File.Delete(file);
            try { body(); }
            finally { File.Delete(file); }
        }

        /// <summary>A fresh game and map, with random numbers seeded and no messages from earlier tests.</summary>
        public static Map NewMap(int size = 30)
        {
            RimColosseumSettings.SetInstance(Mod.GetSettings<RimColosseumSettings>());
            Rand.Seed = 1;
            Messages.Lines.Clear();
            Current.Game = new Game();
            return Current.Game.MakeMap(size, size);
        }

        public static Pawn Spawn(Map map, string race, Faction faction, string name, IntVec3 cell)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<ThingDef>.GetNamed(race), faction, name);
            GenSpawn.Spawn(pawn, cell, map);
            return pawn;
        }

        public static T Build<T>(Map map, string defName, IntVec3 cell) where T : ThingComp =>
            ((ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName)), cell, map)).GetComp<T>();

        /// <summary>The comp's action gizmo whose label is the translation of labelKey.</summary>
        public static Command_Action Gizmo(ThingComp comp, string labelKey) =>
            comp.CompGetGizmosExtra().OfType<Command_Action>().Single(g => g.defaultLabel == labelKey.Translate());

        public static Pawn Prisoner(Map map, string name, IntVec3 cell)
        {
            Pawn pawn = Spawn(map, "Human", new Faction("Outlanders"), name, cell);
            pawn.guest.SetGuestStatus(Faction.OfPlayer, true);
            return pawn;
        }

        /// <summary>Drags the mod's spectator designator over the rectangle from (x0, z0) to (x1, z1).</summary>
        public static void DrawSpectatorZone(int x0, int z0, int x1, int z1) =>
            new Designator_AreaAdd_Spectator().DesignateMultiCell(
                from x in Enumerable.Range(x0, x1 - x0 + 1) from z in Enumerable.Range(z0, z1 - z0 + 1) select new IntVec3(x, 0, z));

        public static void Down(Pawn pawn) => pawn.TakeDamage(new DamageInfo(DamageDefOf.Blunt, pawn.health.MaxHitPoints * 0.9f));

        private static string FindModRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "Languages"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
