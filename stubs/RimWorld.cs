/*
 * Stands in for the host game's API (the game layer): [DefOf] and its binding, the host's DefOf
 * classes, thoughts, traits, skills, titles, training, factions and guest status, mood memories,
 * the work givers of an idle colonist, prison breaks and escapes, build designators and thrown
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute { }

    public static class DefOfHelper
    {
        private static bool binding;

        /// <summary>Sets every static def field of each [DefOf] class to the def of the field's name.</summary>
        public static void RebindAllDefOfs()
        {
            binding = true;
            foreach (Type type in LoadedModManager.AllTypes().Where(t => t.IsDefined(typeof(DefOfAttribute), false)))
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                             .Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                {
                    object def = typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamedSilentFail")
                        .Invoke(null, new object[] { field.Name });
                    if (def == null) Log.Error("Failed to bind " + type.Name + "." + field.Name);
                    field.SetValue(null, def);
                }
            binding = false;
        }

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!binding) Log.Warning("Tried to use an unbound DefOf class " + defOf.Name);
        }
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Goto, Wait_MaintainPosture, AttackMelee, AttackStatic, Clean, HaulToStorage, Mine;
        static JobDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(JobDefOf)); }
    }

    [DefOf]
    public static class SoundDefOf
    {
        public static SoundDef Click, ClickReject, Designate_ZoneAdd, Designate_DragAreaAdd,
            Designate_DragStandard_Changed, Designate_ZoneDelete, Designate_DragAreaDelete;
        static SoundDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(SoundDefOf)); }
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent, PositiveEvent, RejectInput;
        static MessageTypeDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(MessageTypeDefOf)); }
    }

    [DefOf]
    public static class TraitDefOf
    {
        public static TraitDef Greedy, Ascetic;
        static TraitDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(TraitDefOf)); }
    }

    [DefOf]
    public static class TrainableDefOf
    {
        public static TrainableDef Obedience;
        static TrainableDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(TrainableDefOf)); }
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Blunt;
        static DamageDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(DamageDefOf)); }
    }

    public class ThoughtStage
    {
        public string label;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public float durationDays;
        public List<ThoughtStage> stages;
    }

    public class TraitDef : Def { }
    public class TrainableDef : Def { }

    public class Trait
    {
        public TraitDef def;
        public Trait(TraitDef def) { this.def = def; }
    }

    public class TraitSet
    {
        public readonly List<Trait> allTraits = new List<Trait>();
        public void GainTrait(Trait trait) => allTraits.Add(trait);
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
    }

    public class Pawn_StoryTracker
    {
        public readonly TraitSet traits = new TraitSet();
    }

    public class SkillRecord
    {
        public int levelInt;
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
    }

    public class RoyalTitle { }

    public class Pawn_RoyaltyTracker
    {
        private readonly List<RoyalTitle> titles = new List<RoyalTitle>();
        public List<RoyalTitle> AllTitlesForReading => titles;
    }

    public class Pawn_TrainingTracker
    {
        private readonly HashSet<TrainableDef> learned = new HashSet<TrainableDef>();
        public bool HasLearned(TrainableDef td) => learned.Contains(td);
        public void Train(TrainableDef td) => learned.Add(td);
    }

    public class Faction
    {
        /// <summary>
        /// A fixed object made once here; in the game Faction.OfPlayer is looked up in the world's
        /// faction manager.
        /// </summary>
        public static readonly Faction OfPlayer = new Faction("Colony");
        public readonly string name;
        public Faction(string name) { this.name = name; }
    }

    public class Pawn_GuestTracker
    {
        private Faction hostFaction;
        private bool prisoner;
        public bool prisonBreaking;

        public Faction HostFaction => hostFaction;
        public bool IsPrisoner => prisoner;

        /// <summary>Makes the pawn a guest of the host faction, or its prisoner.</summary>
        public void SetGuestStatus(Faction host, bool asPrisoner)
        {
            hostFaction = host;
            prisoner = asPrisoner;
        }
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
    }

    public class MemoryThoughtHandler
    {
        public readonly List<Thought_Memory> Memories = new List<Thought_Memory>();

        /// <summary>
        /// Always appends a new memory in this stub; the game's handler may refuse a thought the
        /// pawn cannot get, or merge it with existing memories of the same def up to that def's
        /// stack limit.
        /// </summary>
        public void TryGainMemory(ThoughtDef def) =>
            Memories.Add(new Thought_Memory { def = def });
    }

    public class ThoughtHandler
    {
        public readonly MemoryThoughtHandler memories = new MemoryThoughtHandler();
    }

    public class Need_Mood
    {
        public readonly ThoughtHandler thoughts = new ThoughtHandler();
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood;
    }

    // ── Work ─────────────────────────────────────────────────────────────

    /// <summary>A work giver that the idle colonist's scan asks about things, then about cells.</summary>
    public abstract class WorkGiver_Scanner
    {
        public virtual IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) { yield break; }
        public virtual IEnumerable<IntVec3> PotentialWorkCellsGlobal(Pawn pawn) { yield break; }
        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
        public virtual Job JobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => JobOnThing(pawn, t, forced) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool HasJobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => JobOnCell(pawn, c, forced) != null;
    }

    public class WorkGiver_CleanFilth : WorkGiver_Scanner
    {
        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) =>
            pawn.Map.listerThings.ThingsInGroup(ThingRequestGroup.Filth);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) =>
            t is Filth && !t.Destroyed && pawn.CanReserve(t) && pawn.CanReach(t, PathEndMode.Touch, Danger.Deadly);

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => JobMaker.MakeJob(JobDefOf.Clean, t);
    }

    /// <summary>Carries loose items off to storage.</summary>
    public class WorkGiver_HaulGeneral : WorkGiver_Scanner
    {
        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) =>
            pawn.Map.listerThings.ThingsInGroup(ThingRequestGroup.HaulableEver);

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) =>
            pawn.CanReserve(t) && pawn.CanReach(t, PathEndMode.Touch, Danger.Deadly)
                ? JobMaker.MakeJob(JobDefOf.HaulToStorage, t) : null;
    }

    /// <summary>Mines out the walls on cells designated for mining.</summary>
    public class WorkGiver_Miner : WorkGiver_Scanner
    {
        public override IEnumerable<IntVec3> PotentialWorkCellsGlobal(Pawn pawn) => pawn.Map.mineDesignations.ToList();

        public override Job JobOnCell(Pawn pawn, IntVec3 c, bool forced = false) =>
            pawn.CanReserve(c) && pawn.CanReach(c, PathEndMode.Touch, Danger.Deadly)
                ? JobMaker.MakeJob(JobDefOf.Mine, c) : null;
    }

    public static class WorkGiverUtility
    {
        public static readonly List<WorkGiver_Scanner> WorkGivers = new List<WorkGiver_Scanner>
        {
            new WorkGiver_CleanFilth(), new WorkGiver_HaulGeneral(), new WorkGiver_Miner()
        };

        /// <summary>The first job any work giver has on a thing or a cell, or null.</summary>
        public static Job ScanForWork(Pawn pawn)
        {
            // Takes the first job found, in list order; the game's idle scan orders work givers by
            // priority and, among the best ones, prefers the closest target.
            foreach (WorkGiver_Scanner giver in WorkGivers)
            {
                foreach (Thing t in giver.PotentialWorkThingsGlobal(pawn))
                    if (giver.HasJobOnThing(pawn, t)) return giver.JobOnThing(pawn, t);
                foreach (IntVec3 c in giver.PotentialWorkCellsGlobal(pawn))
                    if (giver.HasJobOnCell(pawn, c)) return giver.JobOnCell(pawn, c);
            }
            return null;
        }
    }

    public static class PrisonBreakUtility
    {
        public static void StartPrisonBreak(Pawn pawn) => pawn.guest.prisonBreaking = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPrisonBreaking(Pawn pawn) => pawn.guest != null && pawn.guest.prisonBreaking;
    }

    /// <summary>A prison-breaking prisoner runs for the nearest map edge.</summary>
    public class JobGiver_PrisonerEscape : ThinkNode_JobGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Job TryGiveJob(Pawn pawn)
        {
            if (!pawn.IsPrisoner || pawn.Downed || !PrisonBreakUtility.IsPrisonBreaking(pawn)) return null;
            IntVec3 p = pawn.Position, size = pawn.Map.Size;
            // Only the four edge cells on the pawn's own row and column are tried, nearest first
            // by straight-line distance; the game picks an exit spot through its cell finder and
            // marks the job to leave the map on arrival.
            var edges = new[] { new IntVec3(0, 0, p.z), new IntVec3(size.x - 1, 0, p.z), new IntVec3(p.x, 0, 0), new IntVec3(p.x, 0, size.z - 1) };
            IntVec3 exit = edges.Where(c => c.Standable(pawn.Map)).OrderBy(c => c.DistanceTo(p)).FirstOrDefault();
            return exit == p ? null : JobMaker.MakeJob(JobDefOf.Goto, exit);
        }
    }

    // ── Build menu ───────────────────────────────────────────────────────

    public class DesignationCategoryDef : Def
    {
        public List<Type> specialDesignatorClasses = new List<Type>();
        private List<Designator> resolved;

        /// <summary>The special designators, then a build designator for each def in this category.</summary>
        public List<Designator> ResolvedAllowedDesignators => resolved ??=
            specialDesignatorClasses.Select(t => (Designator)Activator.CreateInstance(t))
                .Concat(DefDatabase<ThingDef>.AllDefs.Where(d => d.designationCategory == this)
                    .Select(d => (Designator)new Designator_Build(d)))
                .ToList();
    }

    /// <summary>Places the building at once; construction is not part of the stand-in.</summary>
    public class Designator_Build : Designator
    {
        private readonly BuildableDef entDef;

        public Designator_Build(BuildableDef entDef)
        {
            this.entDef = entDef;
            defaultLabel = entDef.label;
            defaultDesc = entDef.description;
        }

        public BuildableDef PlacingDef => entDef;

        public override AcceptanceReport CanDesignateCell(IntVec3 c) =>
            c.Standable(Map) && !c.GetThingList(Map).Any(t => t.def.category == ThingCategory.Building);

        public override void DesignateSingleCell(IntVec3 c) =>
            GenSpawn.Spawn(ThingMaker.MakeThing((ThingDef)entDef), c, Map);
    }

    public static class MoteMaker
    {
        /// <summary>
        /// Only writes the text and position to the log, ignoring colour and fade time; the game
        /// shows floating text at that spot on the map.
        /// </summary>
        public static void ThrowText(Vector3 loc, Map map, string text, Color color, float timeBeforeStartFadeout = -1f) =>
            Log.Message("[text] " + text + " at " + loc);
    }
}

namespace RimWorld.Planet
{
    /// <summary>The world map's namespace; the mod names it without using a type from it.</summary>
    public static class WorldNamespace { }
}
