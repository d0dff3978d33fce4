/*
 * Runs a shared TV-watching session between a living Sim and a visiting ghost Sim.
 * StartSpiritWatchTvTogether finds a TV on the living Sim's lot where both Sims pass the game's
 * test for one ordinary channel. It builds or reuses one watch interaction per Sim, registers a
 * session in sSpiritTvSessions keyed by the dead Sim's id, then queues the living Sim first and
 * the ghost second. SpiritTvRunEntered and SpiritTvCleanupFinished set per-interaction flags on
 * that session as the interactions run and finish. Each call to MaintainSpiritTvSession may
 * rebuild a session after a load, records when both Sims are watching, and asks SpiritTvPolicy
 * whether to keep protecting the session or to end it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;
using WatchTV = Sims3.Gameplay.Objects.Electronics.TV.WatchTV;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        private static bool SpiritTvInteractionOutstanding(Sim sim, InteractionInstance interaction, bool entered, bool finished)
        {
            // "held" means the Sim still exists and there is an interaction to look for; without
            // it, presence is not checked at all.
            bool held = sim != null && !sim.HasBeenDestroyed && interaction != null;
            // The interaction counts as present if it is the current interaction, is running in
            // the queue, or still sits anywhere in the queue snapshot, so a watch that is waiting
            // behind other actions still counts.
            bool present = held && (ReferenceEquals(sim.CurrentInteraction, interaction) ||
                                    (sim.InteractionQueue != null && sim.InteractionQueue.IsRunning(interaction, false)) ||
                                    SpiritTvQueueSnapshot(sim).Contains(interaction));
            // The entered flag only reaches the policy for SpiritVisitWatchTv instances; a reused
            // native WatchTV on the living side is always reported as not entered.
            return SpiritTvPolicy.Outstanding(held, entered && interaction is SpiritVisitWatchTv, finished, present);
        }

        /// <summary>
        /// Cancels one interaction without letting ordinary failures escape. It does nothing while
        /// the afterlife world is closing or when the Sim, its queue or the interaction is missing.
        /// </summary>
        private static void CancelOwnedSpiritTvInteraction(Sim actor, InteractionInstance interaction)
        {
            if (sAfterlifeWorldClosing || actor == null || actor.HasBeenDestroyed ||
                actor.InteractionQueue == null || interaction == null)
            {
                return;
            }
            try
            {
                actor.InteractionQueue.CancelInteraction(interaction, false);
            }
            catch (ResetException)
            {
                // A ResetException is rethrown so a script reset still unwinds; any other
                // exception is logged and swallowed.
                throw;
            }
            catch (Exception ex)
            {
                LogException("SPIRIT_SHARED_TV CANCEL_OWNED", ex);
            }
        }

        private static void EndSpiritTvSession(ulong deadId, string reason, bool cancelGhost)
        {
            SpiritTvSession session;
            // An id with no session is a no-op, so ending the same session twice is harmless.
            if (!sSpiritTvSessions.TryGetValue(deadId, out session))
            {
                return;
            }
            // The record is removed before the ghost is cancelled, so SpiritTvRunEntered and
            // SpiritTvCleanupFinished find no session from here on and change nothing.
            sSpiritTvSessions.Remove(deadId);
            Log("SPIRIT_SHARED_TV SESSION_END dead=" + deadId + " reason=" + reason +
                " watchedTogether=" + (session.WatchedTogether ? "1" : "0"));
            // Only the ghost's interaction is ever cancelled here; the living Sim's watch is left
            // to the callers. An already finished ghost watch is skipped.
            if (cancelGhost && !session.GhostFinished)
            {
                CancelOwnedSpiritTvInteraction(session.Ghost, session.GhostInteraction);
            }
        }

        /// <summary>
        /// Returns the first WatchTV in the actor's queue that targets the given TV, or any TV when
        /// target is null, and uses an ordinary channel. Returns null when none matches.
        /// </summary>
        private static WatchTV FindSpiritTvAfterLoad(Sim actor, TV target)
        {
            List<InteractionInstance> queue = SpiritTvQueueSnapshot(actor);
            for (int i = 0; i < queue.Count; i++)
            {
                WatchTV watch = queue[i] as WatchTV;
                if (watch != null && (target == null || ReferenceEquals(watch.Target, target)) &&
                    SpiritTvChannelIsOrdinary(watch.InteractionDefinition as WatchTV.Definition))
                {
                    return watch;
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a session after a load from the ghost's queue. The first SpiritVisitWatchTv
        /// tagged with this visit's living and dead ids that has a live target is matched against a
        /// watch on the same TV in the living Sim's queue.
        /// </summary>
        private static void RestoreSpiritTvSession(SpiritVisitRecord visit, Sim ghost, Sim living)
        {
            List<InteractionInstance> queue = SpiritTvQueueSnapshot(ghost);
            for (int i = 0; i < queue.Count; i++)
            {
                SpiritVisitWatchTv ghostTv = queue[i] as SpiritVisitWatchTv;
                if (ghostTv == null || ghostTv.SharedDeadId != visit.DeadId ||
                    ghostTv.SharedLivingId != visit.LivingId ||
                    ghostTv.Target == null || ghostTv.Target.HasBeenDestroyed)
                {
                    continue;
                }
                WatchTV livingTv = FindSpiritTvAfterLoad(living, ghostTv.Target);
                if (livingTv == null)
                {
                    // This is a return, not a continue: if the living Sim has no matching watch,
                    // no further ghost entries are tried and no session is created.
                    return;
                }
                SpiritTvSession session = NewSpiritTvSession(visit, living, ghost, ghostTv.Target);
                session.LivingInteraction = livingTv;
                session.GhostInteraction = ghostTv;
                // A living watch that is not a SpiritVisitWatchTv came from the player, so the
                // session does not treat it as owned.
                session.OwnsLivingInteraction = livingTv is SpiritVisitWatchTv;
                // Run-entered flags are inferred from which interaction is current at restore
                // time; the finished flags keep their default false.
                session.LivingRunEntered = ReferenceEquals(living.CurrentInteraction, livingTv);
                session.GhostRunEntered = ReferenceEquals(ghost.CurrentInteraction, ghostTv);
                sSpiritTvSessions[visit.DeadId] = session;
                Log("SPIRIT_SHARED_TV SESSION_RESTORED dead=" + visit.DeadId);
                return;
            }
        }

        /// <summary>
        /// Example: with a start at tick T, StartupUntil is T plus 30 sim minutes. EndsAt is the
        /// earlier of the visit's end and T plus 4 sim hours, so a visit ending 2 hours from now
        /// caps the session at 2 hours.
        /// </summary>
        private static SpiritTvSession NewSpiritTvSession(SpiritVisitRecord visit, Sim living, Sim ghost, TV tv)
        {
            SpiritTvSession session = new SpiritTvSession();
            session.LivingId = visit.LivingId;
            session.DeadId = visit.DeadId;
            session.Living = living;
            session.Ghost = ghost;
            session.Television = tv;
            session.StartedAt = SimClock.CurrentTicks;
            session.StartupUntil = session.StartedAt + SimClock.ConvertToTicks(30f, TimeUnit.Minutes);
            session.EndsAt = Math.Min(visit.EndsAtTicks, session.StartedAt + SimClock.ConvertToTicks(4f, TimeUnit.Hours));
            return session;
        }

        /// <summary>
        /// Returns true only while the session stays protected. With no session, a restore is
        /// attempted once per dead id, and only after the greeting reached stage 3 and before any
        /// farewell.
        /// </summary>
        private static bool MaintainSpiritTvSession(SpiritVisitRecord visit, Sim ghost, Sim living)
        {
            SpiritTvSession session;
            if (!sSpiritTvSessions.TryGetValue(visit.DeadId, out session))
            {
                if (visit.FarewellStage != 0 || visit.GreetingStage < 3 || sSpiritTvRestoreProbed.ContainsKey(visit.DeadId))
                {
                    return false;
                }
                // The probe is marked before restoring, so a failed restore is never retried for
                // this dead id.
                sSpiritTvRestoreProbed[visit.DeadId] = true;
                RestoreSpiritTvSession(visit, ghost, living);
                if (!sSpiritTvSessions.TryGetValue(visit.DeadId, out session))
                {
                    return false;
                }
            }

            // "held" needs an open world, both Sims and the TV alive, and the very same Sim
            // objects the session recorded; a different Sim object for the same id fails the
            // check.
            bool held = !sAfterlifeWorldClosing && ghost != null && living != null &&
                !ghost.HasBeenDestroyed && !living.HasBeenDestroyed && session.Television != null &&
                !session.Television.HasBeenDestroyed && ReferenceEquals(ghost, session.Ghost) &&
                ReferenceEquals(living, session.Living);
            if (held)
            {
                try
                {
                    // WatchedTogether latches the first time both Sims appear among the TV's
                    // viewers and is never cleared.
                    List<Sim> viewers = session.Television.HumansWatchingTv;
                    if (!session.WatchedTogether && viewers != null &&
                        viewers.Contains(living) && viewers.Contains(ghost))
                    {
                        session.WatchedTogether = true;
                        Log("SPIRIT_SHARED_TV BOTH_WATCHING target=" + session.Television.ObjectId +
                            " living=" + session.LivingId + " dead=" + session.DeadId);
                    }
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogException("SPIRIT_SHARED_TV VIEWERS", ex);
                }
            }

            long now = SimClock.CurrentTicks;
            // The visit counts as active only before any farewell and before its end tick. Neither
            // interaction is checked for being outstanding unless held is true.
            SpiritTvDecision decision = SpiritTvPolicy.Decide(
                now,
                session.StartupUntil,
                session.EndsAt,
                held,
                visit.FarewellStage == 0 && visit.EndsAtTicks > now,
                held && SpiritTvInteractionOutstanding(
                    living, session.LivingInteraction, session.LivingRunEntered, session.LivingFinished),
                held && SpiritTvInteractionOutstanding(
                    ghost, session.GhostInteraction, session.GhostRunEntered, session.GhostFinished),
                session.WatchedTogether);
            // Any decision other than Protect logs both Sims' state under the decision's name,
            // then ends the session and cancels the ghost's watch if it has not finished.
            if (decision != SpiritTvDecision.Protect)
            {
                LogSpiritTvSession(session, decision.ToString());
                EndSpiritTvSession(visit.DeadId, decision.ToString(), true);
                return false;
            }

            // Two one-shot diagnostic snapshots are taken, at 0.5 and 3 sim minutes after
            // StartedAt. The flags keep each from repeating on later calls.
            long elapsed = now - session.StartedAt;
            if (!session.EarlyLogged && elapsed >= SimClock.ConvertToTicks(0.5f, TimeUnit.Minutes))
            {
                session.EarlyLogged = true;
                LogSpiritTvSession(session, "early");
            }
            if (!session.LateLogged && elapsed >= SimClock.ConvertToTicks(3f, TimeUnit.Minutes))
            {
                session.LateLogged = true;
                LogSpiritTvSession(session, "late");
            }
            return true;
        }

        /// <summary>
        /// Writes one line for the living Sim, then one for the ghost. Each line compares the Sim's
        /// current interaction and queue with the interaction the session expects.
        /// </summary>
        private static void LogSpiritTvSession(SpiritTvSession session, string tag)
        {
            for (int i = 0; i < 2; i++)
            {
                Sim sim = i == 0 ? session.Living : session.Ghost;
                InteractionInstance expected = i == 0 ? session.LivingInteraction : session.GhostInteraction;
                InteractionInstance current = sim == null || sim.HasBeenDestroyed ? null : sim.CurrentInteraction;
                Log("SPIRIT_SHARED_TV CHECK " + tag + " who=" + (i == 0 ? "living" : "ghost") +
                    " target=" + (session.Television == null ? "missing" : session.Television.ObjectId.ToString()) +
                    " current=" + (current == null ? "none" : current.GetType().FullName) +
                    " exactCurrent=" + (ReferenceEquals(current, expected) ? "1" : "0") +
                    " present=" + (SpiritTvQueueSnapshot(sim).Contains(expected) ? "1" : "0") +
                    " ownsLiving=" + (session.OwnsLivingInteraction ? "1" : "0") +
                    " exit=" + (sim == null || sim.HasBeenDestroyed ? "missing" : sim.ExitReason.ToString()) +
                    " watchedTogether=" + (session.WatchedTogether ? "1" : "0"));
            }
        }

        /// <summary>
        /// An ordinary channel has a non-empty name, no home movie, and an entry in the game's
        /// channel dictionary that is neither a workout channel nor a video game channel.
        /// </summary>
        private static bool SpiritTvChannelIsOrdinary(WatchTV.Definition definition)
        {
            if (definition == null || string.IsNullOrEmpty(definition.ChannelName) ||
                definition.HomeMovie != ObjectGuid.InvalidObjectGuid)
            {
                return false;
            }
            TVChannelData channel;
            return TVChannelData.sTVChannelDictionary != null &&
                TVChannelData.sTVChannelDictionary.TryGetValue(definition.ChannelName, out channel) &&
                channel != null && !channel.IsWorkOutChannel && !channel.IsVideoGameChannel;
        }

        /// <summary>
        /// Expands every interaction the TV offers the actor and keeps only the WatchTV definitions
        /// on ordinary channels, logging each one. A null interaction list gives an empty result.
        /// </summary>
        private static List<WatchTV.Definition> CollectSpiritTvDefinitions(TV tv, Sim actor)
        {
            List<WatchTV.Definition> accepted = new List<WatchTV.Definition>();
            List<InteractionObjectPair> all = tv.GetAllInteractionsForActor(actor);
            if (all == null)
            {
                return accepted;
            }
            for (int i = 0; i < all.Count; i++)
            {
                InteractionObjectPair pair = all[i];
                WatchTV.Definition definition = pair == null ? null : pair.InteractionDefinition as WatchTV.Definition;
                if (definition == null)
                {
                    continue;
                }
                bool usable = SpiritTvChannelIsOrdinary(definition);
                Log("SPIRIT_SHARED_TV IX expanded=1 def=" + definition.GetType().FullName +
                    " channel=" + SafeName(definition.ChannelName) + " usable=" + (usable ? "1" : "0"));
                if (usable)
                {
                    accepted.Add(definition);
                }
            }
            return accepted;
        }

        /// <summary>
        /// Runs the definition's own Test for this actor and TV at the given priority. The verdict
        /// is "missing" when an input is null or destroyed, and otherwise the name of the test
        /// result.
        /// </summary>
        private static bool TestSpiritTvDefinition(
            WatchTV.Definition definition,
            Sim actor,
            TV tv,
            InteractionPriorityLevel priority,
            out string verdict)
        {
            verdict = "missing";
            if (definition == null || actor == null || actor.HasBeenDestroyed || tv == null || tv.HasBeenDestroyed)
            {
                return false;
            }
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(
                new InteractionObjectPair(definition, tv), actor,
                new InteractionPriority(priority), false, true);
            GreyedOutTooltipCallback tooltip = null;
            InteractionTestResult rc = definition.Test(ref parameters, ref tooltip);
            verdict = rc.ToString();
            return rc == InteractionTestResult.Pass;
        }

        /// <summary>
        /// Builds a new definition of the exact base WatchTV.Definition type, carrying over the
        /// name, channel and the two check flags. Because of that exact type,
        /// CreateSpiritTvInteraction turns every copy into a tagged SpiritVisitWatchTv.
        /// </summary>
        private static WatchTV.Definition CopySpiritTvDefinition(WatchTV.Definition source)
        {
            return new WatchTV.Definition(source.InteractionName, source.ChannelName)
            {
                bCheckActorUsingTv = source.bCheckActorUsingTv,
                bCheckWeather = source.bCheckWeather
            };
        }

        /// <summary>
        /// Picks a TV on the living Sim's lot for which both Sims pass one definition's test. It
        /// returns null, with failureDetail explaining why, when no TV and definition pair passes
        /// for both.
        /// </summary>
        private static TV FindSpiritWatchTvObject(
            Sim living, Sim ghost,
            out WatchTV.Definition livingDefinition,
            out WatchTV.Definition ghostDefinition,
            out WatchTV existingLiving,
            out string failureDetail)
        {
            livingDefinition = null;
            ghostDefinition = null;
            existingLiving = null;
            failureDetail = AfterlifeText.Detail(
                "На этом участке нет установленного телевизора.",
                "There is no TV on this lot.");
            // A lot is taken from the position first and from LotCurrent only as a fallback; the
            // same rule is applied to each TV so both sides compare alike.
            Lot lot = LotManager.GetLotAtPoint(living.Position);
            if (lot == null) { lot = living.LotCurrent; }
            if (lot == null) { return null; }

            TV[] allTv = Queries.GetObjects<TV>();
            List<TV> candidates = new List<TV>();
            if (allTv != null)
            {
                for (int i = 0; i < allTv.Length; i++)
                {
                    TV tv = allTv[i];
                    if (tv == null || tv.HasBeenDestroyed || tv.InInventory || tv.LotCurrent == null) { continue; }
                    Lot tvLot = LotManager.GetLotAtPoint(tv.Position);
                    if (tvLot == null) { tvLot = tv.LotCurrent; }
                    if (tvLot == lot) { candidates.Add(tv); }
                }
            }
            Log("SPIRIT_SHARED_TV SCAN_COUNTS typed=" + (allTv == null ? 0 : allTv.Length) +
                " onLivingLot=" + candidates.Count);
            // Once any TV is found, the failure text changes from "no TV" to "cannot watch right
            // now".
            if (candidates.Count > 0)
            {
                failureDetail = AfterlifeText.Detail(
                    "Сейчас просмотр недоступен одному из симов. Дайте текущему действию закончиться и повторите приглашение.",
                    "One of the Sims cannot watch TV right now. Let their current action finish, then invite them again.");
            }
            WatchTV existingProbe = FindSpiritTvAfterLoad(living, null);

            // Each pass tries the nearest remaining TV and removes it. Example: TVs at distances
            // 5, 2 and 8 are tried in the order 2, 5, 8. If the living Sim already watches the TV
            // at 8, that TV goes first, and later passes fall back to distance.
            while (candidates.Count > 0)
            {
                int bestIndex = 0;
                float bestDistance = (candidates[0].Position - living.Position).Length();
                for (int i = 1; i < candidates.Count; i++)
                {
                    float d = (candidates[i].Position - living.Position).Length();
                    if (d < bestDistance) { bestIndex = i; bestDistance = d; }
                }
                // A restored watch already names its screen; prefer that exact object.
                if (existingProbe != null)
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        if (ReferenceEquals(existingProbe.Target, candidates[i]))
                        {
                            bestIndex = i;
                            bestDistance = (candidates[i].Position - living.Position).Length();
                            break;
                        }
                    }
                }
                TV tv = candidates[bestIndex];
                candidates.RemoveAt(bestIndex);
                Log("SPIRIT_SHARED_TV CANDIDATE type=" + tv.GetType().FullName +
                    " id=" + tv.ObjectId + " distance=" + bestDistance.ToString("0.0", CultureInfo.InvariantCulture));
                WatchTV existing = FindSpiritTvAfterLoad(living, tv);
                List<WatchTV.Definition> accepted = new List<WatchTV.Definition>();
                // A reused watch contributes only its own definition and is not retested for the
                // living Sim; only the ghost's copy is tested.
                if (existing != null)
                {
                    accepted.Add((WatchTV.Definition)existing.InteractionDefinition);
                }
                else
                {
                    accepted = CollectSpiritTvDefinitions(tv, living);
                }

                for (int def = 0; def < accepted.Count; def++)
                {
                    // New watches use copies, so each Sim gets its own definition object; only a
                    // reused living watch shares its original definition.
                    WatchTV.Definition livingCandidate = existing != null ? accepted[def] : CopySpiritTvDefinition(accepted[def]);
                    WatchTV.Definition ghostCandidate = CopySpiritTvDefinition(livingCandidate);
                    string livingVerdict = "ExistingWatch";
                    string ghostVerdict;
                    bool livingPass = existing != null ||
                        TestSpiritTvDefinition(livingCandidate, living, tv, InteractionPriorityLevel.UserDirected, out livingVerdict);
                    // The ghost is tested at CriticalNPCBehavior and the living Sim at
                    // UserDirected, the same priorities StartSpiritWatchTvTogether uses when it
                    // creates their interactions.
                    bool ghostPass = TestSpiritTvDefinition(ghostCandidate, ghost, tv, InteractionPriorityLevel.CriticalNPCBehavior, out ghostVerdict);
                    Log("SPIRIT_SHARED_TV DEF_TEST source=" + accepted[def].GetType().FullName +
                        " normalizedNative=" + (existing == null ? "1" : "0") +
                        " channel=" + SafeName(livingCandidate.ChannelName) +
                        " living=" + livingVerdict + " ghost=" + ghostVerdict);
                    // The first definition both Sims pass wins; later channels on this TV and any
                    // remaining TVs are not tried.
                    if (livingPass && ghostPass)
                    {
                        livingDefinition = livingCandidate;
                        ghostDefinition = ghostCandidate;
                        existingLiving = existing;
                        return tv;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Definitions of a derived type go through their own CreateInstance and get no visit tag.
        /// A base-type definition becomes a SpiritVisitWatchTv carrying the visit's living and dead
        /// ids, which RestoreSpiritTvSession later matches on.
        /// </summary>
        private static InteractionInstance CreateSpiritTvInteraction(
            WatchTV.Definition definition,
            TV tv,
            Sim actor,
            SpiritVisitRecord visit,
            InteractionPriorityLevel priority)
        {
            if (definition.GetType() != typeof(WatchTV.Definition))
            {
                return definition.CreateInstance(tv, actor, new InteractionPriority(priority), false, true);
            }
            SpiritVisitWatchTv instance = new SpiritVisitWatchTv();
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(
                new InteractionObjectPair(definition, tv), actor,
                new InteractionPriority(priority), false, true);
            instance.Init(ref parameters);
            instance.SharedLivingId = visit.LivingId;
            instance.SharedDeadId = visit.DeadId;
            return instance;
        }

        /// <summary>
        /// Returns true when the session was queued or already exists; the existing case only
        /// reports that watching has already begun. It refuses when the visit has expired, another
        /// shared activity is still protected, or the Sims are on different lots.
        /// </summary>
        internal static bool StartSpiritWatchTvTogether(Sim living, Sim ghost, out string detail)
        {
            detail = "";
            if (!CanOfferSpiritSharedActivity(living, ghost))
            {
                detail = AfterlifeText.Detail("Сейчас провести время вместе нельзя.", "You cannot spend time together right now.");
                return false;
            }
            ulong deadId = SpiritVisitSimId(ghost);
            SpiritTvSession existingSession;
            if (sSpiritTvSessions.TryGetValue(deadId, out existingSession))
            {
                detail = AfterlifeText.Detail("Совместный просмотр уже начат.", "You are already watching TV together.");
                return true;
            }
            SpiritVisitRecord visit = FindSpiritVisitRecord(SpiritVisitSimId(living), deadId);
            if (visit == null || visit.EndsAtTicks <= SimClock.CurrentTicks)
            {
                detail = AfterlifeText.Detail("Время визита истекло: пора попрощаться.", "The visit has ended. It is time to say goodbye.");
                return false;
            }
            // A true result here means some other shared activity is still being kept alive for
            // this visit.
            if (MaintainSpiritSharedActivitySession(visit, ghost, living))
            {
                detail = AfterlifeText.Detail(
                    "Сначала закончите текущее совместное действие.",
                    "Finish your current shared activity first.");
                return false;
            }
            bool queuedLiving = false;
            bool queuedGhost = false;
            SpiritTvSession session = null;
            try
            {
                Log("SPIRIT_SHARED_TV START living[" + SpiritLotText(living) + "] ghost[" + SpiritLotText(ghost) + "]");
                Lot livingLot = LotManager.GetLotAtPoint(living.Position);
                Lot ghostLot = LotManager.GetLotAtPoint(ghost.Position);
                if (livingLot == null) { livingLot = living.LotCurrent; }
                if (ghostLot == null) { ghostLot = ghost.LotCurrent; }
                if (livingLot == null || livingLot != ghostLot)
                {
                    detail = AfterlifeText.Detail("Подождите, пока привидение подойдёт к симу.", "Wait for the spirit to reach the Sim.");
                    return false;
                }
                WatchTV.Definition livingDefinition;
                WatchTV.Definition ghostDefinition;
                WatchTV existingLiving;
                string targetFailure;
                TV tv = FindSpiritWatchTvObject(
                    living, ghost, out livingDefinition, out ghostDefinition, out existingLiving, out targetFailure);
                if (tv == null)
                {
                    Log("SPIRIT_SHARED_TV NO_TARGET reason=no-tested-configured-watch-action");
                    detail = targetFailure;
                    return false;
                }
                // When the living Sim already has a watch on the chosen TV, it is reused and not
                // owned, so later cleanup will not cancel it.
                session = NewSpiritTvSession(visit, living, ghost, tv);
                session.OwnsLivingInteraction = existingLiving == null;
                session.LivingInteraction = existingLiving != null
                    ? existingLiving
                    : CreateSpiritTvInteraction(livingDefinition, tv, living, visit, InteractionPriorityLevel.UserDirected);
                session.GhostInteraction = CreateSpiritTvInteraction(
                    ghostDefinition, tv, ghost, visit, InteractionPriorityLevel.CriticalNPCBehavior);
                if (session.LivingInteraction == null || session.GhostInteraction == null ||
                    living.InteractionQueue == null || ghost.InteractionQueue == null)
                {
                    detail = AfterlifeText.Detail("Не удалось создать действие просмотра телевизора.", "Could not prepare the TV interaction.");
                    return false;
                }
                // Only owned interactions are made optional and player-cancellable; a reused
                // player watch keeps its own settings.
                if (session.OwnsLivingInteraction)
                {
                    session.LivingInteraction.MustRun = false;
                    session.LivingInteraction.CancellableByPlayer = true;
                }
                session.GhostInteraction.MustRun = false;
                session.GhostInteraction.CancellableByPlayer = true;
                // Register before queuing so a queue-time bind cannot exist outside
                // lifetime management. A queue rejection removes this record below.
                sSpiritTvSessions[deadId] = session;
                // A reused watch counts as already queued. The ghost is queued only after the
                // living Sim's queue accepts its watch.
                queuedLiving = !session.OwnsLivingInteraction || living.InteractionQueue.AddNext(session.LivingInteraction);
                Log("SPIRIT_SHARED_TV QUEUE_LIVING accepted=" + (queuedLiving ? "1" : "0") +
                    " mode=" + (session.OwnsLivingInteraction ? "new" : "existing"));
                if (queuedLiving) { queuedGhost = ghost.InteractionQueue.AddNext(session.GhostInteraction); }
                Log("SPIRIT_SHARED_TV QUEUE_GHOST accepted=" + (queuedGhost ? "1" : "0"));
                if (!queuedLiving || !queuedGhost)
                {
                    // Rollback cancels the ghost only if it was queued, and cancels the living
                    // Sim's watch only if it was both created here and accepted.
                    EndSpiritTvSession(deadId, "queue-rejected", queuedGhost);
                    if (queuedLiving && session.OwnsLivingInteraction) { CancelOwnedSpiritTvInteraction(living, session.LivingInteraction); }
                    detail = AfterlifeText.Detail("Игра не приняла совместный просмотр.", "The game could not start watching TV together.");
                    return false;
                }
                Log("SPIRIT_SHARED_TV SESSION_QUEUED target=" + tv.ObjectId + " channel=" + SafeName(livingDefinition.ChannelName) +
                    " separateDefinitions=" + (!ReferenceEquals(livingDefinition, ghostDefinition) ? "1" : "0"));
                detail = AfterlifeText.Detail("Игра приняла совместный просмотр телевизора.", "The game accepted watching TV together.");
                return true;
            }
            catch (ResetException)
            {
                // A reset during queuing gets the same rollback as a rejection before being
                // rethrown.
                EndSpiritTvSession(deadId, "reset-during-queue", queuedGhost);
                if (queuedLiving && session != null && session.OwnsLivingInteraction)
                {
                    CancelOwnedSpiritTvInteraction(living, session.LivingInteraction);
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is rolled back the same way, logged, and reported as a failed
                // start.
                EndSpiritTvSession(deadId, "exception-during-queue", queuedGhost);
                if (queuedLiving && session != null && session.OwnsLivingInteraction)
                {
                    CancelOwnedSpiritTvInteraction(living, session.LivingInteraction);
                }
                LogException("SPIRIT_SHARED_TV START", ex);
                detail = AfterlifeText.Detail("Не удалось начать совместный просмотр. Подробности записаны в лог.", "Could not start watching TV together. Details have been written to the log.");
                return false;
            }
        }

        /// <summary>
        /// Called when a tagged watch begins running. It marks whichever session interaction
        /// matches by reference; unknown ids are ignored.
        /// </summary>
        internal static void SpiritTvRunEntered(Sim actor, TV tv, InteractionInstance interaction, ulong deadId)
        {
            LogSpiritNativeStage("TV_RUN", "BEGIN", actor, tv);
            SpiritTvSession session;
            if (!sSpiritTvSessions.TryGetValue(deadId, out session))
            {
                return;
            }
            if (ReferenceEquals(interaction, session.LivingInteraction))
            {
                session.LivingRunEntered = true;
            }
            if (ReferenceEquals(interaction, session.GhostInteraction))
            {
                // Anchor the startup window to run entry, not to queueing.
                session.GhostRunEntered = true;
                // Example: if the watch was queued at T and the ghost starts at T+25 minutes,
                // StartupUntil moves from T+30 to T+35.
                session.StartupUntil = SimClock.CurrentTicks + SimClock.ConvertToTicks(10f, TimeUnit.Minutes);
            }
        }

        /// <summary>
        /// Marks the matching interaction finished so the policy stops treating it as outstanding.
        /// A session that has already ended is ignored.
        /// </summary>
        internal static void SpiritTvCleanupFinished(
            InteractionInstance interaction, ulong deadId)
        {
            SpiritTvSession session;
            if (!sSpiritTvSessions.TryGetValue(deadId, out session))
            {
                return;
            }
            if (ReferenceEquals(interaction, session.LivingInteraction))
            {
                session.LivingFinished = true;
            }
            if (ReferenceEquals(interaction, session.GhostInteraction))
            {
                session.GhostFinished = true;
            }
        }
    }
}
