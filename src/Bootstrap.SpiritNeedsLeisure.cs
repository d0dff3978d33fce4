/*
 * Keeps a visiting ghost Sim's physical needs pinned at their ideal values while a spirit visit,
 * protected haunt or owned hunter applies, and moves the ghost from following its caller to
 * travelling to a destination lot. The shared state is the static list of needs holds.
 * MaintainSpiritVisitNeeds creates or refreshes a hold, SpiritVisitGhostNeedsHeld queries it, and
 * the Release and Reset methods remove holds and restore each motive's saved decay flag. The
 * leisure half names the shared leisure kinds and checks whether a living Sim and a ghost may
 * start one. It vets candidate food, sofas, picnic baskets, fire pits, pools and open water by
 * running the game's own interaction tests for both Sims, then checks on each phase that the pair
 * is still in place.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.InteractionsShared;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Objects.Seating;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Pools.Ocean;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        #region Spirit Needs

        /// <summary>
        /// Cancels every live queued interaction of the ghost that is either a follow aimed at the
        /// caller or a travel that SpiritVisitOwnsTravel ties to the caller. Each one has MustRun
        /// cleared and is made player-cancellable before the non-forced CancelInteraction call.
        /// </summary>
        private static void StopSpiritVisitFollowingForActivity(Sim ghost, Sim caller)
        {
            List<InteractionInstance> queued = SpiritTvQueueSnapshot(ghost);
            int stopped = 0;
            for (int i = 0; i < queued.Count; i++)
            {
                InteractionInstance interaction = queued[i];
                // Entries that are null, already cancelled or run by another actor are left alone.
                if (interaction == null || interaction.InstanceActor != ghost || interaction.Cancelled) continue;
                SpiritVisitFollowInteraction follow = interaction as SpiritVisitFollowInteraction;
                bool ownedFollow = follow != null && follow.Target == caller;
                if (!ownedFollow) ownedFollow = SpiritVisitOwnsTravel(interaction, caller);
                if (!ownedFollow) continue;
                interaction.MustRun = false;
                interaction.CancellableByPlayer = true;
                ghost.InteractionQueue.CancelInteraction(interaction, false);
                stopped++;
            }
            // Logs only when at least one action was cancelled.
            if (stopped > 0) Log("SPIRIT_SHARED FOLLOW_RELEASE dead=" + SpiritVisitSimId(ghost) + " actions=" + stopped);
        }

        /// <summary>
        /// Returns true when a matching travel is already queued or a new one is accepted by
        /// AddNext. It returns false when travel is not allowed, the ghost has no queue, the queue
        /// is still busy after the follows are cancelled, or AddNext rejects the action. detail
        /// carries the reason for the caller; it stays "missing travel destination" when the first
        /// check fails.
        /// </summary>
        private static bool QueueSpiritVisitDestinationTravel(Sim ghost, Sim caller, Lot destination, out string detail)
        {
            detail = "missing travel destination";
            ulong deadId = SpiritVisitSimId(ghost);
            if (!SpiritVisitTravelAllowed(ghost, caller, deadId, destination) || ghost.InteractionQueue == null) return false;
            List<InteractionInstance> queued = SpiritTvQueueSnapshot(ghost);
            for (int i = 0; i < queued.Count; i++)
            {
                SpiritVisitTravelFollow travel = queued[i] as SpiritVisitTravelFollow;
                // A queued travel owned by the same caller and aimed at the same lot counts as
                // success, so repeated calls never stack duplicate travels.
                if (travel != null && SpiritVisitOwnsTravel(travel, caller) && travel.Target == destination)
                {
                    detail = "destination travel already queued lot=" + destination.LotId;
                    return true;
                }
            }
            // Cancel any follow of the caller before enqueueing destination travel.
            for (int i = 0; i < queued.Count; i++)
            {
                SpiritVisitFollowInteraction follow = queued[i] as SpiritVisitFollowInteraction;
                if (follow != null && follow.Actor == ghost && follow.Target == caller)
                {
                    follow.MustRun = false;
                    follow.CancellableByPlayer = true;
                    ghost.InteractionQueue.CancelInteraction(follow, false);
                }
            }
            // Checked after the follows are cancelled. When it fails, those follows stay cancelled
            // and no travel is added.
            if (!GhostNightQueueIsFree(ghost))
            {
                detail = "busy before destination travel";
                return false;
            }
            // Both the definition and the instance carry the caller and dead id. Doorbell ringing
            // and the last-visit time test are turned off on the definition.
            SpiritVisitTravelFollow.Definition def = new SpiritVisitTravelFollow.Definition();
            def.Caller = caller;
            def.DeadId = deadId;
            def.bRingDoorbell = false;
            def.mShouldTestTimeOfLastVisit = false;
            SpiritVisitTravelFollow action = new SpiritVisitTravelFollow();
            action.Caller = caller;
            action.DeadId = deadId;
            // The travel runs at RequiredNPCBehavior priority with MustRun set. AddNext places it
            // ahead of the ghost's other queued actions.
            InitSpiritSharedNativeAction(action, def, destination, ghost, InteractionPriorityLevel.RequiredNPCBehavior);
            action.IgnoreOutdoorHosts = true;
            action.MustRun = true;
            bool queuedTravel = ghost.InteractionQueue.AddNext(action);
            detail = "destination travel " + (queuedTravel ? "queued" : "rejected") + " lot=" + destination.LotId;
            // home=1 marks a destination that is the caller's own home lot.
            Log("SPIRIT_BOND TRAVEL_QUEUE dead=" + deadId + " living=" + SpiritVisitSimId(caller) + " destination=" + destination.LotId + " home=" + (destination == caller.LotHome ? "1" : "0") + " queued=" + (queuedTravel ? "1" : "0"));
            return queuedTravel;
        }

        /// <summary>
        /// Counts as physical any commodity that CommodityTest.IsPhysicalMotive accepts, plus the
        /// fixed extra ids listed in the switch; every other kind returns false.
        /// </summary>
        internal static bool IsSpiritVisitPhysicalNeed(CommodityKind kind)
        {
            if (CommodityTest.IsPhysicalMotive(kind)) return true;
            switch(kind)
            {
                case (CommodityKind)17417027:
                case (CommodityKind)19313279:
                case (CommodityKind)19313408:
                case (CommodityKind)22636765:
                case (CommodityKind)22636772:
                case (CommodityKind)27889056:
                case (CommodityKind)27889057:
                case (CommodityKind)27889058:
                case (CommodityKind)27889059:
                case (CommodityKind)32525516:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing while the afterlife world is closing, when the ghost is missing, destroyed
        /// or has no motives, when deadId is zero, or when the ghost's own id differs from deadId.
        /// </summary>
        internal static void MaintainSpiritVisitNeeds(Sim ghost, ulong deadId)
        {
            if (sAfterlifeWorldClosing || ghost == null || ghost.HasBeenDestroyed || ghost.Motives == null || deadId == 0UL || SpiritVisitSimId(ghost) != deadId) return;
            SpiritVisitRecord record = FindActiveSpiritVisitForDead(deadId);
            // Holding needs requires an active visit whose FarewellStage is below 4, or else
            // forgotten-haunt protection or an owned afterlife hunter for this dead id.
            if ((record == null || record.FarewellStage >= 4) && !IsForgottenHauntProtected(deadId) && !IsOwnedAfterlifeHunter(ghost, deadId)) return;
            if (sSpiritVisitNeedsHolds == null) sSpiritVisitNeedsHolds = new List<SpiritVisitNeedsHold>();
            SpiritVisitNeedsHold hold = null;
            // Walks backwards because RemoveAt and ReleaseSpiritVisitNeeds both shrink the list.
            // Null or inactive holds are pruned. A hold for the same dead id but a different ghost
            // instance is released, restoring its decay flags, so at most one hold per dead id
            // survives, bound to this instance.
            for (int i = sSpiritVisitNeedsHolds.Count - 1; i >= 0; i--)
            {
                SpiritVisitNeedsHold existing = sSpiritVisitNeedsHolds[i];
                if (existing == null || !existing.Active) { sSpiritVisitNeedsHolds.RemoveAt(i); continue; }
                if (existing.DeadId != deadId) continue;
                if (ReferenceEquals(existing.Ghost, ghost)) hold = existing;
                else ReleaseSpiritVisitNeeds(existing);
            }
            bool isNew = hold == null;
            if (isNew)
            {
                hold = new SpiritVisitNeedsHold();
                hold.DeadId = deadId;
                hold.Ghost = ghost;
                hold.Active = true;
                sSpiritVisitNeedsHolds.Add(hold);
            }
            // A newly created hold starts with no motive list.
            if (hold.Motives == null) hold.Motives = new List<SpiritVisitMotiveHold>();
            try
            {
                // Copies the motive dictionary's values first, so the loop does not enumerate the
                // live dictionary while game calls run inside it.
                List<Motive> motives = new List<Motive>(ghost.Motives.mMotives.Values);
                for (int i = 0; i < motives.Count; i++)
                {
                    Motive motive = motives[i];
                    if (motive == null || motive.Tuning == null) continue;
                    if (!IsSpiritVisitPhysicalNeed(motive.Commodity)) continue;
                    SpiritVisitMotiveHold motiveHold = null;
                    for (int j = 0; j < hold.Motives.Count; j++) { if (ReferenceEquals(hold.Motives[j].Motive, motive)) { motiveHold = hold.Motives[j]; break; } }
                    // The motive's decay flag is recorded only the first time it is seen. Later
                    // calls never overwrite it, so release restores the value from before the
                    // hold.
                    if (motiveHold == null) { motiveHold = new SpiritVisitMotiveHold(); motiveHold.Motive = motive; motiveHold.OriginalDecay = motive.mInstanceHasDecay; hold.Motives.Add(motiveHold); }
                    float ideal = motive.GetIdealMotiveValue();
                    // Buffs are recomputed the first time each motive is handled and again
                    // whenever its value has drifted from ideal. For example, a value of 80 with
                    // an ideal of 100 updates the buffs for 100 before mValue is set to 100; at
                    // exactly 100 on a later call the update is skipped. The cast to int truncates
                    // a fractional ideal.
                    if (!motiveHold.BuffsUpdated || !(motive.Value == ideal)) { motive.UpdateMotiveBuffs(ghost, motive.Commodity, (int)ideal); motiveHold.BuffsUpdated = true; }
                    // Re-checked on every motive. If the hold was deactivated, the world began
                    // closing or the ghost was destroyed, the hold is released and no further
                    // values are written.
                    if (!hold.Active || sAfterlifeWorldClosing || ghost.HasBeenDestroyed) { ReleaseSpiritVisitNeeds(hold); return; }
                    motive.mValue = ideal;
                    motive.FreezeDecay(false);
                }
                // Once the values are pinned, any failure state already raised is cleared from the
                // ghost.
                RemoveSpiritVisitNeedFailures(ghost);
                // Logged only when the hold was created on this call, not on each refresh.
                if (isNew) Log("SPIRIT_NEEDS HOLD dead=" + deadId + " motives=" + hold.Motives.Count + " values=" + SpiritVisitNeedsText(ghost));
            }
            catch { ReleaseSpiritVisitNeeds(hold); throw; }
        }

        /// <summary>
        /// Removes one fixed buff and cancels queued Sim.MotiveFail and BuffExhausted.PassOut
        /// interactions run by the ghost, making them cancellable first as elsewhere. It then drops
        /// the MotiveFailed exit reason.
        /// </summary>
        private static void RemoveSpiritVisitNeedFailures(Sim ghost)
        {
            if (ghost.BuffManager != null) ghost.BuffManager.RemoveElement(unchecked((BuffNames)(-5175480303478028432L)));
            List<InteractionInstance> queued = SpiritTvQueueSnapshot(ghost);
            for (int i = 0; i < queued.Count; i++)
            {
                InteractionInstance interaction = queued[i];
                if (interaction == null || interaction.InstanceActor != ghost) continue;
                if (interaction is Sim.MotiveFail || interaction is BuffExhausted.PassOut) { interaction.MustRun = false; interaction.CancellableByPlayer = true; ghost.InteractionQueue.CancelInteraction(interaction, false); }
            }
            ghost.RemoveExitReason(ExitReason.MotiveFailed);
        }


        /// <summary>
        /// True only for an active hold on this exact ghost instance whose dead id still equals the
        /// ghost's id. It is always false while the world is closing.
        /// </summary>
        internal static bool SpiritVisitGhostNeedsHeld(Sim ghost)
        {
            if (sAfterlifeWorldClosing || ghost == null || ghost.HasBeenDestroyed) return false;
            for (int i = sSpiritVisitNeedsHolds == null ? -1 : sSpiritVisitNeedsHolds.Count - 1; i >= 0; i--)
            {
                SpiritVisitNeedsHold hold = sSpiritVisitNeedsHolds[i];
                if (hold != null && hold.Active && ReferenceEquals(hold.Ghost, ghost) && hold.DeadId == SpiritVisitSimId(ghost)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds comma-separated "kind:value" pairs for the physical needs only, with at most two
        /// decimals in invariant culture: 99.456 prints as 99.46 and 100 as 100. Returns "none"
        /// without motives and an empty string when no physical need is present.
        /// </summary>
        private static string SpiritVisitNeedsText(Sim ghost)
        {
            if (ghost == null || ghost.HasBeenDestroyed || ghost.Motives == null) return "none";
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<int, Motive> pair in ghost.Motives.mMotives)
            {
                if (pair.Value == null || !IsSpiritVisitPhysicalNeed(pair.Value.Commodity)) continue;
                if (builder.Length > 0) builder.Append(',');
                builder.Append(pair.Value.Commodity).Append(':').Append(pair.Value.Value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// The Active flag makes repeat calls no-ops. Release removes the hold from the shared list
        /// and puts each recorded decay flag back; motive values are left as they are.
        /// </summary>
        private static void ReleaseSpiritVisitNeeds(SpiritVisitNeedsHold hold)
        {
            if (hold == null || !hold.Active) return;
            hold.Active = false;
            if (sSpiritVisitNeedsHolds != null) sSpiritVisitNeedsHolds.Remove(hold);
            for (int i = hold.Motives == null ? -1 : hold.Motives.Count - 1; i >= 0; i--) if (hold.Motives[i] != null && hold.Motives[i].Motive != null) hold.Motives[i].Motive.mInstanceHasDecay = hold.Motives[i].OriginalDecay;
        }

        /// <summary>
        /// Walks backwards because releasing removes entries. Null entries are pruned along the
        /// way, and every hold for the dead id is released.
        /// </summary>
        private static void ReleaseSpiritVisitNeedsFor(ulong deadId)
        {
            for (int i = sSpiritVisitNeedsHolds == null ? -1 : sSpiritVisitNeedsHolds.Count - 1; i >= 0; i--)
            {
                SpiritVisitNeedsHold hold = sSpiritVisitNeedsHolds[i];
                if (hold == null) { sSpiritVisitNeedsHolds.RemoveAt(i); continue; }
                if (hold.DeadId == deadId) ReleaseSpiritVisitNeeds(hold);
            }
        }

        /// <summary>
        /// Drains the list from the end; each pass removes one entry. Inactive or null holds are
        /// dropped directly, and active ones are released so that their decay flags are restored.
        /// </summary>
        private static void ResetSpiritVisitNeedsRuntime()
        {
            while (sSpiritVisitNeedsHolds != null && sSpiritVisitNeedsHolds.Count > 0)
            {
                SpiritVisitNeedsHold hold = sSpiritVisitNeedsHolds[sSpiritVisitNeedsHolds.Count - 1];
                if (hold == null || !hold.Active) { sSpiritVisitNeedsHolds.RemoveAt(sSpiritVisitNeedsHolds.Count - 1); continue; }
                ReleaseSpiritVisitNeeds(hold);
            }
        }

        #endregion

        #region Shared Leisure

        /// <summary>
        /// Adds each definition listed in SpiritLeisureTogetherInteraction.Definitions to the Sim.
        /// </summary>
        private static void AddSpiritLeisureInteractions(Sim sim)
        {
            foreach (InteractionDefinition definition in SpiritLeisureTogetherInteraction.Definitions) AddInteraction(sim, definition);
        }

        /// <summary>
        /// Any kind without its own case, Swim included, gets the "Swim Together" label.
        /// </summary>
        internal static string SpiritLeisureName(int kind)
        {
            switch((SpiritSharedKind)kind)
            {
                case SpiritSharedKind.Meal: return AfterlifeText.Detail("Поесть вместе", "Eat Together");
                case SpiritSharedKind.SeatChat: return AfterlifeText.Detail("Посидеть и поговорить", "Sit and Talk");
                case SpiritSharedKind.Picnic: return AfterlifeText.Detail("Устроить пикник вместе", "Have a Picnic Together");
                case SpiritSharedKind.FirePit: return AfterlifeText.Detail("Посидеть у кострища вместе", "Sit by the Fire Pit Together");
                case SpiritSharedKind.Stars: return AfterlifeText.Detail("Смотреть звёзды вместе", "Watch the Stars Together");
                default: return AfterlifeText.Detail("Поплавать вместе", "Swim Together");
            }
        }

        /// <summary>
        /// kind must lie in 9 to 14 inclusive. Both Sims must be distinct humans aged child or
        /// older, and the pair must pass CanOfferSpiritSharedActivity. Kind 13 also needs
        /// ProductVersion.EP7 installed, both Sims teen or older, and night time.
        /// </summary>
        internal static bool CanOfferSpiritLeisure(Sim living, Sim ghost, int kind)
        {
            if (kind < 9 || kind > 14 || !CanOfferSpiritSharedActivity(living, ghost) || living == ghost || !living.SimDescription.IsHuman || !ghost.SimDescription.IsHuman || !living.SimDescription.ChildOrAbove || !ghost.SimDescription.ChildOrAbove) return false;
            return kind != 13 || (GameUtils.IsInstalled(ProductVersion.EP7) && living.SimDescription.TeenOrAbove && ghost.SimDescription.TeenOrAbove && SimClock.IsNightTime());
        }

        /// <summary>
        /// Rejects food that is missing, destroyed or spoiled, food whose key and recipe the policy
        /// does not approve, and any type whose full name contains "Cake" in any letter case. Food
        /// with no cooking process is judged with a null recipe.
        /// </summary>
        private static bool SpiritLeisureFoodSafe(GameObject target)
        {
            PreparedFood food = target as PreparedFood;
            if (food == null || food.HasBeenDestroyed || food.IsSpoiled) return false;
            string recipe = food.CookingProcess == null ? null : food.CookingProcess.RecipeKey;
            return SpiritLeisurePolicy.SafeRecipe(food.Key, recipe) && food.GetType().FullName.IndexOf("Cake", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Confirms the actor's posture is bound to the session's target. Fire pit and picnic
        /// postures must reference the target object, and SeatChat compares the posture container.
        /// Open-water swimming must be in the recorded ocean body and in the same water as the swim
        /// point, while pool swimming must be in the target pool. Meal and Stars always pass.
        /// </summary>
        private static bool SpiritLeisureOnTarget(Sim actor, SpiritSharedLeisureState state)
        {
            if (actor == null || actor.HasBeenDestroyed || actor.Posture == null) return false;
            switch((SpiritSharedKind)state.Kind)
            {
                case SpiritSharedKind.FirePit:
                    FirePitPosture firePit = actor.Posture as FirePitPosture;
                    return firePit != null && firePit.FirePit == state.Target;
                case SpiritSharedKind.Swim:
                    SwimmingInPool swimming = actor.Posture as SwimmingInPool;
                    if (swimming == null) return false;
                    return state.OpenWater ? (swimming.ContainerIsOcean && swimming.ContainerPool == state.WaterBody && World.ArePointsInSameBodyOfWater(actor.Position, state.SwimPoint)) : (!swimming.ContainerIsOcean && swimming.Container == state.Target);
                case SpiritSharedKind.Picnic:
                    PicnicPosture picnic = actor.Posture as PicnicPosture;
                    return picnic != null && picnic.Basket == state.Target;
                case SpiritSharedKind.SeatChat:
                    return actor.Posture.Container == state.Target;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Picks the game interaction used to prepare and test each kind; FirePit, and any unlisted
        /// kind, uses CreateChairAndSit.
        /// </summary>
        private static InteractionDefinition SpiritLeisurePreparationDefinition(SpiritSharedKind kind)
        {
            switch(kind)
            {
                case SpiritSharedKind.Meal: return ServingContainerGroup.ServingContainerGroup_GrabAServing.Singleton;
                case SpiritSharedKind.SeatChat: return Sit.Singleton;
                case SpiritSharedKind.Picnic: return PicnicBasket.SitDown.Singleton;
                case SpiritSharedKind.Stars: return Sim.WatchTheStars.Singleton;
                case SpiritSharedKind.Swim: return SwimHere.Singleton;
                default: return FirePit.CreateChairAndSit.Singleton;
            }
        }

        /// <summary>
        /// Every target must be present, not in an inventory, and on the same physical lot as the
        /// living Sim. A meal needs at least two servings and no current user. A sofa needs two
        /// seats free once the pair itself is discounted: a three-seat group with one other Sim
        /// passes, and with two others it fails.
        /// </summary>
        private static bool SpiritLeisureTargetUsable(GameObject target, SpiritSharedKind kind, Sim living, Sim ghost)
        {
            if (target == null || target.HasBeenDestroyed || target.InInventory || SpiritSharedPhysicalLot(target) != SpiritSharedPhysicalLot(living)) return false;
            string failure;
            if (kind == SpiritSharedKind.Meal)
            {
                ServingContainerGroup container = target as ServingContainerGroup;
                if (container == null || !SpiritLeisureFoodSafe(container) || container.NumServingsLeft < 2 || container.InUse) return false;
            }
            if (kind == SpiritSharedKind.SeatChat)
            {
                Sofa sofa = target as Sofa;
                if (sofa == null || sofa.SeatingGroup == null || sofa.SeatingGroup.Count < 2) return false;
                List<Sim> users = sofa.GetReferrersUsersAndContainedActors();
                int occupied = 0;
                if (users != null) foreach (Sim user in users) if (user != living && user != ghost) occupied++;
                if (sofa.SeatingGroup.Count - occupied < 2) return false;
            }
            if (kind == SpiritSharedKind.Picnic)
            {
                PicnicBasket basket = target as PicnicBasket;
                if (basket == null || basket.BeingServed || basket.BeingCleaned) return false;
                // An unserved basket is judged only on whether the living Sim could serve it; the
                // later tests are skipped.
                if (!basket.Served) return TestSpiritSharedNativeAction(PicnicBasket.Serve.Singleton, target, living, InteractionPriorityLevel.Nurturing, out failure);
                if (!basket.CanEnjoy(PicnicBasket.Location.Seating)) return false;
            }
            if (kind == SpiritSharedKind.FirePit)
            {
                FirePit pit = target as FirePit;
                if (pit == null || pit.BeingPutOut || pit.BeingCleaned || !pit.Placed) return false;
                if (!pit.IsLit)
                {
                    // An unlit pit is usable only if it can be lit and the living Sim passes the
                    // light-fire test.
                    if (!pit.CanLight || !TestSpiritSharedNativeAction(FirePit.LightFirePit.Singleton, pit, living, InteractionPriorityLevel.Nurturing, out failure)) return false;
                }
                int seats = 0;
                // A chair counts as free when nothing uses or contains it. Fewer than two free
                // chairs is still allowed when the pit has room for another.
                foreach (GameObject chair in pit.GetChairs()) if (chair != null && !chair.HasBeenDestroyed && chair.GetReferrersUsersAndContainedActors().Count == 0) seats++;
                if (seats < 2 && !pit.HasRoomForAnotherChair()) return false;
            }
            if (kind == SpiritSharedKind.Swim)
            {
                Pool pool = target as Pool;
                if (pool == null || pool is IBuildableFountain) return false;
                Vector3 center = pool.Position;
                // Takes the surface point below the pool's centre, then requires that point to
                // resolve back to this pool. Fountains are excluded, and both Sims must pass the
                // swim test there.
                Vector3 point = Pool.GetPoolSurfacePoint(ref center);
                return Pool.GetPoolNearestPoint(point) == pool && TestSpiritLeisureSwim(living, point, GameObjectHitType.Pond) && TestSpiritLeisureSwim(ghost, point, GameObjectHitType.Pond);
            }
            InteractionDefinition preparation = SpiritLeisurePreparationDefinition(kind);
            // The living Sim must pass the preparation test; the ghost must pass it too, except
            // for Stars.
            return TestSpiritSharedNativeAction(preparation, target, living, InteractionPriorityLevel.Nurturing, out failure) && (kind == SpiritSharedKind.Stars || TestSpiritSharedNativeAction(preparation, target, ghost, InteractionPriorityLevel.Nurturing, out failure));
        }

        /// <summary>
        /// Runs SwimHere's own test against the terrain, with a hit of the given type at the point.
        /// The greyed-out tooltip is ignored, and only a Pass result counts.
        /// </summary>
        private static bool TestSpiritLeisureSwim(Sim actor, Vector3 point, GameObjectHitType hitType)
        {
            GameObjectHit hit = new GameObjectHit(hitType);
            hit.mPoint = point;
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(new InteractionObjectPair(SwimHere.Singleton, Terrain.Singleton), actor, new InteractionPriority(InteractionPriorityLevel.Nurturing), false, true, hit);
            GreyedOutTooltipCallback ignored = null;
            return SwimHere.Singleton.Test(ref parameters, ref ignored) == InteractionTestResult.Pass;
        }

        /// <summary>
        /// A living Sim already swimming in the ocean uses its own position; otherwise the nearest
        /// swimming point is looked up. Points more than 200 units away are rejected, compared as
        /// squared lengths.
        /// </summary>
        private static bool FindSpiritLeisureOpenWater(Sim living, Sim ghost, out Vector3 point, out GameObjectHitType hitType, out ISwimLocation water)
        {
            point = Vector3.Zero;
            hitType = GameObjectHitType.NONE;
            water = null;
            SwimmingInPool swimming = living.Posture as SwimmingInPool;
            Vector3 ignored = Vector3.Zero;
            if (swimming != null && swimming.ContainerIsOcean) point = living.Position; else if (!World.GetNearestSwimmingPoint(living.Position, ref ignored, ref point)) return false;
            if ((point - living.Position).LengthSqr() > 200f * 200f) return false;
            TerrainType terrain = World.GetTerrainType(point);
            // Ocean terrain wins over pond. A pond counts only while ponds are liquid, and any
            // other terrain fails.
            if ((terrain & TerrainType.Ocean) != 0) hitType = GameObjectHitType.Ocean; else if ((terrain & TerrainType.Pond) != 0 && PondManager.ArePondsLiquid()) hitType = GameObjectHitType.Pond; else return false;
            water = PondAndOceanRoutingPosture.GetOceanOrWorldPondAtPosition(point);
            // The point must map to an ocean or world pond, and both Sims must pass the swim test
            // at it.
            return water != null && TestSpiritLeisureSwim(living, point, hitType) && TestSpiritLeisureSwim(ghost, point, hitType);
        }

        /// <summary>
        /// Takes one of three paths. During meal phase 2 or picnic preparation it checks only
        /// liveness, identity, matching ids and a shared physical lot. Other non-open-water
        /// sessions fall back to SpiritSharedParticipantsValid, after a phase-2 check that both
        /// Sims are on the target except for Stars.
        /// </summary>
        private static bool SpiritLeisureParticipantsValid(SpiritSharedSession session, Sim living, Sim ghost)
        {
            SpiritSharedLeisureState state = session.Leisure;
            if ((session.Kind == SpiritSharedKind.Meal && state.Phase == 2) || state.PreparingPicnic) return !sAfterlifeWorldClosing && state.Active && living != null && ghost != null && !living.HasBeenDestroyed && !ghost.HasBeenDestroyed && state.Living == living && state.Ghost == ghost && SpiritVisitSimId(living) == state.LivingId && SpiritVisitSimId(ghost) == state.DeadId && SpiritSharedPhysicalLot(living) != null && SpiritSharedPhysicalLot(living) == SpiritSharedPhysicalLot(ghost);
            if (state.Phase == 2 && session.Kind != SpiritSharedKind.Stars && session.Kind != SpiritSharedKind.Meal) { if (!SpiritLeisureOnTarget(living, state) || !SpiritLeisureOnTarget(ghost, state)) return false; }
            if (!state.OpenWater) return SpiritSharedParticipantsValid(session, living, ghost);
            // Open water stores the ghost itself as the target. The session stays valid only while
            // the water body is set and the ghost is not in an inventory.
            if (sAfterlifeWorldClosing || living == null || ghost == null || living.HasBeenDestroyed || ghost.HasBeenDestroyed || state.Living != living || state.Ghost != ghost || !state.Active || state.WaterBody == null || state.Target != ghost || ghost.InInventory) return false;
            if (state.SwimHitType == GameObjectHitType.Pond && !PondManager.ArePondsLiquid()) return false;
            // The swim point must still resolve to the recorded water body, and a pond must still
            // be liquid.
            if (PondAndOceanRoutingPosture.GetOceanOrWorldPondAtPosition(state.SwimPoint) != state.WaterBody) return false;
            // Before phase 2 the pair only needs to stay within 200 units of each other, since
            // 40000 is 200 squared. From phase 2 on, both must be swimming in that water.
            return state.Phase >= 2 ? (SpiritLeisureOnTarget(living, state) && SpiritLeisureOnTarget(ghost, state)) : (living.Position - ghost.Position).LengthSqr() <= 40000f;
        }

        #endregion
    }
}
