/*
 * Schedules and runs a chapel farewell ceremony, and resets or deletes a city's cemetery setup.
 * ScheduleCeremonyAtNoon computes the minutes to the next 12:00 and adds two alarms: one for the
 * ceremony start and one for the family gathering 360 minutes earlier. It also arms a follow watch
 * that polls every two minutes and starts the gathering early once an active household member is
 * at the graveyard lot. BeginCeremonyFamilyGathering builds the roster, and
 * CeremonyFamilyArrivalUpdate then re-runs as a controller that seats people, drops failing
 * guests, refills slots and calls StartCeremonyNow once the start tick passes. Nearly every step
 * first checks the shared sMourningActive and sCoffinAtCeremonyLot flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.ActiveCareer;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Services;
using Sims3.SimIFace;
using Sims3.UI;
using Sims3.UI.Hud;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Set by ScheduleCeremonyAtNoon, and kept true by StartCeremonyNow while the audience is
        /// not ready. It is cleared only when the ceremony actually starts.
        /// </summary>
        private static bool sCeremonyScheduled;
        /// <summary>
        /// Absolute sim tick of the planned start. The follow watch polls while the clock is below
        /// it, and the controller calls StartCeremonyNow once the clock reaches it.
        /// </summary>
        private static long sCeremonyStartTicks;
        /// <summary>
        /// True while a follow-watch poll alarm is pending. Each poll clears it first and sets it
        /// again only when it re-adds the alarm.
        /// </summary>
        private static bool sCeremonyFollowWatchActive;
        private static bool sCeremonyOneHourGoalLogged;
        /// <summary>
        /// One-shot guard for the ALL_SEATED log line. It is reset whenever the roster is rebuilt
        /// and by the test release.
        /// </summary>
        private static bool sCeremonyFamilyAllSeatedNoticeShown;
        /// <summary>
        /// Re-entrancy guard, so that a nested call to CeremonyFamilyArrivalUpdate returns at once
        /// instead of running a second pass over the same collections.
        /// </summary>
        private static bool sCeremonyFamilyControllerRunning;
        // End of the ghost night, minutes after midnight (06:00).
        internal const int GhostNightEndMinutes = 360;

        /// <summary>
        /// Follow-watch poll. It either starts the gathering early because the player is at the
        /// graveyard lot, or re-arms itself two minutes later until the scheduled start tick.
        /// </summary>
        private static void OnCeremonyFollowWatchAlarm()
        {
            // Both tokens are closed in the finally block, so the timing and profile spans end
            // even on the early returns below.
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("OnCeremonyFollowWatchAlarm");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "OnCeremonyFollowWatchAlarm");
            try
            {
                // Cleared before any early return, so a stopped watch never looks active.
                sCeremonyFollowWatchActive = false;
                // Any of these conditions ends polling for good, because no new alarm is added on
                // this path.
                if (!sCeremonyScheduled || sCeremonyFamilyGatherStarted
                    || !sMourningActive || !sCoffinAtCeremonyLot)
                    return;

                Lot graveyard = null;
                string why;
                // Both a graveyard lot and a household member standing on it are required. A
                // failed lookup falls through to the re-poll below.
                if (TryFindCityGraveyard(out graveyard, out why) && graveyard != null
                    && HasActiveHouseholdMemberAtCeremonyLot(graveyard))
                {
                    Log("CEREMONY_FAMILY FOLLOW_TRIGGER reason=player-at-chapel");
                    BeginCeremonyFamilyGathering("player-arrived-follow");
                    return;
                }

                // Keep polling only until the scheduled moment. If the player goes elsewhere,
                // the fixed 06:00 family gathering remains scheduled.
                if (SimClock.CurrentTicks < sCeremonyStartTicks)
                {
                    try
                    {
                        // The flag is set before AddAlarm; if adding the alarm throws, the catch
                        // resets it so the watch is not reported as pending.
                        sCeremonyFollowWatchActive = true;
                        // Polling every two game minutes; for example, a schedule made at 03:00
                        // keeps polling until the noon tick unless the gathering starts first,
                        // which ends the watch at its next poll.
                        AlarmManager.Global.AddAlarm(2f, TimeUnit.Minutes,
                            new AlarmTimerCallback(OnCeremonyFollowWatchAlarm),
                            "Afterlife follow player to chapel", AlarmType.NeverPersisted, null);
                    }
                    catch { sCeremonyFollowWatchActive = false; }
                }
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Removes every roster member whose description fails IsCeremonyFamilyAge. It cancels
        /// their seat hold and any speaker duties, clears them from the household and guest lists,
        /// and sends them home when they stand on the attendance lot.
        /// </summary>
        private static void PruneUnderageCeremonyParticipants()
        {
            bool familyChanged = false;
            // Iterates a copy, so the roster can change while the loop runs.
            List<ulong> participants = new List<ulong>(sCeremonyFamilyIds);
            foreach (ulong simId in participants)
            {
                SimDescription desc = FindCeremonyDescription(simId);
                // Ids whose description cannot be found are left on the roster here.
                if (desc == null || IsCeremonyFamilyAge(desc)) continue;

                Sim participant = desc.CreatedSim;
                CancelCeremonySeatHold(participant);
                if (simId == sCeremonySpeechFamilySpeakerId)
                {
                    CancelCeremonySpeakerPodiumInteractions(participant, sCeremonySpeechPodium);
                    familyChanged = true;
                }
                // A removed sim must not stay marked as script-released, because the controller
                // skips the sim with that id.
                if (sCeremonyScriptReleasedSimId == simId) sCeremonyScriptReleasedSimId = 0UL;
                sCeremonyHouseholdParticipantIds.Remove(simId);
                RemoveCeremonyGuest(simId, "underage-excluded");

                if (participant != null && !participant.HasBeenDestroyed
                    && participant.LotCurrent == CeremonyAttendanceLot())
                    SendCeremonyGuestHome(participant, "underage-excluded");
            }
            // The speaker is re-chosen once, after the loop, even if several removed sims were
            // involved.
            if (familyChanged) sCeremonySpeechFamilySpeakerId = FindOldestCeremonyFamilyMember();
        }

        // One 06:00 start: seat the living household members two per bench up to
        // capacity, then fill the vacant slots with guests.
        private static bool BeginCeremonyFamilyGathering(string reason)
        {
            // Pruning also runs on repeat calls, so age changes are enforced every time this is
            // entered.
            if (!sMourningActive || !sCoffinAtCeremonyLot || sCeremonyEveningPending) return false;
            PruneUnderageCeremonyParticipants();

            // Once the roster exists, later calls only request the next controller pass. This
            // includes both calls that StartCeremonyNow makes.
            if (sCeremonyFamilyGatherStarted)
            {
                ScheduleCeremonyFamilyController();
                return true;
            }

            Lot lot = CeremonyAttendanceLot();
            Household family = Household.ActiveHousehold;
            if (lot == null || family == null) return false;

            // Drops cached benches so the lot is scanned again. With no benches found, the method
            // fails before any tracking state is touched.
            ClearCeremonyBenchCache();
            List<GameObject> benches = FindCeremonyBenches();
            if (benches.Count == 0) return false;
            SortCeremonyBenchesForFamily(benches);
            // If the ceremony is already running, existing attendance is restored instead of being
            // rebuilt.
            if (sCeremonyStarted) return RestoreCeremonyAttendance(benches);

            // A rebuild wipes every per-sim seat, stage, retry and guest record, so nothing from
            // an earlier roster carries over.
            ReleaseAllCeremonyFamilyDiscipline("attendance-rebuild");
            sCeremonyFamilyIds.Clear();
            sCeremonyFamilySeats.Clear();
            sCeremonyHouseholdParticipantIds.Clear();
            sCeremonyGuestEverInvitedIds.Clear();
            sCeremonyGuestInvitedAtTicks.Clear();
            sCeremonyGuestReachedLot.Clear();
            sCeremonyGuestSeatRouteFails.Clear();
            sCeremonyFamilyWasSeated.Clear(); sCeremonyFamilySeatStage.Clear(); sCeremonyFamilySeatStageAt.Clear();
            sCeremonyFamilyNextSitRetryTicks.Clear(); sCeremonyScriptReleasedSimId = 0UL;
            sCeremonyFamilyAllSeatedNoticeShown = false;
            ResetCeremonyGuestPlan();

            List<SimDescription> participants = new List<SimDescription>();
            {
                foreach (SimDescription d in SimDescription.GetAll(SimDescription.Repository.Local))
                {
                    // A participant must be in the active household, not the deceased, alive, of
                    // ceremony age, instantiated, not destroyed and human.
                    if (d != null && d.Household == family && d.SimDescriptionId != sMourningDeceasedSimId
                        && !d.IsDead && IsCeremonyFamilyAge(d) && d.CreatedSim != null
                        && !d.CreatedSim.HasBeenDestroyed && d.CreatedSim.IsHuman)
                        participants.Add(d);
                }
            }

            // Each bench holds two. With 3 benches and a larger kCeremonyFamilyCapacity the
            // capacity is 6; sims 0 and 1 get bench 0, sims 2 and 3 get bench 1, and so on via i /
            // 2. Household members past the capacity get no seat.
            int capacity = Math.Min(kCeremonyFamilyCapacity, benches.Count * 2);
            int i;
            for (i = 0; i < participants.Count && i < capacity; i++)
            {
                ulong simId = participants[i].SimDescriptionId;
                sCeremonyFamilyIds.Add(simId);
                sCeremonyHouseholdParticipantIds.Add(simId);
                sCeremonyFamilySeats[simId] = benches[i / 2];
            }

            sCeremonyFamilyGatherStarted = true;
            RequestCeremonyKeeperMourningOutfit();
            ActivateCeremonyAccess(lot);
            foreach (ulong simId in sCeremonyHouseholdParticipantIds)
                QueueCeremonyFamilySit(FindCeremonyDescription(simId).CreatedSim, sCeremonyFamilySeats[simId]);
            // Guests fill the slots the household left open. The full participant list is passed,
            // including members who did not fit.
            RefillCeremonyGuests(lot, benches, family, participants, "initial-owner-roster", true);
            // The guest count is derived as the roster size minus the household members.
            Log("CEREMONY_OWNER ROSTER family=" + sCeremonyHouseholdParticipantIds.Count
                + " guests=" + (sCeremonyFamilyIds.Count - sCeremonyHouseholdParticipantIds.Count)
                + " capacity=" + capacity);
            StyledNotification.Show(new StyledNotification.Format(AfterlifeText.Player("Семья и гости собираются на церемонию прощания.", "Family and guests are gathering for the farewell ceremony."),
                StyledNotification.NotificationStyle.kSimTalking));
            // Runs the first controller pass at once instead of waiting for the scheduled one.
            CeremonyFamilyArrivalUpdate();
            return true;
        }

        // Single attendance controller: re-queues each participant onto its assigned
        // bench, drops guests whose seat route keeps failing, and refills vacant slots
        // until the ceremony starts.
        private static void CeremonyFamilyArrivalUpdate()
        {
            // Does nothing before a roster exists or while another pass is running.
            if (!sCeremonyFamilyGatherStarted || sCeremonyFamilyControllerRunning) return;
            // The next pass is requested before the body runs, so it is requested even when the
            // body returns early or throws.
            ScheduleCeremonyFamilyController();
            sCeremonyFamilyControllerRunning = true;
            try
            {
                Lot lot = CeremonyAttendanceLot();
                if (lot == null) return;
                PruneUnderageCeremonyParticipants();
                int settled = 0;
                foreach (ulong simId in new List<ulong>(sCeremonyFamilyIds))
                {
                    // Errors are caught per participant, so one failing sim does not stop the
                    // others. ResetException is rethrown so the game's reset is not swallowed.
                    try
                    {
                        SimDescription desc = FindCeremonyDescription(simId);
                        Sim sim = desc == null ? null : desc.CreatedSim;
                        // Unavailable guests are dropped, but unavailable household members stay
                        // on the roster.
                        if (sim == null || sim.HasBeenDestroyed || desc.IsDead)
                        {
                            if (!IsCeremonyHouseholdParticipant(simId)) RemoveCeremonyGuest(simId, "unavailable");
                            continue;
                        }
                        // Needs are held for every available participant, including the
                        // script-released one skipped next.
                        HoldCeremonyParticipantNeeds(sim);
                        if (simId == sCeremonyScriptReleasedSimId) continue;
                        GameObject bench;
                        if (!sCeremonyFamilySeats.TryGetValue(simId, out bench) || bench == null || bench.HasBeenDestroyed) continue;
                        bool seated = IsCeremonyFamilySeatedOn(sim, bench);
                        // A seat resets the route-fail count and marks the sim as seated for good,
                        // which shields it from the drop rule below.
                        if (seated) { settled++; sCeremonyFamilyWasSeated[simId] = true; sCeremonyGuestSeatRouteFails[simId] = 0; }
                        bool wasSeated; int fails;
                        sCeremonyFamilyWasSeated.TryGetValue(simId, out wasSeated);
                        sCeremonyGuestSeatRouteFails.TryGetValue(simId, out fails);
                        // A guest who was never seated and has three or more route failures is
                        // removed. For example, fails = 3 with wasSeated false drops the guest;
                        // household members are never dropped this way.
                        if (!wasSeated && fails >= 3 && !IsCeremonyHouseholdParticipant(simId))
                        {
                            CancelCeremonySeatHold(sim);
                            RemoveCeremonyGuest(simId, "native-route-unavailable");
                            continue;
                        }
                        QueueCeremonyFamilySit(sim, bench);
                    }
                    catch (ResetException) { throw; }
                    catch (Exception ex)
                    {
                        LogException("CEREMONY_FAMILY PARTICIPANT " + simId.ToString(CultureInfo.InvariantCulture), ex);
                    }
                }

                List<GameObject> benches = FindCeremonyBenches();
                SortCeremonyBenchesForFamily(benches);
                MaintainCeremonyAccess();
                // Same cap as at gathering time, so vacant slots are measured against the current
                // bench count.
                int targetCeremonyAudience = Math.Min(kCeremonyFamilyCapacity, benches.Count * 2);
                // Slots are refilled only before the ceremony starts.
                if (!sCeremonyStarted && sCeremonyFamilyIds.Count < targetCeremonyAudience)
                    RefillCeremonyGuests(lot, benches, Household.ActiveHousehold,
                        CurrentCeremonyHouseholdDescriptions(), "vacant-owner-slot", false);

                // Skipped entries never count as settled, so a released sim, a missing bench or an
                // unavailable household member keeps this from firing.
                if (settled == sCeremonyFamilyIds.Count && settled > 0 && !sCeremonyFamilyAllSeatedNoticeShown)
                {
                    sCeremonyFamilyAllSeatedNoticeShown = true;
                    Log("CEREMONY_OWNER ALL_SEATED count=" + settled);
                }
                // When StartCeremonyNow declines because the audience is not ready, a later pass
                // tries again.
                if (sCeremonyScheduled && !sCeremonyStarted && SimClock.CurrentTicks >= sCeremonyStartTicks)
                    StartCeremonyNow("audience-controller");
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { LogException("CEREMONY_FAMILY CONTROLLER", ex); }
            finally { sCeremonyFamilyControllerRunning = false; }
        }

        /// <summary>
        /// Clears the gathering flags and guest bookkeeping so the next
        /// BeginCeremonyFamilyGathering rebuilds the roster. sCeremonyScheduled and
        /// sCeremonyStarted are left as they are.
        /// </summary>
        internal static void ReleaseCeremonyFamilyForTest()
        {
            ReleaseAllCeremonyFamilyDiscipline("manual-test-end");
            sCeremonyFamilyGatherStarted = false; sCeremonyFamilyAllSeatedNoticeShown = false; sCeremonyFollowWatchActive = false;
            sCeremonyOneHourGoalLogged = false;
            ResetCeremonyGuestPlan(); sCeremonyHouseholdParticipantIds.Clear(); sCeremonyGuestEverInvitedIds.Clear();
            sCeremonyGuestInvitedAtTicks.Clear(); sCeremonyGuestReachedLot.Clear(); sCeremonyGuestLiveRelation.Clear();
            sCeremonyGuestSeatRouteFails.Clear(); sCeremonyTravelIssuedIds.Clear(); sCeremonyTravelRetryTicks.Clear(); ClearCeremonyBenchCache();
        }

        /// <summary>
        /// Gathering alarm callback, with the same timing and profiling wrapper as the other
        /// alarms.
        /// </summary>
        private static void OnCeremonyFamilyGatherAlarm()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("OnCeremonyFamilyGatherAlarm");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "OnCeremonyFamilyGatherAlarm");
            try
            {
                BeginCeremonyFamilyGathering("scheduled-06:00");
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        // Schedules the farewell ceremony for the next 12:00 and the family gathering
        // for the 06:00 before it.
        private static bool ScheduleCeremonyAtNoon(out string detail)
        {
            detail = "";
            if (!sMourningActive || !sCoffinAtCeremonyLot)
            {
                detail = "Гроб ещё не доставлен в собор.";
                Log("CEREMONY_SCHEDULE FAIL reason=coffin-not-at-chapel");
                return false;
            }
            // A repeat call returns true without adding a second pair of alarms.
            if (sCeremonyScheduled)
            {
                detail = "Церемония уже назначена на " + sCeremonyScheduledDayText + " в 12:00.";
                Log("CEREMONY_SCHEDULE SKIP reason=already-scheduled target="
                    + SafeName(sCeremonyScheduledDayText) + "-12:00");
                return true;
            }

            try
            {
                DateAndTime now = SimClock.CurrentTime();
                int hour = (int)now.Hour;
                int minute = (int)now.Minute;
                int minutes = hour * 60 + minute;
                // Examples: at 09:30 the delay is 720 - 570 = 150 (today). At exactly 12:00 it is
                // 0 and becomes 1440 (tomorrow). At 15:45 it is -225 and becomes 1215.
                int delayMinutes = 12 * 60 - minutes;
                string dayText = "сегодня";
                if (delayMinutes <= 0)
                {
                    delayMinutes += 24 * 60;
                    dayText = "завтра";
                }
                if (delayMinutes < 1) delayMinutes = 1;

                sCeremonyScheduled = true;
                sCeremonyStarted = false;
                sCeremonyScheduledDayText = dayText;
                // The start is also kept as an absolute tick, so the controller and the follow
                // watch can compare against the clock without the alarm.
                sCeremonyStartTicks = SimClock.CurrentTicks
                    + SimClock.ConvertToTicks(delayMinutes, TimeUnit.Minutes);
                // NeverPersisted alarms are not saved with the game.
                AlarmManager.Global.AddAlarm(delayMinutes, TimeUnit.Minutes,
                    new AlarmTimerCallback(OnCeremonyStartAlarm),
                    "Afterlife farewell ceremony 12:00", AlarmType.NeverPersisted, null);

                // The family gathering begins at the 06:00 boundary before the ceremony;
                // the 12:00 alarm still starts the ceremony itself.
                int gatherDelayMinutes = delayMinutes - 360;
                // Gathering starts 360 minutes before noon, or in one minute if that moment has
                // passed. At 15:45 it is 1215 - 360 = 855 minutes, which is 06:00 tomorrow. At
                // 09:30 it is 150 - 360, clamped to 1.
                if (gatherDelayMinutes < 1) gatherDelayMinutes = 1;
                AlarmManager.Global.AddAlarm(gatherDelayMinutes, TimeUnit.Minutes,
                    new AlarmTimerCallback(OnCeremonyFamilyGatherAlarm),
                    "Afterlife family gathering 06:00", AlarmType.NeverPersisted, null);
                Log("CEREMONY_FAMILY SCHEDULED delayMinutes=" + gatherDelayMinutes
                    + " target=" + (delayMinutes > 360 ? "06:00" : "immediate-within-6h"));
                // The follow watch can start the gathering before the 06:00 alarm.
                ArmCeremonyFollowWatch();
                Log("CEREMONY_SCHEDULE PASS now="
                    + hour.ToString("00", CultureInfo.InvariantCulture) + ":"
                    + minute.ToString("00", CultureInfo.InvariantCulture)
                    + " when=" + dayText
                    + " target=12:00 delayMinutes=" + delayMinutes
                    + " startTicks=" + sCeremonyStartTicks);
                detail = "Церемония назначена на " + dayText + " в 12:00.";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("CEREMONY_SCHEDULE", ex);
                return false;
            }
        }

        // If a loaded save still books the ceremony more than a day ahead while today's
        // noon has not passed yet, move it to today's noon.
        private static void RepairCeremonyScheduleAfterLoad()
        {
            if (!sMourningActive || !sCoffinAtCeremonyLot || !sCeremonyScheduled || sCeremonyStarted)
                return;
            DateAndTime now = SimClock.CurrentTime();
            // Minutes to today's noon, with the same arithmetic as ScheduleCeremonyAtNoon.
            int delayMinutes = 12 * 60 - ((int)now.Hour * 60 + (int)now.Minute);
            long nowTicks = SimClock.CurrentTicks;
            // Acts only while today's noon is still ahead and the stored start lies more than 1440
            // minutes away. For example, loading at 07:00 with a start 1700 minutes out moves it
            // to 300 minutes.
            if (delayMinutes <= 0
                || sCeremonyStartTicks - nowTicks
                    <= SimClock.ConvertToTicks(1440f, TimeUnit.Minutes))
                return;

            // Only the tick target and the day text change; no alarm is added here, so the new
            // time is reached through the controller's tick check.
            sCeremonyStartTicks = nowTicks + SimClock.ConvertToTicks(delayMinutes, TimeUnit.Minutes);
            sCeremonyScheduledDayText = "сегодня";
            Log("CEREMONY_SCHEDULE REPAIRED source=0.1.56-morning-booking target=today-12:00 delayMinutes="
                + delayMinutes);
            StyledNotification.Show(new StyledNotification.Format(AfterlifeText.Player("Церемония прощания назначена на сегодня, 12:00.", "The farewell ceremony is scheduled for today at 12:00."),
                StyledNotification.NotificationStyle.kSimTalking));
        }

        /// <summary>
        /// Noon alarm callback; the actual start goes through StartCeremonyNow and may still wait
        /// for the audience.
        /// </summary>
        private static void OnCeremonyStartAlarm()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("OnCeremonyStartAlarm");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "OnCeremonyStartAlarm");
            try
            {
                StartCeremonyNow("scheduled-12:00");
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        // Manual test trigger uses the same route as the scheduled alarm.
        internal static bool StartCeremonyNow(string reason)
        {
            if (!sMourningActive || !sCoffinAtCeremonyLot)
            {
                Log("CEREMONY_START FAIL reason=no-active-chapel-funeral trigger=" + SafeName(reason));
                return false;
            }
            if (sCeremonyStarted)
            {
                Log("CEREMONY_START SKIP reason=already-started trigger=" + SafeName(reason));
                return true;
            }
            // The ceremony waits until the audience is ready; passing 12:00 alone
            // does not start it.
            BeginCeremonyFamilyGathering("prepare-before-noon");
            // While the audience is not ready, the ceremony stays scheduled and the start tick is
            // pulled back to now. The controller's tick check then retries on every pass.
            if (!CeremonyAudienceReady())
            {
                sCeremonyScheduled = true;
                if (sCeremonyStartTicks > SimClock.CurrentTicks) sCeremonyStartTicks = SimClock.CurrentTicks;
                LogCeremonyAudienceWait();
                ScheduleCeremonyFamilyController();
                return false;
            }
            // The flags change before the second gathering call, so that call sees the ceremony as
            // started and only requests the controller.
            sCeremonyScheduled = false;
            sCeremonyStarted = true;
            sCeremonyStartTicks = SimClock.CurrentTicks;
            BeginCeremonyFamilyGathering("ceremony-start-" + SafeName(reason));
            ScheduleCeremonySpeechSequence();

            StyledNotification.Show(new StyledNotification.Format(AfterlifeText.Player("Начинается церемония прощания.", "The farewell ceremony is beginning."),
                StyledNotification.NotificationStyle.kSimTalking));
            Log("CEREMONY_START PASS deceasedId=" + sMourningDeceasedSimId
                + " deceased=" + SafeName(sMourningDeceasedName)
                + " lotId=" + sCeremonyLotId
                + " keeperId=" + sCemeteryKeeperSimId
                + " trigger=" + SafeName(reason));
            return true;
        }

        private static bool TransferMourningDisplayToGraveyard(out string detail)
        {
            // Delegates entirely to TransferFuneralGroupToChapel.
            return TransferFuneralGroupToChapel(out detail);
        }

        /// <summary>
        /// Empties the three sector stores and resets sectors 1 to 8 to unflagged entries with zero
        /// id, zero position and a +Z forward vector.
        /// </summary>
        private static void ClearCemeterySectors(string reason)
        {
            sCemeterySectorStore = "";
            sCemeterySectorReferenceStore = ""; sCemeterySectorLayoutStore = "";
            for (int i = 1; i <= 8; i++)
            {
                SetCemeterySectorRaw(i, false, 0UL, 0,
                    Vector3.Zero, new Vector3(0f, 0f, 1f));
                SetCemeterySectorCornerAFlag(i, false);
                SetCemeterySectorCornerB(i, Vector3.Zero);
            }
            Log("CEMETERY_SECTORS CLEAR reason=" + SafeName(reason));
        }

        private static bool ResetStaleCemeterySetupForLoadedWorld()
        {
            // Acts only when a cemetery lot id is configured. A lookup that throws counts as a
            // missing lot, and then only setup data is reset.
            if (!sCemeteryLotConfigured || sCemeteryLotId == 0UL) return false;
            Lot storedMain = null;
            try { storedMain = LotManager.GetLot(sCemeteryLotId); }
            catch { storedMain = null; }
            if (storedMain != null) return false;

            ulong oldLot = sCemeteryLotId;
            Log("CEMETERY_CITY_SCOPE STALE_SETUP detected=1 oldMainLotId=" + oldLot
                + " action=reset-setup-only");
            ResetCemeterySetupData("world-load-old-city-main-lot-missing");
            return true;
        }

        /// <summary>
        /// Each cleanup step is wrapped on its own, so a failure in one still lets the field resets
        /// below run.
        /// </summary>
        private static void ResetCemeterySetupData(string reason)
        {
            ResetCemeteryExpansionState();
            // Destroy only live preview/test grave objects. Do not destroy portrait frames
            // or rewrite deceased Sim facts saved in those frames.
            try { ClearTestBurialGraves("city-reset-" + SafeName(reason)); } catch { }
            try { ClearChapelPreview("city-reset-" + SafeName(reason)); } catch { }
            try { ClearCemeteryKeeper(); } catch (Exception ex) { LogException("CEMETERY_CITY_RESET keeper", ex); }
            try { ClearSavedChapelScenesOnly("city-reset-" + SafeName(reason)); } catch { }
            sChapelRoomConfigured = false;
            sChapelRoomLotId = 0UL;
            sChapelRoomId = 0;
            sChapelMarkerSet = false;
            sChapelMarkerLotId = 0UL;
            sChapelMarkerPosition = Vector3.Zero;
            // The marker forward is reset to +Z rather than zero, matching the sector reset.
            sChapelMarkerForward = Vector3.UnitZ;
            sChapelMarkerRoomId = 0;
            sCemeteryLotConfigured = false;
            sCemeteryLotId = 0UL;
            sAdditionalCemeteryLotStore = "";
            ClearCemeterySectors("city-reset-" + SafeName(reason));
            sHumanTwoModelMigrationStore = "";
            sDeletedSmallHumanGraveStore = "";
            // A later matured sector grave must not be applied to a different city.
            try { sPendingRealBurials.Clear(); } catch { }
            try { sPendingRealBurialAttempts.Clear(); } catch { }
            // Pending-burial scheduling is forgotten together with the pending lists.
            sPendingRealBurialAlarmScheduled = false;
            sPendingRealBurialScheduledTicks = 0L;
            Log("CEMETERY_CITY_RESET PASS reason=" + SafeName(reason));
        }

        internal static bool ResetCemeteryForNewCity(out string detail)
        {
            try
            {
                // Runs before the reset. On failure, the exception text is returned in detail
                // instead of the summary.
                SuppressPortableCathedralRestoreForNewCity();
                ResetCemeterySetupData("manual-new-city");
                detail =
                    "Настройки кладбища этого сохранения сброшены.\n\n" +
                    "Сброшено:\n" +
                    "• главное и дополнительные кладбища;\n" +
                    "• комната собора и сцены на 1/2/3 гроба;\n" +
                    "• смотритель;\n" +
                    "• все сохранённые секторы и их сетки.\n\n" +
                    "Физические могилы на участке НЕ удалялись. Для перенесённых могил используйте отдельную команду «Удалить старые могилы с этого участка».";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("CEMETERY_CITY_RESET manual", ex);
                return false;
            }
        }

        // Portrait frames live outside the grave lot. Deleting a grave therefore
        // removes its own tracked picture instead of rewriting any saved deceased Sim fact.
        private static int RemoveTrackedPortraitForDeletedGrave(Urnstone grave)
        {
            if (grave == null || sPortraitPersistenceRecords == null) return 0;
            ulong graveId = 0UL;
            try { graveId = grave.ObjectId.Value; } catch { }
            int removedFrames = 0;
            for (int i = sPortraitPersistenceRecords.Count - 1; i >= 0; i--)
            {
                PortraitPersistenceRecord rec = sPortraitPersistenceRecords[i];
                if (rec == null) { sPortraitPersistenceRecords.RemoveAt(i); continue; }
                bool sameGrave = object.ReferenceEquals(rec.Grave, grave)
                    || (graveId != 0UL && rec.SavedGraveId == graveId);
                if (!sameGrave) continue;
                try
                {
                    if (rec.Frame != null && !rec.Frame.HasBeenDestroyed)
                    {
                        rec.Frame.Destroy();
                        removedFrames++;
                    }
                }
                catch { }
                sPortraitPersistenceRecords.RemoveAt(i);
            }
            return removedFrames;
        }

        /// <summary>
        /// Deletes every live grave on the target sim's current lot, together with its tracked
        /// portrait and its urn inventory item. A lot with no graves counts as success.
        /// </summary>
        internal static bool DeleteAllGravesOnCurrentLot(Sim target, out string detail)
        {
            detail = "";
            if (target == null || target.LotCurrent == null)
            {
                detail = "Сим должен находиться на участке, с которого нужно удалить старые могилы.";
                return false;
            }

            Lot lot = target.LotCurrent;
            Urnstone[] graves = null;
            try { graves = lot.GetObjects<Urnstone>(); }
            catch { graves = null; }

            if (graves == null || graves.Length == 0)
            {
                detail = "На этом участке могил не найдено.";
                Log("CEMETERY_CITY_GRAVES_DELETE COMPLETE lotId=" + lot.LotId + " found=0 deleted=0");
                return true;
            }

            int found = 0, deleted = 0, failed = 0;
            int removedPortraitFrames = 0;
            for (int i = 0; i < graves.Length; i++)
            {
                Urnstone grave = graves[i];
                // Destroyed or null entries are not counted as found.
                if (grave == null || grave.HasBeenDestroyed) continue;
                found++;
                ulong graveId = 0UL;
                string deadName = "unknown";
                try { graveId = grave.ObjectId.Value; } catch { }
                try
                {
                    SimDescription dead = grave.DeadSimsDescription;
                    if (dead != null) deadName = dead.FullName;
                }
                catch { }
                try
                {
                    // Remove its own tracked wall frame only.
                    removedPortraitFrames += RemoveTrackedPortraitForDeletedGrave(grave);
                    string ignored;
                    // Urn removal and the RemoveFromWorld call are each allowed to fail silently;
                    // only a failing Destroy counts as a failed grave.
                    try { TryRemoveRealUrnFromInventory(grave, out ignored); } catch { }
                    try { InvokeFirstNoArgMethod(grave, new string[] { "RemoveFromWorld" }); } catch { }
                    grave.Destroy();
                    deleted++;
                    Log("CEMETERY_CITY_GRAVES_DELETE PASS lotId=" + lot.LotId
                        + " graveId=0x" + graveId.ToString("X16") + " dead=" + SafeName(deadName));
                }
                catch (Exception ex)
                {
                    failed++;
                    LogException("CEMETERY_CITY_GRAVES_DELETE graveId=0x" + graveId.ToString("X16"), ex);
                }
            }

            // Forget old preview/test bookkeeping for the same lot.
            try
            {
                // Backwards removal of test graves that are gone or stand on this lot.
                for (int i = sTestBurialGraves.Count - 1; i >= 0; i--)
                {
                    Urnstone u = sTestBurialGraves[i];
                    if (u == null || u.HasBeenDestroyed || u.LotCurrent == lot)
                        sTestBurialGraves.RemoveAt(i);
                }
            }
            catch { }

            detail = "Участок: " + lot.LotId
                + "\nНайдено могил: " + found
                + "\nУдалено: " + deleted
                + "\nНе удалось удалить: " + failed
                + (removedPortraitFrames > 0
                    ? "\nУдалено связанных портретных рамок: " + removedPortraitFrames : "")
                + "\n\nТеперь на этом участке можно размечать кладбище и секторы заново — уже для жителей этого города.";
            Log("CEMETERY_CITY_GRAVES_DELETE COMPLETE lotId=" + lot.LotId
                + " found=" + found + " deleted=" + deleted + " failed=" + failed
                + " portraitFrames=" + removedPortraitFrames);
            // Any single failure makes the result false; for example, 5 found and 4 deleted
            // returns false even though the summary is still filled in.
            return failed == 0;
        }
    }
}
