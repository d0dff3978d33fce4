/*
 * Dresses ceremony participants in a temporary mourning outfit built from their own appearance,
 * keeps it showing, and puts their clothes back afterwards; it also caches cemetery graves by dead
 * Sim and paces ghost return attempts. MaintainCeremonyMourningOutfits restores records whose Sim
 * no longer qualifies and requests outfits for the family and the keeper, while
 * ProcessCeremonyMourningOutfits drains queued ids into PrepareCeremonyMourningOutfit, which
 * builds the outfit with a SimBuilder, installs it as a special outfit and keeps a per-Sim record
 * of the original clothes. RestoreCeremonyMourningOutfit reverses that once the keeper day is over
 * and the Sim can be changed. A generation counter, bumped by ResetCeremonyMourningOutfitRuntime,
 * makes older workers stop, and the shared sPortraitNativeCaptureBusy flag is held during a build
 * so other outfit steps defer. InitializeDeathCemeteryRuntime resets all cemetery state before
 * installing a repeating maintenance alarm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Each reset increments this, so a worker started under an older value returns at its next
        /// check and leaves the worker flag alone for any newer run.
        /// </summary>
        private static int sCeremonyMourningOutfitGeneration;
        /// <summary>
        /// Name of the Sim's special outfit slot and prefix of each cached outfit key name.
        /// </summary>
        private const string CeremonyMourningOutfitName = "ZenneLorCeremonyMourning";
        /// <summary>
        /// Maximum number of queued ids one worker run takes before it returns.
        /// </summary>
        private const int CeremonyMourningOutfitCapacity = 16;
        /// <summary>
        /// Graves from the last scan; null forces GetCemeteryGraveSnapshot to rescan.
        /// </summary>
        private static Urnstone[] sCemeteryGraveSnapshot;
        /// <summary>
        /// Sim-clock ticks of the last scan; a clock that has moved backwards or a snapshot one
        /// game minute old causes a rescan.
        /// </summary>
        private static long sCemeteryGraveSnapshotTicks;

        /// <summary>
        /// Returns false, so the caller rebuilds, when the record no longer fits the Sim: not a
        /// participant, maternity changed, uniform profile changed, or the installed special outfit
        /// missing or carrying another key (the last two also clear Ready). Returns true whenever
        /// the right outfit is installed, even if the switch is deferred or not yet visible, and on
        /// unexpected exceptions, so those cases do not trigger a rebuild.
        /// </summary>
        private static bool EnsureCeremonyMourningOutfitVisible(Sim sim, CeremonyMourningOutfitRecord record)
        {
            try {
                // A maternity mismatch returns false without touching Ready;
                // PrepareCeremonyMourningOutfit also stops early on that mismatch.
                if (!IsCeremonyMourningOutfitParticipant(sim) || record.Maternity !=
                    sim.SimDescription.IsUsingMaternityOutfits) return false;
                if (record.UniformProfile != CeremonyUniformProfile(sim.SimDescription)) {
                    record.Ready = false; return false;
                }
                SimOutfit expected = sim.SimDescription.GetSpecialOutfit(CeremonyMourningOutfitName);
                if (expected == null || !expected.IsValid ||
                    expected.Key != record.TemporaryKey) {
                    record.Ready = false; return false;
                }
                // While compositing, capturing, outside live mode or in a vehicle, no switch is
                // tried, but the installed outfit still counts as good.
                if (World.sIsCompositing || sPortraitNativeCaptureBusy ||
                    !GameStates.IsLiveState ||
                    CeremonyWardrobeInVehicle(sim)) return true;
                KeepKeeperWardrobeSlots(sim, record, expected);
                // Once the temporary outfit is on the Sim, the formal fallback is no longer worn,
                // so the restore path stops matching it.
                if (CASUtils.GetOutfitInGameObject(sim.ObjectId) == expected.Key) {
                    record.FallbackKey = ResourceKey.kInvalidResourceKey; return true;
                }
                // A negative index means the key is not in the Special wardrobe, so the outfit
                // must be built again.
                int index = sim.SimDescription.HasOutfit(OutfitCategories.Special, expected.Key);
                if (index < 0) { record.Ready = false; return false; }
                sim.SwitchToOutfitWithoutSpin(
                    OutfitCategories.Special, expected, index);
                // The switch may not take effect at once; returning true lets the next pass check
                // again instead of rebuilding.
                bool showing = CASUtils.GetOutfitInGameObject(sim.ObjectId) ==
                    expected.Key;
                if (showing) record.FallbackKey = ResourceKey.kInvalidResourceKey;
                if (!showing) {
                    Log("CEREMONY_CLOTHES SWAP_WAIT simId=" +
                        sim.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                }
                return true;
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                LogException("CEREMONY_CLOTHES VERIFY", e);
                return true;
            }
        }
        /// <summary>
        /// Stops as soon as the generation changes, the world closes, a capture is busy or the game
        /// leaves live mode, leaving the remaining ids queued; the finally block clears the worker
        /// flag only when no reset has happened since this run began.
        /// </summary>
        private static void ProcessCeremonyMourningOutfits(int generation)
        {
            try {
                for (int processed = 0; processed < CeremonyMourningOutfitCapacity &&
                     sCeremonyMourningOutfitQueue.Count > 0; processed++) {
                    if (generation != sCeremonyMourningOutfitGeneration ||
                        sAfterlifeWorldClosing ||
                        sPortraitNativeCaptureBusy ||
                        World.sIsCompositing || !GameStates.IsLiveState) return;
                    // The id is removed before preparation, so a Sim that is missing, not a
                    // participant or in a vehicle is dropped rather than retried by this run.
                    ulong id = sCeremonyMourningOutfitQueue[0];
                    sCeremonyMourningOutfitQueue.RemoveAt(0);
                    SimDescription description =
                        FindCeremonyDescription(id);
                    Sim sim = description == null ? null : description.CreatedSim;
                    if (IsCeremonyMourningOutfitParticipant(sim) &&
                        !CeremonyWardrobeInVehicle(sim)) {
                        PrepareCeremonyMourningOutfit(sim);
                    }
                    // Keep a sustained heavy collage from compiling every
                    // selected Sim in one contiguous real-time interval.
                    if (sCeremonyMourningOutfitQueue.Count > 0) {
                        Simulator.Sleep(15u);
                    }
                }
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                LogException("CEREMONY_CLOTHES WORKER", e);
            } finally {
                if (generation == sCeremonyMourningOutfitGeneration)
                    sCeremonyMourningOutfitWorker = false;
            }
        }
        /// <summary>
        /// Creates a record the first time a Sim is seen, then reuses it: a changed uniform profile
        /// or revision value resets the attempt budget, a ready outfit that still verifies ends the
        /// call, and otherwise up to three builds run, spaced at least one game minute apart. For
        /// example, a failed build at tick T blocks further builds until T plus one minute, and
        /// after the third failure no build runs until the profile or revision changes.
        /// </summary>
        private static void PrepareCeremonyMourningOutfit(Sim sim)
        {
            SimDescription description = sim.SimDescription;
            ulong id = description.SimDescriptionId;
            CeremonyMourningOutfitRecord record;
            // The clothes worn when the Sim is first seen become the original to restore; if that
            // outfit is null or invalid, no record is made and nothing happens.
            if (!sCeremonyMourningOutfits.TryGetValue(id, out record)) {
                SimOutfit original = sim.CurrentOutfit;
                if (original == null || !original.IsValid) return;
                record = new CeremonyMourningOutfitRecord();
                record.OriginalKey = original.Key;
                record.OriginalCategory = sim.CurrentOutfitCategory;
                record.Maternity = description.IsUsingMaternityOutfits;
                sCeremonyMourningOutfits[id] = record;
            }
            KeepCeremonyKeeperOutfitForDay(id, record);
            // A Sim being restored, or whose maternity state changed since the record was made, is
            // not dressed.
            if (record.Restoring || record.Maternity !=
                description.IsUsingMaternityOutfits) return;
            if (record.UniformProfile != CeremonyUniformProfile(description)) {
                record.UniformProfile = CeremonyUniformProfile(description);
                record.Ready = false;
                record.BuildAttempts = 0;
                record.NextAttemptTicks = 0;
            }
            // A record stamped with any other revision value is rebuilt with a fresh attempt
            // budget.
            if (record.Revision != 67) {
                record.Revision = 67;
                record.Ready = false;
                record.BuildAttempts = 0;
                record.NextAttemptTicks = 0;
            }
            if (record.Ready && EnsureCeremonyMourningOutfitVisible(sim, record))
                return;
            if (record.BuildAttempts >= 3 ||
                SimClock.CurrentTicks < record.NextAttemptTicks) return;
            // The attempt is counted and the next allowed time set before building, so a failed
            // build also waits a game minute.
            record.BuildAttempts++;
            record.NextAttemptTicks = SimClock.CurrentTicks + SimClock.ConvertToTicks(1f, TimeUnit.Minutes);
            SimBuilder builder = null;
            // Other outfit steps defer while this flag is set; the nested finally clears it even
            // if Dispose throws.
            sPortraitNativeCaptureBusy = true;
            try {
                builder = new SimBuilder();
                builder.UseCompression = true;
                // Builds from the recorded original if it is still in the wardrobe, otherwise from
                // whatever the Sim wears now.
                int originalIndex = description.HasOutfit(
                    record.OriginalCategory, record.OriginalKey);
                SimOutfit original = originalIndex < 0
                    ? sim.CurrentOutfit
                    : description.GetOutfit(record.OriginalCategory,
                        originalIndex);
                if (original == null || !original.IsValid)
                    throw new InvalidOperationException("No valid personal appearance");
                OutfitUtils.SetOutfit(builder, original, description,
                    false);
                int tintedParts = ApplyCeremonyReferenceUniform(builder, description);
                // Adding the id and the current UTC ticks gives each build a distinct cache name.
                ResourceKey key = builder.CacheOutfit(
                    CeremonyMourningOutfitName + "." + id.ToString(CultureInfo.InvariantCulture) + "." +
                    DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                SimOutfit outfit = new SimOutfit(key);
                if (!outfit.IsValid) throw new InvalidOperationException("Native outfit cache not ready");
                // The Sim may have stopped qualifying during the build; the new outfit is then not
                // installed and restoration starts instead.
                if (!IsCeremonyMourningOutfitParticipant(sim)) {
                    RestoreCeremonyMourningOutfit(id);
                    return;
                }
                // A previous mourning outfit is removed before the new one is added. If the Sim is
                // wearing it, they are first moved to Formal slot 0 and that key is kept as
                // FallbackKey so restore recognises it; if the switch has not taken, this attempt
                // ends without installing the new outfit.
                SimOutfit old = description.GetSpecialOutfit(CeremonyMourningOutfitName);
                if (old != null) {
                    if (CASUtils.GetOutfitInGameObject(sim.ObjectId) == old.Key) {
                        SimOutfit fallback = description.GetOutfit(OutfitCategories.Formal, 0);
                        if (fallback == null || !fallback.IsValid)
                            throw new InvalidOperationException("Cannot retire old private outfit");
                        record.FallbackKey = fallback.Key;
                        sim.SwitchToOutfitWithoutSpin(OutfitCategories.Formal, fallback, 0);
                        if (CASUtils.GetOutfitInGameObject(sim.ObjectId) == old.Key) return;
                    }
                    description.RemoveSpecialOutfit(CeremonyMourningOutfitName);
                }
                RestoreKeeperWardrobeSlots(description, record);
                record.TemporaryKey = key;
                record.TintedParts = tintedParts;
                int index = description.AddSpecialOutfit(
                    outfit, CeremonyMourningOutfitName);
                if (index < 0) throw new InvalidOperationException("Cannot install private ceremony outfit");
                sim.SwitchToOutfitWithoutSpin(
                    OutfitCategories.Special, outfit, index);
                // Ready is set even when the switch is not yet visible; the next pass verifies it
                // through EnsureCeremonyMourningOutfitVisible.
                record.Ready = true;
                KeepKeeperWardrobeSlots(sim, record, outfit);
                bool showing = CASUtils.GetOutfitInGameObject(sim.ObjectId) == key;
                if (showing) record.FallbackKey = ResourceKey.kInvalidResourceKey;
                Log("CEREMONY_CLOTHES APPLIED simId=" + id.ToString(CultureInfo.InvariantCulture) + " reference=" + record.UniformProfile + " clothingParts=" + tintedParts.ToString(CultureInfo.InvariantCulture) + " visible=" + (showing ? "1" : "0"));
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                // Failures are logged with the attempt number; BuildAttempts decides whether
                // another try follows.
                LogException("CEREMONY_CLOTHES PREPARE attempt=" + record.BuildAttempts.ToString(CultureInfo.InvariantCulture), e);
            } finally {
                try { if (builder != null) builder.Dispose(); }
                finally { sPortraitNativeCaptureBusy = false; }
            }
        }
        /// <summary>
        /// Unknown ids are ignored, and during an active keeper day the outfit stays and Restoring
        /// is cleared. Otherwise Restoring is set, which stops PrepareCeremonyMourningOutfit and
        /// makes MaintainCeremonyMourningOutfits call this again; each early return keeps the
        /// record, and it is deleted only after the outfit is removed.
        /// </summary>
        private static void RestoreCeremonyMourningOutfit(ulong id)
        {
            CeremonyMourningOutfitRecord record;
            if (sCeremonyMourningOutfits == null ||
                !sCeremonyMourningOutfits.TryGetValue(id, out record)) return;
            if (IsCeremonyKeeperOutfitDayActive(id)) {
                record.Restoring = false;
                return;
            }
            record.Restoring = true;
            if (sAfterlifeWorldClosing || World.sIsCompositing) return;
            try {
                SimDescription description = FindCeremonyDescription(id);
                if (description == null) return;
                // Where the Sim cannot be changed, the record goes to HoldCeremonyOutfitUntilHome
                // and stays for a later pass.
                if (!CanRestoreCeremonyOutfitAtLocation(description)) {
                    HoldCeremonyOutfitUntilHome(description, record);
                    return;
                }
                RestoreKeeperWardrobeSlots(description, record);
                if (description.IsUsingMaternityOutfits != record.Maternity)
                    return;
                Sim sim = description.CreatedSim;
                // A Sim that is dying or in a vehicle is left as is until a later pass.
                if (sim != null && !sim.HasBeenDestroyed &&
                    (IsNativeDeathInProgress(sim) ||
                     CeremonyWardrobeInVehicle(sim))) return;
                // Clothes are switched back only if the Sim wears the temporary or fallback
                // outfit, so a Sim who has already changed keeps what they wear.
                if (sim != null && !sim.HasBeenDestroyed &&
                    (CASUtils.GetOutfitInGameObject(sim.ObjectId) ==
                         record.TemporaryKey ||
                     CASUtils.GetOutfitInGameObject(sim.ObjectId) ==
                         record.FallbackKey)) {
                    int index = description.HasOutfit(
                        record.OriginalCategory, record.OriginalKey);
                    OutfitCategories cat = record.OriginalCategory;
                    // If the original outfit has left the wardrobe, Formal slot 0 is used instead.
                    if (index < 0) {
                        cat = OutfitCategories.Formal;
                        index = 0;
                    }
                    SimOutfit outfit = description.GetOutfit(cat, index);
                    if (outfit == null || !outfit.IsValid) return;
                    sim.SwitchToOutfitWithoutSpin(cat, outfit, index);
                    // If the switch has not taken, the record stays and the restore is retried
                    // later.
                    if (CASUtils.GetOutfitInGameObject(sim.ObjectId) != outfit.Key)
                        return;
                }
                SimOutfit old = description.GetSpecialOutfit(
                    CeremonyMourningOutfitName);
                // Only the special outfit this record installed is removed; one with another key
                // is left in place.
                if (old != null && old.Key == record.TemporaryKey) {
                    description.RemoveSpecialOutfit(CeremonyMourningOutfitName);
                }
                sCeremonyMourningOutfits.Remove(id);
                Log("CEREMONY_CLOTHES RESTORED simId=" + id.ToString(CultureInfo.InvariantCulture));
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                LogException("CEREMONY_CLOTHES RESTORE", e);
            }
        }
        /// <summary>
        /// Does nothing for the "attendance-rebuild" reason; otherwise it stops queued work, then
        /// restores every record not held by an active keeper day, looping over a copy of the keys
        /// because restoring removes entries.
        /// </summary>
        private static void RestoreAllCeremonyMourningOutfits(string reason)
        {
            if (reason == "attendance-rebuild" ||
                sCeremonyMourningOutfits == null) {
                return;
            }
            ResetCeremonyMourningOutfitRuntime();
            foreach (ulong id in new List<ulong>(
                sCeremonyMourningOutfits.Keys)) {
                if (!IsCeremonyKeeperOutfitDayActive(id)) RestoreCeremonyMourningOutfit(id);
            }
        }
        /// <summary>
        /// Runs under AfterlifeCallbackTiming so the end marker is written on every exit, including
        /// the early return while the world closes.
        /// </summary>
        private static void MaintainCeremonyMourningOutfits()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin(
                "MaintainCeremonyMourningOutfits");
            try {
                if (sAfterlifeWorldClosing) return;
                PruneCeremonyNeeds();
                if (sCeremonyMourningOutfits == null) {
                    sCeremonyMourningOutfits =
                        new Dictionary<ulong, CeremonyMourningOutfitRecord>();
                }
                if (sCeremonyMourningOutfits.Count > 0) {
                    foreach (ulong id in new List<ulong>(
                        sCeremonyMourningOutfits.Keys)) {
                        // Since && binds tighter than ||, a record is restored when it is already
                        // restoring, or when no keeper day holds it and mourning is off, gathering
                        // has not started, or the id is neither family nor the keeper.
                        if (sCeremonyMourningOutfits[id].Restoring ||
                            !IsCeremonyKeeperOutfitDayActive(id) &&
                            (!sMourningActive ||
                             !sCeremonyFamilyGatherStarted ||
                             (!sCeremonyFamilyIds.Contains(id) &&
                              id != sCemeteryKeeperSimId))) {
                            RestoreCeremonyMourningOutfit(id);
                        }
                    }
                }
                if (sMourningActive && sCeremonyFamilyGatherStarted) {
                    // Family members without a description or spawned Sim are requested with null.
                    foreach (ulong id in sCeremonyFamilyIds) {
                        SimDescription description =
                            FindCeremonyDescription(id);
                        RequestCeremonyMourningOutfit(
                            description == null ? null : description.CreatedSim);
                    }
                }
                RequestCeremonyKeeperMourningOutfit();
            } finally {
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }
        /// <summary>
        /// Bumping the generation makes a running worker return at its next check; clearing the
        /// flag allows a new worker to start on the emptied queue.
        /// </summary>
        private static void ResetCeremonyMourningOutfitRuntime()
        {
            sCeremonyMourningOutfitGeneration++;
            sCeremonyMourningOutfitQueue.Clear();
            sCeremonyMourningOutfitWorker = false;
            sCeremonyDepartureOutfitWait.Clear();
        }
        /// <summary>
        /// Lets a ghost's return start only when none is in progress, the real-time backoff from
        /// FinishCemeteryReturn has passed, and one game minute has passed since the last start. A
        /// new ghost object for the id gets fresh state, and a clock that went backwards clears the
        /// matching wait. A true result must be paired with FinishCemeteryReturn to clear
        /// InProgress.
        /// </summary>
        private static bool TryBeginCemeteryReturn(Sim ghost, ulong id,
            long gameNow, long realNow)
        {
            CemeteryReturnRetryState state;
            if (!sCemeteryReturnRetries.TryGetValue(id, out state) ||
                !ReferenceEquals(state.Ghost, ghost)) {
                state = new CemeteryReturnRetryState();
                state.Ghost = ghost;
                sCemeteryReturnRetries[id] = state;
                sCemeteryGhostReturnTicks.Remove(id);
            }
            if (state.InProgress) return false;
            if (realNow < state.LastRealTicks) state.NextRealTicks = 0;
            if (gameNow < state.LastGameTicks) sCemeteryGhostReturnTicks.Remove(id);
            state.LastGameTicks = gameNow;
            state.LastRealTicks = realNow;
            if (realNow < state.NextRealTicks) return false;
            long due;
            if (sCemeteryGhostReturnTicks.TryGetValue(id, out due) &&
                gameNow < due) {
                return false;
            }
            state.InProgress = true;
            // The next game-time start for this id is allowed one game minute after now.
            sCemeteryGhostReturnTicks[id] = gameNow +
                SimClock.ConvertToTicks(1f, TimeUnit.Minutes);
            return true;
        }
        /// <summary>
        /// Success resets failures to zero; each failure adds one, capped at four. Delays are 2
        /// seconds for 0 or 1 failures, then 4, 8 and 15; for example, three failures in a row give
        /// Failures 3 and an 8-second wait. realNow is in TimeSpan ticks.
        /// </summary>
        private static void FinishCemeteryReturn(Sim ghost, ulong id,
            long realNow, bool queued)
        {
            CemeteryReturnRetryState state;
            if (!sCemeteryReturnRetries.TryGetValue(id, out state) ||
                !ReferenceEquals(state.Ghost, ghost)) return;
            state.InProgress = false;
            state.Failures = queued ? 0 : Math.Min(4, state.Failures + 1);
            int delay = state.Failures <= 1 ? 2 : state.Failures == 2 ? 4 :
                state.Failures == 3 ? 8 : 15;
            state.NextRealTicks = realNow + delay *
                TimeSpan.TicksPerSecond;
        }
        /// <summary>
        /// Rescans when there is no snapshot, the clock went backwards or a game minute has passed.
        /// The index skips null, destroyed and unowned graves and dead id zero, and keeps the first
        /// grave found for each dead Sim; a null query result becomes an empty array.
        /// </summary>
        private static Urnstone[] GetCemeteryGraveSnapshot()
        {
            long now = SimClock.CurrentTicks;
            if (sCemeteryGraveSnapshot == null ||
                now < sCemeteryGraveSnapshotTicks ||
                now - sCemeteryGraveSnapshotTicks >=
                SimClock.ConvertToTicks(1f, TimeUnit.Minutes)) {
                Urnstone[] graves = Queries.GetObjects<Urnstone>();
                if (graves == null) graves = new Urnstone[0];
                Dictionary<ulong, Urnstone> byDead =
                    new Dictionary<ulong, Urnstone>();
                foreach (Urnstone grave in graves) {
                    if (grave == null || grave.HasBeenDestroyed ||
                        grave.DeadSimsDescription == null)
                        continue;
                    ulong dead = grave.DeadSimsDescription.SimDescriptionId;
                    if (dead != 0ul && !byDead.ContainsKey(dead))
                        byDead.Add(dead, grave);
                }
                sCemeteryGravesByDead = byDead;
                sCemeteryGraveSnapshot = graves;
                sCemeteryGraveSnapshotTicks = now;
            }
            return sCemeteryGraveSnapshot;
        }
        /// <summary>
        /// The cached grave is checked again because it may have been destroyed or reassigned since
        /// the last scan.
        /// </summary>
        private static Urnstone FindCemeteryGhostGrave(ulong id)
        {
            if (id == 0ul) return null;
            GetCemeteryGraveSnapshot();
            Urnstone owner;
            if (!sCemeteryGravesByDead.TryGetValue(id, out owner) || owner == null ||
                owner.HasBeenDestroyed ||
                owner.DeadSimsDescription == null ||
                owner.DeadSimsDescription.SimDescriptionId != id) {
                return null;
            }
            return owner;
        }
        /// <summary>
        /// Resets first so repeated calls do not stack alarms or route handlers, runs maintenance
        /// once right away, then repeats it every game minute after a 0.2-minute first delay; the
        /// alarm is not saved with the game.
        /// </summary>
        private static void InitializeDeathCemeteryRuntime()
        {
            ResetDeathCemeteryRuntime();
            EnsureCemeteryRouteGuardInstalled();
            ResumeSavedCoffinFuneral();
            MaintainDeathCemeteryGraves();
            sDeathCemeteryMaintenanceAlarm = AlarmManager.Global.AddAlarmRepeating(
                0.2f, TimeUnit.Minutes,
                MaintainDeathCemeteryGraves, 1f, TimeUnit.Minutes,
                "Afterlife natural portraits and cemetery spawners",
                AlarmType.NeverPersisted, null);
            Log("DEATH_CEMETERY READY naturalPortraits=cached-or-stored-outfit backgroundSimRendering=0 storedOutfitRendering=1 ordinaryGhostBoundary=1 personalVisitPreserved=1");
        }
        private static void ResetDeathCemeteryRuntime()
        {
            ResetChapelLightCache();
            ResetCeremonyMourningOutfitRuntime();
            // Removing a handler that was never added leaves the event unchanged, so this is fine
            // on a first reset.
            Sims3.SimIFace.Route.PostPlanCallback -=
                new Route.PostPlanDelegate(OnCemeteryGhostRoutePlanned);
            if (sDeathCemeteryMaintenanceAlarm != AlarmHandle.kInvalidHandle) {
                try {
                    AlarmManager.Global.RemoveAlarm(
                        sDeathCemeteryMaintenanceAlarm);
                } catch (Exception e) {
                    LogException("DEATH_CEMETERY REMOVE_ALARM", e);
                }
                // The handle is cleared even if removal threw.
                sDeathCemeteryMaintenanceAlarm = AlarmHandle.kInvalidHandle;
            }
            sCemeteryGraveSnapshot = null;
            sCemeteryGraveSnapshotTicks = 0;
            sCemeteryGravesByDead.Clear();
            sAutomaticPortraitGraves.Clear();
            sAutomaticPortraitAttempts.Clear();
            sAutomaticPortraitSourceAttempts.Clear();
            sAutomaticPortraitGravesSeen.Clear();
            // Unless the world is closing, blocked graves that have no ghost alarm get one again
            // so they resume spawning ghosts.
            if (!sAfterlifeWorldClosing) {
                foreach (Urnstone grave in sBlockedCemeterySpawners.Values) {
                    try {
                        if (grave != null && !grave.HasBeenDestroyed &&
                            grave.DeadSimsDescription != null &&
                            grave.mGhostAlarm == AlarmHandle.kInvalidHandle) {
                            grave.CreateAlarmSpawnGhost();
                        }
                    } catch (ResetException) {
                        throw;
                    } catch (Exception e) {
                        LogException("CEMETERY_GHOST SPAWNER_RELEASE", e);
                    }
                }
            }
            sBlockedCemeterySpawners.Clear();
            sCemeteryGhostReturnTicks.Clear();
            sCemeteryReturnRetries.Clear();
            sCemeteryGhostRouteLogTicks.Clear();
            sCemeteryPrivateCreations.Clear();
        }
        /// <summary>
        /// World lots never qualify; before a cemetery lot is configured any graveyard lot
        /// qualifies, afterwards only registered lot ids do.
        /// </summary>
        private static bool IsAllowedAfterlifeCemeteryLot(Lot lot)
        {
            if (lot == null || lot.IsWorldLot) return false;
            if (!sCemeteryLotConfigured) return IsGraveyardLot(lot);
            return IsRegisteredCemeteryLotId(lot.LotId);
        }
        private static bool CanOrdinaryGhostSpawnFromGrave(Urnstone grave)
        {
            return !sAfterlifeWorldClosing && grave != null && !grave.HasBeenDestroyed &&
                grave.DeadSimsDescription != null && !grave.InInventory &&
                grave.InWorld && IsAllowedAfterlifeCemeteryLot(grave.LotCurrent);
        }
        /// <summary>
        /// An expectedId of zero accepts any dead Sim; a nonzero one must match. The dead Sim must
        /// also be a human townie and count as afterlife-dead.
        /// </summary>
        private static bool IsAutomaticPortraitGraveValid(Urnstone grave,
            ulong expectedId)
        {
            if (sAfterlifeWorldClosing || grave == null ||
                grave.HasBeenDestroyed ||
                grave.InInventory || !grave.InWorld ||
                !IsAllowedAfterlifeCemeteryLot(grave.LotCurrent)) {
                return false;
            }
            SimDescription d = grave.DeadSimsDescription;
            if (d == null || d.SimDescriptionId == 0ul || (expectedId != 0ul &&
                d.SimDescriptionId != expectedId) || !IsHumanTownieDescription(d)) {
                return false;
            }
            return IsAfterlifeDead(d);
        }
    }
}
