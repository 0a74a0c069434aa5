/*
 * Stands in for the host game's API (the world): cells, rotations, maps with their thing grid,
 * listers, pawn lists, areas and components, things with comps, the game, its clock and Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is IntVec3 c && c == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);
        public float DistanceTo(IntVec3 b) => Mathf.Sqrt(DistanceToSquared(b));
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string s)
        {
            var p = s.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
        }
    }

    public static class IntVec3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 v) =>
            new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
    }

    public static class GenAdj
    {
        public static bool AdjacentTo8WayOrInside(this IntVec3 me, IntVec3 other) =>
            Math.Abs(me.x - other.x) <= 1 && Math.Abs(me.z - other.z) <= 1;

        public static readonly IntVec3[] AdjacentCells =
        {
            new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1),
            new IntVec3(1, 0, 1), new IntVec3(1, 0, -1), new IntVec3(-1, 0, 1), new IntVec3(-1, 0, -1)
        };
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) =>
            c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        /// <summary>In bounds with no impassable thing (a wall) on the cell.</summary>
        public static bool Standable(this IntVec3 c, Map map) =>
            c.InBounds(map) && !map.thingGrid.ThingsAt(c).Any(t => t.def.passability == Traversability.Impassable);

        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsAt(c);
    }

    public struct Rot4
    {
        private readonly int rot;
        private Rot4(int rot) { this.rot = rot; }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 FromInt(int i) => new Rot4(((i % 4) + 4) % 4);

        public static bool operator ==(Rot4 a, Rot4 b) => a.rot == b.rot;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rot != b.rot;
        public override bool Equals(object obj) => obj is Rot4 r && r == this;
        public override int GetHashCode() => rot;
        public override string ToString() => new[] { "North", "East", "South", "West" }[rot];
    }

    public enum ThingCategory { None, Pawn, Item, Building, Filth }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }
    public enum ThingRequestGroup { Everything, Pawn, BuildingArtificial, Filth, HaulableEver }

    public class RaceProperties
    {
        public bool humanlike;
        public float baseBodySize = 1f;
        /// <summary>Damage of one unarmed hit.</summary>
        public float meleeDamage = 8f;

        public bool Humanlike => humanlike;
        public bool Animal => !humanlike;
    }

    public class BuildingProperties
    {
        public bool isSittable;
    }

    /// <summary>Shared by every thing of a def, as the host shares a def's graphic.</summary>
    public class Graphic
    {
        public Material MatSingle = new Material();
    }

    public class BuildableDef : Def
    {
        public DesignationCategoryDef designationCategory;
    }

    public class ThingDef : BuildableDef
    {
        public Type thingClass;
        public ThingCategory category;
        public RaceProperties race;
        public BuildingProperties building;
        public Traversability passability;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Type> inspectorTabs;
        public List<InspectTabBase> inspectorTabsResolved;
        public int maxHitPoints = 100;
        /// <summary>Damage and range of a weapon's shot; a range past one cell makes it ranged.</summary>
        public float weaponDamage;
        public float weaponRange;
        public Graphic graphic = new Graphic();

        public int BaseMaxHitPoints => maxHitPoints;
        public bool IsRangedWeapon => weaponRange > 1.5f;

        public override void ResolveReferences()
        {
            thingClass ??= category switch
            {
                ThingCategory.Pawn => typeof(Pawn),
                ThingCategory.Building => typeof(Building),
                ThingCategory.Filth => typeof(Filth),
                _ => typeof(ThingWithComps)
            };
            if (category == ThingCategory.Building) building ??= new BuildingProperties();
            if (inspectorTabs != null)
                inspectorTabsResolved = inspectorTabs.Select(InspectTabManager.GetSharedInstance).ToList();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) { this.props = props; }
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual void PostDraw() { }
        public virtual void PostExposeData() { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
        public virtual string CompInspectStringExtra() => null;
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public bool Destroyed;
        public int HitPoints;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private Rot4 rotationInt = Rot4.North;

        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public virtual string Label => def.label ?? def.defName;
        public string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelShort => Label;
        public Graphic Graphic => def.graphic;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual Rot4 Rotation { get => rotationInt; set => rotationInt = value; }

        /// <summary>Setting the position of a spawned thing moves it in the map's thing grid.</summary>
        public IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (value == positionInt) return;
                if (Spawned) mapInt.thingGrid.Deregister(this);
                positionInt = value;
                if (Spawned) mapInt.thingGrid.Register(this);
            }
        }

        public virtual void PostMake() { HitPoints = def.BaseMaxHitPoints; }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.thingGrid.Register(this);
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            if (!Spawned) return;
            mapInt.thingGrid.Deregister(this);
            mapInt.listerThings.AllThings.Remove(this);
            mapInt = null;
        }

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy call returns here silently, while the host logs an error before
            // returning for an already-destroyed thing.
            if (Destroyed) return;
            Map previousMap = mapInt;
            DeSpawn();
            Destroyed = true;
            PostDestroy(mode, previousMap);
        }

        protected virtual void PostDestroy(DestroyMode mode, Map previousMap) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo dinfo)
        {
            if (Destroyed) return;
            ApplyDamage(dinfo);
        }

        protected virtual void ApplyDamage(DamageInfo dinfo)
        {
            // Damage here is only the rounded amount subtracted from hit points, with destruction
            // at zero or below. The host instead routes damage through the damage def's worker and
            // returns a damage result.
            HitPoints -= Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0) Destroy(DestroyMode.KillFinalize);
        }

        public virtual void Tick() { }

        /// <summary>The host's drawing of the thing: one frame-log line at its drawn position.</summary>
        public virtual void Draw()
        {
            FrameLog.Write("[draw] " + LabelCap + " at " + DrawPos + " alpha " + Graphic.MatSingle.color.a);
        }

        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual string GetInspectString() => "";
        public virtual string GetUniqueLoadID() => "Thing_" + def.defName + thingIDNumber;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref rotationInt, "rot", Rot4.North);
            Scribe_Values.Look(ref HitPoints, "health", 0);
        }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => comps;

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
        }

        public void InitializeComps()
        {
            comps = new List<ThingComp>();
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
                comp.Initialize(props);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in comps.ToList()) comp.PostSpawnSetup(respawningAfterLoad);
        }

        protected override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            foreach (ThingComp comp in comps.ToList()) comp.PostDestroy(mode, previousMap);
        }

        public override void Draw()
        {
            base.Draw();
            foreach (ThingComp comp in comps) comp.PostDraw();
        }

        public override IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(c => c.CompGetGizmosExtra());

        public override string GetInspectString() =>
            string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(s => !s.NullOrEmpty()));

        /// <summary>
        /// Saves each comp under its class. Loading makes the def's comps anew and adds a comp of any
        /// other saved class, as comps that the mod added at run time are saved with the thing.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            if (!Scribe.EnterNode("comps")) return;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                foreach (ThingComp comp in comps)
                {
                    Scribe.EnterNode("li");
                    Scribe.curNode.SetAttribute("Class", comp.GetType().FullName);
                    comp.PostExposeData();
                    Scribe.ExitNode();
                }
            }
            else
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
                foreach (var li in Scribe.curNode.ChildNodes.OfType<System.Xml.XmlElement>().ToList())
                {
                    Type type = DirectXmlLoader.FindType(li.GetAttribute("Class"));
                    ThingComp comp = comps.FirstOrDefault(c => c.GetType() == type);
                    if (comp == null)
                    {
                        comp = (ThingComp)Activator.CreateInstance(type);
                        comp.parent = this;
                        comp.props = new CompProperties { compClass = type };
                        comps.Add(comp);
                    }
                    Scribe.EnterElement(li);
                    comp.PostExposeData();
                    Scribe.ExitNode();
                }
            }
            Scribe.ExitNode();
        }
    }

    public class Building : ThingWithComps { }

    public class Filth : Thing { }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = Current.Game.NextThingID();
            Current.Game.allThings.Add(thing);
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    public class ThingGrid
    {
        private readonly Map map;
        private readonly List<Thing>[] cells;

        public ThingGrid(Map map)
        {
            this.map = map;
            cells = new List<Thing>[map.Size.x * map.Size.z];
            for (int i = 0; i < cells.Length; i++) cells[i] = new List<Thing>();
        }

        /// <summary>
        /// An out-of-bounds cell gives a new empty list with no error, so anything added to it is
        /// lost. The host logs an error and returns a shared empty list instead.
        /// </summary>
        public List<Thing> ThingsAt(IntVec3 c) => c.InBounds(map) ? cells[c.z * map.Size.x + c.x] : new List<Thing>();
        public void Register(Thing t) { if (t.Position.InBounds(map)) ThingsAt(t.Position).Add(t); }
        public void Deregister(Thing t) { if (t.Position.InBounds(map)) ThingsAt(t.Position).Remove(t); }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public List<Thing> ThingsInGroup(ThingRequestGroup group) => AllThings.Where(t => group switch
        {
            ThingRequestGroup.Pawn => t is Pawn,
            ThingRequestGroup.BuildingArtificial => t.def.category == ThingCategory.Building,
            ThingRequestGroup.Filth => t is Filth,
            ThingRequestGroup.HaulableEver => t.def.category == ThingCategory.Item,
            _ => true
        }).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }

        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
        public List<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.IsColonist).ToList();
        public List<Pawn> PrisonersOfColony => AllPawnsSpawned.Where(p => p.IsPrisonerOfColony).ToList();
        public List<Pawn> FreeColonistsAndPrisoners => FreeColonists.Concat(PrisonersOfColony).ToList();
        public List<Pawn> PawnsInFaction(Faction faction) => AllPawnsSpawned.Where(p => p.Faction == faction).ToList();
    }

    public class AreaManager
    {
        public readonly Map map;
        public List<Area> areas = new List<Area>();
        private int nextAreaID = 1;

        public AreaManager(Map map) { this.map = map; }
        public List<Area> AllAreas => areas;
        public int NextAreaID() => nextAreaID++;
    }

    public abstract class Area : IExposable, ILoadReferenceable
    {
        public AreaManager areaManager;
        public int ID = -1;
        private bool[] grid;

        protected Area() { }
        protected Area(AreaManager areaManager)
        {
            this.areaManager = areaManager;
            ID = areaManager.NextAreaID();
        }

        public Map Map => areaManager.map;
        private bool[] Grid => grid ??= new bool[Map.Size.x * Map.Size.z];

        public bool this[IntVec3 c]
        {
            get => c.InBounds(Map) && Grid[c.z * Map.Size.x + c.x];
            set { if (c.InBounds(Map)) Grid[c.z * Map.Size.x + c.x] = value; }
        }

        public IEnumerable<IntVec3> ActiveCells
        {
            get
            {
                for (int i = 0; i < Grid.Length; i++)
                    if (Grid[i]) yield return new IntVec3(i % Map.Size.x, 0, i / Map.Size.x);
            }
        }

        public abstract string Label { get; }
        public abstract Color Color { get; }
        public abstract int ListPriority { get; }
        public virtual bool Mutable => false;
        public abstract string GetUniqueLoadID();

        public void MarkForDraw() => FrameLog.Write("[area] " + Label + ": " + ActiveCells.Count() + " cells");

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref ID, "ID", -1);
            string cells = Scribe.mode == LoadSaveMode.Saving ? new string(Grid.Select(b => b ? '1' : '0').ToArray()) : null;
            Scribe_Values.Look(ref cells, "cells");
            if (Scribe.mode == LoadSaveMode.LoadingVars && cells != null) grid = cells.Select(ch => ch == '1').ToArray();
        }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Map
    {
        private readonly IntVec3 size;
        public readonly ThingGrid thingGrid;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly MapPawns mapPawns;
        public readonly AreaManager areaManager;
        public ReservationManager reservationManager = new ReservationManager();
        /// <summary>Cells the player marked to be mined out.</summary>
        public readonly HashSet<IntVec3> mineDesignations = new HashSet<IntVec3>();
        public List<MapComponent> components = new List<MapComponent>();

        public IntVec3 Size => size;

        /// <summary>Makes one of every MapComponent class in the loaded assemblies, as the host does.</summary>
        public Map(int sizeX, int sizeZ)
        {
            size = new IntVec3(sizeX, 1, sizeZ);
            thingGrid = new ThingGrid(this);
            mapPawns = new MapPawns(this);
            areaManager = new AreaManager(this);
            foreach (Type type in LoadedModManager.AllTypes()
                         .Where(t => typeof(MapComponent).IsAssignableFrom(t) && !t.IsAbstract))
                components.Add((MapComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>The host drawing one frame of the map: every spawned thing.</summary>
        public void DrawThings()
        {
            foreach (Thing t in listerThings.AllThings.ToList()) t.Draw();
        }
    }

    public class TickManager
    {
        private int ticksGame;
        public int TicksGame { get => ticksGame; set => ticksGame = value; }

        /// <summary>One game tick: the clock, every spawned pawn, then every map component.</summary>
        public void DoSingleTick()
        {
            ticksGame++;
            foreach (Map map in Current.Game.Maps)
            {
                // Only spawned pawns and map components tick in this stub, so Tick on buildings
                // and other things never runs. The host ticks every thing whose def has a ticker.
                foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
                    if (pawn.Spawned) pawn.Tick();
                foreach (MapComponent comp in map.components.ToList()) comp.MapComponentTick();
            }
        }
    }

    public class Selector
    {
        public Thing SingleSelectedThing;
        public void Select(Thing t) => SingleSelectedThing = t;
    }

    public class Game
    {
        public readonly List<Map> Maps = new List<Map>();
        public readonly List<Thing> allThings = new List<Thing>();
        public readonly TickManager tickManager = new TickManager();
        public readonly WindowStack windowStack = new WindowStack();
        public readonly DesignatorManager designatorManager = new DesignatorManager();
        public readonly Selector selector = new Selector();
        public Map CurrentMap;
        private int nextThingID;

        public int NextThingID() => nextThingID++;

        public Map MakeMap(int sizeX, int sizeZ)
        {
            var map = new Map(sizeX, sizeZ);
            Maps.Add(map);
            CurrentMap ??= map;
            return map;
        }

        public void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++) tickManager.DoSingleTick();
        }
    }

    public static class Current
    {
        private static Game game;
        /// <summary>
        /// Reading Game creates a new Game the first time, or again after it has been set to null.
        /// The host's Current.Game simply returns whatever was set, which can be null.
        /// </summary>
        public static Game Game { get => game ??= new Game(); set => game = value; }
    }

    public static class Find
    {
        public static Map CurrentMap => Current.Game.CurrentMap;
        public static List<Map> Maps => Current.Game.Maps;
        public static TickManager TickManager => Current.Game.tickManager;
        public static WindowStack WindowStack => Current.Game.windowStack;
        public static DesignatorManager DesignatorManager => Current.Game.designatorManager;
        public static Selector Selector => Current.Game.selector;
    }
}
