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
    private static int sCeremonySpeechFlowRevision;
    private static int sCeremonySpeakingStage;
    private static ulong sCeremonySpeakingSpeaker;
    private static long sCeremonySpeakingTicks;
    private static long sCeremonySpeakingRealTicks;
    private static long sCeremonySpeakingLastGame;
    private static long sCeremonySpeakingLastReal;
    private static bool sCeremonySpeakingLastActive;
    private static bool sCeremonyResumeClosingOnly;
    private static bool sCeremonyMourningOutfitWorker;
    private static bool sCeremonyEveningPending;
    private static long sCeremonyEveningDueTicks;
    private static int sCeremonyEveningGeneration;
    private static bool sCeremonyEveningBusy;

    internal static bool WaitSpiritWeatherPartner(SpiritSharedWeatherState owner, InteractionInstance action)
    {
        if (owner == null || owner.Kind == 19)
        {
            return owner != null;
        }
        Sim instanceActor = action.InstanceActor;
        SpiritSharedActionState spiritSharedActionState = ((instanceActor == owner.Ghost) ? owner.LivingState : owner.GhostState);
        while (spiritSharedActionState != null && !spiritSharedActionState.RunEntered && !spiritSharedActionState.RunFinished)
        {
            SpiritVisitRecord spiritVisitRecord = FindSpiritVisitRecord(owner.LivingId, owner.DeadId);
            if (!SpiritWeatherParticipantsValid(owner, owner.Living, owner.Ghost) || !SpiritWeatherConditions(owner) || spiritVisitRecord == null || spiritVisitRecord.FarewellStage != 0 || spiritVisitRecord.EndsAtTicks <= SimClock.CurrentTicks || SimClock.CurrentTicks >= Math.Min(owner.SynchronizingUntil, owner.EndsAt) || action.Cancelled || owner.PlayerCancelled || SpiritGameHasPlayerCancel(owner.Owned) || SpiritWeatherFailed(owner) || instanceActor.WaitForExitReason(1f, unchecked((ExitReason)(-5652481))))
            {
                return false;
            }
        }
        return spiritSharedActionState != null && spiritSharedActionState.RunEntered && !spiritSharedActionState.RunFinished;
    }

    internal static void SpiritWeatherFinished(SpiritSharedWeatherState owner, SpiritSharedActionState state, InteractionInstance action, bool result, bool reset)
    {
        if (state != null)
        {
            state.RunFinished = true;
            state.RunSucceeded = result;
        }
        if (result)
        {
            CaptureSpiritWeatherContinuations(owner);
        }
        Log("SPIRIT_WEATHER RUN_END kind=" + ((owner == null) ? (-1) : owner.Kind) + " dead=" + ((owner != null) ? owner.DeadId : 0) + " actor=" + SpiritVisitSimId(action.InstanceActor) + " type=" + action.GetType().FullName + " result=" + result + " reset=" + reset + " cancel=" + action.CancelledReason);
        if (reset)
        {
            ReleaseSpiritVisitEnergyOnReset(owner?.EnergyHold);
        }
    }

    private static void ResetCeremonySpeakingClock()
    {
        sCeremonySpeechFlowRevision = 64;
        sCeremonySpeakingStage = 0;
        sCeremonySpeakingSpeaker = 0uL;
        sCeremonySpeakingTicks = (sCeremonySpeakingRealTicks = 0L);
        sCeremonySpeakingLastGame = (sCeremonySpeakingLastReal = 0L);
        sCeremonySpeakingLastActive = false;
    }

    private static void ResumeCeremonySpeakingClock()
    {
        sCeremonySpeakingLastGame = (sCeremonySpeakingLastReal = 0L);
        sCeremonySpeakingLastActive = false;
        if (sCeremonySpeechFlowRevision < 64)
        {
            ResetCeremonySpeakingClock();
            if (sCeremonyStarted && sCeremonyFinalePhase == 0 && sCeremonySpeechStage > 0)
            {
                if (sCeremonySpeechStage == 4)
                {
                    sCeremonySpeechStage = 3;
                }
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
        ulong simDescriptionId = speaker.SimDescription.SimDescriptionId;
        long currentTicks = SimClock.CurrentTicks;
        long ticks = DateTime.UtcNow.Ticks;
        if (sCeremonySpeakingStage != sCeremonySpeechStage || sCeremonySpeakingSpeaker != simDescriptionId)
        {
            ResetCeremonySpeakingClock();
            sCeremonySpeakingStage = sCeremonySpeechStage;
            sCeremonySpeakingSpeaker = simDescriptionId;
            sCeremonySpeechStageEndTicks = 0L;
        }
        if (speaking && sCeremonySpeakingLastActive)
        {
            long num = currentTicks - sCeremonySpeakingLastGame;
            if (num > 0 && num <= SimClock.ConvertToTicks(2f, TimeUnit.Minutes))
            {
                sCeremonySpeakingTicks += num;
                long num2 = ticks - sCeremonySpeakingLastReal;
                if (num2 > 0 && num2 <= 50000000)
                {
                    sCeremonySpeakingRealTicks += num2;
                }
            }
        }
        sCeremonySpeakingLastGame = currentTicks;
        sCeremonySpeakingLastReal = ticks;
        sCeremonySpeakingLastActive = speaking;
        if (speaking && sCeremonySpeechStageEndTicks == 0L)
        {
            CaptureCeremonyStandPoint(speaker);
            sCeremonySpeechStageEndTicks = currentTicks + SimClock.ConvertToTicks(30f, TimeUnit.Minutes);
            Log("CEREMONY_SPEECH STAGE_BEGIN stage=" + sCeremonySpeechStage.ToString(CultureInfo.InvariantCulture) + " speakerId=" + simDescriptionId.ToString(CultureInfo.InvariantCulture) + " actual-speech-only=1 durationMinutes=30");
        }
        if (speaking && sCeremonySpeakingTicks >= SimClock.ConvertToTicks(30f, TimeUnit.Minutes))
        {
            if (sCeremonySpeechStage == 3)
            {
                return sCeremonySpeakingRealTicks >= 200000000;
            }
            return true;
        }
        return false;
    }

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
        if (!sCeremonyFamilySeats.TryGetValue(sCeremonySpeechFamilySpeakerId, out var value) || value == null || value.HasBeenDestroyed)
        {
            return true;
        }
        if (IsCeremonyFamilySeatedOn(simDescription.CreatedSim, value))
        {
            return true;
        }
        ReturnCeremonyFamilyMemberAfterScript(sCeremonySpeechFamilySpeakerId);
        return false;
    }

    internal static bool CeremonyKeeperWaitingNearby(Sim sim)
    {
        if (sim != null && sim.SimDescription != null && !sAfterlifeWorldClosing && sMourningActive && sCeremonyStarted && sim.SimDescription.SimDescriptionId == sCemeteryKeeperSimId)
        {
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
        if (CeremonySpeakerHasPodiumInteraction(keeper, sCeremonySpeechPodium))
        {
            return;
        }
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
        ResetCeremonyEveningRuntime();
        sCeremonyEveningPending = false;
        sCeremonyEveningDueTicks = 0L;
    }

    private static void ReleaseCeremonyAudienceAfterSpeeches()
    {
        List<ulong> list = new List<ulong>(sCeremonyFamilyIds);
        sCeremonyFamilyGatherStarted = false;
        sCeremonySpeechStage = 4;
        sCeremonySpeechControllerPending = false;
        ReleaseAllCeremonyFamilyDiscipline("speeches-complete");
        foreach (ulong item in list)
        {
            SimDescription simDescription = FindCeremonyDescription(item);
            Sim createdSim = simDescription?.CreatedSim;
            if (createdSim != null && !createdSim.HasBeenDestroyed && item != sCemeteryKeeperSimId && !IsCeremonyPress(createdSim) && createdSim.LotCurrent == CeremonyAttendanceLot())
            {
                SendCeremonyGuestHome(createdSim, "speeches-complete");
            }
        }
    }

    private static void ScheduleCeremonyEveningFarewell()
    {
        if (!sAfterlifeWorldClosing && sMourningActive && sCeremonyStarted && sCeremonySpeechStage == 4)
        {
            if (!sCeremonyEveningPending)
            {
                int num = CurrentSimMinutesOfDay();
                if (num < 0)
                {
                    return;
                }
                int num2 = 1080 - num;
                if (num2 < 0)
                {
                    num2 += 1440;
                }
                sCeremonyEveningDueTicks = SimClock.CurrentTicks + SimClock.ConvertToTicks(num2, TimeUnit.Minutes);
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
        if (!sCeremonyEveningPending || sAfterlifeWorldClosing || !sMourningActive || sCeremonyEveningAlarm != AlarmHandle.kInvalidHandle)
        {
            return;
        }
        float num = Math.Max(0.02f, (float)SimClock.ConvertFromTicks(sCeremonyEveningDueTicks - SimClock.CurrentTicks, TimeUnit.Minutes));
        int generation = sCeremonyEveningGeneration;
        sCeremonyEveningAlarm = AlarmManager.Global.AddAlarm(num, TimeUnit.Minutes, delegate
        {
            if (generation == sCeremonyEveningGeneration)
            {
                OnCeremonyEveningFarewellAlarm();
            }
        }, "Afterlife evening farewell", AlarmType.NeverPersisted, null);
    }

    private static void OnCeremonyEveningFarewellAlarm()
    {
        sCeremonyEveningAlarm = AlarmHandle.kInvalidHandle;
        if (!sCeremonyEveningPending || sCeremonyEveningBusy || sAfterlifeWorldClosing || !sMourningActive)
        {
            return;
        }
        if (SimClock.CurrentTicks < sCeremonyEveningDueTicks)
        {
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
        if (sim != null && !sim.HasBeenDestroyed && sim.IsHuman && !sim.IsEP11Bot && sim.SimDescription != null && !sim.SimDescription.IsDead && IsCeremonyFamilyAge(sim.SimDescription) && !sim.SimDescription.IsSupernaturalForm && !IsNativeDeathInProgress(sim))
        {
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
        int num = CurrentSimMinutesOfDay();
        if (num < 0 || num >= 1440)
        {
            return false;
        }
        long num2 = SimClock.CurrentTicks - SimClock.ConvertToTicks(num, TimeUnit.Minutes);
        long num3 = num2 + SimClock.ConvertToTicks(1440f, TimeUnit.Minutes);
        if (sCeremonyStartTicks < num2)
        {
            return false;
        }
        return sCeremonyStartTicks < num3;
    }

    private static bool IsCeremonyKeeperOutfitDayActive(ulong id)
    {
        return id != 0L && id == sCemeteryKeeperSimId && sCeremonyMourningOutfits != null && sCeremonyMourningOutfits.TryGetValue(id, out var value) && value.KeeperUntilTicks > SimClock.CurrentTicks;
    }

    private static void KeepCeremonyKeeperOutfitForDay(ulong id, CeremonyMourningOutfitRecord record)
    {
        if (id != sCemeteryKeeperSimId || record == null || !sMourningActive || (!sCeremonyFamilyGatherStarted && !IsCemeteryKeeperCeremonyDay()))
        {
            return;
        }
        int num = CurrentSimMinutesOfDay();
        if (num < 0 || num >= 1440)
        {
            num = 0;
        }
        long num2 = SimClock.ConvertToTicks(1440f, TimeUnit.Minutes);
        long num3 = SimClock.CurrentTicks + SimClock.ConvertToTicks(1440 - num, TimeUnit.Minutes);
        if (num2 > 0 && sCeremonyScheduled && sCeremonyStartTicks >= num3)
        {
            num3 += (sCeremonyStartTicks - num3) / num2 * num2 + num2;
        }
        if (num3 > record.KeeperUntilTicks)
        {
            record.KeeperUntilTicks = num3;
        }
        if (record.KeeperUntilTicks > SimClock.CurrentTicks)
        {
            record.Restoring = false;
        }
    }

    private static bool CeremonyWardrobeInVehicle(Sim sim)
    {
        if (sim != null)
        {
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
        if (sCemeteryKeeperSimId != 0L && ((sMourningActive && sCeremonyFamilyGatherStarted) || IsCemeteryKeeperCeremonyDay() || IsCeremonyKeeperOutfitDayActive(sCemeteryKeeperSimId)))
        {
            SimDescription simDescription = FindCeremonyDescription(sCemeteryKeeperSimId);
            RequestCeremonyMourningOutfit(simDescription?.CreatedSim);
        }
    }

    internal static bool CeremonyDepartureOutfitPending(Sim sim)
    {
        if (!IsCeremonyMourningOutfitParticipant(sim) || CeremonyWardrobeInVehicle(sim))
        {
            return false;
        }
        ulong simDescriptionId = sim.SimDescription.SimDescriptionId;
        RequestCeremonyMourningOutfit(sim);
        CeremonyMourningOutfitRecord record = null;
        if (sCeremonyMourningOutfits == null || !sCeremonyMourningOutfits.TryGetValue(simDescriptionId, out record))
        {
            record = null;
        }
        if (record != null && record.Ready && !record.Restoring && !World.sIsCompositing && !sPortraitNativeCaptureBusy && GameStates.IsLiveState)
        {
            SimOutfit specialOutfit = sim.SimDescription.GetSpecialOutfit(CeremonyMourningOutfitName);
            if (specialOutfit != null && specialOutfit.IsValid && specialOutfit.Key == record.TemporaryKey && CASUtils.GetOutfitInGameObject(sim.ObjectId) == record.TemporaryKey)
            {
                if (sCeremonyDepartureOutfitWait.Remove(simDescriptionId))
                {
                    Log("CEREMONY_CLOTHES BEFORE_TRAVEL ready=1 simId=" + simDescriptionId.ToString(CultureInfo.InvariantCulture));
                }
                return false;
            }
        }
        long value;
        bool flag = sCeremonyDepartureOutfitWait.TryGetValue(simDescriptionId, out value);
        long currentTicks = SimClock.CurrentTicks;
        if (!flag)
        {
            value = currentTicks;
            sCeremonyDepartureOutfitWait[simDescriptionId] = currentTicks;
        }
        if ((record != null && !record.Ready && record.BuildAttempts >= 3) || currentTicks - value >= SimClock.ConvertToTicks(10f, TimeUnit.Minutes))
        {
            sCeremonyDepartureOutfitWait.Remove(simDescriptionId);
            Log("CEREMONY_CLOTHES BEFORE_TRAVEL unavailable=1 simId=" + simDescriptionId.ToString(CultureInfo.InvariantCulture));
            return false;
        }
        return true;
    }

    private static string CeremonyUniformProfile(SimDescription d)
    {
        if (d == null || !IsCeremonyFamilyAge(d))
        {
            return "";
        }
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
        if (part.Key != ResourceKey.kInvalidResourceKey && part.BodyType == type && (part.AgeGenderSpecies & d.Age) != 0 && (part.AgeGenderSpecies & d.Gender) != 0)
        {
            return (part.AgeGenderSpecies & d.Species) != 0;
        }
        return false;
    }

    private static ulong CeremonyUniformNameHash(string name)
    {
        ulong num = 14695981039346656037uL;
        string text = name.ToLowerInvariant();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            num *= 1099511628211uL;
            num ^= (byte)c;
        }
        return num;
    }

    private static CASPart ResolveCeremonyUniformPart(CeremonyUniformPart reference, SimDescription d)
    {
        CASPart cASPart = new CASPart(reference.Key);
        List<ResourceKey> list = new List<ResourceKey>();
        for (int i = 0; i < 8; i++)
        {
            if ((cASPart.Key == ResourceKey.kInvalidResourceKey) || list.Contains(cASPart.Key))
            {
                break;
            }
            if (CeremonyUniformPartFits(cASPart, d, reference.Type))
            {
                return cASPart;
            }
            list.Add(cASPart.Key);
            if (cASPart.ParentKey == ResourceKey.kInvalidResourceKey)
            {
                break;
            }
            cASPart = new CASPart(cASPart.ParentKey);
        }
        string text = d.Elder ? "e" : "a";
        text += ((d.Gender & CASAgeGenderFlags.Female) != 0) ? "f" : "m";
        string name = text + reference.AssetName.Substring(2);
        ResourceKey key = new ResourceKey(CeremonyUniformNameHash(name), 55242443u, reference.Key.GroupId);
        CASPart cASPart2 = new CASPart(key);
        if (CeremonyUniformPartFits(cASPart2, d, reference.Type))
        {
            return cASPart2;
        }
        throw new InvalidOperationException("Requested ceremony garment unavailable: " + reference.AssetName + " age=" + d.Age);
    }

    private static string CeremonyUniformPresetForPart(CeremonyUniformPart reference, CASPart target)
    {
        if (target.Key == reference.Key)
        {
            return reference.Preset;
        }
        XmlDocument xmlDocument = new XmlDocument();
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
        CeremonyUniformPart[] array = CeremonyUniformReferences(d);
        if (array == null || array.Length == 0)
        {
            throw new InvalidOperationException("No ceremony profile for this age");
        }
        List<CASPart> list = new List<CASPart>();
        for (int i = 0; i < array.Length; i++)
        {
            list.Add(ResolveCeremonyUniformPart(array[i], d));
        }
        builder.RemoveParts(new BodyTypes[] { (BodyTypes)4, (BodyTypes)5, (BodyTypes)6, (BodyTypes)7, (BodyTypes)25, (BodyTypes)24 });
        for (int j = 0; j < array.Length; j++)
        {
            CASPart cASPart = list[j];
            string text = CeremonyUniformPresetForPart(array[j], cASPart);
            if (!builder.AddPart(cASPart))
            {
                throw new InvalidOperationException("Cannot add ceremony garment: " + array[j].AssetName);
            }
            OutfitUtils.ApplyPresetStringToPart(builder, cASPart, text);
            builder.SetPartPreset(cASPart.Key, null, text);
        }
        return array.Length;
    }

    internal static void RequestCeremonyMourningOutfit(Sim sim)
    {
        if (!IsCeremonyMourningOutfitParticipant(sim) || CeremonyWardrobeInVehicle(sim))
        {
            return;
        }
        ulong simDescriptionId = sim.SimDescription.SimDescriptionId;
        if (sCeremonyMourningOutfits == null)
        {
            sCeremonyMourningOutfits = new Dictionary<ulong, CeremonyMourningOutfitRecord>();
        }
        if (sCeremonyMourningOutfits.TryGetValue(simDescriptionId, out var value))
        {
            KeepCeremonyKeeperOutfitForDay(simDescriptionId, value);
            if (value.Restoring)
            {
                return;
            }
            if (value.UniformProfile != CeremonyUniformProfile(sim.SimDescription))
            {
                value.Ready = false;
                value.BuildAttempts = 0;
                value.NextAttemptTicks = 0L;
            }
            if ((value.Revision == 67 && value.Ready && EnsureCeremonyMourningOutfitVisible(sim, value)) || (value.Revision == 67 && (value.BuildAttempts >= 3 || SimClock.CurrentTicks < value.NextAttemptTicks)))
            {
                return;
            }
        }
        if (!sCeremonyMourningOutfitQueue.Contains(simDescriptionId) && sCeremonyMourningOutfitQueue.Count < CeremonyMourningOutfitCapacity)
        {
            sCeremonyMourningOutfitQueue.Add(simDescriptionId);
        }
        if (sCeremonyMourningOutfitWorker || sCeremonyMourningOutfitQueue.Count == 0)
        {
            return;
        }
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
