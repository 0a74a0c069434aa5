/*
 * Runs one arena match per map as a tick-driven state machine: MapComponentTick dispatches on
 * currentPhase, and each Begin method sets the next phase, starts its timer and issues jobs. Setup
 * comps register slots, flags and bells here, and BeginAssemble copies the assigned slots into
 * team lists and allParticipants, picks spectators and rolls wagers. During Fight, defeated pawns
 * leave the team lists, and CheckVictory ends the fight once one team remains. Resolution pays
 * wagers and updates careers from participantSlots and defeatedBy, then ResetState returns to
 * Idle. Team lists, slot things, defeats, last attackers and the participant registry are saved,
 * and FinalizeInit rebuilds the slot comps from the slot things.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimColosseum
{
    /// <summary>
    /// Match owner. A MapComponent that holds match state, runs the phase
    /// dispatcher and drives every transition (assemble -&gt; escort -&gt;
    /// delay -&gt; fight -&gt; excitement -&gt; cooldown -&gt; resolution).
    /// </summary>
    public class ArenaManager : MapComponent
    {
        // ---- PHASE DURATION CONSTANTS ----
        private const int DelayTicks          = 480;   // 8 seconds
        /// <summary>
        /// ExcitementTicks also sizes the victor freeze (480 + 240 = 720 ticks) and the length of
        /// the spectator jumps.
        /// </summary>
        private const int ExcitementTicks     = 480;   // 8 seconds
        private const int CooldownTicks       = 120;   // 2 seconds
        /// <summary>
        /// Besides delaying eliminations, this 120-tick value is the period TickFight uses for
        /// spectator job refresh and prisoner slot checks.
        /// </summary>
        private const int FightStartGraceTicks = 120;  // 2s before elimination checks begin
        /// <summary>
        /// Used as one second of ticks in several places: the idle validation period, the Fight
        /// target refresh, the minimum Assemble and Escort wait, the prisoner wait expiry, and the
        /// seconds-to-ticks factor for the assemble timeout.
        /// </summary>
        private const int TargetRefreshInterval = 60;  // 1 second

        /// <summary>
        /// Returns null when map is null; otherwise returns whatever ArenaManager component the map
        /// holds.
        /// </summary>
        public static ArenaManager GetInstance(Map map) => map?.GetComponent<ArenaManager>();

        public ArenaManager(Map map) : base(map)
        {
        }

        // ---------- Match state ----------

        private ArenaPhase   currentPhase   = ArenaPhase.Idle;
        /// <summary>
        /// Slot buildings keyed by pawn. This is the saved form of participantSlots, whose comps
        /// are rebuilt from these things on load. Only ResetState clears it; BuildParticipantLists
        /// does not.
        /// </summary>
        private Dictionary<Pawn, Thing> participantSlotThings = new Dictionary<Pawn, Thing>();
        /// <summary>
        /// Counts ticks since Fight began; all periodic Fight work is keyed to this counter rather
        /// than to the game clock.
        /// </summary>
        private int          fightElapsedTicks = 0;  // time-based elimination grace
        /// <summary>
        /// Filled in BuildParticipantLists and emptied by ResetState. Unlike allParticipants,
        /// elimination never removes entries, so it still answers for pawns that were knocked out.
        /// </summary>
        private HashSet<Pawn> eventParticipantRegistry = new HashSet<Pawn>();  // permanent event participation tracking
        public ArenaPhase CurrentPhase => currentPhase;
        private ArenaRule    activeRule     = ArenaRule.Civilized;
        private bool         ritualModeActive = false;
        /// <summary>
        /// Null until a winner is recorded. It stays null at resolution when the match ends without
        /// one, and the wager and message steps both accept that.
        /// </summary>
        private ArenaTeam?   matchWinner    = null;
        private int          phaseTicksRemaining = 0;
        /// <summary>
        /// Maps each attacker to the losers credited to it at elimination; UpdateGladiatorRecords
        /// reads it as each fighter's defeats.
        /// </summary>
        private Dictionary<Pawn, List<Pawn>> defeatedBy = new Dictionary<Pawn, List<Pawn>>();
        /// <summary>
        /// Maps each victim to its most recent attacker. Every new hit overwrites the entry, so
        /// credit goes to whoever struck last.
        /// </summary>
        private Dictionary<Pawn, Pawn> lastAttackerMap = new Dictionary<Pawn, Pawn>();

        public ArenaRule ActiveRule            => activeRule;
        public bool      RitualModeActive      => ritualModeActive;

        /// <summary>
        /// Records that attacker hit victim. Called from Patch_DamageApplied.
        /// Only tracks attacks between active participants.
        /// </summary>
        public void RecordAttack(Pawn attacker, Pawn victim)
        {
            if (attacker == null || victim == null) return;
            // Both sides must still be in allParticipants. Hits by or on an eliminated pawn, a
            // spectator or an outsider leave the record unchanged.
            if (!IsActiveParticipant(attacker)) return;
            if (!IsActiveParticipant(victim)) return;
            lastAttackerMap[victim] = attacker;
        }

        // ---------- Setup state ----------

        private readonly List<CompArenaSlot> registeredSlots     = new List<CompArenaSlot>();
        /// <summary>
        /// Only one rule flag is active at a time; RegisterRuleFlag decides which one is kept.
        /// </summary>
        private CompRuleFlag  activeRuleFlag                    = null;
        private CompRitualFlag activeRitualFlag                 = null;
        private readonly List<CompBell> registeredBells = new List<CompBell>();

        /// <summary>
        /// Team lists shrink as pawns are eliminated, so by Excitement they hold only survivors.
        /// CheckVictory reads whether each one is empty.
        /// </summary>
        private List<Pawn> redTeam   = new List<Pawn>();
        private List<Pawn> blueTeam  = new List<Pawn>();
        private List<Pawn> whiteTeam = new List<Pawn>();
        /// <summary>
        /// Every pawn still fighting, across all teams; elimination removes a pawn from this list
        /// and from its team list together.
        /// </summary>
        private List<Pawn> allParticipants = new List<Pawn>();
        /// <summary>
        /// Live slot comps keyed by pawn. Elimination does not remove entries, so at resolution
        /// this still describes the starting lineup.
        /// </summary>
        private readonly Dictionary<Pawn, CompArenaSlot> participantSlots = new Dictionary<Pawn, CompArenaSlot>();
        /// <summary>
        /// Pawns from FreeColonistsAndPrisoners who are not fighting, fixed at BeginAssemble.
        /// </summary>
        private List<Pawn> spectators = new List<Pawn>();
        /// <summary>
        /// Counts toward the next 60-tick idle check and is reset to 0 each time the check runs.
        /// </summary>
        private int idleValidationTicker = 0;

        public bool HasValidRuleFlag
        {
            // False both when no flag is registered and when the registered flag reports a
            // conflict.
            get { return activeRuleFlag != null && !activeRuleFlag.IsConflicted; }
        }

        public bool HasHostileParticipants
        {
            get
            {
                // Counts assigned slots rather than built teams, so this works while Idle, before
                // any lists exist. It needs two different teams, or at least two White slots
                // because White fighters oppose each other. For example, Red 2 with White 1 is
                // hostile, but Red 3 alone is not.
                int redCount   = registeredSlots.Count(s => s.Team == ArenaTeam.Red   && s.IsAssigned);
                int blueCount  = registeredSlots.Count(s => s.Team == ArenaTeam.Blue  && s.IsAssigned);
                int whiteCount = registeredSlots.Count(s => s.Team == ArenaTeam.White && s.IsAssigned);
                if (redCount   > 0 && blueCount > 0) return true;
                if (redCount   > 0 && whiteCount > 0) return true;
                if (blueCount  > 0 && whiteCount > 0) return true;
                if (whiteCount >= 2) return true;
                return false;
            }
        }

        /// <summary>
        /// False once a pawn is eliminated, because EliminatePawn removes it from allParticipants.
        /// </summary>
        public bool IsActiveParticipant(Pawn pawn) => allParticipants.Contains(pawn);

        public ArenaTeam? GetParticipantTeam(Pawn pawn)
        {
            // Eliminated pawns are gone from every team list, so they get null, the same as
            // non-participants.
            if (redTeam.Contains(pawn))   return ArenaTeam.Red;
            if (blueTeam.Contains(pawn))  return ArenaTeam.Blue;
            if (whiteTeam.Contains(pawn)) return ArenaTeam.White;
            return null;
        }

        public List<Pawn> GetAllActiveParticipants()
        {
            // Returns a copy, so callers can iterate it while EliminatePawn changes the underlying
            // list.
            return new List<Pawn>(allParticipants);
        }

        public void RegisterSlot(CompArenaSlot slot)
        {
            // Registering the same slot twice has no effect.
            if (!registeredSlots.Contains(slot)) registeredSlots.Add(slot);
        }

        public void DeregisterSlot(CompArenaSlot slot)
        {
            registeredSlots.Remove(slot);
        }

        public void RegisterRuleFlag(CompRuleFlag flag)
        {
            // The first flag is kept. A later flag replaces it only when the current one reports a
            // conflict.
            if (activeRuleFlag == null || activeRuleFlag.IsConflicted)
                activeRuleFlag = flag;
        }

        public void DeregisterRuleFlag(CompRuleFlag flag)
        {
            // Only the active flag clears the field; deregistering any other flag leaves it in
            // place.
            if (activeRuleFlag == flag)
                activeRuleFlag = null;
        }

        public void RegisterRitualFlag(CompRitualFlag flag)
        {
            // The first registered ritual flag is kept, and its presence alone switches the next
            // match into ritual mode.
            if (activeRitualFlag == null) activeRitualFlag = flag;
        }

        public void DeregisterRitualFlag(CompRitualFlag flag)
        {
            if (activeRitualFlag == flag) activeRitualFlag = null;
        }

        public void RegisterBell(CompBell bell)
        {
            if (!registeredBells.Contains(bell)) registeredBells.Add(bell);
        }

        public void DeregisterBell(CompBell bell)
        {
            registeredBells.Remove(bell);
        }

        private Area_Spectator SpectatorArea
        {
            get
            {
                // Uses the first Area_Spectator in the map's area list, or null when there is
                // none. Every spectator and celebration step returns early on null.
                if (map?.areaManager == null) return null;
                foreach (var area in map.areaManager.AllAreas)
                    if (area is Area_Spectator sa) return sa;
                return null;
            }
        }

        public bool WasRegisteredParticipant(Pawn pawn)
        {
            // True for any pawn placed in the current match, including those already eliminated.
            // It becomes false again after ResetState.
            return eventParticipantRegistry.Contains(pawn);
        }

        /// <summary>
        /// Average position of all active participants, or IntVec3.Zero when there are none.
        /// </summary>
        public IntVec3 ParticipantCenter
        {
            get
            {
                // Integer average with truncation, on x and z only. For example, x positions 10
                // and 13 give 23 / 2 = 11. Callers treat IntVec3.Zero as meaning there is no
                // center.
                if (!allParticipants.Any()) return IntVec3.Zero;
                int sumX = 0;
                int sumZ = 0;
                foreach (var pawn in allParticipants)
                {
                    sumX += pawn.Position.x;
                    sumZ += pawn.Position.z;
                }
                return new IntVec3(sumX / allParticipants.Count, 0, sumZ / allParticipants.Count);
            }
        }

        // ---------- Phase transitions ----------

        public void BeginAssemble()
        {
            if (currentPhase != ArenaPhase.Idle)
            {
                Log.Warning("[RimColosseum] BeginAssemble called outside Idle phase.");
                return;
            }

            // Reads the rule directly from the registered flag, so a rule flag must be registered
            // before this is called. The rule and ritual mode stay fixed for the whole match from
            // here on.
            activeRule = activeRuleFlag.Rule;
            ritualModeActive = activeRitualFlag != null;

            // Participants are built before spectators because BuildSpectatorList excludes pawns
            // already in allParticipants. Wagers come after both, since they roll on the teams and
            // iterate the spectators.
            BuildParticipantLists();
            BuildSpectatorList();
            foreach (Pawn spectator in spectators) spectator.TryGetComp<DeltaWagerComponent>()?.ResetWager();

            SetPhase(ArenaPhase.Assemble);
            DispatchAssembleJobs();
            RollSpectatorWagers();
        }

        /// <summary>
        /// Sends spectators to their seats or stand cells in the spectator area.
        /// </summary>
        private void BeginEscort()
        {
            // Entered once every participant is on its slot or has been teleported there.
            // Spectators are dispatched here, and TickEscort moves on after 60 ticks without
            // waiting for them to arrive.
            SetPhase(ArenaPhase.Escort);
            DispatchSpectatorJobs();
        }

        private void BeginDelay()
        {
            SetPhase(ArenaPhase.Delay);
            // MapComponentTick counts this down by one per tick, and BeginFight runs when it
            // reaches zero.
            phaseTicksRemaining = DelayTicks; // 8 seconds
            FreezeCombatants();
        }

        /// <summary>
        /// Freezes all combatants at their slots with a wait job that lasts
        /// through the delay and turns them toward the participant center.
        /// </summary>
        private void FreezeCombatants()
        {
            foreach (var pawn in allParticipants)
            {
                // Runs again every 30 game ticks during Delay, so a pawn that drops its wait job
                // gets a new one.
                if (pawn.Dead || pawn.Downed) continue;
                pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);

                Job freeze = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
                // 540 ticks, so the wait outlasts the 480-tick delay even when it is set on the
                // first tick. The repeated freezes replace it anyway.
                freeze.expiryInterval    = DelayTicks + 60; // Delay + small buffer
                freeze.checkOverrideOnExpire = false;
                pawn.jobs.StartJob(freeze, JobCondition.InterruptForced,
                    null, resumeCurJobAfterwards: false, cancelBusyStances: true);

                // Face toward arena center
                IntVec3 center = ParticipantCenter;
                // Skipped when the center is Zero, which ParticipantCenter returns for an empty
                // list.
                if (center != IntVec3.Zero)
                    pawn.rotationTracker.FaceTarget(center);
            }
        }

        private void BeginFight()
        {
            // Immobile participants get no combat state in ApplyCombatStates, and
            // LockImmobilePawns then holds them with a long wait job.
            SetPhase(ArenaPhase.Fight);
            ApplyCombatStates();
            LockImmobilePawns();
        }

        /// <summary>
        /// Applies a long wait job to immobile participants to prevent wandering
        /// and combat-pathing.
        /// </summary>
        private void LockImmobilePawns()
        {
            foreach (var pawn in allParticipants)
            {
                if (GetParticipantSlotMode(pawn) != ArenaSlotMode.Immobile) continue;
                Job lockJob = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
                // 99999 ticks is about 28 minutes of game time at 60 ticks per second.
                // EnforcePinnedPositions re-creates the job if it ends.
                lockJob.expiryInterval      = 99999;
                lockJob.checkOverrideOnExpire = false;
                pawn.jobs.StartJob(lockJob, JobCondition.InterruptForced,
                    null, resumeCurJobAfterwards: false, cancelBusyStances: true);
            }
        }

        private void BeginExcitement()
        {
            SetPhase(ArenaPhase.Excitement);
            phaseTicksRemaining = ExcitementTicks; // 8 seconds
            // The intense celebration uses severity 1.0; BeginCooldown later sends 0.4.
            TriggerSpectatorCelebration(intense: true);
            FreezeAndFaceParticipants();
            StartExcitementJumps();
        }

        private void StartExcitementJumps()
        {
            // Participant jumps
            foreach (var pawn in allParticipants)
            {
                if (pawn.Dead) continue;
                // Fighters jump for 120 ticks at a low height, while the crowd below jumps for 480
                // ticks at 0.95.
                PawnJumpHandler.StartJump(pawn, durationTicks: 120, intensity: 0.15f);
            }

            // Spectator jumps
            Area_Spectator sa = SpectatorArea;
            if (sa == null) return;
            // Every non-dead pawn standing on a spectator area cell jumps, whether or not it is in
            // the spectators list, and this includes animals.
            foreach (var cell in sa.ActiveCells)
            {
                foreach (var thing in cell.GetThingList(map))
                {
                    if (thing is Pawn specPawn && !specPawn.Dead)
                        PawnJumpHandler.StartJump(specPawn, ExcitementTicks, 0.95f);
                }
            }
        }

        /// <summary>
        /// Freezes victor combatants and makes them face the crowd.
        /// </summary>
        private void FreezeAndFaceParticipants()
        {
            foreach (var pawn in allParticipants)
            {
                if (pawn.Dead || pawn.Downed) continue;
                pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);

                Job freeze = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
                // 720 ticks, so the wait lasts past the 480-tick excitement.
                // ReenforceVictorPositions re-creates it for pawns that lose it.
                freeze.expiryInterval    = ExcitementTicks + 240;
                freeze.checkOverrideOnExpire = false;
                pawn.jobs.StartJob(freeze, JobCondition.InterruptForced,
                    null, resumeCurJobAfterwards: false, cancelBusyStances: true);

                // Face south towards the spectator area
                pawn.Rotation = Rot4.South;
            }
        }

        private void BeginCooldown()
        {
            SetPhase(ArenaPhase.Cooldown);
            phaseTicksRemaining = CooldownTicks;
            // Cooldown runs 120 ticks. Participant jumps stop here, but spectator jumps are not
            // stopped until ResetState calls StopAll.
            TriggerSpectatorCelebration(intense: false);

            // End participant jumps
            foreach (var p in allParticipants) PawnJumpHandler.StopJump(p);
        }

        private void BeginResolution()
        {
            // Order matters. Wagers, records and messages read matchWinner, participantSlots,
            // spectators and defeatedBy, and ReleaseAllPawns walks the lists, so all of them must
            // run before ResetState clears everything.
            SetPhase(ArenaPhase.Resolution);
            ApplyGamblingResults();
            UpdateGladiatorRecords();
            SendResolutionMessage();
            ReleaseAllPawns();
            ResetState();
        }

        private void TickIdleValidation()
        {
            // While Idle, the check below runs only once per 60 ticks.
            idleValidationTicker++;
            if (idleValidationTicker < TargetRefreshInterval) return;
            idleValidationTicker = 0;

            foreach (var slot in registeredSlots)
            {
                if (!slot.IsAssigned) continue;
                var pawn = slot.AssignedPawn;
                // Frees slots whose pawn is gone, dead or downed. The message is shown only when a
                // pawn object is still known.
                if (pawn == null || pawn.Dead || pawn.Downed)
                {
                    slot.ClearAssignment();
                    if (pawn != null)
                    {
                        Messages.Message("RC_SlotAutoCleared".Translate(pawn.LabelShort), MessageTypeDefOf.NeutralEvent);
                    }
                }
            }
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();
            // The jump animation advances every tick in every phase, so jumps started in
            // Excitement keep moving through Cooldown.
            PawnJumpHandler.Tick();
            // Visibility is checked every 10 game ticks regardless of phase.
            if (Find.TickManager.TicksGame % 10 == 0) UpdateArenaObjectVisibility();

            switch (currentPhase)
            {
                case ArenaPhase.Idle:
                    TickIdleValidation();
                    break;
                case ArenaPhase.Assemble:
                    TickAssemble();
                    break;
                case ArenaPhase.Escort:
                    TickEscort();
                    break;
                case ArenaPhase.Delay:
                    // Keyed to the game clock, not the phase timer. Every 30 ticks, the freeze and
                    // the prisoner checks are reapplied to undo any job change.
                    if (Find.TickManager.TicksGame % 30 == 0)
                    {
                        FreezeCombatants();
                        SuppressPrisonerMovement();
                    }
                    // Pre-decrement: a timer of 480 reaches 0 on the 480th tick of Delay, when
                    // BeginFight runs.
                    if (--phaseTicksRemaining <= 0) BeginFight();
                    break;
                case ArenaPhase.Fight:
                    TickFight();
                    break;
                case ArenaPhase.Excitement:
                    // Every 60 game ticks, spectators are put back into spectate jobs and
                    // survivors back into their wait.
                    if (Find.TickManager.TicksGame % TargetRefreshInterval == 0)
                    {
                        EnforceSpectatorJobs();
                        ReenforceVictorPositions();
                    }
                    // BeginCooldown resets phaseTicksRemaining, so the next countdown starts
                    // fresh.
                    if (--phaseTicksRemaining <= 0) BeginCooldown();

                    break;
                case ArenaPhase.Cooldown:
                    // After 120 ticks, resolution runs and the manager returns to Idle within the
                    // same tick.
                    if (--phaseTicksRemaining <= 0) BeginResolution();
                    break;
            }
        }

        /// <summary>
        /// Re-applies wait jobs to victor combatants who have lost them.
        /// </summary>
        private void ReenforceVictorPositions()
        {
            foreach (var pawn in allParticipants)
            {
                if (pawn.Dead || pawn.Downed) continue;

                // Pawns still walking to their slot keep that job.
                if (pawn.jobs?.curDriver is JobDriver_GoToSlot) continue;

                // Any job other than the posture wait is ended and replaced.
                if (pawn.jobs?.curJob?.def != JobDefOf.Wait_MaintainPosture)
                {
                    pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);

                    Job freeze = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
                    // Expiry is the remaining excitement plus 120 ticks; for example, with 300
                    // ticks left it becomes 420.
                    freeze.expiryInterval    = phaseTicksRemaining + 120;
                    freeze.checkOverrideOnExpire = false;
                    pawn.jobs.StartJob(freeze, JobCondition.InterruptForced,
                        null, resumeCurJobAfterwards: false, cancelBusyStances: true);

                    pawn.Rotation = Rot4.South;
                }
            }
        }

        /// <summary>
        /// Evaluates arena object visibility while a spectator area exists.
        /// </summary>
        private void UpdateArenaObjectVisibility()
        {
            Area_Spectator sa = SpectatorArea;
            if (sa == null) return;
            ArenaVisibility.ShouldShowArenaObjects();
        }

        private void TickAssemble()
        {
            // Shares assembleElapsedTicks with Escort; the counter is zeroed on leaving each
            // phase.
            assembleElapsedTicks++;
            // No slot check happens for the first 60 ticks, which gives the walk and haul jobs
            // time to start.
            if (assembleElapsedTicks < assembleMinTicks) return;

            SuppressPrisonerMovement();
            // Requires an exact cell match, while pawns with no slot entry count as arrived.
            bool allAtSlots = allParticipants.All(p => PawnAtSlot(p));

            if (allAtSlots)
            {
                assembleElapsedTicks = 0;
                BeginEscort();
            }
            else
            {
                // The timeout setting is in seconds and is multiplied by 60 ticks, so 30 seconds
                // gives 1800 ticks. Elapsed ticks include the first 60 waited above.
                int timeoutTicks = RimColosseumSettings.AssembleTimeoutSeconds * TargetRefreshInterval;
                if (assembleElapsedTicks >= timeoutTicks)
                {
                    assembleElapsedTicks = 0;
                    Log.Warning("[RimColosseum] Assemble timeout.");
                    // Participants still off their slot are teleported, except those on Immobile
                    // slots, and Escort then begins.
                    ForceParticipantsToSlots();
                    BeginEscort();
                }
            }
        }

        /// <summary>
        /// Keeps prisoner participants at their slots: those away from their
        /// slot get a forced walk back, those beside it a short wait job.
        /// </summary>
        private void SuppressPrisonerMovement()
        {
            foreach (var pawn in allParticipants)
            {
                // Applies only to prisoners that are alive, not downed and have a slot.
                if (!pawn.IsPrisoner) continue;
                if (pawn.Dead || pawn.Downed) continue;

                if (!participantSlots.TryGetValue(pawn, out CompArenaSlot slot)) continue;

                // Being within one cell of the slot, in any of 8 directions, or on it counts as in
                // place.
                if (!GenAdj.AdjacentTo8WayOrInside(pawn.Position, slot.parent.Position))
                {
                    // A walk already headed to this slot is left alone so it is not restarted on
                    // every call.
                    if (pawn.jobs?.curJob?.def == JobDefOf.Goto && pawn.jobs.curJob.targetA.Cell == slot.parent.Position) continue;
                    Job walk = JobMaker.MakeJob(JobDefOf.Goto, slot.parent.Position);
                    walk.locomotionUrgency  = LocomotionUrgency.Walk;
                    walk.playerForced       = true;
                    // The walk ends after 40 ticks, and the next call issues a new one if the
                    // prisoner is still away.
                    walk.expiryInterval     = 40;
                    walk.checkOverrideOnExpire = false;
                    pawn.jobs.StartJob(walk, JobCondition.InterruptForced,
                        null, resumeCurJobAfterwards: false, cancelBusyStances: true);
                    continue;
                }

                // A pawn already waiting or walking keeps its job; anything else is replaced with
                // a 60-tick wait.
                if (pawn.jobs?.curJob?.def != JobDefOf.Wait_MaintainPosture && pawn.jobs?.curJob?.def != JobDefOf.Goto)
                {
                    Job wait = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
                    wait.expiryInterval = TargetRefreshInterval;
                    wait.checkOverrideOnExpire = false;
                    pawn.jobs.StartJob(wait, JobCondition.InterruptForced,
                        null, resumeCurJobAfterwards: false, cancelBusyStances: true);
                }
            }
        }

        /// <summary>
        /// Shared by Assemble and Escort as the elapsed counter for the phase.
        /// </summary>
        private int assembleElapsedTicks = 0;
        /// <summary>
        /// Both the first Assemble check and the length of Escort are 60 ticks.
        /// </summary>
        private int assembleMinTicks = TargetRefreshInterval;
        /// <summary>
        /// Pinned and Immobile positions are enforced every 3 fight ticks.
        /// </summary>
        private const int FightPhaseEnforcementInterval = 3; // 0.05 seconds during Fight

        private void ForceParticipantsToSlots()
        {
            foreach (var pawn in allParticipants)
            {
                if (!participantSlots.TryGetValue(pawn, out CompArenaSlot slot)) continue;
                // Immobile slots are skipped here; EnforcePinnedPositions places their pawns once
                // Fight starts.
                if (slot.Mode == ArenaSlotMode.Immobile) continue;
                if (pawn.Position == slot.parent.Position) continue;
                if (!pawn.Spawned || pawn.Dead) continue;

                // Pathing stops before the move. Then Notify_Teleported and ending the job drop
                // the old path and whatever job was under way.
                pawn.pather?.StopDead();
                pawn.Position = slot.parent.Position;
                pawn.Notify_Teleported(true, true);
                pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);
            }
        }

        private bool PawnAtSlot(Pawn pawn)
        {
            // Pawns without a slot entry count as arrived, so they never block the move to Escort.
            if (!participantSlots.TryGetValue(pawn, out CompArenaSlot slot)) return true;
            return pawn.Position == slot.parent.Position;
        }

        public ArenaSlotMode GetParticipantSlotMode(Pawn pawn)
        {
            if (participantSlots.TryGetValue(pawn, out CompArenaSlot slot))
                return slot.Mode;
            // Pawns with no slot default to Mobile, so they get a combat state and are never
            // pinned.
            return ArenaSlotMode.Mobile;
        }

        private void TickEscort()
        {
            // Escort lasts 60 ticks, and prisoners are kept at their slots meanwhile.
            assembleElapsedTicks++;
            SuppressPrisonerMovement();
            if (assembleElapsedTicks >= assembleMinTicks)
            {
                assembleElapsedTicks = 0;
                BeginDelay();
            }
        }

        private void TickFight()
        {
            fightElapsedTicks++;

            // Grace period before elimination checks
            if (fightElapsedTicks > FightStartGraceTicks)
            {
                // Eliminations start on tick 121 of Fight. Before that no one is removed, not even
                // the dead.
                EliminateDefeatedParticipants();
            }

            // Periodic spectator job refresh
            if (fightElapsedTicks % FightStartGraceTicks == 0)
            {
                // Runs every 120 ticks, starting at tick 120.
                EnforceSpectatorJobs();
            }

            // Fatal attack-everything: ensure all participants have a combat state and valid jobs.
            if (activeRule == ArenaRule.Fatal)
            {
                // Under Fatal, every tick reapplies a combat state to each living participant that
                // lacks one, including Immobile pawns that ApplyCombatStates skipped.
                foreach (var pawn in allParticipants)
                {
                    if (pawn.Dead) continue;
                    string stateName = pawn.MentalStateDef?.defName;
                    if (stateName != "ArenaBerserk" && stateName != "ArenaAnimalCombat")
                    {
                        if (pawn.RaceProps.Animal)
                            TryApplyAnimalCombatState(pawn);
                        else
                            TryApplyBerserkState(pawn);
                    }
                }
            }

            if (fightElapsedTicks % FightPhaseEnforcementInterval == 0)
            {
                EnforcePinnedPositions();
            }

            // Periodic forced target refresh
            if (fightElapsedTicks % TargetRefreshInterval == 0)
            {
                ForceAllTargetRefresh();
            }

            // Deadlock detection
            if (fightElapsedTicks > 6000)
            {
                // After 6000 ticks (100 seconds), the deadlock check runs every tick until the
                // fight ends.
                CheckForDeadlock();
                // Once the deadlock check has ended the fight, the rest of this tick is skipped.
                if (currentPhase != ArenaPhase.Fight) return;
            }

            // Keep prisoner participants at their slots (every 2s)
            if (fightElapsedTicks % FightStartGraceTicks == 0)
            {
                // Shares the 120-tick period with the spectator refresh above.
                SuppressParticipantAI();
            }

            // Checked each tick after the steps above, so eliminations from this tick already
            // count.
            ArenaTeam? victor = CheckVictory();
            if (victor != null)
            {
                RecordWinner(victor.Value);
                BeginExcitement();
            }
        }

        /// <summary>
        /// Teleports prisoner participants without a mental state back to
        /// their slot when they have strayed from it.
        /// </summary>
        private void SuppressParticipantAI()
        {
            foreach (var pawn in allParticipants)
            {
                if (pawn == null || pawn.Dead) continue;
                // Only prisoners with no mental state are moved, so prisoners under a combat state
                // are left where they are.
                if (!pawn.IsPrisoner || pawn.MentalState != null) continue;

                // Safety net: ensure prisoner stays at their assigned slot
                if (participantSlots.TryGetValue(pawn, out CompArenaSlot slot))
                {
                    // Allows one cell of slack, as SuppressPrisonerMovement does. Beyond that the
                    // prisoner is teleported back at once instead of walked.
                    if (!GenAdj.AdjacentTo8WayOrInside(pawn.Position, slot.parent.Position))
                    {
                        pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);
                        pawn.Position = slot.parent.Position;
                        pawn.Notify_Teleported(true, true);
                    }
                }
            }
        }

        private void ForceAllTargetRefresh()
        {
            foreach (var pawn in allParticipants)
            {
                if (pawn.Dead || pawn.Downed) continue;
                // Only pawns whose mental state is the arena combat handler get a refresh; others
                // are skipped.
                var handler = pawn.MentalState as MentalStateHandler_ArenaCombat;
                handler?.ForceTargetRefresh();
            }
        }

        private void CheckForDeadlock()
        {
            // Stops at the first able pawn that has any target.
            bool anyValidTarget = false;
            foreach (var pawn in allParticipants)
            {
                if (pawn.Dead || pawn.Downed) continue;
                if (ArenaTargetValidator.FindBestTarget(pawn, this) != null)
                {
                    anyValidTarget = true;
                    break;
                }
            }

            if (!anyValidTarget)
            {
                Log.Warning("[RimColosseum] Deadlock detected — no valid targets remain. Resolving fight.");
                ArenaTeam? victor = CheckVictory();
                // With no target left the fight ends anyway. A winner is recorded only when
                // CheckVictory finds one; otherwise the match ends without a winner.
                if (victor != null) RecordWinner(victor.Value);
                BeginExcitement();
            }
        }

        private void EnforcePinnedPositions()
        {
            foreach (var pawn in allParticipants)
            {
                var mode = GetParticipantSlotMode(pawn);
                // Only Pinned and Immobile participants are handled. They are teleported back
                // whenever they leave their slot cell, so even a one-cell move is undone within 3
                // ticks.
                if (mode != ArenaSlotMode.Pinned && mode != ArenaSlotMode.Immobile) continue;
                if (!participantSlots.TryGetValue(pawn, out CompArenaSlot slot)) continue;
                if (pawn.Dead) continue;

                IntVec3 target = slot.parent.Position;
                if (pawn.Position != target)
                {
                    pawn.pather?.StopDead();
                    pawn.Position = target;
                    pawn.Notify_Teleported(true, true);
                }

                // Immobile participants must maintain a wait job.
                if (mode == ArenaSlotMode.Immobile)
                {
                    if (pawn.jobs?.curJob?.def != JobDefOf.Wait_MaintainPosture)
                    {
                        pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);
                        Job lockJob = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
                        lockJob.expiryInterval = 99999;
                        lockJob.checkOverrideOnExpire = false;
                        pawn.jobs.StartJob(lockJob, JobCondition.InterruptForced,
                            null, resumeCurJobAfterwards: false, cancelBusyStances: true);
                    }
                }

                // Pinned pawns keep their current job, but any movement is stopped.
                if (mode == ArenaSlotMode.Pinned)
                {
                    if (pawn.pather?.Moving ?? false)
                        pawn.pather.StopDead();
                }
            }
        }

        private void EliminateDefeatedParticipants()
        {
            // Pawns are collected first and removed afterwards, because EliminatePawn edits
            // allParticipants.
            var toEliminate = new List<Pawn>();
            foreach (var pawn in allParticipants)
            {
                if (IsEliminated(pawn)) toEliminate.Add(pawn);
            }
            foreach (var pawn in toEliminate) EliminatePawn(pawn);
        }

        private bool IsEliminated(Pawn pawn)
        {
            // Death eliminates a pawn under every rule.
            if (pawn.Dead) return true;
            switch (activeRule)
            {
                case ArenaRule.Civilized:
                    // Civilized eliminates a fighter once its summed pain reaches the threshold in
                    // settings, whether or not it is downed.
                    return pawn.health.hediffSet.PainTotal >= RimColosseumSettings.CivilizedPainThreshold;
                case ArenaRule.Downed:
                    return pawn.Downed;
                case ArenaRule.Fatal:
                    return pawn.Dead;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Marks a pawn as eliminated: credits its last attacker, removes it
        /// from its team and clears its combat state.
        /// </summary>
        private void EliminatePawn(Pawn loser)
        {
            lastAttackerMap.TryGetValue(loser, out Pawn attacker);
            // Credit goes only to an attacker that is still fighting; a pawn eliminated first gets
            // none.
            if (attacker != null && allParticipants.Contains(attacker))
            {
                if (!defeatedBy.ContainsKey(attacker))
                    defeatedBy[attacker] = new List<Pawn>();
                defeatedBy[attacker].Add(loser);
            }

            // The pawn is removed from every team list, whichever one held it.
            redTeam.Remove(loser);
            blueTeam.Remove(loser);
            whiteTeam.Remove(loser);
            allParticipants.Remove(loser);
            // The arena combat state and job are reset on elimination, and the pawn is not released
            // again at resolution.
            ClearCombatState(loser);
            loser.jobs?.EndCurrentJob(JobCondition.InterruptForced);
        }

        /// <summary>
        /// Returns the winning team if only one team has active participants,
        /// null if multiple teams are still active.
        /// </summary>
        private ArenaTeam? CheckVictory()
        {
            bool redActive   = redTeam.Any();
            bool blueActive  = blueTeam.Any();
            bool whiteActive = whiteTeam.Any();

            int teamsActive = (redActive ? 1 : 0) + (blueActive ? 1 : 0) + (whiteActive ? 1 : 0);
            // Returns null while two or more teams have fighters, and also when none do.
            if (teamsActive > 1) return null;
            if (redActive)   return ArenaTeam.Red;
            if (blueActive)  return ArenaTeam.Blue;
            // White alone wins only with a single fighter left, since White fighters oppose each
            // other. Two White survivors give null, and the fight goes on.
            if (whiteActive && whiteTeam.Count == 1) return ArenaTeam.White;
            return null;
        }

        private void RecordWinner(ArenaTeam team)
        {
            matchWinner = team;
        }

        private void ApplyCombatStates()
        {
            foreach (var pawn in allParticipants)
            {
                // Immobile participants don't enter combat.
                ArenaSlotMode mode = GetParticipantSlotMode(pawn);
                if (mode == ArenaSlotMode.Immobile) continue;

                // Animals get the animal combat state; all other pawns get the berserk state.
                if (pawn.RaceProps.Animal)
                    TryApplyAnimalCombatState(pawn);
                else
                    TryApplyBerserkState(pawn);
            }
        }

        private void TryApplyBerserkState(Pawn pawn)
        {
            // Uses a silent lookup, so a missing def only logs a warning and the pawn is left
            // without a combat state.
            MentalStateDef def = DefDatabase<MentalStateDef>.GetNamedSilentFail("ArenaBerserk");
            if (def == null)
            {
                Log.Warning("[RimColosseum] ArenaBerserk MentalStateDef not found.");
                return;
            }
            pawn.mindState.mentalStateHandler.TryStartMentalState(def, null, false, true, false, null, false, false, false);
        }

        private void TryApplyAnimalCombatState(Pawn pawn)
        {
            MentalStateDef def = DefDatabase<MentalStateDef>.GetNamedSilentFail("ArenaAnimalCombat");
            if (def == null)
            {
                Log.Warning("[RimColosseum] ArenaAnimalCombat MentalStateDef not found.");
                return;
            }
            pawn.mindState.mentalStateHandler.TryStartMentalState(def, null, false, true, false, null, false, false, false);
        }

        private void ClearCombatState(Pawn pawn)
        {
            // Only the two arena states are reset; any other mental state is left running.
            if (pawn.MentalStateDef?.defName == "ArenaBerserk" ||
                pawn.MentalStateDef?.defName == "ArenaAnimalCombat")
            {
                pawn.mindState.mentalStateHandler.Reset();
            }
        }

        private void BuildSpectatorList()
        {
            spectators.Clear();
            // Includes free colonists and prisoners on this map who are not fighting.
            foreach (var p in map.mapPawns.FreeColonistsAndPrisoners)
            {
                if (!allParticipants.Contains(p)) spectators.Add(p);
            }
        }

        private void RollSpectatorWagers()
        {
            // No wagers are rolled in ritual mode or when gambling is turned off.
            if (ritualModeActive) return;
            if (!RimColosseumSettings.GamblingEnabled) return;

            List<ArenaTeam> activeTeams = GetActiveTeams();

            foreach (Pawn spectator in spectators)
            {
                DeltaWagerComponent wager = spectator.TryGetComp<DeltaWagerComponent>();
                if (wager == null)
                {
                    // A spectator without the wager comp gets one built from the properties'
                    // compClass and added to its comp list, so later TryGetComp calls find it.
                    CompProperties_DeltaWager comp = new CompProperties_DeltaWager();
                    wager = (DeltaWagerComponent)Activator.CreateInstance(comp.compClass);
                    wager.props = comp;
                    wager.parent = spectator;
                    spectator.AllComps.Add(wager);
                }
                // Wagers are rolled on the teams present at assembly.
                wager.RollWager(activeTeams);
            }
        }

        /// <summary>
        /// Puts every able spectator without a spectate job back into one at its current position.
        /// </summary>
        private void EnforceSpectatorJobs()
        {
            Area_Spectator area = SpectatorArea;
            if (area == null) return;

            foreach (Pawn spectator in spectators)
            {
                if (spectator == null || spectator.Dead || spectator.Downed) continue;
                // Spectators already in a spectate job are left alone. Others get a new job at the
                // cell they stand on, not at their original seat.
                if (spectator.jobs?.curDriver is JobDriver_Spectate) continue;

                Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("RC_Spectate"));
                job.targetA = spectator.Position;
                spectator.jobs.StartJob(job, JobCondition.InterruptForced,
                    null, resumeCurJobAfterwards: false, cancelBusyStances: true);
            }
        }

        private void DispatchSpectatorJobs()
        {
            Area_Spectator area = SpectatorArea;
            if (area == null) return;

            // Standable area cells in random order, used as the last fallback destination. With
            // none, no spectator is sent anywhere, not even to a seat.
            var standableCells = area.ActiveCells
                .Where(c => c.Standable(map))
                .OrderBy(_ => Rand.Value)
                .ToList();
            if (standableCells.Count == 0) return;

            // Seats taken earlier in this loop are skipped, so two spectators never get the same
            // seat from one dispatch.
            var reservedSeats = new HashSet<Thing>();

            foreach (Pawn spectator in spectators)
            {
                IntVec3 dest;
                Building seat = null;

                foreach (var candidate in area.AvailableSeats(spectator.Position))
                {
                    if (!reservedSeats.Contains(candidate))
                    {
                        seat = candidate;
                        reservedSeats.Add(candidate);
                        break;
                    }
                }

                // Without a seat, the area's own stand cell comes first, then the first reachable
                // shuffled cell. A spectator with neither gets no job.
                if (seat != null)
                {
                    dest = seat.Position;
                }
                else
                {
                    // No seat available — random area cell reachable by spectator
                    if (!area.TryGetStandCell(spectator, out dest))
                    {
                        var cell = standableCells
                            .Where(c => ReachabilityUtility.CanReach(spectator, c, PathEndMode.OnCell, Danger.None))
                            .DefaultIfEmpty(IntVec3.Invalid)
                            .First();
                        if (!cell.IsValid) continue;
                        dest = cell;
                    }
                }

                Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("RC_Spectate"));
                job.targetA = dest;
                // When a seat is chosen, it goes in targetB and its cell in targetA.
                if (seat != null) job.targetB = seat;
                spectator.jobs.StartJob(job, JobCondition.InterruptForced,
                    null, resumeCurJobAfterwards: false, cancelBusyStances: true);
            }
        }

        private void TriggerSpectatorCelebration(bool intense)
        {
            Area_Spectator area = SpectatorArea;
            if (area == null) return;
            // Severity is 1.0 for excitement and 0.4 for cooldown.
            float s = intense ? 1.0f : 0.4f;
            foreach (JobDriver_Spectate jd in area.ActiveSpectateDrivers())
                jd.TriggerReaction(s);
        }

        /// <summary>
        /// Passes a reaction of the given severity to every active spectator
        /// while the fight is running.
        /// </summary>
        public void NotifySpectators(float severity)
        {
            // Ignored outside Fight.
            if (currentPhase != ArenaPhase.Fight) return;
            Area_Spectator area = SpectatorArea;
            if (area == null) return;

            foreach (JobDriver_Spectate jd in area.ActiveSpectateDrivers())
                jd.TriggerReaction(severity);
        }

        private void DispatchAssembleJobs()
        {
            foreach (var pawn in allParticipants)
            {
                // Every participant has a slot entry, since both are filled together in
                // BuildParticipantLists.
                CompArenaSlot slot = participantSlots[pawn];
                ArenaParticipantType participantType = GetParticipantType(pawn);
                // Prisoners and untrained animals are carried by a warden; colonists, guests and
                // obedience-trained animals walk.
                bool needsHauling = participantType == ArenaParticipantType.Prisoner || participantType == ArenaParticipantType.Animal;
                if (needsHauling)
                {
                    Pawn warden = FindWarden(pawn);
                    if (warden != null)
                    {
                        Job haulJob = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("RC_HaulToSlot"));
                        haulJob.targetA = slot.parent; // destination
                        haulJob.targetB = pawn;        // the thing to haul
                        haulJob.count   = 1;
                        warden.jobs.StartJob(haulJob, JobCondition.InterruptForced,
                            null, resumeCurJobAfterwards: false, cancelBusyStances: true);
                    }
                    else
                    {
                        // Without a warden, the pawn stays put until the assemble timeout
                        // teleports it.
                        Log.Warning("[RimColosseum] No warden available for " + pawn.LabelShort + ". Will teleport on timeout if not resolved.");
                    }
                }
                else
                {
                    Job walkJob = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("RC_GoToSlot"));
                    walkJob.targetA = slot.parent;
                    pawn.jobs.StartJob(walkJob, JobCondition.InterruptForced,
                        null, resumeCurJobAfterwards: false, cancelBusyStances: true);
                }
            }
        }

        private ArenaParticipantType GetParticipantType(Pawn pawn)
        {
            if (pawn.RaceProps.Animal)
            {
                // Animals that have learned obedience are treated as colonists and walk on their
                // own.
                if (pawn.training != null && pawn.training.HasLearned(TrainableDefOf.Obedience))
                    return ArenaParticipantType.Colonist;
                return ArenaParticipantType.Animal;
            }
            if (pawn.IsPrisoner) return ArenaParticipantType.Prisoner;
            if (pawn.IsColonist)  return ArenaParticipantType.Colonist;
            return ArenaParticipantType.Guest;
        }

        private Pawn FindWarden(Pawn target)
        {
            // Picks the nearest free colonist who is not fighting, not already hauling a fighter and
            // can reach the target, by straight-line distance, or null if none qualifies.
            return map.mapPawns.FreeColonists
                .Where(p => !allParticipants.Contains(p) && p.jobs?.curJob?.def?.defName != "RC_HaulToSlot"
                    && p.CanReach(target, PathEndMode.ClosestTouch, Danger.Deadly))
                .OrderBy(p => p.Position.DistanceTo(target.Position))
                .FirstOrDefault();
        }

        public CompArenaSlot FindSlotForPawn(Pawn pawn)
        {
            // Linear search over slots, returning null when the pawn has no assigned slot.
            foreach (var slot in registeredSlots)
                if (slot.IsAssigned && slot.AssignedPawn == pawn) return slot;
            return null;
        }

        private void ApplyGamblingResults()
        {
            if (ritualModeActive)
            {
                // Ritual matches resolve each spectator's wager comp as a ritual, without a
                // winner.
                foreach (Pawn spectator in spectators)
                {
                    DeltaWagerComponent wager = spectator.TryGetComp<DeltaWagerComponent>();
                    wager?.ResolveRitual();
                }
                return;
            }

            List<ArenaTeam> activeTeams = GetActiveTeams();

            foreach (Pawn spectator in spectators)
            {
                DeltaWagerComponent wager = spectator.TryGetComp<DeltaWagerComponent>();
                if (wager == null) continue;

                // While betting is on, spectators who missed the opening roll wager now on the
                // teams still standing. Then every wager is resolved against matchWinner, which
                // may be null.
                if (RimColosseumSettings.GamblingEnabled && !wager.HasWagered && !wager.IsResolved)
                    wager.RollWager(activeTeams);

                wager.ResolveWager(matchWinner);
            }
        }

        private List<ArenaTeam> GetActiveTeams()
        {
            var teams = new List<ArenaTeam>();
            // A team counts when its list has fighters or a remaining participant's slot is on it.
            // At resolution this means only surviving teams count.
            if (redTeam.Any() || allParticipants.Any(p => participantSlots.TryGetValue(p, out var s) && s.Team == ArenaTeam.Red))
                teams.Add(ArenaTeam.Red);
            if (blueTeam.Any() || allParticipants.Any(p => participantSlots.TryGetValue(p, out var s) && s.Team == ArenaTeam.Blue))
                teams.Add(ArenaTeam.Blue);
            if (whiteTeam.Any() || allParticipants.Any(p => participantSlots.TryGetValue(p, out var s) && s.Team == ArenaTeam.White))
                teams.Add(ArenaTeam.White);
            return teams;
        }

        private void UpdateGladiatorRecords()
        {
            if (ritualModeActive) return;
            if (!RimColosseumSettings.VeteranProgressionEnabled) return;

            // Starting sizes come from participantSlots, which elimination never shrinks.
            int redStart   = participantSlots.Count(kvp => kvp.Value.Team == ArenaTeam.Red);
            int blueStart  = participantSlots.Count(kvp => kvp.Value.Team == ArenaTeam.Blue);
            int whiteStart = participantSlots.Count(kvp => kvp.Value.Team == ArenaTeam.White);

            var originalParticipants = participantSlots.Keys.ToList();

            foreach (Pawn pawn in originalParticipants)
            {
                // Dead fighters get no record except under Fatal, and animals never get one.
                if (pawn == null || (pawn.Dead && activeRule != ArenaRule.Fatal)) continue;
                if (pawn.RaceProps.Animal) continue;

                GladiatorComponent glad = pawn.TryGetComp<GladiatorComponent>();
                if (glad == null)
                {
                    CompProperties_Gladiator comp = new CompProperties_Gladiator();
                    glad = new GladiatorComponent();
                    glad.props = comp;
                    glad.parent = pawn;
                    pawn.AllComps.Add(glad);
                }

                ArenaTeam team  = participantSlots[pawn].Team;
                // White fighters oppose each other, so only the White fighter still standing wins.
                bool isWinner   = matchWinner.HasValue && matchWinner.Value == team
                                  && (team != ArenaTeam.White || whiteTeam.Contains(pawn));
                int  startSize  = GetStartingTeamSize(team, redStart, blueStart, whiteStart);
                int  maxOpponent = GetMaxOpponentTeamSize(team, redStart, blueStart, whiteStart);
                // A fighter is outnumbered when its own team started smaller than the largest
                // opposing team. For example, Red 1 against Blue 3 and White 0 makes Red
                // outnumbered and Blue not.
                bool wasOutnumbered = startSize < maxOpponent;

                // The losers credited to this pawn, or null when it defeated none.
                defeatedBy.TryGetValue(pawn, out List<Pawn> killed);
                glad.RecordFightResult(isWinner, activeRule, wasOutnumbered, killed, this);
            }
        }

        private int GetStartingTeamSize(ArenaTeam team, int redStart, int blueStart, int whiteStart)
        {
            switch (team)
            {
                case ArenaTeam.Red:   return redStart;
                case ArenaTeam.Blue:  return blueStart;
                case ArenaTeam.White: return whiteStart;
                // Unknown teams count as size 1.
                default:              return 1;
            }
        }

        private int GetMaxOpponentTeamSize(ArenaTeam ownTeam, int redStart, int blueStart, int whiteStart)
        {
            // Returns 0 when no other team had fighters.
            int max = 0;
            if (ownTeam != ArenaTeam.Red   && redStart   > max) max = redStart;
            if (ownTeam != ArenaTeam.Blue  && blueStart  > max) max = blueStart;
            if (ownTeam != ArenaTeam.White && whiteStart > max) max = whiteStart;
            return max;
        }

        private void SendResolutionMessage()
        {
            if (!matchWinner.HasValue)
                 Messages.Message("RC_MatchNoWinner".Translate(), MessageTypeDefOf.NeutralEvent);
            else
                 Messages.Message("RC_MatchWinner".Translate(matchWinner.Value.ToString()), MessageTypeDefOf.PositiveEvent);
        }

        private void ReleaseAllPawns()
        {
            // Covers the remaining fighters and all spectators. Eliminated pawns had their state
            // cleared at elimination and are not in allParticipants.
            foreach (var pawn in allParticipants.Concat(spectators))
            {
                ClearCombatState(pawn);
                pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);
            }
        }

        public void CancelArenaFight()
        {
            // Does nothing while Idle. Otherwise it drops the match without paying wagers or
            // recording careers.
            if (currentPhase == ArenaPhase.Idle) return;
            ReleaseAllPawns();
            ResetState();
            Messages.Message("RC_MatchCancelled".Translate(), MessageTypeDefOf.NeutralEvent);
        }

        private void ResetState()
        {
            // Stops every jump, including spectators', and clears what BeginAssemble and the fight
            // filled. activeRule keeps its last value until the next BeginAssemble.
            PawnJumpHandler.StopAll();
            currentPhase = ArenaPhase.Idle;
            assembleElapsedTicks = 0;
            phaseTicksRemaining = 0;
            fightElapsedTicks = 0;
            matchWinner = null;
            ritualModeActive = false;
            redTeam.Clear();
            blueTeam.Clear();
            whiteTeam.Clear();
            allParticipants.Clear();
            participantSlots.Clear();
            participantSlotThings.Clear();
            defeatedBy.Clear();
            lastAttackerMap.Clear();
            spectators.Clear();

            eventParticipantRegistry.Clear();

            // Bells are reset for the next match.
            foreach (var bell in registeredBells) bell.ResetBell();
        }

        private void SetPhase(ArenaPhase phase)
        {
            currentPhase = phase;
            if (RimColosseumSettings.ShowPhaseMessages)
            {
                // The key follows the phase name, for example RC_Phase_Fight.
                string key = $"RC_Phase_{phase}";
                Messages.Message(key.Translate(), MessageTypeDefOf.NeutralEvent);
            }
        }

        public bool AllParticipantsFightReady
        {
            get
            {
                foreach (var slot in registeredSlots)
                {
                    if (!slot.IsAssigned) continue;
                    Pawn pawn = slot.AssignedPawn;
                    // Unassigned slots are skipped, so this is true when none are assigned. Any
                    // assigned pawn that is missing, dead, downed or in a mental state makes it
                    // false.
                    if (pawn == null || pawn.Dead || pawn.Downed || pawn.InMentalState) return false;
                }
                return true;
            }
        }

        private void BuildParticipantLists()
        {
            redTeam.Clear();
            blueTeam.Clear();
            whiteTeam.Clear();
            allParticipants.Clear();
            participantSlots.Clear();

            foreach (var slot in registeredSlots)
            {
                if (!slot.IsAssigned) continue;
                Pawn pawn = slot.AssignedPawn;
                // The slot comp, slot thing, team list, registry and allParticipants are all
                // filled from the same assigned slot, so they agree for every pawn.
                participantSlots[pawn] = slot;
                participantSlotThings[pawn] = slot.parent;

                switch (slot.Team)
                {
                    case ArenaTeam.Red:   redTeam.Add(pawn); break;
                    case ArenaTeam.Blue:  blueTeam.Add(pawn); break;
                    case ArenaTeam.White: whiteTeam.Add(pawn); break;
                }
                eventParticipantRegistry.Add(pawn);
                allParticipants.Add(pawn);
            }
        }

        // ---------- Persistence ----------

        public override void ExposeData()
        {
            base.ExposeData();
            // Saves the phase, rule, ritual mode, timers, winner, team lists, slot things, who beat
            // whom, the last attackers and the pawns placed in this match.
            Scribe_Values.Look(ref currentPhase, "currentPhase", ArenaPhase.Idle);
            Scribe_Values.Look(ref activeRule, "activeRule", ArenaRule.Civilized);
            Scribe_Values.Look(ref ritualModeActive, "ritualModeActive", false);
            Scribe_Values.Look(ref phaseTicksRemaining, "phaseTicksRemaining", 0);
            Scribe_Values.Look(ref assembleElapsedTicks, "assembleElapsedTicks", 0);
            Scribe_Values.Look(ref fightElapsedTicks, "fightElapsedTicks", 0);
            Scribe_Values.Look(ref matchWinner, "matchWinner");
            Scribe_Collections.Look(ref redTeam, "redTeam", LookMode.Reference);
            Scribe_Collections.Look(ref blueTeam, "blueTeam", LookMode.Reference);
            Scribe_Collections.Look(ref whiteTeam, "whiteTeam", LookMode.Reference);
            Scribe_Collections.Look(ref allParticipants, "allParticipants", LookMode.Reference);
            Scribe_Collections.Look(ref spectators, "spectators", LookMode.Reference);
            // Slot things are persisted; FinalizeInit rebuilds the live
            // CompArenaSlot references from them.
            Scribe_Collections.Look(ref participantSlotThings, "participantSlotThings",
                LookMode.Reference, LookMode.Reference);
            Scribe_Collections.Look(ref lastAttackerMap, "lastAttackerMap", LookMode.Reference, LookMode.Reference);
            Scribe_Collections.Look(ref eventParticipantRegistry, "eventParticipantRegistry", LookMode.Reference);
            // defeatedBy is saved as two working lists, one attacker and one foe per credit.
            List<Pawn> attackers = defeatedBy.SelectMany(kv => kv.Value.Select(_ => kv.Key)).ToList();
            List<Pawn> foes = defeatedBy.Values.SelectMany(v => v).ToList();
            Scribe_Collections.Look(ref attackers, "defeatedByAttackers", LookMode.Reference);
            Scribe_Collections.Look(ref foes, "defeatedByFoes", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && attackers != null)
                for (int i = 0; i < attackers.Count; i++)
                    if (attackers[i] != null)
                    {
                        if (!defeatedBy.ContainsKey(attackers[i])) defeatedBy[attackers[i]] = new List<Pawn>();
                        defeatedBy[attackers[i]].Add(foes[i]);
                    }
        }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            // Live comps are restored once all things have loaded, because the saved references
            // point to buildings, not comps.
            ReconstructParticipantSlots();
        }

        private void ReconstructParticipantSlots()
        {
            participantSlots.Clear();
            foreach (var kv in participantSlotThings)
            {
                // Entries whose pawn or building failed to load, or whose building has no slot
                // comp, are dropped.
                if (kv.Key == null || kv.Value == null) continue;
                CompArenaSlot s = kv.Value.TryGetComp<CompArenaSlot>();
                if (s != null) participantSlots[kv.Key] = s;
            }
        }
    }
}
