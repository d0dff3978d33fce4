/*
 * Drives the hunter between lots in a service car and runs his search and banish actions against a
 * haunted home. Every step re-checks the active hunter case: token, stage and owned hunter. It
 * also compares the runtime generation captured at entry, so work started before a reset or world
 * close stops instead of changing the case. Search and banish follow a Begin/End pair: Begin
 * claims a shared running token and returns the generation, or -1, and callers pass that
 * generation back to Commit or End. A separate single slot tracks one native hunter action with a
 * 30-minute game-time deadline. When that deadline passes, the action is force-cancelled.
 */
namespace ZenneLor {
    using System;
    using System.Collections.Generic;
    using Sims3.Gameplay;
    using Sims3.Gameplay.Abstracts;
    using Sims3.Gameplay.Actors;
    using Sims3.Gameplay.ActiveCareer.ActiveCareers;
    using Sims3.Gameplay.CAS;
    using Sims3.Gameplay.Core;
    using Sims3.Gameplay.EventSystem;
    using Sims3.Gameplay.Interactions;
    using Sims3.Gameplay.Objects;
    using Sims3.Gameplay.Objects.Vehicles;
    using Sims3.Gameplay.Socializing;
    using Sims3.Gameplay.Utilities;
    using Sims3.SimIFace;
    using Sims3.UI;

    public partial class Bootstrap {
        /// <summary>
        /// Single slot for the native action now tracked. BeginHunterNativeAction refuses a second
        /// action while this is non-null, and EndHunterNativeAction clears it only for the same
        /// action and generation.
        /// </summary>
        private static InteractionInstance sAfterlifeHunterNativeAction;
        private static Sim sAfterlifeHunterNativeActor;
        private static long sAfterlifeHunterNativeToken;
        private static int sAfterlifeHunterNativeGeneration;
        /// <summary>
        /// Tick at which CheckHunterNativeActionDeadline cancels the tracked action. Zero means no
        /// deadline is pending or it has already fired.
        /// </summary>
        private static long sAfterlifeHunterNativeDeadline;
        /// <summary>
        /// True only when the deadline check itself added DefaultActionComplete to the actor.
        /// EndHunterNativeAction then removes that reason, and never one the actor already had.
        /// </summary>
        private static bool sAfterlifeHunterAddedCancel;
        /// <summary>
        /// Token of the search or banish now running, or 0. A search needs this to be 0, while a
        /// banish accepts 0 or its own token.
        /// </summary>
        private static long sAfterlifeHunterRunningToken;

        /// <summary>
        /// Returns true only when the trip leg is finished. Arriving drives the hunter to the
        /// family home and gets him out. Leaving first brings the car to the home if it never
        /// arrived, then boards him and routes to the return lot. The VehicleArrived and
        /// VehicleDeparted flags are saved, so a repeated call skips legs already done.
        /// </summary>
        internal static bool TravelAfterlifeHunterByCar(Sim hunter, long token, Lot target, bool leaving) {
            if (!HunterTravelAllowed(hunter, token, target, leaving)) return false;
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            if (!EnsureAfterlifeHunterUniform(hunter, c)) return false;
            // Captured once so that every re-check after a blocking drive or route call can detect
            // a runtime restart that happened meanwhile.
            int generation = sForgottenRuntimeGeneration; CarService vehicle = null;
            try {
                vehicle = HunterVehicle(c); AfterlifeHunterVehicle owned = vehicle as AfterlifeHunterVehicle;
                if (vehicle == null || !HunterTravelAllowed(hunter, token, target, leaving)) return false;
                if (!leaving) {
                    if (!c.VehicleArrived) {
                        LogSpiritNativeStage("HUNTER_DRIVE", "BEGIN", hunter, vehicle);
                        bool drive = CarNpcManager.Singleton.DriveToLotInServiceCarWithinTime(vehicle, hunter, target, 10f, true);
                        LogSpiritNativeStage("HUNTER_DRIVE", "END result=" + (drive ? "1" : "0"), hunter, vehicle);
                        if (!drive) return false;
                        // The drive can take game time, so case and generation are checked again
                        // before the arrival is recorded and saved.
                        if (!IsHunterGenerationCurrent(generation) || !HunterTravelAllowed(hunter, token, target, false)) return false;
                        c.VehicleArrived = true; if (owned != null) owned.Arrived = true; SaveAfterlifeHunterCases(); Log("HUNTER VEHICLE arrived=1 token=" + token);
                    }
                    if (vehicle.Driver == hunter) vehicle.GetOut(hunter);
                    return IsHunterGenerationCurrent(generation) && HunterTravelAllowed(hunter, token, target, false) && EnsureAfterlifeHunterUniform(hunter, c);
                }
                // A departure already recorded counts as success without moving the car again.
                if (c.VehicleDeparted) return true;
                Lot home = LotManager.GetLot(c.HomeLotId); if (home == null) return false;
                if (!c.VehicleArrived) {
                    // An empty car (null driver) is sent to the home lot first, so the hunter has
                    // something to board.
                    if (!CarNpcManager.Singleton.DriveToLotInServiceCarWithinTime(vehicle, null, home, 5f, true)) return false;
                    if (!IsHunterGenerationCurrent(generation) || !HunterTravelAllowed(hunter, token, target, true)) return false;
                    c.VehicleArrived = true; if (owned != null) owned.Arrived = true;
                }
                // Start position, used after the route to prove the car actually moved.
                Vector3 before = vehicle.Position;
                LogSpiritNativeStage("HUNTER_BOARD", "BEGIN", hunter, vehicle);
                if (vehicle.Driver != hunter && !vehicle.RouteToAndGetIn(hunter, true)) return false;
                LogSpiritNativeStage("HUNTER_BOARD", "END", hunter, vehicle);
                if (!IsHunterGenerationCurrent(generation) || !HunterTravelAllowed(hunter, token, target, true)) return false;
                Matrix44 dest = new Matrix44(); Vector3 unused = new Vector3();
                LogSpiritNativeStage("HUNTER_RETURN_DRIVE", "BEGIN", hunter, vehicle);
                // The car's street parking spot at home is freed before it is routed away.
                if (home.StreetParking != null) home.StreetParking.FreeParkingSpotForCar(vehicle);
                // Fills dest with the route matrix toward target, which for leaving must be the
                // case's return lot. The vector output is not used.
                if (!CarNpcManager.Singleton.InitCarForLotRoute(vehicle, null, target, 0f, false, ref unused, ref dest)) return false;
                if (!IsHunterGenerationCurrent(generation) || !HunterTravelAllowed(hunter, token, target, true)) return false;
                // The world transform is saved and restored around UnParent, so the car stays
                // where it stands once detached.
                if (vehicle.Parent != null) { Matrix44 tr = vehicle.Transform; vehicle.UnParent(); vehicle.Transform = tr; }
                vehicle.SetOpacity(1f, 0f); vehicle.FadeIn(false);
                Route route = vehicle.CarRoutingComponent.CreateRoute();
                route.PlanToMatrix(ref dest); if (!route.PlanResult.Succeeded()) return false;
                bool ok = vehicle.DoRoute(route);
                LogSpiritNativeStage("HUNTER_RETURN_DRIVE", "END result=" + (ok ? "1" : "0"), hunter, vehicle);
                // Success requires the route to report ok, the car to have moved at least 10 units
                // (squared distance 100), and the car to have left the home lot. For example, a
                // move of 8 units gives 64 < 100 and counts as failure.
                if (!IsHunterGenerationCurrent(generation) || !HunterTravelAllowed(hunter, token, target, true) || !ok || (vehicle.Position - before).LengthSqr() < 100f || vehicle.LotCurrent == home) return false;
                if (vehicle.Driver == hunter) vehicle.GetOut(hunter);
                c.VehicleDeparted = true; if (owned != null) owned.Departed = true; SaveAfterlifeHunterCases(); Log("HUNTER VEHICLE departed=1 token=" + token);
                return true;
            } catch (ResetException) { throw; } catch (Exception e) { LogException("HUNTER VEHICLE ROUTE", e); return false; } finally {
                // Whatever the outcome, a hunter left in the driver seat is ejected and the car
                // made visible, but only while the generation is still current.
                if (IsHunterGenerationCurrent(generation) && vehicle != null && !vehicle.HasBeenDestroyed && vehicle.Driver == hunter) { vehicle.GetOut(hunter, true); if (!vehicle.HasBeenDestroyed) { vehicle.SetOpacity(1f, 0f); vehicle.FadeIn(false); } }
            }
        }

        /// <summary>
        /// Destroys the case's car and clears its vehicle fields. Its entry in
        /// sAfterlifeHunterEctoPresets is also removed.
        /// </summary>
        private static void ReleaseAfterlifeHunterVehicle(AfterlifeHunterCase c, Sim hunter) {
            CarService vehicle = HunterVehicle(c);
            if (vehicle != null) {
                // A car driven by someone other than the hunter is left alone, and in that case
                // the case fields are not cleared either.
                if (vehicle.Driver != null && vehicle.Driver != hunter) return;
                if (vehicle.Driver == hunter && hunter != null) vehicle.GetOut(hunter, true);
                sAfterlifeHunterEctoPresets.Remove(vehicle.ObjectId.mValue);
                vehicle.Destroy();
            }
            c.VehicleId = 0UL; c.VehicleArrived = c.VehicleDeparted = false;
        }

        /// <summary>
        /// True only when a haunt state exists for this dead sim, the policy says the case controls
        /// it, and the haunt is protected. The case may be null here and is passed to the policy as
        /// is.
        /// </summary>
        private static bool HunterControlsGhost(ulong deadId) {
            AfterlifeHunterCase c = HunterCaseFor(deadId);
            ForgottenGraveState g;
            return sForgottenHaunts != null && sForgottenHaunts.TryGetValue(deadId, out g)
                && AfterlifeHunterPolicy.ControlsGhost(c, g) && IsForgottenHauntProtected(deadId);
        }

        /// <summary>
        /// Recognises the game's own banish interaction when it is run by this ghost and targets
        /// the hunter of a case that controls the ghost.
        /// </summary>
        private static bool HunterOwnsGhostAction(InteractionInstance action, ulong deadId) {
            AfterlifeHunterCase c = HunterCaseFor(deadId);
            return c != null && HunterControlsGhost(deadId) && action is GhostHunter.BeBanishedWithGhostGun
                && SpiritVisitSimId(action.InstanceActor) == deadId
                && SpiritVisitSimId(action.Target as Sim) == c.HunterId;
        }

        /// <summary>
        /// Arriving requires stage Travelling and a destination that is the case's home lot. That
        /// lot must also be the active household's home, and that household must be the case
        /// family. Leaving requires stage Leaving and the return lot.
        /// </summary>
        internal static bool HunterTravelAllowed(Sim hunter, long token, Lot destination, bool leaving) {
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            if (c == null || c.Token != token || destination == null || !IsOwnedAfterlifeHunter(hunter, c.HunterId)) return false;
            return leaving ? (c.Stage == AfterlifeHunterPolicy.Leaving && destination.LotId == c.ReturnLotId)
                : (c.Stage == AfterlifeHunterPolicy.Travelling && destination.LotId == c.HomeLotId && Household.ActiveHousehold != null
                   && Household.ActiveHousehold.HouseholdId == c.FamilyId && destination == Household.ActiveHousehold.LotHome);
        }

        /// <summary>
        /// Cancels queued hunter actions that do not fit the case's current stage.
        /// </summary>
        private static void CancelOtherHunterActions(Sim hunter, AfterlifeHunterCase c) {
            if (!IsOwnedAfterlifeHunter(hunter, c.HunterId) || hunter.InteractionQueue == null) return;
            // Nothing is cancelled while a travel action is queued, a search or banish holds this
            // token, or a native action for this token is tracked.
            if (HasAfterlifeHunterTravel(hunter, c) || sAfterlifeHunterRunningToken == c.Token
                || (sAfterlifeHunterNativeAction != null && sAfterlifeHunterNativeToken == c.Token)) return;
            foreach (InteractionInstance action in CeremonyQueueSnapshot(hunter)) {
                AfterlifeHunterTravel travel = action as AfterlifeHunterTravel;
                AfterlifeHunterBanish banish = action as AfterlifeHunterBanish;
                AfterlifeHunterSearch search = action as AfterlifeHunterSearch;
                // An action is kept when its token matches and it fits the stage. A search is kept
                // only in Ready. A travel is kept when its direction matches whether the stage is
                // Leaving. A banish is kept in Hunting or Resolved. Since && binds tighter than
                // ||, each kind is tested as its own clause.
                bool current = search != null && search.RequestToken == c.Token && c.Stage == AfterlifeHunterPolicy.Ready
                    || travel != null && travel.RequestToken == c.Token && travel.Leaving == (c.Stage == AfterlifeHunterPolicy.Leaving)
                    || banish != null && banish.RequestToken == c.Token && (c.Stage == AfterlifeHunterPolicy.Hunting || c.Stage == AfterlifeHunterPolicy.Resolved);
                if (action != null && !action.Cancelled && action.InstanceActor == hunter && !current) {
                    action.MustRun = false; action.CancellableByPlayer = true; hunter.InteractionQueue.CancelInteraction(action, false);
                }
            }
        }

        /// <summary>
        /// Queues the travel interaction at the front of the hunter's queue. It returns true if it
        /// was added or an identical one is already waiting.
        /// </summary>
        private static bool QueueAfterlifeHunterTravel(Sim hunter, AfterlifeHunterCase c, Lot lot, bool leaving) {
            if (!HunterTravelAllowed(hunter, c.Token, lot, leaving) || hunter.InteractionQueue == null) return false;
            foreach (InteractionInstance action in CeremonyQueueSnapshot(hunter)) {
                AfterlifeHunterTravel active = action as AfterlifeHunterTravel;
                // An uncancelled travel with the same token, lot and direction already counts as
                // queued, so repeated calls do not stack duplicates.
                if (active != null && !active.Cancelled && active.RequestToken == c.Token && active.Target == lot && active.Leaving == leaving) return true;
            }
            if (!GhostNightQueueIsFree(hunter)) return false;
            AfterlifeHunterTravel.Definition definition = new AfterlifeHunterTravel.Definition { RequestToken = c.Token, Leaving = leaving, bRingDoorbell = false, mShouldTestTimeOfLastVisit = false };
            AfterlifeHunterTravel travel = new AfterlifeHunterTravel { RequestToken = c.Token, Leaving = leaving };
            InitSpiritSharedNativeAction(travel, definition, lot, hunter, InteractionPriorityLevel.UserDirected);
            travel.IgnoreOutdoorHosts = true; travel.MustRun = true;
            return hunter.InteractionQueue.AddNext(travel);
        }

        /// <summary>
        /// Validates a banish in full. The case must be Hunting, its search complete and its
        /// outcome undetermined. Hunter and ghost must share the active household's home lot, and
        /// the ghost must be the case's dead sim under the hunter's control.
        /// </summary>
        internal static bool HunterBanishAllowed(Sim hunter, Sim ghost, long token) {
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            if (c == null || c.Token != token || !c.SearchComplete || c.Stage != AfterlifeHunterPolicy.Hunting || c.Outcome != AfterlifeHunterPolicy.Undetermined
                || !IsOwnedAfterlifeHunter(hunter, c.HunterId) || SpiritVisitSimId(ghost) != c.DeadId || !HunterControlsGhost(c.DeadId)
                || hunter.LotCurrent == null || hunter.LotCurrent != ghost.LotCurrent
                || Household.ActiveHousehold == null || hunter.LotCurrent != Household.ActiveHousehold.LotHome) return false;
            if (!(hunter.Occupation is GhostHunter)) return false;
            Urnstone grave = FindCemeteryGhostGrave(c.DeadId);
            // The indexer is reached only after HunterControlsGhost confirmed the entry exists.
            // The haunt must not have reached its end tick.
            return grave != null && grave.DeadSimsDescription == ghost.SimDescription && !ghost.HasBeenDestroyed
                && IsAfterlifeDead(ghost.SimDescription) && SimClock.CurrentTicks < sForgottenHaunts[c.DeadId].Ends;
        }

        /// <summary>
        /// Returns the runtime generation on success or -1. Another banish with the same token may
        /// proceed, but a different running token blocks it.
        /// </summary>
        internal static int BeginHunterBanish(Sim hunter, Sim ghost, long token) {
            if (!HunterBanishAllowed(hunter, ghost, token) || (sAfterlifeHunterRunningToken != 0 && sAfterlifeHunterRunningToken != token)
                || !EnsureAfterlifeHunterUniform(hunter, ActiveAfterlifeHunterCase())) return -1;
            sAfterlifeHunterRunningToken = token;
            return sForgottenRuntimeGeneration;
        }

        /// <summary>
        /// Records the outcome once, and only if the generation from BeginHunterBanish is still
        /// current and the banish is still allowed.
        /// </summary>
        internal static bool CommitHunterBanish(Sim hunter, Sim ghost, long token, int generation, bool nativeWon) {
            if (generation != sForgottenRuntimeGeneration || !HunterBanishAllowed(hunter, ghost, token)) return false;
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            // A forced outcome overrides the native result. For example, ForcedOutcome Lost with
            // nativeWon true gives won false, and Undetermined with nativeWon true gives true.
            bool won = c.ForcedOutcome == AfterlifeHunterPolicy.Won || c.ForcedOutcome != AfterlifeHunterPolicy.Lost && nativeWon;
            if (!AfterlifeHunterPolicy.Commit(c, won)) return false;
            SaveAfterlifeHunterCases(); return true;
        }

        /// <summary>
        /// A generation is stale once the afterlife world is closing or the runtime generation has
        /// moved on.
        /// </summary>
        internal static bool IsHunterGenerationCurrent(int generation) { return !sAfterlifeWorldClosing && generation == sForgottenRuntimeGeneration; }

        /// <summary>
        /// Claims the native-action slot and starts a deadline 30 game minutes from now. It returns
        /// the generation, or -1 when the case does not match or the slot is taken.
        /// </summary>
        internal static int BeginHunterNativeAction(Sim actor, InteractionInstance action, long token) {
            int generation = sForgottenRuntimeGeneration;
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            if (!IsHunterGenerationCurrent(generation) || c == null || c.Token != token
                || !IsOwnedAfterlifeHunter(actor, c.HunterId) || sAfterlifeHunterNativeAction != null) return -1;
            sAfterlifeHunterNativeAction = action; sAfterlifeHunterNativeActor = actor;
            sAfterlifeHunterNativeToken = token; sAfterlifeHunterNativeGeneration = generation;
            sAfterlifeHunterAddedCancel = false;
            sAfterlifeHunterNativeDeadline = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(30f, TimeUnit.Minutes));
            return generation;
        }

        /// <summary>
        /// Releases the slot only for the same action and generation, so a stale caller cannot
        /// clear a newer action.
        /// </summary>
        internal static void EndHunterNativeAction(InteractionInstance action, int generation) {
            if (sAfterlifeHunterNativeAction != action || sAfterlifeHunterNativeGeneration != generation) return;
            Sim actor = sAfterlifeHunterNativeActor; bool added = sAfterlifeHunterAddedCancel;
            sAfterlifeHunterNativeAction = null; sAfterlifeHunterNativeActor = null;
            sAfterlifeHunterNativeToken = sAfterlifeHunterNativeDeadline = 0; sAfterlifeHunterAddedCancel = false;
            if (added && IsHunterGenerationCurrent(generation) && actor != null && !actor.HasBeenDestroyed)
                actor.RemoveExitReason(ExitReason.DefaultActionComplete);
        }

        /// <summary>
        /// Called with the current tick. Once the deadline passes, the tracked action is cancelled
        /// exactly once, because the deadline is zeroed before the cancel.
        /// </summary>
        private static void CheckHunterNativeActionDeadline(AfterlifeHunterCase c, long now) {
            InteractionInstance action = sAfterlifeHunterNativeAction; Sim actor = sAfterlifeHunterNativeActor;
            if (action == null || c.Token != sAfterlifeHunterNativeToken || sAfterlifeHunterNativeDeadline == 0
                || now < sAfterlifeHunterNativeDeadline || !IsHunterGenerationCurrent(sAfterlifeHunterNativeGeneration)
                || !IsOwnedAfterlifeHunter(actor, c.HunterId)) return;
            sAfterlifeHunterNativeDeadline = 0;
            AfterlifeHunterSearch search = action as AfterlifeHunterSearch;
            // A timed-out room-routed search marks its room as skipped for an hour, so the next
            // search picks an anchor elsewhere.
            if (search != null && search.UseRoomRouting) SkipHunterSearchRoom(actor, c.Token, LotManager.GetLot(c.HomeLotId), sAfterlifeHunterNativeGeneration, search.SearchRoom);
            action.MustRun = false; action.CancellableByPlayer = true;
            // The exit reason is added to help the cancel end the action. The flag records whether
            // it was new, so EndHunterNativeAction removes only that one.
            sAfterlifeHunterAddedCancel = !actor.HasExitReason(ExitReason.DefaultActionComplete);
            actor.AddExitReason(ExitReason.DefaultActionComplete); actor.InteractionQueue.CancelInteraction(action, false);
            Log("HUNTER ACTION_TIMEOUT token=" + c.Token + " action=" + action.GetType().Name);
        }

        internal static bool HunterBanishWon(long token) {
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase(); return c != null && c.Token == token && c.Outcome == AfterlifeHunterPolicy.Won;
        }

        /// <summary>
        /// Releases the running token. A decided outcome is finalized. An undecided banish still in
        /// Hunting drops back to Ready and may retry after one game minute.
        /// </summary>
        internal static void EndHunterBanish(long token, int generation) {
            if (generation != sForgottenRuntimeGeneration) return;
            if (sAfterlifeHunterRunningToken == token) sAfterlifeHunterRunningToken = 0;
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            if (c == null || c.Token != token) return;
            if (c.Outcome != AfterlifeHunterPolicy.Undetermined) FinalizeHunterOutcome(c);
            else if (c.Stage == AfterlifeHunterPolicy.Hunting) { c.Stage = AfterlifeHunterPolicy.Ready; c.NextAttempt = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(1f, TimeUnit.Minutes)); SaveAfterlifeHunterCases(); }
        }

        /// <summary>
        /// A search needs stage Ready, no completed search, an undetermined outcome, and the hunter
        /// on the case's home lot, which is the active family's home. The haunt state must exist
        /// and the policy's CanCall must pass now.
        /// </summary>
        internal static bool HunterSearchAllowed(Sim hunter, long token, Lot home) {
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            ForgottenGraveState g;
            return c != null && c.Token == token && c.Stage == AfterlifeHunterPolicy.Ready && !c.SearchComplete && c.Outcome == AfterlifeHunterPolicy.Undetermined
                && IsOwnedAfterlifeHunter(hunter, c.HunterId) && hunter.LotCurrent == home && home != null && home.LotId == c.HomeLotId
                && Household.ActiveHousehold != null && Household.ActiveHousehold.HouseholdId == c.FamilyId
                && Household.ActiveHousehold.LotHome == home && sForgottenHaunts != null && sForgottenHaunts.TryGetValue(c.DeadId, out g)
                && AfterlifeHunterPolicy.CanCall(g, c.FamilyId, c.HomeLotId, SimClock.CurrentTicks);
        }

        /// <summary>
        /// Unlike a banish, a search starts only when no token at all is running.
        /// </summary>
        internal static int BeginHunterSearch(Sim hunter, long token, Lot home) {
            if (!HunterSearchAllowed(hunter, token, home) || sAfterlifeHunterRunningToken != 0 || !EnsureAfterlifeHunterUniform(hunter, ActiveAfterlifeHunterCase())) return -1;
            sAfterlifeHunterRunningToken = token;
            return sForgottenRuntimeGeneration;
        }

        /// <summary>
        /// The token is released only by a caller whose generation is still current.
        /// </summary>
        internal static void EndHunterSearch(long token, int generation) { if (IsHunterGenerationCurrent(generation) && sAfterlifeHunterRunningToken == token) sAfterlifeHunterRunningToken = 0; }

        /// <summary>
        /// Counts a search with this token even if it is already cancelled.
        /// </summary>
        private static bool HasAfterlifeHunterSearch(Sim hunter, AfterlifeHunterCase c) {
            foreach (InteractionInstance action in CeremonyQueueSnapshot(hunter)) {
                AfterlifeHunterSearch search = action as AfterlifeHunterSearch;
                if (search != null && search.RequestToken == c.Token) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a search anchor near the hunter and queues a search action at the front of the
        /// queue.
        /// </summary>
        private static bool QueueAfterlifeHunterSearch(Sim hunter, AfterlifeHunterCase c, Lot home) {
            if (!HunterSearchAllowed(hunter, c.Token, home) || !GhostNightQueueIsFree(hunter)) return false;
            GameObject anchor = null; GameObject[] objects = home.GetObjects<GameObject>();
            // Up to three passes loosen the rules until an anchor is found. Pass 0 takes
            // unsearched rooms with a positive room id. Pass 1 takes any unsearched room. Pass 2
            // allows searched rooms but skips objects closer than 3 units (squared 9). Each pass
            // keeps the nearest qualifying object.
            for (int pass = 0; pass < 3 && anchor == null; pass++) {
                float best = float.MaxValue;
                for (int off = 0; off < objects.Length; off++) {
                    // Scanning starts at an offset of SearchScans. With the strict < below, ties
                    // in distance go to a different object as the scan count grows.
                    GameObject o = objects[(off + c.SearchScans) % objects.Length];
                    if (o == null || o.HasBeenDestroyed || !o.InWorld || o.InInventory || o.InUse || o is Sim || o is Urnstone) continue;
                    // Rooms marked by SkipHunterSearchRoom are ignored until their expiry tick.
                    long until; if (sAfterlifeHunterSkippedRooms.TryGetValue(o.RoomId, out until) && SimClock.CurrentTicks < until) continue;
                    if (pass < 2 && AfterlifeHunterPolicy.RoomSearched(c, o.RoomId)) continue;
                    if (pass == 0 && o.RoomId <= 0) continue;
                    float distance = (o.Position - hunter.Position).LengthSqr();
                    if (pass == 2 && distance < 9f) continue;
                    if (distance >= best) continue;
                    best = distance; anchor = o;
                }
            }
            // An anchor in an already searched room can only come from pass 2. The searched list
            // is then reset so rooms are cycled again.
            if (anchor != null && AfterlifeHunterPolicy.RoomSearched(c, anchor.RoomId)) c.SearchedRooms = "";
            // Without an anchor, the hunter scans his own room and moves first only after the
            // first scan.
            AfterlifeHunterSearch action = new AfterlifeHunterSearch { RequestToken = c.Token, SearchAnchor = anchor, MoveBeforeScan = anchor == null && c.SearchScans > 0, UseRoomRouting = true, SearchRoom = anchor == null ? hunter.RoomId : anchor.RoomId };
            // From the third scan on (SearchScans of 2 or more), a ghost on the home lot in a room
            // that is not skipped becomes the anchor itself.
            if (c.SearchScans >= 2) { Urnstone grave = FindCemeteryGhostGrave(c.DeadId); ForgottenGraveState state; Sim ghost = sForgottenHaunts.TryGetValue(c.DeadId, out state) ? ForgottenGhost(state, grave) : null; long skippedUntil; if (ghost != null && !ghost.HasBeenDestroyed && ghost.LotCurrent == home && (!sAfterlifeHunterSkippedRooms.TryGetValue(ghost.RoomId, out skippedUntil) || SimClock.CurrentTicks >= skippedUntil)) { action.SearchRoom = ghost.RoomId; action.SearchAnchor = ghost; action.MoveBeforeScan = true; } }
            InitSpiritSharedNativeAction(action, AfterlifeHunterSearch.Definition.Singleton, home, hunter, InteractionPriorityLevel.UserDirected);
            action.MustRun = true;
            return hunter.InteractionQueue.AddNext(action);
        }

        /// <summary>
        /// Records the result of one search. An unscanned attempt counts toward giving up, and a
        /// scanned one may find the ghost.
        /// </summary>
        internal static void CompleteHunterSearch(Sim hunter, long token, Lot home, int generation, bool scanned) {
            if (!(IsHunterGenerationCurrent(generation) && HunterSearchAllowed(hunter, token, home))) return;
            AfterlifeHunterCase c = ActiveAfterlifeHunterCase();
            // Each failed attempt retries after one game minute. The fourth consecutive failure
            // starts the hunter leaving.
            if (!scanned) { c.Attempts++; c.NextAttempt = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(1f, TimeUnit.Minutes)); SaveAfterlifeHunterCases(); if (c.Attempts >= 4) BeginHunterLeave(c, "search-unreachable"); return; }
            Urnstone grave = FindCemeteryGhostGrave(c.DeadId);
            Sim ghost = ForgottenGhost(sForgottenHaunts[c.DeadId], grave);
            // The ghost counts as found only after at least two earlier scans, in the hunter's
            // room and within 12 units (squared distance 144). So the first two scans never find
            // it.
            bool found = c.SearchScans >= 2 && ghost != null && !ghost.HasBeenDestroyed && ghost.LotCurrent == home
                && ghost.RoomId == hunter.RoomId && (ghost.Position - hunter.Position).LengthSqr() <= 144f;
            AfterlifeHunterPolicy.RecordScan(c, hunter.RoomId, found);
            // A completed scan resets the failure count and allows the next search at once.
            c.NextAttempt = SimClock.CurrentTicks; c.Attempts = 0; SaveAfterlifeHunterCases();
            Log("HUNTER SEARCH scanned=1 room=" + hunter.RoomId + " found=" + (found ? "1" : "0") + " token=" + token);
            if (found) { c.Attempts = 0; QueueAfterlifeHunterBanish(hunter, ghost, c); ShowAfterlifeDiagnosticNotice("Охотник обнаружил духа.", true); }
        }

        /// <summary>
        /// Only recorded while the search is still allowed. The room is skipped for one game hour
        /// from now.
        /// </summary>
        internal static void SkipHunterSearchRoom(Sim hunter, long token, Lot home, int generation, int room) {
            if (!(IsHunterGenerationCurrent(generation) && HunterSearchAllowed(hunter, token, home))) return;
            sAfterlifeHunterSkippedRooms[room] = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(1f, TimeUnit.Hours));
            Log("HUNTER SEARCH_ROOM unavailable=" + room + " token=" + token);
        }
    }
}
