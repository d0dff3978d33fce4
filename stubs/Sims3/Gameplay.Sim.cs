// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// A sim's parts (motives, buffs, inventory, outfits, posture), its routing (it moves at once) and the sim's own interactions.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.RouteComponents;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;

namespace Sims3.Gameplay.Actors
{
    /// <summary>How a sim stands: on its own (no container) or in/on an object.</summary>
    public class Posture
    {
        public virtual IGameObject Container { get; internal set; }
        public virtual bool AllowsNormalSocials() { return Container == null; }
    }

    public class LookAtManager
    {
        public bool IsEnabled { get; private set; } = true;
        public void DisableLookAts() { IsEnabled = false; }
        public void EnableLookAts() { IsEnabled = true; }
    }

    public partial class Sim
    {
        public enum WalkStyle { Walk, Run, Swim }
        public enum SyncLevel { NotStarted, Started, Routed, Committed }

        public static readonly int LookAtPriorityForSocializingSim = 5;

        public Motives Motives { get; private set; }
        public BuffManager BuffManager { get; private set; }
        public OverlayComponent OverlayComponent { get; } = new OverlayComponent();
        public LookAtManager LookAtManager { get; } = new LookAtManager();
        public ThoughtBalloonManager ThoughtBalloonManager { get; } = new ThoughtBalloonManager();
        public Sims3.Gameplay.Autonomy.Autonomy Autonomy { get; } = new Sims3.Gameplay.Autonomy.Autonomy();
        public SimRoutingComponent SimRoutingComponent { get; private set; } = new SimRoutingComponent();
        public Posture Posture { get; set; } = new Posture();
        public Occupation Occupation { get { return SimDescription.Occupation; } }
        /// <summary>The service the sim works for, if it is a service NPC.</summary>
        public Service Service { get; set; }
        public bool IsSleeping { get; set; }
        public bool IsAtWork { get; set; }
        public bool SimInRabbitHolePosture { get; set; }
        public bool IsLeavingLot { get; set; }
        public SyncLevel SynchronizationLevel { get; set; }
        public GameObject ObjectInRightHand { get; set; }
        public GameObject GetObjectInRightHand() { return ObjectInRightHand; }

        public OutfitCategories CurrentOutfitCategory { get; private set; } = OutfitCategories.Everyday;
        public int CurrentOutfitIndex { get; private set; }
        private SimOutfit mWornOutfit;
        public SimOutfit CurrentOutfit { get { return mWornOutfit ?? SimDescription.GetOutfit(CurrentOutfitCategory, CurrentOutfitIndex); } }
        public OutfitCategories OutfitCategoryToUseForRoutingOffLot { get; set; }
        public OutfitCategories OutfitCategoryToUseWhenSpinOutOfOuterwear { get; set; }

        static Sim()
        {
            Func<GameObject, ResourceKey> other = CASUtils.WornOutfit;
            CASUtils.WornOutfit = o =>
            {
                Sim sim = o as Sim;
                if (sim == null) return other(o);
                SimOutfit outfit = sim.CurrentOutfit;
                return outfit == null ? ResourceKey.kInvalidResourceKey : outfit.Key;
            };
        }

        public void SwitchToOutfitWithoutSpin(OutfitCategories category, int index) { CurrentOutfitCategory = category; CurrentOutfitIndex = index; mWornOutfit = null; }
        public void SwitchToOutfitWithoutSpin(OutfitCategories category, SimOutfit outfit, int index) { CurrentOutfitCategory = category; CurrentOutfitIndex = index; mWornOutfit = outfit; }

        public bool HasTrait(TraitNames trait) { return SimDescription.TraitManager.HasElement(trait); }
        /// <summary>The game's death: the kill interaction (Urnstone.KillSim.Singleton, a mod may replace it) is pushed on the sim.</summary>
        public bool Kill(SimDescription.DeathType deathType)
        {
            Sims3.Gameplay.Objects.Urnstone.KillSim kill = Sims3.Gameplay.Objects.Urnstone.KillSim.Singleton.CreateInstance(this, this, new InteractionPriority(InteractionPriorityLevel.MaxDeath), false, false) as Sims3.Gameplay.Objects.Urnstone.KillSim;
            if (kill == null || SimDescription.IsDead) return false;
            kill.simDeathType = deathType;
            return InteractionQueue.AddNext(kill);
        }

        /// <summary>The dead sim lives again where it stands (back in the world); its grave is gone.</summary>
        public void ResurrectSim()
        {
            Sims3.Gameplay.Objects.Urnstone grave = Sims3.Gameplay.Objects.Urnstone.FindGhostsGrave(SimDescription);
            SimDescription.SetDeathStyle(SimDescription.DeathType.None, false);
            if (grave != null) grave.Destroy();
            if (!InWorld) AddToWorld();
            Sims3.Gameplay.EventSystem.EventTracker.SendEvent(Sims3.Gameplay.EventSystem.EventTypeId.kResurrectedSim, this);
        }

        public static bool MakeSimGoHome(Sim sim, bool forceGoHome)
        {
            if (sim == null || sim.HasBeenDestroyed) return false;
            return sim.InteractionQueue.Add(GoHome.Singleton.CreateInstance(sim.LotHome ?? (IGameObject)sim, sim, new InteractionPriority(InteractionPriorityLevel.High), false, true));
        }

        // Routing: the path always succeeds and the sim stands at its end.
        internal bool RouteNear(Vector3 target, float radius)
        {
            // The sim is set down at once, radius metres from the target on the side it stood,
            // facing the target, with its posture reset, and this returns true unless the sim is
            // destroyed or out of the world; in the game the sim walks a planned path over time
            // and the route can fail.
            if (HasBeenDestroyed || !InWorld) return false;
            Vector3 away = Position - target;
            away.y = 0f;
            away = away.LengthSqr() < 1e-6f ? Vector3.UnitZ : away.Normalize();
            Posture = new Posture();
            SetPosition(target + away * radius);
            SetForward(-away);
            return true;
        }

        public bool RouteToObjectRadius(GameObject target, float radius) { return target != null && RouteNear(target.Position, radius); }
        public bool RouteToObjectRadiusAndCheckInUse(GameObject target, float radius) { return RouteToObjectRadius(target, radius); }
        /// <summary>
        /// The sim always lands at the middle of the range, (min + max) / 2 metres away (1 and 3
        /// give 2), not at a spot the game's route planner picks within the range.
        /// </summary>
        public bool RouteToObjectRadialRange(GameObject target, float min, float max) { return RouteToObjectRadius(target, (min + max) / 2f); }
        /// <summary>
        /// The slot is ignored here and the sim only lands 0.75 metres from the target, whereas the
        /// game routes the sim to the slot itself.
        /// </summary>
        public bool RouteToSlot(GameObject target, Slot slot, bool unused, ObjectGuid ignored) { return RouteToObjectRadius(target, 0.75f); }
        public bool RouteTurnToFace(Vector3 point) { Vector3 d = point - Position; d.y = 0f; if (d.LengthSqr() > 1e-6f) SetForward(d.Normalize()); return !HasBeenDestroyed; }
        public Route CreateRoute() { return new Route(this); }

        public bool DoRoute(Route route)
        {
            // The sim jumps straight to the planned destination, facing it; nothing is walked,
            // unlike the game, where the sim follows the route over time.
            if (route == null || !route.PlanResult.Succeeded() || HasBeenDestroyed || !InWorld) return false;
            RouteTurnToFace(route.PlanResult.mDestination);
            Posture = new Posture();
            SetPosition(route.PlanResult.mDestination);
            return true;
        }

        /// <summary>Walks to a point between the distances, in one of the rooms given (if any) of the current lot.</summary>
        public bool Wander(float min, float max, RouteDistancePreference preference, int[] rooms, bool unused)
        {
            if (HasBeenDestroyed || !InWorld) return false;
            Lot lot = LotCurrent;
            // A random point between min and max metres away (nearer or further ones preferred) in the rooms allowed.
            for (int i = 0; i < 64; i++)
            {
                double a = RandomUtil.GetFloat(0f, (float)(2 * Math.PI));
                float t = RandomUtil.GetFloat(0f, 1f);
                if (preference == RouteDistancePreference.PreferNearestToRouteOrigin) t *= t;
                else if (preference == RouteDistancePreference.PreferFurthestFromRouteOrigin) t = 1f - t * t;
                float r = min + (max - min) * t;
                Vector3 p = Position + new Vector3((float)Math.Sin(a) * r, 0f, (float)Math.Cos(a) * r);
                if (lot != null && !lot.Contains(p)) continue;
                if (rooms != null && rooms.Length > 0 && lot != null && Array.IndexOf(rooms, lot.RoomAt(p)) < 0) continue;
                if (lot != null && !lot.IsAllowedInRoom(lot.RoomAt(p), this)) continue;
                RouteTurnToFace(p);
                SetPosition(p);
                return true;
            }
            return false;
        }

        /// <summary>
        /// No animation, reaction, greeting or tint is shown here: these do nothing, and LoopIdle
        /// and PlaySoloAnimation only wait one game minute, unlike the game, which animates the
        /// sim.
        /// </summary>
        public void GreetSimOnLot(Lot lot) { }
        public void PostureIdle() { }
        public void LoopIdle() { Simulator.Sleep((uint)GameClock.TicksPerMinute); }
        public void PlaySoloAnimation(string name, bool yield) { Simulator.Sleep((uint)GameClock.TicksPerMinute); }
        public void PlayReaction(ReactionTypes reaction, ReactionSpeed speed) { }
        public void ResetAllAnimation() { }
        public void SetColorTint(float r, float g, float b, float a) { }
        public void UnregisterGroupTalk() { }
        public void ClearSynchronizationData() { SynchronizationLevel = SyncLevel.NotStarted; }
        public void OnCreation() { if (SimRoutingComponent == null) SimRoutingComponent = new SimRoutingComponent(); }
        public void OnStartup() { }

        public bool WaitForSynchronizationLevelWithSim(Sim other, SyncLevel level, float minutes)
        {
            long end = GameClock.Now + SimClock.ConvertToTicks(minutes, TimeUnit.Minutes);
            while (other != null && other.SynchronizationLevel < level && GameClock.Now < end) Simulator.Sleep((uint)GameClock.TicksPerMinute);
            return other != null && other.SynchronizationLevel >= level;
        }

        /// <summary>A sim's plain interaction with another sim or object: go there and spend some minutes with it.</summary>
        public abstract class SimJob<TTarget> : Interaction<Sim, TTarget> where TTarget : class, IGameObject
        {
            internal virtual float Minutes { get { return 30f; } }
            public override bool Run() { return DoPlainJob(Target, Minutes); }
        }

        public class PillowFight : SimJob<Sim>
        {
            public bool mFightStarted;
            public class PillowFightDefinition : InteractionDefinition<Sim, Sim, PillowFight>
            {
                public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback callback) { return actor != target && target.InWorld; }
            }
            /// <summary>The starting side pushes the other side's fight on the target, linked to it; both fight a while.</summary>
            public override bool Run()
            {
                mFightStarted = true;
                if (LinkedInteractionInstance == null && Target != null && !Target.HasBeenDestroyed)
                {
                    InteractionInstance other = new PillowFightDefinition().CreateInstance(Actor, Target, GetPriority(), false, true);
                    other.LinkedInteractionInstance = this;
                    LinkedInteractionInstance = other;
                    Target.InteractionQueue.AddNext(other);
                }
                bool done = base.Run();
                FinishLinkedInteraction(done);
                return done;
            }
        }

        public class WatchTheStars : SimJob<GameObject>
        {
            public static readonly InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, GameObject, WatchTheStars> { }
            public DateAndTime mTimeToStopWatching;
            public GameObject SimJig { get; set; }
            public bool IsMaster { get; set; } = true;

            public override bool Run()
            {
                mTimeToStopWatching = new DateAndTime(GameClock.Now + SimClock.ConvertToTicks(Minutes, TimeUnit.Minutes));
                if (Target != null && Target != Actor) Actor.RouteToObjectRadius(Target, 1f);
                Sim partner = Target as Sim;
                if (IsMaster && partner != null && partner != Actor && LinkedInteractionInstance == null)
                {
                    // Watching with another sim: the two lie on a jig, the other one watches beside it, linked to this one.
                    SimJig = new SocialJigTwoPerson();
                    SimJig.SetPosition(Actor.Position);
                    WatchTheStars other = Singleton.CreateInstance(Actor, partner, GetPriority(), false, true) as WatchTheStars;
                    other.IsMaster = false;
                    other.LinkedInteractionInstance = this;
                    LinkedInteractionInstance = other;
                    partner.InteractionQueue.AddNext(other);
                }
                while (!(SimClock.CurrentTime() > mTimeToStopWatching)) if (!DoTimedLoop(1f)) return false;
                return true;
            }

            public override void Cleanup() { if (IsMaster && SimJig != null && !SimJig.HasBeenDestroyed) SimJig.Destroy(); }
        }

        public class Haunt : SimJob<Sim>
        {
            protected ObjectSound hauntLoop;
            protected GameObject mObject;

            /// <summary>The ghost floats to an object of its lot and haunts it for a while.</summary>
            public override bool Run()
            {
                Lot lot = Actor.LotCurrent;
                mObject = mObject ?? (lot == null ? null : lot.GetObjects<GameObject>().Where(o => !(o is Sim)).OrderBy(o => (o.Position - Actor.Position).LengthSqr()).FirstOrDefault());
                if (mObject == null) return false;
                return DoPlainJob(mObject, Minutes);
            }
        }

        public class DeathReaction : SimJob<Sim> { internal override float Minutes { get { return 10f; } } }
        public class MotiveFail : SimJob<Sim> { internal override float Minutes { get { return 10f; } } }

        /// <summary>The sim leaves for a home that is not in the world.</summary>
        public class GoToVirtualHome : Interaction<Sim, Sim>
        {
            public override bool Run() { Actor.RemoveFromWorld(); return true; }
        }
    }
}
