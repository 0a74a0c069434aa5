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

        public static Map NewMap(int size = 30)
        {
            _ = Mod;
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

        private static string FindModRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "Languages"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
