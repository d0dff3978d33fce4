// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Outdoors: the ground and its weather games (puddles, snow, igloos, skating, snowball fights), leaves and weeds,
// fire pits and fireplaces, ponds, pools and swimming.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Seasons;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.StandIn
{
    /// <summary>A game interaction at a spot of the ground (the point clicked) or at an object: the actor goes there and does it a while.</summary>
    public abstract class SpotJob : ObjectJob<GameObject>
    {
        internal Vector3 mSpot = Vector3.Invalid;

        public override void Init(ref InteractionInstanceParameters parameters) { base.Init(ref parameters); mSpot = SpotOf(ref parameters); }

        internal static Vector3 SpotOf(ref InteractionInstanceParameters parameters)
        {
            if (parameters.Hit.mType != GameObjectHitType.None) return parameters.Hit.mPoint;
            IGameObject target = parameters.Target;
            return target == null || target is Terrain || target is Sim ? Vector3.Invalid : target.Position;
        }

        internal bool GoToSpot()
        {
            if (mSpot == Vector3.Invalid) return Target != null && !(Target is Terrain) && Actor.RouteToObjectRadius(Target, 1f);
            // The actor is put on the spot at once instead of walking or routing there as a sim
            // does in the game; GoHere then only lets time pass by the distance covered.
            Actor.SetPosition(mSpot);
            return true;
        }

        public override bool Run()
        {
            if (!GoToSpot()) return false;
            if (Target is Terrain) return DoTimedLoop(Minutes);
            return Use(Target, Minutes);
        }

        internal static bool Outdoors(Vector3 p) { return p != Vector3.Invalid && World.IsPositionOutside(p) && (World.GetTerrainType(p) & TerrainType.Water) == TerrainType.None; }
        internal static bool Snowy(Vector3 p) { return SeasonsManager.CurrentSnowLevel != SnowLevel.None && Outdoors(p); }
        internal static bool Raining() { PrecipitationIntensity intensity; return SeasonsManager.IsRaining(out intensity); }
    }

    /// <summary>The definition of a spot interaction: its test looks at the actor, the target and the spot.</summary>
    public sealed class SpotDefinition<TJob> : InteractionDefinition<Sim, GameObject, TJob> where TJob : InteractionInstance, new()
    {
        private readonly Func<Sim, GameObject, Vector3, bool> mTest;
        public SpotDefinition(Func<Sim, GameObject, Vector3, bool> test) { mTest = test; }

        public override InteractionTestResult Test(ref InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
        {
            InteractionTestResult result = base.Test(ref parameters, ref greyedOutTooltipCallback);
            if (result != InteractionTestResult.Pass || mTest == null) return result;
            return mTest(parameters.Actor as Sim, parameters.Target as GameObject, SpotJob.SpotOf(ref parameters)) ? InteractionTestResult.Pass : InteractionTestResult.Def_TestFailed;
        }
    }
}

namespace Sims3.Gameplay.Core
{
    /// <summary>The ground of the world: the target of what sims do at a spot.</summary>
    public class Terrain : GameObject
    {
        public static readonly Terrain Singleton = new Terrain();
        public Terrain() { GameWorld.Objects.Remove(this); InWorld = true; }

        public class GoHere : SpotJob
        {
            public enum DestinationType { Free, Water }
            public static InteractionDefinition SameLotSingleton = new SpotDefinition<GoHere>((a, t, p) => p != Vector3.Invalid && LotManager.GetLotAtPoint(p) == a.LotCurrent);
            public Sim.WalkStyle mWalkStyle = Sim.WalkStyle.Walk;
            public DestinationType mDestinationType;

            public void SetDestination(Vector3 point, DestinationType type) { mSpot = point; mDestinationType = type; }
            public void RequestWalkStyle(Sim.WalkStyle style) { mWalkStyle = style; }
            /// <summary>The sim walks to the spot: the walk takes a game minute for each 5 m (at least one).</summary>
            public override bool Run() { Vector3 from = Actor.Position; return GoToSpot() && DoTimedLoop(Math.Max(1f, (Actor.Position - from).Length() / 5f)); }
        }

        /// <summary>Splashing in the puddles that rain leaves on the ground.</summary>
        public class SplashInPuddle : SpotJob
        {
            public static InteractionDefinition Singleton = new SpotDefinition<SplashInPuddle>((a, t, p) => Raining() && Outdoors(p));
            internal override float Minutes { get { return 20f; } }
            public void SetDestination(Vector3 point) { mSpot = point; }

            /// <summary>The puddle tiles of a lot near a point: its outdoor tiles within 10 m while it rains.</summary>
            public Vector3[] GetValidTiles(ulong lotId, Vector3 near)
            {
                Lot lot = LotManager.GetLot(lotId);
                List<Vector3> tiles = new List<Vector3>();
                if (lot == null || !Raining()) return tiles.ToArray();
                for (float x = lot.Corner.x + 0.5f; x < lot.Corner.x + lot.Width; x += 1f)
                    for (float z = lot.Corner.z + 0.5f; z < lot.Corner.z + lot.Depth; z += 1f)
                    {
                        Vector3 p = new Vector3(x, World.GetTerrainHeight(x, z), z);
                        if ((p - near).LengthSqr() <= 100f && Outdoors(p)) tiles.Add(p);
                    }
                return tiles.ToArray();
            }
        }

        /// <summary>Building an igloo in the snow.</summary>
        public class MakeIgloo : SpotJob
        {
            public static InteractionDefinition Singleton = new SpotDefinition<MakeIgloo>((a, t, p) => (t is Igloo) || Snowy(p));
            public GameObject mIgloo;
            internal override float Minutes { get { return 60f; } }

            public bool CreateAndPlaceIgloo()
            {
                if (mSpot == Vector3.Invalid || !Snowy(mSpot)) return false;
                mIgloo = new Igloo();
                mIgloo.SetPosition(mSpot);
                return mIgloo.AddToWorld();
            }

            public override bool Run()
            {
                if (mIgloo == null) mIgloo = Target as Igloo;
                if (mIgloo == null && !CreateAndPlaceIgloo()) return false;
                return Use(mIgloo, Minutes);
            }
        }
    }
}

namespace Sims3.Gameplay.Objects.Environment
{
    public class Igloo : GameObject, IIgloo { }

    public class Snowman : GameObject
    {
        public enum SnowmanType { Baby, Adult }
        public SnowmanType mType;

        public class MakeSnowman : SpotJob
        {
            public bool IsHelper, PushedFromSocial;

            public class Definition : InteractionDefinition<Sim, GameObject, MakeSnowman>
            {
                public SnowmanType Type;
                public Definition(SnowmanType type, bool isHelper, bool fromSocial) { Type = type; }
                public override InteractionTestResult Test(ref InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    InteractionTestResult result = base.Test(ref parameters, ref greyedOutTooltipCallback);
                    return result != InteractionTestResult.Pass || parameters.Target is Snowman || SpotJob.Snowy(SpotJob.SpotOf(ref parameters)) ? result : InteractionTestResult.Def_TestFailed;
                }
            }

            public static bool CreateAndPlaceSnowman(SnowmanType type, Vector3 position, Vector3 forward, out Snowman snowman, bool lucky)
            {
                snowman = null;
                if (!SpotJob.Snowy(position)) return false;
                snowman = new Snowman { mType = type };
                snowman.SetPosition(position);
                snowman.SetForward(forward);
                return snowman.AddToWorld();
            }

            /// <summary>Builds the snowman at the target (a helper only helps with one being built); a new one is made at the spot.</summary>
            public override bool Run()
            {
                Snowman snowman = Target as Snowman;
                if (snowman == null && (IsHelper || !CreateAndPlaceSnowman(((Definition)InteractionDefinition).Type, mSpot, Actor.ForwardVector, out snowman, false))) return false;
                return Use(snowman, 45f);
            }
        }
    }

    /// <summary>The imprint a sim leaves lying in the snow.</summary>
    public class SnowAngel : GameObject
    {
        public class MakeSnowAngel : SpotJob
        {
            public static InteractionDefinition Singleton = new SpotDefinition<MakeSnowAngel>((a, t, p) => Snowy(p));
            internal override float Minutes { get { return 10f; } }

            public override bool Run()
            {
                if (!GoToSpot() || !DoTimedLoop(Minutes)) return false;
                SnowAngel angel = new SnowAngel();
                angel.SetPosition(Actor.Position);
                return angel.AddToWorld();
            }
        }
    }

    /// <summary>Leaves fallen on a lot (World.SetLeaves) and raking them away.</summary>
    public class LeafPile : GameObject
    {
        public static int kRakeTime = 20;

        public class Rake : SpotJob
        {
            public GameObject mJig;
            public ObjectGuid mRakeGuid;
            public ulong mCurrentPuddleLotID;
            public LotLocation mCurrentPuddleLotLoc = LotLocation.Invalid;
            public GameObjectHit Hit;

            public override void Init(ref InteractionInstanceParameters parameters) { base.Init(ref parameters); Hit = parameters.Hit; }

            public bool CreateAndPlaceJig()
            {
                Vector3 at = Hit.mType != GameObjectHitType.None ? Hit.mPoint : mSpot;
                if (at == Vector3.Invalid) at = Actor.Position;
                mCurrentPuddleLotID = World.GetLotLocation(at, ref mCurrentPuddleLotLoc, eRoomDefinition.LightBlocking);
                return TryPlaceJig(at);
            }

            public bool TryPlaceJig(Vector3 position)
            {
                if (position == Vector3.Invalid) return false;
                if (mJig == null || mJig.HasBeenDestroyed) mJig = new GameObject();
                mJig.SetPosition(position);
                return mJig.AddToWorld();
            }

            /// <summary>Rakes the leaves of the tiles around the current one.</summary>
            public void RemoveLeavesFromArea()
            {
                if (mCurrentPuddleLotID == 0UL || mCurrentPuddleLotLoc == LotLocation.Invalid) return;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        World.SetLeaves(mCurrentPuddleLotID, new LotLocation(mCurrentPuddleLotLoc.mX + dx, mCurrentPuddleLotLoc.mZ + dz, mCurrentPuddleLotLoc.mLevel, 0), false);
            }

            public override bool Run()
            {
                if (!CreateAndPlaceJig() || !Actor.RouteToObjectRadius(mJig, 0.5f) || !DoTimedLoop(kRakeTime)) return false;
                RemoveLeavesFromArea();
                EventTracker.SendEvent(EventTypeId.kRakedLeaves, Actor);
                return true;
            }

            public override void Cleanup()
            {
                if (mJig != null && !mJig.HasBeenDestroyed) mJig.Destroy();
                GameObject rake = GameObject.GetObject(mRakeGuid);
                if (rake != null) rake.Destroy();
            }
        }
    }

    /// <summary>A fire pit: lit or not, with the chairs set around it.</summary>
    public class FirePit : Sims3.Gameplay.Objects.Fireplaces.Fireplace
    {
        public class Chair : GameObject, Sims3.Gameplay.Objects.Seating.ISittable
        {
            public Sims3.Gameplay.Objects.Seating.PartComponent PartComponent { get; } = new Sims3.Gameplay.Objects.Seating.PartComponent(1);
        }

        public List<GameObject> mFreeChairsReserved = new List<GameObject>();
        public bool BeingPutOut { get; set; }
        public bool BeingCleaned { get; set; }
        public bool Placed { get { return InWorld; } }
        public bool CanLight { get { return !IsLit && Placed; } }

        public IEnumerable<GameObject> GetChairs() { return GameWorld.Objects.Where(o => o.Parent == this && !o.HasBeenDestroyed).ToList(); }
        public bool HasRoomForAnotherChair() { return GetChairs().Count() < 6; }
        public void ReserveChair(GameObject chair) { if (!mFreeChairsReserved.Contains(chair)) mFreeChairsReserved.Add(chair); }
        public void UnreserveChair(GameObject chair) { mFreeChairsReserved.Remove(chair); }

        /// <summary>A new chair in the ring around the pit (six places, 1.5 m out).</summary>
        public GameObject AddFreeChair()
        {
            if (!HasRoomForAnotherChair()) return null;
            int index = GetChairs().Count();
            double angle = index * Math.PI / 3d;
            Chair chair = new Chair { Parent = this };
            chair.SetPosition(Position + new Vector3(1.5f * (float)Math.Cos(angle), 0f, 1.5f * (float)Math.Sin(angle)));
            chair.SetForward((Position - chair.Position).Normalize());
            chair.AddToWorld();
            return chair;
        }

        public class LightFirePit : ObjectJob<FirePit>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, FirePit, LightFirePit>
            {
                public override bool Test(Sim actor, FirePit target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.CanLight; }
            }
            public override bool Run() { if (!Use(Target, 5f)) return false; Target.IsLit = true; return true; }
        }

        /// <summary>Takes a free chair by the pit (setting one up if needed) and sits on it.</summary>
        public class CreateChairAndSit : ObjectJob<FirePit>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, FirePit, CreateChairAndSit>
            {
                public override bool Test(Sim actor, FirePit target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    return target.Placed && (target.HasRoomForAnotherChair() || target.GetChairs().Any(c => !c.InUse && !target.mFreeChairsReserved.Contains(c)));
                }
            }
            public override bool Run()
            {
                GameObject chair = Target.GetChairs().FirstOrDefault(c => !c.InUse && !Target.mFreeChairsReserved.Contains(c) && c.GetReferrersUsersAndContainedActors().Count == 0) ?? Target.AddFreeChair();
                return chair != null && Sims3.Gameplay.InteractionsShared.Sit.SitOn(Actor, chair, chair.Position);
            }
        }
    }

    /// <summary>Sitting on a chair by a fire pit.</summary>
    public class FirePitPosture : Posture
    {
        public FirePit FirePit { get; private set; }
        public FirePitPosture(FirePit pit, IGameObject chair) { FirePit = pit; Container = chair; }
    }
}

namespace Sims3.Gameplay.Objects.Fireplaces
{
    public class Fireplace : GameObject
    {
        public bool IsLit { get; set; }

        public class LightFire : ObjectJob<Fireplace>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Fireplace, LightFire>
            {
                public override bool Test(Sim actor, Fireplace target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld && !target.IsLit; }
            }
            public override bool Run() { if (!Use(Target, 5f)) return false; Target.IsLit = true; return true; }
        }
    }
}

namespace Sims3.Gameplay.Objects.Gardening
{
    /// <summary>Weeds growing on a lot: pulling them takes a few minutes and they are gone.</summary>
    public class Weeds : GameObject
    {
        public Weeds() { AddInteraction(Weed.Singleton); }

        public class Weed : ObjectJob<Weeds>
        {
            public static float kSimMinutesToWeed = 10f;
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Weeds, Weed>
            {
                public override bool Test(Sim actor, Weeds target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld; }
            }
            public override bool Run()
            {
                if (!Plant.DoPlantRouteAndCheckInUse(Actor, Target) || !Use(Target, kSimMinutesToWeed)) return false;
                Target.Destroy();
                return true;
            }
        }
    }

    public static class Plant
    {
        /// <summary>The sim goes to the plant; false if somebody else is already tending it.</summary>
        public static bool DoPlantRouteAndCheckInUse(Sim actor, GameObject plant)
        {
            if (actor == null || plant == null || plant.HasBeenDestroyed) return false;
            actor.RouteToObjectRadius(plant, 0.75f);
            return !plant.InUse || plant.IsActorUsingMe(actor);
        }
    }
}

namespace Sims3.Gameplay.Objects
{
    /// <summary>Ice that sims skate on: a rink or a frozen pond.</summary>
    public interface ISkatableObject
    {
        bool IsIceRink { get; }
        int MaxSkatersTotal { get; }
        Dictionary<ulong, Sim> Skaters { get; }
    }

    /// <summary>An ice rink: who is skating on it.</summary>
    public class SkatingRink : GameObject, ISkatableObject
    {
        public Dictionary<ulong, Sim> Skaters { get; } = new Dictionary<ulong, Sim>();
        public virtual bool IsIceRink { get { return true; } }
        public int MaxSkatersTotal { get { return 8; } }
        public int GetTotalNumberOfSkaters() { return Skaters.Count; }

        /// <summary>Skating on a rink or on frozen pond ice for an hour.</summary>
        public class Skate : SpotJob
        {
            public static InteractionDefinition Singleton = new SpotDefinition<Skate>((a, t, p) => t is ISkatableObject && ((ISkatableObject)t).IsIceRink && ((ISkatableObject)t).Skaters.Count < ((ISkatableObject)t).MaxSkatersTotal);
            public GameObjectHit PondTerrainHit;
            internal override float Minutes { get { return 60f; } }

            public override bool Run()
            {
                ISkatableObject ice = Target as ISkatableObject;
                if (ice == null || !ice.IsIceRink || !GoToSpot()) return false;
                ice.Skaters[Actor.SimDescriptionId] = Actor;
                try { return DoTimedLoop(Minutes); }
                finally { ice.Skaters.Remove(Actor.SimDescriptionId); }
            }
        }
    }

    /// <summary>A snowball (or water balloon) fight: its area, the players, and the fight that goes on while two play.</summary>
    public class SnowWaterFight : GameObject
    {
        public enum BallFightType { Snow, Water, Intro }

        private BallFightType mType;
        internal bool mFought;
        public List<Sim> PlayerSlots = new List<Sim>();
        public BallFightType CurrBallFightType { get { return PlayerSlots.Count < 2 ? BallFightType.Intro : mType; } }
        public bool IsGameOver { get { return !PairGame<SnowWaterFight>.Playing(this); } }
        public bool IsSimAlreadyPlaying(Sim sim) { return PlayerSlots.Contains(sim); }

        public static SnowWaterFight CreateAndPlaceFightArea(Vector3 position, BallFightType type)
        {
            SnowWaterFight area = new SnowWaterFight { mType = type };
            area.SetPosition(position);
            area.AddToWorld();
            return area;
        }

        public class PlayWith : SnowWaterFightWait
        {
            public class Definition : InteractionDefinition<Sim, GameObject, PlayWith>
            {
                public BallFightType Type;
                public Definition(BallFightType type) { Type = type; }
                public bool CanPlay(Sim actor, Sim target)
                {
                    return actor != null && target != null && actor != target && actor.SimDescription.ChildOrAbove && target.SimDescription.ChildOrAbove && (Type != BallFightType.Snow || SeasonsManager.CurrentSnowLevel != SnowLevel.None);
                }
                public override InteractionTestResult Test(ref InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    InteractionTestResult result = base.Test(ref parameters, ref greyedOutTooltipCallback);
                    Sim actor = parameters.Actor as Sim;
                    bool ok = actor.SimDescription.ChildOrAbove && (parameters.Target is SnowWaterFight || Type != BallFightType.Snow || SpotJob.Snowy(SpotJob.SpotOf(ref parameters)));
                    return result != InteractionTestResult.Pass || ok ? result : InteractionTestResult.Def_TestFailed;
                }
            }
        }

        /// <summary>Joins the fight, waits (half an hour at most) for a second player, then fights until it is over (an hour).</summary>
        public class SnowWaterFightWait : PairGame<SnowWaterFight>
        {
            public static InteractionDefinition JoinSingleton = new JobDefinition<SnowWaterFightWait>();

            public override bool Run()
            {
                if (Target == null || Target.HasBeenDestroyed) return false;
                if (!Target.PlayerSlots.Contains(Actor)) Target.PlayerSlots.Add(Actor);
                for (int minutes = 0; !Target.mFought && Target.PlayerSlots.Count < 2; minutes++) if (minutes >= 30 || !DoTimedLoop(1f)) return false;
                if (!Target.mFought) { Target.mFought = true; StartGame(); }
                return PlayUntilOver();
            }

            public override void Cleanup()
            {
                if (Target == null) return;
                Target.PlayerSlots.Remove(Actor);
                if (Target.PlayerSlots.Count == 0 && Target.IsGameOver && !Target.HasBeenDestroyed) Target.Destroy();
            }
        }

        public class SnowWaterFightThrow : SnowWaterFightWait { }
        public class SnowWaterFightCatch : SnowWaterFightWait { }
    }
}

namespace Sims3.Gameplay.Pools
{
    public interface ISwimLocation { }

    public interface IPond
    {
        SkatableTerrain GetSkatableTerrainForActor(Sim actor, Vector3 point, bool create);
    }

    /// <summary>The ice of a frozen pond where sims skate.</summary>
    public class SkatableTerrain : SkatingRink
    {
        public override bool IsIceRink { get { return PondManager.ArePondsFrozen(); } }
    }

    public abstract class PondBase : IPond
    {
        private SkatableTerrain mIce;
        public SkatableTerrain GetSkatableTerrainForActor(Sim actor, Vector3 point, bool create)
        {
            if ((mIce == null || mIce.HasBeenDestroyed) && create && PondManager.ArePondsFrozen())
            {
                mIce = new SkatableTerrain();
                mIce.SetPosition(point);
                mIce.AddToWorld();
            }
            return mIce;
        }
    }

    public class WorldPond : PondBase, ISwimLocation { public uint mWorldPondId; }
    public class LotPond : PondBase { public uint mPondId; public Lot LotCurrent { get; internal set; } }

    /// <summary>The ponds of the world (the world file's water); frozen in winter.</summary>
    public static class PondManager
    {
        private static readonly Dictionary<GameTerrain.WaterBody, object> sPonds = new Dictionary<GameTerrain.WaterBody, object>();

        public static bool ArePondsFrozen() { return SeasonsManager.CurrentSeason == Season.Winter; }
        public static bool ArePondsLiquid() { return !ArePondsFrozen(); }

        public static IPond GetPondAtPoint(Vector3 point) { GameTerrain.WaterBody water = GameTerrain.WaterAt(point); return water == null || water.IsOcean ? null : LocationOf(water) as IPond; }

        internal static object LocationOf(GameTerrain.WaterBody water)
        {
            object location;
            if (water == null) return null;
            if (!sPonds.TryGetValue(water, out location))
                sPonds[water] = location = water.IsOcean ? new Ocean.OceanLocation() : water.LotId == 0UL ? (object)new WorldPond { mWorldPondId = water.PondId } : new LotPond { mPondId = water.PondId, LotCurrent = LotManager.GetLot(water.LotId) };
            return location;
        }

        /// <summary>Skating on the ice of a frozen pond, at the spot clicked.</summary>
        public class IceSkateHere : SkatingRink.Skate
        {
            public static new InteractionDefinition Singleton = new SpotDefinition<IceSkateHere>((a, t, p) => ArePondsFrozen() && GetPondAtPoint(p) != null);
            public override bool Run()
            {
                IPond pond = GetPondAtPoint(mSpot);
                SkatableTerrain ice = pond == null ? null : pond.GetSkatableTerrainForActor(Actor, mSpot, true);
                if (ice == null || !GoToSpot()) return false;
                ice.Skaters[Actor.SimDescriptionId] = Actor;
                try { return DoTimedLoop(Minutes); }
                finally { ice.Skaters.Remove(Actor.SimDescriptionId); }
            }
        }
    }

    /// <summary>A swimming pool (a 4 m by 8 m basin around its position).</summary>
    public class Pool : GameObject, ISwimLocation
    {
        internal bool Contains(Vector3 p) { return Math.Abs(p.x - Position.x) <= 2f && Math.Abs(p.z - Position.z) <= 4f; }

        public static Pool GetPoolNearestPoint(Vector3 point)
        {
            return Sims3.Gameplay.Queries.GetObjects<Pool>().OrderBy(p => (p.Position - point).LengthSqr()).FirstOrDefault();
        }

        /// <summary>The point of the nearest pool's water surface closest to the point.</summary>
        public static Vector3 GetPoolSurfacePoint(ref Vector3 point)
        {
            Pool pool = GetPoolNearestPoint(point);
            if (pool == null) return point;
            return new Vector3(Math.Max(pool.Position.x - 2f, Math.Min(pool.Position.x + 2f, point.x)), pool.Position.y, Math.Max(pool.Position.z - 4f, Math.Min(pool.Position.z + 4f, point.z)));
        }
    }

    /// <summary>Swimming: in a pool (its container) or in open water (the sea or a world pond).</summary>
    public class SwimmingInPool : Posture
    {
        public bool ContainerIsOcean { get; private set; }
        public ISwimLocation ContainerPool { get; private set; }
        public SwimmingInPool(ISwimLocation water, bool ocean) { ContainerPool = water; ContainerIsOcean = ocean; Container = water as Pool; }
    }

    /// <summary>Goes into the water at the spot: a pool or open water that is not frozen.</summary>
    public class SwimHere : Terrain.GoHere
    {
        public static InteractionDefinition Singleton = new Definition();
        public string mInteractionQueueNameKey;

        public class Definition : InteractionDefinition<Sim, GameObject, SwimHere>
        {
            public string GetInteractionNameKey(ref InteractionInstanceParameters parameters) { return "Gameplay/Objects/Pools/SwimHere:InteractionName"; }
            public override InteractionTestResult Test(ref InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                InteractionTestResult result = base.Test(ref parameters, ref greyedOutTooltipCallback);
                return result != InteractionTestResult.Pass || WaterAt(SpotJob.SpotOf(ref parameters)) != null ? result : InteractionTestResult.Def_TestFailed;
            }
        }

        internal static ISwimLocation WaterAt(Vector3 p)
        {
            if (p == Vector3.Invalid) return null;
            Pool pool = Sims3.Gameplay.Queries.GetObjects<Pool>().FirstOrDefault(q => q.Contains(p));
            if (pool != null) return pool;
            GameTerrain.WaterBody water = GameTerrain.WaterAt(p);
            return water == null || (!water.IsOcean && PondManager.ArePondsFrozen()) ? null : PondManager.LocationOf(water) as ISwimLocation;
        }

        public override bool Run()
        {
            ISwimLocation water = WaterAt(mSpot);
            if (water == null || !GoToSpot()) return false;
            Actor.Posture = new SwimmingInPool(water, water is Ocean.OceanLocation);
            return DoTimedLoop(1f);
        }
    }

    /// <summary>Swims around for a while, then gets out of the water.</summary>
    public class SwimAround : ObjectJob<GameObject>
    {
        public static InteractionDefinition Singleton = new Definition();
        public class Definition : InteractionDefinition<Sim, GameObject, SwimAround>
        {
            public override bool Test(Sim actor, GameObject target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return actor.Posture is SwimmingInPool; }
        }
        public override bool Run() { return Actor.Posture is SwimmingInPool && DoTimedLoop(Minutes); }
        public override void Cleanup() { if (Actor != null && Actor.Posture is SwimmingInPool) Actor.Posture = new Posture(); }
    }

    public class SwimAroundInOcean : SwimAround
    {
        public new class Definition : InteractionDefinition<Sim, GameObject, SwimAroundInOcean>
        {
            public override bool Test(Sim actor, GameObject target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { SwimmingInPool swim = actor.Posture as SwimmingInPool; return swim != null && swim.ContainerIsOcean; }
        }
    }
}

namespace Sims3.Gameplay.Pools.Ocean
{
    public sealed class OceanLocation : ISwimLocation { }

    public static class PondAndOceanRoutingPosture
    {
        /// <summary>The open water at a point: the sea or a world pond (lot ponds are too small to swim in).</summary>
        public static ISwimLocation GetOceanOrWorldPondAtPosition(Vector3 point)
        {
            GameTerrain.WaterBody water = GameTerrain.WaterAt(point);
            return water == null || (!water.IsOcean && water.LotId != 0UL) ? null : PondManager.LocationOf(water) as ISwimLocation;
        }
    }
}
