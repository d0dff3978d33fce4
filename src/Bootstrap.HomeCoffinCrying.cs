/*
 * Runs the home-mourning phase around a coffin on the active household's lot, then prepares and
 * plays the ceremony finale. MaintainHomeMourning is polled, throttled to about once per Sim
 * minute, and queues autonomous cries per Sim from the timers in sHomeMourningNextCryTicks.
 * RunHomeCoffinMourn resets the same timer after every cry. The introduction starts in
 * QueueHomeCoffinIntroduction, goes through an alarm, and ends in ShowHomeCoffinIntroduction,
 * which frames the coffin, shows a modal notice and revalidates before BeginHomeMourning. For the
 * finale, graves are prepared, the scene's objects are captured, then covered by sparks and fades,
 * then destroyed, with WaitForCeremonyFinaleView gating each camera shot on real elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Period (minutes) between two automatic cries at the home coffin.
        internal const float HomeMourningCryMinutes = 120f;

        /// <summary>
        /// Polled maintenance for home mourning, timed through the Begin/End token released in
        /// finally. When the coffin sits on the ceremony lot it only attaches the funeral mourn
        /// interactions and stops. Otherwise each pass re-adds the coffin's mourn interaction,
        /// retries a pending introduction, or queues autonomous cries for eligible household
        /// members.
        /// </summary>
        private static void MaintainHomeMourning()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin(
                "MaintainHomeMourning");
            try
            {
            if (sCoffinAtCeremonyLot)
            {
                AttachFuneralCoffinMournInteractions();
                return;
            }
            if (!sMourningActive || sCoffinAtCeremonyLot ||
                sMourningCoffin == null || sMourningCoffin.HasBeenDestroyed ||
                sAfterlifeWorldClosing)
            {
                return;
            }

            long now = SimClock.CurrentTicks;
            // Skips the pass while the next maintenance mark is ahead but at most one Sim minute
            // away. A mark further ahead than that, such as one left from an earlier clock, does
            // not block, and the mark is reset just below.
            if (now < sHomeMourningMaintenanceTicks &&
                sHomeMourningMaintenanceTicks - now <= SimClock.ConvertToTicks(
                    1f, TimeUnit.Minutes))
            {
                return;
            }
            sHomeMourningMaintenanceTicks = now + SimClock.ConvertToTicks(
                1f, TimeUnit.Minutes);
            ProtectHomeMourningDisplay();
            // Re-adding on every pass keeps the mourn option on the coffin even if something
            // cleared its interactions.
            AddInteraction(sMourningCoffin, HomeCoffinMourn.Singleton);
            // While the introduction is still pending, no cries are queued. The scheduler returns
            // early if an alarm already exists or the dialog is running, so calling it every
            // minute adds at most one alarm.
            if (sHomeCoffinIntroPending)
            {
                ScheduleHomeCoffinIntroduction();
                return;
            }
            // No automatic cries once the ceremony is ready or the mourning window has ended. The
            // window is zero until the introduction is confirmed, so nothing is queued before
            // then.
            if (sMourningReadyForCeremony || now >= sMourningEndTicks) return;

            Household family = Household.ActiveHousehold;
            // Only the household recorded at queue time, and only while its home lot is the lot
            // the coffin stands on.
            if (family == null || family.HouseholdId != sHomeMourningHouseholdId ||
                family.LotHome != sMourningCoffin.LotCurrent)
            {
                return;
            }
            foreach (Sim sim in family.Sims)
            {
                // Sims who are away, asleep, at work, in a rabbit hole or without a queue are
                // skipped, and their timers are left unchanged.
                if (!CanMournHomeCoffin(sim, sMourningCoffin) ||
                    sim.LotCurrent != family.LotHome || sim.IsSleeping ||
                    sim.IsAtWork || sim.SimInRabbitHolePosture ||
                    sim.InteractionQueue == null)
                {
                    continue;
                }
                ulong simId = sim.SimDescription.SimDescriptionId;
                // A Sim seen for the first time only gets a timer. With a 120-minute period, a Sim
                // first seen at time T gets its first automatic cry no earlier than T+120 minutes.
                if (!sHomeMourningNextCryTicks.TryGetValue(simId,
                    out long nextCry))
                {
                    // First maintenance tick only; the first automatic cry
                    // waits for one full cry period.
                    sHomeMourningNextCryTicks[simId] = now + SimClock.ConvertToTicks(
                        HomeMourningCryMinutes, TimeUnit.Minutes);
                    continue;
                }
                // Busy Sims keep their due timer, so they cry on the first idle pass after it
                // expires instead of waiting another full period.
                if (now < nextCry || sim.CurrentInteraction != null ||
                    sim.InteractionQueue.Count != 0)
                {
                    continue;
                }

                InteractionInstance auto = HomeCoffinMourn.Singleton.CreateInstance(
                    sMourningCoffin, sim,
                    new InteractionPriority(InteractionPriorityLevel.Autonomous),
                    true, true);
                // The queue is only tried when an instance was created. Success pushes the next
                // cry one full period away. Failure retries in 10 minutes, so a failed add at T is
                // tried again at T+10 minutes.
                bool queued = auto != null && sim.InteractionQueue.Add(auto);
                sHomeMourningNextCryTicks[simId] = now + SimClock.ConvertToTicks(
                    queued ? HomeMourningCryMinutes : 10f,
                    TimeUnit.Minutes);
                Log("HOME_MOURNING CRY_QUEUE sim=" + simId + ";queued=" +
                    (queued ? "1" : "0"));
            }
            }
            finally
            {
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Performs one cry at the coffin and returns true when it was played. Eligibility and the
        /// ceremony block are rechecked after routing and after turning, because state can change
        /// while the Sim moves. The Sim's next automatic cry is pushed a full period away, so a
        /// manual cry is not followed at once by an automatic one.
        /// </summary>
        internal static bool RunHomeCoffinMourn(Sim actor, GameObject coffin)
        {
            if (!CanMournHomeCoffin(actor, coffin) ||
                IsCoffinMournBlockedByCeremony(actor))
            {
                return false;
            }
            if (!actor.RouteToObjectRadialRange(coffin, 1f,
                3f) ||
                !CanMournHomeCoffin(actor, coffin) ||
                IsCoffinMournBlockedByCeremony(actor))
            {
                return false;
            }
            if (!actor.RouteTurnToFace(coffin.Position) ||
                IsCoffinMournBlockedByCeremony(actor))
            {
                return false;
            }
            ulong simId = actor.SimDescription.SimDescriptionId;
            // The timer map is created here when none exists, so a cry can record its timer even
            // before any introduction was queued.
            if (sHomeMourningNextCryTicks == null)
            {
                sHomeMourningNextCryTicks = new Dictionary<ulong, long>();
            }
            sHomeMourningNextCryTicks[simId] = SimClock.CurrentTicks +
                SimClock.ConvertToTicks(HomeMourningCryMinutes, TimeUnit.Minutes);
            // Children use the "c_" animation set and everyone else uses "a_".
            string prefix = actor.SimDescription.Child ? "c_" : "a_";
            // Set only after the start animation returns, so the stop clip in finally plays only
            // when a start actually played and the actor still exists.
            bool started = false;
            try
            {
                actor.PlaySoloAnimation(prefix + "react_cry_start", true);
                started = true;
                // The loop clip is skipped if the Sim lost eligibility, became blocked by the
                // ceremony or was asked to exit during the start clip. The stop clip still plays.
                if (CanMournHomeCoffin(actor, coffin) && !IsCoffinMournBlockedByCeremony(actor) &&
                    !actor.HasExitReason(ExitReason.Default))
                {
                    actor.PlaySoloAnimation(prefix + "react_cry_loop", true);
                }
                Log("HOME_MOURNING CRY sim=" + simId +
                    ";manual-or-owned-auto=1");
                return true;
            }
            finally
            {
                if (started && !actor.HasBeenDestroyed)
                {
                    actor.PlaySoloAnimation(prefix + "react_cry_stop", true);
                }
            }
        }

        private static void StopHomeCoffinIntroductionAlarm()
        {
            // The field is cleared before RemoveAlarm, so a failing removal is only logged and
            // still leaves no stale handle to block rescheduling.
            if (sHomeCoffinIntroAlarm == AlarmHandle.kInvalidHandle) return;
            AlarmHandle handle = sHomeCoffinIntroAlarm;
            sHomeCoffinIntroAlarm = AlarmHandle.kInvalidHandle;
            try
            {
                AlarmManager.Global.RemoveAlarm(handle);
            }
            catch (Exception ex)
            {
                LogException("HOME_COFFIN_INTRO ALARM_RELEASE", ex);
            }
        }

        private static void ResetHomeCoffinIntroduction()
        {
            StopHomeCoffinIntroductionAlarm();
            sHomeCoffinIntroPending = false;
            sHomeCoffinIntroRunning = false;
        }

        /// <summary>
        /// Starts a fresh introduction for the given household. Every timer, the per-Sim cry map
        /// and the maintenance mark are cleared. The mourning end is zero until the player
        /// confirms, and the next maintenance pass runs immediately because its mark is zero.
        /// </summary>
        private static void QueueHomeCoffinIntroduction(Household family)
        {
            ResetHomeCoffinIntroduction();
            StopHomeMourningAlarm();
            sHomeMourningHouseholdId = family.HouseholdId;
            sHomeMourningBeganTicks = sMourningEndTicks = 0L;
            sHomeMourningRevision = 2;
            sHomeMourningNextCryTicks = new Dictionary<ulong, long>();
            sHomeMourningMaintenanceTicks = 0L;
            sHomeCoffinIntroPending = true;
            AddInteraction(sMourningCoffin, HomeCoffinMourn.Singleton);
            ScheduleHomeCoffinIntroduction();
        }

        /// <summary>
        /// Adds a short one-shot alarm, 0.1 Sim minutes, that shows the introduction. It is skipped
        /// when the world is closing, when nothing is pending, when an alarm or dialog is already
        /// active, when the mourning state no longer fits, or outside live mode. The alarm is never
        /// persisted, so a save does not carry it. A pending flag left over from a save is picked
        /// up again by MaintainHomeMourning.
        /// </summary>
        private static void ScheduleHomeCoffinIntroduction()
        {
            if (sAfterlifeWorldClosing || !sHomeCoffinIntroPending || sHomeCoffinIntroRunning || !sMourningActive ||
                sCoffinAtCeremonyLot || sMourningReadyForCeremony ||
                sMourningCoffin == null || sMourningCoffin.HasBeenDestroyed ||
                sHomeCoffinIntroAlarm != AlarmHandle.kInvalidHandle ||
                !GameStates.IsLiveState)
            {
                return;
            }
            Household family = Household.ActiveHousehold;
            if (family == null || family.HouseholdId != sHomeMourningHouseholdId)
            {
                return;
            }
            try
            {
                sHomeCoffinIntroAlarm =
                    AlarmManager.Global.AddAlarm(0.1f,
                    TimeUnit.Minutes, ShowHomeCoffinIntroduction,
                    "Afterlife home coffin introduction",
                    AlarmType.NeverPersisted, null);
            }
            catch (Exception ex)
            {
                LogException("HOME_COFFIN_INTRO SCHEDULE", ex);
            }
        }

        /// <summary>
        /// Single revalidation used around each yield of the introduction: the given coffin must
        /// still be the pending mourning coffin of the recorded active household, in live mode and
        /// not during world compositing.
        /// </summary>
        private static bool IsHomeCoffinIntroductionCurrent(GameObject coffin)
        {
            Household family = Household.ActiveHousehold;
            return !sAfterlifeWorldClosing && sHomeCoffinIntroPending && sMourningActive &&
                   !sCoffinAtCeremonyLot && !sMourningReadyForCeremony && coffin != null &&
                   sMourningCoffin == coffin && !coffin.HasBeenDestroyed &&
                   !World.sIsCompositing && GameStates.IsLiveState && family != null &&
                   family.HouseholdId == sHomeMourningHouseholdId;
        }

        /// <summary>
        /// Frames the coffin before the notice appears. The loop makes at most two tries and stops
        /// early once the camera target lands within one unit of the coffin.
        /// </summary>
        private static void FocusHomeCoffinCamera(GameObject coffin)
        {
            // The first attempt can still be briefly suppressed by the active
            // zone/camera state. Retry once only while this exact pending event
            // remains current.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                if (!IsHomeCoffinIntroductionCurrent(coffin)) return;
                // Map view, the Sim lock, tethering and any running lerp are all released first,
                // so the explicit position set below is not overridden.
                if (Sims3.SimIFace.CameraController.IsMapViewModeEnabled())
                {
                    Sims3.SimIFace.CameraController.DisableMapViewMode();
                }
                Camera.UnlockFromSim();
                Sims3.SimIFace.CameraController.Unlock();
                Sims3.SimIFace.CameraController.Untether();
                Sims3.SimIFace.CameraController.FinishTimeLerp();
                Lot lot = coffin.LotCurrent;
                if (lot != null)
                {
                    // Shows the coffin's floor so it is not hidden under upper levels.
                    World.LotSetDisplayLevel(lot.LotId, coffin.Level);
                }
                Vector3 center = coffin.Position + new Vector3(0f, 0.15f, 0f);
                Vector3 forward = coffin.ForwardVector;
                // Only the horizontal part of the forward vector is used. A near-vertical or zero
                // vector falls back to +Z, and anything else is scaled to unit length.
                double forwardLength = Math.Sqrt(forward.x * forward.x + forward.z * forward.z);
                if (forwardLength < 0.001)
                {
                    forward = new Vector3(0f, 0f, 1f);
                }
                else
                {
                    forward *= (float)(1d / forwardLength);
                }
                // Front-and-side three-quarter view with enough distance to
                // show the ensemble.  The target remains locked to the coffin.
                Vector3 position = center +
                    new Vector3((forward.x + forward.z) * 2.5f,
                        4.21f,
                        (forward.z - forward.x) * 2.5f);
                // The offset is forward plus the side vector (z, -x), each scaled by 2.5, and
                // raised 4.21. For forward (0,0,1) the camera sits at center + (2.5, 4.21, 2.5), a
                // diagonal about 3.54 units out horizontally, looking at a point 0.15 above the
                // coffin.
                Sims3.SimIFace.CameraController.SetPositionAndTarget(position, center);
                // Yields one tick so the controller applies the move before its target is read
                // back. The introduction is then rechecked because the world may have changed
                // during the yield.
                Simulator.Sleep(1u);
                if (!IsHomeCoffinIntroductionCurrent(coffin))
                {
                    return;
                }
                Vector3 actualTarget = Sims3.SimIFace.CameraController.GetTarget();
                Vector3 targetError = actualTarget - center;
                float targetErrorSquared = targetError.x * targetError.x +
                    targetError.y * targetError.y + targetError.z * targetError.z;
                Log("HOME_COFFIN_INTRO CAMERA attempt=" + attempt.ToString(
                    CultureInfo.InvariantCulture) + " target=" + center.ToString() +
                    " actual=" + actualTarget.ToString() + " errorSquared=" +
                    targetErrorSquared.ToString(CultureInfo.InvariantCulture) +
                    " level=" + coffin.Level.ToString(CultureInfo.InvariantCulture));
                // A squared error of at most 1 means the target is within one unit of the coffin,
                // so no retry is needed.
                if (targetErrorSquared <= 1f) return;
            }
        }

        // A normal alarm can run an arbitrary number of Sim ticks after the
        // user accepts/closes this modal notice.  Revalidate the state before
        // beginning home mourning.
        private static void ShowHomeCoffinIntroduction()
        {
            // The alarm has fired, so its handle is dropped first. That lets every early return
            // below leave scheduling free to add a new alarm.
            sHomeCoffinIntroAlarm = AlarmHandle.kInvalidHandle;
            if (sAfterlifeWorldClosing || !sHomeCoffinIntroPending || sHomeCoffinIntroRunning || !sMourningActive ||
                sCoffinAtCeremonyLot || sMourningReadyForCeremony ||
                sMourningCoffin == null || sMourningCoffin.HasBeenDestroyed ||
                World.sIsCompositing || !GameStates.IsLiveState)
            {
                return;
            }
            Household family = Household.ActiveHousehold;
            if (family == null || family.HouseholdId != sHomeMourningHouseholdId) return;
            GameObject coffin = sMourningCoffin;
            // Marks the dialog as running so the per-minute scheduler cannot add a second alarm
            // while the modal notice is open. The flag is cleared in finally.
            sHomeCoffinIntroRunning = true;
            try
            {
                try
                {
                    // Bring the coffin into view before the notice is shown.
                    FocusHomeCoffinCamera(coffin);
                }
                catch (ResetException)
                {
                    // ResetException is rethrown so script resets are never swallowed. Any other
                    // camera failure is only logged, and the notice is still shown.
                    throw;
                }
                catch (Exception ex)
                {
                    LogException("HOME_COFFIN_INTRO CAMERA", ex);
                }
                if (!IsHomeCoffinIntroductionCurrent(coffin)) return;
                // The dialog pauses the simulator and blocks until the player closes it. The state
                // is therefore checked again right after it returns.
                SimpleMessageDialog.Show(
                    AfterlifeText.Player("Время побыть рядом", "Time to Be Together"),
                    AfterlifeText.Player("Дайте себе время побыть рядом и попрощаться с ",
                        "Give yourself time to be close and say goodbye to ") +
                    sMourningDeceasedName + ".\n\n" +
                    AfterlifeText.Player(
                        "Через 48 игровых часов можно будет организовать церемонию прощания.",
                        "You will be able to arrange a farewell ceremony in 48 Sim hours."),
                    ModalDialog.PauseMode.PauseSimulator);
                if (sAfterlifeWorldClosing || !sHomeCoffinIntroPending || !sMourningActive ||
                    sMourningCoffin != coffin || coffin.HasBeenDestroyed ||
                    sCoffinAtCeremonyLot)
                {
                    return;
                }
                // Clearing the pending flag before BeginHomeMourning stops MaintainHomeMourning
                // from rescheduling the introduction, and lets automatic crying start on later
                // passes.
                sHomeCoffinIntroPending = false;
                BeginHomeMourning(family);
                int buffRecipients = ApplyMourningDaysBuff(family, sMourningDeceasedSimId);
                Log("HOME_COFFIN_INTRO CONFIRMED endTicks=" + sMourningEndTicks.ToString(
                    CultureInfo.InvariantCulture) + " durationHours=48" +
                    " buffRecipients=" + buffRecipients.ToString(CultureInfo.InvariantCulture));
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogException("HOME_COFFIN_INTRO SHOW", ex);
            }
            finally
            {
                sHomeCoffinIntroRunning = false;
            }
        }

        private static void CaptureCeremonyStandPoint(Sim speaker)
        {
            // The first speaker position wins. Later calls leave the stand point unchanged while
            // the flag is set.
            if (sCeremonyStandPointSet || speaker == null) return;
            sCeremonyStandPoint = speaker.Position;
            sCeremonyStandForward = NormalizeHorizontalForward(speaker.ForwardVector);
            sCeremonyStandPointSet = true;
        }

        /// <summary>
        /// Records a placed decoration once per object. A decoration placed during winter starts
        /// unarmed, so it survives that winter. It is armed by the first maintenance pass outside
        /// winter.
        /// </summary>
        private static void TrackFuneralDecoration(Urnstone grave, GameObject obj)
        {
            foreach (FuneralDecorationRecord existing in sFuneralDecorations)
            {
                if (existing != null && existing.Object == obj) return;
            }
            FuneralDecorationRecord record = new FuneralDecorationRecord();
            record.Grave = grave;
            record.Object = obj;
            record.WinterArmed = !IsCurrentSeason("Winter");
            sFuneralDecorations.Add(record);
        }

        /// <summary>
        /// True for a tracked decoration that is not armed yet. Untracked objects return false.
        /// </summary>
        private static bool KeepNewWinterFuneralDecoration(GameObject obj)
        {
            foreach (FuneralDecorationRecord record in sFuneralDecorations)
            {
                if (record != null && record.Object == obj) return !record.WinterArmed;
            }
            return false;
        }

        /// <summary>
        /// Prunes dead records and, in winter, destroys armed decorations whose grave is not one of
        /// the ceremony finale graves. Outside winter it only arms records.
        /// </summary>
        private static void MaintainFuneralDecorations()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin(
                "MaintainFuneralDecorations");
            try
            {
            if (sFuneralDecorations.Count == 0) return;
            bool winter = IsCurrentSeason("Winter");
            // Walking backward lets RemoveAt drop entries without skipping the next one.
            for (int i = sFuneralDecorations.Count - 1; i >= 0; i--)
            {
                FuneralDecorationRecord record = sFuneralDecorations[i];
                if (record == null || record.Object == null ||
                    record.Object.HasBeenDestroyed)
                {
                    sFuneralDecorations.RemoveAt(i);
                }
                else if (!winter)
                {
                    record.WinterArmed = true;
                }
                else if (record.WinterArmed && !sCeremonyFinaleGraves.Contains(record.Grave))
                {
                    try
                    {
                        record.Object.Destroy();
                        // The record is dropped only when the destroy really took effect.
                        // Otherwise it stays and is tried again on the next winter pass.
                        if (record.Object.HasBeenDestroyed) sFuneralDecorations.RemoveAt(i);
                    }
                    catch (ResetException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogException("CEREMONY_DECOR WINTER", ex);
                    }
                }
            }
            }
            finally
            {
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Returns the first non-grave, non-Sim object on the grave's lot that lies within 0.1
        /// units of the point (squared 0.01) and whose resource falls in the given replace group.
        /// </summary>
        private static GameObject FindFuneralDecorationAt(Urnstone grave,
            Vector3 point, int group, ulong instance)
        {
            Lot lot = grave.LotCurrent;
            if (lot == null) return null;
            GameObject[] objects = lot.GetObjects<GameObject>();
            if (objects == null) return null;
            foreach (GameObject obj in objects)
            {
                if (obj == null || obj.HasBeenDestroyed || obj is Urnstone || obj is Sim) continue;
                Vector3 delta = obj.Position - point;
                if (delta.LengthSqr() > 0.01f) continue;
                ulong type;
                string resource;
                if (!TryGetObjectResourceInstance(obj, out type, out resource)) continue;
                if (IsGraveDecorationInReplaceGroup(type, group, instance)) return obj;
            }
            return null;
        }

        /// <summary>
        /// Makes sure each buried Sim has a real grave on the city cemetery with a portrait and the
        /// three decorations. The burial list takes up to three distinct dead from the funeral
        /// members, falling back to the mourning deceased. On failure detail names the reason and
        /// false is returned. The callees also overwrite detail along the way.
        /// </summary>
        private static bool PrepareCeremonyGraves(out string detail)
        {
            detail = "";
            Lot cemetery;
            string error;
            if (!TryFindCityGraveyard(out cemetery, out error) || cemetery == null)
            {
                detail = "cemetery-unavailable";
                return false;
            }
            List<SimDescription> burial = new List<SimDescription>();
            foreach (FuneralMember member in sFuneralMembers)
            {
                if (member != null && member.Dead != null && !burial.Contains(member.Dead) &&
                    burial.Count < 3)
                {
                    burial.Add(member.Dead);
                }
            }
            if (burial.Count == 0)
            {
                SimDescription deceasedDescription = FindCeremonyDescription(sMourningDeceasedSimId);
                if (deceasedDescription != null) burial.Add(deceasedDescription);
            }
            if (burial.Count == 0)
            {
                detail = "deceased-unavailable";
                return false;
            }
            sCeremonyFinaleGraves.Clear();
            foreach (SimDescription description in burial)
            {
                // A grave that is missing, destroyed, out of the world or on another lot is buried
                // again and looked up once more. The result must then match the Sim's description
                // id.
                Urnstone grave = FindRealUrnstoneForSim(description, out detail);
                if (grave == null || grave.HasBeenDestroyed || !grave.InWorld ||
                    grave.LotCurrent != cemetery)
                {
                    if (!TryBuryRealUrnstone(description, true, out detail)) return false;
                    grave = FindRealUrnstoneForSim(description, out detail);
                }
                if (grave == null || grave.HasBeenDestroyed || !grave.InWorld ||
                    grave.LotCurrent != cemetery || grave.DeadSimsDescription == null ||
                    grave.DeadSimsDescription.SimDescriptionId != description.SimDescriptionId)
                {
                    detail = "real-grave-unavailable";
                    return false;
                }
                sCeremonyFinaleGraves.Add(grave);
                if (!TryEnsureAutomaticGravePortrait(grave, "ceremony-finale",
                    out detail)) return false;
                // All three decorations must succeed. The first failure stops preparation, with
                // that call's reason left in detail.
                if (!TryPlaceGraveDecorationCore(null, grave, FuneralWreath, false,
                    0, "Венок", 0, 2, true, out detail) ||
                    !TryPlaceGraveDecorationCore(null, grave, FuneralVase2, false,
                        0, "Цветы", 0, 3, true,
                        out detail) ||
                    !TryPlaceGraveDecorationCore(null, grave, PearlescentCandleInstance, true,
                        0, "Свеча", -1, 1, true, out detail))
                    return false;
                // Checked after each grave, so a ceremony that was closed or ended during
                // preparation stops the loop.
                if (sAfterlifeWorldClosing || !sMourningActive || !sCeremonyStarted)
                {
                    return false;
                }
            }
            Log("CEREMONY_FINALE GRAVES_READY count=" +
                sCeremonyFinaleGraves.Count.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Rebuilds the finale ownership list from the non-preview bodies, every funeral coffin,
        /// the mourning coffin and all funeral tables. The Contains checks keep each object listed
        /// once.
        /// </summary>
        private static void CaptureCeremonyFinaleScene()
        {
            sCeremonyFinaleOwned.Clear();
            sCeremonyFinaleCenters.Clear();
            sCeremonyFinaleForwards.Clear();
            foreach (CoffinBodyBinding binding in sCoffinBodies)
            {
                if (binding != null && !binding.Preview && binding.Body != null)
                {
                    sCeremonyFinaleOwned.Add(binding.Body);
                }
            }
            foreach (GameObject coffin in sFuneralCoffins)
            {
                CaptureCeremonyFinaleCoffin(coffin);
            }
            CaptureCeremonyFinaleCoffin(sMourningCoffin);
            // The funeral tables belong to the finale scene as well.
            foreach (GameObject table in sFuneralTables)
            {
                if (table != null && !table.HasBeenDestroyed &&
                    !sCeremonyFinaleOwned.Contains(table))
                {
                    sCeremonyFinaleOwned.Add(table);
                }
            }
            if (sMourningTable != null && !sMourningTable.HasBeenDestroyed &&
                !sCeremonyFinaleOwned.Contains(sMourningTable))
            {
                sCeremonyFinaleOwned.Add(sMourningTable);
            }
        }

        private static void CaptureCeremonyFinaleCoffin(GameObject coffin)
        {
            if (coffin == null || coffin.HasBeenDestroyed || sCeremonyFinaleOwned.Contains(coffin))
            {
                return;
            }
            sCeremonyFinaleOwned.Add(coffin);
            // Centers and forwards are parallel lists capped at three entries. Coffins past the
            // third are still owned, so they fade and are removed, but they get no cover sparks.
            // Each center is raised 0.65.
            if (sCeremonyFinaleCenters.Count >= 3) return;
            sCeremonyFinaleCenters.Add(coffin.Position + new Vector3(0f, 0.65f, 0f));
            sCeremonyFinaleForwards.Add(NormalizeHorizontalForward(coffin.ForwardVector));
        }

        /// <summary>
        /// Creates a one-shot, auto-destroying effect at the point and keeps it in
        /// sCeremonyFinaleEffects so it can be stopped later. A failed start disposes the partly
        /// set-up effect, then returns false or rethrows a reset.
        /// </summary>
        private static bool StartCeremonyCoverEffect(string name, Vector3 point,
            Vector3 forward, float scale)
        {
            VisualEffect effect = null;
            try
            {
                effect = VisualEffect.Create(name);
                if (effect == null) return false;
                effect.SetPosAndOrient(point, new Vector3(1f, 0f, 0f),
                    new Vector3(0f, 0f, 1f));
                effect.SetNeverHide(true);
                effect.SetAutoDestroy(true);
                effect.SetEffectLifeScale(1.6f);
                effect.SetFloatParams(2, new float[] { scale });
                effect.SubmitOneShotEffect(VisualEffect.TransitionType.SoftTransition);
                sCeremonyFinaleEffects.Add(effect);
                return true;
            }
            catch (ResetException)
            {
                if (effect != null) effect.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                if (effect != null) effect.Dispose();
                LogException("CEREMONY_FINALE FX", ex);
                return false;
            }
        }

        /// <summary>
        /// Clears any earlier effects first, then places two sparks per captured coffin at ±0.65
        /// along the side vector. For forward (0,0,1) the side is (1,0,0), giving points at center
        /// ± (0.65,0,0). Every owned object then fades to zero opacity, and the start time is
        /// stamped in real UTC ticks. The return is true even when no effect could start, leaving
        /// the fade on its own.
        /// </summary>
        private static bool StartCeremonyFinaleEffects()
        {
            StopCeremonyFinaleEffects(true);
            for (int graveIndex = 0; graveIndex < sCeremonyFinaleCenters.Count; graveIndex++)
            {
                Vector3 coffinCenter = sCeremonyFinaleCenters[graveIndex];
                Vector3 forward = sCeremonyFinaleForwards[graveIndex];
                Vector3 side = new Vector3(forward.z, 0f, -forward.x);
                for (int sideSign = -1; sideSign <= 1; sideSign += 2)
                {
                    StartCeremonyCoverEffect("ep6GenieLotSparks_main",
                        coffinCenter + side * (sideSign * 0.65f), forward, 0.75f);
                }
            }
            if (sCeremonyFinaleEffects.Count == 0)
            {
                Log("CEREMONY_FINALE FX_UNAVAILABLE native-fade-only=1");
            }
            foreach (GameObject obj in sCeremonyFinaleOwned)
            {
                if (obj != null && !obj.HasBeenDestroyed)
                    obj.SetOpacity(0f, 2.4f);
            }
            sCeremonyFinaleRealAt = DateTime.UtcNow.Ticks;
            PlayCeremonyFinaleSound();
            Log("CEREMONY_FINALE COVER_STARTED coffins=" +
                sCeremonyFinaleCenters.Count.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        private static void StopCeremonyFinaleEffects(bool immediate)
        {
            // An immediate stop uses a hard transition and disposes each effect. A soft stop
            // leaves disposal to the auto-destroy set at creation. The list is cleared in both
            // cases.
            foreach (VisualEffect effect in sCeremonyFinaleEffects)
            {
                if (effect == null) continue;
                try
                {
                    effect.Stop(immediate ?
                        VisualEffect.TransitionType.HardTransition :
                        VisualEffect.TransitionType.SoftTransition);
                    if (immediate) effect.Dispose();
                }
                catch (Exception ex)
                {
                    LogException("CEREMONY_FINALE FX_STOP", ex);
                }
            }
            sCeremonyFinaleEffects.Clear();
        }

        /// <summary>
        /// Destroys the mourning display and every owned object. Returns false if any object still
        /// exists afterwards, including one whose Destroy threw and was only logged.
        /// </summary>
        private static bool RemoveCoveredCeremonyScene()
        {
            DestroyMourningDisplay("ceremony-covered-finale");
            bool removed = true;
            foreach (GameObject obj in sCeremonyFinaleOwned)
            {
                if (obj == null || obj.HasBeenDestroyed) continue;
                try { obj.Destroy(); }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogException("CEREMONY_FINALE REMOVE", ex);
                }
                if (!obj.HasBeenDestroyed) removed = false;
            }
            return removed;
        }

        private static void ResetCeremonyFinaleView()
        {
            sCeremonyFinaleViewKind = 0;
            sCeremonyFinaleViewObject = null;
            sCeremonyFinaleViewAt = sCeremonyFinaleMessageAt = 0L;
        }

        private static Urnstone FirstCeremonyFinaleGrave()
        {
            foreach (Urnstone grave in sCeremonyFinaleGraves)
            {
                if (grave != null && !grave.HasBeenDestroyed) return grave;
            }
            return null;
        }

        /// <summary>
        /// Prefers the mourning coffin while it is in the world, then the first live funeral
        /// coffin.
        /// </summary>
        private static GameObject FirstCeremonyFinaleCoffin()
        {
            if (sMourningCoffin != null && !sMourningCoffin.HasBeenDestroyed &&
                sMourningCoffin.InWorld)
            {
                return sMourningCoffin;
            }
            foreach (GameObject coffin in sFuneralCoffins)
            {
                if (coffin != null && !coffin.HasBeenDestroyed && coffin.InWorld)
                    return coffin;
            }
            return null;
        }

        /// <summary>
        /// Polled gate for a finale camera shot. It returns true only after the camera has stayed
        /// on this focus for at least 2.5 s of real time for a grave or 4 s for a coffin. A new
        /// kind, a new object, a missing stamp or a target drift above one unit refocuses the
        /// camera, stamps the time and returns false.
        /// </summary>
        private static bool WaitForCeremonyFinaleView(GameObject focus, bool graveView)
        {
            if (!CeremonyCameraCurrent() ||
                World.sIsCompositing || !GameStates.IsLiveState || focus == null ||
                focus.HasBeenDestroyed)
            {
                return false;
            }
            int kind = graveView ? 2 : 1;
            Vector3 center = focus.Position + new Vector3(0f,
                graveView ? 0.45f : 0.65f, 0f);
            if (sCeremonyFinaleViewKind != kind || sCeremonyFinaleViewObject != focus ||
                sCeremonyFinaleViewAt == 0L ||
                (Sims3.SimIFace.CameraController.GetTarget() - center).LengthSqr() > 1f)
            {
                sCeremonyFinaleViewKind = kind;
                sCeremonyFinaleViewObject = focus;
                // The stamp is cleared before focusing, so an interrupted focus never leaves an
                // old settle time behind.
                sCeremonyFinaleViewAt = 0L;
                FocusCeremonyFinaleCamera(focus, graveView);
                // After focusing, the ceremony camera and the view record are checked again. If
                // either changed, nothing is stamped and the next poll starts over.
                if (!CeremonyCameraCurrent() || focus.HasBeenDestroyed ||
                    sCeremonyFinaleViewKind != kind || sCeremonyFinaleViewObject != focus)
                {
                    return false;
                }
                sCeremonyFinaleViewAt = DateTime.UtcNow.Ticks;
                Log("CEREMONY_FINALE VIEW_SETTLE kind=" + (graveView ? "grave" : "coffin") +
                    " minimumRealMs=" +
                    (graveView ? "2500" : "4000"));
                return false;
            }
            long realNowTicks = DateTime.UtcNow.Ticks;
            // A real clock that moved backward restarts the wait from now instead of producing a
            // negative elapsed time.
            if (realNowTicks < sCeremonyFinaleViewAt)
            {
                sCeremonyFinaleViewAt = realNowTicks;
                return false;
            }
            // Milliseconds times 10000 gives DateTime ticks of 100 ns. A grave view therefore
            // needs 25,000,000 ticks, which is 2.5 s.
            return realNowTicks - sCeremonyFinaleViewAt >=
                ((graveView ? 2500L : 4000L) * 10000L);
        }

        private static bool CeremonyCameraCurrent()
        {
            // True only while the world is open, mourning is active, the ceremony has started and
            // the finale phase is positive.
            return !sAfterlifeWorldClosing && sMourningActive && sCeremonyStarted && sCeremonyFinalePhase > 0;
        }
    }
}
