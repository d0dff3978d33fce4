/*
 * Runs the speech part of a graveyard ceremony as a staged sequence driven by global game alarms,
 * with all progress kept in static fields shared across calls. A start alarm waits until the
 * cemetery keeper is on the graveyard lot, picks the oldest living family member as a speaker,
 * sets stage 1 and hands control to CeremonySpeechController. Speech objects are found by scoring
 * nearby podiums, mirrors and PracticeSpeech interactions, falling back to the lot itself with
 * CeremonyEulogy. A stage ends with BeginCeremonySpeechStageExit;
 * CeremonySpeechPreviousSpeakerClearedStand is then polled until the speaker has left;
 * AdvanceCeremonySpeechAfterStandClear moves to the next stage, and after stage 3 it sets stage 4
 * and runs the finale.
 */
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Socializing;
using Sims3.UI;
using Sims3.UI.Hud;
using System.Globalization;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Set while a controller alarm is armed so that repeated scheduling calls add only one
        /// alarm; cleared when the alarm fires or fails to arm.
        /// </summary>
        private static bool sCeremonySpeechControllerPending;
        /// <summary>
        /// Family member picked by FindOldestCeremonyFamilyMember at start; 0 when none qualifies,
        /// which makes the stage-1 advance skip straight to stage 3.
        /// </summary>
        private static ulong sCeremonySpeechFamilySpeakerId;
        /// <summary>
        /// Speaker of the current stage, read when an exit begins and reset to 0 once the stand is
        /// clear.
        /// </summary>
        private static ulong sCeremonySpeechActiveSpeakerId;
        /// <summary>
        /// Object the current speech targets; may be the graveyard lot itself when
        /// TryFindCeremonySpeechPodium falls back.
        /// </summary>
        private static GameObject sCeremonySpeechPodium;
        /// <summary>
        /// True between BeginCeremonySpeechStageExit and AdvanceCeremonySpeechAfterStandClear; it
        /// blocks a second exit and makes the stand-clear check actually test the speaker.
        /// </summary>
        private static bool sCeremonySpeechWaitingForStandClear;
        /// <summary>
        /// Time of the last leave-stand push, used to re-queue CeremonyLeaveStand once a minute
        /// while the stage-1 speaker stays near the stand.
        /// </summary>
        private static long sCeremonySpeechExitStartedTicks;
        private static bool sCeremonyStandPointSet;
        /// <summary>
        /// Earliest tick at which LogCeremonyAudienceWait may log again; this throttles it to one
        /// line per 10 game minutes.
        /// </summary>
        private static long sCeremonyAudienceWaitLogAt;
        // Up offset (metres) of the second vase at a medium grave.
        internal const float GraveDecorMediumVase2UpAdjust = 0.1f;

        /// <summary>
        /// Maps life stage to a rank, older first: elder 5, adult 4, young adult 3, teen 2, child
        /// 1. Any other stage, or an exception while reading the flags, gives 0. A null description
        /// gives -1, which never beats the starting best rank.
        /// </summary>
        static int CeremonyFamilyAgeRank(SimDescription description)
        {
            if (description == null) { return -1; }
            try
            {
                if (description.Elder) { return 5; }
                if (description.Adult) { return 4; }
                if (description.YoungAdult) { return 3; }
                if (description.Teen) { return 2; }
                if (description.Child) { return 1; }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Gives how far a sim is into its current life stage, used to break ties between equal
        /// ranks. ReadHierarchyMember is asked for one of the listed member names, and the result
        /// is converted with the invariant culture. No value, or any failure, yields 0.
        /// </summary>
        static float CeremonyFamilyAgeProgress(SimDescription description)
        {
            if (description == null) { return 0f; }
            try
            {
                object value = ReadHierarchyMember(description, new string[] { "AgingYearsSinceLastAgeTransition", "YearsSinceLastAgeTransition", "mAgingYearsSinceLastAgeTransition" });
                if (value != null) { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Picks the family speaker by highest age rank, then by greatest stage progress, then by
        /// lowest sim id. Example: two adults (rank 4) with progress 2.0 and 2.0 and ids 50 and 30
        /// tie on rank and progress, and id 30 wins because idOrder is -1 for the smaller id. The
        /// deceased, id 0, dead sims and sims outside the family ages are skipped. The method
        /// returns 0 when nobody qualifies.
        /// </summary>
        static ulong FindOldestCeremonyFamilyMember()
        {
            ulong bestId = 0UL;
            int bestRank = -1;
            float bestProgress = -1f;
            // Iterates over a copy of the participant list.
            List<ulong> participants = new List<ulong>(sCeremonyHouseholdParticipantIds);
            for (int i = 0; i < participants.Count; i++)
            {
                ulong id = participants[i];
                if (id == 0UL || id == sMourningDeceasedSimId) { continue; }
                SimDescription d = FindCeremonyDescription(id);
                if (d == null || !IsCeremonyFamilyAge(d)) { continue; }
                try { if (d.IsDead) { continue; } } catch { }
                int rank = CeremonyFamilyAgeRank(d);
                float progress = CeremonyFamilyAgeProgress(d);
                bool better = rank > bestRank;
                if (!better && rank == bestRank && progress > bestProgress) { better = true; }
                bool tieProgress = System.Math.Abs(progress - bestProgress) < 0.0001f;
                // When no best has been chosen yet, any candidate counts as lower. That case is
                // already settled by rank, because the starting best rank is -1.
                int idOrder = bestId == 0UL ? -1 : (id < bestId ? -1 : 1);
                if (!better && rank == bestRank && tieProgress && idOrder < 0) { better = true; }
                if (better) { bestId = id; bestRank = rank; bestProgress = progress; }
            }
            SimDescription selected = FindCeremonyDescription(bestId);
            Log("CEREMONY_SPEECH OLDEST_FAMILY simId=" + bestId.ToString(CultureInfo.InvariantCulture) + " name=" + SafeName((selected == null) ? "" : selected.FullName) + " rank=" + bestRank.ToString(CultureInfo.InvariantCulture) + " progress=" + bestProgress.ToString(CultureInfo.InvariantCulture));
            return bestId;
        }

        /// <summary>
        /// Accepts only interactions whose definition type name contains PracticeSpeech, in any
        /// case, and scores them a flat 1000. Every other definition gets -1, and the callers skip
        /// it.
        /// </summary>
        static int CeremonySpeechDefinitionScore(InteractionDefinition definition)
        {
            if (definition == null) { return -1; }
            string text = "";
            try { text = definition.GetType().FullName ?? definition.GetType().Name ?? ""; } catch { }
            if (String.IsNullOrEmpty(text)) { return -1; }
            if (text.IndexOf("PracticeSpeech", StringComparison.OrdinalIgnoreCase) < 0) { return -1; }
            return 1000;
        }

        /// <summary>
        /// Scans the city graveyard lot for the best speech object and its interaction. A Podium
        /// scores 2000, and a mirror that passes the prop check scores 500. Each PracticeSpeech
        /// interaction on an object scores 1000, plus 100 when the object type name contains Podium
        /// or Lectern. So a real Podium (2000) always beats an interaction match (at most 1100).
        /// Ties keep the first object found, because the comparison is strict. With no match, the
        /// lot itself is returned with CeremonyEulogy, as long as the coffin still exists or a
        /// stand point is set during the finale.
        /// </summary>
        static bool TryFindCeremonySpeechPodium(out GameObject podium, out InteractionDefinition definition)
        {
            podium = null;
            definition = null;
            Lot lot = null;
            string reason;
            if (!TryFindCityGraveyard(out lot, out reason) || lot == null) { return false; }
            int bestScore = -1;
            int scored = 0;
            try
            {
                GameObject[] objects = lot.GetObjects<GameObject>();
                if (objects == null) { return false; }
                for (int i = 0; i < objects.Length; i++)
                {
                    GameObject obj = objects[i];
                    if (obj == null || obj.HasBeenDestroyed || obj is Sim || obj.LotCurrent != lot) { continue; }
                    // When a coffin is present, candidates must be on the coffin's floor level and
                    // within 30 units. The comparison is against 30 squared (900), which avoids a
                    // square root.
                    if (sMourningCoffin != null && (obj.Level != sMourningCoffin.Level || CeremonyBenchDistanceSquared(obj) > 30f * 30f)) { continue; }
                    bool speechProp = obj is Sims3.Gameplay.Objects.HobbiesSkills.Podium || IsCeremonySpeechProp(obj);
                    if (!speechProp) { continue; }
                    InteractionDefinition best = null;
                    if (obj is Sims3.Gameplay.Objects.HobbiesSkills.Podium) { best = Sims3.Gameplay.Objects.HobbiesSkills.Podium.PracticeSpeech.Singleton; }
                    else if (obj is Sims3.Gameplay.Interfaces.IMirror) { best = Sims3.Gameplay.Objects.Decorations.Mirror.PracticeSpeech.Singleton; }
                    if (best != null)
                    {
                        int objectScore = obj is Sims3.Gameplay.Objects.HobbiesSkills.Podium ? 2000 : 500;
                        if (objectScore > bestScore) { bestScore = objectScore; podium = obj; definition = best; }
                    }
                    try
                    {
                        // Scans the object's own interaction list as well, so objects without a
                        // known class can still qualify through a PracticeSpeech definition. A
                        // failure here drops only this object's interactions.
                        foreach (InteractionObjectPair pair in obj.Interactions)
                        {
                            if (pair == null || pair.InteractionDefinition == null) { continue; }
                            int score = CeremonySpeechDefinitionScore(pair.InteractionDefinition);
                            if (score < 0) { continue; }
                            scored++;
                            string objectType = "";
                            string definitionType = "";
                            try { objectType = obj.GetType().FullName ?? obj.GetType().Name ?? ""; definitionType = pair.InteractionDefinition.GetType().FullName ?? pair.InteractionDefinition.GetType().Name ?? ""; } catch { }
                            int finalScore = score;
                            if (objectType.IndexOf("Podium", StringComparison.OrdinalIgnoreCase) >= 0 || objectType.IndexOf("Lectern", StringComparison.OrdinalIgnoreCase) >= 0) { finalScore += 100; }
                            Log("CEREMONY_SPEECH PRACTICE_OBJECT object=" + obj.ObjectId + " type=" + SafeName(objectType) + " definition=" + SafeName(definitionType) + " room=" + obj.RoomId.ToString(CultureInfo.InvariantCulture) + " score=" + finalScore.ToString(CultureInfo.InvariantCulture));
                            if (finalScore > bestScore) { bestScore = finalScore; podium = obj; definition = pair.InteractionDefinition; }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { LogException("CEREMONY_SPEECH PRACTICE_SCAN", ex); }
            if (podium != null && definition != null)
            {
                Log("CEREMONY_SPEECH PRACTICE_PASS object=" + podium.ObjectId + " type=" + SafeName(podium.GetType().FullName) + " definition=" + SafeName(definition.GetType().FullName) + " room=" + podium.RoomId.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            // The lot is passed in place of a podium. This lets the eulogy interaction run beside
            // the coffin when no speech object exists.
            if (sMourningCoffin != null && !sMourningCoffin.HasBeenDestroyed)
            {
                podium = lot;
                definition = CeremonyEulogy.Singleton;
                Log("CEREMONY_SPEECH COFFIN_SIDE_FALLBACK");
                return true;
            }
            // Second fallback, for when the coffin is gone but a finale is already running with a
            // known stand point.
            if (sCeremonyStandPointSet && sCeremonyFinalePhase > 0)
            {
                podium = lot;
                definition = CeremonyEulogy.Singleton;
                return true;
            }
            Log("CEREMONY_SPEECH PRACTICE_FAIL room=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture) + " candidates=" + scored.ToString(CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// The keeper's id is resolved through the keeper lookup. Every other id goes through the
        /// ceremony description lookup, and 0 gives null.
        /// </summary>
        static SimDescription FindCeremonySpeechDescription(ulong id)
        {
            if (id == 0UL) { return null; }
            if (id == sCemeteryKeeperSimId) { return FindCemeteryKeeperDescription(); }
            return FindCeremonyDescription(id);
        }

        /// <summary>
        /// True when any queued interaction targets this exact podium object (reference equality)
        /// and looks like a podium use. The queue is read from a snapshot, and any exception counts
        /// as false.
        /// </summary>
        static bool CeremonySpeakerHasPodiumInteraction(Sim sim, GameObject podium)
        {
            if (sim == null || sim.InteractionQueue == null || podium == null) { return false; }
            try
            {
                List<InteractionInstance> queued = CeremonyQueueSnapshot(sim);
                for (int i = 0; i < queued.Count; i++)
                {
                    InteractionInstance interaction = queued[i];
                    if (interaction == null) { continue; }
                    bool targetsPodium = interaction.Target != null && object.ReferenceEquals(interaction.Target, podium);
                    if (targetsPodium && CeremonyInteractionLooksLikePodiumUse(interaction)) { return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True only while the current interaction targets the podium and is really speaking. For
        /// CeremonyEulogy that means Speaking is set and it is not cancelled. For other
        /// interactions, the type or definition name must contain PracticeSpeech, the interaction
        /// must not be cancelled, and mCurrentStateMachine must be non-null. A queued but unstarted
        /// speech is therefore not counted here.
        /// </summary>
        static bool CeremonySpeakerIsActivelyPracticingSpeech(Sim sim, GameObject podium)
        {
            if (sim == null || podium == null) { return false; }
            try
            {
                InteractionInstance current = sim.CurrentInteraction;
                if (current == null || !object.ReferenceEquals(current.Target, podium)) { return false; }
                CeremonyEulogy eulogy = current as CeremonyEulogy;
                if (eulogy != null) { return !eulogy.Cancelled && eulogy.Speaking; }
                string t = current.GetType().FullName ?? current.GetType().Name ?? "";
                string d = current.InteractionDefinition == null ? "" : (current.InteractionDefinition.GetType().FullName ?? current.InteractionDefinition.GetType().Name ?? "");
                string text = t + " " + d;
                return text.IndexOf("PracticeSpeech", StringComparison.OrdinalIgnoreCase) >= 0 && !current.Cancelled && ReadHierarchyMember(current, new string[] { "mCurrentStateMachine" }) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Cancels every queued interaction that targets the podium, and also any interaction that
        /// looks like podium use on any target. Returns how many cancel calls did not throw.
        /// </summary>
        static int CancelCeremonySpeakerPodiumInteractions(Sim sim, GameObject podium)
        {
            if (sim == null || sim.InteractionQueue == null) { return 0; }
            int cancelled = 0;
            try
            {
                List<InteractionInstance> queued = CeremonyQueueSnapshot(sim);
                for (int i = 0; i < queued.Count; i++)
                {
                    InteractionInstance interaction = queued[i];
                    if (interaction == null) { continue; }
                    bool samePodium = podium != null && object.ReferenceEquals(interaction.Target, podium);
                    if (!samePodium && !CeremonyInteractionLooksLikePodiumUse(interaction)) { continue; }
                    // MustRun, which QueueCeremonySpeechInteraction sets, is cleared before
                    // cancelling, along with making the interaction player-cancellable. Each step
                    // has its own try, so one failure does not skip the cancel.
                    try { interaction.MustRun = false; } catch { }
                    try { interaction.CancellableByPlayer = true; } catch { }
                    try { sim.InteractionQueue.CancelInteraction(interaction, false); cancelled++; } catch { }
                }
            }
            catch { }
            return cancelled;
        }

        /// <summary>
        /// Queues the speech as the sim's next action at High priority with MustRun set, and
        /// returns whether AddNext accepted it. If a podium interaction is already queued, it
        /// returns true without changes. This stops repeated controller passes from clearing and
        /// re-adding the speech.
        /// </summary>
        static bool QueueCeremonySpeechInteraction(Sim sim, GameObject podium, InteractionDefinition definition)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null || podium == null || podium.HasBeenDestroyed || definition == null) { return false; }
            if (CeremonySpeakerHasPodiumInteraction(sim, podium)) { return true; }
            // The rest of the sim's queue is cleared, by invoking a parameterless
            // CancelAllInteractions, before the speech is added.
            try { InvokeFirstNoArgMethod(sim.InteractionQueue, new string[] { "CancelAllInteractions" }); }
            catch { }
            try
            {
                InteractionInstance instance = definition.CreateInstance(podium, sim, new InteractionPriority(InteractionPriorityLevel.High), false, true);
                if (instance == null) { return false; }
                instance.MustRun = true;
                bool queued = sim.InteractionQueue.AddNext(instance);
                Log("CEREMONY_SPEECH QUEUE simId=" + (sim.SimDescription == null ? 0UL : sim.SimDescription.SimDescriptionId).ToString(CultureInfo.InvariantCulture) + " name=" + SafeName(sim.FullName) + " podium=" + podium.ObjectId + " definition=" + SafeName(definition.GetType().FullName) + " queued=" + (queued ? "1" : "0"));
                return queued;
            }
            catch (Exception ex) { LogException("CEREMONY_SPEECH QUEUE", ex); return false; }
        }

        /// <summary>
        /// Removes audience reactions to the podium, matched by type names containing WatchLecture,
        /// RespondToPodium or ReactToPodium, so listeners stay in place. Each removal is logged.
        /// </summary>
        static void CancelCeremonyAudiencePodiumResponses(Sim sim)
        {
            if (sim == null || sim.InteractionQueue == null) { return; }
            try
            {
                List<InteractionInstance> queued = CeremonyQueueSnapshot(sim);
                for (int i = 0; i < queued.Count; i++)
                {
                    InteractionInstance interaction = queued[i];
                    if (interaction == null) { continue; }
                    string t = "";
                    try { t = interaction.GetType().FullName ?? interaction.GetType().Name ?? ""; } catch { }
                    bool audienceResponse = t.IndexOf("WatchLecture", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("RespondToPodium", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("ReactToPodium", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (audienceResponse)
                    {
                        try { interaction.MustRun = false; } catch { }
                        try { interaction.CancellableByPlayer = true; } catch { }
                        try { sim.InteractionQueue.CancelInteraction(interaction, false); } catch { }
                        Log("CEREMONY_SPEECH AUDIENCE_BLOCK sim=" + SafeName(sim.FullName) + " interaction=" + SafeName(t));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Arms one controller alarm after the given delay in game minutes. Further calls do
        /// nothing while one is pending. If arming throws, the flag is reset, so a later call can
        /// try again.
        /// </summary>
        static void ScheduleCeremonySpeechController(float delayMinutes)
        {
            if (sCeremonySpeechControllerPending) { return; }
            sCeremonySpeechControllerPending = true;
            try { AlarmManager.Global.AddAlarm(delayMinutes, TimeUnit.Minutes, new AlarmTimerCallback(OnCeremonySpeechControllerAlarm), "Afterlife eulogy stage", AlarmType.DeleteOnReset, null); }
            catch (Exception ex) { sCeremonySpeechControllerPending = false; LogException("CEREMONY_SPEECH CONTROLLER_ARM", ex); }
        }

        static void OnCeremonySpeechControllerAlarm()
        {
            // The pending flag is cleared before the controller runs, so the controller can
            // schedule its own next pass.
            sCeremonySpeechControllerPending = false;
            CeremonySpeechController();
        }

        /// <summary>
        /// Resumes the speech sequence at the right point. A pending evening farewell takes
        /// priority. Stage 4 with finale phase 3 only re-arms the finale completion. Stage 4 while
        /// mourning is still active with the coffin on the lot rewinds to stage 3 and resets its
        /// timers. Stages 1 to 3 re-arm the controller. Stage 0 starts from scratch.
        /// </summary>
        static void ScheduleCeremonySpeechSequence()
        {
            if (!sCeremonyStarted) { return; }
            if (sCeremonyEveningPending) { ArmCeremonyEveningFarewell(); return; }
            if (sCeremonySpeechStage == 4 && sCeremonyFinalePhase == 3)
            {
                AlarmManager.Global.AddAlarm(0.1f, TimeUnit.Minutes, new AlarmTimerCallback(CompleteCeremonyFinale), "Afterlife farewell message", AlarmType.DeleteOnReset, null);
                return;
            }
            if (sCeremonySpeechStage == 4 && sMourningActive && sCoffinAtCeremonyLot) { sCeremonySpeechStage = 3; sCeremonySpeechStageEndTicks = 0L; sCeremonySpeechWaitingForStandClear = false; sCeremonyResumeClosingOnly = false; ResetCeremonySpeakingClock(); }
            if (sCeremonySpeechStage > 0)
            {
                if (sCeremonySpeechStage <= 3) { ScheduleCeremonySpeechController(0.1f); }
                return;
            }
            OnCeremonySpeechStartAlarm();
        }

        /// <summary>
        /// Logs who is not yet seated, at most once per 10 game minutes. Each pending entry reads
        /// id:phase:fails=n. The phase comes from the sim's pending seat hold when that hold is
        /// unfinished, otherwise from a CeremonySeatHold the sim is currently running. Without a
        /// hold, the phase is unavailable (no sim) or awaiting-owner. The fail count is 0 when the
        /// id has no route-fail entry.
        /// </summary>
        static void LogCeremonyAudienceWait()
        {
            if (SimClock.CurrentTicks < sCeremonyAudienceWaitLogAt) { return; }
            sCeremonyAudienceWaitLogAt = SimClock.CurrentTicks + SimClock.ConvertToTicks(10f, TimeUnit.Minutes);
            int seated = 0;
            System.Text.StringBuilder pending = new System.Text.StringBuilder();
            foreach (ulong id in sCeremonyFamilyIds)
            {
                SimDescription description = FindCeremonyDescription(id);
                Sim sim = description == null ? null : description.CreatedSim;
                GameObject seat = null;
                if (sim != null && sCeremonyFamilySeats.TryGetValue(id, out seat) && IsCeremonyFamilySeatedOn(sim, seat)) { seated++; continue; }
                if (pending.Length > 0) { pending.Append(","); }
                int fails;
                sCeremonyGuestSeatRouteFails.TryGetValue(id, out fails);
                pending.Append(id.ToString(CultureInfo.InvariantCulture)).Append(":");
                CeremonySeatHold hold;
                if (!sCeremonyPendingOwners.TryGetValue(id, out hold) || hold == null || hold.AttendanceFinished) { hold = sim == null ? null : (sim.CurrentInteraction as CeremonySeatHold); }
                pending.Append(hold == null ? (sim == null ? "unavailable" : "awaiting-owner") : hold.AttendancePhase);
                pending.Append(":fails=").Append(fails.ToString(CultureInfo.InvariantCulture));
            }
            Log("CEREMONY_START WAIT seated=" + seated.ToString(CultureInfo.InvariantCulture) + " assigned=" + sCeremonyFamilyIds.Count.ToString(CultureInfo.InvariantCulture) + " pending=" + pending.ToString());
        }

        /// <summary>
        /// True only when family gathering has begun, at least one family member is assigned, and
        /// every one of them is instantiated and seated on their own assigned seat. A single
        /// missing sim, seat or seating makes it false.
        /// </summary>
        static bool CeremonyAudienceReady()
        {
            if (!sCeremonyFamilyGatherStarted || sCeremonyFamilyIds.Count == 0) { return false; }
            foreach (ulong id in sCeremonyFamilyIds)
            {
                SimDescription description = FindCeremonyDescription(id);
                GameObject seat = null;
                if (description == null || description.CreatedSim == null || !sCeremonyFamilySeats.TryGetValue(id, out seat) || !IsCeremonyFamilySeatedOn(description.CreatedSim, seat)) { return false; }
            }
            return true;
        }

        static void OnCeremonySpeechStartAlarm()
        {
            // Both timing tokens are closed in the finally block, so every early return below is
            // still measured.
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("OnCeremonySpeechStartAlarm");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "OnCeremonySpeechStartAlarm");
            try
            {
            // A stage above 0 means the sequence already started, so duplicate start alarms do
            // nothing.
            if (sCeremonySpeechStage > 0) { return; }
            if (!sCeremonyStarted || !sMourningActive || !sCoffinAtCeremonyLot)
            {
                Log("CEREMONY_SPEECH START_SKIP reason=ceremony-not-active");
                return;
            }
            SimDescription keeperDescription = FindCemeteryKeeperDescription();
            Sim keeper = keeperDescription == null ? null : keeperDescription.CreatedSim;
            Lot chapelLot = null;
            string chapelReason;
            // Without a live keeper or a graveyard lot, the start re-checks every game minute.
            if (keeper == null || keeper.HasBeenDestroyed || !TryFindCityGraveyard(out chapelLot, out chapelReason) || chapelLot == null)
            {
                Log("CEREMONY_SPEECH START_WAIT reason=keeper-or-graveyard-missing");
                AlarmManager.Global.AddAlarm(1f, TimeUnit.Minutes, new AlarmTimerCallback(OnCeremonySpeechStartAlarm), "Afterlife wait for keeper at 12:00", AlarmType.DeleteOnReset, null);
                return;
            }
            // A keeper who is off the lot, or still changing outfit, is sent to the lot, and the
            // start re-checks every minute until the keeper arrives.
            if (keeper.LotCurrent != chapelLot || CeremonyDepartureOutfitPending(keeper))
            {
                QueueCemeteryKeeperToLot(keeper, chapelLot);
                Log("CEREMONY_SPEECH START_WAIT reason=keeper-travelling keeperId=" + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture));
                AlarmManager.Global.AddAlarm(1f, TimeUnit.Minutes, new AlarmTimerCallback(OnCeremonySpeechStartAlarm), "Afterlife wait keeper travel", AlarmType.DeleteOnReset, null);
                return;
            }
            // The finale, speaking clock, fallback point, speech definition and all per-stage
            // fields are reset before stage 1, so nothing carries over from an earlier run.
            ResetCeremonyFinale();
            ResetCeremonySpeakingClock();
            sCeremonyFallbackPointSet = false;
            sCeremonySpeechDefinition = null;
            sCeremonySpeechFamilySpeakerId = FindOldestCeremonyFamilyMember();
            sCeremonySpeechStage = 1;
            sCeremonySpeechStageEndTicks = 0L;
            sCeremonySpeechActiveSpeakerId = 0UL;
            sCeremonySpeechPodium = null;
            sCeremonySpeechWaitingForStandClear = false;
            sCeremonySpeechExitStartedTicks = 0L;
            Log("CEREMONY_SPEECH START stage=1 at=12:00 keeperId=" + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture) + " familySpeakerId=" + sCeremonySpeechFamilySpeakerId.ToString(CultureInfo.InvariantCulture));
            CeremonySpeechController();
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Ends the current stage. It cancels the speaker's podium interactions, gives a stage-1
        /// speaker a non-cancellable CeremonyLeaveStand, and starts sending a stage-2 family
        /// speaker back to their seat. It then marks the stand as awaiting clearance and polls the
        /// controller 0.1 minutes later. It runs once per stage, because a second call returns
        /// early while the stand is still awaited.
        /// </summary>
        static void BeginCeremonySpeechStageExit(Sim speaker)
        {
            if (sCeremonySpeechWaitingForStandClear) { return; }
            // Stage and speaker are captured before any change, so the log and the reseat use the
            // values of the stage being left.
            int exitingStage = sCeremonySpeechStage;
            ulong exitingSpeakerId = sCeremonySpeechActiveSpeakerId;
            int cancelled = CancelCeremonySpeakerPodiumInteractions(speaker, sCeremonySpeechPodium);
            if (exitingStage == 1 && speaker != null && !speaker.HasBeenDestroyed)
            {
                InteractionInstance leaveStand = CeremonyLeaveStand.Singleton.CreateInstance(sCeremonySpeechPodium, speaker, new InteractionPriority(InteractionPriorityLevel.High), false, false);
                if (leaveStand != null)
                {
                    leaveStand.MustRun = true;
                    leaveStand.CancellableByPlayer = false;
                    speaker.InteractionQueue.AddNext(leaveStand);
                }
            }
            sCeremonySpeechStageEndTicks = 0L;
            sCeremonySpeechWaitingForStandClear = true;
            sCeremonySpeechExitStartedTicks = SimClock.CurrentTicks;
            if (exitingStage == 2) { ReturnCeremonyFamilyMemberAfterScript(exitingSpeakerId); }
            Log("CEREMONY_SPEECH EXIT_BEGIN stage=" + exitingStage.ToString(CultureInfo.InvariantCulture) + " speakerId=" + exitingSpeakerId.ToString(CultureInfo.InvariantCulture) + " cancelled=" + cancelled.ToString(CultureInfo.InvariantCulture) + " waitForStandClear=1");
            ScheduleCeremonySpeechController(0.1f);
        }

        /// <summary>
        /// Decides whether the previous speaker has left the stand. Stages 3 and above are clear
        /// once the speaker holds no podium interaction and is not speaking. Stage 2 also waits
        /// until the family speaker is back at their seat. Stage 1 also waits for any unfinished
        /// CeremonyLeaveStand and for the speaker to move at least 1 unit horizontally from the
        /// stand.
        /// </summary>
        static bool CeremonySpeechPreviousSpeakerClearedStand(Sim speaker)
        {
            if (!sCeremonySpeechWaitingForStandClear) { return true; }
            if (speaker == null || speaker.HasBeenDestroyed) { return true; }
            if (CeremonySpeakerHasPodiumInteraction(speaker, sCeremonySpeechPodium)) { return false; }
            if (CeremonySpeakerIsActivelyPracticingSpeech(speaker, sCeremonySpeechPodium)) { return false; }
            if (sCeremonySpeechStage >= 3) { return true; }
            if (sCeremonySpeechStage == 2) { return CeremonyFamilySpeakerBackAtSeat(); }
            foreach (InteractionInstance instance in CeremonyQueueSnapshot(speaker))
            {
                CeremonyLeaveStand leaving = instance as CeremonyLeaveStand;
                if (leaving != null && !leaving.StandClear) { return false; }
            }
            // The stand position is taken from the stand point, then the fallback point, then the
            // podium. The speaker's own position is used only when none of these exists.
            Vector3 origin = sCeremonyStandPointSet ? sCeremonyStandPoint : sCeremonyFallbackPointSet ? sCeremonyFallbackPoint : (sCeremonySpeechPodium == null ? speaker.Position : sCeremonySpeechPodium.Position);
            float dx = speaker.Position.x - origin.x;
            float dz = speaker.Position.z - origin.z;
            // The test uses horizontal squared distance against 1, so a speaker 0.5 units off on
            // both x and z (0.25 + 0.25 = 0.5) still counts as on the stand.
            if ((dx * dx) + (dz * dz) < 1f)
            {
                // A speaker who has lingered for a full game minute since the last push gets a
                // fresh CeremonyLeaveStand, and the timer restarts. This repeats each minute until
                // the speaker moves away.
                if (SimClock.CurrentTicks - sCeremonySpeechExitStartedTicks >= SimClock.ConvertToTicks(1f, TimeUnit.Minutes))
                {
                    InteractionInstance leaveStand = CeremonyLeaveStand.Singleton.CreateInstance(sCeremonySpeechPodium, speaker, new InteractionPriority(InteractionPriorityLevel.High), false, false);
                    if (leaveStand != null)
                    {
                        leaveStand.MustRun = true;
                        leaveStand.CancellableByPlayer = false;
                        speaker.InteractionQueue.AddNext(leaveStand);
                    }
                    sCeremonySpeechExitStartedTicks = SimClock.CurrentTicks;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the waiting state and moves on. Stage 1 goes to 2, or straight to 3 when there is
        /// no family speaker. Stage 2 goes to 3. Stage 3 sets stage 4 and completes the finale at
        /// once instead of polling the controller again.
        /// </summary>
        static void AdvanceCeremonySpeechAfterStandClear()
        {
            int exitedStage = sCeremonySpeechStage;
            ulong exitedSpeakerId = sCeremonySpeechActiveSpeakerId;
            Log("CEREMONY_SPEECH STAND_CLEAR stage=" + exitedStage.ToString(CultureInfo.InvariantCulture) + " speakerId=" + exitedSpeakerId.ToString(CultureInfo.InvariantCulture) + " next=" + (exitedStage >= 3 ? "complete" : (exitedStage + 1).ToString(CultureInfo.InvariantCulture)));
            sCeremonySpeechWaitingForStandClear = false;
            sCeremonySpeechExitStartedTicks = 0L;
            sCeremonySpeechActiveSpeakerId = 0UL;
            // The family speaker is sent back to their seat a second time here, on top of the call
            // at exit start, and the reseat is logged.
            if (exitedStage == 2 && sCeremonySpeechFamilySpeakerId != 0UL)
            {
                ReturnCeremonyFamilyMemberAfterScript(sCeremonySpeechFamilySpeakerId);
                Log("CEREMONY_SPEECH FAMILY_RESEAT_NOW simId=" + sCeremonySpeechFamilySpeakerId.ToString(CultureInfo.InvariantCulture));
            }
            if (exitedStage >= 3)
            {
                sCeremonySpeechStage = 4;
                Log("CEREMONY_SPEECH COMPLETE keeper-family-keeper=1");
                CompleteCeremonyFinale();
                return;
            }
            // Example: stage 1 with a family speaker id of 0 jumps to 3, skipping the family
            // speech. With a family speaker, stage 1 becomes 2.
            sCeremonySpeechStage = (exitedStage == 1 && sCeremonySpeechFamilySpeakerId == 0UL) ? 3 : exitedStage + 1;
            ScheduleCeremonySpeechController(0.1f);
        }
    }
}
