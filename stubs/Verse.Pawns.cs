/*
 * Stands in for the host game's API (pawns): the pawn and its trackers, health with hediffs, pain,
 * downed and dead, damage, verbs and equipment, and the idle pawn's own choice of a job.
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
    public class Pawn : ThingWithComps
    {
        public string name;
        private Faction factionInt;
        public Pawn_GuestTracker guest;
        public Pawn_HealthTracker health;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_RoyaltyTracker royalty;
        public Pawn_TrainingTracker training;
        public Pawn_NeedsTracker needs;
        public Pawn_EquipmentTracker equipment;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_MindState mindState;
        public Pawn_RotationTracker rotationTracker;
        public Pawn_MeleeVerbs meleeVerbs;

        public RaceProperties RaceProps => def.race;
        public Faction Faction => factionInt;
        public void SetFaction(Faction faction) => factionInt = faction;
        public bool IsPrisoner => guest != null && guest.IsPrisoner;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction == Faction.OfPlayer;
        public bool IsColonist => factionInt == Faction.OfPlayer && RaceProps.Humanlike && !IsPrisoner;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public MentalState MentalState => mindState.mentalStateHandler.CurState;
        public MentalStateDef MentalStateDef => mindState.mentalStateHandler.CurStateDef;
        public bool InMentalState => mindState.mentalStateHandler.InMentalState;

        public override string Label => name ?? base.Label;
        public override string LabelShort => Label;
        public string LabelShortCap => LabelShort.CapitalizeFirst();

        public override Vector3 DrawPos
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Position.ToVector3Shifted();
        }

        public override void PostMake()
        {
            base.PostMake();
            guest = new Pawn_GuestTracker();
            health = new Pawn_HealthTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower(this);
            mindState = new Pawn_MindState(this);
            rotationTracker = new Pawn_RotationTracker(this);
            meleeVerbs = new Pawn_MeleeVerbs(this);
            needs = new Pawn_NeedsTracker { mood = RaceProps.Humanlike ? new Need_Mood() : null };
            if (RaceProps.Humanlike)
            {
                story = new Pawn_StoryTracker();
                skills = new Pawn_SkillTracker();
                royalty = new Pawn_RoyaltyTracker();
            }
            else training = new Pawn_TrainingTracker();
        }

        public override void DeSpawn()
        {
            pather?.StopDead();
            base.DeSpawn();
        }

        protected override void ApplyDamage(DamageInfo dinfo) => health.ApplyDamage(dinfo);

        /// <summary>A teleported pawn stops its path and, when asked, its job.</summary>
        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            pather.StopDead();
            // The resetTweenedPos argument is ignored here; in the host it snaps the pawn's drawn
            // position to its cell.
            if (endCurrentJob) jobs.EndCurrentJob(JobCondition.InterruptForced);
        }

        public void Kill()
        {
            if (Dead) return;
            health.SetDead();
            jobs.EndCurrentJob(JobCondition.InterruptForced, false);
            mindState.mentalStateHandler.Reset();
            Log.Message(LabelShortCap + " died.");
            DeSpawn();
        }

        /// <summary>
        /// One tick: the path, the job and the mental state; a pawn left with no job then picks one
        /// the host's way: a prisoner checks for an escape, a free colonist scans for work.
        /// </summary>
        public override void Tick()
        {
            if (Dead) return;
            pather.PatherTick();
            jobs.JobTrackerTick();
            if (!Spawned || Dead) return;
            mindState.mentalStateHandler.MentalStateHandlerTick();
            if (jobs.curJob != null || Downed || InMentalState || !Spawned) return;
            Job job = IsPrisoner ? new JobGiver_PrisonerEscape().TryIssueJob(this)
                : IsColonist ? WorkGiverUtility.ScanForWork(this) : null;
            if (job != null) jobs.StartJob(job, JobCondition.InterruptForced);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                foreach (Hediff h in health.hediffSet.hediffs) h.pawn = this;
            if (Scribe.EnterNode("pather")) { pather.ExposeData(); Scribe.ExitNode(); }
            if (Scribe.EnterNode("jobs")) { jobs.ExposeData(); Scribe.ExitNode(); }
            if (Scribe.EnterNode("mentalState")) { mindState.mentalStateHandler.ExposeData(); Scribe.ExitNode(); }
        }
    }

    /// <summary>Makes a pawn of a race for a faction, as the host's pawn generator would.</summary>
    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(ThingDef race, Faction faction, string name)
        {
            // The host generates a pawn from a pawn kind with a random name, traits and gear; this
            // stub makes a bare pawn of the race and sets only the given name and faction.
            var pawn = (Pawn)ThingMaker.MakeThing(race);
            pawn.name = name;
            pawn.SetFaction(faction);
            return pawn;
        }
    }

    public class Pawn_RotationTracker
    {
        private readonly Pawn pawn;
        public Pawn_RotationTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Turns toward the target along the larger axis of the offset.</summary>
        public void FaceTarget(LocalTargetInfo target)
        {
            IntVec3 d = target.Cell - pawn.Position;
            if (d == IntVec3.Zero) return;
            pawn.Rotation = Math.Abs(d.x) > Math.Abs(d.z) ? (d.x > 0 ? Rot4.East : Rot4.West)
                : (d.z > 0 ? Rot4.North : Rot4.South);
        }
    }

    // ── Health ────────────────────────────────────────────────────────────

    public class HediffStage
    {
        public float minSeverity;
        public string label;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 0.5f;
        public List<HediffStage> stages;
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        protected float severityInt;

        public virtual float Severity { get => severityInt; set => severityInt = value; }
        public virtual float PainOffset => 0f;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref severityInt, "severity", 0f);
        }
    }

    /// <summary>An injury: its severity is the hit points it took; its pain is that share of the pawn's total.</summary>
    public class Hediff_Injury : Hediff
    {
        public override float PainOffset => Severity / pawn.health.MaxHitPoints;
    }

    public class Hediff_AddedPart : Hediff { }
    public class Hediff_Implant : Hediff { }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var h = (Hediff)Activator.CreateInstance(def.hediffClass);
            h.def = def;
            h.pawn = pawn;
            h.Severity = def.initialSeverity;
            return h;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public float PainTotal => Mathf.Clamp01(hediffs.Sum(h => h.PainOffset));
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        /// <summary>Pain at or past this share downs the pawn.</summary>
        public const float DownedPainThreshold = 0.8f;

        private readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        private bool dead;

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        public bool Dead => dead;
        public bool Downed => !dead && hediffSet.PainTotal >= DownedPainThreshold;
        public float MaxHitPoints => pawn.def.BaseMaxHitPoints > 0 ? pawn.def.BaseMaxHitPoints : 100f;
        public float HitPoints => MaxHitPoints - hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        internal void SetDead() => dead = true;

        /// <summary>Adds an injury; a pawn newly downed drops its job, one out of hit points dies.</summary>
        public void ApplyDamage(DamageInfo dinfo)
        {
            if (dead || dinfo.Amount <= 0f) return;
            bool wasDowned = Downed;
            Hediff injury = HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Injury"), pawn);
            injury.Severity = dinfo.Amount;
            AddHediff(injury);
            if (HitPoints <= 0f) pawn.Kill();
            else if (!wasDowned && Downed)
            {
                pawn.pather.StopDead();
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, false);
            }
        }
    }

    public class DamageDef : Def { }

    public class BodyPartRecord { }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private readonly DamageDef def;
        private readonly float amount;
        private readonly Thing instigator;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f,
            Thing instigator = null, BodyPartRecord hitPart = null, ThingDef weapon = null,
            SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null)
        {
            // Only the def, amount and instigator are kept here; the armor penetration, angle, hit
            // part, weapon, category and intended target are dropped, unlike in the host, where
            // they are stored.
            this.def = def;
            this.amount = amount;
            this.instigator = instigator;
        }

        public DamageDef Def => def;
        public float Amount => amount;
        public Thing Instigator => instigator;
    }

    // ── Verbs and equipment ──────────────────────────────────────────────

    /// <summary>One way to attack; a cast in range hits the target at once through TakeDamage.</summary>
    public abstract class Verb
    {
        public Pawn caster;

        public abstract float Range { get; }
        public abstract float Damage { get; }

        public virtual bool Available() => caster != null && caster.Spawned && !caster.Dead && !caster.Downed;

        public bool TryStartCastOn(LocalTargetInfo castTarg, bool surpriseAttack = false, bool canHitNonTargetPawns = true)
        {
            Thing target = castTarg.Thing;
            if (!Available() || target == null || !target.Spawned) return false;
            if (caster.Position.DistanceTo(target.Position) > Range) return false;
            caster.rotationTracker.FaceTarget(target);
            target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, Damage, instigator: caster));
            return true;
        }
    }

    public class Verb_MeleeAttack : Verb
    {
        public override float Range => 1.5f;
        public override float Damage => caster.RaceProps.meleeDamage;
    }

    public class Verb_Shoot : Verb
    {
        public ThingWithComps weapon;
        public override float Range => weapon.def.weaponRange;
        public override float Damage => weapon.def.weaponDamage;
    }

    public class CompEquippable : ThingComp
    {
        public Pawn Holder;
        /// <summary>
        /// Every read builds a new verb here, while the host keeps one verb per weapon in a verb
        /// tracker.
        /// </summary>
        public Verb PrimaryVerb => new Verb_Shoot { caster = Holder, weapon = parent };
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        private ThingWithComps primary;

        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public ThingWithComps Primary => primary;

        public void AddEquipment(ThingWithComps eq)
        {
            // An earlier primary is replaced without a message here; the host logs an error when a
            // pawn already holds a primary.
            eq.DeSpawn();
            primary = eq;
            CompEquippable comp = eq.GetComp<CompEquippable>();
            if (comp != null) comp.Holder = pawn;
        }
    }

    public class Pawn_MeleeVerbs
    {
        private readonly Pawn pawn;
        public Pawn_MeleeVerbs(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// The target is ignored and a new fist attack is built on each call; the host chooses
        /// among the pawn's available melee verbs.
        /// </summary>
        public Verb TryGetMeleeVerb(Thing target) => new Verb_MeleeAttack { caster = pawn };
    }
}
