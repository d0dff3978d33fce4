/*
 * Runs the per-tick control loop for spirit-bond visits, plus the helpers it and other visit code
 * rely on. For each open visit record, the loop finds the ghost and the living caller in the
 * supplied Sim snapshot and re-checks any grouping situation. It then locks the ghost and tops up
 * its needs. Shared-activity and TV sessions take precedence; otherwise other actions are
 * cancelled, the ghost is kept following the caller, and a greeting or farewell state machine is
 * advanced. Following uses wall-clock retry and failure counters keyed by the dead Sim's id. The
 * rest of the file handles daily bond decay, Sim and grave lookup, the visit permission check, and
 * spawning a visit ghost beside the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Misc;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Called with a snapshot of Sims, so both participants are looked up in that array rather
        /// than by a fresh world query. Each record is handled on its own; a `continue` only skips
        /// the rest of that record's work. Greeting stages go 0 (arrival hug), 1 (first caller
        /// social), 2 (second caller social), 3 (group start), 4 (settled). Farewell stages go 1
        /// (caller social), 2 (hug), 3 (hug window), then finish.
        /// </summary>
        private static void EnforceSpiritBondVisitControl(Sim[] sims)
        {
            // Does nothing while the afterlife world is closing, so no visit state is changed or
            // Sims are touched during teardown.
            if (sAfterlifeWorldClosing) return;
            EnsureSpiritBondStores();
            // The stores are ensured first so the null check below only catches a genuinely empty
            // or unavailable list.
            if (sSpiritVisitRecords == null || sSpiritVisitRecords.Count == 0) return;

            // One game-clock reading is shared by every record this pass, so all deadlines compare
            // against the same instant.
            long now = SimClock.CurrentTicks;
            for (int i = 0; i < sSpiritVisitRecords.Count; i++)
            {
                SpiritVisitRecord record = sSpiritVisitRecords[i];
                // Farewell stage 4 or higher marks a visit that is over; it is skipped but left in
                // the list.
                if (record == null || record.FarewellStage >= 4) continue;

                Sim ghost = FindSpiritVisitSimInSnapshot(sims, record.DeadId);
                Sim living = FindSpiritVisitSimInSnapshot(sims, record.LivingId);
                // If either Sim is not instantiated in this snapshot, the record is left untouched
                // until a later pass finds both.
                if (ghost == null || living == null) continue;

                try { EnforceGhostNonSelectable(ghost, "spirit-bond-focused-visit"); }
                catch { }

                // A group counts as alive only if it is still registered under the dead id and
                // contains both Sims. Any exception while checking is treated as a dead group.
                if (record.GroupStarted)
                {
                    GroupingSituation situation = null;
                    bool groupStillAlive = sSpiritVisitGroups.TryGetValue(record.DeadId, out situation) && situation != null;
                    if (groupStillAlive)
                    {
                        try { groupStillAlive = situation.IsSimInGroup(living) && situation.IsSimInGroup(ghost); }
                        catch { groupStillAlive = false; }
                    }
                    if (!groupStillAlive)
                    {
                        // Dropping back to greeting stage 3 with the group timer at zero makes the
                        // stage-3 branch retry grouping on the next eligible pass.
                        // GroupAttemptCount is not reset, so a visit that already used three
                        // attempts falls straight to direct follow on the next failure.
                        record.GroupStarted = false;
                        record.GreetingStage = 3;
                        record.NextGroupAttemptTicks = 0L;
                        Log("SPIRIT_BOND GROUP_REBUILD_REQUIRED dead=" + record.DeadId.ToString(CultureInfo.InvariantCulture));
                    }
                }

                LockSpiritVisitGhost(ghost);
                MaintainSpiritVisitNeeds(ghost, record.DeadId);

                // An active shared activity or TV session owns the ghost for this pass. Cancelling
                // actions, following and scripted socials are skipped, since they would interrupt
                // that session.
                if (MaintainSpiritSharedActivitySession(record, ghost, living))
                {
                    continue;
                }

                if (MaintainSpiritTvSession(record, ghost, living))
                {
                    continue;
                }

                // The cancel count is only used for the FOCUS log at the end, when no greeting or
                // farewell step runs.
                int cancelled = CancelSpiritVisitOtherActions(ghost, living);
                MaintainSpiritVisitDirectFollow(record, ghost, living);

                // The greeting machine runs only before any farewell has begun. Once FarewellStage
                // is above zero, the farewell branch takes over even if the greeting never reached
                // stage 4.
                if (record.GreetingStage < 4 && record.FarewellStage == 0)
                {
                    // Scripted steps wait until their retry time has passed and the ghost's queue
                    // is free, so a queued hug or social is not stacked on top of another action.
                    if (record.NextScriptedSocialAttemptTicks <= now && GhostNightQueueIsFree(ghost))
                    {
                        string scriptedDetail = "";
                        bool queuedScripted = false;
                        if (record.GreetingStage == 0)
                        {
                            // The hug-acceptance override is opened before queuing the hug. It is
                            // closed right away if queuing fails, and otherwise only when stage 1
                            // runs after the hug window.
                            BeginSpiritHugAcceptanceOverride(record, living, ghost);
                            queuedScripted = TryQueueSpiritVisitHug(ghost, living, "bond-arrival-hug", out scriptedDetail);
                            if (queuedScripted)
                            {
                                record.GreetingStage = 1;
                                // Stage 1 is not entered until SpiritHugLoyalUntil(now) has
                                // passed. The reset logic below deliberately leaves this value
                                // alone when stage 1 was just reached.
                                record.NextScriptedSocialAttemptTicks = SpiritHugLoyalUntil(now);
                                Log("SPIRIT_BOND HUG_LOYAL_WINDOW arrival until=" + record.NextScriptedSocialAttemptTicks.ToString(CultureInfo.InvariantCulture));
                            }
                            else EndSpiritHugAcceptanceOverride(record, living, ghost, "arrival-queue-failed");
                        }
                        else if (record.GreetingStage == 1)
                        {
                            // Reaching stage 1 means the hug window has elapsed, so the override
                            // is closed before the next social, even if that social then fails to
                            // queue.
                            EndSpiritHugAcceptanceOverride(record, living, ghost, "arrival-hug-finished");
                            queuedScripted = TryQueueSpiritVisitCallerSocial(ghost, living, out scriptedDetail);
                            if (queuedScripted) record.GreetingStage = 2;
                        }
                        else if (record.GreetingStage == 2)
                        {
                            queuedScripted = TryQueueSpiritVisitCallerSocial(ghost, living, out scriptedDetail);
                            if (queuedScripted) record.GreetingStage = 3;
                        }
                        else
                        {
                            // While the group retry timer is pending, the record is skipped
                            // entirely, including the greeting log below.
                            if (record.NextGroupAttemptTicks > now) continue;
                            // The ghost is unlocked only for the group-start attempt and is locked
                            // again afterwards, whether grouping succeeds or fails.
                            UnlockSpiritVisitGhost(record.DeadId, ghost);
                            BeginSpiritHugAcceptanceOverride(record, living, ghost);
                            record.GroupAttemptCount++;
                            record.GroupAttempted = true;
                            string groupDetail;
                            record.GroupStarted = TryStartSpiritVisitGroup(living, ghost, out groupDetail);
                            EndSpiritHugAcceptanceOverride(record, living, ghost, "group-start-attempt");
                            if (record.GroupStarted)
                            {
                                LockSpiritVisitGhost(ghost);
                                CancelSpiritVisitCallerChatter(ghost, living);
                                record.GreetingStage = 4;
                                record.NextGroupAttemptTicks = 0L;
                                record.NextScriptedSocialAttemptTicks = 0L;
                            }
                            else
                            {
                                LockSpiritVisitGhost(ghost);
                                // Example: attempts one and two fail and each schedules a retry
                                // two game hours later. A third failure moves to stage 4, where
                                // the ghost relies only on direct following.
                                if (record.GroupAttemptCount >= 3)
                                {
                                    record.GreetingStage = 4;
                                    record.NextGroupAttemptTicks = 0L;
                                    record.NextScriptedSocialAttemptTicks = 0L;
                                    CancelSpiritVisitCallerChatter(ghost, living);
                                    Log("SPIRIT_BOND GROUP_FALLBACK_DIRECT_FOLLOW dead=" + record.DeadId.ToString(CultureInfo.InvariantCulture));
                                }
                                else
                                {
                                    record.NextGroupAttemptTicks = now + SimClock.ConvertToTicks(2f, TimeUnit.Hours);
                                }
                            }
                            Log("SPIRIT_BOND GROUP_ATTEMPT started=" + (record.GroupStarted ? "1" : "0") + " try=" + record.GroupAttemptCount.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(groupDetail));
                            // The group branch logs its own line and skips the shared greeting
                            // bookkeeping below.
                            continue;
                        }
                        // Failure before stage 3 retries in two game hours. Success resets the
                        // timer to zero, so the next stage can run on the next pass. The exception
                        // is a hug that just set stage 1, which keeps its loyal-window deadline.
                        // Example: stage 2 queues its social and becomes 3, and the timer becomes
                        // 0.
                        if (!queuedScripted && record.GreetingStage < 3)
                            record.NextScriptedSocialAttemptTicks = now + SimClock.ConvertToTicks(2f, TimeUnit.Hours);
                        else if (!queuedScripted || record.GreetingStage != 1)
                            record.NextScriptedSocialAttemptTicks = 0L;
                        Log("SPIRIT_BOND GREETING stage=" + record.GreetingStage.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(scriptedDetail));
                    }
                }
                else if (record.FarewellStage > 0)
                {
                    // A set farewell deadline that has passed ends the visit at once, whatever
                    // farewell stage it is in. A deadline of zero means none is enforced.
                    if (record.FarewellDeadlineTicks > 0L && now >= record.FarewellDeadlineTicks)
                    {
                        FinishSpiritVisitNow(record, ghost, living);
                    }
                    else if (record.NextScriptedSocialAttemptTicks <= now && GhostNightQueueIsFree(ghost))
                    {
                        string scriptedDetail = "";
                        bool queuedScripted = false;
                        if (record.FarewellStage == 1)
                        {
                            queuedScripted = TryQueueSpiritVisitCallerSocial(ghost, living, out scriptedDetail);
                            if (queuedScripted) record.FarewellStage = 2;
                        }
                        else if (record.FarewellStage == 2)
                        {
                            BeginSpiritHugAcceptanceOverride(record, living, ghost);
                            queuedScripted = TryQueueSpiritVisitHug(ghost, living, "bond-farewell-hug", out scriptedDetail);
                            if (queuedScripted)
                            {
                                record.FarewellStage = 3;
                                // Stage 3 waits out the hug window; the next eligible pass closes
                                // the override and finishes the visit.
                                record.NextScriptedSocialAttemptTicks = SpiritHugLoyalUntil(now);
                                Log("SPIRIT_BOND HUG_LOYAL_WINDOW farewell until=" + record.NextScriptedSocialAttemptTicks.ToString(CultureInfo.InvariantCulture));
                            }
                            else EndSpiritHugAcceptanceOverride(record, living, ghost, "farewell-queue-failed");
                        }
                        else if (record.FarewellStage == 3)
                        {
                            EndSpiritHugAcceptanceOverride(record, living, ghost, "farewell-hug-finished");
                            FinishSpiritVisitNow(record, ghost, living);
                            continue;
                        }
                        // Same retry rule as the greeting: failures before stage 3 wait two game
                        // hours. A hug that just moved to stage 3 keeps its window deadline, and
                        // other successes reset the timer to zero.
                        if (!queuedScripted && record.FarewellStage < 3)
                            record.NextScriptedSocialAttemptTicks = now + SimClock.ConvertToTicks(2f, TimeUnit.Hours);
                        else if (!queuedScripted || record.FarewellStage != 3)
                            record.NextScriptedSocialAttemptTicks = 0L;
                        Log("SPIRIT_BOND FAREWELL stage=" + record.FarewellStage.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(scriptedDetail));
                    }
                }
                else if (cancelled > 0)
                {
                    // Reached only when greeting is done and no farewell is running, i.e. the
                    // settled visit. It logs only when something was actually cancelled.
                    Log("SPIRIT_BOND FOCUS dead=" + record.DeadId.ToString(CultureInfo.InvariantCulture) + " living=" + record.LivingId.ToString(CultureInfo.InvariantCulture) + " cancelled=" + cancelled.ToString(CultureInfo.InvariantCulture) + " group=" + (record.GroupStarted ? "1" : "0"));
                }
            }
        }

        /// <summary>
        /// Counts as queued only if the running interaction, or one in the queue snapshot, is a
        /// visit-follow aimed at this exact caller object. A follow aimed at another Sim does not
        /// count.
        /// </summary>
        private static bool HasSpiritVisitFollowQueued(Sim ghost, Sim caller)
        {
            if (ghost == null || caller == null || ghost.InteractionQueue == null) return false;
            try
            {
                SpiritVisitFollowInteraction current = ghost.CurrentInteraction as SpiritVisitFollowInteraction;
                if (current != null && object.ReferenceEquals(current.Target, caller)) return true;
            }
            catch { }
            try
            {
                List<InteractionInstance> queued = CeremonyQueueSnapshot(ghost);
                for (int i = 0; i < queued.Count; i++)
                {
                    SpiritVisitFollowInteraction follow = queued[i] as SpiritVisitFollowInteraction;
                    if (follow != null && object.ReferenceEquals(follow.Target, caller)) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The result and the detail text drive the retry policy in
        /// MaintainSpiritVisitDirectFollow. A detail containing "busy" means wait briefly without
        /// counting a failure. "near caller" means arrived, and "queued" marks a follow now in
        /// place.
        /// </summary>
        private static bool QueueSpiritVisitDirectFollow(Sim ghost, Sim caller, out string detail)
        {
            detail = "";
            if (ghost == null || caller == null || ghost.HasBeenDestroyed || caller.HasBeenDestroyed || ghost.InteractionQueue == null)
            {
                detail = "missing ghost/caller/queue";
                return false;
            }

            // Never teleport. If the caller is in transit, wait until an
            // actual destination lot exists; a ghost on another lot travels
            // to that destination.
            Lot callerDestination = SpiritVisitCallerDestination(caller);
            // Lots are compared by reference. When they differ, the travel helper's own result and
            // detail are returned unchanged.
            Lot ghostLot = SpiritSharedPhysicalLot(ghost);
            if (callerDestination == null)
            {
                detail = "busy: caller in transit, waiting for destination";
                return false;
            }
            if (ghostLot != callerDestination)
            {
                return QueueSpiritVisitDestinationTravel(ghost, caller, callerDestination, out detail);
            }

            float distance = 0f;
            try
            {
                Vector3 d = ghost.Position - caller.Position;
                // Only horizontal distance counts (the y component is zeroed), so height
                // differences between floors do not change it.
                distance = new Vector3(d.x, 0f, d.z).Length();
            }
            catch { }

            int ghostRoom = -1;
            int callerRoom = -1;
            try { ghostRoom = ghost.RoomId; } catch { }
            try { callerRoom = caller.RoomId; } catch { }
            // If neither room can be read, both stay -1 and count as the same room. Proximity then
            // rests on distance alone.
            bool sameRoom = (ghostRoom == callerRoom);

            // Within 5 units in the same room counts as arrived: nothing is queued and the call
            // reports success.
            if (distance <= 5f && sameRoom)
            {
                detail = "near caller same-room distance=" + distance.ToString("0.00", CultureInfo.InvariantCulture)
                    + " room=" + callerRoom.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            // Same lot as the caller, but in a different room or too far
            // away: keep following.
            if (!sameRoom)
            {
                Log("SPIRIT_BOND DIRECT_FOLLOW ROOM_MISMATCH ghostRoom=" + ghostRoom.ToString(CultureInfo.InvariantCulture) +
                    " callerRoom=" + callerRoom.ToString(CultureInfo.InvariantCulture) +
                    " distance=" + distance.ToString("0.00", CultureInfo.InvariantCulture));
            }

            // An existing follow is reported as success so a second copy is not queued every pass.
            if (HasSpiritVisitFollowQueued(ghost, caller))
            {
                detail = "follow already queued";
                return true;
            }
            if (!GhostNightQueueIsFree(ghost))
            {
                detail = "busy before same-lot follow";
                return false;
            }

            try
            {
                // The follow is created with the caller as target and runs at a long-lived posture
                // priority.
                SpiritVisitFollowInteraction follow = SpiritVisitFollowInteraction.Singleton.CreateInstance(
                    caller,
                    ghost,
                    new InteractionPriority(InteractionPriorityLevel.LongLivedPostureOrRequiredSubInteraction),
                    false,
                    false) as SpiritVisitFollowInteraction;
                if (follow == null)
                {
                    detail = "follow create failed";
                    return false;
                }

                // MustRun is set and AddNext places the follow directly after the current
                // interaction; whether it was accepted is returned as the result.
                follow.MustRun = true;
                bool added = ghost.InteractionQueue.AddNext(follow);
                detail = (added ? "same-lot follow queued distance=" : "same-lot follow rejected distance=") +
                         distance.ToString("0.00", CultureInfo.InvariantCulture);
                return added;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("SPIRIT_BOND DIRECT_FOLLOW_ROUTE", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a debug fragment such as "pt=12 cur=12 home=7 room=3". The point lot, current lot
        /// and home lot show "0" when absent or unreadable, the room shows -1, and a null Sim gives
        /// "null".
        /// </summary>
        private static string SpiritLotText(Sim sim)
        {
            string point = "0";
            string current = "0";
            string home = "0";
            int room = -1;
            if (sim == null) return "null";
            try
            {
                Lot lot = LotManager.GetLotAtPoint(sim.Position);
                if (lot != null) point = lot.LotId.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            try
            {
                Lot lot = sim.LotCurrent;
                if (lot != null) current = lot.LotId.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            try
            {
                Lot lot = sim.LotHome;
                if (lot != null) home = lot.LotId.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            try { room = sim.RoomId; } catch { }
            return "pt=" + point + " cur=" + current + " home=" + home + " room=" + room.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throttled by failure count: failures 1 to 5 always log, after that only every fifteenth
        /// (15, 30, 45...). It lists up to six queued interaction type names.
        /// </summary>
        private static void LogSpiritFollowProbe(Sim ghost, Sim caller, string detail, int fails)
        {
            if (fails > 5 && (fails % 15) != 0) return;
            try
            {
                StringBuilder queue = new StringBuilder();
                try
                {
                    List<InteractionInstance> items = CeremonyQueueSnapshot(ghost);
                    for (int i = 0; i < items.Count && i < 6; i++)
                    {
                        if (items[i] == null) continue;
                        if (queue.Length > 0) queue.Append(",");
                        queue.Append(items[i].GetType().Name);
                    }
                }
                catch { }
                Log("SPIRIT_BOND FOLLOW_PROBE fail=" + fails.ToString(CultureInfo.InvariantCulture) +
                    " detail=" + SafeName(detail) +
                    " ghost[" + SpiritLotText(ghost) + "] caller[" + SpiritLotText(caller) + "] ghostQueue=" + queue.ToString());
            }
            catch { }
        }


        /// <summary>
        /// Only acts during a settled or grouping visit: no farewell, greeting at stage 3 or later.
        /// Retry timing uses Environment.TickCount milliseconds rather than game time, so backoff
        /// runs in real time.
        /// </summary>
        private static void MaintainSpiritVisitDirectFollow(SpiritVisitRecord visit, Sim ghost, Sim caller)
        {
            if (visit == null || ghost == null || caller == null) return;
            if (visit.FarewellStage != 0 || visit.GreetingStage < 3) return;

            string detail;
            ulong deadKey = visit.DeadId;
            int now = Environment.TickCount;
            int retryAt;
            if (sSpiritFollowRetryTick.TryGetValue(deadKey, out retryAt))
            {
                // Comparing the signed difference instead of now >= retryAt keeps the check
                // correct when TickCount wraps past int.MaxValue.
                bool elapsed = ((now - retryAt) >= 0);
                if (!elapsed) return;
            }

            bool ok = QueueSpiritVisitDirectFollow(ghost, caller, out detail);

            if (!ok)
            {
                // A busy result (caller in transit, or ghost queue occupied) retries after 1.5
                // seconds and does not raise the failure count.
                bool busy = detail.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0;
                if (busy)
                {
                    sSpiritFollowRetryTick[deadKey] = now + 1500;
                }
                else
                {
                    int fails;
                    if (!sSpiritFollowFailCount.TryGetValue(deadKey, out fails)) fails = 0;
                    fails++;
                    sSpiritFollowFailCount[deadKey] = fails;
                    // Real failures back off 1.5 seconds for the first two and 4 seconds from the
                    // third on. Example: fails=3 gives now+4000.
                    int backoff = (fails < 3) ? 1500 : 4000;
                    sSpiritFollowRetryTick[deadKey] = now + backoff;
                    LogSpiritFollowProbe(ghost, caller, detail, fails);
                }
            }
            else
            {
                if (detail.StartsWith("near caller", StringComparison.Ordinal))
                {
                    // Arrived: clear failure state so later recalls start fresh.
                    sSpiritFollowFailCount.Remove(deadKey);
                    sSpiritFollowRetryTick.Remove(deadKey);
                }
                else
                {
                    // Follow queued: keep polling, but only set the next-check
                    // time if none is still pending.
                    int existing;
                    if (!sSpiritFollowRetryTick.TryGetValue(deadKey, out existing) ||
                        (now - existing) >= 0)
                    {
                        sSpiritFollowRetryTick[deadKey] = now + 1500;
                    }
                }
            }

            // Logs every failure and every pass whose detail mentions "queued", including "follow
            // already queued". Plain arrivals stay quiet.
            if (!ok || detail.IndexOf("queued", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Log("SPIRIT_BOND DIRECT_FOLLOW ok=" + (ok ? "1" : "0") + " group=" + (visit.GroupStarted ? "1" : "0") + " living=" + visit.LivingId.ToString(CultureInfo.InvariantCulture) + " dead=" + visit.DeadId.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(detail));
            }
        }

        /// <summary>
        /// Catches up decay for every whole day after LastDecayDay and before today; the current
        /// day is never decayed. Example: LastDecayDay=10, today=13 decays days 11 and 12, so score
        /// 7 becomes 2 then 0. LastDecayDay ends at 12.
        /// </summary>
        private static void ApplySpiritBondDecay(SpiritBondRecord record)
        {
            if (record == null) return;
            long today = SpiritBondCurrentDay();
            // The daily gain counter is reset when the stored gain day differs from the current
            // day.
            if (record.GainDay != today) { record.GainDay = today; record.GainToday = 0; }
            // Clamped at zero, so a negative LastDecayDay does not start decay before day 0.
            long start = record.LastDecayDay + 1; if (start < 0L) start = 0L;
            for (long day = start; day < today; day++)
            {
                int before = record.Score;
                record.Score -= 5;
                // The score never goes below zero; a day that changes nothing is still recorded
                // but not logged.
                if (record.Score < 0) record.Score = 0;
                if (before != record.Score)
                    Log("SPIRIT_BOND DECAY living=" + record.LivingId.ToString(CultureInfo.InvariantCulture) + " dead=" + record.DeadId.ToString(CultureInfo.InvariantCulture) + " day=" + day.ToString(CultureInfo.InvariantCulture) + " before=" + before.ToString(CultureInfo.InvariantCulture) + " after=" + record.Score.ToString(CultureInfo.InvariantCulture));
                record.LastDecayDay = day;
            }
        }

        /// <summary>
        /// Scans all live Sim objects for a matching description id. An id of 0 or a failed query
        /// returns null.
        /// </summary>
        private static Sim FindInstantiatedSimByDescriptionId(ulong simId)
        {
            if (simId == 0) return null;
            Sim[] sims = null;
            try { sims = Queries.GetObjects<Sim>(); } catch { }
            if (sims == null) return null;
            for (int i = 0; i < sims.Length; i++)
            {
                Sim sim = sims[i];
                if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) continue;
                try { if (sim.SimDescription.SimDescriptionId == simId) return sim; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Tries the ghost-grave lookup first, then falls back to scanning every Urnstone for one
        /// whose dead Sim description has this id.
        /// </summary>
        private static Urnstone FindGraveForDeadId(ulong deadId)
        {
            if (deadId == 0) return null;
            try
            {
                Urnstone byGhost = Urnstone.FindGhostsGrave(deadId);
                if (byGhost != null && !byGhost.HasBeenDestroyed) return byGhost;
            }
            catch { }

            try
            {
                Urnstone[] stones = Queries.GetObjects<Urnstone>();
                if (stones != null)
                {
                    for (int i = 0; i < stones.Length; i++)
                    {
                        Urnstone stone = stones[i];
                        if (stone == null || stone.HasBeenDestroyed) continue;
                        SimDescription desc = null;
                        try { desc = stone.DeadSimsDescription; } catch { }
                        if (desc != null && desc.SimDescriptionId == deadId) return stone;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True only while a matching visit record exists and is not over (farewell below 4). Once
        /// a farewell has begun it stays allowed even after EndsAtTicks passes. Before that, it
        /// needs EndsAtTicks in the future.
        /// </summary>
        internal static bool SpiritBondVisitAllows(Sim living, Sim ghost)
        {
            if (living == null || ghost == null || living.HasBeenDestroyed || ghost.HasBeenDestroyed || living.SimDescription == null || ghost.SimDescription == null) return false;
            ulong livingId = 0, deadId = 0;
            try { livingId = living.SimDescription.SimDescriptionId; deadId = ghost.SimDescription.SimDescriptionId; }
            catch { return false; }
            SpiritVisitRecord visit = FindSpiritVisitRecord(livingId, deadId);
            if (visit == null || visit.FarewellStage >= 4) return false;
            return visit.FarewellStage > 0 || visit.EndsAtTicks > SimClock.CurrentTicks;
        }
        /// <summary>
        /// An already instantiated Sim for the dead description is reused and only made
        /// non-selectable. Otherwise a new Sim is built from the description. On any failure it
        /// returns null with a reason in detail.
        /// </summary>
        private static Sim CreateSpiritVisitGhostNow(Sim living, Urnstone grave, SimDescription dead, out string detail)
        {
            detail = "";
            if (dead == null || grave == null || grave.HasBeenDestroyed) { detail = "dead/grave missing"; return null; }

            try
            {
                Sim existing = dead.CreatedSim;
                if (existing != null && !existing.HasBeenDestroyed)
                {
                    try { EnforceGhostNonSelectable(existing, "spirit-bond-existing"); }
                    catch { }
                    return existing;
                }
            }
            catch { }

            try
            {
                // An invalid description is repaired first, and the dead Sim is moved into the NPC
                // household if it belongs to another.
                if (!dead.IsValidDescription) dead.Fixup();
                try { if (dead.Household != Household.NpcHousehold) Household.NpcHousehold.Add(dead); } catch { }

                SimOutfit outfit = null;
                try
                {
                    // Horses try their first everyday outfit first; every Sim falls back to its
                    // first naked outfit. Without a valid outfit nothing is spawned.
                    if (dead.IsHorse) outfit = dead.GetOutfit(OutfitCategories.Everyday, 0);
                    if (outfit == null) outfit = dead.GetOutfit(OutfitCategories.Naked, 0);
                }
                catch { outfit = null; }
                if (outfit == null || !outfit.IsValid) { detail = "no valid outfit"; return null; }

                Vector3 pos = grave.Position;
                Vector3 forward = grave.ForwardVector;
                try
                {
                    if (living != null && !living.HasBeenDestroyed)
                    {
                        pos = living.Position;
                        forward = living.ForwardVector;
                    }
                }
                catch { }

                try
                {
                    // The side vector is the forward direction turned a quarter turn in the
                    // horizontal plane. Example: forward (0,0,1) gives side (1,0,0), placing the
                    // ghost 1.25 units along x from the caller. The caller is used when present,
                    // otherwise the grave.
                    Vector3 side = new Vector3(forward.z, 0f, -forward.x);
                    pos = pos + (side * 1.25f);
                }
                catch { }

                ResourceKey key = outfit.Key;
                try
                {
                    if (dead.AgingState != null)
                    {
                        dead.AgingState.SimBuilderTaskDeferred = false;
                        // Pre-instantiation may replace the outfit key, so the possibly updated
                        // key is the one passed in the overrides.
                        dead.AgingState.PreInstantiateSim(ref key);
                    }
                }
                catch { }

                Hashtable overrides = new Hashtable(4);
                overrides["simOutfitKey"] = key;
                overrides["rigKey"] = CASUtils.GetRigKeyForAgeGenderSpecies(dead.Age | dead.Gender | dead.Species);
                overrides["enableSimPoseProcessing"] = 1;
                overrides["animationRunsInRealtime"] = 1;

                string typeName = "GameSim";
                ProductVersion productVersion = ProductVersion.BaseGame;
                // Non-human species use a type name built from the species and a different product
                // version than humans.
                if (dead.Species != CASAgeGenderFlags.Human)
                {
                    typeName = "Game" + dead.Species.ToString();
                    productVersion = ProductVersion.EP5;
                }

                SimInitParameters init = new SimInitParameters(dead);
                Sim ghost = GlobalFunctions.CreateObjectWithOverrides(
                    typeName,
                    productVersion,
                    pos,
                    0,
                    Vector3.UnitZ,
                    overrides,
                    init) as Sim;
                if (ghost == null || ghost.HasBeenDestroyed) { detail = "CreateObjectWithOverrides returned null"; return null; }

                try
                {
                    // Creation and startup are run by hand only when the routing component is
                    // missing; the dynamic footprint is then enabled and refreshed.
                    if (ghost.SimRoutingComponent == null) { ghost.OnCreation(); ghost.OnStartup(); }
                    if (ghost.SimRoutingComponent != null)
                    {
                        ghost.SimRoutingComponent.EnableDynamicFootprint();
                        ghost.SimRoutingComponent.ForceUpdateDynamicFootprint();
                    }
                }
                catch { }
                try { dead.PushAgingEnabledToAgingManager(); }
                catch { }
                try { EventTracker.SendEvent(EventTypeId.kCreatedSim, null, ghost); }
                catch { }

                // If grave ghost setup fails, the new Sim is destroyed and null is returned, so no
                // half-set-up ghost remains.
                try { grave.GhostSetup(ghost, true); }
                catch (Exception ex) { detail = "GhostSetup: " + ex.GetType().Name + ": " + ex.Message; try { ghost.Destroy(); } catch { } return null; }
                // The ghost starts fully transparent. Haunt-protected ghosts get their own
                // visibility refresh; others fade in, or jump to full opacity if fading throws.
                try { ghost.SetOpacity(0f, 0f); } catch { }
                try { if (!grave.InInventory && grave.LotCurrent != null) ghost.GreetSimOnLot(grave.LotCurrent); } catch { }
                if (IsForgottenHauntProtected(dead.SimDescriptionId)) RefreshForgottenGhostVisibility(ghost);
                else { try { ghost.FadeIn(); } catch { try { ghost.SetOpacity(1f, 0f); } catch { } } }
                try { EnforceGhostNonSelectable(ghost, "spirit-bond-forced-manifest"); }
                catch { }
                Log("SPIRIT_BOND DAYNIGHT_SPAWN PASS living=" + (living == null || living.SimDescription == null ? "0" : living.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture)) + " dead=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " ghostObj=" + ghost.ObjectId.ToString());
                return ghost;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("SPIRIT_BOND DAYNIGHT_SPAWN", ex);
                return null;
            }
        }
    }
}
