/*
 * Runs the speech part of a graveyard ceremony and keeps its participants in order while it runs.
 * A controller reschedules itself. On each pass it finds the graveyard and the podium and brings
 * the speaker there. It queues the podium interaction and feeds a speaking clock until the stage
 * ends. Stage 2 uses the family speaker, and stages 1 and 3 use the cemetery keeper. Discipline
 * helpers lock each invitee's autonomy, silence phones and cancel queued interactions that are not
 * on an allow list. They also eject non-human sims and stop chapel bystanders from using the
 * podium. A single released-sim id lets the current speaker bypass these locks, and ReleaseAll
 * undoes the locks, phone changes and need holds recorded in shared static dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI.Hud;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// The interaction definition found together with the podium. It is reused on later passes
        /// until the podium is missing or destroyed, or the definition is null, and then both are
        /// looked up again.
        /// </summary>
        private static InteractionDefinition sCeremonySpeechDefinition;

        /// <summary>
        /// One controller pass. Most exits call ScheduleCeremonySpeechController with a delay, and
        /// the delay sets how soon the next pass runs: 0.10 for tight polling, 0.5 while speaking,
        /// 1 or 2 while waiting. Returning without a reschedule ends the loop.
        /// </summary>
        static void CeremonySpeechController()
        {
            // Both tokens are closed in the finally block, so timing and profiling end on every
            // early return as well.
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("CeremonySpeechController");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "CeremonySpeechController");

            try
            {
            // Only stages 1 to 3 of a started ceremony with active mourning are driven. Any other
            // state returns without rescheduling, which stops the controller.
            if (!sCeremonyStarted || !sMourningActive || sCeremonySpeechStage < 1 || sCeremonySpeechStage > 3)
            {
                return;
            }

            // A stage 2 with no family speaker skips straight to stage 3. The active speaker, the
            // stand-clear wait and the speaking clock are all reset so the keeper's stage starts
            // from zero, and the next pass runs almost at once.
            if (sCeremonySpeechStage == 2 && sCeremonySpeechFamilySpeakerId == 0)
            {
                sCeremonySpeechStage = 3;
                sCeremonySpeechActiveSpeakerId = 0;
                sCeremonySpeechWaitingForStandClear = false;
                ResetCeremonySpeakingClock();
                ScheduleCeremonySpeechController(0.10f);
                return;
            }

            Lot graveyard;

            string reason;

            // The graveyard is looked up again on every pass. Until one is found, the controller
            // keeps polling once per unit delay and does nothing else.
            if (!TryFindCityGraveyard(out graveyard, out reason) || graveyard == null)
            {
                Log("CEREMONY_SPEECH WAIT reason=no-graveyard");
                ScheduleCeremonySpeechController(1f);
                return;
            }

            InteractionDefinition definition = sCeremonySpeechDefinition;

            // The try-method writes straight into sCeremonySpeechPodium through its out parameter.
            // The definition is cached only when the lookup succeeds, and otherwise the controller
            // retries after 2.
            if (sCeremonySpeechPodium == null || sCeremonySpeechPodium.HasBeenDestroyed || definition == null)
            {
                if (!TryFindCeremonySpeechPodium(out sCeremonySpeechPodium, out definition))
                {
                    ScheduleCeremonySpeechController(2f);
                    return;
                }

                sCeremonySpeechDefinition = definition;
            }

            // For example, stage 2 with family speaker id 42 picks 42, while stage 1 or 3 always
            // picks the cemetery keeper's id.
            ulong speakerId = sCeremonySpeechStage == 2
                ? sCeremonySpeechFamilySpeakerId
                : sCemeteryKeeperSimId;

            if (speakerId == 0)
            {
                Log("CEREMONY_SPEECH WAIT stage=" + sCeremonySpeechStage.ToString(CultureInfo.InvariantCulture) +
                    " reason=no-speaker-id");

                ScheduleCeremonySpeechController(2f);
                return;
            }

            // The speaker must exist as a created sim in the world, not just as a description, or
            // the pass waits and retries after 2.
            SimDescription speakerDescription = FindCeremonySpeechDescription(speakerId);
            Sim speaker = speakerDescription == null ? null : speakerDescription.CreatedSim;

            if (speaker == null || speaker.HasBeenDestroyed)
            {
                Log("CEREMONY_SPEECH WAIT stage=" + sCeremonySpeechStage.ToString(CultureInfo.InvariantCulture) +
                    " speakerId=" + speakerId.ToString(CultureInfo.InvariantCulture) + " reason=speaker-not-instantiated");

                ScheduleCeremonySpeechController(2f);
                return;
            }

            // Needs are held on every pass once the speaker exists, even while the speaker is
            // still travelling.
            HoldCeremonyParticipantNeeds(speaker);

            SimDescription keeperDescription = FindCemeteryKeeperDescription();
            Sim keeper = keeperDescription == null ? null : keeperDescription.CreatedSim;

            // The keeper is locked only while on the graveyard lot. Repeated calls do not stack
            // the autonomy lock, but each call cancels autonomous and phone interactions again.
            if (keeper != null && keeper.LotCurrent == graveyard)
            {
                LockCeremonyFamilyMember(keeper);
            }

            // Travel uses the keeper route or the family route depending on who speaks. The
            // speaker is not marked active until arrival.
            if (speaker.LotCurrent != graveyard)
            {
                if (speakerId == sCemeteryKeeperSimId)
                {
                    QueueCemeteryKeeperToLot(speaker, graveyard);
                }
                else
                {
                    QueueCeremonyFamilyToLot(speaker, graveyard);
                }

                Log("CEREMONY_SPEECH TRAVEL stage=" + sCeremonySpeechStage.ToString(CultureInfo.InvariantCulture) +
                    " speakerId=" + speakerId.ToString(CultureInfo.InvariantCulture) +
                    " keeper=" + (speakerId == sCemeteryKeeperSimId ? "1" : "0"));

                ScheduleCeremonySpeechController(1f);
                return;
            }

            // Once the invitee reaches the graveyard, the service has its speaker.
            sCeremonySpeechActiveSpeakerId = speakerId;

            // While the previous speaker is still on the stand, the pass polls every 0.10. Once
            // the stand is clear it hands off to the advance step and returns without queueing
            // anything for the new speaker.
            if (sCeremonySpeechWaitingForStandClear)
            {
                if (!CeremonySpeechPreviousSpeakerClearedStand(speaker))
                {
                    ScheduleCeremonySpeechController(0.10f);
                    return;
                }

                AdvanceCeremonySpeechAfterStandClear();
                return;
            }

            // The family speaker is released once, when the released id does not yet match. After
            // that, the strict cancel loop and the lock skip this sim, so its podium interaction
            // is not cancelled as forbidden.
            if (sCeremonySpeechStage == 2 &&
                sCeremonyScriptReleasedSimId != speakerId)
            {
                ReleaseCeremonyFamilyMemberForScript(speakerId);
            }

            EnsureCeremonyKeeperNearbyWait(keeper);

            // The keeper's stage 3 speech waits, polling every 0.5, until the family speaker is
            // back at the seat, but only before the finale has started.
            if (sCeremonySpeechStage == 3 &&
                sCeremonyFinalePhase == 0 &&
                !CeremonyFamilySpeakerBackAtSeat())
            {
                ScheduleCeremonySpeechController(0.50f);
                return;
            }

            // A podium interaction is queued only when the speaker has none. A failed queue
            // retries the whole pass after 1 instead of starting the clock.
            bool hasPodiumInteraction =
                CeremonySpeakerHasPodiumInteraction(speaker, sCeremonySpeechPodium);

            bool queued = false;

            if (!hasPodiumInteraction)
            {
                queued = QueueCeremonySpeechInteraction(speaker, sCeremonySpeechPodium, definition);

                if (!queued)
                {
                    Log("CEREMONY_SPEECH RETRY stage=" + sCeremonySpeechStage.ToString(CultureInfo.InvariantCulture) +
                        " speakerId=" + speakerId.ToString(CultureInfo.InvariantCulture));

                    ScheduleCeremonySpeechController(1f);
                    return;
                }
            }

            // Only the speech-specific routine counts as actively practicing the speech;
            // travel and setup time must not advance the speaking clock.
            bool currentlyPracticingSpeech = CeremonySpeakerIsActivelyPracticingSpeech(
                speaker,
                sCeremonySpeechPodium);

            // The clock gets the practising flag, so only time spent practising counts toward the
            // stage. A true result means the stage's speaking time is complete and the exit
            // sequence takes over.
            bool speechStageComplete = ObserveCeremonySpeaking(speaker, currentlyPracticingSpeech);

            if (speechStageComplete)
            {
                BeginCeremonySpeechStageExit(speaker);

                return;
            }

            // A non-zero stage end tick means the clock has started, so a speaker who stopped
            // practising gets the speech queued again. The queue result is not checked here.
            if (!currentlyPracticingSpeech && sCeremonySpeechStageEndTicks != 0)
            {
                QueueCeremonySpeechInteraction(speaker, sCeremonySpeechPodium, definition);
            }

            // The delay is 0.10 during finale phases 1 and 2, 0.5 while practising, and 1
            // otherwise.
            ScheduleCeremonySpeechController(
                (sCeremonyFinalePhase == 1 || sCeremonyFinalePhase == 2) ? 0.10f :
                (currentlyPracticingSpeech ? 0.5f : 1f));
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Decides whether an interaction counts as podium use. CeremonyEulogy is always a match
        /// and CeremonyLeaveStand never is. Any other interaction matches when its interaction
        /// type, target type or definition type name contains one of the listed words, ignoring
        /// case.
        /// </summary>
        static bool CeremonyInteractionLooksLikePodiumUse(InteractionInstance interaction)
        {
            // This test runs before the null check, which is fine because the is operator is false
            // for null.
            if (interaction is CeremonyEulogy)
            {
                return true;
            }

            if (interaction == null || interaction is CeremonyLeaveStand)
            {
                return false;
            }

            try
            {
                string typeName = interaction.GetType() == null
                    ? ""
                    : (interaction.GetType().FullName ?? interaction.GetType().Name ?? "");

                string targetName = interaction.Target == null || interaction.Target.GetType() == null
                    ? ""
                    : (interaction.Target.GetType().FullName ?? interaction.Target.GetType().Name ?? "");

                string definitionName = interaction.InteractionDefinition == null ||
                                        interaction.InteractionDefinition.GetType() == null
                    ? ""
                    : (interaction.InteractionDefinition.GetType().FullName ??
                       interaction.InteractionDefinition.GetType().Name ?? "");

                // The three names are joined with spaces, so a keyword can match inside a single
                // name but not across the join. For example, a target type ending in "Podium"
                // matches even when the interaction type name does not.
                string text = typeName + " " + targetName + " " + definitionName;

                return text.IndexOf("Podium", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("Lectern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("Lecture", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("GiveSpeech", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("GiveLecture", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("PracticeSpeech", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The allow list for ceremony participants. The code returns true only for four cases: lot
        /// travel before the sim is seated, scooting on a seat at any time, being pushed before the
        /// sim is seated, or any interaction targeting the assigned seat. Everything else returns
        /// false, including when reading a type name throws.
        /// </summary>
        static bool IsCeremonyAllowedParticipantInteraction(
            Sim sim,
            InteractionInstance interaction,
            GameObject assignedSeat,
            Lot graveyard)
        {
            if (sim == null || interaction == null)
            {
                return false;
            }

            try
            {
                string typeName = interaction.GetType().FullName ?? interaction.GetType().Name ?? "";

                bool seated = false;

                if (assignedSeat != null)
                {
                    // The seated flag is computed only when a seat is assigned. With no seat it
                    // stays false, so travel and being pushed stay allowed for the whole ceremony.
                    seated = IsCeremonyFamilySeatedOn(sim, assignedSeat);
                }

                // Travel to the lot is allowed until the participant is seated.
                if (typeName.IndexOf("VisitCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 && !seated)
                {
                    return true;
                }

                if (typeName.IndexOf("Seating.Scoot", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                // Being pushed aside is allowed only before the seat is occupied.
                if (typeName.IndexOf("BePushed", StringComparison.OrdinalIgnoreCase) >= 0 && !seated)
                {
                    return true;
                }

                // Allow any interaction authored by the game for the assigned seat target.
                if (assignedSeat != null && object.ReferenceEquals(interaction.Target, assignedSeat))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Cancels every queued interaction, including the one currently running, that the allow
        /// list rejects. The sim released for the script is skipped entirely. Each step has its own
        /// try block, so a failure on one interaction does not stop the rest, and every rejected
        /// interaction is logged.
        /// </summary>
        static void CancelCeremonyForbiddenInteractions(Sim sim, GameObject assignedSeat, Lot graveyard)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null)
            {
                return;
            }

            if (sim.SimDescription != null && sim.SimDescription.SimDescriptionId == sCeremonyScriptReleasedSimId)
            {
                return;
            }

            try
            {
                // The loop walks the list returned by the snapshot helper rather than the live
                // queue.
                List<InteractionInstance> queue = CeremonyQueueSnapshot(sim);

                for (int i = 0; i < queue.Count; i++)
                {
                    InteractionInstance ii = queue[i];

                    if (ii == null)
                    {
                        continue;
                    }

                    if (IsCeremonyAllowedParticipantInteraction(sim, ii, assignedSeat, graveyard))
                    {
                        continue;
                    }

                    // This flag only records in the log whether the rejected interaction was the
                    // running one. Both queued and running interactions are cancelled the same
                    // way.
                    bool current = false;

                    try
                    {
                        current = object.ReferenceEquals(sim.CurrentInteraction, ii);
                    }
                    catch
                    {
                    }

                    string typeName = "unknown";

                    try
                    {
                        typeName = ii.GetType().FullName ?? ii.GetType().Name ?? "unknown";
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Must-run is cleared and player cancelling is allowed before the cancel
                        // call, so that even interactions flagged as must-run receive the cancel
                        // request.
                        ii.MustRun = false;
                    }
                    catch
                    {
                    }

                    try
                    {
                        ii.CancellableByPlayer = true;
                    }
                    catch
                    {
                    }

                    bool cancelled = false;

                    try
                    {
                        sim.InteractionQueue.CancelInteraction(ii, false);
                        // The cancelled flag means only that CancelInteraction returned without
                        // throwing.
                        cancelled = true;
                    }
                    catch
                    {
                    }

                    Log("CEREMONY_STRICT CANCEL simId=" +
                        (sim.SimDescription == null ? "0" : sim.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture)) +
                        " current=" + (current ? "1" : "0") +
                        " cancelled=" + (cancelled ? "1" : "0") +
                        " interaction=" + SafeName(typeName));
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_STRICT CANCEL", ex);
            }
        }

        /// <summary>
        /// Scans every sim in the world and acts only on those on the graveyard lot. Non-human sims
        /// are sent home. Humans inside the chapel room who are not the active speaker or an
        /// invitee have their social interactions cancelled, along with any queued interaction that
        /// looks like podium use. Humans elsewhere on the lot are left alone.
        /// </summary>
        static void EnforceCeremonyRoomRules(Lot graveyard)
        {
            if (graveyard == null)
            {
                return;
            }

            try
            {
                Sim[] sims = Queries.GetObjects<Sim>();

                if (sims == null)
                {
                    return;
                }

                for (int i = 0; i < sims.Length; i++)
                {
                    Sim guest = sims[i];

                    if (guest == null || guest.HasBeenDestroyed)
                    {
                        continue;
                    }

                    if (guest.LotCurrent != graveyard)
                    {
                        continue;
                    }

                    bool isHuman = false;

                    try
                    {
                        // If reading IsHuman throws, the sim stays non-human and is ejected as an
                        // animal.
                        isHuman = guest.IsHuman;
                    }
                    catch
                    {
                    }

                    // Pets are animal sims. They must not remain on the active ceremony lot.
                    if (!isHuman)
                    {
                        SendCeremonyGuestHome(guest, "animal-not-allowed");

                        Log("CEREMONY_ANIMAL EJECT sim=" + SafeName(guest.FullName));

                        continue;
                    }

                    bool insideChapel = false;

                    try
                    {
                        // A chapel room id of zero or less means no chapel is known. In that case
                        // no guest counts as inside, and no bystander cancelling happens.
                        insideChapel = sChapelRoomId > 0 && guest.RoomId == sChapelRoomId;
                    }
                    catch
                    {
                        insideChapel = false;
                    }

                    if (!insideChapel)
                    {
                        continue;
                    }

                    ulong guestId = 0;

                    try
                    {
                        if (guest.SimDescription != null)
                        {
                            guestId = guest.SimDescription.SimDescriptionId;
                        }
                    }
                    catch
                    {
                    }

                    // The hosted speaker is allowed.
                    if (guestId != 0 &&
                        guestId == sCeremonySpeechActiveSpeakerId)
                    {
                        continue;
                    }

                    // Invitees are managed by the ceremony itself.
                    if (guestId != 0 &&
                        sCeremonyFamilyIds.Contains(guestId))
                    {
                        continue;
                    }

                    // Remove normal social behavior from bystanders.
                    CancelCeremonySocialInteractions(guest);

                    try
                    {
                        // A failure anywhere in this podium scan is swallowed for this guest, and
                        // the outer loop goes on to the next sim.
                        List<InteractionInstance> queue = CeremonyQueueSnapshot(guest);

                        for (int q = 0; q < queue.Count; q++)
                        {
                            InteractionInstance ii = queue[q];

                            if (!CeremonyInteractionLooksLikePodiumUse(ii))
                            {
                                continue;
                            }

                            try
                            {
                                ii.MustRun = false;
                            }
                            catch
                            {
                            }

                            try
                            {
                                guest.InteractionQueue.CancelInteraction(ii, false);
                            }
                            catch
                            {
                            }

                            Log("CEREMONY_PODIUM CANCEL ambientSim=" + SafeName(guest.FullName));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_ROOM RULES", ex);
            }
        }

        /// <summary>
        /// Silences or restores a sim's phone and records in sCeremonyFamilyPhoneChanged whether a
        /// restore is owed. Silencing first tries to set one of the listed state members, and falls
        /// back to no-argument methods only if the phone was not already silent. Restoring acts
        /// only when the earlier silence recorded a change, and it removes the entry before acting.
        /// </summary>
        static void SetCeremonyPhoneSilent(Sim sim, bool silent)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null)
            {
                return;
            }

            ulong id = sim.SimDescription.SimDescriptionId;

            PhoneCell phone = null;

            try
            {
                phone = sim.Inventory == null ? null : sim.Inventory.Find<PhoneCell>();
            }
            catch
            {
            }

            // Without a phone nothing is recorded, so a later restore for this id finds no entry
            // and returns.
            if (phone == null)
            {
                Log("CEREMONY_PHONE SILENCE simId=" + id.ToString(CultureInfo.InvariantCulture) + " phone=missing");
                return;
            }

            if (silent)
            {
                // Silencing runs once per id while the entry exists. Repeated lock calls do not
                // read the state again or overwrite the first decision.
                if (sCeremonyFamilyPhoneChanged.ContainsKey(id))
                {
                    return;
                }

                object previousValue = ReadHierarchyMember(phone, new string[]
                {
                    "IsSilenced", "Silenced", "mSilenced", "mIsSilenced",
                    "IsSilent", "mIsSilent", "PhoneSilent", "mPhoneSilent",
                    "IsPhoneSilent", "mIsPhoneSilent"
                });

                // A missing member or a value that is not a bool counts as not silent.
                bool wasSilent = previousValue is bool && (bool)previousValue;

                bool memberChanged = WriteHierarchyMember(phone, true, new string[]
                {
                    "IsSilenced", "Silenced", "mSilenced", "mIsSilenced",
                    "IsSilent", "mIsSilent", "PhoneSilent", "mPhoneSilent",
                    "IsPhoneSilent", "mIsPhoneSilent"
                });

                bool methodChanged = false;

                if (!memberChanged && !wasSilent)
                {
                    methodChanged = TryInvokeCeremonyNoArg(phone, new string[]
                    {
                        "SilencePhone", "Silence", "SetSilent"
                    });
                }

                // If the phone was already silenced by the player, never mark it for restoration.
                sCeremonyFamilyPhoneChanged[id] = !wasSilent && (memberChanged || methodChanged);

                Log("CEREMONY_PHONE SILENCE simId=" + id.ToString(CultureInfo.InvariantCulture) +
                    " wasSilent=" + (wasSilent ? "1" : "0") +
                    " changed=" + (sCeremonyFamilyPhoneChanged[id] ? "1" : "0") +
                    " method=" + (memberChanged ? "member" :
                        methodChanged ? "method" : "interaction-block"));
                return;
            }

            bool changed;

            // No entry means this sim was never silenced by the ceremony, or its entry was already
            // consumed.
            if (!sCeremonyFamilyPhoneChanged.TryGetValue(id, out changed))
            {
                return;
            }

            sCeremonyFamilyPhoneChanged.Remove(id);

            if (!changed)
            {
                return;
            }

            bool memberRestored = WriteHierarchyMember(phone, false, new string[]
            {
                "IsSilenced", "Silenced", "mSilenced", "mIsSilenced",
                "IsSilent", "mIsSilent", "PhoneSilent", "mPhoneSilent",
                "IsPhoneSilent", "mIsPhoneSilent"
            });

            bool methodRestored = false;

            // The unsilence methods are tried only when no listed member could be written back to
            // false.
            if (!memberRestored)
            {
                methodRestored = TryInvokeCeremonyNoArg(phone, new string[]
                {
                    "UnsilencePhone", "Unsilence", "SetAudible"
                });
            }

            Log("CEREMONY_PHONE RESTORE simId=" + id.ToString(CultureInfo.InvariantCulture) +
                " method=" + (memberRestored ? "member" :
                    methodRestored ? "method" : "none"));
        }

        /// <summary>
        /// Locks a participant on the first call for each id by disabling autonomy, and records
        /// which call worked so the unlock can mirror it. Every call, not just the first, cancels
        /// autonomous interactions, silences the phone (this only acts once per id) and cancels
        /// phone interactions. The sim currently released for the script is not touched.
        /// </summary>
        static void LockCeremonyFamilyMember(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null)
            {
                return;
            }

            ulong id = sim.SimDescription.SimDescriptionId;

            if (id == sCeremonyScriptReleasedSimId)
            {
                return;
            }

            if (!sCeremonyFamilyAutonomyLock.ContainsKey(id))
            {
                // Modes: 3 is the Autonomy component's IncrementAutonomyDisabled, 4 is the Sim's
                // own IncrementAutonomyDisabled, 1 is the Sim's DisableAutonomousInteractions and
                // 2 is the component's DisableAutonomousInteractions. The first call that succeeds
                // wins.
                int mode = 0;
                object autonomy = ReadHierarchyMember(sim, new string[] { "Autonomy", "mAutonomy" });

                // Prefer the Autonomy component API; fall back to the Sim itself.
                if (TryInvokeCeremonyNoArg(autonomy,
                    new string[] { "IncrementAutonomyDisabled" }))
                {
                    mode = 3;
                }
                else if (TryInvokeCeremonyNoArg(sim,
                    new string[] { "IncrementAutonomyDisabled" }))
                {
                    mode = 4;
                }
                else if (TryInvokeCeremonyNoArg(sim,
                    new string[] { "DisableAutonomousInteractions" }))
                {
                    mode = 1;
                }
                else if (TryInvokeCeremonyNoArg(autonomy,
                    new string[] { "DisableAutonomousInteractions" }))
                {
                    mode = 2;
                }

                // Mode 0 is not stored. When no call worked, the next lock call for this id tries
                // all four again.
                if (mode != 0)
                {
                    sCeremonyFamilyAutonomyLock[id] = mode;
                }

                // The autonomy flag is read back only for the log, and it shows unknown when the
                // member is missing or not a bool.
                string disabled = "unknown";

                try
                {
                    object value = ReadHierarchyMember(autonomy,
                        new string[] { "AutonomyDisabled", "mAutonomyDisabled" });

                    if (value is bool)
                    {
                        disabled = ((bool)value) ? "1" : "0";
                    }
                }
                catch
                {
                }

                Log("CEREMONY_DISCIPLINE LOCK simId=" + id.ToString(CultureInfo.InvariantCulture) +
                    " mode=" + mode.ToString(CultureInfo.InvariantCulture) +
                    " autonomyDisabled=" + disabled);
            }

            // Cancel queued autonomous interactions.
            try
            {
                TryInvokeCeremonyNoArg(sim.InteractionQueue,
                    new string[] { "CancelAutonomousInteractions" });
            }
            catch
            {
            }

            SetCeremonyPhoneSilent(sim, true);

            // Cancel phone interactions for the invitee.
            CancelCeremonyPhoneInteractions(sim);
        }

        /// <summary>
        /// Keeps the speaker's needs held by delegating to the shared needs routine. The controller
        /// calls it on every pass.
        /// </summary>
        internal static void HoldCeremonyParticipantNeeds(Sim sim)
        {
            MaintainCeremonyParticipantNeeds(sim);
        }

        /// <summary>
        /// Undoes the lock for one id. Needs are released first, then autonomy is restored with the
        /// counterpart of the recorded mode, then the phone is restored. An id of zero does
        /// nothing.
        /// </summary>
        static void UnlockCeremonyFamilyMember(ulong id)
        {
            if (id == 0)
            {
                return;
            }

            ReleaseCeremonyNeeds(id);

            SimDescription description = FindCeremonyDescription(id);
            Sim sim = description == null ? null : description.CreatedSim;

            int mode;

            if (sCeremonyFamilyAutonomyLock.TryGetValue(id, out mode))
            {
                // The autonomy entry is removed even if the sim is not instantiated right now, and
                // in that case the autonomy change is not undone by this call or any later one.
                sCeremonyFamilyAutonomyLock.Remove(id);

                if (sim != null && !sim.HasBeenDestroyed)
                {
                    object autonomy = ReadHierarchyMember(sim, new string[] { "Autonomy", "mAutonomy" });

                    if (mode == 1)
                    {
                        TryInvokeCeremonyNoArg(sim,
                            new string[] { "EnableAutonomousInteractions" });
                    }
                    else if (mode == 2)
                    {
                        TryInvokeCeremonyNoArg(autonomy,
                            new string[] { "EnableAutonomousInteractions" });
                    }
                    else if (mode == 3)
                    {
                        TryInvokeCeremonyNoArg(autonomy,
                            new string[] { "DecrementAutonomyDisabled" });
                    }
                    else if (mode == 4)
                    {
                        TryInvokeCeremonyNoArg(sim,
                            new string[] { "DecrementAutonomyDisabled" });
                    }
                }
            }

            // The phone is restored only for an instantiated sim. Otherwise its phone entry stays
            // for a later call.
            if (sim != null && !sim.HasBeenDestroyed)
            {
                SetCeremonyPhoneSilent(sim, false);
            }

            Log("CEREMONY_DISCIPLINE UNLOCK simId=" + id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Hands one family member over to the speech script. There is a single released id, so
        /// releasing a new sim replaces the previous one. Seat holds are cancelled, the seat stage
        /// goes back to 0 with the current tick, and the seated flag is forgotten. Any pending seat
        /// hold is retired and the sit retry time is dropped, so seat enforcement does not pull the
        /// speaker back.
        /// </summary>
        internal static void ReleaseCeremonyFamilyMemberForScript(ulong id)
        {
            sCeremonyScriptReleasedSimId = id;

            SimDescription description = FindCeremonyDescription(id);
            Sim sim = description == null ? null : description.CreatedSim;

            // The sim may be null when not instantiated. In that case nothing is cancelled, but
            // the bookkeeping below is still reset.
            int cancelled = CancelCeremonySeatHold(sim);

            sCeremonyFamilySeatStage[id] = 0;
            sCeremonyFamilySeatStageAt[id] = SimClock.CurrentTicks;
            sCeremonyFamilyWasSeated.Remove(id);

            CeremonySeatHold pending;

            if (sCeremonyPendingOwners.TryGetValue(id, out pending) && pending != null)
            {
                pending.RetireForSpeech();
            }

            sCeremonyPendingOwners.Remove(id);
            sCeremonyFamilyNextSitRetryTicks.Remove(id);

            Log("CEREMONY_SCRIPT RELEASE simId=" + id.ToString(CultureInfo.InvariantCulture) +
                " holdCancelled=" + cancelled.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Ends the script release for a speaker. The released id is cleared only if it still names
        /// this sim, so returning a different id leaves the current release in place. The sim then
        /// gets a grief-check grace period and is queued to sit at its assigned seat again.
        /// </summary>
        internal static void ReturnCeremonyFamilyMemberAfterScript(ulong id)
        {
            if (sCeremonyScriptReleasedSimId == id)
            {
                sCeremonyScriptReleasedSimId = 0;

                CeremonySeatHold pending;

                if (sCeremonyPendingOwners.TryGetValue(id, out pending) && pending != null)
                {
                    pending.RetireForSpeech();
                }

                sCeremonyPendingOwners.Remove(id);
                sCeremonyFamilyNextSitRetryTicks.Remove(id);
            }

            // Give the returning speaker a grace window before the next grief check.
            try
            {
                // For example, returning at tick T sets the next grief check to T plus the tick
                // count of two game minutes. A conversion failure is ignored and leaves the old
                // value.
                sCeremonyFamilyNextGriefTicks[id] =
                    SimClock.CurrentTicks + SimClock.ConvertToTicks(2f, TimeUnit.Minutes);
            }
            catch
            {
            }

            SimDescription description = FindCeremonyDescription(id);
            Sim sim = description == null ? null : description.CreatedSim;

            if (sim != null && !sim.HasBeenDestroyed)
            {
                GameObject seat = null;
                sCeremonyFamilySeats.TryGetValue(id, out seat);

                // The seat stage is reset before queueing the sit, so seat tracking starts again
                // from stage 0 at the current tick.
                if (seat != null && !seat.HasBeenDestroyed)
                {
                    sCeremonyFamilySeatStage[id] = 0;
                    sCeremonyFamilySeatStageAt[id] = SimClock.CurrentTicks;
                    QueueCeremonyFamilySit(sim, seat);
                }
            }

            Log("CEREMONY_SCRIPT RETURN simId=" + id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Full teardown. Outfits are restored, the family controller is stopped and ceremony
        /// access is turned off before anyone is unlocked. Then every invitee loses seat holds and
        /// locks, the keeper is unlocked, the script release and sit retries are cleared, and all
        /// needs are released last.
        /// </summary>
        static void ReleaseAllCeremonyFamilyDiscipline(string reason)
        {
            RestoreAllCeremonyMourningOutfits(reason);
            StopCeremonyFamilyController();
            DeactivateCeremonyAccess();

            // The loop works from a local list built from the invitee set, not from the set
            // itself. A null set gives an empty list and a logged count of 0.
            List<ulong> ids = new List<ulong>();

            if (sCeremonyFamilyIds != null)
            {
                ids.AddRange(sCeremonyFamilyIds);
            }

            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i];

                SimDescription description = FindCeremonyDescription(id);
                Sim sim = description == null ? null : description.CreatedSim;

                CancelCeremonySeatHold(sim);
                UnlockCeremonyFamilyMember(id);
            }

            // The keeper is unlocked separately because it may not be in the invitee set. An id of
            // zero returns at once inside the unlock.
            UnlockCeremonyFamilyMember(sCemeteryKeeperSimId);

            sCeremonyScriptReleasedSimId = 0;

            try
            {
                sCeremonyFamilyNextSitRetryTicks.Clear();
            }
            catch
            {
            }

            Log("CEREMONY_DISCIPLINE RELEASE_ALL reason=" + SafeName(reason) +
                " count=" + ids.Count.ToString(CultureInfo.InvariantCulture));

            ReleaseAllCeremonyNeeds();
        }

        /// <summary>
        /// True only when the running interaction is a seat hold. A queued hold that has not
        /// started does not count, and a lookup that throws gives false.
        /// </summary>
        static bool CeremonySeatHoldRunning(Sim sim)
        {
            if (sim == null)
            {
                return false;
            }

            try
            {
                return sim.CurrentInteraction is CeremonySeatHold;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the seat holds in the queue snapshot, whether running or waiting. A failure
        /// partway returns the count reached so far.
        /// </summary>
        static int CeremonySeatHoldCount(Sim sim)
        {
            if (sim == null)
            {
                return 0;
            }

            int count = 0;

            try
            {
                List<InteractionInstance> queue = CeremonyQueueSnapshot(sim);

                for (int i = 0; i < queue.Count; i++)
                {
                    if (queue[i] is CeremonySeatHold)
                    {
                        count++;
                    }
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Counts queued interactions that target the given seat and whose type name contains Sit,
        /// ignoring case. The match is by substring, so any type name containing those letters
        /// counts.
        /// </summary>
        static int CeremonySitCount(Sim sim, GameObject seat)
        {
            if (sim == null || seat == null)
            {
                return 0;
            }

            int count = 0;

            try
            {
                List<InteractionInstance> queue = CeremonyQueueSnapshot(sim);

                for (int i = 0; i < queue.Count; i++)
                {
                    InteractionInstance ii = queue[i];

                    if (ii != null && object.ReferenceEquals(ii.Target, seat))
                    {
                        string typeName = ii.GetType().FullName ?? ii.GetType().Name;

                        if (typeName.IndexOf("Sit", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            count++;
                        }
                    }
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Cancels the same interactions that the sit count matches. The result counts only the
        /// cancel calls that did not throw.
        /// </summary>
        static int CancelCeremonySit(Sim sim, GameObject seat)
        {
            if (sim == null || seat == null || sim.InteractionQueue == null)
            {
                return 0;
            }

            int cancelled = 0;

            try
            {
                List<InteractionInstance> queue = CeremonyQueueSnapshot(sim);

                for (int i = 0; i < queue.Count; i++)
                {
                    InteractionInstance ii = queue[i];

                    if (ii == null || !object.ReferenceEquals(ii.Target, seat))
                    {
                        continue;
                    }

                    string typeName = ii.GetType().FullName ?? ii.GetType().Name;

                    if (typeName.IndexOf("Sit", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    try
                    {
                        ii.MustRun = false;
                    }
                    catch
                    {
                    }

                    try
                    {
                        ii.CancellableByPlayer = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        sim.InteractionQueue.CancelInteraction(ii, false);
                        cancelled++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return cancelled;
        }

        /// <summary>
        /// Cancels every seat hold in the sim's queue after clearing must-run and allowing player
        /// cancel. It returns how many cancel calls did not throw, and 0 for a null sim or queue.
        /// </summary>
        static int CancelCeremonySeatHold(Sim sim)
        {
            if (sim == null || sim.InteractionQueue == null)
            {
                return 0;
            }

            int cancelled = 0;

            try
            {
                List<InteractionInstance> queue = CeremonyQueueSnapshot(sim);

                for (int i = 0; i < queue.Count; i++)
                {
                    CeremonySeatHold hold = queue[i] as CeremonySeatHold;

                    if (hold != null)
                    {
                        try
                        {
                            hold.MustRun = false;
                        }
                        catch
                        {
                        }

                        try
                        {
                            hold.CancellableByPlayer = true;
                        }
                        catch
                        {
                        }

                        try
                        {
                            sim.InteractionQueue.CancelInteraction(hold, false);
                            cancelled++;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return cancelled;
        }
    }
}
