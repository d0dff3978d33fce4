/*
 * Runs a ghost-hunter service call against a haunting ghost and keeps the records for
 * forgotten-grave haunts. Each call to UpdateAfterlifeHunterService advances the active hunter
 * case one step. The case moves through actor creation, travel to the home lot, a search, a queued
 * banish, and then leaving and releasing the actor and vehicle. Every retry is throttled by
 * NextAttempt and capped by Attempts or a timeout, and each state change is persisted with
 * SaveAfterlifeHunterCases. Outcomes flow back into the haunt record, season changes either calm
 * haunts or start a winter repeat, and a generation counter lets in-flight work notice a runtime
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Sims3.SimIFace;
using Sims3.UI;
using Sims3.Gameplay;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Loaded lazily from sForgottenHauntStore by EnsureForgottenHaunts (null until then).
        private static Dictionary<ulong, ForgottenGraveState> sForgottenHaunts;
        /// <summary>
        /// Holds the store string that sForgottenFamilies was last parsed from.
        /// ForgottenFormerFamily reparses only when sGraveMemoryFormerHouseholdStore differs from
        /// it by ordinal comparison. It is reset to null on runtime reset, so the next lookup
        /// always reparses.
        /// </summary>
        private static string sForgottenFamiliesSource;
        /// <summary>
        /// Guards UpdateAfterlifeHunterService against re-entry. It is cleared in that method's
        /// finally block, so an exception cannot leave it set.
        /// </summary>
        private static bool sAfterlifeHunterUpdateBusy;

        /// <summary>
        /// Queues the banish interaction on the hunter, aimed at the ghost. Returns true if a live
        /// banish is already queued or the new one was accepted. Returns false if a precondition
        /// fails or AddNext rejects it.
        /// </summary>
        private static bool QueueAfterlifeHunterBanish(Sim hunter, Sim ghost, AfterlifeHunterCase c)
        {
            // The hunter's queue must be free, or busy only with this case's own search.
            // EnsureAfterlifeHunterUniform is evaluated last, so it only runs once every other
            // check has passed.
            if ((!GhostNightQueueIsFree(hunter) && !HasAfterlifeHunterSearch(hunter, c)) || ghost == null || ghost.InteractionQueue == null || !c.SearchComplete || !EnsureAfterlifeHunterUniform(hunter, c)) return false;
            // Any uncancelled banish already on the queue counts as success, and Attempts is not
            // incremented for it.
            foreach (InteractionInstance instance in CeremonyQueueSnapshot(hunter)) if (instance is AfterlifeHunterBanish && !instance.Cancelled) return true;
            // Stage becomes Hunting and a one-hour lease starts before queuing. Once LeaseUntil
            // passes, the update loop gives up with "hunt-timeout". Attempts rises here, and the
            // loop leaves after the third banish attempt. The ghost's other actions are cancelled
            // so it is free for the banish.
            c.Stage = AfterlifeHunterPolicy.Hunting; c.Attempts++; c.LeaseUntil = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(1, TimeUnit.Hours)); SaveAfterlifeHunterCases(); CancelForgottenOtherActions(ghost, sForgottenHaunts[c.DeadId]);
            // RequestToken ties this interaction to the case. The Hunting branch of the update
            // counts a queued banish as running only when its token matches the case's token.
            AfterlifeHunterBanish action = new AfterlifeHunterBanish(); action.RequestToken = c.Token; InitSpiritSharedNativeAction(action, AfterlifeHunterBanish.Definition.Singleton, ghost, hunter, (InteractionPriorityLevel)11); action.MustRun = true;
            bool queued = hunter.InteractionQueue.AddNext(action);
            // On rejection the stage rolls back to Ready, so the next update can retry once
            // NextAttempt passes.
            if (!queued) { c.Stage = AfterlifeHunterPolicy.Ready; SaveAfterlifeHunterCases(); }
            return queued;
        }
        /// <summary>
        /// Moves a case to Leaving. Only the first call resets Attempts and NextAttempt and records
        /// LeavingAt, which starts the two-hour leaving window. Later calls only repeat the
        /// cancellations.
        /// </summary>
        private static void BeginHunterLeave(AfterlifeHunterCase c, string reason)
        {
            // The "could not complete" notice is sent only for the listed failure reasons while
            // the outcome is still undetermined. Won, lost, spring-calm, test-stop and
            // visit-no-longer-active leave without it.
            if (c.Stage != AfterlifeHunterPolicy.Leaving) { c.Stage = AfterlifeHunterPolicy.Leaving; c.LeavingAt = SimClock.CurrentTicks; c.Attempts = 0; c.NextAttempt = SimClock.CurrentTicks; SaveAfterlifeHunterCases(); Log("HUNTER LEAVE token=" + c.Token + " reason=" + SafeName(reason)); if (c.Outcome == AfterlifeHunterPolicy.Undetermined && (reason == "native-creation-unavailable" || reason == "route-or-sync-failed" || reason == "call-timeout" || reason == "hunt-timeout" || reason == "search-unreachable")) NotifyAfterlifeHunter(AfterlifeText.Player("Охотник не смог завершить вызов. Пока дух находится дома, можно вызвать охотника снова.", "The ghost hunter could not complete the call. You can call again while the spirit is still at home."), false); }
            // On every call, the hunter's other actions are cancelled, and so are the ghost's when
            // its haunt record and ghost can be found.
            CancelOtherHunterActions(HunterActor(c), c); ForgottenGraveState r; Urnstone g = FindCemeteryGhostGrave(c.DeadId); if (sForgottenHaunts != null && sForgottenHaunts.TryGetValue(c.DeadId, out r)) { Sim ghost = ForgottenGhost(r, g); if (ghost != null) CancelForgottenOtherActions(ghost, r); }
        }
        /// <summary>
        /// Applies a resolved hunt outcome to the haunt and sends the hunter away.
        /// </summary>
        private static void FinalizeHunterOutcome(AfterlifeHunterCase c)
        {
            // Waits while the banish holding this case's token is still running. Because
            // BeginHunterLeave moves the stage off Resolved, the outcome is applied only once.
            if (c.Stage != AfterlifeHunterPolicy.Resolved || c.Outcome == (int)AfterlifeHunterOutcome.None || sAfterlifeHunterRunningToken == c.Token) return;
            // Only Caught counts as a win. Any other non-None outcome is reported as a loss.
            bool won = c.Outcome == (int)AfterlifeHunterOutcome.Caught;
            // The ghost is sent home only if the haunt record still matches this case's family,
            // home lot and cycle. A stale case therefore leaves a newer visit untouched.
            ForgottenGraveState r; if (sForgottenHaunts != null && sForgottenHaunts.TryGetValue(c.DeadId, out r) && r.FamilyId == c.FamilyId && r.HomeLotId == c.HomeLotId && r.ScheduledCycle == c.Cycle) { Urnstone g = FindCemeteryGhostGrave(c.DeadId); BeginForgottenReturn(r, g, ForgottenGhost(r, g), won ? "hunter-won" : "hunter-lost-calm"); }
            BeginHunterLeave(c, won ? "won" : "lost");
            NotifyAfterlifeHunter(won ? AfterlifeText.Player("Охотник поймал духа. В доме снова спокойно.", "The ghost hunter caught the spirit. Your home is peaceful again.") : AfterlifeText.Player("Охотнику не удалось поймать духа. Дух затих и покидает дом.", "The ghost hunter could not catch the spirit. It has calmed down and is leaving the house."), won);
        }
        /// <summary>
        /// Final step of a case: it releases the vehicle, removes a temporary hunter sim if there
        /// is one, and marks the case Done.
        /// </summary>
        private static void ReleaseAfterlifeHunterActor(AfterlifeHunterCase c)
        {
            SimDescription hunterDescription = c.HunterId == 0ul ? null : SimDescription.Find(c.HunterId); Sim hunter = hunterDescription == null ? null : hunterDescription.CreatedSim; Lot homeLot = LotManager.GetLot(c.HomeLotId);
            // While the vehicle has arrived but not departed, release is postponed and retried
            // hourly. LeavingAt is reset so the two-hour window restarts, and the player is warned
            // about the road. Example: blocked at 10:00 gives a notice and a next check at 11:00.
            if (hunter != null && !hunter.HasBeenDestroyed && homeLot != null && c.VehicleArrived && !c.VehicleDeparted) { long now = SimClock.CurrentTicks; if (now < c.NextAttempt) return; c.Attempts = 0; c.LeavingAt = now; c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(1, TimeUnit.Hours)); SaveAfterlifeHunterCases(); NotifyAfterlifeHunter(AfterlifeText.Player("Охотник пока не может выехать. Проверьте, свободен ли проезд к дороге.", "The ghost hunter cannot leave yet. Check that the road is accessible."), false); return; }
            ReleaseAfterlifeHunterVehicle(c, hunter);
            // Only a living NPC-household sim, whose description really has HunterId and is not
            // the dead sim, is removed from the world and disposed. Any other hunter is only
            // unlocked.
            if (hunterDescription != null && hunterDescription.SimDescriptionId == c.HunterId && c.HunterId != c.DeadId && hunterDescription.Household == Household.NpcHousehold && !IsAfterlifeDead(hunterDescription)) { UnlockSpiritVisitGhost(c.HunterId, hunter); if (hunter != null && !hunter.HasBeenDestroyed) hunter.RemoveFromWorld(); hunterDescription.Dispose(); } else UnlockSpiritVisitGhost(c.HunterId, hunter);
            // Clearing HunterId and its uniform entry and setting Done ends the case for good.
            sAfterlifeHunterUniforms.Remove(c.HunterId); c.HunterId = 0ul; c.Stage = AfterlifeHunterPolicy.Done; SaveAfterlifeHunterCases();
        }
        /// <summary>
        /// Advances the active case by one step. The order of the checks sets priority: resolved
        /// outcome, visit validity, leaving, actor creation, hunt lease, call timeout, travel,
        /// search, then banish.
        /// </summary>
        private static void UpdateAfterlifeHunterService()
        {
            if (sAfterlifeWorldClosing || sAfterlifeHunterUpdateBusy) return; sAfterlifeHunterUpdateBusy = true;
            try
            {
            // The generation is captured so the code can detect a runtime reset that happens
            // during actor creation. The record r and the ghost may be null here.
            SyncAfterlifeHunterPhones(false); AfterlifeHunterCase c = ActiveAfterlifeHunterCase(); if (c == null) return; int generation = sForgottenRuntimeGeneration; long now = SimClock.CurrentTicks; EnsureForgottenHaunts(); CheckHunterNativeActionDeadline(c, now); ForgottenGraveState r = null; sForgottenHaunts.TryGetValue(c.DeadId, out r); Urnstone g = FindCemeteryGhostGrave(c.DeadId); Sim ghostVisit = r == null ? null : ForgottenGhost(r, g); Sim hunter = HunterActor(c);
            if (c.Stage == AfterlifeHunterPolicy.Resolved) { FinalizeHunterOutcome(c); return; }
            Household home = Household.ActiveHousehold; Lot homeLot = home == null ? null : home.LotHome;
            // Any stage other than Leaving is abandoned when the visit no longer qualifies. That
            // covers a missing record, CanCall failing for the current household and lot, a
            // missing ghost or grave, or a changed former family. The Leaving branch then runs on
            // this same call.
            if (c.Stage != AfterlifeHunterPolicy.Leaving && (r == null || !AfterlifeHunterPolicy.CanCall(r, home == null ? 0ul : home.HouseholdId, homeLot == null ? 0ul : homeLot.LotId, now) || ghostVisit == null || g == null || ForgottenFormerFamily(c.DeadId) != c.FamilyId)) BeginHunterLeave(c, "visit-no-longer-active");
            // While leaving, the code waits for a running banish. With no hunter it releases at
            // once. A queued trip is allowed to run, but two hours after LeavingAt it is
            // force-cancelled, with MustRun cleared so the cancel is allowed.
            if (c.Stage == AfterlifeHunterPolicy.Leaving) { if (sAfterlifeHunterRunningToken == c.Token) return; if (hunter == null) { ReleaseAfterlifeHunterActor(c); return; } CancelOtherHunterActions(hunter, c); if (HasAfterlifeHunterTravel(hunter, c)) { if (now - c.LeavingAt >= SimClock.ConvertToTicks(2, TimeUnit.Hours)) foreach (InteractionInstance item in CeremonyQueueSnapshot(hunter)) if (item is AfterlifeHunterTravel) { item.MustRun = false; item.CancellableByPlayer = true; hunter.InteractionQueue.CancelInteraction(item, false); } return; }
                // Release happens when any of these holds: the vehicle has departed, there is no
                // home lot, the hunter never arrived and is off the home lot, three trips have
                // been used, or two hours have passed. Example: LeavingAt 14:00 means release by
                // 16:00 at the latest.
                CarService vehicle = HunterVehicle(c); if ((vehicle != null && c.VehicleDeparted) || homeLot == null || (!c.VehicleArrived && hunter.LotCurrent != homeLot) || c.Attempts >= 3 || now - c.LeavingAt >= SimClock.ConvertToTicks(2, TimeUnit.Hours)) { ReleaseAfterlifeHunterActor(c); return; }
                // Sends the hunter to ReturnLotId if it is set and differs from the home lot, at
                // most once every 10 minutes. Each accepted trip counts as an attempt.
                if (!PrepareAfterlifeHunterVehicle(hunter, c, now)) return; { Lot targetLot = c.ReturnLotId == 0ul ? null : LotManager.GetLot(c.ReturnLotId); if (targetLot != null && targetLot != homeLot && now >= c.NextAttempt && QueueAfterlifeHunterTravel(hunter, c, targetLot, true)) { c.Attempts++; c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(10, TimeUnit.Minutes)); SaveAfterlifeHunterCases(); } } return; }
            // Without an actor, creation is tried up to three times, 15 minutes apart, and skipped
            // while portrait capture or compositing is busy. The counters are saved before
            // creating. Example: failures at 9:00, 9:15 and 9:30 mean that at 9:45 the hunter
            // leaves with "native-creation-unavailable".
            if (hunter == null) { if (now < c.NextAttempt) return; if (c.Attempts >= 3) { BeginHunterLeave(c, "native-creation-unavailable"); return; } if (sPortraitNativeCaptureBusy || World.sIsCompositing) return; c.Attempts++; c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(15, TimeUnit.Minutes)); SaveAfterlifeHunterCases(); hunter = CreateAfterlifeHunterActor(c, g); if (sAfterlifeWorldClosing || generation != sForgottenRuntimeGeneration || c.Stage == AfterlifeHunterPolicy.Leaving) return; if (hunter == null) return; c.Stage = AfterlifeHunterPolicy.Travelling; c.Attempts = 0; c.NextAttempt = now; SaveAfterlifeHunterCases(); Log("HUNTER ACTOR_READY token=" + c.Token); return; }
            // Each step keeps the hunter locked, keeps its needs maintained and clears its
            // unrelated actions.
            LockSpiritVisitGhost(hunter); MaintainSpiritVisitNeeds(hunter, c.HunterId); CancelOtherHunterActions(hunter, c);
            // The lease is checked before running status, so an hour-old hunt ends even if its
            // banish is still queued. A finished banish returns the case to Ready and falls
            // through to queue another.
            if (c.Stage == AfterlifeHunterPolicy.Hunting) { bool running = sAfterlifeHunterRunningToken == c.Token; foreach (InteractionInstance item in CeremonyQueueSnapshot(hunter)) if (item is AfterlifeHunterBanish && !item.Cancelled && ((AfterlifeHunterBanish)item).RequestToken == c.Token) running = true; if (now >= c.LeaseUntil) { BeginHunterLeave(c, "hunt-timeout"); return; } if (!running) { c.Stage = AfterlifeHunterPolicy.Ready; SaveAfterlifeHunterCases(); } else return; }
            // Six hours after the call, the case gives up whatever its stage.
            if (now - c.Called >= SimClock.ConvertToTicks(6, TimeUnit.Hours)) { BeginHunterLeave(c, "call-timeout"); return; }
            // A queued trip for this case must finish before anything else happens.
            if (HasAfterlifeHunterTravel(hunter, c)) return;
            if (hunter.LotCurrent != homeLot && !PrepareAfterlifeHunterVehicle(hunter, c, now)) return;
            // Off the home lot, travel is queued at most every 10 minutes, for up to three
            // accepted trips. A rejected queue does not advance NextAttempt, so it is retried on
            // the next call.
            if (hunter.LotCurrent != homeLot) { c.Stage = AfterlifeHunterPolicy.Travelling; if (now < c.NextAttempt) return; if (c.Attempts >= 3) { BeginHunterLeave(c, "route-or-sync-failed"); return; } if (QueueAfterlifeHunterTravel(hunter, c, homeLot, false)) { c.Attempts++; c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(10, TimeUnit.Minutes)); } SaveAfterlifeHunterCases(); return; }
            if (!PrepareAfterlifeHunterVehicle(hunter, c, now)) return;
            // On arrival the counters reset, so the search and the banish each get their own
            // attempt budget.
            if (c.Stage == AfterlifeHunterPolicy.Travelling) { c.Attempts = 0; c.NextAttempt = now; } c.Stage = AfterlifeHunterPolicy.Ready;
            // The search waits for a queued search to finish and is re-queued every two minutes.
            // Once SearchScans reaches 32, the hunter leaves.
            if (!c.SearchComplete) { if (HasAfterlifeHunterSearch(hunter, c)) return; if (c.SearchScans >= 32) { BeginHunterLeave(c, "route-or-sync-failed"); return; } if (now >= c.NextAttempt) { QueueAfterlifeHunterSearch(hunter, c, homeLot); c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(2, TimeUnit.Minutes)); SaveAfterlifeHunterCases(); } return; }
            // The banish is retried every five minutes. Only QueueAfterlifeHunterBanish raises
            // Attempts after arrival, so three queued banishes end the case.
            if (now >= c.NextAttempt) { if (c.Attempts >= 3) { BeginHunterLeave(c, "route-or-sync-failed"); return; } QueueAfterlifeHunterBanish(hunter, ghostVisit, c); c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(5, TimeUnit.Minutes)); SaveAfterlifeHunterCases(); }
            }
            catch (ResetException) { throw; } catch (Exception ex) { LogException("HUNTER UPDATE", ex); }
            finally { sAfterlifeHunterUpdateBusy = false; }
        }
        /// <summary>
        /// A winter repeat is in progress when the case matches the record's cycle, family and lot,
        /// and it started in winter and is still marked as winter.
        /// </summary>
        private static bool IsHunterWinterRepeat(ForgottenGraveState r) { AfterlifeHunterCase c = r == null ? null : HunterCaseFor(r.DeadId); return c != null && c.Cycle == r.ScheduledCycle && c.FamilyId == r.FamilyId && c.HomeLotId == r.HomeLotId && c.WinterStarted && c.IsWinter; }
        /// <summary>
        /// Ensures a history case exists for the expired visit, and saves only if the policy
        /// reports a change.
        /// </summary>
        private static void OnForgottenVisitExpired(ForgottenGraveState r) { AfterlifeHunterCase c = EnsureHunterHistory(r); if (AfterlifeHunterPolicy.MarkUnresolvedExpiry(c, r)) SaveAfterlifeHunterCases(); }
        /// <summary>
        /// A repeat needs a grave that can spawn a ghost, a dead sim, an active former household,
        /// and matching family and lot ids across the grave, case and record.
        /// </summary>
        private static bool IsGraveFamilyValidForHunterRepeat(AfterlifeHunterCase c, ForgottenGraveState r)
        {
            Urnstone g = FindCemeteryGhostGrave(c.DeadId);
            return g != null && CanOrdinaryGhostSpawnFromGrave(g) && IsAfterlifeDead(g.DeadSimsDescription) && FormerHouseholdIsActive(c.DeadId) && ForgottenFormerFamily(c.DeadId) == c.FamilyId && r.FamilyId == c.FamilyId && r.HomeLotId == c.HomeLotId;
        }
        /// <summary>
        /// Spring and Summer count as warm. Winter may start a repeat, and any other season changes
        /// nothing.
        /// </summary>
        private static void AfterlifeHunterSeasonUpdate(string season, bool forceTest)
        {
            EnsureAfterlifeHunterCases(); EnsureForgottenHaunts(); bool warm = string.Equals(season, "Spring", StringComparison.OrdinalIgnoreCase) || string.Equals(season, "Summer", StringComparison.OrdinalIgnoreCase); bool winter = string.Equals(season, "Winter", StringComparison.OrdinalIgnoreCase); Household home = Household.ActiveHousehold; Lot homeLot = home == null ? null : home.LotHome; bool changed = false;
            // Warm seasons send active hunters home with "spring-calm" and return every unfinished
            // scheduled haunt, calming its grave. Test entries are skipped unless forceTest is
            // set, and the loops run over copies of the dictionaries.
            if (warm) { foreach (AfterlifeHunterCase c in new List<AfterlifeHunterCase>(sAfterlifeHunterCases.Values)) if (!c.Test || forceTest) { changed |= AfterlifeHunterPolicy.ClearWarmSeason(c); if (AfterlifeHunterPolicy.Active(c) && c.Stage != AfterlifeHunterPolicy.Leaving) BeginHunterLeave(c, "spring-calm"); } foreach (ForgottenGraveState state in new List<ForgottenGraveState>(sForgottenHaunts.Values)) if (!state.Test || forceTest) if (state.Phase != ForgottenGravePolicy.Finished && state.ScheduledCycle != 0) { Urnstone g = FindCemeteryGhostGrave(state.DeadId); BeginForgottenReturn(state, g, ForgottenGhost(state, g), "warm-season-calm"); if (g != null) SetSpiritAngry(g, false, "warm-season-calm"); } }
            // WinterDue is set once from ForgottenAutumnDue, at least 1 so that 0 keeps meaning
            // unset. When it falls due, the spawn retry state is cleared so the repeated ghost
            // spawns fresh.
            if (winter && home != null && homeLot != null) foreach (AfterlifeHunterCase c in sAfterlifeHunterCases.Values) { if (!AfterlifeHunterPolicy.WinterEligible(c, home.HouseholdId, homeLot.LotId, sForgottenHauntCycle)) continue; if (c.WinterDue == 0) { c.WinterDue = Math.Max(1L, ForgottenAutumnDue(SimClock.CurrentTicks)); changed = true; } ForgottenGraveState state; if (SimClock.CurrentTicks >= c.WinterDue && sForgottenHaunts.TryGetValue(c.DeadId, out state) && IsGraveFamilyValidForHunterRepeat(c, state) && AfterlifeHunterPolicy.StartWinter(c, state, SimClock.CurrentTicks, false)) { sForgottenSpawnRetry.Remove(state.DeadId); sForgottenSpawnAttempts.Remove(state.DeadId); sForgottenGhostSeen.Remove(state.DeadId); SaveForgottenHaunts(); changed = true; } }
            // All case changes from both branches are saved in one write.
            if (changed) SaveAfterlifeHunterCases();
        }
        /// <summary>
        /// Debug entry point. Modes 1 to 3 request a hunter with variant 0, 1 or 2. Mode 4 stops
        /// the active case, mode 5 forces the first eligible winter repeat, and mode 6 simulates
        /// spring. Any other mode returns a status report.
        /// </summary>
        internal static string AfterlifeHunterDebug(Sim actor, int mode)
        {
            EnsureForgottenHaunts(); EnsureAfterlifeHunterCases();
            if (mode == 1 || mode == 2 || mode == 3) return RequestAfterlifeHunter(actor, mode == 2 ? 1 : (mode == 3 ? 2 : 0));
            if (mode == 4) { AfterlifeHunterCase active = ActiveAfterlifeHunterCase(); if (active == null) return "Активного вызова нет."; BeginHunterLeave(active, "test-stop"); return "Вызов отменён. Охотник уходит. Это не считается неудачной попыткой ловли."; }
            // The forced repeat passes true to StartWinter and stops after the first case that
            // starts.
            if (mode == 5) { if (ActiveAfterlifeHunterCase() != null) return "Дождитесь ухода охотника."; Household home = Household.ActiveHousehold; Lot lot = home == null ? null : home.LotHome; foreach (AfterlifeHunterCase c in sAfterlifeHunterCases.Values) { ForgottenGraveState r; if (home != null && lot != null && AfterlifeHunterPolicy.WinterEligible(c, home.HouseholdId, lot.LotId, sForgottenHauntCycle) && sForgottenHaunts.TryGetValue(c.DeadId, out r) && IsGraveFamilyValidForHunterRepeat(c, r) && AfterlifeHunterPolicy.StartWinter(c, r, SimClock.CurrentTicks, true)) { sForgottenSpawnRetry.Remove(r.DeadId); sForgottenSpawnAttempts.Remove(r.DeadId); sForgottenGhostSeen.Remove(r.DeadId); SaveForgottenHaunts(); SaveAfterlifeHunterCases(); return "Зимний повтор запущен. Снимите паузу и дождитесь прибытия духа."; } } return "Зимний повтор не ожидается либо предыдущий дух ещё возвращается в могилу."; }
            if (mode == 6) { AfterlifeHunterSeasonUpdate("Spring", true); return "Проверка весны: буйные визиты прекращены, ожидающие зимние повторы сняты."; }
            // c.Stage indexes the eight labels directly, and only cases of the active household
            // are listed.
            System.Text.StringBuilder b = new System.Text.StringBuilder(); foreach (AfterlifeHunterCase c in sAfterlifeHunterCases.Values) if (Household.ActiveHousehold != null && c.FamilyId == Household.ActiveHousehold.HouseholdId) { string[] labels = { "нет вызова", "вызван", "в пути", "готовится", "охотится", "результат получен", "уходит", "завершён" }; SimDescription sd = SimDescription.Find(c.DeadId); b.Append(sd == null ? "Дух" : sd.FullName).Append(": ").Append(labels[c.Stage]); b.Append("\nОхота: ").Append(c.Outcome == (int)AfterlifeHunterOutcome.Caught ? "успех" : (c.Outcome == (int)AfterlifeHunterOutcome.Lost ? "неудача" : "результата нет")); b.Append("\nЗимний повтор: ").Append(c.WinterStarted ? "уже использован" : (c.WinterPending ? "ожидается" : "не назначен")).Append("\n\n"); }
            return b.Length == 0 ? "Вызовов и зимних повторов для активной семьи пока нет." : b.ToString();
        }
        /// <summary>
        /// Lets an interaction record the generation when it starts and, through
        /// ForgottenActionWorldValid, later detect a world close or a runtime reset.
        /// </summary>
        internal static int ForgottenActionGeneration() { return sForgottenRuntimeGeneration; }
        internal static bool ForgottenActionWorldValid(int generation) { return !sAfterlifeWorldClosing && generation == sForgottenRuntimeGeneration; }
        /// <summary>
        /// Switches a dead sim's ghost between red and normal appearance. sForgottenRedGhosts maps
        /// a sim id to the object guid string that was made red.
        /// </summary>
        private static void SetForgottenAngryAppearance(Sim ghost, bool angry)
        {
            ulong id = SpiritVisitSimId(ghost);
            if (sAfterlifeWorldClosing || ghost == null || ghost.HasBeenDestroyed || id == 0ul || ghost.SimDescription == null || !IsAfterlifeDead(ghost.SimDescription)) return;
            ObjectGuid oid = ghost.ObjectId;
            string key = oid.ToString(), previous;
            // Matching the guid means a ghost recreated with a new object id is treated as not yet
            // red.
            bool current = sForgottenRedGhosts.TryGetValue(id, out previous) && previous == key;
            if (angry == current) return;
            // Angry uses the fixed ghost state 8; calm restores the sim's own death style.
            World.ObjectSetGhostState(ghost.ObjectId, (uint)(angry ? 8 : (int)ghost.SimDescription.DeathStyle), (uint)ghost.SimDescription.AgeGenderSpecies);
            ghost.SetColorTint(1f, 1f, 1f, 0f);
            if (angry) sForgottenRedGhosts[id] = key; else sForgottenRedGhosts.Remove(id);
            Log("FORGOTTEN APPEARANCE dead=" + id + " red=" + (angry ? "1" : "0")); RefreshForgottenGhostVisibility(ghost);
        }
        /// <summary>
        /// Also keeps the haunt cycle at least 1.
        /// </summary>
        private static void EnsureForgottenHaunts() { if (sForgottenHaunts == null) sForgottenHaunts = ForgottenGravePolicy.Load(sForgottenHauntStore); if (sForgottenHauntCycle < 1L) sForgottenHauntCycle = 1L; }
        /// <summary>
        /// Does nothing if the records were never loaded, so an unloaded state cannot overwrite the
        /// store.
        /// </summary>
        private static void SaveForgottenHaunts() { if (sForgottenHaunts != null) sForgottenHauntStore = ForgottenGravePolicy.Save(sForgottenHaunts); }
        /// <summary>
        /// Parses "dead,family" pairs separated by ';'. Malformed, zero and repeated ids are
        /// skipped, so the first entry wins. Example: "12,34;12,56;x,1" yields {12:34}. Unknown ids
        /// return 0.
        /// </summary>
        private static ulong ForgottenFormerFamily(ulong id)
        {
            if (!string.Equals(sForgottenFamiliesSource, sGraveMemoryFormerHouseholdStore, StringComparison.Ordinal))
            {
                sForgottenFamilies.Clear();
                string[] pairs = (sGraveMemoryFormerHouseholdStore ?? "").Split(';');
                for (int i = 0; i < pairs.Length; i++)
                {
                    string[] a = pairs[i].Split(',');
                    ulong dead, family;
                    if (a.Length == 2 && ulong.TryParse(a[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dead) &&
                        ulong.TryParse(a[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out family) && dead != 0ul && family != 0ul &&
                        !sForgottenFamilies.ContainsKey(dead)) sForgottenFamilies.Add(dead, family);
                }
                sForgottenFamiliesSource = sGraveMemoryFormerHouseholdStore;
            }
            ulong value; return sForgottenFamilies.TryGetValue(id, out value) ? value : 0ul;
        }
        /// <summary>
        /// Returns the existing record. A new one is added only when create is true and the former
        /// family is known. New records are not saved here.
        /// </summary>
        private static ForgottenGraveState ForgottenRecord(Urnstone grave, bool create)
        {
            EnsureForgottenHaunts();
            // Recovering the grave's former family first keeps the family lookup current.
            ulong id = GraveMemorySimId(grave); if (id == 0ul) return null; RecoverGraveFormerFamily(grave);
            ForgottenGraveState r;
            if (sForgottenHaunts.TryGetValue(id, out r)) return r;
            ulong family = ForgottenFormerFamily(id);
            if (!create || family == 0ul) return null;
            r = new ForgottenGraveState(); r.DeadId = id; r.FamilyId = family; sForgottenHaunts.Add(id, r); return r;
        }
        private static bool IsForgottenHauntProtected(ulong id)
        {
            if (sAfterlifeWorldClosing || id == 0ul) return false; EnsureForgottenHaunts(); Household active = Household.ActiveHousehold; Lot lot = active == null ? null : active.LotHome;
            // Protected only if a record exists, its family still matches, and the policy protects
            // it for the active household and lot.
            ForgottenGraveState value; return sForgottenHaunts.TryGetValue(id, out value) && ForgottenFormerFamily(id) == value.FamilyId && ForgottenGravePolicy.Protects(value, active == null ? 0ul : active.HouseholdId, lot == null ? 0ul : lot.LotId);
        }
        /// <summary>
        /// Moves the haunt record and the hunter case that still carry the previous family id to
        /// the recovered one, saving each store it changes.
        /// </summary>
        private static void RebindRecoveredFamilyState(ulong id, ulong previous, ulong family)
        {
            if (previous == 0ul || previous == family) return;
            EnsureForgottenHaunts();
            ForgottenGraveState state; if (sForgottenHaunts.TryGetValue(id, out state) && state.FamilyId == previous) { state.FamilyId = family; SaveForgottenHaunts(); }
            EnsureAfterlifeHunterCases(); AfterlifeHunterCase hunter = HunterCaseFor(id); if (hunter != null && hunter.FamilyId == previous) { hunter.FamilyId = family; SaveAfterlifeHunterCases(); }
        }
        /// <summary>
        /// Any existing alarm is removed first so that repeated initialization never leaves two
        /// repeating alarms.
        /// </summary>
        private static void InitializeForgottenHaunts()
        {
            RememberActiveLivingHouseholds();
            foreach (Urnstone grave in GetCemeteryGraveSnapshot()) RecoverGraveFormerFamily(grave);
            EnsureForgottenHaunts(); EnsureAfterlifeHunterCases(); SyncAfterlifeHunterPhones(true);
            if (sForgottenHauntAlarm != AlarmHandle.kInvalidHandle) AlarmManager.Global.RemoveAlarm(sForgottenHauntAlarm);
            // The repeating alarm is one minute, game time, and is never persisted, so it must be
            // added again after each load.
            sForgottenHauntAlarm = AlarmManager.Global.AddAlarmRepeating(1f, TimeUnit.Minutes, ForgottenHauntUpdate, 1f, TimeUnit.Minutes, "Afterlife neglected family visits", AlarmType.NeverPersisted, null);
        }
        /// <summary>
        /// The generation bump invalidates in-flight work. Nulling sForgottenHaunts makes the next
        /// EnsureForgottenHaunts reload from the store.
        /// </summary>
        private static void ResetForgottenHauntRuntime()
        {
            sForgottenRuntimeGeneration++; ResetAfterlifeHunterRuntime(); sAfterlifeFamilyTrace.Clear();
            if (sForgottenHauntAlarm != AlarmHandle.kInvalidHandle) AlarmManager.Global.RemoveAlarm(sForgottenHauntAlarm);
            sForgottenHauntAlarm = AlarmHandle.kInvalidHandle; sForgottenHaunts = null; sForgottenSpawnRetry.Clear(); sForgottenSpawnAttempts.Clear(); sForgottenGhostSeen.Clear(); sForgottenFamilies.Clear(); sForgottenFamiliesSource = null; sForgottenRedGhosts.Clear(); sForgottenObjectRetry.Clear();
        }
    }
}
