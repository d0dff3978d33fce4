// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The world's ground: lot tiles (1 m), rooms and walls (room boxes), terrain and water, leaves; world events; routes.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interfaces;
using Sims3.StandIn;

namespace Sims3.SimIFace
{
    public enum eRoomDefinition { LightBlocking, RoomBlocking }

    [Flags]
    public enum FindGoodLocationBooleans
    {
        None = 0, Routable = 1, PreferEmptyTiles = 2, AllowOnSlopes = 4, AllowOffLot = 8, StayInRoom = 16, AllowInSea = 32,
        AllowOnStairTopAndBottomTiles = 64, TemporaryPlacement = 128, IgnoreSims = 0x4000
    }

    [Flags]
    public enum TerrainType { None = 0, Ground = 1, Water = 2, WaterForRain = 4, Pond = 8, Ocean = 16 }

    public struct PondInfo
    {
        public float mfWaterHeight;
        public bool mIsValid;
        public static readonly PondInfo Invalid = new PondInfo();
    }

    /// <summary>A tile of a lot: x and z counted in metres from the lot's corner.</summary>
    public struct LotLocation
    {
        public int mX, mZ, mLevel, mRoom;
        public LotLocation(int x, int z, int level, int room) { mX = x; mZ = z; mLevel = level; mRoom = room; }
        public static readonly LotLocation Invalid = new LotLocation(int.MinValue, int.MinValue, 0, 0);
        public static bool operator ==(LotLocation a, LotLocation b) { return a.mX == b.mX && a.mZ == b.mZ && a.mLevel == b.mLevel; }
        public static bool operator !=(LotLocation a, LotLocation b) { return !(a == b); }
        public override bool Equals(object o) { return o is LotLocation && (LotLocation)o == this; }
        public override int GetHashCode() { return mX * 7919 ^ mZ ^ mLevel << 24; }
        public override string ToString() { return "(" + mX + "," + mZ + "," + mLevel + ")"; }
    }

    public class World
    {
        public static bool sIsCompositing;
        public static EventHandler sOnWorldLoadFinishedEventHandler;
        public static EventHandler sOnWorldQuitEventHandler;
        public static EventHandler sOnLotAddedEventHandler;
        public static EventHandler sOnLotBoundsChangedEventHandler;
        public static EventHandler sOnObjectPlacedInLotEventHandler;
        public const uint FacingMaskUseCurrentOrientationOnly = 1u;

        public class OnObjectPlacedInLotEventArgs : EventArgs
        {
            public ObjectGuid ObjectId;
            public ulong LotId;
        }

        public delegate bool PlacementCheck(float x, float y, float z, float angle);

        public class FindGoodLocationParams
        {
            public Vector3 StartPosition;
            public FindGoodLocationBooleans BooleanConstraints;
            public int RequiredRoomID = -1;
            public uint FacingMask;
            public float MaximumSearchRadius = 10f;
            public PlacementCheck PlacementCheckFunc;
            public FindGoodLocationParams(Vector3 start) { StartPosition = start; }

            /// <summary>The nearest point to the start (0.5 m rings) that keeps the constraints: room, lot, free tile, the check.</summary>
            internal bool Search(GameObject placed, out Vector3 found)
            {
                Lot startLot = LotManager.GetLotAtPoint(StartPosition);
                int startRoom = startLot == null ? 0 : startLot.RoomAt(StartPosition);
                for (float r = 0f; r <= MaximumSearchRadius + 0.01f; r += 0.5f)
                {
                    int steps = r == 0f ? 1 : Math.Max(8, (int)(r * 12f));
                    for (int i = 0; i < steps; i++)
                    {
                        double a = 2.0 * Math.PI * i / steps;
                        Vector3 p = StartPosition + new Vector3((float)Math.Sin(a) * r, 0f, (float)Math.Cos(a) * r);
                        p.y = GetTerrainHeight(p.x, p.z);
                        Lot lot = LotManager.GetLotAtPoint(p);
                        int room = lot == null ? 0 : lot.RoomAt(p);
                        if ((BooleanConstraints & FindGoodLocationBooleans.AllowOffLot) == 0 && startLot != null && lot != startLot) continue;
                        if ((BooleanConstraints & FindGoodLocationBooleans.StayInRoom) != 0 && room != startRoom) continue;
                        if (RequiredRoomID >= 0 && room != RequiredRoomID) continue;
                        if ((GetTerrainType(p) & TerrainType.Water) != 0 && (BooleanConstraints & FindGoodLocationBooleans.AllowInSea) == 0) continue;
                        if ((BooleanConstraints & FindGoodLocationBooleans.PreferEmptyTiles) != 0 && GameWorld.Objects.Any(o => o != placed && o.InWorld && !o.HasBeenDestroyed && !(o is Lot) && (o.Position - p).LengthSqr() < 0.25f)) continue;
                        if (PlacementCheckFunc != null && !PlacementCheckFunc(p.x, p.y, p.z, 0f)) continue;
                        found = p;
                        return true;
                    }
                }
                found = StartPosition;
                return false;
            }
        }

        public struct RoomData { public int sizeInTileQuadrants; public int roomId; }
        public struct RoomInfo { public RoomData roomData; }

        private static Lot LotOf(ulong lotId) { return LotManager.GetLot(lotId); }

        /// <summary>
        /// Every point on a lot gets the height of the lot's corner and every point off a lot gets
        /// 0 in this stub, unlike the game, which reads the height of the terrain at that point.
        /// </summary>
        public static float GetTerrainHeight(float x, float z) { Lot lot = LotManager.GetLotAtPoint(new Vector3(x, 0f, z)); return lot == null ? 0f : lot.Corner.y; }
        /// <summary>
        /// The flag is ignored here, so both overloads give the same value.
        /// </summary>
        public static float GetTerrainHeight(float x, float z, bool includeLotHeight) { return GetTerrainHeight(x, z); }

        public static TerrainType GetTerrainType(Vector3 p)
        {
            GameTerrain.WaterBody w = GameTerrain.WaterAt(p);
            return w == null ? TerrainType.Ground : TerrainType.Water | (w.IsOcean ? TerrainType.Ocean : TerrainType.Pond);
        }

        public static bool IsPositionOutside(Vector3 p) { return GetRoomId(p) == 0; }
        public static int GetRoomId(Vector3 p) { Lot lot = LotManager.GetLotAtPoint(p); return lot == null ? 0 : lot.RoomAt(p); }

        public static short GetRoomId(ulong lotId, LotLocation loc, eRoomDefinition definition)
        {
            Vector3 p = Vector3.Zero;
            return GetWorldPositionOf(lotId, loc, ref p) ? (short)LotOf(lotId).RoomAt(p) : (short)0;
        }

        public static RoomInfo GetInformationAboutRoom(ulong lotId, int roomId)
        {
            Lot lot = LotOf(lotId);
            Lot.Room room = lot == null ? null : lot.Rooms.FirstOrDefault(r => r.Id == roomId);
            RoomInfo info = new RoomInfo();
            info.roomData.roomId = roomId;
            if (room != null) info.roomData.sizeInTileQuadrants = (int)Math.Round((room.X1 - room.X0) * (room.Z1 - room.Z0) * 4f);
            return info;
        }

        private static bool GetWorldPositionOf(ulong lotId, LotLocation loc, ref Vector3 p)
        {
            Lot lot = LotOf(lotId);
            if (lot == null || loc == LotLocation.Invalid) return false;
            p = new Vector3(lot.Corner.x + loc.mX + 0.5f, lot.Corner.y, lot.Corner.z + loc.mZ + 0.5f);
            return true;
        }

        public static void GetWorldPosition(ulong lotId, LotLocation loc, ref Vector3 position) { GetWorldPositionOf(lotId, loc, ref position); }

        public static ulong GetLotLocation(Vector3 p, ref LotLocation loc, eRoomDefinition definition)
        {
            Lot lot = LotManager.GetLotAtPoint(p);
            if (lot == null) { loc = LotLocation.Invalid; return 0UL; }
            // The level is always 0 and the room definition is ignored in this stub, whereas the
            // game reports the floor the point is on.
            loc = new LotLocation((int)Math.Floor(p.x - lot.Corner.x), (int)Math.Floor(p.z - lot.Corner.z), 0, lot.RoomAt(p));
            return lot.LotId;
        }

        public static ulong GetLotLocationAtFloor(Vector3 p, ref LotLocation loc) { return GetLotLocation(p, ref loc, eRoomDefinition.LightBlocking); }

        /// <summary>Walls stand where rooms meet: between tiles of different rooms (outside is room 0).</summary>
        public static bool WallExistsBetween(ulong lotId, LotLocation a, LotLocation b)
        {
            Vector3 pa = Vector3.Zero, pb = Vector3.Zero;
            return GetWorldPositionOf(lotId, a, ref pa) && GetWorldPositionOf(lotId, b, ref pb) && WallExistsBetweenPoints(lotId, pa, pb, eRoomDefinition.LightBlocking);
        }

        public static bool WallExistsBetweenPoints(ulong lotId, Vector3 a, Vector3 b, eRoomDefinition definition)
        {
            Lot lot = LotOf(lotId);
            return lot != null && (lot.RoomAt(a) != lot.RoomAt(b) || lot.Fences.Exists(f => f.Contains(a) != f.Contains(b)));
        }

        /// <summary>
        /// Empty in this stub; in the game this changes which floor of the lot is shown.
        /// </summary>
        public static void LotSetDisplayLevel(ulong lotId, int level) { }

        public static bool GetPondInfo(uint pondId, ulong lotId, ref PondInfo info)
        {
            GameTerrain.WaterBody w = GameTerrain.Waters.FirstOrDefault(b => !b.IsOcean && b.PondId == pondId && b.LotId == lotId);
            if (w == null) return false;
            info.mfWaterHeight = w.Height;
            info.mIsValid = true;
            return true;
        }

        public static bool GetNearestSwimmingPoint(Vector3 from, ref Vector3 entry, ref Vector3 point)
        {
            GameTerrain.WaterBody best = null;
            Vector3 bestPoint = from;
            foreach (GameTerrain.WaterBody w in GameTerrain.Waters)
            {
                Vector3 p = w.Nearest(from);
                if (best == null || (p - from).LengthSqr() < (bestPoint - from).LengthSqr()) { best = w; bestPoint = p; }
            }
            if (best == null) return false;
            entry = bestPoint;
            point = bestPoint;
            return true;
        }

        public static bool ArePointsInSameBodyOfWater(Vector3 a, Vector3 b)
        {
            GameTerrain.WaterBody w = GameTerrain.WaterAt(a);
            return w != null && w == GameTerrain.WaterAt(b);
        }

        public static LotLocation[] GetLeavesTiles(ulong lotId, LotLocation near)
        {
            HashSet<LotLocation> tiles;
            return GameTerrain.Leaves.TryGetValue(lotId, out tiles) ? tiles.ToArray() : new LotLocation[0];
        }

        public static void SetLeaves(ulong lotId, LotLocation loc, bool hasLeaves)
        {
            HashSet<LotLocation> tiles;
            if (!GameTerrain.Leaves.TryGetValue(lotId, out tiles)) GameTerrain.Leaves[lotId] = tiles = new HashSet<LotLocation>();
            if (hasLeaves) tiles.Add(new LotLocation(loc.mX, loc.mZ, loc.mLevel, 0)); else tiles.Remove(loc);
        }

        /// <summary>Resources that exist: installed content and the pictures made during play.</summary>
        public static bool ResourceExists(ResourceKey key) { return key != ResourceKey.kInvalidResourceKey && GameWorld.InstalledContent.Contains(key.InstanceId); }

        public static void SetIsPaintingTextureInUse(ResourceKey key, bool inUse, bool unused)
        {
            if (inUse) GameTerrain.TexturesInUse.Add(key); else GameTerrain.TexturesInUse.Remove(key);
        }

        /// <summary>
        /// This call and the two below only record the value by object id in GameTerrain; nothing
        /// shown changes, unlike in the game.
        /// </summary>
        public static void ObjectSetPainting(ObjectGuid id, ResourceKey key, uint size) { GameTerrain.Paintings[id] = key; }
        public static void ObjectSetHiddenFlags(ObjectGuid id, uint flags) { GameTerrain.HiddenFlags[id] = flags; }
        public static void ObjectSetGhostState(ObjectGuid id, uint state, uint unused) { GameTerrain.GhostStates[id] = state; }
        /// <summary>
        /// Empty in this stub; in the game this updates the object's sound material.
        /// </summary>
        public static void OnObjectSoundMaterialUpdated(ObjectGuid id, uint index, uint soundMaterial) { }
    }

    public enum RoutePlanResultType { RoutePlannerResult_Failure, RoutePlannerResult_Success }

    public struct RoutePlanResult
    {
        public RoutePlanResultType mType;
        public Vector3 mDestination;
        public bool Succeeded() { return mType == RoutePlanResultType.RoutePlannerResult_Success; }
    }

    public enum RouteDistancePreference { PreferNearestToRouteOrigin, PreferFurthestFromRouteOrigin, NoPreference }

    /// <summary>A route for a follower: planning makes a straight path from where it stands; the route callback may veto it.</summary>
    public class Route
    {
        public delegate void PostPlanDelegate(Route route, string planType, string resultText);
        public static PostPlanDelegate PostPlanCallback;

        public enum RouteOption : long { None = 0 }

        public class RouteFollower
        {
            public IGameObject Target { get; private set; }
            public RouteFollower(IGameObject target) { Target = target; }
        }

        private readonly Dictionary<RouteOption, bool> mOptions = new Dictionary<RouteOption, bool>();
        private Vector3 mStart;
        private bool mHasPath;

        public Route(IGameObject follower) { Follower = follower == null ? null : new RouteFollower(follower); }

        public RouteFollower Follower { get; private set; }
        public RoutePlanResult PlanResult { get; set; }

        /// <summary>
        /// Options are stored, but Plan never reads them, so they do not change a route here,
        /// unlike in the game's planner.
        /// </summary>
        public void SetOption(RouteOption option, bool value) { mOptions[option] = value; }
        public void ClearPaths() { mHasPath = false; PlanResult = new RoutePlanResult(); }

        public RoutePlanResult PlanToPointFromPoint(Vector3 from, Vector3 to) { return Plan("PlanToPointFromPoint", from, to); }
        public RoutePlanResult PlanToPoint(Vector3 to) { return Plan("PlanToPoint", Follower == null ? to : Follower.Target.Position, to); }
        public RoutePlanResult PlanToMatrix(ref Matrix44 m) { return PlanToPoint(new Vector3(m.pos)); }

        /// <summary>
        /// Walls, objects and water are not considered here: any finite target that is not
        /// OutOfWorld or Invalid succeeds, whereas the game's planner fails when no path reaches
        /// the target.
        /// </summary>
        private RoutePlanResult Plan(string kind, Vector3 from, Vector3 to)
        {
            bool ok = !float.IsNaN(to.x) && !float.IsNaN(to.z) && !float.IsInfinity(to.x) && !float.IsInfinity(to.z) && to != Vector3.OutOfWorld && to != Vector3.Invalid;
            mStart = from;
            mHasPath = ok;
            PlanResult = new RoutePlanResult { mType = ok ? RoutePlanResultType.RoutePlannerResult_Success : RoutePlanResultType.RoutePlannerResult_Failure, mDestination = to };
            PostPlanDelegate callback = PostPlanCallback;
            if (callback != null) GameHost.Guard("route callback", () => callback(this, kind, ok ? "Success" : "Failure"));
            return PlanResult;
        }

        public float GetRouteLength() { return mHasPath ? (PlanResult.mDestination - mStart).Length() : 0f; }
        public float GetDistanceRemaining()
        {
            if (!mHasPath) return 0f;
            return ((Follower == null ? mStart : Follower.Target.Position) - PlanResult.mDestination).Length();
        }

        public uint GetNumPaths() { return mHasPath ? 1u : 0u; }
        public uint GetNumSegments() { return mHasPath ? 1u : 0u; }
        public void GetPathStartPoint(uint path, ref Vector3 point) { if (mHasPath) point = mStart; }
        public void GetPathEndPoint(uint path, ref Vector3 point) { if (mHasPath) point = PlanResult.mDestination; }
        public uint GetSegmentIdAtIndex(uint index) { return index; }
        public bool GetSegmentStartPoint(uint segment, out Vector3 point) { point = mStart; return mHasPath && segment == 0; }
        public bool GetSegmentEndPoint(uint segment, out Vector3 point) { point = PlanResult.mDestination; return mHasPath && segment == 0; }
    }
}

namespace Sims3.StandIn
{
    using Sims3.SimIFace;

    /// <summary>The world's ground as the world file describes it: water bodies and fallen leaves; what the engine shows of objects.</summary>
    public static class GameTerrain
    {
        public sealed class WaterBody
        {
            public uint PondId;
            public ulong LotId;
            public bool IsOcean;
            public float X0, Z0, X1, Z1, Height;
            public bool Contains(Vector3 p) { return p.x >= X0 && p.x <= X1 && p.z >= Z0 && p.z <= Z1; }
            public Vector3 Nearest(Vector3 p) { return new Vector3(Math.Max(X0, Math.Min(X1, p.x)), Height, Math.Max(Z0, Math.Min(Z1, p.z))); }
        }

        public static readonly List<WaterBody> Waters = new List<WaterBody>();
        public static readonly Dictionary<ulong, HashSet<LotLocation>> Leaves = new Dictionary<ulong, HashSet<LotLocation>>();
        public static readonly Dictionary<ObjectGuid, ResourceKey> Paintings = new Dictionary<ObjectGuid, ResourceKey>();
        public static readonly HashSet<ResourceKey> TexturesInUse = new HashSet<ResourceKey>();
        public static readonly Dictionary<ObjectGuid, uint> HiddenFlags = new Dictionary<ObjectGuid, uint>();
        public static readonly Dictionary<ObjectGuid, uint> GhostStates = new Dictionary<ObjectGuid, uint>();

        public static WaterBody WaterAt(Vector3 p) { return Waters.FirstOrDefault(w => w.Contains(p)); }

        public static void Clear()
        {
            Waters.Clear(); Leaves.Clear(); Paintings.Clear(); TexturesInUse.Clear(); HiddenFlags.Clear(); GhostStates.Clear();
        }
    }
}
