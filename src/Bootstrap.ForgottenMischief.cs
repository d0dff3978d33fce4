/*
 * Runs a seasonal haunting in which a dead townie from the active household's former family comes
 * back as an angry ghost and makes mischief at the household's home lot.
 * AssessForgottenHauntSeason keeps a shared cycle counter that advances each spring, notes
 * warm-season presence and care on each qualifying grave's record, and in fall asks
 * ForgottenGravePolicy to schedule a visit. TryManifestForgotten spawns the ghost,
 * QueueForgottenTravel sends it to the home lot, QueueForgottenPossession picks an object to
 * break, dirty, litter near or animate, and CompleteForgottenMischief applies that effect.
 * BeginForgottenReturn walks the ghost back and closes the record. The records in
 * sForgottenHaunts, the per-dead retry, attempt and seen maps and the per-object cooldowns are
 * static state, and record changes are persisted through SaveForgottenHaunts.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Sims3.UI;
using Sims3.UI.Hud;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.SimIFace.Enums;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using static Sims3.Gameplay.Queries;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Seasons;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Roles;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Objects.Lighting;
using Sims3.Gameplay.Objects.Miscellaneous;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Picks a due time somewhere in the rest of the current season. Days left are clamped to 0
        /// to 365 (NaN and infinity count as 0), turned into hours and then ticks, and a random
        /// fraction of that span becomes the offset. For example, 10 days left gives 240 hours of
        /// ticks, and a roll of 0.25 puts the offset a quarter of the way in. The policy then
        /// combines now, total and offset.
        /// </summary>
        private static long ForgottenAutumnDue(long now)
        {
            float days = SeasonsManager.ExpectedDaysUntilEndOfSeason;
            if (float.IsNaN(days) || float.IsInfinity(days)) days = 0.0f;
            days = Math.Max(0.0f, Math.Min(365.0f, days));
            long total = SimClock.ConvertToTicks(days * 24f, TimeUnit.Hours);
            long offset = total <= 0L ? 0L : (long)((double)total * RandomUtil.GetFloat(0.0f, 1.0f));
            return ForgottenGravePolicy.AutumnDue(now, total, offset);
        }

        /// <summary>
        /// Updates the shared season and cycle state, then refreshes the record of each qualifying
        /// grave. It can be called with the full grave list or with a single grave.
        /// </summary>
        private static void AssessForgottenHauntSeason(Urnstone[] graves, string season)
        {
            EnsureForgottenHaunts();
            // The cycle counter advances only on a change into Spring from a season already seen.
            // The first season seen after load sets sForgottenHauntSeason without counting a new
            // year.
            if (!string.Equals(season, sForgottenHauntSeason, StringComparison.OrdinalIgnoreCase)) {
                if (string.Equals(season, "Spring", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(sForgottenHauntSeason)) sForgottenHauntCycle++;
                sForgottenHauntSeason = season;
            }
            Household household = Household.ActiveHousehold;
            Lot lot = household == null ? null : household.LotHome;
            // Season tracking above still runs when there is no active household or home lot; only
            // the per-grave work is skipped.
            if (household == null || lot == null || graves == null) return;
            bool warm = string.Equals(season, "Spring", StringComparison.OrdinalIgnoreCase)
                || string.Equals(season, "Summer", StringComparison.OrdinalIgnoreCase);
            bool autumn = string.Equals(season, "Fall", StringComparison.OrdinalIgnoreCase);
            bool changed = false;
            for (int i = 0; i < graves.Length; i++) {
                Urnstone grave = graves[i];
                // The recovery runs before the filters, so GraveMemorySimId below can see a former
                // family that has been restored.
                RecoverGraveFormerFamily(grave);
                if (!CanOrdinaryGhostSpawnFromGrave(grave)
                    || !IsHumanTownieDescription(grave.DeadSimsDescription)
                    || !IsAfterlifeDead(grave.DeadSimsDescription)
                    || !FormerHouseholdIsActive(GraveMemorySimId(grave))) continue;
                ForgottenGraveState existing = ForgottenRecord(grave, false);
                // Looking the record up first without creating it lets the decoration check below
                // know whether the grave is new to the haunt system.
                ForgottenGraveState record = existing ?? ForgottenRecord(grave, true);
                if (record == null) continue;
                // A record tied to another household is moved to this one only when the policy
                // says no haunt is running. Moving it resets every cycle mark, so earlier care
                // does not carry over to the new family.
                if (record.FamilyId != household.HouseholdId) {
                    if (ForgottenGravePolicy.Active(record)) continue;
                    record.FamilyId = household.HouseholdId;
                    record.WarmCycle = record.CareCycle = record.ScheduledCycle = record.VisitedCycle = 0L;
                    record.Phase = ForgottenGravePolicy.Waiting;
                    changed = true;
                }
                if (warm && record.WarmCycle != sForgottenHauntCycle) {
                    record.WarmCycle = sForgottenHauntCycle;
                    changed = true;
                }
                // Only for a record created on this pass: a grave that already has decorations
                // counts as cared for in this cycle.
                if (warm && existing == null && DetectGraveMemoryDecorationMask(grave) != 0) {
                    record.CareCycle = sForgottenHauntCycle;
                    changed = true;
                }
                // Scheduling runs at most once per grave per cycle. When it succeeds, the spawn
                // retry, attempt count and seen flag are cleared so the new visit starts with a
                // full set of spawn attempts.
                if (autumn && ForgottenGravePolicy.Eligible(record, household.HouseholdId, sForgottenHauntCycle)
                    && record.ScheduledCycle != sForgottenHauntCycle
                    && ForgottenGravePolicy.Schedule(record, household.HouseholdId, sForgottenHauntCycle,
                        ForgottenAutumnDue(SimClock.CurrentTicks), lot.LotId)) {
                    sForgottenSpawnRetry.Remove(record.DeadId);
                    sForgottenSpawnAttempts.Remove(record.DeadId);
                    sForgottenGhostSeen.Remove(record.DeadId);
                    changed = true;
                }
            }
            // Saves once after the loop rather than once per grave. The hunter update runs every
            // time, whether or not any record changed.
            if (changed) SaveForgottenHaunts();
            AfterlifeHunterSeasonUpdate(season, false);
        }

        /// <summary>
        /// Records a warm-season offering at a grave. Outside Spring and Summer it does nothing.
        /// </summary>
        private static void MarkForgottenGraveCare(Urnstone grave, string reason)
        {
            string season = CurrentSeasonName();
            if (!string.Equals(season, "Spring", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(season, "Summer", StringComparison.OrdinalIgnoreCase)) return;
            // Running the season pass on this one grave first makes sure its record exists, is
            // bound to the active household, and the cycle counter is current before the care mark
            // is written.
            AssessForgottenHauntSeason(new Urnstone[] { grave }, season);
            ForgottenGraveState record = ForgottenRecord(grave, false);
            if (record == null || !FormerHouseholdIsActive(record.DeadId)) return;
            record.WarmCycle = sForgottenHauntCycle;
            record.CareCycle = sForgottenHauntCycle;
            // Care also calms the spirit, so it is no longer shown as angry.
            SetSpiritAngry(grave, false, "warm-season-offering");
            SaveForgottenHaunts();
            Log("FORGOTTEN CARE dead=" + record.DeadId
                + " cycle=" + sForgottenHauntCycle + " reason=" + SafeName(reason));
        }

        /// <summary>
        /// Returns the live ghost for a record, or null. If grave is null the description is found
        /// by the dead id. The created Sim is returned only if it is still alive in the world, maps
        /// back to the same dead id and is still afterlife-dead.
        /// </summary>
        private static Sim ForgottenGhost(ForgottenGraveState r, Urnstone grave)
        {
            SimDescription sim = grave == null
                ? SimDescription.Find(r.DeadId) : grave.DeadSimsDescription;
            Sim ghost = sim == null ? null : sim.CreatedSim;
            if (ghost == null || ghost.HasBeenDestroyed || SpiritVisitSimId(ghost) != r.DeadId
                || !IsAfterlifeDead(ghost.SimDescription)) return null;
            return ghost;
        }

        /// <summary>
        /// Removes the cached hidden flag and object ids for this ghost, so
        /// UpdateGhostScreenVisibility works out its visibility again instead of reusing old
        /// entries.
        /// </summary>
        internal static void RefreshForgottenGhostVisibility(Sim ghost)
        {
            ulong id = SpiritVisitSimId(ghost);
            if (id == 0UL || sAfterlifeWorldClosing) return;
            sGhostScreenHidden.Remove(id);
            sGhostScreenObjectIds.Remove(id);
            UpdateGhostScreenVisibility(new Sim[] { ghost });
        }

        /// <summary>
        /// Decides whether a queued action belongs to this haunt for the record's current phase.
        /// Travel belongs to it while Arriving or Visiting. Wander and possession belong to it only
        /// while Visiting. Each must carry the same DeadId.
        /// </summary>
        private static bool ForgottenActionOwned(InteractionInstance action, ForgottenGraveState r)
        {
            ForgottenGhostTravel travel = action as ForgottenGhostTravel;
            ForgottenGhostPossession possession = action as ForgottenGhostPossession;
            ForgottenGhostWander wander = action as ForgottenGhostWander;
            if (wander != null && wander.DeadId == r.DeadId && r.Phase == ForgottenGravePolicy.Visiting) return true;
            if (travel != null && travel.DeadId == r.DeadId
                && (r.Phase == ForgottenGravePolicy.Arriving || r.Phase == ForgottenGravePolicy.Visiting)) return true;
            return possession != null && possession.DeadId == r.DeadId && r.Phase == ForgottenGravePolicy.Visiting;
        }

        /// <summary>
        /// Cancels the ghost's queued actions that are not part of this haunt.
        /// </summary>
        private static void CancelForgottenOtherActions(Sim ghost, ForgottenGraveState r)
        {
            if (ghost == null || ghost.InteractionQueue == null) return;
            // While an owned, uncancelled travel action is queued, the queue is left alone, so the
            // trip home is not cut short.
            foreach (InteractionInstance action in CeremonyQueueSnapshot(ghost)) {
                if (action is ForgottenGhostTravel && !action.Cancelled && ForgottenActionOwned(action, r)) return;
            }
            foreach (InteractionInstance action in CeremonyQueueSnapshot(ghost)) {
                // The following are kept: actions of other actors, actions already cancelled, this
                // haunt's own actions, actions the ghost hunter owns, and cemetery-return actions
                // during Returning.
                if (action == null || action.InstanceActor != ghost || action.Cancelled
                    || ForgottenActionOwned(action, r)
                    || HunterOwnsGhostAction(action, r.DeadId)
                    || (r.Phase == ForgottenGravePolicy.Returning && IsCemeteryReturnAction(action))) continue;
                // MustRun is cleared and player cancellation is allowed on each remaining action
                // before the cancel call.
                action.MustRun = false;
                action.CancellableByPlayer = true;
                ghost.InteractionQueue.CancelInteraction(action, false);
            }
        }

        /// <summary>
        /// Gate for sending the ghost home. It needs the active home lot, a spawnable grave whose
        /// dead Sim is this ghost, a protected haunt record whose HomeLotId matches that lot, and
        /// no regular spirit visit for the same dead.
        /// </summary>
        internal static bool ForgottenTravelAllowed(Sim ghost, ulong id, Lot home)
        {
            Urnstone grave = FindCemeteryGhostGrave(id);
            return home != null && Household.ActiveHousehold != null
                && home == Household.ActiveHousehold.LotHome
                && grave != null && CanOrdinaryGhostSpawnFromGrave(grave)
                && ghost != null && grave.DeadSimsDescription == ghost.SimDescription
                && SpiritVisitSimId(ghost) == id
                && ghost.SimDescription != null && IsAfterlifeDead(ghost.SimDescription)
                && IsForgottenHauntProtected(id)
                && sForgottenHaunts[id].HomeLotId == home.LotId
                && FindActiveSpiritVisitForDead(id) == null;
        }

        /// <summary>
        /// Queues the trip to the home lot. It returns true without adding anything if an owned
        /// travel action is already waiting.
        /// </summary>
        private static bool QueueForgottenTravel(Sim ghost, ForgottenGraveState r, Lot home)
        {
            if (!ForgottenTravelAllowed(ghost, r.DeadId, home) || ghost.InteractionQueue == null) return false;
            foreach (InteractionInstance existing in CeremonyQueueSnapshot(ghost)) {
                if (!existing.Cancelled && ForgottenActionOwned(existing, r) && existing is ForgottenGhostTravel) return true;
            }
            if (!GhostNightQueueIsFree(ghost)) return false;
            ForgottenGhostTravel.Definition definition = new ForgottenGhostTravel.Definition();
            // No doorbell and no last-visit time check for this arrival.
            definition.DeadId = r.DeadId; definition.bRingDoorbell = false; definition.mShouldTestTimeOfLastVisit = false;
            ForgottenGhostTravel action = new ForgottenGhostTravel();
            action.DeadId = r.DeadId;
            // High priority, AddNext and MustRun put the trip ahead of the ghost's other queued
            // actions. The return value reports whether the queue accepted it.
            InitSpiritSharedNativeAction(action, definition, home, ghost, InteractionPriorityLevel.High);
            action.IgnoreOutdoorHosts = true;
            action.MustRun = true;
            return ghost.InteractionQueue.AddNext(action);
        }

        /// <summary>
        /// Checked both before queueing and again at completion. It rejects a closing world, dead
        /// or out-of-world objects, and Sims, graves and trash piles as targets. It also rejects a
        /// ghost that cannot haunt, a ghost the hunter controls, and a regular visit in progress.
        /// </summary>
        internal static bool ForgottenPossessionAllowed(Sim ghost, ulong id, GameObject furniture)
        {
            if (sAfterlifeWorldClosing || ghost == null || ghost.HasBeenDestroyed || ghost.SimDescription == null
                || furniture == null || furniture.HasBeenDestroyed || !furniture.InWorld || furniture.InInventory
                || furniture is Sim || furniture is Urnstone || furniture is TrashPile
                || SpiritVisitSimId(ghost) != id
                || !IsAfterlifeDead(ghost.SimDescription) || !ghost.CanHauntObjects
                || !IsForgottenHauntProtected(id) || FindActiveSpiritVisitForDead(id) != null
                || HunterControlsGhost(id)) return false;
            ForgottenGraveState r = sForgottenHaunts[id];
            Urnstone grave = FindCemeteryGhostGrave(id);
            // The ghost must be in the Visiting phase before r.Ends. It must stand on the active
            // home lot whose id matches the record, and the object must be on that same lot.
            return r.Phase == ForgottenGravePolicy.Visiting && SimClock.CurrentTicks < r.Ends && grave != null
                && CanOrdinaryGhostSpawnFromGrave(grave)
                && grave.DeadSimsDescription == ghost.SimDescription
                && Household.ActiveHousehold != null && ghost.LotCurrent == Household.ActiveHousehold.LotHome
                && ghost.LotCurrent != null && ghost.LotCurrent.LotId == r.HomeLotId
                && furniture.LotCurrent == ghost.LotCurrent;
        }

        private static bool ForgottenCanBreak(GameObject furniture)
        {
            return furniture.Repairable != null && !furniture.Repairable.Broken
                && furniture.Repairable.CanBreak();
        }

        /// <summary>
        /// Asks the game's angry-haunt object filter about this single object. It counts as
        /// hauntable only if the filter hands back that same object.
        /// </summary>
        internal static bool CanAnimateForgottenPossession(GameObject furniture)
        {
            if (furniture == null || furniture.HasBeenDestroyed || !furniture.InWorld || furniture.InInventory) return false;
            return GameObject.GetObjectForCommonInteraction(new GameObject[] { furniture }, GhostHunter.AngryHaunt.IsObjectHauntable) == furniture;
        }

        /// <summary>
        /// Kinds: 0 any breakable object, 1 plumbing, 2 appliance, 3 electronics, 4 make dirty, 5
        /// litter, 6 animate only. Kind 4 needs an object that is not already visibly dirty. Kind 5
        /// is always allowed here, because the trash-pile cap is checked elsewhere.
        /// </summary>
        private static bool ForgottenDamageKindAllowed(GameObject furniture, int kind)
        {
            if (kind == 6) return CanAnimateForgottenPossession(furniture);
            if (kind == 4) return furniture.Cleanable != null && !furniture.Cleanable.VisuallyDirty;
            if (kind == 5) return true;
            // Kinds 0 to 3 and any other value need an object that can still break. After that,
            // only 0 to 3 can pass.
            if (!ForgottenCanBreak(furniture)) return false;
            if (kind == 0) return true;
            RepairableComponent.RepairableType type = furniture.Repairable.ObjectRepairableType;
            return (kind == 1 && type == RepairableComponent.RepairableType.Plumbing)
                || (kind == 2 && type == RepairableComponent.RepairableType.Appliance)
                || (kind == 3 && type == RepairableComponent.RepairableType.ElectronicsAndComputer);
        }

        /// <summary>
        /// Puts the object on a one-hour cooldown, keyed by its ObjectId string, so the possession
        /// passes below skip it until the cooldown ends.
        /// </summary>
        internal static void ForgottenActionFailed(GameObject furniture)
        {
            if (furniture == null || sAfterlifeWorldClosing) return;
            sForgottenObjectRetry[furniture.ObjectId.ToString()] = ForgottenGravePolicy.AddTime(
                SimClock.CurrentTicks, SimClock.ConvertToTicks(1.0f, TimeUnit.Hours));
        }

        /// <summary>
        /// Picks one target object and queues a possession on it, falling back to a wander.
        /// </summary>
        private static bool QueueForgottenPossession(Sim ghost, ForgottenGraveState r, Lot home)
        {
            if (HunterControlsGhost(r.DeadId)) return false;
            if (ghost.InteractionQueue == null || !GhostNightQueueIsFree(ghost)) return false;
            GameObject[] all = home.GetObjects<GameObject>();
            if (all == null || all.Length == 0) return QueueForgottenWander(ghost, r);
            // A random start index rotates the scans, so repeated calls do not always favour the
            // same object.
            int start = RandomUtil.GetInt(0, all.Length - 1);
            // The preferred kind cycles through 1 to 5 as the record's action count grows. For
            // example, 0 actions gives plumbing, 3 gives dirtying, and 7 gives 7 % 5 + 1 = 3,
            // electronics.
            int kind = r.Actions % 5 + 1;
            // Litter is only possible while the lot has fewer than 6 trash piles.
            bool litter = home.GetObjects<TrashPile>().Length < 6;
            // Fallback order: the preferred kind, then any breakable object, then dirtying.
            int[] order = new int[] { kind, 0, 4 };
            for (int pass = 0; pass < order.Length; pass++) {
                for (int offset = 0; offset < all.Length; offset++) {
                    GameObject furniture = all[(start + offset) % all.Length];
                    int current = order[pass];
                    if (current == 5 && !litter) continue;
                    if (furniture == null || furniture.InUse || !ForgottenPossessionAllowed(ghost, r.DeadId, furniture) || !ForgottenDamageKindAllowed(furniture, current)) continue;
                    long retry;
                    if (sForgottenObjectRetry.TryGetValue(furniture.ObjectId.ToString(), out retry) && SimClock.CurrentTicks < retry) continue;
                    ForgottenGhostPossession action = new ForgottenGhostPossession();
                    action.DeadId = r.DeadId; action.Furniture = furniture; action.DamageKind = current;
                    InitSpiritSharedNativeAction(action, ForgottenGhostPossession.Definition.Singleton, ghost, ghost, InteractionPriorityLevel.High);
                    action.MustRun = true;
                    // The first object that passes is used. Whatever AddNext returns is the
                    // result, and no other object is tried after it.
                    return ghost.InteractionQueue.AddNext(action);
                }
            }
            // Litter pass for any allowed object. It runs when the preferred kind was not litter,
            // or when a litter attempt was passed over.
            if (litter) {
                for (int offset = 0; offset < all.Length; offset++) {
                    GameObject furniture = all[(start + offset) % all.Length];
                    if (furniture == null || furniture.InUse || !ForgottenPossessionAllowed(ghost, r.DeadId, furniture)) continue;
                    long retry;
                    if (sForgottenObjectRetry.TryGetValue(furniture.ObjectId.ToString(), out retry) && SimClock.CurrentTicks < retry) continue;
                    ForgottenGhostPossession action = new ForgottenGhostPossession();
                    action.DeadId = r.DeadId; action.Furniture = furniture; action.DamageKind = 5;
                    InitSpiritSharedNativeAction(action, ForgottenGhostPossession.Definition.Singleton, ghost, ghost, InteractionPriorityLevel.High);
                    action.MustRun = true;
                    return ghost.InteractionQueue.AddNext(action);
                }
            }
            // Last resort before wandering: an object that can only be animated (kind 6) and is
            // left unchanged.
            for (int offset = 0; offset < all.Length; offset++) {
                GameObject furniture = all[(start + offset) % all.Length];
                if (furniture == null || furniture.InUse || !ForgottenPossessionAllowed(ghost, r.DeadId, furniture) || !ForgottenDamageKindAllowed(furniture, 6)) continue;
                long retry;
                if (sForgottenObjectRetry.TryGetValue(furniture.ObjectId.ToString(), out retry) && SimClock.CurrentTicks < retry) continue;
                ForgottenGhostPossession action = new ForgottenGhostPossession();
                action.DeadId = r.DeadId; action.Furniture = furniture; action.DamageKind = 6;
                InitSpiritSharedNativeAction(action, ForgottenGhostPossession.Definition.Singleton, ghost, ghost, InteractionPriorityLevel.High);
                action.MustRun = true;
                return ghost.InteractionQueue.AddNext(action);
            }
            return QueueForgottenWander(ghost, r);
        }

        /// <summary>
        /// Wandering needs the ghost on the active home lot and its record in the Visiting phase
        /// before Ends. It also needs the hunter not to be in control and every travel condition to
        /// still hold.
        /// </summary>
        internal static bool ForgottenWanderAllowed(Sim ghost, ulong id)
        {
            Household household = Household.ActiveHousehold;
            Lot home = household == null ? null : household.LotHome;
            ForgottenGraveState r;
            return home != null && ghost != null && !ghost.HasBeenDestroyed && ghost.LotCurrent == home
                && sForgottenHaunts != null && sForgottenHaunts.TryGetValue(id, out r)
                && r.Phase == ForgottenGravePolicy.Visiting && SimClock.CurrentTicks < r.Ends && !HunterControlsGhost(id)
                && ForgottenTravelAllowed(ghost, id, home);
        }

        private static bool QueueForgottenWander(Sim ghost, ForgottenGraveState r)
        {
            if (!ForgottenWanderAllowed(ghost, r.DeadId) || !GhostNightQueueIsFree(ghost)) return false;
            ForgottenGhostWander action = new ForgottenGhostWander();
            action.DeadId = r.DeadId;
            InitSpiritSharedNativeAction(action, ForgottenGhostWander.Definition.Singleton, ghost, ghost, InteractionPriorityLevel.High);
            action.MustRun = true;
            return ghost.InteractionQueue.AddNext(action);
        }

        /// <summary>
        /// Completion for a plain possession uses kind 0, so it only succeeds on an object that can
        /// still break. The result is discarded.
        /// </summary>
        internal static void CompleteForgottenPossession(Sim ghost, ulong id, GameObject furniture)
        {
            CompleteForgottenMischief(ghost, id, furniture, 0);
        }

        /// <summary>
        /// Applies the effect at completion time. Every condition is checked again because the
        /// object or ghost may have changed since the action was queued.
        /// </summary>
        internal static bool CompleteForgottenMischief(Sim ghost, ulong id, GameObject furniture, int kind)
        {
            if (!ForgottenPossessionAllowed(ghost, id, furniture) || furniture.InUse || !ForgottenDamageKindAllowed(furniture, kind)) return false;
            bool changed = false;
            if (kind != 6) LogSpiritNativeStage("FORGOTTEN_DAMAGE", "BEGIN", ghost, furniture);
            // Kind 6 succeeds without changing the object. The other kinds count only if the
            // effect is seen afterwards: the object is visibly dirty, litter has been placed, or
            // the object is broken.
            if (kind == 6) changed = true;
            else if (kind == 4) { furniture.Cleanable.ForceDirty(); changed = furniture.Cleanable.VisuallyDirty; }
            else if (kind == 5) changed = CreateForgottenLitter(ghost);
            else {
                furniture.Repairable.BreakObject(null, true); changed = furniture.Repairable.Broken;
            }
            if (kind != 6) LogSpiritNativeStage("FORGOTTEN_DAMAGE", "END changed=" + (changed ? "1" : "0"), ghost, furniture);
            if (!changed) return false;
            ForgottenGraveState r = sForgottenHaunts[id];
            // The count saturates at int.MaxValue rather than wrapping. Raising it moves
            // QueueForgottenPossession on to the next preferred kind.
            if (r.Actions < int.MaxValue) r.Actions++;
            SaveForgottenHaunts();
            Log("FORGOTTEN " + (kind == 6 ? "HAUNT" : "DAMAGE") + " dead=" + id + " kind=" + kind
                + " object=" + furniture.ObjectId + " type=" + furniture.GetType().FullName
                + " broken=" + (furniture.Repairable != null && furniture.Repairable.Broken ? "1" : "0"));
            return true;
        }

        /// <summary>
        /// Places an indoor trash pile near the ghost and returns whether it stayed.
        /// </summary>
        private static bool CreateForgottenLitter(Sim ghost)
        {
            Lot lot = ghost.LotCurrent;
            // The cap of 6 piles per lot is checked again here, at the time the pile is made.
            if (lot == null || lot.GetObjects<TrashPile>().Length >= 6) return false;
            TrashPile pile = null; bool accepted = false;
            try {
                pile = GlobalFunctions.CreateObjectOutOfWorld("TrashPileIndoor") as TrashPile;
                if (pile == null) return false;
                World.FindGoodLocationParams fgl = new World.FindGoodLocationParams(ghost.Position);
                // Off-lot spots are allowed in the search, so the lot check after placement is
                // what keeps litter on the ghost's own lot.
                fgl.BooleanConstraints |= (FindGoodLocationBooleans.PreferEmptyTiles
                    | FindGoodLocationBooleans.AllowOffLot
                    | FindGoodLocationBooleans.AllowOnSlopes);
                Vector3 position;
                Vector3 forward;
                if (!GlobalFunctions.FindGoodLocation(pile, fgl, out position, out forward)) return false;
                pile.OverrideHidden = true; pile.TrashUnits = TrashPile.kTrashUnitsMedium;
                pile.UpdateVisualState(); pile.SetPosition(position); pile.SetForward(forward);
                pile.AddToWorld();
                // A pile that landed on another lot is rejected and then destroyed by the finally
                // block.
                if (pile.LotCurrent != lot) return false;
                accepted = true; return true;
            } finally {
                // Every early return and any exception lead here. A pile that was not accepted is
                // destroyed, so no half-placed pile is left behind.
                if (!accepted && pile != null && !pile.HasBeenDestroyed) pile.Destroy();
            }
        }

        /// <summary>
        /// Ends a haunt. It can be called again while the ghost is on its way back.
        /// </summary>
        private static void BeginForgottenReturn(ForgottenGraveState r, Urnstone grave, Sim ghost, string reason)
        {
            SetForgottenAngryAppearance(ghost, false);
            // A haunt that never left Waiting, or that now has a regular spirit visit for the same
            // dead, finishes at once with no walk back.
            if (r.Phase == ForgottenGravePolicy.Waiting || FindActiveSpiritVisitForDead(r.DeadId) != null) {
                r.Phase = ForgottenGravePolicy.Finished; r.VisitedCycle = r.ScheduledCycle; SaveForgottenHaunts(); return;
            }
            // ReturnStarted and the log line are set only on the first call, so the one-hour limit
            // below counts from the moment returning began.
            if (r.Phase != ForgottenGravePolicy.Returning) {
                r.Phase = ForgottenGravePolicy.Returning; r.ReturnStarted = SimClock.CurrentTicks; r.VisitedCycle = r.ScheduledCycle;
                SaveForgottenHaunts();
                Log("FORGOTTEN RETURN dead=" + r.DeadId + " reason=" + SafeName(reason));
            }
            CancelForgottenOtherActions(ghost, r);
            UnlockSpiritVisitGhost(r.DeadId, ghost);
            if (ghost == null) { r.Phase = ForgottenGravePolicy.Finished; SaveForgottenHaunts(); return; }
            // After an hour of Returning, if the grave still belongs to this dead, the ghost is
            // cleaned up at the grave directly. For example, a return begun at 22:00 is forced
            // when the check runs at 23:00 or later.
            if (grave != null && GraveMemorySimId(grave) == r.DeadId && SimClock.CurrentTicks - r.ReturnStarted >= SimClock.ConvertToTicks(1.0f, TimeUnit.Hours)) {
                grave.ReturnToGraveCleanup(ghost); r.Phase = ForgottenGravePolicy.Finished; SaveForgottenHaunts(); return;
            }
            string detail;
            TryReturnSpiritToGrave(r.DeadId, ghost, out detail);
            RefreshForgottenGhostVisibility(ghost);
        }

        /// <summary>
        /// Tries to spawn the ghost at its grave. The out flag tells the caller whether an attempt
        /// was used up.
        /// </summary>
        private static bool TryManifestForgotten(ForgottenGraveState r, Urnstone grave, out bool attempted)
        {
            attempted = false;
            if (grave == null || sPortraitNativeCaptureBusy || World.sIsCompositing
                || FindActiveSpiritVisitForDead(r.DeadId) != null) return false;
            long now = SimClock.CurrentTicks;
            long retry;
            // One hour must pass between spawn attempts, and there are at most 3 per scheduled
            // visit. When 3 have been used, the record finishes.
            if (sForgottenSpawnRetry.TryGetValue(r.DeadId, out retry) && now < retry) return false;
            int attempts;
            sForgottenSpawnAttempts.TryGetValue(r.DeadId, out attempts);
            if (attempts >= 3) { r.Phase = ForgottenGravePolicy.Finished; SaveForgottenHaunts(); return false; }
            attempted = true;
            // The attempt and its retry time are recorded before the spawn call, so a failed spawn
            // still counts and waits an hour.
            sForgottenSpawnAttempts[r.DeadId] = attempts + 1;
            sForgottenSpawnRetry[r.DeadId] = ForgottenGravePolicy.AddTime(
                now, SimClock.ConvertToTicks(1.0f, TimeUnit.Hours));
            int previousPhase = r.Phase;
            if (previousPhase == ForgottenGravePolicy.Waiting) { r.Phase = ForgottenGravePolicy.Arriving; r.Started = now; }
            // The phase and visited cycle are saved before the spawn call.
            r.VisitedCycle = r.ScheduledCycle; SaveForgottenHaunts();
            string detail;
            int generation = sForgottenRuntimeGeneration;
            Sim ghost = CreateSpiritVisitGhostCemeteryProtected(null, grave, grave.DeadSimsDescription, out detail);
            // If the world began closing or the runtime generation changed during the spawn call,
            // the result is dropped without touching the record again.
            if (sAfterlifeWorldClosing || generation != sForgottenRuntimeGeneration) return false;
            // On failure, the third attempt finishes the record. Earlier failures restore the
            // previous phase, and a record that was Waiting has its visited cycle cleared. For
            // example, with 0 prior attempts the record goes back to Waiting and retries an hour
            // later, while with 2 prior attempts 2 + 1 = 3 finishes it.
            if (ghost == null) { r.Phase = attempts + 1 >= 3 ? ForgottenGravePolicy.Finished : previousPhase; if (previousPhase == ForgottenGravePolicy.Waiting && r.Phase != ForgottenGravePolicy.Finished) r.VisitedCycle = 0L; SaveForgottenHaunts(); Log("FORGOTTEN SPAWN_RETRY dead=" + r.DeadId + " detail=" + detail); return false; }
            // A live ghost is marked seen, made non-selectable, locked to this visit, has its
            // needs maintained and gets the angry look. Its visibility is then recomputed.
            sForgottenGhostSeen[r.DeadId] = true;
            EnforceGhostNonSelectable(ghost, "forgotten-visit");
            LockSpiritVisitGhost(ghost);
            MaintainSpiritVisitNeeds(ghost, r.DeadId);
            SetForgottenAngryAppearance(ghost, true);
            RefreshForgottenGhostVisibility(ghost);
            return true;
        }
    }
}
