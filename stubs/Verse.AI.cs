/*
 * Stands in for the host game's API (AI): targets, jobs and their drivers and toils, the host's own
 * job drivers, the path follower and reachability on a breadth-first search, reservations, think
 * nodes and mental states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI
{
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, InterruptOptional, Errored, ErroredPather }
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch }
    public enum Danger { Unspecified, None, Some, Deadly }
    public enum LocomotionUrgency { None, Amble, Walk, Jog, Sprint }
    public enum TargetIndex { None, A, B, C }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }
    public enum RandomSocialMode { Off, Quiet, Normal, SuperActive }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thingInt;
        public bool HasThing => thingInt != null;
        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
        public bool IsValid => thingInt != null || cellInt.IsValid;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);

        /// <summary>Saves the thing by its load id, or else the cell.</summary>
        public static void Look(ref LocalTargetInfo target, string label)
        {
            Thing thing = target.thingInt;
            IntVec3 cell = target.cellInt;
            if (!Scribe.EnterNode(label)) return;
            Scribe_References.Look(ref thing, "thing");
            Scribe_Values.Look(ref cell, "cell", IntVec3.Invalid);
            Scribe.ExitNode();
            if (Scribe.mode == LoadSaveMode.LoadingVars || Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                target = thing != null ? new LocalTargetInfo(thing) : new LocalTargetInfo(cell);
        }
    }

    public class JobDef : Def
    {
        public Type driverClass;
    }

    public class Job : IExposable
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public int count = -1;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;
        public LocomotionUrgency locomotionUrgency = LocomotionUrgency.Jog;
        public bool playerForced;
        public int maxNumMeleeAttacks = int.MaxValue;
        public int maxNumStaticAttacks = int.MaxValue;
        public int startTick = -1;

        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.B ? targetB : targetA;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            LocalTargetInfo.Look(ref targetA, "targetA");
            LocalTargetInfo.Look(ref targetB, "targetB");
            Scribe_Values.Look(ref count, "count", -1);
            Scribe_Values.Look(ref expiryInterval, "expiryInterval", -1);
            Scribe_Values.Look(ref checkOverrideOnExpire, "checkOverrideOnExpire", false);
            Scribe_Values.Look(ref locomotionUrgency, "locomotionUrgency", LocomotionUrgency.Jog);
            Scribe_Values.Look(ref playerForced, "playerForced", false);
            Scribe_Values.Look(ref maxNumMeleeAttacks, "maxNumMeleeAttacks", int.MaxValue);
            Scribe_Values.Look(ref maxNumStaticAttacks, "maxNumStaticAttacks", int.MaxValue);
            Scribe_Values.Look(ref startTick, "startTick", -1);
        }
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def) => new Job { def = def };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public readonly List<Action> preInitActions = new List<Action>();
        public readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public RandomSocialMode socialMode = RandomSocialMode.Normal;
        public bool handlingFacing;

        public void AddPreInitAction(Action action) => preInitActions.Add(action);
        public void AddEndCondition(Func<JobCondition> condition) => endConditions.Add(condition);
    }

    /// <summary>
    /// Runs a job's toils in order: each toil's pre-init and init actions when it starts, then each
    /// tick the job's fail conditions, the toil's end conditions, the expiry, the tick action and
    /// the completion by mode.
    /// </summary>
    public abstract class JobDriver : IExposable
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils = new List<Toil>();
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        private bool ended;

        protected Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        internal void SetupToils()
        {
            failConditions.Clear();
            toils = MakeNewToils().ToList();
            foreach (Toil t in toils) t.actor = pawn;
        }

        public void ReadyForNextToil()
        {
            if (ended) return;
            int index = ++curToilIndex;
            Toil toil = CurToil;
            if (toil == null) { EndJobWith(JobCondition.Succeeded); return; }
            ticksLeftThisToil = toil.defaultDuration;
            foreach (Action pre in toil.preInitActions)
            {
                pre();
                if (ended || curToilIndex != index) return;
            }
            toil.initAction?.Invoke();
            if (ended || curToilIndex != index) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
        }

        internal void DriverTick()
        {
            if (ended) return;
            if (failConditions.Any(f => f())) { EndJobWith(JobCondition.Incompletable); return; }
            Toil toil = CurToil;
            if (toil == null) return;
            foreach (Func<JobCondition> end in toil.endConditions)
            {
                JobCondition result = end();
                if (result != JobCondition.Ongoing) { EndJobWith(result); return; }
            }
            // checkOverrideOnExpire is never read here, so an expired job simply ends as
            // succeeded; when that flag is set, the game first checks whether a better job should
            // take over.
            if (job.expiryInterval > 0 && Find.TickManager.TicksGame - job.startTick >= job.expiryInterval)
            {
                EndJobWith(JobCondition.Succeeded);
                return;
            }
            toil.tickAction?.Invoke();
            if (ended || CurToil != toil) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
            else if (toil.defaultCompleteMode == ToilCompleteMode.PatherArrival)
            {
                if (pawn.pather.Arrived) ReadyForNextToil();
                else if (pawn.pather.Failed) EndJobWith(JobCondition.ErroredPather);
            }
        }

        public void EndJobWith(JobCondition condition)
        {
            // Nothing here starts a next job (see EndCurrentJob), so after this the pawn stays
            // jobless until something else gives it one.
            if (!ended && pawn.jobs.curDriver == this) pawn.jobs.EndCurrentJob(condition, false);
        }

        internal void Cleanup()
        {
            ended = true;
            pawn.Map?.reservationManager.ReleaseAllForJob(pawn, job);
        }

        /// <summary>Rebuilds the toils of a loaded job and carries on in the saved toil, as the host does.</summary>
        internal void ResumeAfterLoad()
        {
            int index = curToilIndex;
            SetupToils();
            curToilIndex = index;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
            Scribe_Values.Look(ref ticksLeftThisToil, "ticksLeftThisToil", 0);
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T driver, Func<bool> condition) where T : JobDriver
        {
            driver.AddFailCondition(condition);
            return driver;
        }

        public static T FailOnDestroyedOrNull<T>(this T driver, TargetIndex ind) where T : JobDriver
        {
            driver.AddFailCondition(() => driver.job.GetTarget(ind).Thing is Thing t ? t.Destroyed : true);
            return driver;
        }
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () => toil.actor.pather.StartPath(toil.actor.jobs.curJob.GetTarget(ind), peMode);
            return toil;
        }
    }

    public class Pawn_JobTracker : IExposable
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Ends the current job, makes the driver from the job def's driver class, asks it for its
        /// reservations (a refusal ends the job) and starts its first toil.
        /// </summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null,
            bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            // jobGiver, resumeCurJobAfterwards and cancelBusyStances are ignored; in the game
            // resumeCurJobAfterwards queues the interrupted job to resume later. A dead or
            // unspawned pawn is left with no job.
            EndCurrentJob(lastJobEndCondition == JobCondition.None ? JobCondition.InterruptForced : lastJobEndCondition, false);
            if (pawn.Dead || !pawn.Spawned) return;
            newJob.startTick = Find.TickManager.TicksGame;
            var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            curJob = newJob;
            curDriver = driver;
            if (!driver.TryMakePreToilReservations(false))
            {
                EndCurrentJob(JobCondition.Incompletable, false);
                return;
            }
            driver.SetupToils();
            driver.ReadyForNextToil();
        }

        /// <summary>Ends the job and frees its reservations; the idle pawn picks its next job on its next tick.</summary>
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            // startNewJob and canReturnToPool are ignored and no next job is started here, whereas
            // the game's tracker finds and starts one at once when startNewJob is true.
            if (curJob == null) return;
            JobDriver driver = curDriver;
            curJob = null;
            curDriver = null;
            driver?.Cleanup();
            pawn.pather.StopDead();
        }

        public void JobTrackerTick() => curDriver?.DriverTick();

        public void ExposeData()
        {
            Scribe_Deep.Look(ref curJob, "curJob");
            Scribe_Deep.Look(ref curDriver, "curDriver");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && curDriver != null)
            {
                curDriver.pawn = pawn;
                curDriver.job = curJob;
                curDriver.ResumeAfterLoad();
            }
        }
    }

    // ── The host's own job drivers ───────────────────────────────────────

    /// <summary>Walks to targetA.</summary>
    public class JobDriver_Goto : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () => pawn.pather.StartPath(job.targetA, PathEndMode.OnCell);
            yield return toil;
        }
    }

    /// <summary>Stands still until the job ends or expires.</summary>
    public class JobDriver_Wait : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { initAction = () => pawn.pather.StopDead(), defaultCompleteMode = ToilCompleteMode.Never };
        }
    }

    /// <summary>Attacks targetA with a verb every so many ticks; stops when the target is down or gone.</summary>
    public abstract class JobDriver_AttackBase : JobDriver
    {
        private int cooldown;
        private int attacks;

        protected abstract int Interval { get; }
        protected abstract int MaxAttacks { get; }
        protected abstract Verb GetVerb();
        protected abstract void Approach(Pawn target);

        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
            toil.tickAction = () =>
            {
                var target = job.targetA.Thing as Pawn;
                if (target == null || !target.Spawned || target.Dead || target.Downed) { EndJobWith(JobCondition.Succeeded); return; }
                Verb verb = GetVerb();
                if (verb == null || pawn.Position.DistanceTo(target.Position) > verb.Range) { Approach(target); return; }
                pawn.pather.StopDead();
                if (--cooldown > 0) return;
                cooldown = Interval;
                if (verb.TryStartCastOn(target) && ++attacks >= MaxAttacks) EndJobWith(JobCondition.Succeeded);
            };
            yield return toil;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref cooldown, "cooldown", 0);
            Scribe_Values.Look(ref attacks, "attacks", 0);
        }
    }

    /// <summary>Walks next to the target and hits it.</summary>
    public class JobDriver_AttackMelee : JobDriver_AttackBase
    {
        /// <summary>
        /// A fixed gap of 60 ticks between hits; in the game the pace comes from the verb's warmup
        /// and cooldown.
        /// </summary>
        protected override int Interval => 60;
        protected override int MaxAttacks => job.maxNumMeleeAttacks;
        protected override Verb GetVerb() => pawn.meleeVerbs.TryGetMeleeVerb(job.targetA.Thing);

        protected override void Approach(Pawn target)
        {
            if (!pawn.pather.Moving) pawn.pather.StartPath(target, PathEndMode.Touch);
        }
    }

    /// <summary>Shoots the target from where the pawn stands.</summary>
    public class JobDriver_AttackStatic : JobDriver_AttackBase
    {
        /// <summary>
        /// A fixed 90 ticks between shots, likewise not taken from the weapon's warmup and cooldown
        /// as in the game.
        /// </summary>
        protected override int Interval => 90;
        protected override int MaxAttacks => job.maxNumStaticAttacks;
        protected override Verb GetVerb() => pawn.equipment.Primary?.GetComp<CompEquippable>()?.PrimaryVerb;
        protected override void Approach(Pawn target) { }
    }

    /// <summary>Walks beside targetA and works on it: filth is cleaned, an item stored, a designated wall mined.</summary>
    public class JobDriver_WorkOnTarget : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = 30 };
            yield return new Toil
            {
                initAction = () =>
                {
                    IntVec3 cell = job.targetA.Cell;
                    if (job.targetA.HasThing)
                    {
                        // A hauled item is only despawned where it lies; the game's haul job
                        // carries it to a storage cell. Filth and other things are destroyed.
                        if (job.def == JobDefOf.HaulToStorage) job.targetA.Thing.DeSpawn();
                        else job.targetA.Thing.Destroy();
                        return;
                    }
                    foreach (Thing wall in cell.GetThingList(pawn.Map).Where(t => t.def.passability == Traversability.Impassable).ToList())
                        wall.Destroy();
                    pawn.Map.mineDesignations.Remove(cell);
                }
            };
        }
    }

    // ── Movement ─────────────────────────────────────────────────────────

    public static class PathFinder
    {
        /// <summary>
        /// A breadth-first search over standable cells, eight ways, to a cell that meets the end
        /// mode: the target cell itself, or for Touch and ClosestTouch any cell beside it. Gives the
        /// cells to walk (empty when already there) or null when none can be reached.
        /// </summary>
        public static List<IntVec3> FindPath(Map map, IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
        {
            // Every standable cell costs the same, and danger, doors and terrain speed play no
            // part, unlike the game's weighted path search; ClosestTouch is handled exactly like
            // Touch.
            if (map == null || !dest.IsValid || !dest.Cell.InBounds(map)) return null;
            IntVec3 goal = dest.Cell;
            bool Done(IntVec3 c) => peMode == PathEndMode.OnCell ? c == goal : c.AdjacentTo8WayOrInside(goal);
            var from = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var queue = new Queue<IntVec3>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                IntVec3 c = queue.Dequeue();
                if (Done(c))
                {
                    var path = new List<IntVec3>();
                    for (IntVec3 p = c; p != start; p = from[p]) path.Add(p);
                    path.Reverse();
                    return path;
                }
                foreach (IntVec3 d in GenAdj.AdjacentCells)
                {
                    IntVec3 n = c + d;
                    if (from.ContainsKey(n) || !n.Standable(map)) continue;
                    from[n] = c;
                    queue.Enqueue(n);
                }
            }
            return null;
        }
    }

    /// <summary>Moves the pawn one cell a tick along its path, following a thing that moves.</summary>
    public class Pawn_PathFollower : IExposable
    {
        private readonly Pawn pawn;
        private List<IntVec3> path;
        private bool moving;
        private LocalTargetInfo destination;
        private PathEndMode peMode;
        private IntVec3 targetCellAtStart;

        public bool Arrived;
        public bool Failed;

        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }

        public bool Moving => moving;

        public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            destination = dest;
            this.peMode = peMode;
            Arrived = Failed = false;
            Repath();
        }

        private void Repath()
        {
            path = PathFinder.FindPath(pawn.Map, pawn.Position, destination, peMode);
            targetCellAtStart = destination.Cell;
            moving = path != null && path.Count > 0;
            Failed = path == null;
            Arrived = path != null && path.Count == 0;
        }

        public void StopDead()
        {
            moving = false;
            path = null;
        }

        public void PatherTick()
        {
            if (!moving) return;
            if (path == null || (destination.HasThing && destination.Cell != targetCellAtStart)) Repath();
            if (!moving) return;
            if (!path[0].Standable(pawn.Map)) { Repath(); return; }
            // One cell a tick whatever the pawn's speed or the terrain; the game moves a pawn by
            // the tick cost of each cell.
            IntVec3 next = path[0];
            path.RemoveAt(0);
            pawn.rotationTracker.FaceTarget(next);
            pawn.Position = next;
            if (path.Count == 0)
            {
                moving = false;
                Arrived = true;
            }
        }

        public void ExposeData()
        {
            LocalTargetInfo.Look(ref destination, "destination");
            Scribe_Values.Look(ref peMode, "peMode", PathEndMode.None);
            Scribe_Values.Look(ref moving, "moving", false);
            // A loaded pawn is not on its map yet: the path is found again on its first tick.
            if (Scribe.mode == LoadSaveMode.LoadingVars) path = null;
        }
    }

    public static class ReachabilityUtility
    {
        /// <summary>
        /// maxDanger is ignored and every call runs a full path search; the game answers from its
        /// region-based reachability data instead.
        /// </summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            pawn.Spawned && PathFinder.FindPath(pawn.Map, pawn.Position, dest, peMode) != null;
    }

    public class ReservationLayerDef : Def { }

    /// <summary>One claimant a target; a job's reservations are freed when it ends.</summary>
    public class ReservationManager
    {
        private readonly List<(Pawn claimant, Job job, LocalTargetInfo target)> reservations =
            new List<(Pawn, Job, LocalTargetInfo)>();

        private static bool Same(LocalTargetInfo a, LocalTargetInfo b) => a.HasThing ? a.Thing == b.Thing : !b.HasThing && a.Cell == b.Cell;

        public bool CanReserve(Pawn claimant, LocalTargetInfo target) =>
            reservations.All(r => r.claimant == claimant || !Same(r.target, target));

        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target)
        {
            if (!CanReserve(claimant, target)) return false;
            reservations.Add((claimant, job, target));
            return true;
        }

        public void ReleaseAllForJob(Pawn claimant, Job job) =>
            reservations.RemoveAll(r => r.claimant == claimant && r.job == job);
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// maxPawns, stackCount and layer are ignored, so every target takes a single claimant; the
        /// game lets a reservation share a target among several pawns or split it by stack count.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            bool ok = p.Map.reservationManager.Reserve(p, job, target);
            if (!ok && errorOnFailed) Log.Error(p.LabelShort + " could not reserve " + target.Cell);
            return ok;
        }

        public static bool CanReserve(this Pawn p, LocalTargetInfo target) => p.Map.reservationManager.CanReserve(p, target);
    }

    // ── Think nodes and mental states ────────────────────────────────────

    public abstract class ThinkNode { }

    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        public Job TryIssueJob(Pawn pawn) => TryGiveJob(pawn);
        protected abstract Job TryGiveJob(Pawn pawn);
    }

    public class MentalStateWorker
    {
        public MentalStateDef def;
        public virtual bool StateCanOccur(Pawn pawn) => true;
    }

    public class MentalStateDef : Def
    {
        public Type stateClass = typeof(MentalState);
        public Type workerClass = typeof(MentalStateWorker);
        private MentalStateWorker workerInt;

        public MentalStateWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (MentalStateWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class MentalState : IExposable
    {
        public Pawn pawn;
        public MentalStateDef def;
        public int age;

        public virtual void MentalStateTick(int delta) { age += delta; }
        public virtual void PostStart(string reason) { }
        public virtual void PostEnd() { }

        public void RecoverFromState()
        {
            if (pawn.MentalState == this) pawn.mindState.mentalStateHandler.Reset();
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref age, "age", 0);
        }
    }

    public class MentalStateHandler : IExposable
    {
        private readonly Pawn pawn;
        private MentalState curStateInt;

        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }

        public MentalState CurState => curStateInt;
        public MentalStateDef CurStateDef => curStateInt?.def;
        public bool InMentalState => curStateInt != null;

        /// <summary>Refused for the dead, a pawn already in a state, or when the def's worker says it cannot occur.</summary>
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false,
            bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null, bool transitionSilently = false,
            bool causedByDamage = false, bool causedByPsycast = false)
        {
            // Of the optional arguments only forced and reason are used; the game also reads the
            // others, for instance transitionSilently to skip the letter or message it sends when
            // a state starts.
            if (pawn.Dead || InMentalState) return false;
            if (!forced && !stateDef.Worker.StateCanOccur(pawn)) return false;
            var state = (MentalState)Activator.CreateInstance(stateDef.stateClass);
            state.pawn = pawn;
            state.def = stateDef;
            curStateInt = state;
            state.PostStart(reason);
            return true;
        }

        /// <summary>Ends the current state and calls its PostEnd.</summary>
        public void Reset()
        {
            MentalState state = curStateInt;
            curStateInt = null;
            state?.PostEnd();
        }

        public void MentalStateHandlerTick() => curStateInt?.MentalStateTick(1);

        public void ExposeData()
        {
            Scribe_Deep.Look(ref curStateInt, "curState");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && curStateInt != null) curStateInt.pawn = pawn;
        }
    }

    public class Pawn_MindState
    {
        public readonly MentalStateHandler mentalStateHandler;
        public Pawn_MindState(Pawn pawn) { mentalStateHandler = new MentalStateHandler(pawn); }
    }
}
