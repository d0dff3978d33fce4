// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Seats and sitting, food and picnics, cars, mannequins, lights, trash; the ghost hunter career; visiting lots.
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Objects.Seating;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;

namespace Sims3.Gameplay.Objects.Seating
{
    public class SitData { public Slot ContainmentSlot; }

    public class PartComponent
    {
        private readonly List<SitData> mParts = new List<SitData>();
        public PartComponent(int seats) { for (int i = 1; i <= seats; i++) mParts.Add(new SitData { ContainmentSlot = (Slot)i }); }
        public List<SitData> GetParts() { return mParts; }
    }

    public class SeatingGroup
    {
        public SitData[] SitDataArray;
        public int Count { get { return SitDataArray.Length; } }
    }

    public interface ISittable { PartComponent PartComponent { get; } }
    public interface IHasSeatingGroup { SeatingGroup SeatingGroup { get; } }

    public static class SittingHelpers
    {
        public static ISittable CastToSittable(GameObject obj) { return obj as ISittable; }
    }

    /// <summary>A sofa: three seats side by side; who sits on which.</summary>
    public class Sofa : GameObject, ISittable, IHasSeatingGroup
    {
        internal readonly Dictionary<Slot, Sim> mSitters = new Dictionary<Slot, Sim>();
        public Sofa() { AddInteraction(Sims3.Gameplay.InteractionsShared.Sit.Singleton); }
        public PartComponent PartComponent { get; } = new PartComponent(3);
        public SeatingGroup SeatingGroup { get { return new SeatingGroup { SitDataArray = PartComponent.GetParts().ToArray() }; } }

        public object GetContainedObject(Slot slot)
        {
            Sim sim;
            return mSitters.TryGetValue(slot, out sim) && !sim.HasBeenDestroyed && sim.InWorld && sim.Posture.Container == this ? sim : null;
        }

        public Vector3 GetSlotPosition(Slot slot)
        {
            Vector3 right = new Vector3(ForwardVector.z, 0f, -ForwardVector.x);
            return Position + right * (((int)slot - 2) * 0.8f);
        }
    }
}

namespace Sims3.Gameplay.InteractionsShared
{
    /// <summary>Sitting down on a seat (a sofa place nearest the point, a chair); the sim stays seated.</summary>
    public class Sit : ObjectJob<GameObject>
    {
        public static InteractionDefinition Singleton = new Definition();
        public Vector3 Point = Vector3.Invalid;

        public class Definition : InteractionDefinition<Sim, GameObject, Sit>
        {
            public override bool Test(Sim actor, GameObject target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                Sofa sofa = target as Sofa;
                if (sofa != null) return sofa.SeatingGroup.SitDataArray.Any(s => sofa.GetContainedObject(s.ContainmentSlot) == null || sofa.GetContainedObject(s.ContainmentSlot) == actor);
                return target is ISittable && target.GetReferrersUsersAndContainedActors().All(s => s == actor);
            }
        }

        public override bool Run() { return SitOn(Actor, Target, Point); }

        internal static bool SitOn(Sim actor, GameObject seat, Vector3 point)
        {
            if (actor == null || seat == null || seat.HasBeenDestroyed || !seat.InWorld) return false;
            Sofa sofa = seat as Sofa;
            if (sofa != null)
            {
                if (point == Vector3.Invalid) point = actor.Position;
                SitData place = sofa.SeatingGroup.SitDataArray.Where(s => sofa.GetContainedObject(s.ContainmentSlot) == null).OrderBy(s => (sofa.GetSlotPosition(s.ContainmentSlot) - point).LengthSqr()).FirstOrDefault();
                if (place == null) return false;
                sofa.mSitters[place.ContainmentSlot] = actor;
                // The sim is placed on the free slot nearest the point at once. In the game, a sim
                // walks to the seat and plays a sit-down animation first.
                actor.SetPosition(sofa.GetSlotPosition(place.ContainmentSlot));
            }
            else actor.SetPosition(seat.Position);
            FirePit pit = seat.Parent as FirePit;
            actor.Posture = pit != null ? new FirePitPosture(pit, seat) : new Posture { Container = seat };
            return true;
        }
    }
}

namespace Sims3.Gameplay.Objects.CookingObjects
{
    public class CookingProcess { public string RecipeKey; }

    /// <summary>Cooked food: its recipe; whether it went bad.</summary>
    public class PreparedFood : GameObject
    {
        public string Key;
        public bool IsSpoiled { get; set; }
        public CookingProcess CookingProcess { get; set; }
    }

    /// <summary>One plate of a dish, held or set down.</summary>
    public class ServingContainerSingle : PreparedFood { }

    /// <summary>A dish of several servings that sims take plates from.</summary>
    public class ServingContainerGroup : PreparedFood
    {
        public int NumServingsLeft { get; set; } = 4;

        /// <summary>Takes a plate of the dish in the right hand (then eats it, when asked to).</summary>
        public class ServingContainerGroup_GrabAServing : ObjectJob<ServingContainerGroup>
        {
            public static InteractionDefinition Singleton = new Definition();
            public bool PushEat = true;

            /// <summary>Leaves the line of sims waiting at the dish.</summary>
            public void RemoveFromLine() { if (Target != null) Target.RemoveFromUseList(Actor); }

            public class Definition : InteractionDefinition<Sim, ServingContainerGroup, ServingContainerGroup_GrabAServing>
            {
                public override bool Test(Sim actor, ServingContainerGroup target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.NumServingsLeft > 0 && !target.IsSpoiled; }
            }

            public override bool Run()
            {
                if (Target.NumServingsLeft <= 0 || !Use(Target, 2f)) return false;
                Target.NumServingsLeft--;
                ServingContainerSingle plate = new ServingContainerSingle { Key = Target.Key, CookingProcess = Target.CookingProcess, Parent = Actor };
                plate.SetPosition(Actor.Position);
                Actor.ObjectInRightHand = plate;
                if (PushEat) Push<EatHeldFood>(Actor, plate);
                return true;
            }
        }
    }

    /// <summary>Eats the plate held in the hand; the plate is empty afterwards.</summary>
    public class EatHeldFood : ObjectJob<GameObject>
    {
        public static InteractionDefinition Singleton = new Definition();
        public class Definition : InteractionDefinition<Sim, GameObject, EatHeldFood>
        {
            public override bool Test(Sim actor, GameObject target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target is PreparedFood && target.Parent == actor && !((PreparedFood)target).IsSpoiled; }
        }

        public override bool Run()
        {
            if (Target.Parent != Actor || !DoTimedLoop(20f)) return false;
            if (Actor.ObjectInRightHand == Target) Actor.ObjectInRightHand = null;
            Target.Destroy();
            return true;
        }
    }

    /// <summary>A picnic basket: served on its blanket, then sims sit down and talk around it.</summary>
    public class PicnicBasket : GameObject
    {
        public enum Location { Seating }
        public bool BeingServed { get; private set; }
        public bool BeingCleaned { get; set; }
        public bool Served { get; private set; }
        public bool CanEnjoy(Location location) { return Served && !BeingCleaned && InWorld; }

        public class Serve : ObjectJob<PicnicBasket>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, PicnicBasket, Serve>
            {
                public override bool Test(Sim actor, PicnicBasket target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld && !target.Served && !target.BeingServed; }
            }
            public override bool Run()
            {
                Target.BeingServed = true;
                try { if (!Use(Target, 10f)) return false; Target.Served = true; return true; }
                finally { Target.BeingServed = false; }
            }
        }

        public class GrabPlate : ObjectJob<PicnicBasket> { internal override float Minutes { get { return 2f; } } }

        public class SitDown : ObjectJob<PicnicBasket>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, PicnicBasket, SitDown>
            {
                public override bool Test(Sim actor, PicnicBasket target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.CanEnjoy(Location.Seating); }
            }
            public override bool Run()
            {
                if (!Target.CanEnjoy(Location.Seating)) return false;
                Actor.RouteToObjectRadius(Target, 1f);
                Actor.Posture = new PicnicPosture(Target);
                return true;
            }
        }

        public class GroupTalk : ObjectJob<PicnicBasket>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, PicnicBasket, GroupTalk>
            {
                public override bool Test(Sim actor, PicnicBasket target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { PicnicPosture p = actor.Posture as PicnicPosture; return p != null && p.Basket == target; }
            }
            public override bool Run() { return Actor.Posture is PicnicPosture && DoTimedLoop(Minutes); }
        }
    }

    /// <summary>Sitting on a picnic blanket by its basket.</summary>
    public class PicnicPosture : Posture
    {
        public PicnicBasket Basket { get; private set; }
        public PicnicPosture(PicnicBasket basket) { Basket = basket; Container = basket; }
    }
}

namespace Sims3.Gameplay.Objects.Vehicles
{
    /// <summary>A vehicle and who drives it; the driver sits in it.</summary>
    public class Vehicle : GameObject
    {
        public Sim Driver { get; protected set; }

        public void GetOut(Sim sim) { GetOut(sim, false); }

        /// <summary>The sim gets out beside the vehicle.</summary>
        public void GetOut(Sim sim, bool unused)
        {
            if (sim == null || sim != Driver) return;
            Driver = null;
            sim.SetPosition(Position + new Vector3(ForwardVector.z, 0f, -ForwardVector.x) * 1.5f);
            sim.Posture = new Posture();
            if (!sim.InWorld) sim.AddToWorld();
        }
    }

    public class SittingInVehicle : Posture
    {
        public SittingInVehicle(Vehicle vehicle) { Container = vehicle; }
    }

    /// <summary>A service car: a driver gets in and it drives along planned routes.</summary>
    public class CarService : Vehicle
    {
        public class RoutingComponent
        {
            private readonly CarService mCar;
            internal RoutingComponent(CarService car) { mCar = car; }
            public Route CreateRoute() { return new Route(mCar); }
        }

        public bool DestroyOnRelease { get; set; }
        public RoutingComponent CarRoutingComponent { get; private set; }
        public CarService() { CarRoutingComponent = new RoutingComponent(this); }

        public bool RouteToAndGetIn(Sim sim, bool unused)
        {
            if (sim == null || HasBeenDestroyed || (Driver != null && Driver != sim)) return false;
            sim.RouteToObjectRadius(this, 1f);
            Driver = sim;
            sim.Posture = new SittingInVehicle(this);
            return true;
        }

        /// <summary>Drives to the route's destination (the driver with it).</summary>
        public bool DoRoute(Route route)
        {
            if (route == null || !route.PlanResult.Succeeded() || HasBeenDestroyed) return false;
            Vector3 to = route.PlanResult.mDestination;
            // The car jumps straight to the planned destination, and its driver with it. In the
            // game, a service car drives visibly along the streets over time.
            SetPosition(to);
            if (!InWorld) AddToWorld();
            if (Driver != null) Driver.SetPosition(to);
            return true;
        }
    }

    public class CarServiceSedan : CarService { }

    /// <summary>Drives service cars to lots: they park on the street in front of the lot.</summary>
    public class CarNpcManager
    {
        public static CarNpcManager Singleton = new CarNpcManager();

        internal static Vector3 StreetSpot(Lot lot) { return new Vector3(lot.Corner.x + lot.Width / 2f, lot.Corner.y, lot.Corner.z - 2f); }

        public bool InitCarForLotRoute(CarService car, Sim driver, Lot lot, float unused, bool unused2, ref Vector3 position, ref Matrix44 destination)
        {
            if (car == null || lot == null || car.HasBeenDestroyed) return false;
            position = StreetSpot(lot);
            destination = new Matrix44(new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f), new Vector4(position, 1f));
            return true;
        }

        /// <summary>The car (with its driver, who then gets out) arrives in front of the lot; the drive takes at most the minutes given.</summary>
        public bool DriveToLotInServiceCarWithinTime(CarService car, Sim driver, Lot lot, float minutes, bool unused)
        {
            if (car == null || lot == null || car.HasBeenDestroyed) return false;
            if (driver != null && !car.RouteToAndGetIn(driver, true)) return false;
            // The minutes argument is never read here, so the car arrives at once whatever limit
            // is given. In the game, the car takes time on the road to reach the lot.
            Route route = car.CarRoutingComponent.CreateRoute();
            route.PlanToPoint(StreetSpot(lot));
            if (!car.DoRoute(route)) return false;
            if (driver != null) car.GetOut(driver);
            return true;
        }
    }
}

namespace Sims3.Gameplay.Objects.Misc
{
    /// <summary>A mannequin wearing an outfit (the body shown in an open coffin).</summary>
    public class Mannequin : GameObject
    {
        public StateMachineClient smc;
        public ResourceKey OutfitKey { get; private set; }

        public static Mannequin CreateMannequin(GameObject holder, ResourceKey outfitKey)
        {
            if (holder == null || holder.HasBeenDestroyed) return null;
            Mannequin body = new Mannequin { OutfitKey = outfitKey, Parent = holder };
            body.SetPosition(holder.Position);
            body.SetForward(holder.ForwardVector);
            body.AddToWorld();
            return body;
        }
    }
}

namespace Sims3.Gameplay.Objects.Miscellaneous
{
    /// <summary>A pile of trash on a lot.</summary>
    public class TrashPile : GameObject
    {
        public static int kTrashUnitsMedium = 5;
        public bool OverrideHidden { get; set; }
        public int TrashUnits { get; set; }
        public bool Shown { get; private set; }
        public void UpdateVisualState() { Shown = TrashUnits > 0 || OverrideHidden; }
    }
}

namespace Sims3.Gameplay.Objects.Lighting
{
    public class LightGameObject : GameObject
    {
        private bool mOn;
        public bool UserControlled { get; private set; }
        public bool IsLightOn() { return mOn; }
        public void SwitchLight(bool on, bool userControlled) { mOn = on; UserControlled = userControlled; }
    }
}

namespace Sims3.Gameplay.ActiveCareer.ActiveCareers
{
    using Sims3.Gameplay.ActorSystems;

    /// <summary>The ghost hunter career: its uniforms, the banishing fight and its tuning.</summary>
    public class GhostHunter : Occupation
    {
        public static ReactionBroadcasterParams kReactionParametersPossessedObject = new ReactionBroadcasterParams();

        public interface IGhostHunterFightInteraction
        {
            bool HasOutcomeBeenDetermined { get; }
            bool IsGhostHunterWinner { get; }
        }

        public static int GetSkillLevelParameterForJazzGraph(Sim sim) { GhostHunter job = sim == null ? null : sim.Occupation as GhostHunter; return job == null ? 0 : job.Level; }

        /// <summary>The uniform of a career level (level 1 to the highest).</summary>
        public bool TryGetUniformForLevel(out SimOutfit outfit, int level)
        {
            outfit = null;
            if (level < 1 || level > HighestLevel) return false;
            outfit = new SimOutfit(new ResourceKey(ResourceUtils.HashString64("GhostHunterUniform" + level), 0x025ED6F4U, 0U));
            return true;
        }

        public void ApplyOccupationUniform(SimOutfit outfit)
        {
            if (outfit == null || OwnerDescription == null) return;
            OwnerDescription.RemoveOutfits(OutfitCategories.Career, true);
            OwnerDescription.AddOutfit(outfit, OutfitCategories.Career, true);
        }

        public static class BanishWithGhostGun
        {
            public static float kFailureChanceAtMin = 0.5f, kFailureChanceAtMax = 0.1f, kFailureChanceUnluckyMultiplier = 1.5f, kFailureChanceLoserMultiplier = 1.25f, kTimeToSuctionGhost = 10f;
        }

        public static class ScanForGhosts { public static float kTimeToScan = 15f; }

        public static class AngryHaunt
        {
            public static bool IsObjectHauntable(GameObject o) { return o != null && !o.HasBeenDestroyed && o.InWorld && !(o is Sim) && o.LotCurrent != null; }
        }

        public static class GhostHunterJob
        {
            public static void OnPanicStart(Sim sim, ReactionBroadcaster broadcaster) { if (sim != null && !sim.SimDescription.IsDead) sim.AddExitReason(ExitReason.CanceledByScript); }
            public static void OnPanicEnd(Sim sim, ReactionBroadcaster broadcaster) { if (sim != null) sim.RemoveExitReason(ExitReason.CanceledByScript); }
            public static ReactionBroadcaster CreateFightBroadcaster(Sim hunter) { return new ReactionBroadcaster(hunter, kReactionParametersPossessedObject, OnPanicStart, OnPanicEnd); }
        }

        /// <summary>The ghost's side of the banishing: it goes to its place by the hunter and stays until the hunter is done.</summary>
        public class BeBanishedWithGhostGun : Interaction<Sim, Sim>
        {
            public class Definition : InteractionDefinition<Sim, Sim, BeBanishedWithGhostGun>
            {
                public SocialJigTwoPerson Jig;
                public Definition(SocialJigTwoPerson jig) { Jig = jig; }
            }

            public override bool Run()
            {
                Definition definition = InteractionDefinition as Definition;
                if (definition != null && definition.Jig != null) Actor.SetPosition(definition.Jig.GetPositionOfSlot((Slot)2));
                Actor.SynchronizationLevel = Sim.SyncLevel.Routed;
                InteractionInstance hunter = LinkedInteractionInstance;
                while (hunter != null && !LinkedFinished && !hunter.Cancelled && Target.InteractionQueue.IsRunning(hunter, false)) if (!DoTimedLoop(1f)) return false;
                return true;
            }
        }
    }
}

namespace Sims3.Gameplay.Core
{
    /// <summary>A sim goes to a lot (onto it, a third of the way in from the edge it comes from).</summary>
    public class VisitLot : Interaction<Sim, Lot>
    {
        public bool IgnoreOutdoorHosts;
        public class Definition : InteractionDefinition<Sim, Lot, VisitLot> { }
        public override bool Run() { return Target != null && Actor.RouteToObjectRadius(Target, System.Math.Min(Target.Width, Target.Depth) / 3f) && Actor.LotCurrent == Target; }
    }

    public class VisitLotWith : VisitLot
    {
        public class VisitWithDefinition : InteractionDefinition<Sim, Lot, VisitLotWith>
        {
            public bool bRingDoorbell = true, mShouldTestTimeOfLastVisit = true;
            public override bool Test(Sim actor, Lot target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target != null && actor.LotCurrent != target; }
        }
    }
}
