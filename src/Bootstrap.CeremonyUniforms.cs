/*
 * Runs the speech and evening-farewell stages of a mourning ceremony and dresses participants in a
 * mourning uniform. ObserveCeremonySpeaking adds up game and wall-clock time only while the same
 * speaker keeps talking in the same stage. When the speeches end, stage 4 sends guests home and
 * sets a farewell alarm for 18:00, which re-arms itself while the farewell stays pending. For
 * outfits, RequestCeremonyMourningOutfit filters participants, keeps one record per Sim and queues
 * ids for one background task, while CeremonyDepartureOutfitPending holds travel until the outfit
 * shows or the wait gives up. A generation counter makes alarms from before a reset do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;

namespace ZenneLor;

public partial class Bootstrap
{
    private static bool sMourningActive;
    private static int sCeremonySpeechStage;
    private static long sCeremonySpeechStageEndTicks;
    /// <summary>
    /// A stored value under 64 makes ResumeCeremonySpeakingClock reset the clock and rerun the
    /// current speech; ResetCeremonySpeakingClock sets it to 64.
    /// </summary>
    private static int sCeremonySpeechFlowRevision;
    /// <summary>
    /// Stage and speaker that the accumulated speaking time belongs to; if either changes,
    /// ObserveCeremonySpeaking starts the count again.
    /// </summary>
    private static int sCeremonySpeakingStage;
    private static ulong sCeremonySpeakingSpeaker;
    /// <summary>
    /// Speaking time in game ticks and in DateTime ticks, added only between two samples in a row
    /// where the speaker was speaking.
    /// </summary>
    private static long sCeremonySpeakingTicks;
    private static long sCeremonySpeakingRealTicks;
    /// <summary>
    /// The previous sample's game and real time and whether the speaker was speaking then; the next
    /// sample's delta is measured from these.
    /// </summary>
    private static long sCeremonySpeakingLastGame;
    private static long sCeremonySpeakingLastReal;
    private static bool sCeremonySpeakingLastActive;
    private static bool sCeremonyResumeClosingOnly;
    /// <summary>
    /// Set before the outfit task is scheduled, so further requests only add to the queue and do
    /// not start a second task.
    /// </summary>
    private static bool sCeremonyMourningOutfitWorker;
    private static bool sCeremonyEveningPending;
    private static long sCeremonyEveningDueTicks;
    /// <summary>
    /// Raised by every runtime reset; alarm callbacks compare it with the value they captured and
    /// do nothing once it has moved on.
    /// </summary>
    private static int sCeremonyEveningGeneration;
    /// <summary>
    /// Stops the farewell alarm handler from running inside itself while it updates the finale.
    /// </summary>
    private static bool sCeremonyEveningBusy;

    internal static bool WaitSpiritWeatherPartner(SpiritSharedWeatherState owner, InteractionInstance action)
    {
        // A null owner returns false. Kind 19 returns true at once, with no wait for a partner.
        if (owner == null || owner.Kind == 19)
        {
            return owner != null;
        }
        Sim instanceActor = action.InstanceActor;
        // The partner is the other side of the pair: a ghost actor waits on the living Sim's
        // state, and any other actor waits on the ghost's.
        SpiritSharedActionState partnerState = ((instanceActor == owner.Ghost) ? owner.LivingState : owner.GhostState);
        while (partnerState != null && !partnerState.RunEntered && !partnerState.RunFinished)
        {
            SpiritVisitRecord visit = FindSpiritVisitRecord(owner.LivingId, owner.DeadId);
            // Every check runs on each pass. The wait gives up if the visit record is gone, its
            // farewell has begun, it or the sync window has expired, any cancel flag is set, the
            // weather has failed, or the actor's one-unit wait returns true.
            if (!SpiritWeatherParticipantsValid(owner, owner.Living, owner.Ghost) || !SpiritWeatherConditions(owner) || visit == null || visit.FarewellStage != 0 || visit.EndsAtTicks <= SimClock.CurrentTicks || SimClock.CurrentTicks >= Math.Min(owner.SynchronizingUntil, owner.EndsAt) || action.Cancelled || owner.PlayerCancelled || SpiritGameHasPlayerCancel(owner.Owned) || SpiritWeatherFailed(owner) || instanceActor.WaitForExitReason(1f, unchecked((ExitReason)(-5652481))))
            {
                return false;
            }
        }
        // A partner that entered and has already finished counts as a failure, the same as a
        // partner that never entered.
        return partnerState != null && partnerState.RunEntered && !partnerState.RunFinished;
    }

    internal static void SpiritWeatherFinished(SpiritSharedWeatherState owner, SpiritSharedActionState state, InteractionInstance action, bool result, bool reset)
    {
        if (state != null)
        {
            // Marks this side finished so a partner still looping in WaitSpiritWeatherPartner sees
            // RunFinished and stops waiting.
            state.RunFinished = true;
            state.RunSucceeded = result;
        }
        if (result)
        {
            // Continuations are captured only after a successful run.
            CaptureSpiritWeatherContinuations(owner);
        }
        Log("SPIRIT_WEATHER RUN_END kind=" + ((owner == null) ? (-1) : owner.Kind) + " dead=" + ((owner != null) ? owner.DeadId : 0) + " actor=" + SpiritVisitSimId(action.InstanceActor) + " type=" + action.GetType().FullName + " result=" + result + " reset=" + reset + " cancel=" + action.CancelledReason);
        if (reset)
        {
            // On a reset, the energy hold is released even when owner is null, because the
            // null-conditional passes null on.
            ReleaseSpiritVisitEnergyOnReset(owner?.EnergyHold);
        }
    }

    private static void ResetCeremonySpeakingClock()
    {
        // Writing 64 here marks the clock as current, so the repair in ResumeCeremonySpeakingClock
        // runs at most once.
        sCeremonySpeechFlowRevision = 64;
        sCeremonySpeakingStage = 0;
        sCeremonySpeakingSpeaker = 0uL;
        sCeremonySpeakingTicks = (sCeremonySpeakingRealTicks = 0L);
        sCeremonySpeakingLastGame = (sCeremonySpeakingLastReal = 0L);
        sCeremonySpeakingLastActive = false;
    }

    private static void ResumeCeremonySpeakingClock()
    {
        // Forgetting the last sample means time that passed while the game was saved or paused is
        // never added. With LastActive false, the next sample adds no delta.
        sCeremonySpeakingLastGame = (sCeremonySpeakingLastReal = 0L);
        sCeremonySpeakingLastActive = false;
        if (sCeremonySpeechFlowRevision < 64)
        {
            ResetCeremonySpeakingClock();
            if (sCeremonyStarted && sCeremonyFinalePhase == 0 && sCeremonySpeechStage > 0)
            {
                // Stage 4 goes back to 3, so an interrupted closing stage is replayed rather than
                // skipped.
                if (sCeremonySpeechStage == 4)
                {
                    sCeremonySpeechStage = 3;
                }
                // Clearing the deadline and the stand point makes the next speaking sample capture
                // them again, so the whole current speech starts over.
                sCeremonySpeechStageEndTicks = 0L;
                if (sCeremonyResumeClosingOnly)
                {
                    sCeremonyResumeClosingOnly = false;
                }
                sCeremonyStandPointSet = false;
                Log("CEREMONY_SPEECH REPAIR old-travel-deadline=discarded full-current-speech=1");
            }
        }
    }

    private static bool ObserveCeremonySpeaking(Sim speaker, bool speaking)
    {
        // Each call is one sample. Speaking time grows only across two speaking samples in a row,
        // and the result says whether the current stage has had enough speech.
        ulong simDescriptionId = speaker.SimDescription.SimDescriptionId;
        long currentTicks = SimClock.CurrentTicks;
        long realNowTicks = DateTime.UtcNow.Ticks;
        if (sCeremonySpeakingStage != sCeremonySpeechStage || sCeremonySpeakingSpeaker != simDescriptionId)
        {
            ResetCeremonySpeakingClock();
            sCeremonySpeakingStage = sCeremonySpeechStage;
            sCeremonySpeakingSpeaker = simDescriptionId;
            // With the deadline cleared, the first speaking sample of the new stage or speaker
            // captures the stand point and sets a new 30-minute deadline.
            sCeremonySpeechStageEndTicks = 0L;
        }
        if (speaking && sCeremonySpeakingLastActive)
        {
            long gameDelta = currentTicks - sCeremonySpeakingLastGame;
            // A gap of more than 2 game minutes adds nothing. Samples at 0 and 1 minute add 1
            // minute, but samples 5 minutes apart add none, so stalls are not counted as speech.
            if (gameDelta > 0 && gameDelta <= SimClock.ConvertToTicks(2f, TimeUnit.Minutes))
            {
                sCeremonySpeakingTicks += gameDelta;
                long realDelta = realNowTicks - sCeremonySpeakingLastReal;
                // Real time counts only for gaps of up to 5 seconds, since a DateTime tick is 100
                // ns and 50,000,000 ticks is 5 s.
                if (realDelta > 0 && realDelta <= 50000000)
                {
                    sCeremonySpeakingRealTicks += realDelta;
                }
            }
        }
        sCeremonySpeakingLastGame = currentTicks;
        sCeremonySpeakingLastReal = realNowTicks;
        sCeremonySpeakingLastActive = speaking;
        if (speaking && sCeremonySpeechStageEndTicks == 0L)
        {
            CaptureCeremonyStandPoint(speaker);
            // The deadline is set from the first speaking sample and is separate from the
            // accumulated speaking time that decides completion.
            sCeremonySpeechStageEndTicks = currentTicks + SimClock.ConvertToTicks(30f, TimeUnit.Minutes);
            Log("CEREMONY_SPEECH STAGE_BEGIN stage=" + sCeremonySpeechStage.ToString(CultureInfo.InvariantCulture) + " speakerId=" + simDescriptionId.ToString(CultureInfo.InvariantCulture) + " actual-speech-only=1 durationMinutes=30");
        }
        if (speaking && sCeremonySpeakingTicks >= SimClock.ConvertToTicks(30f, TimeUnit.Minutes))
        {
            if (sCeremonySpeechStage == 3)
            {
                // Stage 3 also needs 20 real seconds of speech (200,000,000 DateTime ticks), so
                // fast game speed cannot finish it in a moment.
                return sCeremonySpeakingRealTicks >= 200000000;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when there is nothing to wait for: no family speaker, the Sim is dead or gone,
    /// or there is no usable seat. Otherwise it orders the speaker back to the seat on every call
    /// that finds them away, and returns false.
    /// </summary>
    private static bool CeremonyFamilySpeakerBackAtSeat()
    {
        if (sCeremonySpeechFamilySpeakerId == 0L)
        {
            return true;
        }
        SimDescription simDescription = FindCeremonyDescription(sCeremonySpeechFamilySpeakerId);
        if (simDescription == null || simDescription.IsDead || simDescription.CreatedSim == null || simDescription.CreatedSim.HasBeenDestroyed)
        {
            return true;
        }
        if (!sCeremonyFamilySeats.TryGetValue(sCeremonySpeechFamilySpeakerId, out var seat) || seat == null || seat.HasBeenDestroyed)
        {
            return true;
        }
        if (IsCeremonyFamilySeatedOn(simDescription.CreatedSim, seat))
        {
            return true;
        }
        ReturnCeremonyFamilyMemberAfterScript(sCeremonySpeechFamilySpeakerId);
        return false;
    }

    internal static bool CeremonyKeeperWaitingNearby(Sim sim)
    {
        // Only the cemetery keeper waits, and only while mourning is active, the ceremony has
        // started and the world is not closing.
        if (sim != null && sim.SimDescription != null && !sAfterlifeWorldClosing && sMourningActive && sCeremonyStarted && sim.SimDescription.SimDescriptionId == sCemeteryKeeperSimId)
        {
            // The keeper stays nearby during stage 1 while the stand is being cleared, for all of
            // stage 2, and in stage 3 until the family speaker has sat down again. The stage-3
            // check also sends that speaker back.
            if (sCeremonySpeechStage != 1 || !sCeremonySpeechWaitingForStandClear)
            {
                if (sCeremonySpeechStage != 2)
                {
                    if (sCeremonySpeechStage == 3)
                    {
                        return !CeremonyFamilySpeakerBackAtSeat();
                    }
                    return false;
                }
                return true;
            }
            return true;
        }
        return false;
    }

    private static void EnsureCeremonyKeeperNearbyWait(Sim keeper)
    {
        // Needs a captured stand point, because the queued interaction targets the podium near it.
        if (keeper == null || keeper.InteractionQueue == null || !sCeremonyStandPointSet || !CeremonyKeeperWaitingNearby(keeper))
        {
            return;
        }
        foreach (InteractionInstance item in CeremonyQueueSnapshot(keeper))
        {
            if (item is CeremonyLeaveStand)
            {
                return;
            }
        }
        // An interaction already on the podium counts as waiting, so none is added on top of it.
        if (CeremonySpeakerHasPodiumInteraction(keeper, sCeremonySpeechPodium))
        {
            return;
        }
        // Added with AddNext, MustRun and no player cancel, so the keeper's next action is to step
        // aside from the podium.
        InteractionInstance interactionInstance = CeremonyLeaveStand.Singleton.CreateInstance(sCeremonySpeechPodium, keeper, new InteractionPriority((InteractionPriorityLevel)11), false, false);
        if (interactionInstance != null)
        {
            interactionInstance.MustRun = true;
            interactionInstance.CancellableByPlayer = false;
            keeper.InteractionQueue.AddNext(interactionInstance);
        }
    }

    private static void ResetCeremonyEveningRuntime()
    {
        ResetCeremonyFinaleView();
        sCeremonyFinaleRealAt = 0L;
        // The generation is raised before the alarm is removed, so an old callback does nothing
        // even if removal throws. The handle is cleared first for the same reason.
        sCeremonyEveningGeneration++;
        AlarmHandle alarmHandle = sCeremonyEveningAlarm;
        sCeremonyEveningAlarm = AlarmHandle.kInvalidHandle;
        if (alarmHandle != AlarmHandle.kInvalidHandle)
        {
            try
            {
                AlarmManager.Global.RemoveAlarm(alarmHandle);
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_EVENING ALARM_STOP", ex);
            }
        }
        sCeremonyEveningBusy = false;
    }

    private static void ResetCeremonyEveningFarewell()
    {
        // The runtime reset keeps the pending flag and due time. This method clears them as well,
        // which cancels the farewell outright.
        ResetCeremonyEveningRuntime();
        sCeremonyEveningPending = false;
        sCeremonyEveningDueTicks = 0L;
    }

    private static void ReleaseCeremonyAudienceAfterSpeeches()
    {
        // Works on a copy of the ids, so changes to sCeremonyFamilyIds made by calls in the loop
        // cannot break the enumeration.
        List<ulong> familyIds = new List<ulong>(sCeremonyFamilyIds);
        sCeremonyFamilyGatherStarted = false;
        sCeremonySpeechStage = 4;
        sCeremonySpeechControllerPending = false;
        ReleaseAllCeremonyFamilyDiscipline("speeches-complete");
        foreach (ulong id in familyIds)
        {
            SimDescription simDescription = FindCeremonyDescription(id);
            Sim createdSim = simDescription?.CreatedSim;
            // The keeper, press Sims and anyone not on the attendance lot are left where they are.
            if (createdSim != null && !createdSim.HasBeenDestroyed && id != sCemeteryKeeperSimId && !IsCeremonyPress(createdSim) && createdSim.LotCurrent == CeremonyAttendanceLot())
            {
                SendCeremonyGuestHome(createdSim, "speeches-complete");
            }
        }
    }

    private static void ScheduleCeremonyEveningFarewell()
    {
        if (!sAfterlifeWorldClosing && sMourningActive && sCeremonyStarted && sCeremonySpeechStage == 4)
        {
            // Only the first call works out the due time and releases the audience. Later calls
            // just make sure the alarm is armed.
            if (!sCeremonyEveningPending)
            {
                int minuteOfDay = CurrentSimMinutesOfDay();
                if (minuteOfDay < 0)
                {
                    return;
                }
                // 1080 minutes is 18:00. At 20:00 (minute 1200) this gives -120, which wraps to
                // 1320, so the farewell falls at 18:00 the next day. At exactly 18:00 it is due at
                // once.
                int minutesUntilEvening = 1080 - minuteOfDay;
                if (minutesUntilEvening < 0)
                {
                    minutesUntilEvening += 1440;
                }
                sCeremonyEveningDueTicks = SimClock.CurrentTicks + SimClock.ConvertToTicks(minutesUntilEvening, TimeUnit.Minutes);
                sCeremonyEveningPending = true;
                ReleaseCeremonyAudienceAfterSpeeches();
                RemoveMourningDaysBuff("speeches-complete");
                Log("CEREMONY_EVENING SCHEDULED hour=18 audience-released=1");
            }
            ArmCeremonyEveningFarewell();
        }
    }

    private static void ArmCeremonyEveningFarewell()
    {
        // Returns at once if an alarm is already armed, so repeated calls never stack alarms.
        if (!sCeremonyEveningPending || sAfterlifeWorldClosing || !sMourningActive || sCeremonyEveningAlarm != AlarmHandle.kInvalidHandle)
        {
            return;
        }
        // The delay is at least 0.02 game minutes, so a due time already passed still fires on a
        // later tick instead of getting a zero or negative delay.
        float delayMinutes = Math.Max(0.02f, (float)SimClock.ConvertFromTicks(sCeremonyEveningDueTicks - SimClock.CurrentTicks, TimeUnit.Minutes));
        int generation = sCeremonyEveningGeneration;
        // The alarm is not persisted, so after loading a game ResumeCeremonyEveningFarewell must
        // arm it again.
        sCeremonyEveningAlarm = AlarmManager.Global.AddAlarm(delayMinutes, TimeUnit.Minutes, delegate
        {
            if (generation == sCeremonyEveningGeneration)
            {
                OnCeremonyEveningFarewellAlarm();
            }
        }, "Afterlife evening farewell", AlarmType.NeverPersisted, null);
    }

    private static void OnCeremonyEveningFarewellAlarm()
    {
        // The handle is cleared first so that ArmCeremonyEveningFarewell, which refuses while a
        // handle is set, can arm the next alarm.
        sCeremonyEveningAlarm = AlarmHandle.kInvalidHandle;
        if (!sCeremonyEveningPending || sCeremonyEveningBusy || sAfterlifeWorldClosing || !sMourningActive)
        {
            return;
        }
        if (SimClock.CurrentTicks < sCeremonyEveningDueTicks)
        {
            // An alarm that fired early is armed again for the time still left.
            ArmCeremonyEveningFarewell();
            return;
        }
        sCeremonyEveningBusy = true;
        try
        {
            UpdateCeremonyFinale();
            if (sCeremonyFinalePhase == 3)
            {
                CompleteCeremonyFinale();
            }
        }
        catch (ResetException)
        {
            // Reset exceptions pass through untouched. Any other exception is logged, and the
            // farewell keeps going.
            throw;
        }
        catch (Exception ex)
        {
            LogException("CEREMONY_EVENING UPDATE", ex);
        }
        finally
        {
            sCeremonyEveningBusy = false;
            if (sCeremonyEveningPending && !sAfterlifeWorldClosing)
            {
                // Once past due, the delay is 0.02 minutes, so the finale is updated about every
                // 0.02 game minutes until the farewell is no longer pending.
                ArmCeremonyEveningFarewell();
            }
        }
    }

    private static bool ResumeCeremonyEveningFarewell()
    {
        if (!sCeremonyEveningPending)
        {
            return false;
        }
        // Used after loading. It cancels any old alarm, forces the post-speech stage, releases
        // family discipline and re-arms. It returns whether a farewell was pending.
        ResetCeremonyEveningRuntime();
        sCeremonyFamilyGatherStarted = false;
        sCeremonySpeechStage = 4;
        ReleaseAllCeremonyFamilyDiscipline("evening-farewell-loaded");
        ArmCeremonyEveningFarewell();
        return true;
    }

    private static bool IsCeremonyMourningOutfitParticipant(Sim sim)
    {
        if (sAfterlifeWorldClosing || sim == null || sim.HasBeenDestroyed || sim.SimDescription == null)
        {
            return false;
        }
        ulong simDescriptionId = sim.SimDescription.SimDescriptionId;
        // Only living human Sims pass this gate. The Sim must be of family age, not a bot, not in
        // a supernatural form and not dying.
        if (sim != null && !sim.HasBeenDestroyed && sim.IsHuman && !sim.IsEP11Bot && sim.SimDescription != null && !sim.SimDescription.IsDead && IsCeremonyFamilyAge(sim.SimDescription) && !sim.SimDescription.IsSupernaturalForm && !IsNativeDeathInProgress(sim))
        {
            // Family members and the keeper take part once the gathering has started, and the
            // keeper also on the ceremony day. Otherwise the keeper still takes part while his
            // kept-outfit day runs.
            if ((!sMourningActive || !sCeremonyFamilyGatherStarted || (simDescriptionId != sCemeteryKeeperSimId && !sCeremonyFamilyIds.Contains(simDescriptionId))) && (simDescriptionId != sCemeteryKeeperSimId || !IsCemeteryKeeperCeremonyDay()))
            {
                return IsCeremonyKeeperOutfitDayActive(simDescriptionId);
            }
            return true;
        }
        return false;
    }

    private static bool IsCemeteryKeeperCeremonyDay()
    {
        if (!sMourningActive || !sCeremonyScheduled || sCeremonyStartTicks <= 0)
        {
            return false;
        }
        int minuteOfDay = CurrentSimMinutesOfDay();
        if (minuteOfDay < 0 || minuteOfDay >= 1440)
        {
            return false;
        }
        // The day's start comes from subtracting the minutes past midnight from now. The ceremony
        // counts when its start lies in that day, from midnight up to the next midnight.
        long dayStartTicks = SimClock.CurrentTicks - SimClock.ConvertToTicks(minuteOfDay, TimeUnit.Minutes);
        long dayEndTicks = dayStartTicks + SimClock.ConvertToTicks(1440f, TimeUnit.Minutes);
        if (sCeremonyStartTicks < dayStartTicks)
        {
            return false;
        }
        return sCeremonyStartTicks < dayEndTicks;
    }

    private static bool IsCeremonyKeeperOutfitDayActive(ulong id)
    {
        // True only while the keeper's record holds a KeeperUntilTicks later than now.
        return id != 0L && id == sCemeteryKeeperSimId && sCeremonyMourningOutfits != null && sCeremonyMourningOutfits.TryGetValue(id, out var record) && record.KeeperUntilTicks > SimClock.CurrentTicks;
    }

    private static void KeepCeremonyKeeperOutfitForDay(ulong id, CeremonyMourningOutfitRecord record)
    {
        if (id != sCemeteryKeeperSimId || record == null || !sMourningActive || (!sCeremonyFamilyGatherStarted && !IsCemeteryKeeperCeremonyDay()))
        {
            return;
        }
        int minuteOfDay = CurrentSimMinutesOfDay();
        if (minuteOfDay < 0 || minuteOfDay >= 1440)
        {
            minuteOfDay = 0;
        }
        long dayTicks = SimClock.ConvertToTicks(1440f, TimeUnit.Minutes);
        // Keep the outfit until the coming midnight. At 10:00 (minute 600) that is 840 minutes
        // ahead.
        long keepUntilTicks = SimClock.CurrentTicks + SimClock.ConvertToTicks(1440 - minuteOfDay, TimeUnit.Minutes);
        if (dayTicks > 0 && sCeremonyScheduled && sCeremonyStartTicks >= keepUntilTicks)
        {
            // When the ceremony starts on or after that midnight, the limit moves to the end of
            // the ceremony's day. A start 2.5 days past midnight adds 2 whole days plus 1, giving
            // the midnight after the ceremony.
            keepUntilTicks += (sCeremonyStartTicks - keepUntilTicks) / dayTicks * dayTicks + dayTicks;
        }
        // The limit only ever moves later.
        if (keepUntilTicks > record.KeeperUntilTicks)
        {
            record.KeeperUntilTicks = keepUntilTicks;
        }
        if (record.KeeperUntilTicks > SimClock.CurrentTicks)
        {
            // While the kept day runs, a pending restore is cancelled so the keeper stays dressed.
            record.Restoring = false;
        }
    }

    private static bool CeremonyWardrobeInVehicle(Sim sim)
    {
        if (sim != null)
        {
            // A Sim counts as in a vehicle if it sits in a vehicle posture or its posture's
            // container is a vehicle. Outfits are not changed there.
            if (!(sim.Posture is SittingInVehicle))
            {
                if (sim.Posture != null)
                {
                    return sim.Posture.Container is Vehicle;
                }
                return false;
            }
            return true;
        }
        return false;
    }

    private static void RequestCeremonyKeeperMourningOutfit()
    {
        // Asks for the keeper's outfit only while the gathering runs, on the ceremony day, or
        // while a kept-outfit day is still active.
        if (sCemeteryKeeperSimId != 0L && ((sMourningActive && sCeremonyFamilyGatherStarted) || IsCemeteryKeeperCeremonyDay() || IsCeremonyKeeperOutfitDayActive(sCemeteryKeeperSimId)))
        {
            SimDescription simDescription = FindCeremonyDescription(sCemeteryKeeperSimId);
            RequestCeremonyMourningOutfit(simDescription?.CreatedSim);
        }
    }

    /// <summary>
    /// Returns true while travel should wait for the mourning outfit, and false once it is visible,
    /// the Sim does not qualify, or waiting has given up.
    /// </summary>
    internal static bool CeremonyDepartureOutfitPending(Sim sim)
    {
        if (!IsCeremonyMourningOutfitParticipant(sim) || CeremonyWardrobeInVehicle(sim))
        {
            return false;
        }
        ulong simDescriptionId = sim.SimDescription.SimDescriptionId;
        // Each check also asks for the outfit, so waiting travel keeps the build moving.
        RequestCeremonyMourningOutfit(sim);
        CeremonyMourningOutfitRecord record = null;
        bool hasRecord = sCeremonyMourningOutfits != null && sCeremonyMourningOutfits.TryGetValue(simDescriptionId, out record);
        if (!hasRecord)
        {
            record = null;
        }
        if (record != null && record.Ready && !record.Restoring && !World.sIsCompositing && !sPortraitNativeCaptureBusy && GameStates.IsLiveState)
        {
            SimOutfit specialOutfit = sim.SimDescription.GetSpecialOutfit(CeremonyMourningOutfitName);
            // Ready means the special outfit is valid, has the record's temporary key, and is the
            // one the game object is wearing now.
            if (specialOutfit != null && specialOutfit.IsValid && specialOutfit.Key == record.TemporaryKey && CASUtils.GetOutfitInGameObject(sim.ObjectId) == record.TemporaryKey)
            {
                if (sCeremonyDepartureOutfitWait.Remove(simDescriptionId))
                {
                    Log("CEREMONY_CLOTHES BEFORE_TRAVEL ready=1 simId=" + simDescriptionId.ToString(CultureInfo.InvariantCulture));
                }
                return false;
            }
        }
        long waitStartTicks;
        bool waiting = sCeremonyDepartureOutfitWait.TryGetValue(simDescriptionId, out waitStartTicks);
        long currentTicks = SimClock.CurrentTicks;
        if (!waiting)
        {
            waitStartTicks = currentTicks;
            sCeremonyDepartureOutfitWait[simDescriptionId] = currentTicks;
        }
        // The wait gives up after 3 failed builds or 10 game minutes from the first check,
        // whichever comes first, so travel is never held for good.
        if ((record != null && !record.Ready && record.BuildAttempts >= 3) || currentTicks - waitStartTicks >= SimClock.ConvertToTicks(10f, TimeUnit.Minutes))
        {
            sCeremonyDepartureOutfitWait.Remove(simDescriptionId);
            Log("CEREMONY_CLOTHES BEFORE_TRAVEL unavailable=1 simId=" + simDescriptionId.ToString(CultureInfo.InvariantCulture));
            return false;
        }
        return true;
    }

    /// <summary>
    /// The profile string is stored in each outfit record. If it changes, for example when the Sim
    /// ages to elder, RequestCeremonyMourningOutfit rebuilds the outfit.
    /// </summary>
    private static string CeremonyUniformProfile(SimDescription d)
    {
        if (d == null || !IsCeremonyFamilyAge(d))
        {
            return "";
        }
        // Female is checked first, so a Sim with both gender flags gets the female profile. Sims
        // with neither flag, or not of family age, get an empty string.
        if ((d.Gender & CASAgeGenderFlags.Female) != 0)
        {
            if (!d.Elder)
            {
                return "female-adult";
            }
            return "female-elder";
        }
        if ((d.Gender & CASAgeGenderFlags.Male) != 0)
        {
            if (!d.Elder)
            {
                return "male-adult";
            }
            return "male-elder";
        }
        return "";
    }

    private static CeremonyUniformPart[] CeremonyUniformReferences(SimDescription d)
    {
        string text = CeremonyUniformProfile(d);
        // Elder and adult women share one reference set, while men have separate elder and adult
        // sets.
        if (text.StartsWith("female-", StringComparison.Ordinal))
        {
            return sCeremonyFemaleUniform;
        }
        if (text == "male-elder")
        {
            return sCeremonyElderMaleUniform;
        }
        if (text == "male-adult")
        {
            return sCeremonyAdultMaleUniform;
        }
        return null;
    }

    private static bool CeremonyUniformPartFits(CASPart part, SimDescription d, BodyTypes type)
    {
        // The key must be valid and the body type must match. Age, gender and species each need to
        // overlap the Sim's flags.
        if (part.Key != ResourceKey.kInvalidResourceKey && part.BodyType == type && (part.AgeGenderSpecies & d.Age) != 0 && (part.AgeGenderSpecies & d.Gender) != 0)
        {
            return (part.AgeGenderSpecies & d.Species) != 0;
        }
        return false;
    }

    private static ulong CeremonyUniformNameHash(string name)
    {
        // This is 64-bit FNV-1 (multiply, then XOR) over the low byte of each character of the
        // lower-cased name. Names that differ only in case hash the same.
        ulong hash = 14695981039346656037uL;
        string text = name.ToLowerInvariant();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            hash *= 1099511628211uL;
            hash ^= (byte)c;
        }
        return hash;
    }

    private static CASPart ResolveCeremonyUniformPart(CeremonyUniformPart reference, SimDescription d)
    {
        CASPart part = new CASPart(reference.Key);
        List<ResourceKey> visitedKeys = new List<ResourceKey>();
        // Walks up to 8 parent links looking for a part that fits. It stops at an invalid key, at
        // a key already seen (a loop), or when a part has no parent.
        for (int i = 0; i < 8; i++)
        {
            if ((part.Key == ResourceKey.kInvalidResourceKey) || visitedKeys.Contains(part.Key))
            {
                break;
            }
            if (CeremonyUniformPartFits(part, d, reference.Type))
            {
                return part;
            }
            visitedKeys.Add(part.Key);
            if (part.ParentKey == ResourceKey.kInvalidResourceKey)
            {
                break;
            }
            part = new CASPart(part.ParentKey);
        }
        string agePrefix = d.Elder ? "e" : "a";
        agePrefix += ((d.Gender & CASAgeGenderFlags.Female) != 0) ? "f" : "m";
        // Fallback: the first two characters of the asset name become the age letter (e or a) and
        // the gender letter (f or m). An elder woman gets "ef" plus the rest of the name, which is
        // hashed into a new instance in the reference's group.
        string name = agePrefix + reference.AssetName.Substring(2);
        ResourceKey key = new ResourceKey(CeremonyUniformNameHash(name), 55242443u, reference.Key.GroupId);
        CASPart namedPart = new CASPart(key);
        if (CeremonyUniformPartFits(namedPart, d, reference.Type))
        {
            return namedPart;
        }
        // If neither the parent chain nor the renamed asset fits, the garment is reported as
        // unavailable rather than left out.
        throw new InvalidOperationException("Requested ceremony garment unavailable: " + reference.AssetName + " age=" + d.Age);
    }

    private static string CeremonyUniformPresetForPart(CeremonyUniformPart reference, CASPart target)
    {
        // A part used as is keeps its reference preset. Only a substituted part needs the preset
        // rewritten.
        if (target.Key == reference.Key)
        {
            return reference.Preset;
        }
        XmlDocument xmlDocument = new XmlDocument();
        // With no resolver, parsing the preset never fetches an external DTD or entity.
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(reference.Preset);
        string text = CASUtils.PartDataGetName(target.Key);
        foreach (XmlNode item in FuneralPresetValues(xmlDocument))
        {
            if (!(item is XmlElement xmlElement))
            {
                continue;
            }
            if (xmlElement.GetAttribute("key") == "daeFileName")
            {
                // The geometry name is set to the target part's own name, or the reference asset
                // name if the part has none. The age field follows the target's elder flag.
                xmlElement.SetAttribute("value", string.IsNullOrEmpty(text) ? reference.AssetName : text);
            }
            else if (xmlElement.GetAttribute("key") == "age")
            {
                xmlElement.SetAttribute("value", ((target.Age & CASAgeGenderFlags.Elder) != 0) ? "E" : "A");
            }
        }
        return xmlDocument.OuterXml;
    }

    private static int ApplyCeremonyReferenceUniform(SimBuilder builder, SimDescription d)
    {
        CeremonyUniformPart[] references = CeremonyUniformReferences(d);
        if (references == null || references.Length == 0)
        {
            throw new InvalidOperationException("No ceremony profile for this age");
        }
        List<CASPart> parts = new List<CASPart>();
        // Every part is resolved before the builder is touched, so an unavailable garment throws
        // while the current outfit is still whole.
        for (int i = 0; i < references.Length; i++)
        {
            parts.Add(ResolveCeremonyUniformPart(references[i], d));
        }
        // The listed body slots are emptied before the uniform parts are added, so no old garment
        // stays beside the new ones.
        builder.RemoveParts(new BodyTypes[] { (BodyTypes)4, (BodyTypes)5, (BodyTypes)6, (BodyTypes)7, (BodyTypes)25, (BodyTypes)24 });
        for (int j = 0; j < references.Length; j++)
        {
            CASPart part = parts[j];
            string preset = CeremonyUniformPresetForPart(references[j], part);
            if (!builder.AddPart(part))
            {
                throw new InvalidOperationException("Cannot add ceremony garment: " + references[j].AssetName);
            }
            // The preset is applied to the part and also stored as the part's preset on the
            // builder.
            OutfitUtils.ApplyPresetStringToPart(builder, part, preset);
            builder.SetPartPreset(part.Key, null, preset);
        }
        return references.Length;
    }

    internal static void RequestCeremonyMourningOutfit(Sim sim)
    {
        // Participants in vehicles are skipped, and a later call will ask again.
        if (!IsCeremonyMourningOutfitParticipant(sim) || CeremonyWardrobeInVehicle(sim))
        {
            return;
        }
        ulong simDescriptionId = sim.SimDescription.SimDescriptionId;
        if (sCeremonyMourningOutfits == null)
        {
            sCeremonyMourningOutfits = new Dictionary<ulong, CeremonyMourningOutfitRecord>();
        }
        if (sCeremonyMourningOutfits.TryGetValue(simDescriptionId, out var record))
        {
            KeepCeremonyKeeperOutfitForDay(simDescriptionId, record);
            if (record.Restoring)
            {
                return;
            }
            // A profile change resets the build state so the outfit is rebuilt for the new age or
            // gender.
            if (record.UniformProfile != CeremonyUniformProfile(sim.SimDescription))
            {
                record.Ready = false;
                record.BuildAttempts = 0;
                record.NextAttemptTicks = 0L;
            }
            // Nothing is queued when a revision-67 record is ready and visible, or has used all 3
            // attempts, or is still waiting for its next attempt time. Records with any other
            // revision are rebuilt.
            if ((record.Revision == 67 && record.Ready && EnsureCeremonyMourningOutfitVisible(sim, record)) || (record.Revision == 67 && (record.BuildAttempts >= 3 || SimClock.CurrentTicks < record.NextAttemptTicks)))
            {
                return;
            }
        }
        // Each id is queued only once. When the queue is full, new ids are dropped and a later
        // request can add them.
        if (!sCeremonyMourningOutfitQueue.Contains(simDescriptionId) && sCeremonyMourningOutfitQueue.Count < CeremonyMourningOutfitCapacity)
        {
            sCeremonyMourningOutfitQueue.Add(simDescriptionId);
        }
        if (sCeremonyMourningOutfitWorker || sCeremonyMourningOutfitQueue.Count == 0)
        {
            return;
        }
        // The task gets the current generation, so ProcessCeremonyMourningOutfits can tell it
        // apart from a later batch.
        int generation = sCeremonyMourningOutfitGeneration;
        sCeremonyMourningOutfitWorker = true;
        try
        {
            Simulator.AddObject(new OneShotFunctionTask(delegate
            {
                ProcessCeremonyMourningOutfits(generation);
            }));
        }
        catch (ResetException)
        {
            // If scheduling fails, the flag is cleared again so a later request can start a task.
            sCeremonyMourningOutfitWorker = false;
            throw;
        }
        catch (Exception ex)
        {
            sCeremonyMourningOutfitWorker = false;
            LogException("CEREMONY_CLOTHES QUEUE", ex);
        }
    }
}
