/*
 * Keeps a shared leisure activity between a living Sim and a visiting ghost running across
 * repeated passes, and decides on each pass whether to advance, hold, repeat or end it.
 * MaintainSpiritSharedLeisure reads the SpiritSharedLeisureState held by the session, tracks
 * startup progress, moves the activity between phases and passes a set of flags to
 * SpiritLeisurePolicy.Decide; any decision other than Protect ends the session unless an advance
 * or a repeated swim is queued. RestoreSpiritSharedLeisure rebuilds a session from the static
 * sSpiritSharedLeisure list, and EndSpiritSharedLeisure removes a state and can cancel its owned
 * interactions. The interaction bodies RunSpiritLeisureMeal and RunSpiritLeisureFireSeat poll
 * SpiritLeisureRunReady and set the preparation flags that the maintenance pass reads, while
 * SpiritLeisureEntered and SpiritLeisureFinished record run progress and extend the startup
 * deadline.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sims3.Gameplay;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.InteractionsShared;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Objects.Fireplaces;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;

namespace ZenneLor {
    public partial class Bootstrap {
        /// <summary>
        /// Runs one maintenance pass and returns true while the session should go on; it returns
        /// false only after EndSpiritSharedActivitySession has been called for the state's DeadId.
        /// </summary>
        private static bool MaintainSpiritSharedLeisure(
            SpiritSharedSession session,
            SpiritVisitRecord visit,
            Sim living,
            Sim ghost)
        {
            SpiritSharedLeisureState state = session.Leisure;
            // The state is refreshed first, then its actions are copied onto the session, so the
            // session's action fields and ownership flags follow the leisure state on every pass.
            CaptureSpiritLeisureReceiver(state);
            session.LivingAction = state.LivingAction;
            session.GhostAction = state.GhostAction;
            // A role counts as owned exactly when the state holds an action for it.
            session.OwnsLiving = state.LivingAction != null;
            session.OwnsGhost = state.GhostAction != null;

            long now = SimClock.CurrentTicks;
            // valid needs an active state and participants that pass the check; normal needs no
            // farewell stage and a visit end still in the future, so EndsAtTicks equal to now
            // already counts as not normal.
            bool valid = state.Active
                && SpiritLeisureParticipantsValid(session, living, ghost);
            bool normal = visit.FarewellStage == 0 && visit.EndsAtTicks > now;
            if (valid && normal)
                MaintainSpiritVisitEnergy(state.EnergyHold, ghost);
            // Startup progress is tracked only before the pair is together and while no player
            // cancel is found among the owned interactions.
            if (valid && normal && !state.Together && !SpiritGameHasPlayerCancel(state.Owned))
            {
                bool progress = false;
                // In phase 1, reaching the target marks each participant prepared once, and each
                // newly set flag counts as progress.
                if (state.Phase == 1)
                {
                    if (!state.LivingPrepared && SpiritLeisureOnTarget(living, state))
                    {
                        state.LivingPrepared = true;
                        progress = true;
                    }
                    if (!state.GhostPrepared && SpiritLeisureOnTarget(ghost, state))
                    {
                        state.GhostPrepared = true;
                        progress = true;
                    }
                }
                // With no new preparation, movement counts as progress: either Sim moving a
                // squared distance of at least 1. For example, a move of 0.6 on x and 0.8 on z
                // gives 0.36 + 0.64 = 1.0, which counts. The else branch also treats the first
                // pass, when no positions are stored yet, as progress.
                if (!progress && state.HasProgressPositions)
                {
                    Vector3 livingDelta = living.Position - state.LastLivingPosition;
                    Vector3 ghostDelta = ghost.Position - state.LastGhostPosition;
                    if (livingDelta.LengthSqr() >= 1f || ghostDelta.LengthSqr() >= 1f)
                        progress = true;
                }
                else
                    progress = true;
                // Progress stores the current positions as the new baseline and extends the
                // startup deadline.
                if (progress)
                {
                    state.LastLivingPosition = living.Position;
                    state.LastGhostPosition = ghost.Position;
                    state.HasProgressPositions = true;
                    RefreshSpiritLeisureStartup(state, session);
                }
            }
            // A FirePit moves from phase 1 to phase 2 only when both Sims are prepared, both runs
            // have entered, both Sims are on the target and both actions are still outstanding.
            if (valid && normal && session.Kind == SpiritSharedKind.FirePit
                && state.Phase == 1 && state.LivingPrepared && state.GhostPrepared
                && state.LivingState != null && state.LivingState.RunEntered
                && state.GhostState != null && state.GhostState.RunEntered
                && SpiritLeisureOnTarget(living, state)
                && SpiritLeisureOnTarget(ghost, state)
                && SpiritSharedActionOutstanding(living, state.LivingAction)
                && SpiritSharedActionOutstanding(ghost, state.GhostAction))
            {
                state.Phase = 2;
                Log("SPIRIT_LEISURE FirePit SEATED_PAIR dead="
                    + state.DeadId);
            }

            // In phase 0 only the living Sim acts, so the ghost's done, ok and owned flags below
            // are forced to true.
            bool awaitingSeats = state.Phase == 0;
            // In phase 2, a Stars or SeatChat ghost may have no action of its own; the block below
            // then gives it the living Sim's flags.
            bool ghostSharesLivingAction = state.Phase == 2 &&
                (session.Kind == SpiritSharedKind.Stars
                 || session.Kind == SpiritSharedKind.SeatChat);
            bool livingDone = SpiritLeisureFinished(
                living, state.LivingAction, state.LivingState, state.LivingPrepared);
            bool ghostDone = awaitingSeats
                || SpiritLeisureFinished(
                    ghost, state.GhostAction, state.GhostState, state.GhostPrepared);
            bool livingOk = SpiritLeisureSucceeded(
                state.LivingAction, state.LivingState, state.LivingPrepared);
            bool ghostOk = awaitingSeats
                || SpiritLeisureSucceeded(
                    state.GhostAction, state.GhostState, state.GhostPrepared);
            bool livingOwned = SpiritSharedActionOutstanding(living, state.LivingAction);
            bool ghostOwned = awaitingSeats || SpiritSharedActionOutstanding(
                ghost, state.GhostAction);
            if (ghostSharesLivingAction && state.GhostAction == null)
            {
                ghostOwned = livingOwned;
                ghostDone = livingDone;
                ghostOk = livingOk;
            }
            // The activity counts as cancelled if either role's action is flagged Cancelled.
            bool ownedActionCancelled = (state.LivingAction != null && state.LivingAction.Cancelled)
                || (state.GhostAction != null && state.GhostAction.Cancelled);
            // An incomplete end means at least one side finished without success.
            bool incompleteEnd = (livingDone && !livingOk) || (ghostDone && !ghostOk);
            Sim.WatchTheStars stargazerLiving = state.LivingAction as Sim.WatchTheStars;
            Sim.WatchTheStars stargazerGhost = state.GhostAction as Sim.WatchTheStars;
            // For Stars, timing holds only when both actions are WatchTheStars, the living Sim's
            // has a jig, and neither stop time has passed; for every other kind it is true.
            bool starActionTiming = session.Kind != SpiritSharedKind.Stars
                || (stargazerLiving != null && stargazerGhost != null
                    && stargazerLiving.SimJig != null
                    && stargazerLiving.mTimeToStopWatching > SimClock.CurrentTime()
                    && stargazerGhost.mTimeToStopWatching > SimClock.CurrentTime());
            // Together is set once everything lines up in phase 2: both roles are owned, the ghost
            // has an action, a Meal has both plates prepared, and the living run has entered. A
            // ghost without action state must be running its action as its current interaction.
            // Both Sims must be on the target unless the ghost shares the living Sim's action.
            // These methods set Together but never clear it.
            if (valid && state.Phase == 2
                && livingOwned && ghostOwned && state.GhostAction != null
                && starActionTiming
                && (session.Kind != SpiritSharedKind.Meal
                    || (state.LivingPrepared && state.GhostPrepared))
                && state.LivingState != null && state.LivingState.RunEntered
                && (state.GhostState != null
                    ? state.GhostState.RunEntered
                    : ghost.CurrentInteraction == state.GhostAction)
                && (ghostSharesLivingAction || (SpiritLeisureOnTarget(living, state)
                    && SpiritLeisureOnTarget(ghost, state))))
            {
                // Logs only on the first switch to together.
                if (!state.Together)
                    Log("SPIRIT_LEISURE " + session.Kind + " BOTH_ACTIVE dead="
                        + state.DeadId + " phase=2");
                session.Together = state.Together = true;
            }

            // For the owned argument, phase 1 treats a side that finished successfully as still
            // holding. The last argument flags, in phase 2 for kinds other than FirePit and
            // Picnic, one side finishing successfully while the other still holds its action.
            SpiritLeisureDecision decision = SpiritLeisurePolicy.Decide(
                now,
                state.StartupUntil,
                state.EndsAt,
                valid,
                normal,
                ownedActionCancelled,
                state.Phase < 2,
                livingDone && ghostDone,
                livingOk && ghostOk,
                incompleteEnd,
                (livingOwned || (state.Phase == 1 && livingDone && livingOk))
                && (ghostOwned || (state.Phase == 1 && ghostDone && ghostOk)),
                state.Together,
                state.Phase == 2 && session.Kind != SpiritSharedKind.FirePit
                    && session.Kind != SpiritSharedKind.Picnic
                    && ((livingDone && livingOk && ghostOwned)
                        || (ghostDone && ghostOk && livingOwned)));
            // Advance queues preparation in phase 0 and participation in later phases. Phase 0
            // also needs the target ready: a served PicnicBasket for Picnic, or a lit FirePit for
            // other kinds.
            if (decision == SpiritLeisureDecision.Advance)
            {
                bool targetLit = state.Phase != 0
                    || (session.Kind == SpiritSharedKind.Picnic
                        ? ((PicnicBasket)state.Target).Served
                        : ((FirePit)state.Target).IsLit);
                bool accepted = targetLit
                    && (state.Phase == 0
                        ? QueueSpiritLeisurePreparation(session)
                        : QueueSpiritLeisureParticipation(session));
                if (accepted) return true;
                // A rejected advance becomes Stop so that it goes through the end path below.
                decision = SpiritLeisureDecision.Stop;
                Log("SPIRIT_LEISURE " + session.Kind + " ADVANCE_REJECTED phase="
                    + state.Phase + " livingPosture="
                    + SpiritLeisurePostureText(living) + " ghostPosture="
                    + SpiritLeisurePostureText(ghost));
            }
            // Swimming repeats: a completed swim is offered again as the same
            // shared slot while the visit lasts.
            if (decision == SpiritLeisureDecision.Completed
                && session.Kind == SpiritSharedKind.Swim)
            {
                // If the repeat cannot be queued, the swim ends with Stop.
                if (QueueSpiritLeisureParticipation(session)) return true;
                decision = SpiritLeisureDecision.Stop;
            }
            // Every decision except Protect ends the session. The log records the flags behind it,
            // and the end reason is "leisure-" plus the decision name.
            if (decision != SpiritLeisureDecision.Protect)
            {
                LogSpiritSharedActivitySession(session,
                    "LEISURE_END phase=" + state.Phase
                    + " decision=" + decision
                    + " cancelled=" + ownedActionCancelled
                    + " livingOk=" + livingOk
                    + " ghostOk=" + ghostOk
                    + " valid=" + valid
                    + " normal=" + normal
                    + " startupExpired=" + (now >= state.StartupUntil)
                    + " livingPosture=" + SpiritLeisurePostureText(living)
                    + " ghostPosture=" + SpiritLeisurePostureText(ghost));
                EndSpiritSharedActivitySession(
                    state.DeadId, "leisure-" + decision, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deactivates the state and removes it from the static list. Cancellation and seat release
        /// are skipped when cancelOwned is false, the afterlife world is closing, or there is no
        /// owned list, because the early return comes before both.
        /// </summary>
        private static void EndSpiritSharedLeisure(
            SpiritSharedSession session, bool cancelOwned)
        {
            SpiritSharedLeisureState state = session.Leisure;
            if (state == null) return;
            CaptureSpiritLeisureReceiver(state);
            // Clearing Active makes SpiritLeisureRunReady return false for any interaction still
            // looping on this state.
            state.Active = false;
            if (sSpiritSharedLeisure != null)
                sSpiritSharedLeisure.Remove(state);
            if (!cancelOwned || sAfterlifeWorldClosing || state.Owned == null) return;
            foreach (InteractionInstance instance in state.Owned)
            {
                if (instance == null) continue;
                Sim actor = instance.InstanceActor;
                // Only owned instances whose actor is one of the two participants are cancelled;
                // others in the list are left alone.
                if (actor == state.Living || actor == state.Ghost)
                    CancelSpiritSharedOwnedAction(actor, instance, true);
            }
            ReleaseSpiritLeisureFireSeat(state, state.Living);
            ReleaseSpiritLeisureFireSeat(state, state.Ghost);
        }

        /// <summary>
        /// Empties the list without ending sessions or cancelling interactions.
        /// </summary>
        private static void ClearSpiritSharedLeisureOnQuit()
        {
            if (sSpiritSharedLeisure != null) sSpiritSharedLeisure.Clear();
        }

        /// <summary>
        /// Scans saved states from the end backwards so null entries can be removed in place. For
        /// the first matching DeadId it either rebuilds and registers a session and returns true,
        /// or ends that state and keeps scanning. It returns false when nothing is restored,
        /// including when the list is null, because the loop then starts at -1.
        /// </summary>
        private static bool RestoreSpiritSharedLeisure(
            SpiritVisitRecord visit, Sim living, Sim ghost)
        {
            for (int n = sSpiritSharedLeisure == null
                    ? -1 : sSpiritSharedLeisure.Count - 1; n >= 0; n--)
            {
                SpiritSharedLeisureState state = sSpiritSharedLeisure[n];
                if (state == null)
                {
                    sSpiritSharedLeisure.RemoveAt(n);
                    continue;
                }
                if (state.DeadId != visit.DeadId) continue;
                CaptureSpiritLeisureReceiver(state);
                // Work remains if an action is still outstanding, if both runs succeeded in phase
                // 2, or, before phase 2, if either run succeeded or either side was prepared.
                bool hasWork = SpiritSharedActionOutstanding(living, state.LivingAction)
                    || SpiritSharedActionOutstanding(ghost, state.GhostAction)
                    || (state.Phase == 2
                        && state.LivingState != null
                        && state.LivingState.RunSucceeded
                        && state.GhostState != null
                        && state.GhostState.RunSucceeded)
                    || (state.Phase < 2
                        && ((state.LivingState != null
                              && state.LivingState.RunSucceeded)
                            || (state.GhostState != null
                                && state.GhostState.RunSucceeded)
                            || state.LivingPrepared || state.GhostPrepared));
                // The kind must lie in the Meal to Swim range and the target must exist; it must
                // also be neither destroyed nor in an inventory, unless the kind is Meal in phase
                // 2.
                bool targetReady = state.Kind >= (int)SpiritSharedKind.Meal
                    && state.Kind <= (int)SpiritSharedKind.Swim
                    && state.Target != null
                    && (state.Kind == (int)SpiritSharedKind.Meal
                            && state.Phase == 2
                        || (!state.Target.HasBeenDestroyed
                            && !state.Target.InInventory));
                // Identity is checked both as the same Sim objects and as matching saved ids. The
                // deadline passed is the earlier of the state's and the visit's end.
                bool restore = SpiritLeisurePolicy.RestoreAllowed(
                    state.Active,
                    state.Living == living && state.Ghost == ghost,
                    state.LivingId == visit.LivingId
                        && SpiritVisitSimId(living) == state.LivingId
                        && SpiritVisitSimId(ghost) == state.DeadId,
                    targetReady,
                    visit.FarewellStage == 0,
                    hasWork,
                    SimClock.CurrentTicks,
                    Math.Min(state.EndsAt, visit.EndsAtTicks));

                // The session is built even when restore will be refused, so that
                // EndSpiritSharedLeisure has a session to end.
                SpiritSharedSession session = NewSpiritSharedSession(
                    visit, living, ghost, state.Target, (SpiritSharedKind)state.Kind);
                session.Leisure = state;
                session.EnergyHold = state.EnergyHold;
                session.StartedAt = state.StartedAt;
                session.StartupUntil = state.StartupUntil;
                // The end is clamped to the visit's end; a state ending at 5000 in a visit ending
                // at 4000 becomes 4000 on both state and session.
                session.EndsAt = state.EndsAt = Math.Min(
                    state.EndsAt, visit.EndsAtTicks);
                session.Together = state.Together;
                // The participant check takes the session, so it can only run after the session is
                // built.
                restore = restore && SpiritLeisureParticipantsValid(session, living, ghost);
                if (!restore)
                {
                    // A refused state is ended with its owned actions cancelled and its energy
                    // hold released, and the scan continues.
                    EndSpiritSharedLeisure(session, true);
                    ReleaseSpiritVisitEnergy(state.EnergyHold, state.Ghost);
                    Log("SPIRIT_LEISURE RESTORE_REJECTED dead=" + state.DeadId
                        + " phase=" + state.Phase);
                    continue;
                }
                // Guarantees a list for the Owned.Add calls in the interaction bodies.
                if (state.Owned == null)
                    state.Owned = new List<InteractionInstance>();
                // Tuning is applied again to owned instances of these two Sims, with the ghost
                // flag set for the ghost's instances.
                foreach (InteractionInstance instance in state.Owned)
                    if (instance != null
                        && (instance.InstanceActor == living
                            || instance.InstanceActor == ghost))
                        ApplySpiritSharedGameTuning(
                            instance, instance.InstanceActor == ghost);
                // The session is registered under DeadId, replacing any session already stored
                // there.
                sSpiritSharedSessions[visit.DeadId] = session;
                Log("SPIRIT_LEISURE " + session.Kind
                    + " SESSION_RESTORED dead=" + state.DeadId
                    + " phase=" + state.Phase);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gate for leisure interactions, called before and during their runs. It returns true only
        /// for a live participant of an active, unexpired, unclosed state whose visit is still
        /// normal and whose place, time, food and seating rules hold. Each successful call also
        /// maintains the ghost's needs and reapplies tuning.
        /// </summary>
        internal static bool SpiritLeisureRunReady(
            SpiritSharedLeisureState state,
            InteractionInstance action)
        {
            Sim actor = action == null ? null : action.InstanceActor;
            // && binds tighter than ||, so a destroyed or inventoried target rejects here unless
            // the kind is Meal in phase 2.
            if (state == null || !state.Active || actor == null
                || actor.HasBeenDestroyed || state.Kind < (int)SpiritSharedKind.Meal
                || state.Kind > (int)SpiritSharedKind.Swim
                || (actor != state.Living && actor != state.Ghost)
                || action.Cancelled || sAfterlifeWorldClosing
                || SimClock.CurrentTicks >= state.EndsAt || state.Target == null
                || (state.Kind != (int)SpiritSharedKind.Meal
                        || state.Phase != 2)
                    && (state.Target.HasBeenDestroyed || state.Target.InInventory)
                || SpiritVisitSimId(state.Living) != state.LivingId
                || SpiritVisitSimId(state.Ghost) != state.DeadId)
            {
                return false;
            }
            // The visit record is looked up by both ids; a missing record, a farewell stage or an
            // ended visit rejects.
            SpiritVisitRecord visit = FindSpiritVisitRecord(
                state.LivingId, state.DeadId);
            if (visit == null || visit.FarewellStage != 0
                || visit.EndsAtTicks <= SimClock.CurrentTicks)
            {
                return false;
            }
            // Open-water swims need a water body and, for pond hits, liquid ponds, and they skip
            // the lot checks. Other kinds need both Sims on the same lot, and the target on the
            // living Sim's lot unless the kind is Meal in phase 2.
            if (state.OpenWater)
            {
                if (state.WaterBody == null || (state.SwimHitType
                        == GameObjectHitType.WaterPond
                    && !PondManager.ArePondsLiquid()))
                {
                    return false;
                }
            }
            else if (SpiritSharedPhysicalLot(state.Living)
                    != SpiritSharedPhysicalLot(state.Ghost)
                || (state.Kind != (int)SpiritSharedKind.Meal
                        || state.Phase != 2)
                    && SpiritSharedPhysicalLot(state.Target)
                    != SpiritSharedPhysicalLot(state.Living))
            {
                return false;
            }
            if (state.Kind == (int)SpiritSharedKind.Stars
                    && !SimClock.IsNightTime())
            {
                return false;
            }
            if (state.Kind == (int)SpiritSharedKind.Meal)
            {
                // A prepared ghost or living Sim is checked against its stored plate; otherwise
                // the action's target is used, which is null when it is not a GameObject.
                GameObject plate = actor == state.Ghost && state.GhostPrepared
                    ? state.GhostFood
                    : (actor == state.Living && state.LivingPrepared
                        ? state.LivingFood
                        : action.Target as GameObject);
                if (!SpiritLeisureFoodSafe(plate))
                {
                    Log("SPIRIT_LEISURE Meal RUN_REJECTED reason=food actor="
                        + SpiritVisitSimId(actor));
                    return false;
                }
            }
            // In phase 2, actors must stay on the target, except for Meal and Stars.
            if (state.Phase == 2
                && state.Kind != (int)SpiritSharedKind.Meal
                && state.Kind != (int)SpiritSharedKind.Stars
                && !SpiritLeisureOnTarget(actor, state))
            {
                return false;
            }
            // Side effects happen only after every check has passed.
            MaintainSpiritVisitNeeds(state.Ghost, state.DeadId);
            ApplySpiritSharedGameTuning(action, actor == state.Ghost);
            return true;
        }

        /// <summary>
        /// Called when a leisure interaction starts running. It marks the action state as entered
        /// and extends startup only if the session registered for DeadId still holds this exact
        /// state.
        /// </summary>
        internal static void SpiritLeisureEntered(
            SpiritSharedLeisureState owner,
            SpiritSharedActionState state,
            InteractionInstance action)
        {
            if (state != null) state.RunEntered = true;
            SpiritSharedSession session;
            if (owner != null
                && sSpiritSharedSessions.TryGetValue(owner.DeadId, out session)
                && session.Leisure == owner)
            {
                RefreshSpiritLeisureStartup(owner, session);
            }
            Log("SPIRIT_LEISURE " + (owner == null ? "unknown"
                : ((SpiritSharedKind)owner.Kind).ToString())
                + " RUN_BEGIN phase=" + (owner == null ? -1 : owner.Phase)
                + " type=" + action.GetType().FullName + " dead="
                + (owner == null ? 0UL : owner.DeadId)
                + " role=" + (owner != null && action.InstanceActor == owner.Ghost
                    ? "ghost" : "living"));
        }

        /// <summary>
        /// Records how a leisure run ended in the action state that the maintenance pass reads, and
        /// on a reset releases the energy hold, passing null when there is no owner.
        /// </summary>
        internal static void SpiritLeisureFinished(
            SpiritSharedLeisureState owner,
            SpiritSharedActionState state,
            InteractionInstance action,
            bool result,
            bool reset)
        {
            if (state != null)
            {
                state.RunFinished = true;
                state.RunSucceeded = result;
            }
            Log("SPIRIT_LEISURE " + (owner == null ? "unknown"
                : ((SpiritSharedKind)owner.Kind).ToString())
                + " RUN_END type=" + action.GetType().FullName
                + " result=" + result
                + " reset=" + reset
                + " dead=" + (owner == null ? 0UL : owner.DeadId)
                + " role=" + (owner != null && action.InstanceActor == owner.Ghost
                    ? "ghost" : "living")
                + " cancel=" + action.CancelledReason);
            if (reset)
                ReleaseSpiritVisitEnergyOnReset(owner == null ? null : owner.EnergyHold);
        }

        /// <summary>
        /// Used only in logs: the posture type name and container object id, with "none" for
        /// missing parts.
        /// </summary>
        private static string SpiritLeisurePostureText(Sim actor)
        {
            if (actor == null || actor.Posture == null) return "none";
            return actor.Posture.GetType().FullName + ":"
                + (actor.Posture.Container == null
                    ? "none" : actor.Posture.Container.ObjectId.ToString());
        }

        /// <summary>
        /// Extends the startup deadline only while the state is active, not yet together, and
        /// without a player cancel.
        /// </summary>
        private static void RefreshSpiritLeisureStartup(
            SpiritSharedLeisureState state, SpiritSharedSession session)
        {
            if (state == null || !state.Active || state.Together
                || SpiritGameHasPlayerCancel(state.Owned))
            {
                return;
            }
            // ProgressDeadline gets the current time, the start, the current deadline, the end,
            // and 30 and 120 game minutes converted to ticks.
            long replacement = SpiritSharedActivityPolicy.ProgressDeadline(
                SimClock.CurrentTicks,
                state.StartedAt,
                state.StartupUntil,
                state.EndsAt,
                SimClock.ConvertToTicks(
                    30f, TimeUnit.Minutes),
                SimClock.ConvertToTicks(
                    120f, TimeUnit.Minutes),
                false,
                false);
            // The new deadline is copied to the state, the session and both action states, so
            // every reader sees the same value.
            state.StartupUntil = session.StartupUntil = replacement;
            if (state.LivingState != null)
                state.LivingState.StartupUntil = replacement;
            if (state.GhostState != null)
                state.GhostState.StartupUntil = replacement;
        }

        internal static void ReportSpiritTogetherRequest(
            bool weather, int kind, Sim living, Sim ghost,
            bool result, string detail)
        {
            // The log prefix tells weather requests from leisure requests, and detail is escaped
            // before logging.
            Log(string.Concat(weather ? "SPIRIT_WEATHER" : "SPIRIT_LEISURE",
                " REQUEST kind=", kind.ToString(),
                " living=", SpiritVisitSimId(living).ToString(),
                " dead=", SpiritVisitSimId(ghost).ToString(),
                " accepted=", result.ToString(),
                " detail=", SpiritTogetherLogText(detail)));
        }

        private static string SpiritTogetherLogText(string detail)
        {
            if (detail == null) return "none";
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < detail.Length && i < 256; i++)
            {
                char c = detail[i];
                if (c >= ' ' && c <= '~' && c != '\\')
                    b.Append(c);
                else
                    b.AppendFormat("\\u{0:X4}", (int)c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Meal body. It takes this actor's stored plate if already prepared, otherwise the object
        /// in its right hand, which must be safe food parented to the actor. It records the plate,
        /// waits until both Sims are prepared, then tests and runs EatHeldFood at High priority and
        /// returns that run's result.
        /// </summary>
        internal static bool RunSpiritLeisureMeal(SpiritLeisureGrabServing root)
        {
            SpiritSharedLeisureState owner = root.Owner;
            bool preparedActor = root.Actor == owner.Ghost
                ? owner.GhostPrepared : owner.LivingPrepared;
            GameObject plate = preparedActor
                ? (root.Actor == owner.Ghost ? owner.GhostFood : owner.LivingFood)
                : root.Actor.GetObjectInRightHand();
            if (!SpiritLeisureFoodSafe(plate) || plate.Parent != root.Actor)
            {
                Log("SPIRIT_LEISURE Meal PLATE_REJECTED actor="
                    + SpiritVisitSimId(root.Actor)
                    + " plate=" + (plate == null
                        ? "none" : plate.GetType().FullName));
                return false;
            }
            if (root.Actor == owner.Ghost)
            {
                owner.GhostFood = plate;
                owner.GhostPrepared = true;
            }
            else
            {
                owner.LivingFood = plate;
                owner.LivingPrepared = true;
            }
            Log("SPIRIT_LEISURE Meal PLATE_READY actor="
                + SpiritVisitSimId(root.Actor) + " plate="
                + plate.ObjectId);
            // Polls once per WaitForExitReason call. It stops on a failed readiness check, a
            // player cancel, the passing of the startup deadline, a failed run on either side, or
            // an exit reason outside the mask.
            while (!owner.LivingPrepared || !owner.GhostPrepared)
            {
                if (!SpiritLeisureRunReady(owner, root)
                    || SpiritGameHasPlayerCancel(owner.Owned)
                    || SimClock.CurrentTicks >= owner.StartupUntil
                    || (owner.LivingState != null
                        && owner.LivingState.RunFinished
                        && !owner.LivingState.RunSucceeded)
                    || (owner.GhostState != null
                        && owner.GhostState.RunFinished
                        && !owner.GhostState.RunSucceeded)
                    || root.Actor.WaitForExitReason(
                        1f, ~(ExitReason)0x564000))
                {
                    return false;
                }
            }
            // Checked again after waiting, since the plate or the state can change while waiting.
            if (!SpiritLeisureFoodSafe(plate) || plate.Parent != root.Actor
                || !SpiritLeisureRunReady(owner, root))
            {
                return false;
            }
            string nativeReason;
            if (!TestSpiritSharedNativeAction(
                    EatHeldFood.Singleton, plate, root.Actor,
                    InteractionPriorityLevel.High,
                    out nativeReason))
            {
                Log("SPIRIT_LEISURE Meal EAT_REJECTED nativeTest="
                    + nativeReason);
                return false;
            }
            // The eat instance is added to the owned list so that ending the leisure can cancel
            // it. root.Eating holds it only while it runs.
            InteractionInstance eat = EatHeldFood.Singleton.CreateInstance(
                plate, root.Actor,
                new InteractionPriority(
                    InteractionPriorityLevel.High),
                false, true);
            root.Eating = eat;
            owner.Owned.Add(eat);
            ApplySpiritSharedGameTuning(eat, root.Actor == owner.Ghost);
            Log("SPIRIT_LEISURE Meal EAT_BEGIN actor="
                + SpiritVisitSimId(root.Actor) + " plate="
                + plate.ObjectId);
            try { return eat.RunInteraction(); }
            finally { root.Eating = null; }
        }

        /// <summary>
        /// FirePit body. An actor not already on the target reserves a chair and runs Sit at High
        /// priority, aimed at the chair's position. It then marks itself prepared and idles for as
        /// long as the run stays ready, the actor stays seated and the fire stays lit.
        /// </summary>
        internal static bool RunSpiritLeisureFireSeat(
            SpiritLeisureFireSeat root)
        {
            SpiritSharedLeisureState owner = root.Owner;
            FirePit fire = root.Target;
            if (!SpiritLeisureOnTarget(root.Actor, owner))
            {
                GameObject seat = ReserveSpiritLeisureFireSeat(owner, root.Actor);
                if (seat == null)
                {
                    Log("SPIRIT_LEISURE FirePit SEAT_REJECTED reason=no-free-chair actor="
                        + SpiritVisitSimId(root.Actor));
                    return false;
                }
                string nativeReason;
                if (!TestSpiritSharedNativeAction(
                        Sit.Singleton, seat, root.Actor,
                        InteractionPriorityLevel.High,
                        out nativeReason))
                {
                    Log("SPIRIT_LEISURE FirePit SEAT_REJECTED nativeTest="
                        + nativeReason);
                    return false;
                }
                Sit sit = Sit.Singleton.CreateInstance(
                    seat, root.Actor,
                    new InteractionPriority(
                        InteractionPriorityLevel.High),
                    false, true) as Sit;
                if (sit == null) return false;
                sit.Point = seat.Position;
                root.Part = sit;
                owner.Owned.Add(sit);
                ApplySpiritSharedGameTuning(sit, root.Actor == owner.Ghost);
                bool result;
                try { result = sit.RunInteraction(); }
                finally { root.Part = null; }
                Log("SPIRIT_LEISURE FirePit SIT_RESULT actor="
                    + SpiritVisitSimId(root.Actor) + " chair="
                    + seat.ObjectId + " result=" + result
                    + " exit=" + root.Actor.ExitReason);
                // Sit must succeed and also leave the actor on the target.
                if (!result || !SpiritLeisureOnTarget(root.Actor, owner))
                    return false;
            }
            // These flags feed the maintenance pass's check for moving a FirePit from phase 1 to
            // phase 2.
            if (root.Actor == owner.Ghost) owner.GhostPrepared = true;
            else owner.LivingPrepared = true;
            Log("SPIRIT_LEISURE FirePit SEAT_READY actor="
                + SpiritVisitSimId(root.Actor));
            root.Actor.PostureIdle();
            while (SpiritLeisureRunReady(owner, root)
                && SpiritLeisureOnTarget(root.Actor, owner)
                && fire.IsLit)
            {
                // Before the pair is together the startup deadline bounds the wait; afterwards
                // only readiness, the seat and the fire keep the run going.
                if (!owner.Together && SimClock.CurrentTicks >= owner.StartupUntil)
                    return false;
                if (root.Actor.WaitForExitReason(
                        1f, ~(ExitReason)0x564000))
                {
                    // An exit reason outside the mask ends the run, which succeeds unless the
                    // interaction was cancelled.
                    return !root.Cancelled;
                }
            }
            return !root.Cancelled;
        }
    }
}
