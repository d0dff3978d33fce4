/*
 * Starts a shared game between a living Sim and a visiting ghost, then keeps it running and ends
 * it. StartSpiritSharedGame checks the visit and the lot, then builds a SpiritSharedSession and a
 * SpiritSharedGameState. It registers the session in sSpiritSharedSessions under the dead Sim's
 * id, adds the game to sSpiritSharedGames and queues one root interaction on the living Sim.
 * MaintainSpiritSharedGame then checks the pair, adopts follow-up interactions through
 * CaptureSpiritGameContinuations and ClaimSpiritGameQueue, and ends the session unless
 * SpiritSharedActivityPolicy.DecideGame returns Protect. Game tunings are cloned with FunExit
 * cleared, so a Sim whose fun fills up does not drop the game.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Objects.Toys;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using StyledNotification = Sims3.UI.StyledNotification;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Returns true only when the root interaction was accepted into the living Sim's queue;
        /// detail always carries the text to show, in both outcomes.
        /// </summary>
        internal static bool StartSpiritSharedGame(Sim living, Sim ghost, int kindValue, out string detail)
        {
            // The cast happens before the range check, but an out-of-range kind is rejected on the
            // next statement before it is used.
            SpiritSharedKind kind = (SpiritSharedKind)kindValue;
            // Default message for the early exits that do not write their own.
            // EnsureSpiritVisitSupply and FindSpiritSharedGameTarget overwrite detail through
            // their out parameters, so their text stands when they fail.
            detail = AfterlifeText.Detail(
                "Сейчас провести время вместе нельзя.",
                "You cannot spend time together right now.");
            // Only kinds 3 through 8 inclusive are accepted.
            if (kindValue < 3 || kindValue > 8
                || !CanOfferSpiritSharedGame(living, ghost, kindValue))
                return false;
            SpiritVisitRecord visit = FindSpiritVisitRecord(SpiritVisitSimId(living), SpiritVisitSimId(ghost));
            // A visit whose end tick equals the current tick already counts as over.
            if (visit == null || visit.EndsAtTicks <= SimClock.CurrentTicks)
                return false;
            // A true result from either maintenance call blocks a new game. Because of the
            // short-circuit, the TV session is not maintained when the first call returns true.
            if (MaintainSpiritSharedActivitySession(visit, ghost, living)
                || MaintainSpiritTvSession(visit, ghost, living))
            {
                detail = AfterlifeText.Detail(
                    "Сначала закончите текущее совместное действие.",
                    "Finish your current shared activity first.");
                return false;
            }
            // Both Sims need a queue and must stand on the same non-null physical lot, so the
            // ghost has to arrive first.
            if (living.InteractionQueue == null || ghost.InteractionQueue == null
                || SpiritSharedPhysicalLot(living) == null
                || SpiritSharedPhysicalLot(living) != SpiritSharedPhysicalLot(ghost))
            {
                detail = AfterlifeText.Detail(
                    "Подождите, пока привидение подойдёт к симу.",
                    "Wait for the spirit to reach the Sim.");
                return false;
            }
            // Declared outside the try so both catch blocks can tear down a session that was
            // registered before the failure.
            SpiritSharedSession session = null;
            try
            {
                // Only catch and frisbee need a carried object; the flag asks for a frisbee rather
                // than a ball.
                if ((kind == SpiritSharedKind.Catch || kind == SpiritSharedKind.Frisbee)
                    && !EnsureSpiritVisitSupply(living, kind == SpiritSharedKind.Frisbee, out detail))
                    return false;
                GameObject target = FindSpiritSharedGameTarget(kind, living, ghost, out detail);
                if (target == null)
                    return false;
                // The ghost's needs are topped up and its following is stopped before the session
                // exists, so the ghost is free to be queued for the game.
                MaintainSpiritVisitNeeds(ghost, visit.DeadId);
                StopSpiritVisitFollowingForActivity(ghost, living);
                session = NewSpiritSharedSession(visit, living, ghost, target, kind);
                // The game state copies the session's ids and timing fields and keeps the raw kind
                // number rather than the enum.
                SpiritSharedGameState game = new SpiritSharedGameState();
                game.LivingId = session.LivingId;
                game.DeadId = session.DeadId;
                game.Kind = kindValue;
                game.Ghost = ghost;
                game.Target = target;
                game.StartedAt = session.StartedAt;
                game.StartupUntil = session.StartupUntil;
                game.EndsAt = session.EndsAt;
                game.Active = true;
                // Records what the ghost had queued before the game. ClaimSpiritGameQueue will not
                // adopt these entries as the ghost's first unlinked action.
                game.GhostBefore = SpiritTvQueueSnapshot(ghost);
                session.Game = game;
                // Assigning through the dead Sim's id replaces any session already stored for this
                // ghost.
                sSpiritSharedSessions[session.DeadId] = session;
                if (sSpiritSharedGames == null)
                    sSpiritSharedGames = new List<SpiritSharedGameState>();
                sSpiritSharedGames.Add(game);
                // The same hold is stored on both objects, so either one can maintain or release
                // it later.
                session.EnergyHold = game.EnergyHold = HoldSpiritVisitEnergy(ghost, session.DeadId);
                game.RootState = NewSpiritSharedActionState(session);
                InteractionInstance action;
                // Frisbee and Catch share one interaction class. The default branch covers
                // PillowFight and any other kind in range.
                switch (kind)
                {
                    case SpiritSharedKind.Darts: action = new SpiritVisitDarts(); break;
                    case SpiritSharedKind.Pool: action = new SpiritVisitPool(); break;
                    case SpiritSharedKind.PingPong: action = new SpiritVisitPingPong(); break;
                    case SpiritSharedKind.Frisbee:
                    case SpiritSharedKind.Catch: action = new SpiritVisitCatch(); break;
                    default: action = new SpiritVisitPillowFight(); break;
                }
                ((ISpiritSharedGameAction)action).GameState = game;
                // The living Sim is the actor on the chosen target at user-directed priority. The
                // ghost becomes the partner through the selected objects set below.
                InitSpiritSharedNativeAction(action, SpiritGameDefinition(kind), target,
                    living, InteractionPriorityLevel.UserDirected);
                // With isGhost false only FunExit is cleared; the living Sim keeps its stress
                // exit.
                ApplySpiritSharedGameTuning(action, false);
                SpiritVisitPool pool = action as SpiritVisitPool;
                // Pool games always start as eight-ball.
                if (pool != null)
                    pool.SetGameType(PoolTable.PoolGameType.EightBall);
                action.mSelectedObjects = new List<object>();
                action.mSelectedObjects.Add(ghost);
                // The root's group is registered so that later interactions in the same group pass
                // the ownership test in ClaimSpiritGameQueue.
                game.Root = session.LivingAction = action;
                game.LivingActions.Add(action);
                game.Groups.Add(action.GroupId);
                session.OwnsLiving = true;
                // AddNext puts the game right after the living Sim's current interaction.
                bool accepted = living.InteractionQueue.AddNext(action);
                Log("SPIRIT_SHARED " + kind + " START living=" + session.LivingId
                    + " dead=" + session.DeadId + " target=" + target.ObjectId
                    + " queued=" + (accepted ? "1" : "0")
                    + " visit=" + SpiritSharedVisitClockText(session.LivingId, session.DeadId));
                // A rejected queue tears down everything registered above, including the energy
                // hold and the list entry.
                if (!accepted)
                {
                    EndSpiritSharedActivitySession(session.DeadId, "queue-rejected", true);
                    detail = AfterlifeText.Detail(
                        "Игра не приняла приглашение.",
                        "The game could not accept the invitation.");
                    return false;
                }
                detail = AfterlifeText.Detail(
                    "Приглашение отправлено: «",
                    "Invitation sent: «") + SpiritSharedGameName(kind) + "».";
                // When 30 Sim minutes or fewer remain, the message warns that time is short. It
                // also says whether asking the spirit to stay longer is available.
                if (SpiritSharedActivityPolicy.NearVisitEnd(SimClock.CurrentTicks, visit.EndsAtTicks,
                    SimClock.ConvertToTicks(30f, TimeUnit.Minutes)))
                    detail += AfterlifeText.Detail(
                        " До конца встречи осталось не больше 30 игровых минут. ",
                        " No more than 30 Sim minutes remain in this visit. ")
                        + (CanAskSpiritStayLonger(living, ghost)
                            ? AfterlifeText.Detail(
                                "Чтобы успеть поиграть, выберите у духа «Попросить побыть подольше» — ещё 24 часа.",
                                "To have more time to play, choose \"Ask to Stay Longer\" on the spirit for another 24 hours.")
                            : AfterlifeText.Detail(
                                "Игра закончится, когда духу придёт время уходить.",
                                "The game will end when it is time for the spirit to leave."));
                return true;
            }
            catch (ResetException)
            {
                // A reset still cleans up the session and is then rethrown. Any other exception is
                // logged and turned into a false result.
                if (session != null)
                    EndSpiritSharedActivitySession(session.DeadId, "reset-during-queue", true);
                throw;
            }
            catch (Exception ex)
            {
                if (session != null)
                    EndSpiritSharedActivitySession(session.DeadId, "exception-during-queue", true);
                LogException("SPIRIT_SHARED " + kind + " START", ex);
                detail = AfterlifeText.Detail(
                    "Не удалось начать совместную игру. Подробности записаны в лог.",
                    "Could not start playing together. Details have been written to the log.");
                return false;
            }
        }

        /// <summary>
        /// Decides whether an interaction in the actor's queue belongs to this game. The root
        /// always belongs; other interactions must match the game's kind, target and partner.
        /// </summary>
        private static bool IsSpiritGameNativeAction(SpiritSharedGameState game,
            InteractionInstance action, Sim actor, Sim partner)
        {
            // Interactions run by any other Sim are never counted.
            if (action == null || action.InstanceActor != actor)
                return false;
            if (object.ReferenceEquals(action, game.Root))
                return true;
            SpiritSharedKind kind = (SpiritSharedKind)game.Kind;
            if (kind == SpiritSharedKind.Darts)
            {
                Dartboard.Join join = action as Dartboard.Join;
                Dartboard.Wait wait = action as Dartboard.Wait;
                Dartboard.TakeTurnThrowingDarts throwing = action as Dartboard.TakeTurnThrowingDarts;
                // For darts, joining, waiting and throwing all count as long as they use this
                // game's board.
                return (join != null && join.Target == game.Target)
                    || (wait != null && wait.Target == game.Target)
                    || (throwing != null && throwing.Target == game.Target);
            }
            // The cast runs for every non-darts kind but is only used in the pool branch.
            PoolTable.PlayPool pool = action as PoolTable.PlayPool;
            if (kind == SpiritSharedKind.Pool)
                return pool != null && pool.Target == game.Target;
            PingPongTable.PlayPingPong pingPong = action as PingPongTable.PlayPingPong;
            if (kind == SpiritSharedKind.PingPong)
                return pingPong != null && pingPong.Target == game.Target
                    && pingPong.mSimX != null && pingPong.mSimY != null
                    && ((pingPong.mSimX == actor && pingPong.mSimY == partner)
                        || (pingPong.mSimX == partner && pingPong.mSimY == actor));
            if (kind == SpiritSharedKind.Frisbee || kind == SpiritSharedKind.Catch)
            {
                PlayCatchSocialInteraction catchSocial = action as PlayCatchSocialInteraction;
                PlayCatchObject.PlayCatchInteraction catchGround = action as PlayCatchObject.PlayCatchInteraction;
                PlayCatchObject.PlayCatchPlayer2 secondPlayer = action as PlayCatchObject.PlayCatchPlayer2;
                SocialInteractionB social = action as SocialInteractionB;
                // For catch, the social only counts if it uses this ball and targets the partner.
                // A generic social counts only when it is linked to one of the living Sim's
                // tracked actions, not the ghost's.
                return (catchSocial != null && catchSocial.Ball == game.Target && catchSocial.Target == partner)
                    || (catchGround != null && catchGround.Target == game.Target)
                    || (secondPlayer != null && secondPlayer.Target == game.Target)
                    || (social != null && social.Target == partner && social.LinkedInteractionInstance != null
                        && game.LivingActions.Contains(social.LinkedInteractionInstance));
            }
            // Remaining kinds are treated as a pillow fight: a pillow fight aimed at the partner,
            // or a social linked to a tracked living action.
            Sim.PillowFight fight = action as Sim.PillowFight;
            if (fight != null)
                return fight.Target == partner;
            SocialInteractionB chat = action as SocialInteractionB;
            return chat != null && chat.Target == partner && chat.LinkedInteractionInstance != null
                && game.LivingActions.Contains(chat.LinkedInteractionInstance);
        }

        /// <summary>
        /// Builds on the chess tuning copy, then clears FunExit. For the living Sim StressExit is
        /// reset to the source value, so only the ghost's copy keeps whatever StressExit the chess
        /// copy produced.
        /// </summary>
        private static InteractionTuning CopySpiritSharedGameTuning(InteractionTuning source,
            bool isGhost)
        {
            InteractionTuning clone = CopySpiritGhostChessTuning(source);
            if (clone == null)
                return null;
            clone.mTradeoff.FunExit = false;
            if (!isGhost)
                clone.mTradeoff.StressExit = source.mTradeoff.StressExit;
            return clone;
        }

        /// <summary>
        /// Clones the tuning only when there is something to change: FunExit is set, or this is the
        /// ghost and StressExit is set. The clone replaces this pair's tuning instead of the source
        /// object being edited.
        /// </summary>
        private static void ApplySpiritSharedGameTuning(InteractionInstance action, bool isGhost)
        {
            if (action == null)
                return;
            InteractionObjectPair pair = action.InteractionObjectPair;
            if (pair != null && pair.Tuning != null && pair.Tuning.mTradeoff != null
                && (pair.Tuning.mTradeoff.FunExit
                    || (isGhost && pair.Tuning.mTradeoff.StressExit)))
            {
                InteractionTuning clone = CopySpiritSharedGameTuning(pair.Tuning, isGhost);
                if (clone != null)
                    pair.mTuning = clone;
            }
            // Socials carry their own FunExit flag, which is cleared whether or not the tuning was
            // cloned.
            SocialInteractionB chat = action as SocialInteractionB;
            if (chat != null)
                chat.FunExit = false;
        }

        /// <summary>
        /// Recomputes the startup deadline from the 30- and 120-minute spans, the Together flag and
        /// any player cancel. It then copies the result to the session, the game and the root
        /// action state so all three agree.
        /// </summary>
        private static void RefreshSpiritSharedGameStartup(SpiritSharedSession session)
        {
            if (session == null || session.Game == null || !session.Game.Active)
                return;
            session.StartupUntil = SpiritSharedActivityPolicy.ProgressDeadline(
                SimClock.CurrentTicks, session.StartedAt, session.StartupUntil,
                session.EndsAt, SimClock.ConvertToTicks(30f, TimeUnit.Minutes),
                SimClock.ConvertToTicks(120f, TimeUnit.Minutes), session.Together,
                SpiritGameHasPlayerCancel(session.Game.LivingActions)
                    || SpiritGameHasPlayerCancel(session.Game.GhostActions));
            session.Game.StartupUntil = session.StartupUntil;
            if (session.Game.RootState != null)
                session.Game.RootState.StartupUntil = session.StartupUntil;
        }

        /// <summary>
        /// Adopts interactions of this game that appeared in the actor's queue after the last pass.
        /// isGhost selects which owned list receives them.
        /// </summary>
        private static void ClaimSpiritGameQueue(SpiritSharedSession session, Sim actor,
            Sim partner, bool isGhost)
        {
            SpiritSharedGameState game = session.Game;
            List<InteractionInstance> owned = isGhost ? game.GhostActions : game.LivingActions;
            // Iterates a copy of the queue; only owned and the Groups list are changed inside the
            // loop.
            List<InteractionInstance> snapshot = SpiritTvQueueSnapshot(actor);
            for (int i = 0; i < snapshot.Count; i++)
            {
                InteractionInstance current = snapshot[i];
                if (!IsSpiritGameNativeAction(game, current, actor, partner))
                    continue;
                // Interactions already owned get their tuning reapplied on each pass.
                if (owned.Contains(current))
                {
                    ApplySpiritSharedGameTuning(current, isGhost);
                    continue;
                }
                bool ownedByLinkedAction = current.LinkedInteractionInstance != null
                    && (game.LivingActions.Contains(current.LinkedInteractionInstance)
                        || game.GhostActions.Contains(current.LinkedInteractionInstance));
                bool ownedByGroup = game.Groups.Contains(current.GroupId);
                // The ghost's first action has no link or group to match yet. It is adopted if
                // nothing is owned yet and it was not queued before the game began. Once one is
                // owned, later ghost actions need a link or a known group.
                bool ownedUnlinkedGhostRoot = isGhost && owned.Count == 0
                    && !game.GhostBefore.Contains(current);
                if (!ownedByLinkedAction && !ownedByGroup && !ownedUnlinkedGhostRoot)
                    continue;
                owned.Add(current);
                // Registering the group lets later interactions in the same group be adopted even
                // without a link.
                if (!game.Groups.Contains(current.GroupId))
                    game.Groups.Add(current.GroupId);
                ApplySpiritSharedGameTuning(current, isGhost);
                // Each adoption recomputes the startup deadline, since the game has moved forward.
                RefreshSpiritSharedGameStartup(session);
                // The most recently adopted interaction becomes the session's current action for
                // that side.
                if (isGhost)
                {
                    session.GhostAction = current;
                    session.OwnsGhost = true;
                }
                else
                    session.LivingAction = current;
                Log("SPIRIT_SHARED " + session.Kind + " HANDOFF actor=" + SpiritVisitSimId(actor)
                    + " type=" + current.GetType().FullName + " group=" + current.GroupId);
            }
        }

        /// <summary>
        /// Runs only for an active game that is still the one registered for its ghost, with valid
        /// participants.
        /// </summary>
        internal static void CaptureSpiritGameContinuations(SpiritSharedGameState game)
        {
            SpiritSharedSession session;
            if (game == null || !game.Active
                || !sSpiritSharedSessions.TryGetValue(game.DeadId, out session)
                || !object.ReferenceEquals(session.Game, game)
                || !SpiritSharedGameParticipantsValid(session, session.Living, session.Ghost))
                return;
            // The living side is claimed first, so ghost interactions linked to newly adopted
            // living actions are matched in the same call.
            ClaimSpiritGameQueue(session, session.Living, session.Ghost, false);
            ClaimSpiritGameQueue(session, session.Ghost, session.Living, true);
        }

        /// <summary>
        /// Only the game's own living Sim may run it, and only while the visit is neither saying
        /// farewell nor past its end.
        /// </summary>
        internal static bool SpiritSharedGameRunReady(SpiritSharedGameState game,
            Sim actor, GameObject target)
        {
            if (game == null || !game.Active || sAfterlifeWorldClosing
                || actor == null || target == null
                || actor.HasBeenDestroyed || target.HasBeenDestroyed
                || SpiritVisitSimId(actor) != game.LivingId)
                return false;
            SpiritVisitRecord visit = FindSpiritVisitRecord(game.LivingId, game.DeadId);
            if (visit == null || visit.FarewellStage != 0
                || visit.EndsAtTicks <= SimClock.CurrentTicks)
                return false;
            SpiritSharedSession session;
            // If the session was lost, it is rebuilt with RestoreSpiritSharedGame. This needs the
            // stored ghost to be alive and still carry the dead Sim's id.
            if (!sSpiritSharedSessions.TryGetValue(game.DeadId, out session))
            {
                if (game.Ghost == null || game.Ghost.HasBeenDestroyed
                    || SpiritVisitSimId(game.Ghost) != game.DeadId)
                    return false;
                if (!RestoreSpiritSharedGame(visit, actor, game.Ghost)
                    || !sSpiritSharedSessions.TryGetValue(game.DeadId, out session))
                    return false;
            }
            // A restored or existing session must hold this exact game object, or the run is
            // refused.
            if (!object.ReferenceEquals(session.Game, game)
                || !SpiritSharedGameParticipantsValid(session, session.Living, session.Ghost))
                return false;
            // On success the ghost's needs are maintained and its following is stopped, as a side
            // effect of the check.
            MaintainSpiritVisitNeeds(session.Ghost, game.DeadId);
            StopSpiritVisitFollowingForActivity(session.Ghost, session.Living);
            return true;
        }

        /// <summary>
        /// The Sims passed in must be the session's own objects, alive, and on the same non-null
        /// lot; the target must be alive too.
        /// </summary>
        private static bool SpiritSharedGameParticipantsValid(SpiritSharedSession session,
            Sim living, Sim ghost)
        {
            if (sAfterlifeWorldClosing
                || session.Game == null || !session.Game.Active || living == null || ghost == null
                || living.HasBeenDestroyed || ghost.HasBeenDestroyed
                || session.Target == null || session.Target.HasBeenDestroyed
                || !object.ReferenceEquals(living, session.Living)
                || !object.ReferenceEquals(ghost, session.Ghost)
                || SpiritSharedPhysicalLot(living) == null
                || SpiritSharedPhysicalLot(living) != SpiritSharedPhysicalLot(ghost))
                return false;
            PlayCatchObject ball = session.Target as PlayCatchObject;
            if (ball != null)
            {
                // A ball in an inventory is valid only while the living Sim or the ghost holds it.
                if (ball.InInventory)
                    return (living.Inventory != null && living.Inventory.Contains(ball))
                        || (ghost.Inventory != null && ghost.Inventory.Contains(ball));
                // A ball already assigned to this pair, living first and ghost second, is valid
                // wherever it lies.
                if (ball.Player1 == living && ball.Player2 == ghost)
                    return true;
            }
            // A pillow fight skips the target lot check; every other target must be on the living
            // Sim's lot.
            return session.Kind == SpiritSharedKind.PillowFight
                || SpiritSharedPhysicalLot(session.Target) == SpiritSharedPhysicalLot(living);
        }

        /// <summary>
        /// True if any tracked action was cancelled by the user; null entries are skipped.
        /// </summary>
        private static bool SpiritGameHasPlayerCancel(List<InteractionInstance> actions)
        {
            for (int i = 0; i < actions.Count; i++)
                if (actions[i] != null
                    && (actions[i].CancelledReason & InteractionCancelReason.User) != 0)
                    return true;
            return false;
        }

        /// <summary>
        /// An empty list gives false, so a side with nothing claimed never counts as owning the
        /// game.
        /// </summary>
        private static bool SpiritGameQueueOutstanding(Sim actor,
            List<InteractionInstance> actions)
        {
            for (int i = actions.Count - 1; i >= 0; i--)
                if (SpiritSharedActionOutstanding(actor, actions[i]))
                    return true;
            return false;
        }

        /// <summary>
        /// Reports whether the pair is actually playing, with a separate test for each target type.
        /// </summary>
        private static bool SpiritGamePairPlaying(SpiritSharedSession session)
        {
            Dartboard dartboard = session.Target as Dartboard;
            if (dartboard != null)
                return !dartboard.GameOver
                    && dartboard.Players.Contains(session.Living)
                    && dartboard.Players.Contains(session.Ghost);
            PoolTable pool = session.Target as PoolTable;
            if (pool != null)
                return pool.mCurrentGameState == PoolTable.GameState.TakingTurn
                    && pool.mPlayers.Contains(session.Living)
                    && pool.mPlayers.Contains(session.Ghost);
            // Ping-pong is checked through the root action rather than the target: both sides must
            // have finished routing.
            SpiritVisitPingPong match = session.Game.Root as SpiritVisitPingPong;
            if (match != null)
                return match.mRouteComplete && match.mInteractionPersonB != null
                    && match.mInteractionPersonB.mRouteComplete;
            PlayCatchObject ball = session.Target as PlayCatchObject;
            // Catch needs the exact player slots and each Sim running its matching ball
            // interaction.
            if (ball != null)
                return ball.Player1 == session.Living && ball.Player2 == session.Ghost
                    && session.Ghost.CurrentInteraction is PlayCatchObject.PlayCatchPlayer2
                    && session.Living.CurrentInteraction is PlayCatchObject.PlayCatchInteraction;
            // For a pillow fight, the fight must have started and a ghost action must have been
            // claimed.
            Sim.PillowFight fight = session.LivingAction as Sim.PillowFight;
            return fight != null && fight.mFightStarted && session.GhostAction != null;
        }

        /// <summary>
        /// Reports any third Sim on the board or table, or a ball slot held by someone else. A ball
        /// with Player1 set to the ghost counts as another player, because Player1 must be the
        /// living Sim.
        /// </summary>
        private static bool SpiritGameHasOtherPlayers(SpiritSharedSession session)
        {
            Dartboard dartboard = session.Target as Dartboard;
            PoolTable pool = session.Target as PoolTable;
            List<Sim> players = dartboard != null ? dartboard.Players
                : (pool == null ? null : pool.mPlayers);
            for (int i = 0; players != null && i < players.Count; i++)
                if (players[i] != session.Living && players[i] != session.Ghost)
                    return true;
            PlayCatchObject ball = session.Target as PlayCatchObject;
            return ball != null && ((ball.Player1 != null && ball.Player1 != session.Living)
                || (ball.Player2 != null && ball.Player2 != session.Ghost));
        }

        /// <summary>
        /// Returns true while the game should continue. Before returning false it has already ended
        /// the session.
        /// </summary>
        private static bool MaintainSpiritSharedGame(SpiritSharedSession session,
            SpiritVisitRecord visit, Sim living, Sim ghost)
        {
            long now = SimClock.CurrentTicks;
            bool participantsValid = SpiritSharedGameParticipantsValid(session, living, ghost);
            bool visitActive = visit.FarewellStage == 0
                && visit.EndsAtTicks > now;
            // Energy upkeep and adoption of new actions happen only while both the pair and the
            // visit are valid.
            if (participantsValid && visitActive)
            {
                MaintainSpiritVisitEnergy(session.EnergyHold, ghost);
                CaptureSpiritGameContinuations(session.Game);
            }
            if (participantsValid)
                LogSpiritPoolPhase(session, visit);
            SpiritSharedGameState game = session.Game;
            bool playerCancelled = SpiritGameHasPlayerCancel(game.LivingActions)
                || SpiritGameHasPlayerCancel(game.GhostActions);
            // A user cancel or invalid participants makes neither side count as owning the game.
            bool livingOwned = participantsValid && !playerCancelled
                && SpiritGameQueueOutstanding(living, game.LivingActions);
            bool ghostOwned = participantsValid && !playerCancelled
                && SpiritGameQueueOutstanding(ghost, game.GhostActions);
            bool otherParticipants = participantsValid && SpiritGameHasOtherPlayers(session);
            // With a third player at the target, the ghost no longer counts as owning the game.
            if (otherParticipants)
                ghostOwned = false;
            PoolTable poolTable = session.Target as PoolTable;
            // Three or more failed shots during a turn by either of the pair ends the game and
            // shows a notice. The notice failing is ignored unless it is a reset.
            if (participantsValid && visitActive && !playerCancelled && !otherParticipants
                && poolTable != null
                && poolTable.mCurrentGameState == PoolTable.GameState.TakingTurn
                && poolTable.mFailedShots >= 3)
            {
                if (poolTable.mCurrentShooter == living || poolTable.mCurrentShooter == ghost)
                {
                    LogSpiritSharedActivitySession(session, "PoolShotRouteFailed");
                    EndSpiritSharedActivitySession(session.DeadId, "PoolShotRouteFailed", true);
                    try
                    {
                        StyledNotification.Show(new StyledNotification.Format(
                            AfterlifeText.Player(
                                "не удалось подойти к столу для удара. Освободите место вокруг бильярдного стола и попробуйте снова.",
                                "Could not reach the table to take the shot. Clear the space around the pool table and try again."),
                            StyledNotification.NotificationStyle.kDebugAlert));
                    }
                    catch (ResetException) { throw; }
                    catch { }
                    return false;
                }
            }
            // While both sides hold outstanding actions, HandoffUntil keeps moving two Sim minutes
            // ahead of now; it is then passed to DecideGame.
            if (livingOwned && ghostOwned)
                game.HandoffUntil = now + SimClock.ConvertToTicks(2f, TimeUnit.Minutes);
            // Together is set once, when both sides own actions and the pair is playing, and is
            // never cleared here.
            if (participantsValid && livingOwned && ghostOwned && !session.Together
                && SpiritGamePairPlaying(session))
            {
                session.Together = game.Together = true;
                Log("SPIRIT_SHARED " + session.Kind + " BOTH_ACTIVE living=" + session.LivingId
                    + " dead=" + session.DeadId);
            }
            // Before Together is set, the living Sim's ownership is passed a second time.
            // Afterwards false is passed. The darts flag is true only for an uncontested darts
            // game in play.
            SpiritSharedDecision decision = SpiritSharedActivityPolicy.DecideGame(now,
                session.StartupUntil, session.EndsAt,
                participantsValid && !otherParticipants, visitActive, livingOwned,
                ghostOwned, session.Together, playerCancelled,
                session.Together ? false : livingOwned,
                session.Kind == SpiritSharedKind.Darts && participantsValid
                && !otherParticipants && SpiritGamePairPlaying(session),
                game.HandoffUntil);
            // Any decision other than Protect ends the session. A user cancel is used as the
            // reason instead of the decision's name.
            if (decision != SpiritSharedDecision.Protect)
            {
                LogSpiritSharedActivitySession(session,
                    playerCancelled ? "PlayerCancelled" : decision.ToString());
                EndSpiritSharedActivitySession(session.DeadId,
                    playerCancelled ? "PlayerCancelled" : decision.ToString(), true);
                return false;
            }
            // The "early" log is written once, after half a Sim minute.
            if (!session.EarlyLogged
                && now - session.StartedAt >= SimClock.ConvertToTicks(0.5f, TimeUnit.Minutes))
            {
                session.EarlyLogged = true;
                LogSpiritSharedActivitySession(session, "early");
            }
            return true;
        }

        /// <summary>
        /// Builds log text such as "4h:90min:farewell=0" for 90.5 minutes left. Minutes are rounded
        /// down and never negative; a non-positive minute length gives 0.
        /// </summary>
        private static string SpiritSharedVisitClockText(ulong livingId, ulong deadId)
        {
            SpiritVisitRecord visit = FindSpiritVisitRecord(livingId, deadId);
            if (visit == null)
                return "none";
            long minute = SimClock.ConvertToTicks(1f, TimeUnit.Minutes);
            long left = minute <= 0 ? 0
                : Math.Max(0L, visit.EndsAtTicks - SimClock.CurrentTicks) / minute;
            return (visit.ExtendedHomeVisit ? "24h" : "4h")
                + ":" + left + "min:farewell=" + visit.FarewellStage;
        }
    }
}
