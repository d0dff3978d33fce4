/*
 * Starts and steps through a shared leisure activity between a living Sim and a visiting spirit:
 * stargazing, a meal, a sofa chat, a picnic, a fire pit or a swim. StartSpiritLeisure checks the
 * visit and picks a target object, then builds a SpiritSharedSession with a
 * SpiritSharedLeisureState. It registers both in the static session table and leisure list.
 * Queuing runs in phases. Phase 0 serves a picnic or lights a fire pit, phase 1 moves both Sims
 * onto the target, and phase 2 is the joint action. Each queued action carries the leisure state
 * as owner and is tracked in its Owned list until its cleanup has finished.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.InteractionsShared;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Objects.Fireplaces;
using Sims3.Gameplay.Objects.Seating;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.Enums;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Returns the nearest usable object for the activity by squared distance to the living
        /// Sim, or null if none passes SpiritLeisureTargetUsable. Stargazing needs no object, so
        /// the ghost itself is the target.
        /// </summary>
        private static GameObject FindSpiritLeisureTarget(SpiritSharedKind kind, Sim living, Sim ghost)
        {
            if (kind == SpiritSharedKind.Stars)
                return ghost;
            List<GameObject> objs = new List<GameObject>();
            // Meal, SeatChat, Picnic and FirePit each map to one object type; any other kind, in
            // practice Swim, falls through to pools.
            if (kind == SpiritSharedKind.Meal)
                foreach (ServingContainerGroup target in Queries.GetObjects<ServingContainerGroup>())
                    objs.Add(target);
            else if (kind == SpiritSharedKind.SeatChat)
                foreach (Sofa target in Queries.GetObjects<Sofa>())
                    objs.Add(target);
            else if (kind == SpiritSharedKind.Picnic)
                foreach (PicnicBasket target in Queries.GetObjects<PicnicBasket>())
                    objs.Add(target);
            else if (kind == SpiritSharedKind.FirePit)
                foreach (FirePit target in Queries.GetObjects<FirePit>())
                    objs.Add(target);
            else
                foreach (Pool target in Queries.GetObjects<Pool>())
                    objs.Add(target);
            GameObject best = null;
            float bestDistance = float.MaxValue;
            foreach (GameObject go in objs)
            {
                if (!SpiritLeisureTargetUsable(go, kind, living, ghost))
                    continue;
                // Squared length is enough for ranking and avoids a square root. Because of the >=
                // test, equal distances keep the object found first.
                float distance = (go.Position - living.Position).LengthSqr();
                if (distance >= bestDistance)
                    continue;
                bestDistance = distance;
                best = go;
            }
            return best;
        }

        /// <summary>
        /// Returns true only when the initial actions were queued. On every false return, detail
        /// holds a bilingual reason for the player. A session created before a failure is ended
        /// again, so a rejected start leaves no registered session behind.
        /// </summary>
        internal static bool StartSpiritLeisure(
            Sim living,
            Sim ghost,
            int kindValue,
            out string detail)
        {
            // Generic reason, used when the offer check or the visit-record check below fails
            // without setting its own text.
            detail = AfterlifeText.Detail("Сейчас провести время вместе нельзя.", "You cannot spend time together right now.");
            if (!CanOfferSpiritLeisure(living, ghost, kindValue))
                return false;
            SpiritSharedKind kind = (SpiritSharedKind)kindValue;
            // The visit must exist and still have time left; an expired visit is refused with the
            // generic reason.
            SpiritVisitRecord visitRecord = FindSpiritVisitRecord(SpiritVisitSimId(living), SpiritVisitSimId(ghost));
            if (visitRecord == null || visitRecord.EndsAtTicks <= SimClock.CurrentTicks)
                return false;
            // Either call returning true means another shared activity or TV session is running
            // for this pair. Only one may run at a time, since the new session replaces the table
            // entry for this DeadId.
            if (MaintainSpiritSharedActivitySession(visitRecord, ghost, living) || MaintainSpiritTvSession(visitRecord, ghost, living))
            {
                detail = AfterlifeText.Detail("Сначала закончите текущее совместное действие.", "Finish your current shared activity first.");
                return false;
            }
            // Swimming only needs the two Sims close: squared distance at most 40000, that is 200
            // units apart, since open water may lie off the lot. Every other kind needs both Sims
            // on the same, non-null physical lot.
            if (living.InteractionQueue == null || ghost.InteractionQueue == null || (kind == SpiritSharedKind.Swim ? (living.Position - ghost.Position).LengthSqr() > 40000f : SpiritSharedPhysicalLot(living) == null || SpiritSharedPhysicalLot(living) != SpiritSharedPhysicalLot(ghost)))
            {
                detail = AfterlifeText.Detail("Подождите, пока привидение подойдёт к симу.", "Wait for the spirit to reach the Sim.");
                return false;
            }
            if (kind == SpiritSharedKind.Stars && !SimClock.IsNightTime())
            {
                detail = AfterlifeText.Detail("Смотреть звёзды можно ночью.", "You can watch the stars at night.");
                return false;
            }
            SpiritSharedSession session = null;
            try
            {
                GameObject leisureTarget = FindSpiritLeisureTarget(kind, living, ghost);
                // A living Sim already swimming in a pool keeps that pool as the target when it is
                // usable, even if another pool is closer.
                SwimmingInPool swimming = living.Posture as SwimmingInPool;
                if (kind == SpiritSharedKind.Swim && swimming != null && !swimming.ContainerIsOcean)
                {
                    Pool pool = swimming.ContainerPool as Pool;
                    if (SpiritLeisureTargetUsable(pool, kind, living, ghost))
                        leisureTarget = pool;
                }
                Vector3 point = Vector3.Zero;
                GameObjectHitType hitType = default(GameObjectHitType);
                ISwimLocation waterBody = null;
                // Open water wins when no pool was found, or when the Sim is already swimming in
                // the ocean. If the Sim is not swimming at all, it wins when its point is nearer
                // than the pool. Example: a pool 30 units away and a shore point 10 away gives
                // squared distances 900 and 100, so open water is chosen.
                bool useOpenWater = kind == SpiritSharedKind.Swim && FindSpiritLeisureOpenWater(living, ghost, out point, out hitType, out waterBody) && (leisureTarget == null || (swimming != null ? swimming.ContainerIsOcean : (point - living.Position).LengthSqr() < (leisureTarget.Position - living.Position).LengthSqr()));
                if (useOpenWater)
                    leisureTarget = ghost;
                // No usable target: each kind gets its own message naming what the lot is missing.
                if (leisureTarget == null)
                {
                    switch (kind)
                    {
                        case SpiritSharedKind.Meal:
                            detail = AfterlifeText.Detail("Нужна обычная свежая еда минимум на две порции на этом участке. Амброзия и торты не подходят.", "Fresh ordinary food with at least two servings is needed on this lot. Ambrosia and cakes cannot be used.");
                            break;
                        case SpiritSharedKind.SeatChat:
                            detail = AfterlifeText.Detail("Нужен доступный диван минимум с двумя свободными местами на этом участке.", "An accessible sofa with at least two free seats is needed on this lot.");
                            break;
                        case SpiritSharedKind.Picnic:
                            detail = AfterlifeText.Detail("Нужна корзина для пикника на земле на этом участке.", "A picnic basket must be placed on the ground on this lot.");
                            break;
                        case SpiritSharedKind.FirePit:
                            detail = AfterlifeText.Detail("Нужно доступное кострище с местом для двоих на этом участке.", "An accessible fire pit with room for two is needed on this lot.");
                            break;
                        default:
                            detail = AfterlifeText.Detail("Рядом нужна доступная для плавания вода: бассейн, море или мировой водоём с открытым берегом. Лёд и маленькие пруды на участке не подходят.", "Accessible swimming water is needed nearby: a pool, the sea, or open water with an accessible shore. Ice and small ponds on the lot cannot be used.");
                            break;
                    }
                    return false;
                }
                // Needs are topped up and following is stopped before the session exists, so the
                // ghost is free to take queued actions.
                MaintainSpiritVisitNeeds(ghost, visitRecord.DeadId);
                StopSpiritVisitFollowingForActivity(ghost, living);
                session = NewSpiritSharedSession(visitRecord, living, ghost, leisureTarget, kind);
                SpiritSharedLeisureState state = new SpiritSharedLeisureState();
                state.LivingId = session.LivingId;
                state.DeadId = session.DeadId;
                state.Living = living;
                state.Ghost = ghost;
                state.Target = leisureTarget;
                state.Kind = kindValue;
                state.Active = true;
                state.StartedAt = session.StartedAt;
                state.StartupUntil = session.StartupUntil;
                state.EndsAt = session.EndsAt;
                // Only swims fill the water fields. A pool uses the UnwalkableWater hit type and
                // its own ISwimLocation, with the swim point projected onto the pool surface from
                // the pool position.
                if (kind == SpiritSharedKind.Swim)
                {
                    state.OpenWater = useOpenWater;
                    state.SwimHitType = useOpenWater ? hitType : GameObjectHitType.UnwalkableWater;
                    state.WaterBody = useOpenWater ? waterBody : leisureTarget as ISwimLocation;
                    if (useOpenWater)
                    {
                        state.SwimPoint = point;
                    }
                    else
                    {
                        Vector3 surface = leisureTarget.Position;
                        state.SwimPoint = Pool.GetPoolSurfacePoint(ref surface);
                    }
                }
                session.Leisure = state;
                // The session is keyed by DeadId, so it overwrites any earlier entry for the same
                // spirit; the leisure list is created lazily on first use.
                sSpiritSharedSessions[visitRecord.DeadId] = session;
                if (sSpiritSharedLeisure == null)
                    sSpiritSharedLeisure = new List<SpiritSharedLeisureState>();
                sSpiritSharedLeisure.Add(state);
                // The energy hold is stored on both the session and the leisure state.
                session.EnergyHold = state.EnergyHold = HoldSpiritVisitEnergy(ghost, visitRecord.DeadId);
                Log("SPIRIT_LEISURE " + kind + " START living=" + state.LivingId + " dead=" + state.DeadId + " target=" + leisureTarget.ObjectId + " water=" + state.SwimHitType + " point=" + state.SwimPoint + " visit=" + SpiritSharedVisitClockText(state.LivingId, state.DeadId));
                // A rejected first queue ends the session straight away with the reason text,
                // which undoes the registration above.
                if (!QueueSpiritLeisureInitial(session))
                {
                    EndSpiritSharedActivitySession(visitRecord.DeadId, "leisure-queue-rejected", true);
                    detail = AfterlifeText.Detail("Игра не приняла приглашение. Подробности записаны в лог.", "The game could not accept the invitation. Details have been written to the log.");
                    return false;
                }
                detail = AfterlifeText.Detail("Приглашение отправлено: «", "Invitation sent: «") + SpiritLeisureName(kindValue) + "».";
                return true;
            }
            catch (ResetException)
            {
                // session is only non-null after visitRecord was found, so visitRecord is safe to
                // dereference here.
                if (session != null)
                    EndSpiritSharedActivitySession(visitRecord.DeadId, "leisure-reset", true);
                throw;
            }
            catch (Exception exception)
            {
                if (session != null)
                    EndSpiritSharedActivitySession(visitRecord.DeadId, "leisure-exception", true);
                LogException("SPIRIT_LEISURE START", exception);
                detail = AfterlifeText.Detail("Не удалось начать совместное действие. Подробности записаны в лог.", "Could not start the shared activity. Details have been written to the log.");
                return false;
            }
        }

        /// <summary>
        /// Prepares one action for the living Sim or the ghost (ghostRole) and hands it to the
        /// game. It wires the action to the leisure state and records it as that role's current
        /// action. It returns whether the game accepted it. It returns false without queuing when
        /// the action is not an ISpiritLeisureAction, the actor has no queue, or the availability
        /// test fails.
        /// </summary>
        private static bool QueueSpiritLeisureAction(
            SpiritSharedSession session,
            InteractionInstance action,
            InteractionDefinition definition,
            IGameObject target,
            bool ghostRole)
        {
            SpiritSharedLeisureState state = session.Leisure;
            Sim actor = ghostRole ? session.Ghost : session.Living;
            SpiritSharedActionState sharedState = NewSpiritSharedActionState(session);
            ISpiritLeisureAction leisureAction = action as ISpiritLeisureAction;
            if (leisureAction == null || actor == null || actor.InteractionQueue == null)
                return false;
            string nativeDetail;
            // The swim entry is tested against the stored swim point and hit type. Every other
            // action goes through the game's own availability test at user-directed priority.
            bool available = !(action is SpiritLeisureSwimEntry) ? TestSpiritSharedNativeAction(definition, target, actor, InteractionPriorityLevel.UserDirected, out nativeDetail) : TestSpiritLeisureSwim(actor, state.SwimPoint, state.SwimHitType);
            if (!available)
            {
                Log("SPIRIT_LEISURE " + session.Kind + " QUEUE_REJECTED phase=" + state.Phase + " type=" + action.GetType().FullName);
                return false;
            }
            leisureAction.Owner = state;
            leisureAction.State = sharedState;
            // The swim entry is built by hand with a hit on the swim point and treated as a
            // SwimHere/GoHere. Its destination is open water or a free point, depending on whether
            // the swim is in open water or a pool.
            if (action is SpiritLeisureSwimEntry)
            {
                GameObjectHit gameObjectHit = new GameObjectHit(state.SwimHitType);
                gameObjectHit.mPoint = state.SwimPoint;
                InteractionInstanceParameters parameters = new InteractionInstanceParameters(new InteractionObjectPair(definition, target), actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true, gameObjectHit);
                action.Init(ref parameters);
                SwimHere.Definition swimDefinition = definition as SwimHere.Definition;
                if (swimDefinition != null)
                    ((SwimHere)action).mInteractionQueueNameKey = swimDefinition.GetInteractionNameKey(ref parameters);
                ((Terrain.GoHere)(SwimHere)action).SetDestination(state.SwimPoint, state.OpenWater ? Terrain.GoHere.DestinationType.Water : Terrain.GoHere.DestinationType.Free);
            }
            else
                InitSpiritSharedNativeAction(action, definition, target, actor, InteractionPriorityLevel.UserDirected);
            action.MustRun = false;
            action.CancellableByPlayer = true;
            // For a sofa, the empty slots are gathered in SitDataArray order. The living Sim takes
            // the first free slot. The ghost takes the second while two or more are free, and the
            // only one when a single slot remains. Example: free slots A and B give living A and
            // ghost B. If the living Sim already sits in A, only B is free and the ghost takes B.
            // With no free slot, the Sim's own position is kept.
            Sit sit = action as Sit;
            if (sit != null)
            {
                sit.Point = actor.Position;
                if (target is Sofa sofa && sofa.SeatingGroup != null)
                {
                    List<Slot> slotList = new List<Slot>();
                    foreach (SitData sitData in sofa.SeatingGroup.SitDataArray)
                    {
                        if (sitData != null && sofa.GetContainedObject(sitData.ContainmentSlot) == null)
                            slotList.Add(sitData.ContainmentSlot);
                    }
                    if (slotList.Count > 0 && (!ghostRole || slotList.Count <= 1))
                        sit.Point = sofa.GetSlotPosition(slotList[0]);
                    else if (slotList.Count > 1)
                        sit.Point = sofa.GetSlotPosition(slotList[1]);
                }
            }
            // Grabbing a serving must not push the game's own eat step; eating is queued later by
            // the participation phase on the food held in hand.
            if (action is ServingContainerGroup.ServingContainerGroup_GrabAServing grabServing)
                grabServing.PushEat = false;
            if (action is Sim.WatchTheStars watchStars)
                watchStars.IsMaster = true;
            // State is recorded before the action is queued or run, so callbacks raised during
            // queuing already see the role's action and ownership flags.
            ApplySpiritSharedGameTuning(action, ghostRole);
            state.Owned.Add(action);
            if (ghostRole)
            {
                state.GhostAction = session.GhostAction = action;
                state.GhostState = sharedState;
                session.OwnsGhost = true;
            }
            else
            {
                state.LivingAction = session.LivingAction = action;
                state.LivingState = sharedState;
                session.OwnsLiving = true;
            }
            RefreshSpiritLeisureStartup(state, session);
            bool accepted;
            // The picnic serve is run at once instead of queued, with PreparingPicnic set for the
            // duration and cleared even on exceptions. Queue snapshots taken before and after find
            // any GrabPlate or SitDown the serve added for this actor and basket. These are owned
            // and cancelled so they do not run outside the session.
            if (action is SpiritLeisurePicnicServe)
            {
                List<InteractionInstance> before = SpiritTvQueueSnapshot(actor);
                state.PreparingPicnic = true;
                try
                {
                    accepted = action.RunInteraction();
                }
                finally
                {
                    state.PreparingPicnic = false;
                }
                foreach (InteractionInstance interactionInstance in SpiritTvQueueSnapshot(actor))
                {
                    if (interactionInstance.InstanceActor == actor && interactionInstance.Target == target && !before.Contains(interactionInstance) && (interactionInstance is PicnicBasket.GrabPlate || interactionInstance is PicnicBasket.SitDown))
                    {
                        state.Owned.Add(interactionInstance);
                        CancelSpiritSharedOwnedAction(actor, interactionInstance, true);
                    }
                }
            }
            else
                accepted = actor.InteractionQueue.AddNext(action);
            Log("SPIRIT_LEISURE " + session.Kind + " QUEUE phase=" + state.Phase + " role=" + (ghostRole ? "ghost" : "living") + " accepted=" + (accepted ? "1" : "0") + " type=" + action.GetType().FullName);
            return accepted;
        }

        /// <summary>
        /// Ends the bookkeeping of a phase. Owned actions whose cleanup has finished are dropped,
        /// and the rest stay tracked. The loop runs backwards so RemoveAt does not skip entries.
        /// Entries that are not ISpiritLeisureAction, such as cancelled picnic natives or linked
        /// receivers, are never removed here.
        /// </summary>
        private static void ClearSpiritLeisurePhase(SpiritSharedLeisureState state)
        {
            for (int index = state.Owned.Count - 1; index >= 0; --index)
            {
                if (state.Owned[index] is ISpiritLeisureAction owned && owned.State != null && owned.State.CleanupFinished)
                    state.Owned.RemoveAt(index);
            }
            state.LivingAction = null;
            state.GhostAction = null;
            state.LivingState = null;
            state.GhostState = null;
        }

        /// <summary>
        /// Picks the first phase. An unserved basket or an unlit fire pit needs a phase 0 step by
        /// the living Sim alone. Otherwise the pair goes straight to preparation.
        /// </summary>
        private static bool QueueSpiritLeisureInitial(SpiritSharedSession session)
        {
            SpiritSharedLeisureState leisure = session.Leisure;
            if (session.Kind == SpiritSharedKind.Picnic && leisure.Target is PicnicBasket target && !target.Served)
            {
                leisure.Phase = 0;
                return QueueSpiritLeisureAction(session, new SpiritLeisurePicnicServe(), PicnicBasket.Serve.Singleton, target, false);
            }
            if (session.Kind == SpiritSharedKind.FirePit && leisure.Target is FirePit pit && !pit.IsLit)
            {
                leisure.Phase = 0;
                return QueueSpiritLeisureAction(session, new SpiritLeisureFireLight(), FirePit.LightFirePit.Singleton, pit, false);
            }
            return QueueSpiritLeisurePreparation(session);
        }

        private static bool QueueSpiritLeisurePreparation(SpiritSharedSession session)
        {
            SpiritSharedLeisureState leisure = session.Leisure;
            ClearSpiritLeisurePhase(leisure);
            // Stars and Meal get phase 2 at once; the other kinds start preparation as phase 1.
            leisure.Phase = session.Kind == SpiritSharedKind.Stars || session.Kind == SpiritSharedKind.Meal ? 2 : 1;
            // Stargazing is a single action by the living Sim aimed at the ghost, so the two-Sim
            // loop is skipped.
            if (session.Kind == SpiritSharedKind.Stars)
                return QueueSpiritLeisureAction(session, new SpiritLeisureStars(), Sim.WatchTheStars.Singleton, session.Ghost, false);
            // Index 0 is the living Sim and index 1 the ghost, which also sets the role flag
            // passed to QueueSpiritLeisureAction.
            for (int index = 0; index < 2; ++index)
            {
                Sim actor = index == 0 ? session.Living : session.Ghost;
                // A Sim already on the sofa, basket or swim target counts as prepared without a
                // queued action. Meal and FirePit always queue an action.
                if (session.Kind != SpiritSharedKind.Meal && session.Kind != SpiritSharedKind.FirePit && SpiritLeisureOnTarget(actor, leisure))
                {
                    if (index == 0)
                        leisure.LivingPrepared = true;
                    else
                        leisure.GhostPrepared = true;
                }
                else
                {
                    InteractionInstance action;
                    switch (session.Kind)
                    {
                        case SpiritSharedKind.Meal:
                            action = new SpiritLeisureGrabServing();
                            break;
                        case SpiritSharedKind.SeatChat:
                            action = new SpiritLeisureSit();
                            break;
                        case SpiritSharedKind.Picnic:
                            action = new SpiritLeisurePicnicSit();
                            break;
                        case SpiritSharedKind.FirePit:
                            action = new SpiritLeisureFireSeat();
                            break;
                        default:
                            action = new SpiritLeisureSwimEntry();
                            break;
                    }
                    // FirePit uses its own seat definition; the other kinds look theirs up by
                    // kind.
                    InteractionDefinition definition = session.Kind == SpiritSharedKind.FirePit ? SpiritLeisureFireSeat.Singleton : SpiritLeisurePreparationDefinition(session.Kind);
                    IGameObject target;
                    switch (session.Kind)
                    {
                        // Swimming targets the terrain, because the destination is a point in
                        // water rather than an object.
                        case SpiritSharedKind.Swim:
                            target = (IGameObject)Terrain.Singleton;
                            break;
                        default:
                            target = (IGameObject)session.Target;
                            break;
                    }
                    // Returns false at the first rejection. When this runs from
                    // StartSpiritLeisure, the caller ends the session on false.
                    if (!QueueSpiritLeisureAction(session, action, definition, target, index == 1))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts phase 2 once preparation is done. For a meal, both Sims must hold food that
        /// passes SpiritLeisureFoodSafe. For the other kinds, both must be on the target. It
        /// returns false without changing the phase when this is not yet the case.
        /// </summary>
        private static bool QueueSpiritLeisureParticipation(SpiritSharedSession session)
        {
            SpiritSharedLeisureState leisure = session.Leisure;
            if (session.Kind == SpiritSharedKind.Meal)
            {
                if (!SpiritLeisureFoodSafe(session.Living.GetObjectInRightHand()) || !SpiritLeisureFoodSafe(session.Ghost.GetObjectInRightHand()))
                    return false;
            }
            else if (!SpiritLeisureOnTarget(session.Living, leisure) || !SpiritLeisureOnTarget(session.Ghost, leisure))
                return false;
            ClearSpiritLeisurePhase(leisure);
            leisure.Phase = 2;
            // The sofa chat is one social interaction from the living Sim to the ghost; the
            // ghost's side is the receiver the game links to it.
            if (session.Kind == SpiritSharedKind.SeatChat)
                return QueueSpiritLeisureAction(session, new SpiritLeisureSeatedChat(), new SeatedSocialInteractionA.SeatedDefinition("Chat", (string[])null, (ActiveTopic)null, false, false), session.Ghost, false);
            for (int index = 0; index < 2; ++index)
            {
                Sim sim = index == 0 ? session.Living : session.Ghost;
                InteractionInstance action;
                InteractionDefinition definition;
                IGameObject target = session.Target;
                switch (session.Kind)
                {
                    case SpiritSharedKind.Meal:
                        action = new SpiritLeisureEat();
                        definition = EatHeldFood.Singleton;
                        // Each Sim eats the food in its own right hand, so the target differs per
                        // Sim.
                        target = sim.GetObjectInRightHand();
                        break;
                    case SpiritSharedKind.Picnic:
                        action = new SpiritLeisurePicnicTalk();
                        definition = PicnicBasket.GroupTalk.Singleton;
                        break;
                    case SpiritSharedKind.FirePit:
                        action = new SpiritLeisureFireWait();
                        definition = SpiritLeisureFireWait.Singleton;
                        break;
                    default:
                        // In open water, each Sim swims around itself with the ocean swim
                        // definition, instead of swimming around the pool.
                        if (leisure.OpenWater)
                        {
                            action = new SpiritLeisureOpenSwim();
                            definition = new SwimAroundInOcean.Definition();
                            target = sim;
                            break;
                        }
                        action = new SpiritLeisureSwimAround();
                        definition = SwimAround.Singleton;
                        break;
                }
                string nativeDetail;
                // The native test runs before queuing so its reason text can be logged with the
                // role index (0 living, 1 ghost).
                if (!TestSpiritSharedNativeAction(definition, target, sim, InteractionPriorityLevel.UserDirected, out nativeDetail))
                {
                    Log("SPIRIT_LEISURE " + session.Kind + " PARTICIPATE_REJECTED role=" + index + " nativeTest=" + nativeDetail);
                    return false;
                }
                if (!QueueSpiritLeisureAction(session, action, definition, target, index == 1))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Adopts the ghost's receiving half of a linked interaction as the ghost action, for two
        /// specific kind values only. The link must pass the policy: session active, actor is the
        /// ghost, and the instance links back to the living action. A receiver already recorded is
        /// skipped. Owned gets no duplicates, and the receiver gets ghost-role tuning.
        /// </summary>
        private static void CaptureSpiritLeisureReceiver(SpiritSharedLeisureState state)
        {
            if (state == null || state.LivingAction == null || state.Kind != 13 && state.Kind != 10)
                return;
            InteractionInstance interactionInstance = state.LivingAction.LinkedInteractionInstance;
            if (interactionInstance == null || !SpiritLeisurePolicy.ExactReceiver(state.Active, interactionInstance.InstanceActor == state.Ghost, object.ReferenceEquals(interactionInstance.LinkedInteractionInstance, state.LivingAction), state.Living != state.Ghost) || state.GhostAction == interactionInstance)
                return;
            state.GhostAction = interactionInstance;
            if (state.Owned == null)
                state.Owned = new List<InteractionInstance>();
            if (!state.Owned.Contains(interactionInstance))
                state.Owned.Add(interactionInstance);
            ApplySpiritSharedGameTuning(interactionInstance, true);
            Log("SPIRIT_LEISURE " + (SpiritSharedKind)state.Kind + " RECEIVER_LINKED dead=" + state.DeadId + " type=" + interactionInstance.GetType().FullName);
        }

        /// <summary>
        /// An action counts as finished when its run or cleanup has finished. If it has no shared
        /// state, it counts as finished once it is no longer outstanding for the actor. With no
        /// action at all, the prepared flag decides, for example a Sim that was already on the
        /// target.
        /// </summary>
        private static bool SpiritLeisureFinished(
            Sim actor,
            InteractionInstance action,
            SpiritSharedActionState state,
            bool prepared)
        {
            if (action == null)
                return prepared;
            return state != null ? state.RunFinished || state.CleanupFinished : !Bootstrap.SpiritSharedActionOutstanding(actor, action);
        }

        /// <summary>
        /// Success needs an action that was not cancelled and, where shared state exists, a run
        /// that succeeded; with no action, the prepared flag decides as in SpiritLeisureFinished.
        /// </summary>
        private static bool SpiritLeisureSucceeded(
            InteractionInstance action,
            SpiritSharedActionState state,
            bool prepared)
        {
            return action != null ? !action.Cancelled && (state == null || state.RunSucceeded) : prepared;
        }
    }
}
