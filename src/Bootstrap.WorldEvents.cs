/*
 * Ties the mod to the world lifecycle. Preload opens the log and installs the age mortality gate.
 * World load resets runtime state, registers each game event listener once, schedules repeating
 * alarms that are never saved, and seeds a registry of permanently dead sims. World quit tears
 * that state down and removes the listeners. OnSimDied routes each death: the cemetery keeper is
 * revived, other deaths are recorded in a "id,deathType;" string store, and an active-family
 * funeral or a human townie burial may follow. Most steps sit in their own try/catch, so one
 * failure is logged without stopping the rest, while ResetException is rethrown where it is caught
 * by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;
using Sims3.SimIFace.CAS;
using Sims3.SimIFace.Enums;
using Talsavel.Performance;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Each handle stays null until OnWorldLoadFinished registers it. The null checks there
        /// stop a repeated load from adding a second listener, and OnWorldQuit removes and nulls
        /// every handle so the next load registers fresh ones.
        /// </summary>
        private static EventListener sSimInstantiatedListener;
        private static EventListener sSimDiedListener;
        private static EventListener sSimResurrectedListener;
        private static EventListener sRestoredGhostListener;
        private static EventListener sGhostViewerSelectedListener;
        private static EventListener sCemeteryKeeperAgeListener;
        /// <summary>
        /// Parsed form of sPermanentDeadStore, keyed by sim description id.
        /// sPermanentDeadCacheSource keeps the exact string it was built from, so any change to the
        /// store, compared ordinally, forces a reparse in TryGetPermanentDeathType.
        /// </summary>
        private static Dictionary<ulong, SimDescription.DeathType> sPermanentDeadCache;
        private static string sPermanentDeadCacheSource;

        /// <summary>
        /// Runs before a world loads. The log is opened first so the mourning data load and the
        /// mortality gate install can already write to it.
        /// </summary>
        private static void OnPreload()
        {
            InitializeLog();
            Log("PRELOAD version=0.1.93");
            LoadMourningBuffData();
            InstallAgeMortalityGate();
        }

        /// <summary>
        /// Runs once a world finishes loading. The runtime flags, caches and previews are reset
        /// before anything is scheduled, so nothing carries over from a previous world. The setup
        /// and persistence state is then logged. Inside the main try block the listeners are
        /// registered, the dead registry is seeded and the alarms are scheduled. An exception
        /// anywhere in that block is logged as WORLD_LOAD and skips every later step in the block,
        /// including the final notices.
        /// </summary>
        private static void OnWorldLoadFinished(object sender, EventArgs e)
        {
            // Cleared at load and set true in OnWorldQuit, so while a world is open this flag
            // reads false.
            sAfterlifeWorldClosing = false;
            AfterlifeText.Initialize();
            InitializeAfterlifePlayerPresentation();
            sPlayerCemeteryCapacityReady = false;
            StopFuneralClothingPreview("world-load");
            ResetCoffinCalibrationRuntime(false);
            sKeeperWorkAutonomy = null;
            sCemeteryKeeperLastTravelPushTicks = 0L;
            Talsavel.Performance.AfterlifeCallbackTiming.Reset(true);
            ResetPerformanceSnapshots();
            sGhostScreenHidden.Clear();
            sGhostScreenObjectIds.Clear();
            ResetSpiritTvRuntime("world-load");
            ResetSpiritSharedActivityRuntime("world-load");
            ResetSpiritVisitNeedsRuntime();
            // The log is initialised again here, after the resets above, and the WORLD_LOAD lines
            // that follow go to it.
            InitializeLog();
            Log("WORLD_LOAD BEGIN");
            // The result is kept until the end of loading. If a stale setup was reset and no
            // cemetery lot is configured by then, the player is asked to assign a cemetery and
            // cathedral for this world.
            bool staleSetupReset = ResetStaleCemeterySetupForLoadedWorld();
            InitializePortableCathedralSettings();
            sPortraitLoadAttempts = 0;
            LogPortraitPersistence("PORTRAIT_WORLD_LOAD_FINISHED");
            try
            {
                // A one-shot alarm a tenth of a sim-minute out runs the portrait audit just after
                // loading. NeverPersisted keeps it out of the save. If scheduling throws, only the
                // exception type name is logged and loading goes on.
                AlarmManager.Global.AddAlarm(0.1f, TimeUnit.Minutes, AuditLoadedGravePortraitPersistence,
                    "Afterlife portrait load audit", AlarmType.NeverPersisted, null);
            }
            catch (Exception ex)
            {
                LogPortraitPersistence("PORTRAIT_LOAD schedule-error=" + ex.GetType().Name);
            }
            LogChapelSceneStatus("world-load");
            // Each flag is written as 1 or 0, so a single line shows which pieces of the persisted
            // setup survived the load.
            Log("PERSISTENCE_CHECK version=0.1.93" +
                " cemetery=" + (sCemeteryLotConfigured ? "1" : "0") +
                " chapel=" + (sChapelRoomConfigured ? "1" : "0") +
                " scene1=" + (IsChapelSceneComplete(1) ? "1" : "0") +
                " scene2=" + (IsChapelSceneComplete(2) ? "1" : "0") +
                " scene3=" + (IsChapelSceneComplete(3) ? "1" : "0") +
                " keeper=" + (sCemeteryKeeperSimId != 0UL ? "1" : "0"));
            Log("CEMETERY_CONFIG world-load cemetery=" + (sCemeteryLotConfigured ? "1" : "0") +
                " cemeteryLotId=" + sCemeteryLotId.ToString(CultureInfo.InvariantCulture) +
                " additionalCemeteries=" + GetAdditionalCemeteryLotIds().Count.ToString(CultureInfo.InvariantCulture) +
                " additionalStore=" + SafeName(sAdditionalCemeteryLotStore) +
                " chapel=" + (sChapelRoomConfigured ? "1" : "0") +
                " lotId=" + sChapelRoomLotId.ToString(CultureInfo.InvariantCulture) +
                " roomId=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture) +
                " keeperId=" + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture) +
                " keeper=" + SafeName(sCemeteryKeeperName));
            try
            {
                // Age mortality setup has its own try so that its failure is logged and the rest
                // of the load continues. ResetException is passed on to the outer catch.
                try { InitializeAgeMortalityProtection(); }
                catch (ResetException) { throw; }
                catch (Exception ex) { LogException("AGE_MORTALITY WORLD_LOAD", ex); }
                InitializeAfterlifeMembershipTracking();
                // Adds the mod's interactions to every sim already in the snapshot. Sims created
                // later get them in OnSimInstantiated instead. A null snapshot simply skips this
                // step.
                Sim[] snapshot = GetAfterlifeSimSnapshot();
                if (snapshot != null)
                {
                    for (int i = 0; i < snapshot.Length; i++)
                    {
                        AddSimInteractions(snapshot[i]);
                    }
                }
                // The flag is reset for this world before the immediate sync and before the
                // repeating alarm below takes over.
                sWinterGraveDecorCleanupDone = false;
                SyncGraveDecorationInteractions();
                // Starts 1 sim-minute after load, then repeats every 5 minutes. Every alarm in
                // this method is NeverPersisted, so each one is scheduled anew on every load
                // rather than restored from the save.
                AlarmManager.Global.AddAlarmRepeating(
                    1f,
                    TimeUnit.Minutes,
                    SyncGraveDecorationInteractions,
                    5f,
                    TimeUnit.Minutes,
                    "Afterlife grave decoration interactions",
                    AlarmType.NeverPersisted,
                    null);
                // The first weeds update runs 3 sim-hours after load, then every 6 hours, so this
                // one is not called directly at load.
                AlarmManager.Global.AddAlarmRepeating(
                    3f,
                    TimeUnit.Hours,
                    UpdateSummerGraveWeeds,
                    6f,
                    TimeUnit.Hours,
                    "Afterlife summer grave weeds",
                    AlarmType.NeverPersisted,
                    null);
                // Each listener is added only while its handle is null, so a handler is never
                // registered twice for the same world.
                if (sSimInstantiatedListener == null)
                    sSimInstantiatedListener = EventTracker.AddListener(
                        EventTypeId.kSimInstantiated,
                        OnSimInstantiated);
                if (sSimDiedListener == null)
                    sSimDiedListener = EventTracker.AddListener(
                        EventTypeId.kSimDied,
                        OnSimDied);
                if (sSimResurrectedListener == null)
                    sSimResurrectedListener = EventTracker.AddListener(
                        EventTypeId.kResurrectedSim,
                        OnSimResurrected);
                if (sRestoredGhostListener == null)
                    sRestoredGhostListener = EventTracker.AddListener(
                        EventTypeId.kRestoredGhost,
                        OnRestoredGhost);
                // Seeding scans all repositories and fills the permanent-dead store before
                // EnforceAfterlifeGhostRules first runs. That pass then repeats every sim-minute.
                SeedPermanentDeadRegistry();
                EnforceAfterlifeGhostRules();
                AlarmManager.Global.AddAlarmRepeating(
                    1f,
                    TimeUnit.Minutes,
                    EnforceAfterlifeGhostRules,
                    1f,
                    TimeUnit.Minutes,
                    "Afterlife ghost lock",
                    AlarmType.NeverPersisted,
                    null);
                InitializeDeathCemeteryRuntime();
                if (sGhostViewerSelectedListener == null)
                    sGhostViewerSelectedListener = EventTracker.AddListener(
                        EventTypeId.kEventSimSelected,
                        OnGhostViewerSelected);
                // Screen visibility is applied once right away. The perception alarm below then
                // fires every 0.1 sim-minute, the shortest interval scheduled here.
                UpdateGhostScreenVisibility(GetAfterlifeSimSnapshot());
                AlarmManager.Global.AddAlarmRepeating(
                    0.1f,
                    TimeUnit.Minutes,
                    EnforceGhostPerceptionRules,
                    0.1f,
                    TimeUnit.Minutes,
                    "Afterlife ghost perception rules",
                    AlarmType.NeverPersisted,
                    null);
                // Nightlife starts 2 sim-minutes after load and repeats every 5 minutes.
                AlarmManager.Global.AddAlarmRepeating(
                    2f,
                    TimeUnit.Minutes,
                    GhostNightlifeUpdate,
                    5f,
                    TimeUnit.Minutes,
                    "Afterlife cemetery ghost nightlife",
                    AlarmType.NeverPersisted,
                    null);
                InitializeForgottenHaunts();
                // Called directly and then by alarm, first after 5 sim-minutes and then hourly, so
                // the state is current right after load instead of waiting for the first tick.
                UpdateGraveMemorySeason();
                AlarmManager.Global.AddAlarmRepeating(
                    5f,
                    TimeUnit.Minutes,
                    UpdateGraveMemorySeason,
                    1f,
                    TimeUnit.Hours,
                    "Afterlife grave memory",
                    AlarmType.NeverPersisted,
                    null);
                // Same pattern: it runs now, then 2 sim-minutes later, then hourly.
                SpiritBondVisitUpdate();
                AlarmManager.Global.AddAlarmRepeating(
                    2f,
                    TimeUnit.Minutes,
                    SpiritBondVisitUpdate,
                    1f,
                    TimeUnit.Hours,
                    "Afterlife personal spirit bonds",
                    AlarmType.NeverPersisted,
                    null);
                if (sCemeteryKeeperAgeListener == null)
                    sCemeteryKeeperAgeListener = EventTracker.AddListener(
                        EventTypeId.kSimAgeTransition,
                        OnCemeteryKeeperAgeTransition);
                // Keeper protection runs 2 sim-minutes after load and then every 10 minutes.
                // Keeper work runs after 30 sim-seconds and then every minute. Both are also
                // called directly below so they take effect at once.
                AlarmManager.Global.AddAlarmRepeating(
                    2f,
                    TimeUnit.Minutes,
                    MaintainCemeteryKeeper,
                    10f,
                    TimeUnit.Minutes,
                    "Afterlife cemetery keeper protection",
                    AlarmType.NeverPersisted,
                    null);
                AlarmManager.Global.AddAlarmRepeating(
                    0.5f,
                    TimeUnit.Minutes,
                    CemeteryKeeperWorkUpdate,
                    1f,
                    TimeUnit.Minutes,
                    "Afterlife cemetery keeper work",
                    AlarmType.NeverPersisted,
                    null);
                MaintainCemeteryKeeper();
                CemeteryKeeperWorkUpdate();
                Household active = null;
                // Reading ActiveHousehold is guarded, so an exception just leaves active null,
                // which is logged as "none".
                try { active = Household.ActiveHousehold; } catch { }
                Log("WORLD_LOAD READY activeHousehold=" +
                    (active == null ? "none" : active.HouseholdId.ToString(CultureInfo.InvariantCulture)));
                if (staleSetupReset && !sCemeteryLotConfigured)
                {
                    ShowAfterlifePlayerNotice(
                        AfterlifeText.Player(
                            "Настройки кладбища относились к другому городу. Назначьте кладбище и собор для текущего города.",
                            "The cemetery settings belonged to another world. Assign a cemetery and cathedral for this world."),
                        false);
                }
                // The diagnostic notice is shown only when every step in this try block finished
                // without throwing.
                ShowAfterlifeDiagnosticNotice("Afterlife 0.1.93 загружен.", true);
            }
            catch (Exception ex)
            {
                LogException("WORLD_LOAD", ex);
            }
        }

        /// <summary>
        /// Runs when the world closes. The keeper autonomy, ceremony, coffin, mortality, haunt,
        /// spirit and mourning runtime are shut down first, and sAfterlifeWorldClosing is set
        /// partway through. The listeners are then removed and their handles nulled so the next
        /// load registers new ones. Each collection clear has its own empty catch, so one failure
        /// leaves the rest of the teardown running. The log closes last so every step above can
        /// still write to it.
        /// </summary>
        private static void OnWorldQuit(object sender, EventArgs e)
        {
            ReleaseCemeteryKeeperWorkAutonomy();
            Talsavel.Performance.AfterlifeCallbackTiming.Reset(false);
            ResetPortableCathedralRuntime();
            ResetAfterlifePlayerPresentation();
            DeactivateCeremonyAccess();
            StopCeremonyGraveEffects(true);
            StopCeremonyFinaleSound();
            // Both coffin body sets are cleared, the true one first and then the false one.
            ClearCoffinBodies(true);
            ClearCoffinBodies(false);
            ResetCoffinCalibrationRuntime(true);
            sAfterlifeWorldClosing = true;
            ResetAgeMortalityRuntime();
            ResetForgottenHauntRuntime();
            ResetPerformanceSnapshots();
            ResetDeathCemeteryRuntime();
            ResetSpiritTvRuntime("world-quit");
            ResetSpiritSharedActivityRuntime("world-quit");
            ResetSpiritVisitNeedsRuntime();
            Log("WORLD_QUIT BEGIN");
            DestroyTestCoffin("world-quit");
            ClearTestBurialGraves("world-quit");
            // The pending burial queues are emptied and the alarm flag is cleared, so the next
            // world starts with no burial queued and no alarm marked as scheduled.
            try { sPendingRealBurials.Clear(); } catch { }
            try { sPendingRealBurialAttempts.Clear(); } catch { }
            sPendingRealBurialAlarmScheduled = false;
            ClearChapelPreview("world-quit");
            DestroyMourningDisplay("world-quit");
            RemoveMourningDaysBuff("world-quit");
            ResetMourningState("world-quit");
            ReleaseAfterlifeMembershipTracking();
            // RemoveListener ignores null handles, so listeners that were never registered are
            // skipped. The fields below are nulled either way.
            RemoveListener(sSimInstantiatedListener, "SimInstantiated");
            RemoveListener(sSimDiedListener, "SimDied");
            RemoveListener(sSimResurrectedListener, "SimResurrected");
            RemoveListener(sRestoredGhostListener, "RestoredGhost");
            RemoveListener(sCemeteryKeeperAgeListener, "CemeteryKeeperAge");
            RemoveListener(sGhostViewerSelectedListener, "GhostViewerSelected");
            sSimInstantiatedListener = null;
            sSimDiedListener = null;
            sSimResurrectedListener = null;
            sRestoredGhostListener = null;
            sCemeteryKeeperAgeListener = null;
            sGhostViewerSelectedListener = null;
            try { sGhostPerceptionLastCancelTicks.Clear(); } catch { }
            try { sGhostScreenHidden.Clear(); } catch { }
            try { sGhostScreenObjectIds.Clear(); } catch { }
            try { sGhostNightNextActionTicks.Clear(); } catch { }
            try { sSpiritVisitGhostAutonomyLock.Clear(); } catch { }
            try { sSpiritVisitNextSocialTicks.Clear(); } catch { }
            try { sSpiritVisitGroups.Clear(); } catch { }
            try { sSpiritFollowRetryTick.Clear(); } catch { }
            try { sSpiritFollowFailCount.Clear(); } catch { }
            try
            {
                // The loop walks a copy of the keys, so releasing a cached portrait can change
                // sPreDeathPortraitKeys without breaking the enumeration. The whole loop shares
                // one empty catch, so a throwing key ends the release for any keys after it.
                List<ulong> portraitKeys = new List<ulong>(sPreDeathPortraitKeys.Keys);
                for (int i = 0; i < portraitKeys.Count; i++)
                {
                    ReleaseCachedPreDeathPortrait(portraitKeys[i], "world-quit");
                }
            }
            catch { }
            ClearGravePortraitTest("world-quit");
            try
            {
                // A handle of zero means no trace file is open. The handle is reset to zero below
                // even when closing throws.
                if (sPortraitPersistenceTraceHandle != 0u)
                {
                    Simulator.CloseScriptErrorFile(sPortraitPersistenceTraceHandle);
                }
            }
            catch { }
            sPortraitPersistenceTraceHandle = 0u;
            if (sPortraitPersistenceRecords != null) sPortraitPersistenceRecords.Clear();
            CloseLog();
        }

        /// <summary>
        /// Removes one listener. A null handle does nothing, and a removal failure is logged under
        /// the given name instead of thrown, so OnWorldQuit keeps removing the others.
        /// </summary>
        private static void RemoveListener(EventListener listener, string name)
        {
            if (listener == null) return;
            try
            {
                EventTracker.RemoveListener(listener);
            }
            catch (Exception ex)
            {
                LogException("REMOVE_LISTENER " + name, ex);
            }
        }

        /// <summary>
        /// Handles a newly instantiated sim. The snapshot is invalidated before the try block, so
        /// it is dropped even if the processing below throws. Returning Keep leaves the listener
        /// registered for later sims.
        /// </summary>
        private static ListenerAction OnSimInstantiated(Event e)
        {
            InvalidateAfterlifeSimSnapshot();
            try
            {
                Sim instantiatedSim = e == null ? null : e.TargetObject as Sim;
                if (instantiatedSim != null)
                {
                    ApplyAgeMortalityProtection(instantiatedSim.SimDescription);
                    CancelLoadedForbiddenDeath(instantiatedSim);
                    AddSimInteractions(instantiatedSim);
                    // Living membership is recorded only for sims of the active household. Every
                    // instantiated sim still gets the ghost non-selectable check and, if it is the
                    // keeper, keeper protection.
                    if (instantiatedSim.Household == Household.ActiveHousehold)
                    {
                        RememberLivingSimMembership(instantiatedSim.SimDescription);
                    }
                    EnforceGhostNonSelectable(instantiatedSim, "sim-instantiated");
                    // The keeper is matched by description id, and a sim with a null description
                    // skips this check.
                    if (instantiatedSim.SimDescription != null &&
                        instantiatedSim.SimDescription.SimDescriptionId == sCemeteryKeeperSimId)
                    {
                        ProtectCemeteryKeeperDescription(instantiatedSim.SimDescription);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("SIM_INSTANTIATED", ex);
            }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Handles a death. A missing description is only logged. The keeper's death is reversed
        /// and nothing else happens. Every other death is registered as permanent, its former
        /// family is captured, and the sim is made never-selectable. The sims in
        /// sPermanentDeathEnforcementSimId and sNativeDeathSimId stop there. Otherwise an
        /// active-family funeral starts, a human townie is queued for burial, or a non-human is
        /// only logged. Every path returns Keep.
        /// </summary>
        private static ListenerAction OnSimDied(Event e)
        {
            InvalidateAfterlifeSimSnapshot();
            try
            {
                SimDescription description = DescriptionFromEvent(e);
                if (description == null)
                {
                    Log("DEATH_EVENT description=missing");
                    return ListenerAction.Keep;
                }

                // The nonzero test stops a keeper id of zero, meaning no keeper is set, from
                // matching a description.
                if (description.SimDescriptionId == sCemeteryKeeperSimId &&
                    sCemeteryKeeperSimId != 0UL)
                {
                    // For the keeper, false and 0 are written through WriteHierarchyMember under
                    // the listed member names on the description and on its sim, if one exists.
                    // The listed resurrect method names are then passed to InvokeFirstNoArgMethod
                    // for both. This branch returns before RegisterPermanentDead, which skips the
                    // keeper anyway.
                    WriteHierarchyMember(description, false, "IsDead", "mIsDead");
                    WriteHierarchyMember(description, 0, "DeathStyle", "mDeathStyle",
                        "DeathStyleVal", "mDeathStyleVal");
                    Sim keeperSim = description.CreatedSim;
                    if (keeperSim != null)
                    {
                        WriteHierarchyMember(keeperSim, false, "IsDead", "mIsDead");
                        InvokeFirstNoArgMethod(keeperSim, "ResurrectSim",
                            "DeathResurrectSim", "Resurrect");
                    }
                    InvokeFirstNoArgMethod(description, "ResurrectSim",
                        "DeathResurrectSim", "Resurrect");
                    ProtectCemeteryKeeperDescription(description);
                    Log("CEMETERY_KEEPER DEATH_INTERCEPT simId=" +
                        description.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                    return ListenerAction.Keep;
                }

                // Registration happens before the two early returns below, so every non-keeper
                // death that reaches this line is recorded, including the two tracked ids.
                RegisterPermanentDead(description, "death-event");
                try
                {
                    // A failure to capture the former family is logged apart from the rest, so the
                    // never-selectable step and the funeral routing still run.
                    CaptureDeathFormerFamily(description);
                }
                catch (Exception familyEx)
                {
                    LogException("FAMILY_LINK DEATH", familyEx);
                }
                try { description.IsNeverSelectable = true; }
                catch { }

                if (sPermanentDeathEnforcementSimId != 0UL &&
                    description.SimDescriptionId == sPermanentDeathEnforcementSimId)
                {
                    Log("GHOST_RULE REDEATH_EVENT simId=" +
                        description.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                    return ListenerAction.Keep;
                }

                if (sNativeDeathSimId != 0UL && description.SimDescriptionId == sNativeDeathSimId)
                {
                    Log("DEATH_EVENT native-townie-death simId=" +
                        description.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                    return ListenerAction.Keep;
                }

                // A funeral is chosen only when the resolved household is the active one. A null
                // on either side makes activeFamilyDeath false.
                Household activeFuneralHousehold = ResolveDeathFuneralHousehold(description);
                Household activeHousehold = null;
                try { activeHousehold = Household.ActiveHousehold; } catch { }
                bool activeFamilyDeath = activeFuneralHousehold != null &&
                    activeHousehold != null &&
                    activeFuneralHousehold == activeHousehold;
                Log("DEATH_EVENT simId=" + description.SimDescriptionId +
                    " name=" + SafeName(description.FullName) +
                    " household=" + (activeFuneralHousehold == null ? "none" :
                        activeFuneralHousehold.HouseholdId.ToString(CultureInfo.InvariantCulture)) +
                    " activeFamily=" + (activeFamilyDeath ? "1" : "0"));

                if (activeFamilyDeath)
                {
                    string detail;
                    // Wealth picks the coffin tier through SelectCoffinTier, and the detail string
                    // only goes to the log.
                    long wealth = EstimateHouseholdWealth(activeFuneralHousehold, out detail);
                    int tier = SelectCoffinTier(wealth);
                    Log("DEATH_EVENT ACTIVE_FUNERAL simId=" + description.SimDescriptionId +
                        " wealth=" + wealth.ToString(CultureInfo.InvariantCulture) +
                        " wealthDetail=" + detail +
                        " coffinTier=" + tier.ToString(CultureInfo.InvariantCulture) +
                        " coffinModel=" + CoffinModelNumber(tier).ToString(CultureInfo.InvariantCulture));
                    string mourningError;
                    bool mourningStarted = StartMourningForActiveFamily(
                        description,
                        activeFuneralHousehold,
                        tier,
                        wealth,
                        detail,
                        out mourningError);
                    // Reports the mourning result to the player. On failure the message names the
                    // deceased and points to free space and furniture.
                    ReportAfterlifePlayerAction(
                        AfterlifeText.Detail("Подготовка прощания", "Preparing the farewell"),
                        mourningStarted,
                        mourningError,
                        AfterlifeText.Detail("Не удалось подготовить место для прощания с ", "Could not prepare a place to say goodbye to ")
                        + description.FullName
                        + AfterlifeText.Detail(". Проверьте свободное место в доме и установку необходимой мебели.", ". Check that the home has enough free space and that the required furniture is installed."));
                }
                else if (IsHumanTownieDescription(description))
                {
                    // A death outside the active family is queued for an urnstone burial only when
                    // IsHumanTownieDescription accepts it. Every other sim falls to the skip log
                    // below.
                    QueueRealUrnstoneBurial(description, "death-event");
                }
                else
                {
                    Log("REAL_BURIAL SKIP_NONHUMAN simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                LogException("DEATH_EVENT", ex);
            }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Returns the funeral household. The sim's own household is used if
        /// IsAfterlifeFamilyHousehold accepts it, then the household found from
        /// ForgottenFormerFamily's id if that is accepted. Otherwise it returns null, and null is
        /// also returned for a null description.
        /// </summary>
        private static Household ResolveDeathFuneralHousehold(SimDescription description)
        {
            if (description == null) return null;

            Household native = description.Household;
            if (IsAfterlifeFamilyHousehold(native)) return native;

            Household former = Household.Find(ForgottenFormerFamily(description.SimDescriptionId));
            return IsAfterlifeFamilyHousehold(former) ? former : null;
        }

        /// <summary>
        /// Returns true while the sim is in the native dying state. A null or destroyed sim counts
        /// as not dying. If IsDying throws anything other than ResetException the sim counts as
        /// dying, so callers such as the seed and the household removal skip it.
        /// </summary>
        private static bool IsNativeDeathInProgress(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed) return false;
            try { return sim.IsDying(); }
            catch (ResetException) { throw; }
            catch { return true; }
        }

        /// <summary>
        /// A sim counts as dead when IsDead is true, or else when DeathStyle is not None. An
        /// exception reading IsDead falls through to the DeathStyle check, and an exception reading
        /// DeathStyle gives false.
        /// </summary>
        private static bool IsAfterlifeDead(SimDescription description)
        {
            if (description == null) return false;
            try
            {
                if (description.IsDead) return true;
            }
            catch { }
            try
            {
                return description.DeathStyle != SimDescription.DeathType.None;
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks up a sim's recorded death type. A zero id or an empty store returns false with
        /// None. For example, the store "101,3;202,x;101,5;" maps 101 to 3, since the first entry
        /// wins and the later 101 is ignored. It maps 202 to None, since the id parses but the
        /// style does not.
        /// </summary>
        private static bool TryGetPermanentDeathType(ulong simId, out SimDescription.DeathType deathType)
        {
            deathType = SimDescription.DeathType.None;
            string store = sPermanentDeadStore;
            if (simId == 0UL || String.IsNullOrEmpty(store)) return false;

            if (sPermanentDeadCache == null || !String.Equals(store, sPermanentDeadCacheSource, StringComparison.Ordinal))
            {
                Dictionary<ulong, SimDescription.DeathType> cache = new Dictionary<ulong, SimDescription.DeathType>();
                string[] parts = store.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    string[] fields = parts[i].Split(new char[] { ',' });
                    ulong cachedId;
                    int style;
                    // Entries with fewer than two fields or an unparsable id are skipped. Any
                    // parsed style integer is cast straight to DeathType.
                    if (fields.Length >= 2 &&
                        UInt64.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out cachedId) &&
                        !cache.ContainsKey(cachedId))
                    {
                        if (!Int32.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out style)) style = (int)SimDescription.DeathType.None;
                        cache.Add(cachedId, (SimDescription.DeathType)style);
                    }
                }
                sPermanentDeadCache = cache;
                sPermanentDeadCacheSource = store;
            }
            // An id whose entry holds None still returns true, with deathType set to None.
            return sPermanentDeadCache.TryGetValue(simId, out deathType);
        }

        /// <summary>
        /// Records a sim as permanently dead. Null descriptions, zero ids and the keeper are
        /// ignored. An existing entry with a death type other than None is left unchanged, but one
        /// holding None is overwritten, so a type learned later can fill it in. For example,
        /// registering id 7 with style 4 into "8,2;" gives "8,2;7,4;". Because the string changes,
        /// the next lookup reparses the cache.
        /// </summary>
        private static void RegisterPermanentDead(SimDescription description, string reason)
        {
            if (description == null || description.SimDescriptionId == 0UL) return;
            if (description.SimDescriptionId == sCemeteryKeeperSimId &&
                sCemeteryKeeperSimId != 0UL) return;
            ulong simId = description.SimDescriptionId;
            SimDescription.DeathType deathType = SimDescription.DeathType.None;
            try { deathType = description.DeathStyle; }
            catch { }
            SimDescription.DeathType existingDeathType;
            if (TryGetPermanentDeathType(simId, out existingDeathType) &&
                existingDeathType != SimDescription.DeathType.None) return;
            int styleValue = (int)deathType;
            // The trailing comma in the prefix keeps id 1 from matching an entry such as "12,3".
            string prefix = simId.ToString(CultureInfo.InvariantCulture) + ",";
            string[] old = (sPermanentDeadStore ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder rebuilt = new StringBuilder();
            bool found = false;
            for (int i = 0; i < old.Length; i++)
            {
                // Every entry that starts with the prefix is rewritten with the new style, so
                // duplicate entries for one id all change together. Empty segments are dropped
                // during the rebuild.
                if (old[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    rebuilt.Append(prefix);
                    rebuilt.Append(styleValue.ToString(CultureInfo.InvariantCulture));
                    rebuilt.Append(';');
                    found = true;
                }
                else
                {
                    rebuilt.Append(old[i]);
                    rebuilt.Append(';');
                }
            }
            if (!found)
            {
                rebuilt.Append(prefix);
                rebuilt.Append(styleValue.ToString(CultureInfo.InvariantCulture));
                rebuilt.Append(';');
            }
            sPermanentDeadStore = rebuilt.ToString();
            Log("GHOST_RULE REGISTER_DEAD simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                " deathType=" + deathType.ToString() + " reason=" + SafeName(reason));
        }

        /// <summary>
        /// Walks every SimDescription repository except None. The bin households are skipped while
        /// the bin is not loaded. An id seen in an earlier repository is not processed again. Dead
        /// sims that are not mid-death are registered and made never-selectable. "seen" counts the
        /// distinct ids and "added" counts only the ids that had no entry before. A failure in one
        /// repository is logged and the next one is still scanned.
        /// </summary>
        private static void SeedPermanentDeadRegistry()
        {
            int seen = 0;
            int registered = 0;
            List<ulong> processed = new List<ulong>();
            try
            {
                foreach (SimDescription.Repository repository in Enum.GetValues(typeof(SimDescription.Repository)))
                {
                    if (repository == SimDescription.Repository.None) continue;
                    if (repository == SimDescription.Repository.BinHousehold &&
                        (Bin.Singleton == null || Bin.Singleton.Households == null))
                    {
                        Log("GHOST_RULE SEED_SKIP repository=BinHousehold reason=bin-not-loaded");
                        continue;
                    }
                    try
                    {
                        IEnumerable<SimDescription> descriptions = SimDescription.GetAll(repository);
                        if (descriptions == null) continue;
                        foreach (SimDescription description in descriptions)
                        {
                            if (description == null || description.SimDescriptionId == 0UL ||
                                processed.Contains(description.SimDescriptionId)) continue;
                            processed.Add(description.SimDescriptionId);
                            seen++;
                            if (!IsAfterlifeDead(description)) continue;
                            // Sims still in the native dying state are skipped here, so the seed
                            // does not register them.
                            if (IsNativeDeathInProgress(description.CreatedSim)) continue;
                            SimDescription.DeathType ignoredDeathType;
                            // The lookup runs before RegisterPermanentDead so that "added" counts
                            // only ids that had no entry. An id whose entry holds None counts as
                            // already present, even though registering may update its type.
                            bool alreadyPermanent = TryGetPermanentDeathType(
                                description.SimDescriptionId,
                                out ignoredDeathType);
                            RegisterPermanentDead(description, "world-load-seed");
                            if (!alreadyPermanent) registered++;
                            try { description.IsNeverSelectable = true; }
                            catch { }
                        }
                    }
                    catch (ResetException) { throw; }
                    catch (Exception ex)
                    {
                        LogException("GHOST_RULE SEED_REPOSITORY " + repository, ex);
                    }
                }
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                LogException("GHOST_RULE SEED", ex);
            }
            Log("GHOST_RULE SEED_DONE seen=" + seen.ToString(CultureInfo.InvariantCulture) +
                " added=" + registered.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes a ghost's description from the active household, but only when it belongs to
        /// that household and its sim is not mid-death. Remove is tried first, and RemoveTemporary
        /// is tried if Remove throws. The outcome is logged either way, with an empty method name
        /// when both fail.
        /// </summary>
        private static void RemoveGhostFromActiveHousehold(SimDescription description, string reason)
        {
            if (description == null) return;
            if (IsNativeDeathInProgress(description.CreatedSim)) return;
            Household active = null;
            Household owner = null;
            try { active = Household.ActiveHousehold; } catch { }
            try { owner = description.Household; } catch { }
            if (active == null || owner != active) return;

            bool removed = false;
            string method = "";
            try
            {
                active.Remove(description);
                removed = true;
                method = "Remove";
            }
            catch
            {
                try
                {
                    active.RemoveTemporary(description);
                    removed = true;
                    method = "RemoveTemporary";
                }
                catch { }
            }
            Log("GHOST_RULE ACTIVE_HOUSEHOLD_REMOVE simId=" +
                description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " removed=" + (removed ? "1" : "0") + " method=" + SafeName(method) +
                " reason=" + SafeName(reason));
        }
    }
}
