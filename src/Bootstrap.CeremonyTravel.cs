/*
 * Runs the farewell-ceremony flow from the phone call to the chapel. The phone-call callbacks move
 * the camera to the caller, reset the call flags and queue the coffin delivery.
 * FinishCeremonyDeliveryAfterPhone moves the coffin to the graveyard and schedules the noon
 * ceremony, but only while its generation and owner still match the active mourning. Bench
 * discovery scans the graveyard lot for multi-seat sittables near the coffin, keeps the eight
 * nearest and caches them for fifteen sim minutes. Queue snapshots, read through reflection, drive
 * family travel, the duplicate checks, and the cancelling of phone and social interactions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.UI;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.InteractionsShared;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Seating;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Both call flags are cleared by every phone callback in this file.
        /// sCeremonyCallInProgress is true only between the start callback and the abort or finish
        /// callback.
        /// </summary>
        private static bool sCeremonyCallQueued;
        private static bool sCeremonyCallInProgress;
        /// <summary>
        /// Lot id and expiry tick of sCeremonyBenchCache. The cache is reused only while this id
        /// equals sChapelRoomLotId and the current tick is below the expiry.
        /// </summary>
        private static ulong sCeremonyBenchCacheLotId;
        private static long sCeremonyBenchCacheUntil;

        /// <summary>
        /// Frames the camera on the calling Sim. It does nothing if the Sim is gone or the
        /// afterlife world is closing.
        /// </summary>
        private static void FocusCeremonyCaller(Sim actor)
        {
            if (actor == null || actor.HasBeenDestroyed || sAfterlifeWorldClosing)
            {
                return;
            }

            try
            {
                // Map view is left first, so the explicit position set below applies to the normal
                // camera.
                if (CameraController.IsMapViewModeEnabled())
                {
                    CameraController.DisableMapViewMode();
                }

                // The camera is released from any sim lock, lock, tether and pending time lerp, so
                // none of them can pull it away from the position set below.
                Camera.UnlockFromSim();
                CameraController.Unlock();
                CameraController.Untether();
                CameraController.FinishTimeLerp();

                if (actor.LotCurrent != null)
                {
                    // Shows the floor the actor stands on, so a caller on an upper level is not
                    // hidden by the display level.
                    World.LotSetDisplayLevel(actor.LotCurrent.LotId, actor.Level);
                }

                // The camera aims at about chest height, 1.1 units above the Sim's position.
                Vector3 target = actor.Position + new Vector3(0f, 1.1f, 0f);
                Vector3 forward = NormalizeHorizontalForward(actor.ForwardVector);
                // The eye offset is the horizontal forward turned 45 degrees and scaled by 3, then
                // lifted by 2. For a forward of (1,0,0) the offset is (3, 2, -3), about 4.24 units
                // out on the ground plane.
                Vector3 eye = target + new Vector3((forward.x + forward.z) * 3f, 2.0f, (forward.z - forward.x) * 3f);
                CameraController.SetPositionAndTarget(eye, target);
                Log("CEREMONY_CALL CAMERA actor=" + SafeName(actor.FullName));
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_CALL CAMERA", ex);
            }
        }

        /// <summary>
        /// The camera moves before the flags change. The queued flag drops and the in-progress flag
        /// rises, so a call now counts as running.
        /// </summary>
        internal static void OnCeremonyPhoneCallStarted(Sim actor)
        {
            FocusCeremonyCaller(actor);
            sCeremonyCallQueued = false;
            sCeremonyCallInProgress = true;
            Log("CEREMONY_CALL START PASS actor=" + SafeName(actor == null ? "" : actor.FullName));
        }

        internal static void OnCeremonyPhoneCallAborted(Sim actor)
        {
            // Do not release the deceased Sim's home coffin from this callback.
            sCeremonyCallQueued = false;
            // Both flags are cleared, so the call is neither queued nor running. The coffin stays
            // where it is.
            sCeremonyCallInProgress = false;
            Log("CEREMONY_CALL ABORT retainedHomeCoffin=1 actor=" + SafeName(actor == null ? "" : actor.FullName));
        }

        /// <summary>
        /// Clears the call flags before delivery is attempted. If QueueCeremonyDelivery returns
        /// false, the player is told the coffin stays at home and the failure is logged.
        /// </summary>
        internal static void OnCeremonyPhoneCallFinished(Sim actor)
        {
            sCeremonyCallQueued = false;
            sCeremonyCallInProgress = false;
            Log("CEREMONY_CALL FINISH actor=" + SafeName(actor == null ? "" : actor.FullName));

            if (!QueueCeremonyDelivery())
            {
                SimpleMessageDialog.Show(AfterlifeText.Player("Прощальная церемония", "Farewell Ceremony"),
                    AfterlifeText.Player("Пока не удалось доставить гроб в собор. Гроб останется дома.", "Could not deliver the coffin to the cathedral yet. It will remain at home."),
                    ModalDialog.PauseMode.SemiModal);
                Log("CEREMONY_TRANSFER FAIL detail=delivery-task-not-queued");
            }
        }

        /// <summary>
        /// Finishes a delivery started for one deceased Sim. The generation and owner let a stale
        /// run, from an older delivery or a different mourning, stop silently.
        /// </summary>
        private static void FinishCeremonyDeliveryAfterPhone(int generation, ulong owner)
        {
            if (generation != sCeremonyDeliveryGeneration || sAfterlifeWorldClosing || !sMourningActive || sMourningDeceasedSimId != owner)
            {
                return;
            }

            string transferDetail;
            bool transferred = TransferMourningDisplayToGraveyard(out transferDetail);
            // The guard is repeated after the transfer. If the generation, world closing or
            // mourning state changed meanwhile, no dialog is shown for an outdated delivery.
            if (generation != sCeremonyDeliveryGeneration || sAfterlifeWorldClosing || !sMourningActive || sMourningDeceasedSimId != owner)
            {
                return;
            }

            // On a failed transfer the player sees the same "remains at home" message as an
            // unqueued delivery, and scheduling is skipped.
            if (!transferred)
            {
                SimpleMessageDialog.Show(AfterlifeText.Player("Прощальная церемония", "Farewell Ceremony"),
                    AfterlifeText.Player("Пока не удалось доставить гроб в собор. Гроб останется дома.", "Could not deliver the coffin to the cathedral yet. It will remain at home."),
                    ModalDialog.PauseMode.SemiModal);
                Log("CEREMONY_TRANSFER FAIL detail=" + SafeName(transferDetail));
                return;
            }

            string scheduleDetail;
            // A failed schedule still reports success in part. The dialog says the coffin arrived
            // but gives no time, and the log records scheduled=0 with the detail.
            bool scheduled = ScheduleCeremonyAtNoon(out scheduleDetail);
            SimpleMessageDialog.Show(AfterlifeText.Player("Прощальная церемония", "Farewell Ceremony"),
                scheduled ? (AfterlifeText.Player("Прощание с ", "The farewell for ") + sMourningDeceasedName + AfterlifeText.Player(" состоится ", " will take place ") + AfterlifeText.Menu(sCeremonyScheduledDayText) + AfterlifeText.Player(" в 12:00.\n\nСемья и гости соберутся в соборе.", " at 12:00.\n\nFamily and guests will gather at the cathedral.")) : (AfterlifeText.Player("Гроб с ", "The coffin of ") + sMourningDeceasedName + AfterlifeText.Player(" доставлен в собор, но время церемонии пока не удалось назначить.", " has arrived at the cathedral, but the ceremony could not be scheduled yet.")),
                ModalDialog.PauseMode.SemiModal);
            Log("CEREMONY_TRANSFER NOTICE PASS lotId=" + sCeremonyLotId.ToString(CultureInfo.InvariantCulture) + " scheduled=" + (scheduled ? "1" : "0") + " scheduleDetail=" + SafeName(scheduleDetail));
        }

        /// <summary>
        /// An id of zero means no Sim and returns null at once. Any exception from the household
        /// lookup also yields null instead of reaching the caller.
        /// </summary>
        private static SimDescription FindCeremonyDescription(ulong simId)
        {
            if (simId == 0UL)
            {
                return null;
            }

            try
            {
                return FindHouseholdDescriptionFast(simId);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Only young adults, adults and elders qualify, so children, teens and younger are
        /// excluded. A null description or a failing age check gives false.
        /// </summary>
        private static bool IsCeremonyFamilyAge(SimDescription description)
        {
            if (description == null)
            {
                return false;
            }

            try
            {
                return description.YoungAdult || description.Adult || description.Elder;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True exactly when FindSitDefinitionOnSeat returns a definition, which it does for any
        /// object that casts to ISittable.
        /// </summary>
        private static bool HasSitInteraction(GameObject obj)
        {
            return FindSitDefinitionOnSeat(obj) != null;
        }

        /// <summary>
        /// Counts the seats on an object. A seating group's count wins; otherwise the number of
        /// parts in the part component is used. Sims, destroyed objects, non-sittables and errors
        /// give 0; a two-seat bench with a seating group returns 2.
        /// </summary>
        private static int CeremonyNativeSeatCount(GameObject obj)
        {
            if (obj == null || obj.HasBeenDestroyed || obj is Sim)
            {
                return 0;
            }

            try
            {
                ISittable sittable = SittingHelpers.CastToSittable(obj);
                if (sittable == null)
                {
                    return 0;
                }
                IHasSeatingGroup hasSeatingGroup = obj as IHasSeatingGroup;
                if (hasSeatingGroup != null && hasSeatingGroup.SeatingGroup != null)
                {
                    return hasSeatingGroup.SeatingGroup.Count;
                }
                if (sittable.PartComponent != null)
                {
                    return sittable.PartComponent.GetParts().Count;
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Emptying the list and zeroing the expiry makes the next FindCeremonyBenches call rescan,
        /// since an empty cache or a past expiry is never reused.
        /// </summary>
        private static void ClearCeremonyBenchCache()
        {
            sCeremonyBenchCache.Clear();
            sCeremonyBenchCacheLotId = 0UL;
            sCeremonyBenchCacheUntil = 0L;
        }

        /// <summary>
        /// Accepts only in-world, non-inventory objects on the chapel lot that have at least two
        /// seats, the sit interaction, a room id above 0, and a horizontal distance within 30 units
        /// of the ceremony center.
        /// </summary>
        private static bool LooksLikeCeremonyBench(GameObject obj)
        {
            if (obj == null || obj.HasBeenDestroyed || obj is Sim || obj.InInventory || !obj.InWorld ||
                obj.LotCurrent == null || obj.LotCurrent.LotId != sChapelRoomLotId)
            {
                return false;
            }
            // Require the actual sitting component with at least two seats.
            if (CeremonyNativeSeatCount(obj) < 2 || !HasSitInteraction(obj))
            {
                return false;
            }
            // With the coffin on the ceremony lot, a bench must be on the coffin's level. Without
            // it, the bench height must be within 2 units of sChapelS1P1CY; with that at 0.25, a
            // bench at y 3.2 differs by 2.95 and is rejected.
            GameObject coffin = sCoffinAtCeremonyLot ? sMourningCoffin : null;
            if (coffin != null && !coffin.HasBeenDestroyed && coffin.LotCurrent == obj.LotCurrent)
            {
                if (obj.Level != coffin.Level)
                {
                    return false;
                }
            }
            else if (Math.Abs(obj.Position.y - sChapelS1P1CY) > 2f)
            {
                return false;
            }
            // 900 is the squared limit, so a bench at dx 20, dz 20 gives 800 and passes, while dx
            // 25, dz 20 gives 1025 and fails.
            return obj.RoomId > 0 && CeremonyBenchDistanceSquared(obj) <= 900f;
        }

        /// <summary>
        /// Returns the squared distance on the ground plane only, so floor height does not affect
        /// it. A null object gets 1e9, which fails the 900 limit and sorts last.
        /// </summary>
        private static float CeremonyBenchDistanceSquared(GameObject obj)
        {
            if (obj == null)
            {
                return 1000000000f;
            }
            // The fixed chapel coordinates are used unless the coffin exists on the ceremony lot,
            // in which case its position becomes the center.
            Vector3 center = new Vector3(sChapelS1P1CX, sChapelS1P1CY, sChapelS1P1CZ);
            if (sCoffinAtCeremonyLot && sMourningCoffin != null && !sMourningCoffin.HasBeenDestroyed)
            {
                center = sMourningCoffin.Position;
            }
            float dx = obj.Position.x - center.x;
            float dz = obj.Position.z - center.z;
            return (dx * dx) + (dz * dz);
        }

        /// <summary>
        /// Returns up to eight benches ordered by distance. Each call returns a fresh list, so
        /// callers may change it without touching the cache.
        /// </summary>
        private static List<GameObject> FindCeremonyBenches()
        {
            long now = SimClock.CurrentTicks;
            // The cache is reused only for the same lot, before expiry, and when it is not empty.
            // Every cached bench must still pass LooksLikeCeremonyBench; one moved or deleted
            // bench forces a full rescan.
            if (sCeremonyBenchCacheLotId == sChapelRoomLotId && now < sCeremonyBenchCacheUntil && sCeremonyBenchCache.Count > 0)
            {
                bool cachedOk = true;
                foreach (GameObject candidate in sCeremonyBenchCache)
                {
                    if (!LooksLikeCeremonyBench(candidate))
                    {
                        cachedOk = false;
                        break;
                    }
                }
                if (cachedOk)
                {
                    return new List<GameObject>(sCeremonyBenchCache);
                }
            }

            List<GameObject> benches = new List<GameObject>();
            try
            {
                string graveyardDetail;
                Lot graveyardLot;
                // Benches are looked for only on the city graveyard, and only when it is the
                // chapel lot. These early returns leave the cache untouched.
                if (!TryFindCityGraveyard(out graveyardLot, out graveyardDetail) || graveyardLot == null || graveyardLot.LotId != sChapelRoomLotId)
                {
                    return benches;
                }
                GameObject[] objects = graveyardLot.GetObjects<GameObject>();
                if (objects == null)
                {
                    return benches;
                }

                foreach (GameObject obj in objects)
                {
                    if (obj == null || obj.HasBeenDestroyed || obj is Sim)
                    {
                        continue;
                    }
                    // Objects with fewer than two seats are skipped before the full check, so only
                    // real bench candidates are logged.
                    int nativeSeats = CeremonyNativeSeatCount(obj);
                    // A 1x2 native bench exposes two seats, so it contributes two candidates.
                    if (nativeSeats < 2)
                    {
                        continue;
                    }
                    bool accepted = LooksLikeCeremonyBench(obj);
                    Log("CEREMONY_SEAT SCAN objectId=" + obj.ObjectId.ToString() + " room=" + obj.RoomId.ToString(CultureInfo.InvariantCulture) + " altarRoom=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture) + " nativeSeats=" + nativeSeats.ToString(CultureInfo.InvariantCulture) + " accepted=" + (accepted ? "1" : "0"));
                    if (accepted)
                    {
                        benches.Add(obj);
                    }
                }

                // Keep the eight benches nearest to the coffin.
                benches.Sort(delegate(GameObject a, GameObject b)
                {
                    int order = CeremonyBenchDistanceSquared(a).CompareTo(CeremonyBenchDistanceSquared(b));
                    // Ties in distance are broken by object id, so benches at equal distance keep
                    // the same order on every scan.
                    return order != 0 ? order : a.ObjectId.Value.CompareTo(b.ObjectId.Value);
                });
                if (benches.Count > 8)
                {
                    benches.RemoveRange(8, benches.Count - 8);
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_SEAT SCAN", ex);
            }

            // The cache is rewritten even after a caught exception, then holding whatever benches
            // were found before it.
            sCeremonyBenchCache = new List<GameObject>(benches);
            sCeremonyBenchCacheLotId = sChapelRoomLotId;
            sCeremonyBenchCacheUntil = now + SimClock.ConvertToTicks(15f, TimeUnit.Minutes); // removed furniture forces an early rebuild
            // The logged capacity counts two seats per bench, although a bench may report more
            // native seats.
            Log("CEREMONY_SEAT BENCHES count=" + benches.Count.ToString(CultureInfo.InvariantCulture) + " capacity=" + (benches.Count * 2).ToString(CultureInfo.InvariantCulture));
            return benches;
        }

        /// <summary>
        /// Builds a list of interactions with the running one first, then the queued ones, with no
        /// duplicates. An unreadable queue still yields at least the current interaction.
        /// </summary>
        private static List<InteractionInstance> CeremonyQueueSnapshot(Sim sim)
        {
            List<InteractionInstance> result = new List<InteractionInstance>();
            if (sim == null || sim.InteractionQueue == null)
            {
                return result;
            }
            try
            {
                object queue = sim.InteractionQueue;
                // The queue's list is read through reflection. Entries that are not
                // InteractionInstance are unwrapped by trying the listed member names in order.
                MethodInfo getList = CachedNoArgMethod(queue.GetType(), "GetInteractionList");
                if (getList != null)
                {
                    object raw = getList.Invoke(queue, null);
                    if (raw is IEnumerable)
                    {
                        foreach (object item in ((IEnumerable)raw))
                        {
                            InteractionInstance direct = item as InteractionInstance;
                            if (direct == null && item != null)
                            {
                                try { direct = ReadMember(item, "InteractionInstance", "mInteractionInstance", "Interaction", "mInteraction") as InteractionInstance; } catch { }
                            }
                            // Each instance appears at most once, even if the raw list holds it
                            // twice.
                            if (direct != null && !result.Contains(direct))
                            {
                                result.Add(direct);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // EA's public CurrentInteraction property returns the running instance. Include it before
            // queued work when naming the gerund/body state and identifying what to cancel.
            try
            {
                InteractionInstance current = sim.CurrentInteraction;
                if (current != null && !result.Contains(current))
                {
                    result.Insert(0, current);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// True if any snapshot interaction, optionally limited to one target by reference, has a
        /// type name containing typePart, ignoring case. A null target matches every interaction.
        /// </summary>
        private static bool CeremonyHasQueuedInteraction(Sim sim, object target, string typePart)
        {
            if (sim == null)
            {
                return false;
            }
            try
            {
                List<InteractionInstance> snapshot = CeremonyQueueSnapshot(sim);
                for (int i = 0; i < snapshot.Count; i++)
                {
                    InteractionInstance interaction = snapshot[i];
                    if (interaction == null)
                    {
                        continue;
                    }
                    if (target != null && !object.ReferenceEquals(interaction.Target, target))
                    {
                        continue;
                    }
                    string text = interaction.GetType().FullName ?? interaction.GetType().Name;
                    if (text.IndexOf(typePart, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Matches only a VisitCommunityLot whose target is the given lot.
        /// </summary>
        private static bool IsCeremonyVisitToLot(InteractionInstance interaction, Lot lot)
        {
            VisitCommunityLot visit = interaction as VisitCommunityLot;
            return visit != null && lot != null && visit.Target == lot;
        }

        /// <summary>
        /// Reports whether the Sim is already heading to the lot. isCurrent covers the running
        /// visit, and queuedCount counts visits still waiting.
        /// </summary>
        private static bool HasCeremonyTravelToLot(Sim sim, Lot lot, out bool isCurrent, out int queuedCount)
        {
            isCurrent = false;
            queuedCount = 0;
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null || lot == null)
            {
                return false;
            }
            try
            {
                InteractionInstance current = sim.CurrentInteraction;
                if (IsCeremonyVisitToLot(current, lot))
                {
                    isCurrent = true;
                }
            }
            catch
            {
            }
            try
            {
                List<InteractionInstance> snapshot = CeremonyQueueSnapshot(sim);
                for (int i = 0; i < snapshot.Count; i++)
                {
                    InteractionInstance interaction = snapshot[i];
                    // Because the snapshot puts the running interaction first, the reference check
                    // keeps it out of queuedCount. A running visit plus one queued visit gives
                    // isCurrent true and queuedCount 1.
                    if (IsCeremonyVisitToLot(interaction, lot))
                    {
                        bool currentInteraction = false;
                        try { currentInteraction = object.ReferenceEquals(sim.CurrentInteraction, interaction); } catch { }
                        if (!currentInteraction)
                        {
                            queuedCount++;
                        }
                    }
                }
            }
            catch
            {
            }
            return isCurrent || queuedCount > 0;
        }

        /// <summary>
        /// Returns true when the Sim is already on the lot or travel is handled: a visit exists, a
        /// departure outfit is pending, or the retry window is open. False means a visit could not
        /// be created or queued.
        /// </summary>
        private static bool QueueCeremonyFamilyToLot(Sim sim, Lot lot)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null || lot == null)
            {
                return false;
            }
            if (sim.LotCurrent == lot)
            {
                return true;
            }
            ulong simId = 0UL;
            try
            {
                if (sim.SimDescription != null)
                {
                    simId = sim.SimDescription.SimDescriptionId;
                }
            }
            catch
            {
            }
            bool currentTravel;
            int travelCount;
            // An existing visit to the lot counts as issued, so the id is recorded even though no
            // new visit is made.
            if (HasCeremonyTravelToLot(sim, lot, out currentTravel, out travelCount))
            {
                if (simId != 0UL && !sCeremonyTravelIssuedIds.Contains(simId))
                {
                    sCeremonyTravelIssuedIds.Add(simId);
                }
                return true;
            }
            if (CeremonyDepartureOutfitPending(sim))
            {
                return true;
            }
            long retryAt;
            // Sims with a zero id skip the retry throttle and are never recorded as issued.
            if (simId != 0UL && sCeremonyTravelRetryTicks.TryGetValue(simId, out retryAt) && SimClock.CurrentTicks < retryAt)
            {
                return true;
            }
            if (simId != 0UL)
            {
                // The five-minute retry mark is set before the attempt, so a failed or rejected
                // attempt also waits five sim minutes before trying again.
                sCeremonyTravelRetryTicks[simId] = SimClock.CurrentTicks + SimClock.ConvertToTicks(5f, TimeUnit.Minutes);
            }
            // The Sim is locked and its queue cleared before the visit is added, so the visit is
            // not queued behind other work.
            LockCeremonyFamilyMember(sim);
            try
            {
                InvokeFirstNoArgMethod(sim.InteractionQueue, "CancelAllInteractions");
            }
            catch
            {
            }
            try
            {
                // The visit is created at high priority and marked MustRun. Adding it next places
                // it at the front of the now-empty queue.
                VisitCommunityLot visit = VisitCommunityLot.Singleton.CreateInstance(lot, sim,
                    new InteractionPriority(InteractionPriorityLevel.High), false, true) as VisitCommunityLot;
                if (visit == null)
                {
                    return false;
                }
                try { visit.SetTakingSimToWork(); } catch { }
                visit.MustRun = true;
                bool queued = sim.InteractionQueue.AddNext(visit);
                // Do not record a one-time visit until EA accepted the interaction.
                if (queued && simId != 0UL && !sCeremonyTravelIssuedIds.Contains(simId))
                {
                    sCeremonyTravelIssuedIds.Add(simId);
                }
                Log("CEREMONY_FAMILY TRAVEL_ONCE simId=" + simId.ToString(CultureInfo.InvariantCulture) + " name=" + SafeName(sim.FullName) + " queued=" + (queued ? "1" : "0") + " lotId=" + lot.LotId.ToString(CultureInfo.InvariantCulture));
                return queued;
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_FAMILY TRAVEL_ONCE", ex);
                return false;
            }
        }

        /// <summary>
        /// Any object that casts to ISittable gets Sit.Singleton. Non-sittables, destroyed or null
        /// seats, and cast errors give null; a ResetException still propagates.
        /// </summary>
        private static InteractionDefinition FindSitDefinitionOnSeat(GameObject seat)
        {
            if (seat == null || seat.HasBeenDestroyed)
            {
                return null;
            }
            try
            {
                ISittable sittable = SittingHelpers.CastToSittable(seat);
                if (sittable != null)
                {
                    // Any sittable seat gets the generic sit interaction; EA still
                    // decides at run time whether the selected seat is available.
                    return Sit.Singleton;
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// A Sim with no posture or posture container counts as not seated. Errors while reading
        /// the posture also give false.
        /// </summary>
        private static bool IsCeremonyFamilySeatedOn(Sim sim, GameObject seat)
        {
            if (sim == null || seat == null)
            {
                return false;
            }
            try
            {
                if (sim.Posture != null && sim.Posture.Container != null)
                {
                    // The posture container can be the seat itself or a part whose
                    // parent is the seat; treat both as the same seat.
                    if (object.ReferenceEquals(sim.Posture.Container, seat))
                    {
                        return true;
                    }
                    if (object.ReferenceEquals(sim.Posture.Container.Parent, seat))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Tries each method name in order and stops at the first one that resolves and runs
        /// without throwing. A name whose method throws moves on to the next; null or empty names
        /// are skipped.
        /// </summary>
        private static bool TryInvokeCeremonyNoArg(object target, params string[] methodNames)
        {
            if (target == null || methodNames == null)
            {
                return false;
            }
            Type type = target.GetType();
            foreach (string name in methodNames)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                try
                {
                    MethodInfo method = CachedNoArgMethod(type, name);
                    if (method == null)
                    {
                        continue;
                    }
                    method.Invoke(target, null);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Treats an interaction as phone use when its type name or its target's type name contains
        /// one of the listed fragments, ignoring case. For example, a type ending in TalkOnPhone
        /// matches.
        /// </summary>
        private static bool CeremonyInteractionLooksLikePhoneUse(InteractionInstance interaction)
        {
            if (interaction == null)
            {
                return false;
            }
            try
            {
                string typeName = interaction.GetType() == null ? "" : interaction.GetType().FullName ?? interaction.GetType().Name ?? "";
                string targetName = interaction.Target == null || interaction.Target.GetType() == null ? "" : interaction.Target.GetType().FullName ?? interaction.Target.GetType().Name ?? "";
                string haystack = typeName + " " + targetName;
                return haystack.IndexOf("SmartPhone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("CellPhone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("PhoneCell", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("PhoneSmart", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("TalkOnPhone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("PhoneCall", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("Texting", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("AnswerPhone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("IgnorePhone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("CheckPhone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("PhoneRing", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("GottaBlogAbout", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("TakePhoto", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels every phone-like interaction, running or queued, and logs each request with its
        /// state before and after.
        /// </summary>
        private static void CancelCeremonyPhoneInteractions(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null)
            {
                return;
            }
            try
            {
                List<InteractionInstance> snapshot = CeremonyQueueSnapshot(sim);
                InteractionInstance current = null;
                try { current = sim.CurrentInteraction; } catch { }
                for (int i = 0; i < snapshot.Count; i++)
                {
                    InteractionInstance interaction = snapshot[i];
                    if (!CeremonyInteractionLooksLikePhoneUse(interaction))
                    {
                        continue;
                    }

                    string interactionTypeName = "unknown";
                    string stateName = "unknown";
                    bool isCurrent = object.ReferenceEquals(current, interaction);
                    try { interactionTypeName = interaction.GetType().FullName ?? interaction.GetType().Name ?? "unknown"; } catch { }
                    try { object rawState = ReadHierarchyMember(interaction, "InteractionState", "mInteractionState"); if (rawState != null) stateName = rawState.ToString(); } catch { }

                    // MustRun is cleared and player cancelling is allowed before the cancel
                    // request, so neither flag holds the interaction in place.
                    try { interaction.MustRun = false; } catch { }
                    try { interaction.CancellableByPlayer = true; } catch { }

                    // Adding an exit reason to the running interaction lets the game
                    // end it after the current animation instead of running to completion.
                    bool exitReasonRequested = false;
                    // The default value records why no exit reason was added: "not-current" for
                    // queued interactions, "missing" if the running one has no AddExitReason
                    // method.
                    string exitReasonMethod = isCurrent ? "missing" : "not-current";
                    if (isCurrent)
                    {
                        try
                        {
                            // AddExitReason is looked up by its exact ExitReason parameter, public
                            // or not, on the runtime type.
                            MethodInfo exitReason = interaction.GetType().GetMethod("AddExitReason", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(ExitReason) }, null);
                            if (exitReason != null)
                            {
                                exitReason.Invoke(interaction, new object[] { ExitReason.FinishedNormally });
                                exitReasonRequested = true;
                                exitReasonMethod = exitReason.DeclaringType == null ? "runtime" : SafeName(exitReason.DeclaringType.FullName);
                            }
                        }
                        catch (Exception exitReasonException)
                        {
                            exitReasonMethod = "error:" + exitReasonException.GetType().Name;
                        }
                    }

                    bool cancelRequested = false;
                    try
                    {
                        // The cancel request is sent to both running and queued interactions.
                        // cancelRequested only shows that the call did not throw.
                        sim.InteractionQueue.CancelInteraction(interaction, false);
                        cancelRequested = true;
                    }
                    catch
                    {
                    }

                    // currentAfter shows whether the interaction was still running right after the
                    // request, since cancelling may finish later.
                    bool currentAfter = false;
                    try { currentAfter = object.ReferenceEquals(sim.CurrentInteraction, interaction); } catch { }

                    Log("CEREMONY_PHONE CANCEL_REQUEST simId=" + (sim.SimDescription == null ? "0" : sim.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture))
                        + " interaction=" + SafeName(interactionTypeName)
                        + " stateBefore=" + SafeName(stateName)
                        + " currentBefore=" + (isCurrent ? "1" : "0")
                        + " exitReasonRequested=" + (exitReasonRequested ? "1" : "0")
                        + " exitReasonMethod=" + SafeName(exitReasonMethod)
                        + " cancelRequested=" + (cancelRequested ? "1" : "0")
                        + " currentAfter=" + (currentAfter ? "1" : "0"));
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_PHONE CANCEL_REQUEST", ex);
            }
        }

        /// <summary>
        /// Any interaction aimed at a Sim counts as social. Otherwise the interaction type or its
        /// definition type must contain one of the needles, so a type name containing Hug matches.
        /// </summary>
        private static bool CeremonyInteractionLooksSocial(InteractionInstance interaction)
        {
            if (interaction == null)
            {
                return false;
            }
            try
            {
                object target = interaction.Target;
                if (target is Sim)
                {
                    return true;
                }
                string typeName = interaction.GetType().FullName ?? interaction.GetType().Name ?? "";
                string definitionName = interaction.InteractionDefinition == null ? "" : interaction.InteractionDefinition.GetType().FullName ?? "";
                string haystack = typeName + " " + definitionName;
                string[] needles = new string[] { "Social", "Chat", "Talk", "Conversation", "Gossip", "Joke", "Flirt", "Compliment", "Hug", "Kiss" };
                foreach (string needle in needles)
                {
                    if (haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Cancels social interactions for every Sim except the one released to the ceremony
        /// script.
        /// </summary>
        private static void CancelCeremonySocialInteractions(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null)
            {
                return;
            }
            if (sim.SimDescription != null && sim.SimDescription.SimDescriptionId == sCeremonyScriptReleasedSimId)
            {
                // The Sim released to the ceremony script keeps its social interactions.
                return;
            }
            try
            {
                List<InteractionInstance> snapshot = CeremonyQueueSnapshot(sim);
                InteractionInstance current = null;
                try { current = sim.CurrentInteraction; } catch { }
                for (int i = 0; i < snapshot.Count; i++)
                {
                    InteractionInstance interaction = snapshot[i];
                    if (!CeremonyInteractionLooksSocial(interaction))
                    {
                        continue;
                    }
                    bool isCurrent = object.ReferenceEquals(current, interaction);
                    // Unlike the phone path, no exit reason is added here. A running social gets
                    // only the relaxed flags and a cancel request, and the log records whether the
                    // call went through.
                    try { interaction.MustRun = false; } catch { }
                    try { interaction.CancellableByPlayer = true; } catch { }
                    bool cancelled = false;
                    try
                    {
                        sim.InteractionQueue.CancelInteraction(interaction, false);
                        cancelled = true;
                    }
                    catch
                    {
                    }
                    Log("CEREMONY_SOCIAL CANCEL simId=" + (sim.SimDescription == null ? "0" : sim.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture))
                        + " current=" + (isCurrent ? "1" : "0")
                        + " cancelled=" + (cancelled ? "1" : "0")
                        + " interaction=" + SafeName(interaction.GetType().FullName ?? interaction.GetType().Name));
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_SOCIAL CANCEL", ex);
            }
        }
    }
}
