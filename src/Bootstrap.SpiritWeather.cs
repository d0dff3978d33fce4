/*
 * Starts, supervises and ends weather activities that a living Sim and a visiting ghost do
 * together: rain walks, puddle splashing, snowmen, igloos, snowball fights, ice skating and snow
 * angels. StartSpiritWeather validates the visit and prepares a target. It then registers a
 * SpiritSharedSession under the ghost's DeadId in sSpiritSharedSessions, adds its
 * SpiritSharedWeatherState to the sSpiritSharedWeather list, and has QueueSpiritWeatherPair push
 * one interaction onto each Sim. MaintainSpiritSharedWeather adopts native snowball-fight
 * continuations, notes when both Sims are playing, and asks SpiritWeatherPolicy.Decide whether to
 * keep the session, start another rain walk leg, or end it. The state outlives a lost session:
 * RestoreSpiritSharedWeather rebuilds a session from it, and SpiritWeatherRunReady restores one on
 * demand before an owned action runs.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Seasons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Returns true once both interactions were accepted by the Sims' queues; on each false
        /// return, detail holds a bilingual reason for the player. The order matters: eligibility
        /// and visit checks come first, the target is prepared only after the weather passes, and
        /// the session is registered only after the target is ready. Early failures therefore only
        /// have an unstarted object to discard, not a session to end.
        /// </summary>
        internal static bool StartSpiritWeather(
            Sim living,
            Sim ghost,
            int kindValue,
            out string detail)
        {
            // Default message, kept when one of the plain eligibility checks below fails without
            // setting its own text.
            detail = AfterlifeText.Detail(
                "Сейчас провести время вместе нельзя.",
                "You cannot spend time together right now.");
            if (!CanOfferSpiritWeather(living, ghost, kindValue))
            {
                return false;
            }
            SpiritVisitRecord relation = FindSpiritVisitRecord(
                SpiritVisitSimId(living),
                SpiritVisitSimId(ghost));
            // A visit that is missing, or whose end tick has already passed, cannot host an
            // activity.
            if (relation == null || relation.EndsAtTicks <= SimClock.CurrentTicks)
            {
                return false;
            }
            // An already running shared activity or TV session for this pair blocks a new one;
            // because of the short-circuit OR, the TV call runs only when the first call returns
            // false.
            if (MaintainSpiritSharedActivitySession(relation, ghost, living)
                || MaintainSpiritTvSession(relation, ghost, living))
            {
                detail = AfterlifeText.Detail(
                    "Сначала закончите текущее совместное действие.",
                    "Finish your current shared activity first.");
                return false;
            }
            Lot lot = SpiritSharedPhysicalLot(living);
            // Both Sims need interaction queues and must stand on the same physical lot; the lot
            // found here is stored in the state and rechecked later by
            // SpiritWeatherParticipantsValid.
            if (living.InteractionQueue == null
                || ghost.InteractionQueue == null
                || lot == null
                || lot != SpiritSharedPhysicalLot(ghost))
            {
                detail = AfterlifeText.Detail(
                    "Подождите, пока привидение подойдёт к симу.",
                    "Wait for the spirit to reach the Sim.");
                return false;
            }
            // Declared outside the try so the catch blocks can tell whether a session was already
            // registered (end it) or not (only discard a prepared object).
            SpiritSharedSession session = null;
            SpiritSharedWeatherState state = new SpiritSharedWeatherState();
            state.Kind = kindValue;
            state.Living = living;
            state.Ghost = ghost;
            state.Lot = lot;
            try
            {
                // Rain walks need actual rain, puddles and ice skating have no weather test here,
                // and every other kind requires heavy snow. For example, Snowman with light snow
                // fails the second test and gets the deep-snow message.
                if (kindValue == (int)SpiritSharedKind.RainWalk
                    && !SpiritWeatherRaining())
                {
                    detail = AfterlifeText.Detail(
                        "Сейчас нужен настоящий дождь.",
                        "It needs to be raining for this activity.");
                    return false;
                }
                if (kindValue != (int)SpiritSharedKind.RainWalk
                    && kindValue != (int)SpiritSharedKind.Puddles
                    && kindValue != (int)SpiritSharedKind.IceSkate
                    && SeasonsManager.CurrentSnowLevel != SnowLevel.Heavy)
                {
                    detail = AfterlifeText.Detail(
                        "Для этого действия нужен глубокий снег.",
                        "This activity requires deep snow.");
                    return false;
                }
                MaintainSpiritVisitNeeds(ghost, relation.DeadId);
                // PrepareSpiritWeatherTarget fills the state's target, contact points and hit
                // type; on failure any object it created is discarded, and the message is chosen
                // by kind.
                if (!PrepareSpiritWeatherTarget(state))
                {
                    DiscardSpiritWeatherUnstartedObject(state);
                    detail = kindValue == (int)SpiritSharedKind.IceSkate
                        ? AfterlifeText.Detail(
                            "Нужен доступный ледовый каток или достаточно замёрзший пруд с местом для двоих.",
                            "An accessible ice rink or a sufficiently frozen pond with room for two is needed.")
                        : kindValue == (int)SpiritSharedKind.Puddles
                        ? AfterlifeText.Detail(
                            "Рядом нужны две доступные точки в уличных лужах.",
                            "Two accessible spots in outdoor puddles are needed nearby.")
                        : AfterlifeText.Detail(
                            "Рядом не нашлось подходящего свободного места. Игра проверяет снег, доступ и место для анимации.",
                            "No suitable free space was found nearby. The game checks snow, access, and room for the animation.");
                    return false;
                }
                // Weather is rechecked against the prepared state, because the tests above looked
                // only at rain and snow level.
                if (!SpiritWeatherConditions(state))
                {
                    DiscardSpiritWeatherUnstartedObject(state);
                    detail = AfterlifeText.Detail(
                        "Погодные условия уже изменились.",
                        "The weather has already changed.");
                    return false;
                }
                StopSpiritVisitFollowingForActivity(ghost, living);
                // The session exists only from here on, so later failures must go through
                // EndSpiritSharedActivitySession with the relation's DeadId rather than a plain
                // discard.
                session = NewSpiritSharedSession(
                    relation,
                    living,
                    ghost,
                    state.Target,
                    (SpiritSharedKind)kindValue);
                // Ids and timing are copied from the session so RestoreSpiritSharedWeather can
                // later build an equivalent session from the state alone.
                state.LivingId = session.LivingId;
                state.DeadId = session.DeadId;
                state.Active = true;
                state.StartedAt = session.StartedAt;
                state.StartupUntil = session.StartupUntil;
                state.EndsAt = session.EndsAt;
                // Both queues are snapshotted before anything is added;
                // CaptureSpiritWeatherContinuations passes membership in Before to the policy,
                // letting it tell interactions queued earlier from ones that appear during the
                // activity.
                state.Before.AddRange(SpiritTvQueueSnapshot(living));
                state.Before.AddRange(SpiritTvQueueSnapshot(ghost));
                session.Weather = state;
                // Stored under the ghost's id, replacing any earlier session for that ghost; the
                // list below keeps the state reachable even if this map entry is lost.
                sSpiritSharedSessions[relation.DeadId] = session;
                if (sSpiritSharedWeather == null)
                {
                    sSpiritSharedWeather = new List<SpiritSharedWeatherState>();
                }
                sSpiritSharedWeather.Add(state);
                // The energy hold is kept on both objects so a rebuilt session can carry it over
                // and a rejected restore can release it.
                session.EnergyHold = state.EnergyHold = HoldSpiritVisitEnergy(
                    ghost,
                    relation.DeadId);
                Log("SPIRIT_WEATHER " + session.Kind + " START living=" + state.LivingId
                    + " dead=" + state.DeadId
                    + " target=" + state.Target.ObjectId
                    + " first=" + state.LivingPoint
                    + " second=" + state.GhostPoint
                    + " hit=" + state.HitType
                    + " visit=" + SpiritSharedVisitClockText(
                        state.LivingId,
                        state.DeadId));
                // If either Sim's queue rejects its action, the session is ended with cancellation
                // requested, and the QUEUE log line from QueueSpiritWeatherPair shows which role
                // was refused.
                if (!QueueSpiritWeatherPair(session))
                {
                    EndSpiritSharedActivitySession(
                        relation.DeadId,
                        "weather-queue-rejected",
                        true);
                    detail = AfterlifeText.Detail(
                        "Игра не приняла действие. Причина записана в лог.",
                        "The game could not start the activity. The reason has been written to the log.");
                    return false;
                }
                detail = AfterlifeText.Detail(
                    "Приглашение отправлено: «",
                    "Invitation sent: «") + SpiritWeatherName(kindValue) + "».";
                return true;
            }
            catch (Sims3.SimIFace.ResetException)
            {
                // A reset gets the same cleanup as other failures but is rethrown instead of being
                // turned into a false result.
                if (session != null)
                {
                    EndSpiritSharedActivitySession(
                        relation.DeadId,
                        "weather-start-reset",
                        true);
                }
                else
                {
                    DiscardSpiritWeatherUnstartedObject(state);
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is cleaned up the same way, logged, and reported to the
                // player as a failed start.
                if (session != null)
                {
                    EndSpiritSharedActivitySession(
                        relation.DeadId,
                        "weather-start-exception",
                        true);
                }
                else
                {
                    DiscardSpiritWeatherUnstartedObject(state);
                }
                LogException("SPIRIT_WEATHER START", ex);
                detail = AfterlifeText.Detail(
                    "Не удалось начать действие. Подробности записаны в лог.",
                    "Could not start the activity. Details have been written to the log.");
                return false;
            }
        }

        /// <summary>
        /// Builds both interactions first and queues them only afterwards, so a failed native test
        /// for either Sim returns false before anything reaches a queue.
        /// MaintainSpiritSharedWeather also calls it for each new rain walk leg.
        /// </summary>
        private static bool QueueSpiritWeatherPair(SpiritSharedSession session)
        {
            SpiritSharedWeatherState state = session.Weather;
            // Sets the window in which both Sims are to line up: on first start it is the startup
            // deadline, and when the pair was already together (a later rain walk leg) it is ten
            // game minutes from now. Either way it is capped at EndsAt; with EndsAt five minutes
            // away, a new leg gets only those five minutes.
            state.SynchronizingUntil = Math.Min(
                state.EndsAt,
                state.Together
                    ? SimClock.CurrentTicks
                      + SimClock.ConvertToTicks(
                          10f,
                          TimeUnit.Minutes)
                    : state.StartupUntil);
            InteractionInstance[] actions = new InteractionInstance[2];
            for (int role = 0; role < 2; role++)
            {
                // Role 0 is the living Sim and role 1 the ghost; the same index picks the contact
                // point, the slot in actions, the snowman helper flag and the ghost flag for
                // tuning.
                Sim sim = role == 0 ? state.Living : state.Ghost;
                // The native definition supplies the game's test and parameters; snowball fights
                // join through the fight's wait interaction rather than the per-kind lookup.
                InteractionDefinition nativeDefinition =
                    session.Kind == SpiritSharedKind.Snowballs
                        ? SnowWaterFight.SnowWaterFightWait.JoinSingleton
                        : SpiritWeatherNativeDefinition(session.Kind);
                InteractionInstance action;
                switch (session.Kind)
                {
                    case SpiritSharedKind.RainWalk:
                        action = new SpiritWeatherWalk();
                        break;
                    case SpiritSharedKind.Puddles:
                        action = new SpiritWeatherSplash();
                        break;
                    case SpiritSharedKind.Snowman:
                        action = new SpiritWeatherSnowman();
                        break;
                    case SpiritSharedKind.Igloo:
                        action = new SpiritWeatherIgloo();
                        break;
                    case SpiritSharedKind.Snowballs:
                        action = new SpiritWeatherSnowFightWait();
                        break;
                    case SpiritSharedKind.IceSkate:
                        action = new SpiritWeatherSkate();
                        break;
                    // Any kind not listed gets the snow-angel action.
                    default:
                        action = new SpiritWeatherSnowAngel();
                        break;
                }
                Vector3 contactPoint = role == 0
                    ? state.LivingPoint
                    : state.GhostPoint;
                // Each Sim must pass the native interaction's own test at its contact point; a
                // failure returns before this action is initialised.
                if (!TestSpiritWeatherNative(
                        nativeDefinition,
                        state.Target,
                        sim,
                        contactPoint,
                        state.HitType))
                {
                    return false;
                }
                // Each action class above is used through ISpiritWeatherAction. Owner links back
                // to the shared state, and State is a fresh per-action record of whether the run
                // entered, finished and succeeded.
                ISpiritWeatherAction typed = action as ISpiritWeatherAction;
                typed.Owner = state;
                typed.State = NewSpiritSharedActionState(session);
                InteractionInstanceParameters parameters = SpiritWeatherParameters(
                    nativeDefinition,
                    state.Target,
                    sim,
                    contactPoint,
                    state.HitType);
                // Init takes parameters built from the native definition. MustRun false and
                // CancellableByPlayer true let the player cancel, and such a cancel later shows up
                // as PlayerCancelled.
                action.Init(ref parameters);
                action.MustRun = false;
                action.CancellableByPlayer = true;
                // An action that is a Terrain.GoHere or Terrain.SplashInPuddle gets its
                // destination set to this role's contact point.
                Terrain.GoHere walk = action as Terrain.GoHere;
                if (walk != null)
                {
                    walk.SetDestination(
                        contactPoint,
                        default(Terrain.GoHere.DestinationType));
                }
                Terrain.SplashInPuddle splash = action as Terrain.SplashInPuddle;
                if (splash != null)
                {
                    splash.SetDestination(contactPoint);
                }
                Snowman.MakeSnowman snowman = action as Snowman.MakeSnowman;
                if (snowman != null)
                {
                    // For snowmen the ghost is the helper and the living Sim the builder;
                    // PushedFromSocial is set for both.
                    snowman.IsHelper = role != 0;
                    snowman.PushedFromSocial = true;
                }
                Sims3.Gameplay.Objects.SkatingRink.Skate skate =
                    action as Sims3.Gameplay.Objects.SkatingRink.Skate;
                // Skating on a frozen pond needs a terrain-water hit at the contact point; when
                // IcePond is null, nothing is set here and the target object is used.
                if (skate != null && state.IcePond != null)
                {
                    GameObjectHit hit = new GameObjectHit(
                        GameObjectHitType.TerrainWater);
                    hit.mPoint = contactPoint;
                    skate.PondTerrainHit = hit;
                }
                // The second argument is true for the ghost.
                ApplySpiritSharedGameTuning(action, role != 0);
                actions[role] = action;
                if (role == 0)
                {
                    // Primary actions are recorded on both state and session; while they are the
                    // current primaries, CaptureSpiritWeatherContinuations never prunes them from
                    // Owned.
                    state.LivingAction = session.LivingAction = action;
                    state.LivingState = typed.State;
                    session.OwnsLiving = true;
                }
                else
                {
                    state.GhostAction = session.GhostAction = action;
                    state.GhostState = typed.State;
                    session.OwnsGhost = true;
                }
                state.Owned.Add(action);
            }
            // The living Sim is queued first. If it is accepted but the ghost's action is
            // rejected, false is returned with the living action already queued and listed in
            // Owned.
            for (int role = 0; role < 2; role++)
            {
                Sim sim = role == 0 ? state.Living : state.Ghost;
                bool accepted = sim.InteractionQueue.AddNext(actions[role]);
                Log("SPIRIT_WEATHER " + session.Kind + " QUEUE role="
                    + (role == 0 ? "living" : "ghost")
                    + " accepted=" + accepted
                    + " type=" + actions[role].GetType().FullName
                    + " leg=" + state.WalkLeg);
                if (!accepted)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Identity and placement check used by maintenance, restore and each run. The state must
        /// be active, both Sims alive, distinct, the same objects with the stored ids, the kind
        /// within RainWalk..SnowAngels, and the target existing outside any inventory. It is also
        /// false while the afterlife world is closing.
        /// </summary>
        private static bool SpiritWeatherParticipantsValid(
            SpiritSharedWeatherState state,
            Sim living,
            Sim ghost)
        {
            if (sAfterlifeWorldClosing || state == null || !state.Active
                || living == null || ghost == null || living == ghost
                || living.HasBeenDestroyed || ghost.HasBeenDestroyed
                || state.Living != living || state.Ghost != ghost
                || SpiritVisitSimId(living) != state.LivingId
                || SpiritVisitSimId(ghost) != state.DeadId
                || state.Kind < (int)SpiritSharedKind.RainWalk
                || state.Kind > (int)SpiritSharedKind.SnowAngels
                || state.Target == null || state.Target.HasBeenDestroyed
                || state.Target.InInventory)
            {
                return false;
            }
            // Pond skating skips the lot tests: ponds must still be frozen, the Sims must be
            // within 200 units (40000 is compared with the squared distance), and the living Sim's
            // contact point must still lie in the same pond.
            if (state.IcePond != null)
            {
                return PondManager.ArePondsFrozen()
                    && (living.Position - ghost.Position).LengthSqr()
                       <= 40000f
                    && PondManager.GetPondAtPoint(state.LivingPoint)
                       == state.IcePond;
            }
            // A snowball fight becomes invalid once any third Sim holds a player slot.
            SnowWaterFight fight = state.Target as SnowWaterFight;
            if (fight != null && fight.PlayerSlots != null)
            {
                foreach (Sim other in fight.PlayerSlots)
                {
                    if (other != null && other != living && other != ghost)
                    {
                        return false;
                    }
                }
            }
            // Otherwise both Sims and the target must be on the stored lot; a target equal to the
            // terrain singleton is exempt from the target's lot test.
            return state.Lot != null
                && SpiritSharedPhysicalLot(living) == state.Lot
                && SpiritSharedPhysicalLot(ghost) == state.Lot
                && (state.Target == Terrain.Singleton
                    || SpiritSharedPhysicalLot(state.Target) == state.Lot);
        }

        /// <summary>
        /// The whole method, pruning included, runs only for an active snowball fight, where native
        /// wait, throw and catch interactions take over from each other; for other kinds, Owned
        /// stays as built.
        /// </summary>
        internal static void CaptureSpiritWeatherContinuations(
            SpiritSharedWeatherState state)
        {
            if (sAfterlifeWorldClosing || state == null || !state.Active
                || state.Kind != (int)SpiritSharedKind.Snowballs
                || state.Owned == null)
            {
                return;
            }
            SnowWaterFight fight = state.Target as SnowWaterFight;
            // The Sims must still carry the ids stored at start, or nothing is adopted or pruned.
            if (fight == null || state.Living == null || state.Ghost == null
                || SpiritVisitSimId(state.Living) != state.LivingId
                || SpiritVisitSimId(state.Ghost) != state.DeadId)
            {
                return;
            }
            for (int role = 0; role < 2; role++)
            {
                Sim actor = role == 0 ? state.Living : state.Ghost;
                // Scans a snapshot of each Sim's queue for interactions that may belong to this
                // fight.
                foreach (InteractionInstance action
                         in SpiritTvQueueSnapshot(actor))
                {
                    SnowWaterFight.SnowWaterFightWait wait =
                        action as SnowWaterFight.SnowWaterFightWait;
                    SnowWaterFight.SnowWaterFightThrow throwAction =
                        action as SnowWaterFight.SnowWaterFightThrow;
                    SnowWaterFight.SnowWaterFightCatch catchAction =
                        action as SnowWaterFight.SnowWaterFightCatch;
                    bool native = (wait != null
                        && wait.Target == fight)
                        || (throwAction != null
                            && throwAction.Target == fight)
                        || (catchAction != null
                            && catchAction.Target == fight);
                    // The policy receives whether the actor matches, whether the action is a
                    // native one aimed at this fight, whether it is any wait/throw/catch, whether
                    // the fight is still in its intro, and whether the action predates the
                    // activity; only approved actions are adopted.
                    if (SpiritWeatherPolicy.ContinuationAllowed(
                        state.Active,
                        action.InstanceActor == actor,
                        native,
                        wait != null || throwAction != null
                            || catchAction != null,
                        fight.CurrBallFightType
                            == SnowWaterFight.BallFightType.Intro,
                        state.Before != null
                            && state.Before.Contains(action)))
                    {
                        // The Contains guard adds and logs each action once, while tuning is
                        // reapplied on every pass.
                        if (!state.Owned.Contains(action))
                        {
                            state.Owned.Add(action);
                            Log("SPIRIT_WEATHER Snowballs HANDOFF actor="
                                + SpiritVisitSimId(actor)
                                + " target=" + fight.ObjectId
                                + " type=" + action.GetType().FullName
                                + " group=" + action.GroupId);
                        }
                        ApplySpiritSharedGameTuning(action, role != 0);
                    }
                }
            }
            // Walks backward so RemoveAt does not skip the next element. Null entries are dropped.
            // A player cancel sets PlayerCancelled, and a Failed or GameError cancel or a finished
            // unsuccessful run sets NativeFailed; nothing here clears these flags once the action
            // is pruned.
            for (int i = state.Owned.Count - 1; i >= 0; i--)
            {
                InteractionInstance action = state.Owned[i];
                if (action == null)
                {
                    state.Owned.RemoveAt(i);
                    continue;
                }
                if ((action.CancelledReason
                     & InteractionInstance.CancelReason.PlayerCancelled) != 0)
                {
                    state.PlayerCancelled = true;
                }
                if ((action.CancelledReason
                     & (InteractionInstance.CancelReason.Failed
                        | InteractionInstance.CancelReason.GameError)) != 0)
                {
                    state.NativeFailed = true;
                }
                ISpiritWeatherAction typed = action as ISpiritWeatherAction;
                if (typed != null && typed.State != null
                    && typed.State.RunFinished && !typed.State.RunSucceeded)
                {
                    state.NativeFailed = true;
                }
                // Adopted actions that are no longer outstanding are removed; the two current
                // primaries stay so their run state remains readable.
                if (!ReferenceEquals(action, state.LivingAction)
                    && !ReferenceEquals(action, state.GhostAction)
                    && !SpiritSharedActionOutstanding(
                        action.InstanceActor,
                        action))
                {
                    state.Owned.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// True when any owned action of this actor is still outstanding according to
        /// SpiritSharedActionOutstanding; an empty Owned gives false.
        /// </summary>
        private static bool SpiritWeatherOutstanding(
            SpiritSharedWeatherState state,
            Sim actor)
        {
            foreach (InteractionInstance action in state.Owned)
            {
                if (action != null && action.InstanceActor == actor
                    && SpiritSharedActionOutstanding(actor, action))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Failure means the NativeFailed flag, or an action still in Owned that finished
        /// unsuccessfully or was cancelled as Failed or GameError; a player cancel alone does not
        /// count here.
        /// </summary>
        private static bool SpiritWeatherFailed(SpiritSharedWeatherState state)
        {
            if (state.NativeFailed)
            {
                return true;
            }
            foreach (InteractionInstance action in state.Owned)
            {
                if (action == null)
                {
                    continue;
                }
                ISpiritWeatherAction typed = action as ISpiritWeatherAction;
                if ((typed != null && typed.State != null
                        && typed.State.RunFinished
                        && !typed.State.RunSucceeded)
                    || (action.CancelledReason
                        & (InteractionInstance.CancelReason.Failed
                           | InteractionInstance.CancelReason.GameError)) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Judges "both playing" by the target's own bookkeeping where it has any: fight
        /// participation (with the fight not over), skater ids, or snowman or igloo users. Other
        /// targets fall back to both action records having entered their run.
        /// </summary>
        private static bool SpiritWeatherPairPlaying(
            SpiritSharedWeatherState state)
        {
            SnowWaterFight fight = state.Target as SnowWaterFight;
            if (fight != null)
            {
                return !fight.IsGameOver
                    && fight.IsSimAlreadyPlaying(state.Living)
                    && fight.IsSimAlreadyPlaying(state.Ghost);
            }
            ISkatableObject skate = state.Target as ISkatableObject;
            if (skate != null)
            {
                return skate.Skaters.ContainsKey(state.LivingId)
                    && skate.Skaters.ContainsKey(state.DeadId);
            }
            Snowman snowman = state.Target as Snowman;
            if (snowman != null)
            {
                return snowman.ActorsUsingMe.Contains(state.Living)
                    && snowman.ActorsUsingMe.Contains(state.Ghost);
            }
            if (state.Target is Sims3.Gameplay.Interfaces.IIgloo)
            {
                return state.Target.ActorsUsingMe.Contains(state.Living)
                    && state.Target.ActorsUsingMe.Contains(state.Ghost);
            }
            return state.LivingState != null && state.GhostState != null
                && state.LivingState.RunEntered
                && state.GhostState.RunEntered;
        }

        /// <summary>
        /// One maintenance pass for a weather session; returns true to keep it and false after
        /// ending it here.
        /// </summary>
        private static bool MaintainSpiritSharedWeather(
            SpiritSharedSession session,
            SpiritVisitRecord visit,
            Sim living,
            Sim ghost)
        {
            SpiritSharedWeatherState state = session.Weather;
            // Continuations are adopted only while identity holds, so Owned does not grow for Sims
            // that no longer match.
            bool identityValid = SpiritWeatherParticipantsValid(
                state,
                living,
                ghost);
            if (identityValid)
            {
                CaptureSpiritWeatherContinuations(state);
            }
            long now = SimClock.CurrentTicks;
            // The visit still owns the activity only if it is the same pair, is not in farewell,
            // and has not expired.
            bool visitOwned = visit != null
                && visit.LivingId == state.LivingId
                && visit.DeadId == state.DeadId
                && visit.FarewellStage == 0
                && visit.EndsAtTicks > now;
            // Needs and energy are maintained only while both checks pass.
            if (identityValid && visitOwned)
            {
                MaintainSpiritVisitNeeds(ghost, state.DeadId);
                MaintainSpiritVisitEnergy(state.EnergyHold, ghost);
            }
            bool playerCancelled = state.PlayerCancelled
                || SpiritGameHasPlayerCancel(state.Owned);
            bool livingOutstanding = identityValid
                && SpiritWeatherOutstanding(state, living);
            bool ghostOutstanding = identityValid
                && SpiritWeatherOutstanding(state, ghost);
            // Together latches: once both Sims have outstanding actions and the target shows both
            // playing, it is set and never cleared here. The BOTH_ACTIVE log fires only on that
            // first transition.
            if (identityValid && livingOutstanding && ghostOutstanding
                && SpiritWeatherPairPlaying(state))
            {
                if (!state.Together)
                {
                    Log("SPIRIT_WEATHER " + session.Kind
                        + " BOTH_ACTIVE dead=" + state.DeadId);
                }
                state.Together = session.Together = true;
            }
            // A side counts as finished only when its primary run finished and it has no other
            // outstanding owned action, so a snowball Sim moving from wait to throw is not
            // finished.
            bool livingFinished = state.LivingState != null
                && state.LivingState.RunFinished && !livingOutstanding;
            bool ghostFinished = state.GhostState != null
                && state.GhostState.RunFinished && !ghostOutstanding;
            bool livingSucceeded = livingFinished
                && state.LivingState.RunSucceeded;
            bool ghostSucceeded = ghostFinished
                && state.GhostState.RunSucceeded;
            bool isSnowballs = session.Kind
                == SpiritSharedKind.Snowballs;
            SnowWaterFight fight = state.Target as SnowWaterFight;
            // The native game-over signal counts only for snowball fights that were once together,
            // so a fight that ends before both joined does not report it.
            bool nativeGameOver = isSnowballs && state.Together
                && fight != null && fight.IsGameOver;
            // The deadline given is the earlier of the activity end and the visit end. The
            // one-side-succeeded argument is true when one Sim succeeded while the other's action
            // is still outstanding, except for snowball fights and skating.
            SpiritWeatherDecision decision = SpiritWeatherPolicy.Decide(
                now,
                state.StartupUntil,
                visit == null
                    ? state.EndsAt
                    : Math.Min(state.EndsAt, visit.EndsAtTicks),
                identityValid,
                visitOwned,
                SpiritWeatherConditions(state),
                playerCancelled,
                SpiritWeatherFailed(state),
                state.Together,
                livingOutstanding && ghostOutstanding,
                livingFinished && ghostFinished,
                livingSucceeded && ghostSucceeded,
                !isSnowballs
                    && session.Kind != SpiritSharedKind.IceSkate
                    && ((livingSucceeded && ghostOutstanding)
                        || (ghostSucceeded && livingOutstanding)),
                nativeGameOver,
                session.Kind == SpiritSharedKind.RainWalk,
                state.WalkLeg);
            // NextWalk starts another rain walk leg: the leg counter rises, a new pair of ground
            // points is sought, and both Sims are queued again; if either step fails, the decision
            // becomes Stop.
            if (decision == SpiritWeatherDecision.NextWalk)
            {
                state.WalkLeg++;
                if (FindSpiritWeatherGroundPair(state)
                    && QueueSpiritWeatherPair(session))
                {
                    return true;
                }
                decision = SpiritWeatherDecision.Stop;
            }
            // Protect keeps the session unchanged without logging.
            if (decision == SpiritWeatherDecision.Protect)
            {
                return true;
            }
            // Every other decision is logged with its inputs and ends the session with
            // cancellation, using "weather-" plus the decision name as the reason.
            LogSpiritSharedActivitySession(
                session,
                "WEATHER_END decision=" + decision
                + " cancelled=" + playerCancelled
                + " livingOutstanding=" + livingOutstanding
                + " ghostOutstanding=" + ghostOutstanding
                + " livingOk=" + livingSucceeded
                + " ghostOk=" + ghostSucceeded
                + " nativeGameOver=" + nativeGameOver
                + " leg=" + state.WalkLeg);
            EndSpiritSharedActivitySession(
                state.DeadId,
                "weather-" + decision,
                true);
            return false;
        }

        /// <summary>
        /// Destroys an activity target that was never used. It acts only on newly constructed
        /// targets or snowball fights, only when UseCount is zero, and only when no owned action
        /// has entered its run; other objects are left in place.
        /// </summary>
        private static void DiscardSpiritWeatherUnstartedObject(
            SpiritSharedWeatherState state)
        {
            if (state == null || state.Target == null
                || state.Target.HasBeenDestroyed
                || (!state.NewConstruction && !(state.Target is SnowWaterFight))
                || state.Target.UseCount != 0)
            {
                return;
            }
            bool started = false;
            if (state.Owned != null)
            {
                foreach (InteractionInstance action in state.Owned)
                {
                    ISpiritWeatherAction typed =
                        action as ISpiritWeatherAction;
                    if (typed != null && typed.State != null
                        && typed.State.RunEntered)
                    {
                        started = true;
                    }
                }
            }
            if (!started)
            {
                state.Target.Destroy();
            }
        }

        /// <summary>
        /// Continuations are captured first so native fight actions adopted since the last pass are
        /// cancelled too. The state is deactivated and removed from the global list even when
        /// cancelOwned is false, in which case nothing else happens and the target is kept.
        /// </summary>
        private static void EndSpiritSharedWeather(
            SpiritSharedSession session,
            bool cancelOwned)
        {
            SpiritSharedWeatherState state = session.Weather;
            if (state == null)
            {
                return;
            }
            CaptureSpiritWeatherContinuations(state);
            state.Active = false;
            if (sSpiritSharedWeather != null)
            {
                sSpiritSharedWeather.Remove(state);
            }
            if (!cancelOwned || sAfterlifeWorldClosing || state.Owned == null)
            {
                return;
            }
            // Only actions whose actor is one of this pair are cancelled; afterwards the target is
            // removed if no owned run ever entered.
            foreach (InteractionInstance action in state.Owned)
            {
                if (action != null)
                {
                    Sim actor = action.InstanceActor;
                    if (actor == state.Living || actor == state.Ghost)
                    {
                        CancelSpiritSharedOwnedAction(
                            actor,
                            action,
                            true);
                    }
                }
            }
            DiscardSpiritWeatherUnstartedObject(state);
        }

        /// <summary>
        /// Empties the list without cancelling actions or destroying objects.
        /// </summary>
        private static void ClearSpiritSharedWeatherOnQuit()
        {
            if (sSpiritSharedWeather != null)
            {
                sSpiritSharedWeather.Clear();
            }
        }

        /// <summary>
        /// Rebuilds a session from the retained state for the visit's ghost. Returns true for the
        /// first state that passes; a rejected state is ended and the loop moves on to the next.
        /// </summary>
        private static bool RestoreSpiritSharedWeather(
            SpiritVisitRecord visit,
            Sim living,
            Sim ghost)
        {
            // Runs backward because null entries are removed here and EndSpiritSharedWeather
            // removes rejected states from this same list.
            for (int i = sSpiritSharedWeather == null
                ? -1 : sSpiritSharedWeather.Count - 1;
                 i >= 0; i--)
            {
                SpiritSharedWeatherState state = sSpiritSharedWeather[i];
                if (state == null)
                {
                    sSpiritSharedWeather.RemoveAt(i);
                    continue;
                }
                if (state.DeadId != visit.DeadId)
                {
                    continue;
                }
                if (state.Owned == null)
                {
                    state.Owned = new List<InteractionInstance>();
                }
                CaptureSpiritWeatherContinuations(state);
                // A pair whose primary runs both succeeded also counts as outstanding, so a
                // finished successful activity can still be restored.
                bool outstanding = SpiritWeatherOutstanding(state, living)
                    || SpiritWeatherOutstanding(state, ghost)
                    || (state.LivingState != null
                        && state.GhostState != null
                        && state.LivingState.RunSucceeded
                        && state.GhostState.RunSucceeded);
                // Restoring needs the policy's approval plus no player cancel, no failure, and
                // weather conditions that still hold.
                bool viable = SpiritWeatherPolicy.RestoreAllowed(
                        state.Active,
                        state.Living == living && state.Ghost == ghost,
                        state.LivingId == visit.LivingId
                        && SpiritVisitSimId(living) == state.LivingId
                        && SpiritVisitSimId(ghost) == state.DeadId,
                        SpiritWeatherParticipantsValid(
                            state,
                            living,
                            ghost),
                        visit.FarewellStage == 0,
                        outstanding,
                        SimClock.CurrentTicks,
                        Math.Min(state.EndsAt, visit.EndsAtTicks))
                    && !state.PlayerCancelled
                    && !SpiritGameHasPlayerCancel(state.Owned)
                    && !SpiritWeatherFailed(state)
                    && SpiritWeatherConditions(state);
                // A session is built even for a rejected state, because EndSpiritSharedWeather
                // works on a session.
                SpiritSharedSession session = NewSpiritSharedSession(
                    visit,
                    living,
                    ghost,
                    state.Target,
                    (SpiritSharedKind)state.Kind);
                session.Weather = state;
                session.EnergyHold = state.EnergyHold;
                session.StartedAt = state.StartedAt;
                session.StartupUntil = state.StartupUntil;
                // The end is clamped to the visit end and written back into the state; with a
                // state end of 5000 and a visit end of 4000, both become 4000.
                session.EndsAt = state.EndsAt = Math.Min(
                    state.EndsAt,
                    visit.EndsAtTicks);
                session.Together = state.Together;
                session.LivingAction = state.LivingAction;
                session.GhostAction = state.GhostAction;
                session.OwnsLiving = session.OwnsGhost = true;
                if (!viable)
                {
                    // A rejected state has its owned actions cancelled and the ghost's energy hold
                    // released.
                    EndSpiritSharedWeather(session, true);
                    ReleaseSpiritVisitEnergy(state.EnergyHold, state.Ghost);
                    Log("SPIRIT_WEATHER RESTORE_REJECTED dead="
                        + state.DeadId);
                    continue;
                }
                // Tuning is reapplied to each owned action of these two Sims, flagging the
                // ghost's.
                for (int j = state.Owned.Count - 1; j >= 0; j--)
                {
                    InteractionInstance action = state.Owned[j];
                    if (action != null && (action.InstanceActor == living
                        || action.InstanceActor == ghost))
                    {
                        ApplySpiritSharedGameTuning(
                            action,
                            action.InstanceActor == ghost);
                    }
                }
                sSpiritSharedSessions[visit.DeadId] = session;
                Log("SPIRIT_WEATHER " + session.Kind
                    + " SESSION_RESTORED dead=" + state.DeadId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gate for an owned action about to run: participants, cancellation, ownership, weather,
        /// activity end and visit must all still hold. A missing session is restored first, and the
        /// session found must wrap this exact state object; if another session holds the ghost's
        /// slot, the run is refused.
        /// </summary>
        internal static bool SpiritWeatherRunReady(
            SpiritSharedWeatherState state,
            InteractionInstance action)
        {
            if (action == null || state == null
                || !SpiritWeatherParticipantsValid(
                    state,
                    state.Living,
                    state.Ghost)
                || action.Cancelled || !state.Owned.Contains(action)
                || !SpiritWeatherConditions(state)
                || SimClock.CurrentTicks >= state.EndsAt)
            {
                return false;
            }
            Sim actor = action.InstanceActor;
            if (actor != state.Living && actor != state.Ghost)
            {
                return false;
            }
            SpiritVisitRecord visit = FindSpiritVisitRecord(
                state.LivingId,
                state.DeadId);
            if (visit == null || visit.FarewellStage != 0
                || visit.EndsAtTicks <= SimClock.CurrentTicks)
            {
                return false;
            }
            SpiritSharedSession session;
            if (!sSpiritSharedSessions.TryGetValue(
                    state.DeadId,
                    out session)
                && !RestoreSpiritSharedWeather(
                    visit,
                    state.Living,
                    state.Ghost))
            {
                return false;
            }
            if (!sSpiritSharedSessions.TryGetValue(
                    state.DeadId,
                    out session)
                || !ReferenceEquals(session.Weather, state))
            {
                return false;
            }
            // On success the ghost's needs are refreshed and tuning is reapplied just before the
            // run.
            MaintainSpiritVisitNeeds(state.Ghost, state.DeadId);
            ApplySpiritSharedGameTuning(action, actor == state.Ghost);
            return true;
        }

        /// <summary>
        /// Marks the per-action record as entered, which SpiritWeatherPairPlaying,
        /// DiscardSpiritWeatherUnstartedObject and the failure checks read. owner may be null and
        /// is then logged as kind -1 and dead 0, but action must not be.
        /// </summary>
        internal static void SpiritWeatherEntered(
            SpiritSharedWeatherState owner,
            SpiritSharedActionState state,
            InteractionInstance action)
        {
            if (state != null)
            {
                state.RunEntered = true;
            }
            Log("SPIRIT_WEATHER RUN_BEGIN kind="
                + (owner == null ? -1 : owner.Kind)
                + " dead=" + (owner == null ? 0ul : owner.DeadId)
                + " actor=" + SpiritVisitSimId(action.InstanceActor)
                + " type=" + action.GetType().FullName);
        }
    }
}
