/*
 * Manages seating for a graveyard ceremony: it queues seat-hold interactions for sims, follows
 * each pending hold until it starts or times out, and counts seat route failures so a guest who
 * keeps failing to reach a seat is ejected after three failures. Shared static maps keyed by sim
 * description id hold the failure counts, retry times and pending holds, while a map keyed by seat
 * lets only one sim claim a seat's entry at a time. BeginCeremonySeatEntry claims a seat and
 * EndCeremonySeatEntry releases it, and StopCeremonyFamilyController clears every claim and
 * pending hold along with the repeating alarm. Benches are ordered in rows facing the coffin, and
 * guests are chosen by reading relationship data through reflection and skipping role, service and
 * press sims.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.Gameplay.Utilities;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Queues a CeremonySeatHold on the seat at the front of the sim's queue and returns
        /// whether the queue accepted it. A hold that is already running or queued counts as
        /// success, so calling this again does not stack a second hold. Unlike
        /// QueueCeremonyFamilySit, it leaves the sim's other interactions in place. Any exception
        /// is logged and reported as false.
        /// </summary>
        private static bool QueueCeremonySeatHold(Sim sim, GameObject seat)
        {
            if (sim == null           || sim.HasBeenDestroyed
                || sim.InteractionQueue == null
                || sim.SimDescription == null
                || seat == null           || seat.HasBeenDestroyed)
            {
                return false;
            }

            ulong simId = sim.SimDescription.SimDescriptionId;
            // Treating an existing hold as success makes repeated calls from a periodic update
            // idempotent.
            if (CeremonySeatHoldRunning(sim) || CeremonySeatHoldCount(sim) > 0)
            {
                return true;
            }

            try
            {
                InteractionInstance created = CeremonySeatHold.Singleton.CreateInstance(
                    seat,
                    sim,
                    new InteractionPriority(InteractionPriorityLevel.UserDirected),
                    false,
                    true);
                if (created == null)
                {
                    Log("CEREMONY_HOLD QUEUE FAIL simId="
                        + simId.ToString(CultureInfo.InvariantCulture)
                        + " reason=create-null");
                    return false;
                }
                // MustRun is set before AddNext so the instance is flagged before the queue sees
                // it.
                created.MustRun = true;
                bool queued = sim.InteractionQueue.AddNext(created);
                Log("CEREMONY_HOLD QUEUE simId="
                    + simId.ToString(CultureInfo.InvariantCulture)
                    + " target=" + seat.ObjectId.ToString()
                    + " queued=" + (queued ? "1" : "0")
                    + " " + CeremonyPostureDiagnostic(sim));
                return queued;
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_HOLD QUEUE", ex);
                return false;
            }
        }

        /// <summary>
        /// Decides whether a guest who failed to route to a seat should be removed. Only
        /// non-household guests at seat stage 1 count, and only when they are neither seated on the
        /// seat nor already running a sit on it. Each counted call raises the shared failure count.
        /// Traced: 0→1 retry, 1→2 retry, 2→3 eject (true). The count is shared with
        /// CeremonyAttendanceDispatchFailed and CeremonyAttendanceFailed, and only
        /// CeremonyAttendanceEntered sets it back to 0.
        /// </summary>
        private static bool ShouldEjectGuestAfterSeatRouteFailure(Sim sim, GameObject seat)
        {
            if (sim == null || seat == null
                || sim.SimDescription == null
                || sim.InteractionQueue == null)
            {
                return false;
            }

            ulong simId = sim.SimDescription.SimDescriptionId;
            if (IsCeremonyHouseholdParticipant(simId))
            {
                return false;
            }

            // A sim with no recorded stage reads as 0 and is never ejected here.
            int stage = 0;
            sCeremonyFamilySeatStage.TryGetValue(simId, out stage);
            if (stage != 1)
            {
                return false;
            }
            if (IsCeremonyFamilySeatedOn(sim, seat))
            {
                return false;
            }
            if (CeremonySitCount(sim, seat) > 0)
            {
                return false;
            }

            int fails = 0;
            sCeremonyGuestSeatRouteFails.TryGetValue(simId, out fails);
            fails++;
            sCeremonyGuestSeatRouteFails[simId] = fails;
            Log("CEREMONY_GUEST SEAT_ROUTE_FAIL simId="
                + simId.ToString(CultureInfo.InvariantCulture)
                + " name=" + SafeName(sim.FullName)
                + " seat=" + seat.ObjectId.ToString()
                + " failCount=" + fails.ToString(CultureInfo.InvariantCulture)
                + " " + CeremonyPostureDiagnostic(sim));

            if (fails < 3)
            {
                // Putting the sim back to stage 0 with a fresh timestamp lets the seating flow try
                // again instead of ejecting.
                sCeremonyFamilySeatStage[simId] = 0;
                sCeremonyFamilySeatStageAt[simId] = SimClock.CurrentTicks;
                Log("CEREMONY_GUEST SEAT_ROUTE_RETRY simId="
                    + simId.ToString(CultureInfo.InvariantCulture)
                    + " failCount=" + fails.ToString(CultureInfo.InvariantCulture)
                    + " limit=" + 3.ToString(CultureInfo.InvariantCulture));
                return false;
            }

            Log("CEREMONY_GUEST SEAT_ROUTE_EJECT_LIMIT simId="
                + simId.ToString(CultureInfo.InvariantCulture)
                + " failCount=" + fails.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Makes a household member sit on the seat through a non-cancellable CeremonySeatHold. A
        /// hold that is still pending, or an unfinished hold for this seat found in the queue, is
        /// reported as success and left alone. Finished holds on the seat are cancelled. A new hold
        /// is created at most once per two game minutes per sim. Before it is added, the sim is
        /// locked, its needs are held, it leaves group talk and its whole queue is cancelled.
        /// </summary>
        private static bool QueueCeremonyFamilySit(Sim sim, GameObject seat)
        {
            if (!CanQueueCeremonySeatHold(sim, seat) || sim.InteractionQueue == null)
            {
                return false;
            }

            // This runs before the pending check, so the outfit is requested on every call,
            // including calls that only wait.
            RequestCeremonyMourningOutfit(sim);
            if (CeremonyAttendancePending(sim, seat))
            {
                return true;
            }

            ulong simId = sim.SimDescription.SimDescriptionId;
            foreach (InteractionInstance old in CeremonyQueueSnapshot(sim))
            {
                CeremonySeatHold hold = old as CeremonySeatHold;
                if (hold == null || old.Target != seat)
                {
                    continue;
                }
                // An unfinished hold on this seat is adopted as the pending owner. Its queue time
                // is stamped only if it has none, so the pending timeout measures from the first
                // time it was seen.
                if (!hold.AttendanceFinished)
                {
                    sCeremonyPendingOwners[simId] = hold;
                    if (!hold.AttendanceStarted
                        && hold.AttendanceQueuedAtTicks == 0)
                    {
                        hold.AttendanceQueuedAtTicks = SimClock.CurrentTicks;
                    }
                    return true;
                }
                // A finished hold on the same seat is made cancellable first so that
                // CancelInteraction can remove it.
                old.MustRun = false;
                old.CancellableByPlayer = true;
                sim.InteractionQueue.CancelInteraction(old, false);
            }

            // While the retry time has not been reached the call reports success without queuing
            // anything. Failures also push this time forward.
            long retryAt;
            if (sCeremonyFamilyNextSitRetryTicks.TryGetValue(simId, out retryAt)
                && SimClock.CurrentTicks < retryAt)
            {
                return true;
            }

            LockCeremonyFamilyMember(sim);
            HoldCeremonyParticipantNeeds(sim);
            sim.UnregisterGroupTalk();
            sim.InteractionQueue.CancelAllInteractions();
            // The fifth argument is false here, while QueueCeremonySeatHold passes true for the
            // same argument.
            CeremonySeatHold cycle = CeremonySeatHold.Singleton.CreateInstance(
                seat,
                sim,
                new InteractionPriority(InteractionPriorityLevel.UserDirected),
                false,
                false) as CeremonySeatHold;
            if (cycle == null)
            {
                return false;
            }
            cycle.MustRun = true;
            cycle.CancellableByPlayer = false;
            cycle.AttendanceQueuedAtTicks = SimClock.CurrentTicks;
            bool accepted = sim.InteractionQueue.AddNext(cycle);
            if (accepted)
            {
                // The pending owner is recorded only when the queue accepted the hold. If it did
                // not, the next call starts fresh after the retry delay.
                sCeremonyPendingOwners[simId] = cycle;
            }
            // The retry time is set whether or not the hold was accepted, which limits new holds
            // to one per two game minutes for each sim.
            sCeremonyFamilyNextSitRetryTicks[simId] =
                SimClock.CurrentTicks + SimClock.ConvertToTicks(
                    2f, TimeUnit.Minutes);
            Log("CEREMONY_OWNER QUEUE simId="
                + simId.ToString(CultureInfo.InvariantCulture)
                + " accepted=" + (accepted ? "1" : "0"));
            return accepted;
        }

        /// <summary>
        /// Returns true while the sim's recorded hold is still expected to start. Stale entries (a
        /// different actor or seat, a finished hold, or a sim already seated) are removed and false
        /// is returned. A hold that has not started is given 15 game minutes if it is still in the
        /// queue and 2 if it has left the queue. When that time runs out the hold is dropped,
        /// cancelled if still queued, and reported as a dispatch failure.
        /// </summary>
        private static bool CeremonyAttendancePending(
            Sim sim,
            GameObject seat)
        {
            // There are no null checks here. The only caller shown runs CanQueueCeremonySeatHold
            // first.
            ulong simId = sim.SimDescription.SimDescriptionId;
            CeremonySeatHold hold;
            if (!sCeremonyPendingOwners.TryGetValue(simId, out hold))
            {
                return false;
            }

            if (hold == null || hold.Actor != sim || hold.Target != seat
                || hold.AttendanceFinished)
            {
                sCeremonyPendingOwners.Remove(simId);
                return false;
            }
            // Once the hold has started it stays pending until it is finished or replaced, with no
            // timeout.
            if (hold.AttendanceStarted)
            {
                return true;
            }
            if (IsCeremonyFamilySeatedOn(sim, seat))
            {
                sCeremonyPendingOwners.Remove(simId);
                return false;
            }

            bool inQueue = false;
            foreach (InteractionInstance candidate
                in CeremonyQueueSnapshot(sim))
            {
                if (ReferenceEquals(candidate, hold))
                {
                    inQueue = true;
                    break;
                }
            }

            // Example: queued at tick T and no longer in the queue, the hold times out once
            // CurrentTicks reaches T plus two game minutes of ticks.
            long waitedTicks =
                SimClock.CurrentTicks - hold.AttendanceQueuedAtTicks;
            long limitTicks = SimClock.ConvertToTicks(
                inQueue ? 15f : 2f, TimeUnit.Minutes);
            if (waitedTicks < limitTicks)
            {
                return true;
            }

            sCeremonyPendingOwners.Remove(simId);
            if (inQueue)
            {
                hold.MustRun = false;
                hold.CancellableByPlayer = true;
                // The hold is made cancellable before CancelInteraction, because it was queued
                // with MustRun set and not cancellable by the player.
                sim.InteractionQueue.CancelInteraction(hold, false);
            }
            CeremonyAttendanceDispatchFailed(
                sim,
                inQueue
                    ? "not-promoted-15m"
                    : "accepted-then-disappeared");
            // True is returned even after a timeout. The caller then queues nothing this call, and
            // the retry delay set by the failure handler keeps it from queuing for two more
            // minutes.
            return true;
        }

        /// <summary>
        /// Raises the sim's shared route failure count and delays the next sit attempt by two game
        /// minutes. Because the count is shared, repeated dispatch failures bring the three-failure
        /// eject limit closer.
        /// </summary>
        private static void CeremonyAttendanceDispatchFailed(
            Sim sim,
            string reason)
        {
            ulong simId = sim.SimDescription.SimDescriptionId;
            int fails;
            sCeremonyGuestSeatRouteFails.TryGetValue(simId, out fails);
            sCeremonyGuestSeatRouteFails[simId] = fails + 1;
            sCeremonyFamilyNextSitRetryTicks[simId] =
                SimClock.CurrentTicks + SimClock.ConvertToTicks(
                    2f, TimeUnit.Minutes);
            Log("CEREMONY_OWNER DISPATCH_FAILED simId="
                + simId.ToString(CultureInfo.InvariantCulture)
                + " failures=" + (fails + 1).ToString(
                    CultureInfo.InvariantCulture)
                + " reason=" + reason);
        }

        /// <summary>
        /// Returns the graveyard lot found by TryFindCityGraveyard, or null. The failure reason is
        /// discarded.
        /// </summary>
        internal static Lot CeremonyAttendanceLot()
        {
            Lot lot;
            string reason;
            return TryFindCityGraveyard(out lot, out reason) ? lot : null;
        }

        /// <summary>
        /// Returns true when the seat is free to enter: either no sim has claimed it or this sim
        /// holds the claim. The sim must also pass CanQueueCeremonySeatHold.
        /// </summary>
        internal static bool CeremonyAttendanceTurn(
            Sim sim,
            GameObject seat)
        {
            if (!CanQueueCeremonySeatHold(sim, seat))
            {
                return false;
            }
            ulong owner;
            return !sCeremonySeatEntryOwners.TryGetValue(seat, out owner)
                || owner == sim.SimDescription.SimDescriptionId;
        }

        /// <summary>
        /// Claims the seat's entry for this sim. The same sim may claim it again, and any other sim
        /// is refused until EndCeremonySeatEntry or StopCeremonyFamilyController releases it.
        /// </summary>
        internal static bool BeginCeremonySeatEntry(
            Sim sim,
            GameObject seat)
        {
            if (!CeremonyAttendanceTurn(sim, seat))
            {
                return false;
            }
            sCeremonySeatEntryOwners[seat] =
                sim.SimDescription.SimDescriptionId;
            return true;
        }

        /// <summary>
        /// Releases the seat claim only when this sim owns it, so a late call from another sim
        /// cannot free a claim it does not hold.
        /// </summary>
        internal static void EndCeremonySeatEntry(
            Sim sim,
            GameObject seat)
        {
            if (sim == null || sim.SimDescription == null || seat == null)
            {
                return;
            }
            ulong owner;
            if (sCeremonySeatEntryOwners.TryGetValue(seat, out owner)
                && owner == sim.SimDescription.SimDescriptionId)
            {
                sCeremonySeatEntryOwners.Remove(seat);
            }
        }

        internal static bool CeremonyAttendanceSeated(
            Sim sim,
            GameObject seat)
        {
            return IsCeremonyFamilySeatedOn(sim, seat);
        }

        /// <summary>
        /// Marks the sim as having been seated and sets its failure count back to zero, so later
        /// route failures count from the start toward the eject limit.
        /// </summary>
        internal static void CeremonyAttendanceEntered(
            Sim sim,
            GameObject seat)
        {
            if (!CanQueueCeremonySeatHold(sim, seat))
            {
                return;
            }
            ulong simId = sim.SimDescription.SimDescriptionId;
            sCeremonyFamilyWasSeated[simId] = true;
            sCeremonyGuestSeatRouteFails[simId] = 0;
        }

        /// <summary>
        /// Records a route failure reported from outside this file. It raises the shared failure
        /// count and delays the next sit attempt by two game minutes, in the same way as a dispatch
        /// failure.
        /// </summary>
        internal static void CeremonyAttendanceFailed(Sim sim)
        {
            if (sim == null || sim.SimDescription == null)
            {
                return;
            }
            ulong simId = sim.SimDescription.SimDescriptionId;
            int fails;
            sCeremonyGuestSeatRouteFails.TryGetValue(simId, out fails);
            sCeremonyGuestSeatRouteFails[simId] = fails + 1;
            sCeremonyFamilyNextSitRetryTicks[simId] =
                SimClock.CurrentTicks + SimClock.ConvertToTicks(
                    2f, TimeUnit.Minutes);
            Log("CEREMONY_OWNER ROUTE_FAILED simId="
                + simId.ToString(CultureInfo.InvariantCulture)
                + " failures=" + (fails + 1).ToString(
                    CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Leaves the sim with only the given owner interaction and its current interaction. Every
        /// other queued entry is made cancellable and then cancelled, and the sim leaves any group
        /// talk first.
        /// </summary>
        internal static void CeremonyAttendanceQuiet(
            Sim sim,
            InteractionInstance owner)
        {
            if (sim == null || sim.InteractionQueue == null)
            {
                return;
            }
            sim.UnregisterGroupTalk();
            foreach (InteractionInstance candidate
                in CeremonyQueueSnapshot(sim))
            {
                if (candidate != owner && candidate != sim.CurrentInteraction)
                {
                    candidate.MustRun = false;
                    candidate.CancellableByPlayer = true;
                    sim.InteractionQueue.CancelInteraction(
                        candidate, false);
                }
            }
        }

        /// <summary>
        /// Orders benches in rows by their distance from the coffin along the facing direction of
        /// the first bench, then by CeremonyBenchDistanceSquared within a row. sMourningCoffin is
        /// read without a check, so it must be set before this is called. Lists with fewer than two
        /// benches are left as they are.
        /// </summary>
        private static void SortCeremonyBenchesForFamily(
            List<GameObject> benches)
        {
            if (benches.Count < 2)
            {
                return;
            }
            // All benches are measured along the first bench's facing, which assumes they face the
            // same way.
            Vector3 facing = NormalizeHorizontalForward(benches[0].ForwardVector);
            Vector3 coffinPosition = sMourningCoffin.Position;
            benches.Sort(delegate(GameObject left, GameObject right)
            {
                float da = Math.Abs((coffinPosition.x - left.Position.x) * facing.x
                    + (coffinPosition.z - left.Position.z) * facing.z);
                float db = Math.Abs((coffinPosition.x - right.Position.x) * facing.x
                    + (coffinPosition.z - right.Position.z) * facing.z);
                // Depths are rounded to half units to form rows. Example: depths 1.2 and 1.4 give
                // floor(2.9)=2 and floor(3.3)=3, so the first bench sorts first. Depths 1.2 and
                // 1.3 both give 2 and fall through to the distance tie-break.
                int row = ((int)Math.Floor(da * 2f + 0.5f)).CompareTo(
                    (int)Math.Floor(db * 2f + 0.5f));
                if (row != 0)
                {
                    return row;
                }
                return CeremonyBenchDistanceSquared(left)
                    .CompareTo(CeremonyBenchDistanceSquared(right));
            });
        }

        /// <summary>
        /// Arms the repeating family seating update only after the family gathering has started and
        /// only when no alarm is held. The update first runs after one game minute and then every
        /// minute after that. If arming throws, the handle stays invalid, so a later call can try
        /// again.
        /// </summary>
        private static void ScheduleCeremonyFamilyController()
        {
            if (!sCeremonyFamilyGatherStarted
                || sCeremonyFamilyControllerAlarm
                    != AlarmHandle.kInvalidHandle)
            {
                return;
            }
            try
            {
                sCeremonyFamilyControllerAlarm =
                    AlarmManager.Global.AddAlarmRepeating(
                        1f,
                        TimeUnit.Minutes,
                        CeremonyFamilyArrivalUpdate,
                        1f,
                        TimeUnit.Minutes,
                        "Afterlife ceremony family seating",
                        AlarmType.DeleteOnReset,
                        null);
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_FAMILY CONTROLLER_ARM", ex);
            }
        }

        /// <summary>
        /// Removes the seating alarm and always resets the handle, even if removal throws. It also
        /// drops every seat claim and pending hold. Failure counts and retry times are not cleared
        /// here.
        /// </summary>
        private static void StopCeremonyFamilyController()
        {
            if (sCeremonyFamilyControllerAlarm
                != AlarmHandle.kInvalidHandle)
            {
                try
                {
                    AlarmManager.Global.RemoveAlarm(
                        sCeremonyFamilyControllerAlarm);
                }
                catch (Exception ex)
                {
                    LogException(
                        "CEREMONY_FAMILY CONTROLLER_STOP", ex);
                }
            }
            sCeremonyFamilyControllerAlarm = AlarmHandle.kInvalidHandle;
            sCeremonySeatEntryOwners.Clear();
            sCeremonyPendingOwners.Clear();
            sCeremonyAudienceWaitLogAt = 0;
        }

    /// <summary>
    /// Looks up the relationship type by name in every loaded assembly and returns the first match.
    /// It returns null when there is no match or when the scan throws. Nothing is cached, so each
    /// call scans again.
    /// </summary>
    private static Type FindCeremonyRelationshipType()
    {
        try
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies != null)
            {
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly assembly = assemblies[i];
                    if (assembly == null) continue;
                    Type type =
                        assembly.GetType("Sims3.Gameplay.Socializing.Relationship", false);
                    if (type != null) return type;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Finds the relationship object between two different sims through reflection. The first pass
    /// tries static Get or GetRelationship methods that take two SimDescription-compatible
    /// arguments and a bool. The second pass tries the two-argument forms. The first non-null
    /// result wins. A method that throws is skipped, and the same sim on both sides returns null.
    /// </summary>
    private static object FindCeremonyRelationship(
        SimDescription first,
        SimDescription second)
    {
        if (first == null || second == null
            || first.SimDescriptionId == second.SimDescriptionId)
        {
            return null;
        }
        Type type = FindCeremonyRelationshipType();
        if (type == null) return null;
        try
        {
            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (methods == null) return null;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                {
                    MethodInfo method = methods[methodIndex];
                    if (method == null) continue;
                    string name = method.Name ?? "";
                    if (name != "Get" && name != "GetRelationship") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters == null) continue;
                    // Three-argument forms are tried before two-argument ones, because both passes
                    // run over the same method list.
                    bool viableShape =
                        (pass == 0
                            && parameters.Length == 3
                            && parameters[2].ParameterType == typeof(bool))
                        || (pass == 1 && parameters.Length == 2);
                    if (!viableShape) continue;
                    if (!parameters[0].ParameterType.IsAssignableFrom(typeof(SimDescription))
                        || !parameters[1].ParameterType.IsAssignableFrom(typeof(SimDescription)))
                    {
                        continue;
                    }
                    // False is always passed as the bool argument.
                    object[] args = parameters.Length == 3
                        ? new object[] { first, second, false }
                        : new object[] { first, second };
                    try
                    {
                        object result = method.Invoke(null, args);
                        if (result != null) return result;
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads a liking value, first from members on the relationship itself and then from its nested
    /// long-term relationship object. When nothing is found or the value does not convert to a
    /// float, it returns 0.
    /// </summary>
    private static float ReadCeremonyRelationshipLiking(object relationship)
    {
        if (relationship == null) return 0f;
        object value = ReadHierarchyMember(relationship,
            "CurrentLTRLiking", "LTRLiking", "Liking", "mLiking");
        if (value == null)
        {
            object lt = ReadHierarchyMember(relationship,
                "LTRelationship", "mLTRelationship",
                "LongTermRelationship", "mLongTermRelationship");
            value = ReadHierarchyMember(lt,
                "Liking", "mLiking", "LTRLiking", "CurrentLTRLiking");
        }
        if (value == null) return 0f;
        try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
        catch { }
        return 0f;
    }

    /// <summary>
    /// Reads a boolean relationship flag. It first tries a member with the given name or its
    /// m-prefixed form, then a parameterless instance method that returns bool. Example:
    /// "AreFriends" tries AreFriends, mAreFriends, then AreFriends(). The return value says whether
    /// a bool was found; when it was not, value stays false.
    /// </summary>
    private static bool ReadCeremonyRelationshipFlag(
        object relationship,
        string name,
        out bool value)
    {
        value = false;
        if (relationship == null || string.IsNullOrEmpty(name)) return false;
        object field = ReadHierarchyMember(relationship, name, "m" + name);
        if (field is bool)
        {
            value = (bool)field;
            return true;
        }
        try
        {
            MethodInfo method = relationship.GetType().GetMethod(name,
                BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);
            if (method != null && method.ReturnType == typeof(bool))
            {
                object result = method.Invoke(relationship, null);
                if (result is bool)
                {
                    value = (bool)result;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns true when the sim should not be treated as a guest. Each probe runs in order, stops
    /// at the first match and reports it in detail: an assigned role on the sim or its description,
    /// a service-person flag, service runtime flags, then the type name of the current interaction.
    /// Each probe has its own catch, so a probe that throws falls through to the next one.
    /// </summary>
    private static bool IsCeremonyRoleOrServiceSim(
        SimDescription description,
        Sim sim,
        out string detail)
    {
        detail = "";
        if (description == null || sim == null || sim.HasBeenDestroyed)
        {
            // Missing or destroyed sims count as excluded, so callers never try to seat them.
            return true;
        }
        try
        {
            object role = ReadHierarchyMember(sim,
                "AssignedRole", "CurrentRole",
                "mAssignedRole", "mCurrentRole");
            if (role == null)
            {
                role = ReadHierarchyMember(description,
                    "AssignedRole", "CurrentRole",
                    "mAssignedRole", "mCurrentRole");
            }
            if (role != null)
            {
                detail = "role:" + SafeName(
                    role.GetType().FullName ?? role.GetType().Name);
                return true;
            }
        }
        catch { }
        try
        {
            object servicePerson =
                ReadHierarchyMember(description, "IsServicePerson",
                    "mIsServicePerson");
            if (servicePerson is bool && (bool)servicePerson)
            {
                detail = "service-person";
                return true;
            }
        }
        catch { }
        try
        {
            object performing = ReadHierarchyMember(sim,
                "IsPerformingAService", "mIsPerformingAService",
                "WasCreatedByAService", "CreatedByService",
                "mCreatedByService");
            if (performing is bool && (bool)performing)
            {
                detail = "service-runtime";
                return true;
            }
        }
        catch { }
        try
        {
            InteractionInstance current = sim.CurrentInteraction;
            if (current != null)
            {
                string typeName = current.GetType().FullName
                    ?? current.GetType().Name ?? "";
                // Matching on the interaction's type name picks up work interactions such as
                // tending, the concession stand, paparazzi roles and anything in a Services
                // namespace.
                if (typeName.IndexOf("+Tend",
                        StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("TendRegister",
                        StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("TendConcessionsStand",
                        StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("RolePaparazzi",
                        StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf(".Services.",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    detail = "work-interaction:" + SafeName(typeName);
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Filters possible guests. It rejects a zero id, the deceased, the cemetery keeper, members of
    /// the family household, the dead, sims of the wrong age, sims that are not instantiated,
    /// press, non-humans, and sims that are busy with a role or service. Busy sims are logged, and
    /// the other rejections are silent.
    /// </summary>
    private static bool IsCeremonyGuestCandidate(
        SimDescription description,
        Household family)
    {
        if (description == null
            || description.SimDescriptionId == 0UL
            || description.SimDescriptionId == sMourningDeceasedSimId
            || description.SimDescriptionId == sCemeteryKeeperSimId)
        {
            return false;
        }
        if (family != null && description.Household == family)
        {
            return false;
        }
        try
        {
            // If reading IsDead throws, the check is skipped and the candidate keeps going. If
            // reading IsHuman throws, the candidate is rejected.
            if (description.IsDead)
            {
                return false;
            }
        }
        catch { }
        if (!IsCeremonyFamilyAge(description))
        {
            return false;
        }
        Sim sim = description.CreatedSim;
        if (sim == null || sim.HasBeenDestroyed)
        {
            return false;
        }
        if (IsCeremonyPress(sim))
        {
            return false;
        }
        try
        {
            if (!sim.IsHuman) return false;
        }
        catch
        {
            return false;
        }
        string detail;
        if (IsCeremonyRoleOrServiceSim(description, sim, out detail))
        {
            Log("CEREMONY_GUEST CANDIDATE_SKIP_BUSY simId="
                + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture)
                + " name="
                + SafeName(description.FullName)
                + " detail="
                + SafeName(detail));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rates how well a candidate knows the deceased or the family. The anchors are the deceased
    /// plus the family members without duplicate ids. Anchors with negative liking or no
    /// acquaintance are ignored. It returns false with label "stranger" and liking 0 when no anchor
    /// counts. Example: liking 20 with the deceased, acquainted only, and 45 with a family member
    /// who is a friend gives 45 and "friend".
    /// </summary>
    private static bool TryClassifyCeremonyGuestRelationship(
        SimDescription candidate,
        SimDescription deceased,
        List<SimDescription> familyMembers,
        out float bestLiking,
        out string relationLabel)
    {
        // The very low starting value makes sure the first counted liking replaces it.
        bestLiking = -999999f;
        relationLabel = "stranger";
        bool hasKnown = false;
        bool hasFriend = false;
        List<SimDescription> anchors = new List<SimDescription>();
        if (deceased != null)
        {
            anchors.Add(deceased);
        }
        if (familyMembers != null)
        {
            for (int i = 0; i < familyMembers.Count; i++)
            {
                SimDescription family = familyMembers[i];
                if (family == null)
                {
                    continue;
                }
                bool duplicate = false;
                for (int j = 0; j < anchors.Count; j++)
                {
                    if (anchors[j] != null
                        && anchors[j].SimDescriptionId
                            == family.SimDescriptionId)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    anchors.Add(family);
                }
            }
        }

        for (int i = 0; i < anchors.Count; i++)
        {
            SimDescription anchor = anchors[i];
            object relationshipValue = FindCeremonyRelationship(
                anchor, candidate);
            if (relationshipValue == null)
            {
                continue;
            }
            float liking = ReadCeremonyRelationshipLiking(
                relationshipValue);
            // A liking of exactly 0 still counts. Only negative values are skipped.
            if (liking < 0f)
            {
                continue;
            }
            // When the acquaintance flag cannot be read, the anchor counts as acquainted.
            bool acquainted = true;
            bool flag;
            if (ReadCeremonyRelationshipFlag(
                    relationshipValue,
                    "AreAcquaintedOrBetter",
                    out flag))
            {
                acquainted = flag;
            }
            if (!acquainted)
            {
                continue;
            }
            hasKnown = true;
            bool friend = false;
            if (ReadCeremonyRelationshipFlag(
                    relationshipValue, "AreFriends", out flag))
            {
                friend = flag;
            }
            // The friend label can come from any counted anchor, not only the one that gives the
            // best liking.
            if (friend)
            {
                hasFriend = true;
            }
            if (liking > bestLiking)
            {
                bestLiking = liking;
            }
        }

        if (!hasKnown)
        {
            bestLiking = 0f;
            relationLabel = "stranger";
            return false;
        }
        relationLabel = hasFriend ? "friend" : "known";
        return true;
    }

    /// <summary>
    /// Clears the guest plan collections and counters and marks the plan as not ready and the
    /// guests as not finished. Each Clear has its own catch, so one failing collection does not
    /// stop the others from being cleared.
    /// </summary>
    private static void ResetCeremonyGuestPlan()
    {
        try { sCeremonyGuestPlanIds.Clear(); } catch { }
        try { sCeremonyGuestPlanSeats.Clear(); } catch { }
        try { sCeremonyGuestPlanBatch.Clear(); } catch { }
        try { sCeremonyGuestPlanRelation.Clear(); } catch { }
        sCeremonyGuestBatchCount = 0;
        sCeremonyGuestNextBatch = 0;
        sCeremonyGuestFreeSeatCount = 0;
        sCeremonyGuestPlanReady = false;
        sCeremonyGuestsFinished = false;
    }
}
}
