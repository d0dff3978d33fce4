/*
 * Plans, admits, seats and dismisses the non-household guests of a graveyard ceremony, sharing
 * static tracking sets with the rest of the Bootstrap partial class. BuildCeremonyGuestPlan fills
 * the bench seats left after family members with known sims ranked by liking, then strangers, and
 * splits those seats into numbered batches. ActivateNextCeremonyGuestBatch then moves one batch at
 * a time into sCeremonyFamilyIds and its seat dictionaries. Before the ceremony starts,
 * RefillCeremonyGuests can invite further never-invited candidates to benches with room, queuing
 * the sit right away. PruneDepartedCeremonyGuests drops guests who left after arriving or never
 * arrived within 45 sim minutes, and RemoveCeremonyGuest clears the per-guest entries but leaves
 * household participants alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;
using Sims3.Gameplay.Utilities;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Number of bench seats left after family members when the plan was last built; zero when
        /// no seats remain.
        /// </summary>
        private static int sCeremonyGuestFreeSeatCount;
        /// <summary>
        /// One more than the highest batch index that received a guest, so zero when the plan
        /// assigned nobody.
        /// </summary>
        private static int sCeremonyGuestBatchCount;
        /// <summary>
        /// Index of the batch ActivateNextCeremonyGuestBatch admits next; it advances once for each
        /// batch admitted or skipped.
        /// </summary>
        private static int sCeremonyGuestNextBatch;
        /// <summary>
        /// Set when BuildCeremonyGuestPlan completes, even with no free seats;
        /// ActivateNextCeremonyGuestBatch does nothing until it is true.
        /// </summary>
        private static bool sCeremonyGuestPlanReady;
        /// <summary>
        /// Set once every batch has been walked through; after that ActivateNextCeremonyGuestBatch
        /// returns false at once.
        /// </summary>
        private static bool sCeremonyGuestsFinished;

        // Ceremony guest planner. Assigns non-household candidates to the free
        // bench seats and groups them into small arrival batches.
        private static void BuildCeremonyGuestPlan(List<GameObject> benches, List<SimDescription> familyMembers, int familyAssigned, Household family)
        {
            // The reset comes first, so an early return for missing benches leaves the plan as
            // ResetCeremonyGuestPlan leaves it, without setting sCeremonyGuestPlanReady here.
            ResetCeremonyGuestPlan();
            if (benches == null || benches.Count == 0) return;

            // Each bench seats two. With 3 benches and 3 family members, capacity is 6 and 3 seats
            // are free; more family than seats clamps to zero instead of going negative.
            int seatCapacity = benches.Count * 2;
            int freeSeatCount = Math.Max(0, seatCapacity - familyAssigned);
            sCeremonyGuestFreeSeatCount = freeSeatCount;
            if (freeSeatCount <= 0)
            {
                // Marking the plan ready with zero batches lets ActivateNextCeremonyGuestBatch
                // mark the guests finished on its first call.
                sCeremonyGuestPlanReady = true;
                Log("CEREMONY_GUEST PLAN PASS freeSeats=0 selected=0 batches=0");
                return;
            }

            List<GameObject> orderedSeats = new List<GameObject>();
            List<int> seatBatchOrder = new List<int>();
            int[] seatFill = new int[benches.Count];
            // Family members are taken to fill benches in pairs in list order, so member fi sits
            // on bench fi/2. With 3 family members and 3 benches this gives seatFill [2,1,0].
            for (int fi = 0; fi < familyAssigned; fi++)
            {
                int familyBench = fi / 2;
                if (familyBench >= 0 && familyBench < seatFill.Length) seatFill[familyBench]++;
            }

            int batchIndex = 0;
            // Each pass takes at most one free seat per bench, spreading guests across benches
            // before any bench gets its second guest. Continuing the example, pass one yields
            // benches 1 and 2 (seatFill [2,2,1]) and pass two yields bench 2 again, so
            // orderedSeats lists a bench once per free seat and its length matches freeSeatCount.
            for (int pass = 0; pass < 2; pass++)
            {
                List<GameObject> available = new List<GameObject>();
                for (int b = 0; b < benches.Count; b++)
                {
                    if (seatFill[b] < 2)
                    {
                        available.Add(benches[b]);
                        seatFill[b]++;
                    }
                }
                // Group the free seats of this pass into arrival batches of four.
                for (int winStart = 0; winStart < available.Count; winStart += 4)
                {
                    // Batch numbers keep counting across passes, so pass two's batches follow pass
                    // one's. With 6 free seats in pass one and 2 in pass two, this gives batch 0
                    // with 4 seats, batch 1 with 2 and batch 2 with 2.
                    int winEnd = Math.Min(winStart + 4, available.Count);
                    for (int i = winStart; i < winEnd; i++)
                    {
                        orderedSeats.Add(available[i]);
                        seatBatchOrder.Add(batchIndex);
                    }
                    batchIndex++;
                }
            }

            List<SimDescription> knownCandidates = new List<SimDescription>();
            List<SimDescription> strangerCandidates = new List<SimDescription>();
            Dictionary<ulong, float> likingById = new Dictionary<ulong, float>();
            Dictionary<ulong, string> relationshipById = new Dictionary<ulong, string>();
            // The deceased sim's description goes to the relationship classifier and may be null
            // when FindCeremonyDescription finds nothing.
            SimDescription deceasedSd = FindCeremonyDescription(sMourningDeceasedSimId);
            // An exception partway through the enumeration is logged, and the candidates gathered
            // up to that point are still used.
            try
            {
                foreach (SimDescription candidate in SimDescription.GetAll(SimDescription.Repository.Saved))
                {
                    if (!IsCeremonyGuestCandidate(candidate, family)) continue;
                    float likeScore;
                    string relationship;
                    bool known = TryClassifyCeremonyGuestRelationship(candidate, deceasedSd, familyMembers, out likeScore, out relationship);
                    // Every classified candidate gets liking and relationship entries, so the
                    // lookups in the assignment loop below find them.
                    likingById[candidate.SimDescriptionId] = likeScore;
                    relationshipById[candidate.SimDescriptionId] = relationship;
                    if (known) knownCandidates.Add(candidate);
                    else strangerCandidates.Add(candidate);
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_GUEST CANDIDATES", ex);
            }

            // Known candidates go highest liking first, with ties broken by ascending id so the
            // same saved sims always give the same order; strangers are ordered by id alone.
            knownCandidates.Sort(delegate(SimDescription a, SimDescription b)
            {
                float la = 0f;
                float lb = 0f;
                likingById.TryGetValue(a.SimDescriptionId, out la);
                likingById.TryGetValue(b.SimDescriptionId, out lb);
                int cmp = lb.CompareTo(la);
                if (cmp != 0) return cmp;
                return a.SimDescriptionId.CompareTo(b.SimDescriptionId);
            });
            strangerCandidates.Sort(delegate(SimDescription a, SimDescription b)
            {
                return a.SimDescriptionId.CompareTo(b.SimDescriptionId);
            });

            List<SimDescription> ordered = new List<SimDescription>();
            ordered.AddRange(knownCandidates);
            ordered.AddRange(strangerCandidates);

            // The i-th ranked candidate gets the i-th seat and that seat's batch. With 3 free
            // seats and 5 candidates, 3 are assigned; with only 1 candidate, only the first seat,
            // in batch 0, is used.
            int assigns = Math.Min(Math.Min(freeSeatCount, orderedSeats.Count), ordered.Count);
            int maxBatch = -1;
            for (int i = 0; i < assigns; i++)
            {
                SimDescription sd = ordered[i];
                GameObject bench = orderedSeats[i];
                int batch = seatBatchOrder[i];
                ulong id = sd.SimDescriptionId;
                sCeremonyGuestPlanIds.Add(id);
                sCeremonyGuestPlanSeats[id] = bench;
                sCeremonyGuestPlanBatch[id] = batch;
                string relation;
                // A missing or empty relationship label is stored as stranger.
                if (!relationshipById.TryGetValue(id, out relation) || String.IsNullOrEmpty(relation))
                    relation = "stranger";
                sCeremonyGuestPlanRelation[id] = relation;
                if (batch > maxBatch) maxBatch = batch;
                Log("CEREMONY_GUEST ASSIGN index=" + i.ToString(CultureInfo.InvariantCulture) + " simId=" + id.ToString(CultureInfo.InvariantCulture) +
                    " name=" + SafeName(sd.FullName) + " relation=" + SafeName(relation) + " liking=" + likingById[id].ToString("0.0", CultureInfo.InvariantCulture) +
                    " batch=" + batch.ToString(CultureInfo.InvariantCulture) + " benchObject=" + bench.ObjectId.ToString());
            }
            // maxBatch stays -1 when nobody is assigned, which gives a batch count of zero.
            sCeremonyGuestBatchCount = maxBatch + 1;
            sCeremonyGuestPlanReady = true;
            Log("CEREMONY_GUEST PLAN PASS freeSeats=" + freeSeatCount.ToString(CultureInfo.InvariantCulture) +
                " knownCandidates=" + knownCandidates.Count.ToString(CultureInfo.InvariantCulture) +
                " strangerCandidates=" + strangerCandidates.Count.ToString(CultureInfo.InvariantCulture) +
                " selected=" + assigns.ToString(CultureInfo.InvariantCulture) +
                " batches=" + sCeremonyGuestBatchCount.ToString(CultureInfo.InvariantCulture));
        }

        private static bool ActivateNextCeremonyGuestBatch()
        {
            // Returns true only when a batch actually admitted at least one guest.
            if (!sCeremonyGuestPlanReady || sCeremonyGuestsFinished) return false;
            if (sCeremonyGuestNextBatch >= sCeremonyGuestBatchCount)
            {
                sCeremonyGuestsFinished = true;
                return false;
            }

            int batch = sCeremonyGuestNextBatch;
            int activated = 0;
            // Walks a copy of the planned ids. A planned guest is skipped if already tracked in
            // sCeremonyFamilyIds or if the planned bench is gone or destroyed.
            List<ulong> ids = new List<ulong>(sCeremonyGuestPlanIds);
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i];
                int planBatch;
                if (!sCeremonyGuestPlanBatch.TryGetValue(id, out planBatch) || planBatch != batch) continue;
                if (sCeremonyFamilyIds.Contains(id)) continue;
                GameObject seat = null;
                if (!sCeremonyGuestPlanSeats.TryGetValue(id, out seat) || seat == null || seat.HasBeenDestroyed) continue;

                // Admission puts the guest into the same sets that drive family seating, at seat
                // stage 0 timed from now and with any earlier seated flag cleared. No invitation
                // time is recorded here.
                sCeremonyFamilyIds.Add(id);
                sCeremonyFamilySeats[id] = seat;
                sCeremonyFamilySeatStage[id] = 0;
                sCeremonyFamilySeatStageAt[id] = SimClock.CurrentTicks;
                sCeremonyFamilyWasSeated.Remove(id);
                string relation;
                if (!sCeremonyGuestPlanRelation.TryGetValue(id, out relation)) relation = "stranger";
                Log("CEREMONY_GUEST BATCH_ADD batch=" + batch.ToString(CultureInfo.InvariantCulture) +
                    " simId=" + id.ToString(CultureInfo.InvariantCulture) + " relation=" + SafeName(relation) +
                    " seat=" + seat.ObjectId.ToString());
                activated++;
            }

            // The counter advances even when nobody was admitted, so a skipped batch is never
            // revisited.
            sCeremonyGuestNextBatch++;
            // A later arrival invalidates the previous all-seated notice.
            sCeremonyFamilyAllSeatedNoticeShown = false;
            Log("CEREMONY_GUEST BATCH_START batch=" + batch.ToString(CultureInfo.InvariantCulture) +
                " activated=" + activated.ToString(CultureInfo.InvariantCulture) +
                " nextBatch=" + sCeremonyGuestNextBatch.ToString(CultureInfo.InvariantCulture) + "/" + sCeremonyGuestBatchCount.ToString(CultureInfo.InvariantCulture));
            if (activated > 0)
            {
                ShowAfterlifeDiagnosticNotice("CEREMONY_GUEST_BATCH count=" + activated.ToString(CultureInfo.InvariantCulture), true);
                return true;
            }
            // An empty batch moves straight on to the next one. The recursion is bounded by the
            // remaining batch count, and running out with nobody admitted marks all guests done.
            if (sCeremonyGuestNextBatch < sCeremonyGuestBatchCount) return ActivateNextCeremonyGuestBatch();
            sCeremonyGuestsFinished = true;
            return false;
        }

        // Household members take part in the ceremony; everyone else is a
        // temporary guest.
        private static bool IsCeremonyHouseholdParticipant(ulong id)
        {
            // A zero id and a null participant set both count as not a participant.
            return id != 0UL && sCeremonyHouseholdParticipantIds != null && sCeremonyHouseholdParticipantIds.Contains(id);
        }

        private static int CountCeremonyAssignmentsForBench(GameObject bench)
        {
            // Counts every tracked sim, guest or household, whose assigned seat is this exact
            // bench object; the match is by reference, not by equality.
            if (bench == null) return 0;
            int n = 0;
            List<ulong> ids = new List<ulong>(sCeremonyFamilyIds);
            for (int i = 0; i < ids.Count; i++)
            {
                GameObject seat = null;
                if (sCeremonyFamilySeats.TryGetValue(ids[i], out seat) && ReferenceEquals(seat, bench)) n++;
            }
            return n;
        }

        private static int CountCeremonyHouseholdAssignmentsForBench(GameObject bench)
        {
            // Same reference count, but it walks sCeremonyHouseholdParticipantIds instead of
            // sCeremonyFamilyIds.
            if (bench == null) return 0;
            int n = 0;
            List<ulong> ids = new List<ulong>(sCeremonyHouseholdParticipantIds);
            for (int i = 0; i < ids.Count; i++)
            {
                GameObject seat = null;
                if (sCeremonyFamilySeats.TryGetValue(ids[i], out seat) && ReferenceEquals(seat, bench)) n++;
            }
            return n;
        }

        private static bool IsCeremonyBenchReadyForAnotherGuest(GameObject bench)
        {
            if (bench == null || bench.HasBeenDestroyed) return false;
            int assigned = CountCeremonyAssignmentsForBench(bench);
            // A bench with two assignments is full, and a bench with none is always ready.
            if (assigned >= 2) return false;
            if (assigned == 0) return true;

            // With one assignment, the bench takes another guest only once everyone assigned to it
            // has a live sim already seated there. A second guest never heads for a bench whose
            // first sitter is still walking or not yet spawned.
            List<ulong> ids = new List<ulong>(sCeremonyFamilyIds);
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i];
                GameObject seat = null;
                if (!sCeremonyFamilySeats.TryGetValue(id, out seat) || !ReferenceEquals(seat, bench)) continue;
                SimDescription sd = FindCeremonyDescription(id);
                Sim sim = sd == null ? null : sd.CreatedSim;
                if (sim == null || sim.HasBeenDestroyed || !IsCeremonyFamilySeatedOn(sim, bench)) return false;
            }
            return true;
        }

        private static List<GameObject> FindCeremonyReadyRefillBenches()
        {
            List<GameObject> ready = new List<GameObject>();
            List<GameObject> all = FindCeremonyBenches();
            // A null bench list yields an empty list rather than null, so callers can loop without
            // a check.
            if (all == null) return ready;
            for (int i = 0; i < all.Count; i++)
            {
                GameObject bench = all[i];
                if (IsCeremonyBenchReadyForAnotherGuest(bench)) ready.Add(bench);
            }
            return ready;
        }

        private static bool CanCeremonyGuestAttemptSit(ulong id, GameObject seat)
        {
            if (id == 0UL || seat == null) return false;
            // Walks tracked sims in the enumeration order of sCeremonyFamilyIds and returns true
            // on reaching this guest, so only sims met earlier can block. An earlier sim on the
            // same seat blocks while it is live but not yet seated there; one with no live sim
            // does not block. A guest not in the set is checked against all others.
            List<ulong> ids = new List<ulong>(sCeremonyFamilyIds);
            for (int i = 0; i < ids.Count; i++)
            {
                ulong otherId = ids[i];
                if (otherId == id) return true;
                GameObject otherSeat = null;
                if (!sCeremonyFamilySeats.TryGetValue(otherId, out otherSeat) || !ReferenceEquals(otherSeat, seat)) continue;
                SimDescription otherDescription = FindCeremonyDescription(otherId);
                Sim otherSim = otherDescription == null ? null : otherDescription.CreatedSim;
                if (otherSim != null && !otherSim.HasBeenDestroyed && !IsCeremonyFamilySeatedOn(otherSim, seat)) return false;
            }
            return true;
        }

        private static List<SimDescription> BuildCeremonyRefillCandidateOrder(Household family, List<SimDescription> familyMembers)
        {
            // Candidates are split four ways, known or stranger and fresh or previously invited.
            // They are joined as known-fresh, stranger-fresh, known-retry, stranger-retry, with
            // the known groups ordered by liking and the stranger groups by id.
            List<SimDescription> knownFresh = new List<SimDescription>();
            List<SimDescription> strangerFresh = new List<SimDescription>();
            List<SimDescription> knownRetry = new List<SimDescription>();
            List<SimDescription> strangerRetry = new List<SimDescription>();
            Dictionary<ulong, float> likingById = new Dictionary<ulong, float>();
            SimDescription deceasedSd = FindCeremonyDescription(sMourningDeceasedSimId);
            try
            {
                foreach (SimDescription candidate in SimDescription.GetAll(SimDescription.Repository.Saved))
                {
                    if (!IsCeremonyGuestCandidate(candidate, family)) continue;
                    ulong id = candidate.SimDescriptionId;
                    // Sims already tracked, guests or household, are left out so they are not
                    // offered a second seat.
                    if (sCeremonyFamilyIds.Contains(id)) continue;
                    float likeScore;
                    string relationship;
                    bool known = TryClassifyCeremonyGuestRelationship(candidate, deceasedSd, familyMembers, out likeScore, out relationship);
                    likingById[id] = likeScore;
                    // A retry is anyone in sCeremonyGuestEverInvitedIds, and that set keeps ids
                    // after RemoveCeremonyGuest.
                    bool retry = sCeremonyGuestEverInvitedIds.Contains(id);
                    if (known)
                    {
                        if (retry) knownRetry.Add(candidate); else knownFresh.Add(candidate);
                    }
                    else
                    {
                        if (retry) strangerRetry.Add(candidate); else strangerFresh.Add(candidate);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_GUEST REFILL_CANDIDATES", ex);
            }

            Comparison<SimDescription> byLiking = delegate(SimDescription a, SimDescription b)
            {
                float la = 0f;
                float lb = 0f;
                likingById.TryGetValue(a.SimDescriptionId, out la);
                likingById.TryGetValue(b.SimDescriptionId, out lb);
                int cmp = lb.CompareTo(la);
                if (cmp != 0) return cmp;
                return a.SimDescriptionId.CompareTo(b.SimDescriptionId);
            };
            Comparison<SimDescription> byId = delegate(SimDescription a, SimDescription b)
            {
                return a.SimDescriptionId.CompareTo(b.SimDescriptionId);
            };
            knownFresh.Sort(byLiking);
            knownRetry.Sort(byLiking);
            strangerFresh.Sort(byId);
            strangerRetry.Sort(byId);
            List<SimDescription> ordered = new List<SimDescription>();
            ordered.AddRange(knownFresh);
            ordered.AddRange(strangerFresh);
            ordered.AddRange(knownRetry);
            ordered.AddRange(strangerRetry);
            return ordered;
        }

        private static List<SimDescription> CurrentCeremonyHouseholdDescriptions()
        {
            List<SimDescription> result = new List<SimDescription>();
            // Ids that no longer resolve to a description are skipped, so the result may be
            // shorter than the participant set.
            List<ulong> ids = new List<ulong>(sCeremonyHouseholdParticipantIds);
            for (int i = 0; i < ids.Count; i++)
            {
                SimDescription sd = FindCeremonyDescription(ids[i]);
                if (sd != null) result.Add(sd);
            }
            return result;
        }

        private static int RefillCeremonyGuests(Lot graveyard, List<GameObject> benches, Household family, List<SimDescription> familyMembers, string reason, bool initialFollow)
        {
            // No refills once the ceremony has started.
            if (sCeremonyStarted) return 0;
            if (graveyard == null || family == null || benches == null) return 0;
            // The head count covers every tracked sim and is capped by kCeremonyFamilyCapacity and
            // by two per bench. With 4 benches and a larger constant, the cap is 8.
            int target = Math.Min(kCeremonyFamilyCapacity, benches.Count * 2);
            if (sCeremonyFamilyIds.Count >= target) return 0;

            List<SimDescription> candidates = BuildCeremonyRefillCandidateOrder(family, familyMembers);
            int added = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (sCeremonyFamilyIds.Count >= target) break;
                SimDescription sd = candidates[i];
                // Candidates outside ceremony age, or already tracked, are skipped one by one.
                if (sd == null || !IsCeremonyFamilyAge(sd) || sCeremonyFamilyIds.Contains(sd.SimDescriptionId)) continue;
                if (sCeremonyGuestEverInvitedIds.Contains(sd.SimDescriptionId)) continue; // one invitation per guest

                GameObject bench = null;
                // Takes the first live bench in list order with fewer than two assignments. When
                // none is left the whole refill stops, since later candidates could not be seated
                // either.
                for (int b = 0; b < benches.Count; b++)
                {
                    GameObject candidateBench = benches[b];
                    if (candidateBench == null || candidateBench.HasBeenDestroyed) continue;
                    if (CountCeremonyAssignmentsForBench(candidateBench) >= 2) continue;
                    bench = candidateBench;
                    break;
                }
                if (bench == null) break;

                ulong id = sd.SimDescriptionId;
                // Tracking and the invitation mark are recorded before the sit is queued, and the
                // 45-minute arrival timeout in PruneDepartedCeremonyGuests counts from the tick
                // stored here.
                sCeremonyFamilyIds.Add(id);
                sCeremonyFamilySeats[id] = bench;
                sCeremonyGuestEverInvitedIds.Add(id);
                sCeremonyGuestInvitedAtTicks[id] = SimClock.CurrentTicks;
                sCeremonyGuestSeatRouteFails[id] = 0;
                sCeremonyFamilyWasSeated[id] = false;
                // If the sit cannot be queued, RemoveCeremonyGuest undoes the tracking, but the id
                // stays in sCeremonyGuestEverInvitedIds, so this sim is not tried again.
                if (!QueueCeremonyFamilySit(sd.CreatedSim, bench))
                {
                    RemoveCeremonyGuest(id, "owner-queue-failed");
                    continue;
                }
                added++;
                Log("CEREMONY_OWNER GUEST_ASSIGNED simId=" + id.ToString(CultureInfo.InvariantCulture) + " seat=" + bench.ObjectId.ToString());
            }
            // Returns how many guests had a sit queued.
            return added;
        }

        private static bool SendCeremonyGuestHome(Sim sim, string reason)
        {
            // Never queue a trip home while the world is closing or outside live mode.
            if (sAfterlifeWorldClosing || World.sIsCompositing || !GameStates.IsLiveState ||
                sim == null || sim.HasBeenDestroyed || !sim.InWorld || sim.InteractionQueue == null)
            {
                return false;
            }
            try
            {
                SimDescription sd = sim.SimDescription;
                // The description must still point at this sim; a sim in a native death or in a
                // vehicle is left untouched.
                if (sd == null || sd.CreatedSim != sim || IsNativeDeathInProgress(sim) || CeremonyWardrobeInVehicle(sim)) return false;
                Lot home = sim.LotHome;
                GameObject currentLot = sim.LotCurrent;
                // A sim already standing on its home lot counts as success without anything being
                // queued.
                if (home != null && ReferenceEquals(currentLot, home)) return true;

                foreach (InteractionInstance interaction in CeremonyQueueSnapshot(sim))
                {
                    if (interaction is GoHome || interaction is Sim.GoToVirtualHome) return true; // already leaving
                }

                // Use the game's own go-home behaviour for the guest.
                ulong id = sd.SimDescriptionId;
                Log("CEREMONY_GUEST NATIVE_HOME_BEGIN simId=" + id.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(reason));
                // The result is the game's acceptance of the go-home request.
                bool accepted = Sim.MakeSimGoHome(sim, false);
                Log("CEREMONY_GUEST NATIVE_HOME_END simId=" + id.ToString(CultureInfo.InvariantCulture) + " accepted=" + (accepted ? "1" : "0") + " reason=" + SafeName(reason));
                return accepted;
            }
            catch (ResetException)
            {
                // ResetException is rethrown so the game's reset handling still receives it; any
                // other failure is logged and reported as false.
                throw;
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_GUEST NATIVE_HOME", ex);
                return false;
            }
        }

        private static void RemoveCeremonyGuest(ulong id, string reason)
        {
            // Household participants and zero ids are never removed. Every per-guest map and set
            // below is cleared, but sCeremonyGuestEverInvitedIds keeps the id.
            if (id == 0UL || IsCeremonyHouseholdParticipant(id)) return;
            // The mourning outfit is restored and the lock released before the tracking is
            // dropped.
            RestoreCeremonyMourningOutfit(id);
            sCeremonyPendingOwners.Remove(id);
            UnlockCeremonyFamilyMember(id);
            sCeremonyFamilyIds.Remove(id);
            sCeremonyFamilySeats.Remove(id);
            sCeremonyFamilySeatStage.Remove(id);
            sCeremonyFamilySeatStageAt.Remove(id);
            sCeremonyFamilyWasSeated.Remove(id);
            sCeremonyFamilyNextSitRetryTicks.Remove(id);
            sCeremonyFamilyNextGriefTicks.Remove(id);
            sCeremonyFamilyGriefCount.Remove(id);
            sCeremonyGuestInvitedAtTicks.Remove(id);
            sCeremonyGuestReachedLot.Remove(id);
            sCeremonyGuestLiveRelation.Remove(id);
            sCeremonyGuestSeatRouteFails.Remove(id);
            sCeremonyTravelIssuedIds.Remove(id);
            sCeremonyTravelRetryTicks.Remove(id);
            Log("CEREMONY_GUEST REMOVE simId=" + id.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(reason));
        }

        private static int PruneDepartedCeremonyGuests(Lot graveyard)
        {
            if (graveyard == null) return 0;
            int removed = 0;
            // Household participants are never pruned. The loop walks a copy of the tracked ids,
            // because RemoveCeremonyGuest changes the set during it.
            List<ulong> ids = new List<ulong>(sCeremonyFamilyIds);
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i];
                if (IsCeremonyHouseholdParticipant(id)) continue;
                SimDescription sd = FindCeremonyDescription(id);
                Sim sim = sd == null ? null : sd.CreatedSim;
                bool reachedLot = false;
                sCeremonyGuestReachedLot.TryGetValue(id, out reachedLot);
                // A guest counts as on the lot only with a live sim whose current lot is the
                // graveyard; a guest with no sim in the world counts as absent.
                bool onLot = sim != null && !sim.HasBeenDestroyed && ReferenceEquals(sim.LotCurrent, graveyard);
                if (onLot)
                {
                    if (!reachedLot)
                    {
                        sCeremonyGuestReachedLot[id] = true;
                        Log("CEREMONY_GUEST ARRIVED simId=" + id.ToString(CultureInfo.InvariantCulture));
                    }
                    continue;
                }

                // A guest who had arrived and then left the lot is dropped.
                if (reachedLot)
                {
                    RemoveCeremonyGuest(id, "left-ceremony-lot");
                    removed++;
                    continue;
                }

                // A guest who has not arrived within 45 minutes is sent home and dropped.
                long invitedTicks = 0L;
                // Guests with no recorded invitation time, such as those admitted by
                // ActivateNextCeremonyGuestBatch, never expire here. A guest invited at tick T is
                // dropped on the first call at or after T plus 45 sim minutes in ticks.
                bool hasInvite = sCeremonyGuestInvitedAtTicks.TryGetValue(id, out invitedTicks) && invitedTicks != 0L;
                bool arrivalExpired = hasInvite && SimClock.CurrentTicks - invitedTicks >= SimClock.ConvertToTicks(45f, TimeUnit.Minutes);
                if (!arrivalExpired) continue;

                // The trip home is tried only for a live sim, and the guest is removed whether or
                // not it was accepted.
                if (sim != null && !sim.HasBeenDestroyed)
                {
                    SendCeremonyGuestHome(sim, "not-arrived-45min");
                }
                RemoveCeremonyGuest(id, "not-arrived-45min");
                removed++;
            }
            return removed;
        }

        private static bool HasActiveHouseholdMemberAtCeremonyLot(Lot graveyard)
        {
            if (graveyard == null) return false;
            Household family = null;
            // A failure to read the active household is treated as having no household.
            try { family = Household.ActiveHousehold; } catch { }
            if (family == null) return false;
            try
            {
                foreach (SimDescription sd in SimDescription.GetAll(SimDescription.Repository.Saved))
                {
                    // Only a member of the active household, other than the deceased, of ceremony
                    // age and with a live sim on the graveyard lot counts. Any exception ends the
                    // search with false.
                    if (sd == null || sd.Household != family || sd.SimDescriptionId == sMourningDeceasedSimId) continue;
                    if (!IsCeremonyFamilyAge(sd)) continue;
                    Sim sim = sd.CreatedSim;
                    if (sim != null && !sim.HasBeenDestroyed && ReferenceEquals(sim.LotCurrent, graveyard)) return true;
                }
            }
            catch { }
            return false;
        }

        private static void ArmCeremonyFollowWatch()
        {
            // Arms at most one pending watch, and none once the family gather has started or when
            // no ceremony is scheduled.
            if (sCeremonyFollowWatchActive || sCeremonyFamilyGatherStarted || !sCeremonyScheduled) return;
            sCeremonyFollowWatchActive = true;
            try
            {
                // A one-minute alarm deleted on reset; OnCeremonyFollowWatchAlarm runs when it
                // fires.
                AlarmManager.Global.AddAlarm(1f, TimeUnit.Minutes, new AlarmTimerCallback(OnCeremonyFollowWatchAlarm), "Afterlife follow player to chapel", AlarmType.DeleteOnReset, null);
            }
            catch
            {
                // Clearing the flag when the alarm cannot be added lets a later call try again.
                sCeremonyFollowWatchActive = false;
            }
        }
    }
}
