// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The world in memory: objects, lots, households, sims and the queries over them.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Gameplay.Interfaces
{
    public interface IGameObject
    {
        ObjectGuid ObjectId { get; }
        Vector3 Position { get; }
        bool HasBeenDestroyed { get; }
        Sims3.Gameplay.Core.Inventory Inventory { get; }
        bool InUse { get; }
        IGameObject Parent { get; }
        bool IsActorUsingMe(Sim actor);
        void Destroy();
    }

    public interface IActor : IGameObject { }
}

namespace Sims3.SimIFace
{
    public class ScriptObject
    {
        private static ulong sNextId = 1;
        public ObjectGuid ObjectId { get; internal set; }
        public bool HasBeenDestroyed { get; internal set; }
        public ScriptObject() { ObjectId = new ObjectGuid(0x0000100000000000UL + sNextId++); }
        public virtual void Destroy() { HasBeenDestroyed = true; }
    }
}

namespace Sims3.Gameplay.Abstracts
{
    /// <summary>A game object: where it stands, on which lot and in which room, or in an inventory; its interactions.</summary>
    public partial class GameObject : ScriptObject, IGameObject
    {
        private Vector3 mPosition;
        private Vector3 mForward = Vector3.UnitZ;
        private readonly List<InteractionObjectPair> mInteractions = new List<InteractionObjectPair>();

        public GameObject() { GameWorld.Objects.Add(this); }

        /// <summary>The resource key the object was made from (the stand-in's catalogue name).</summary>
        public ResourceKey ResourceKeyMadeFrom;
        /// <summary>The colour/design preset applied to the object.</summary>
        public string DesignPreset;

        public virtual Vector3 Position { get { return mPosition; } }
        public Vector3 ForwardVector { get { return mForward; } }
        public bool InWorld { get; internal set; }
        public bool InInventory { get { return InventoryOwner != null; } }
        internal GameObject InventoryOwner;
        public virtual Lot LotCurrent { get { return InWorld ? LotManager.GetLotAtPoint(mPosition) : null; } }
        /// <summary>
        /// Always 0 in this stub, whatever the object's height; in the game Level gives the floor
        /// the object stands on.
        /// </summary>
        public int Level { get { return 0; } }
        public int RoomId { get { Lot lot = LotCurrent; return lot == null ? 0 : lot.RoomAt(mPosition); } }
        public virtual string CatalogName { get { return GetType().Name; } }
        public IGameObject Parent { get; set; }

        public List<InteractionObjectPair> Interactions { get { return mInteractions; } }

        public void AddInteraction(InteractionObjectPair pair) { mInteractions.Add(pair); }
        public void AddInteraction(InteractionDefinition definition) { mInteractions.Add(new InteractionObjectPair(definition, this)); }
        public void RemoveInteractionByType(Type definitionType) { mInteractions.RemoveAll(p => p.InteractionDefinition != null && p.InteractionDefinition.GetType() == definitionType); }
        public void RemoveInteractionByType(InteractionDefinition definition) { RemoveInteractionByType(definition.GetType()); }

        public virtual List<InteractionObjectPair> GetAllInteractionsForActor(Sim actor) { return new List<InteractionObjectPair>(mInteractions); }

        public void SetPosition(Vector3 position) { mPosition = position; }
        public void SetForward(Vector3 forward) { mForward = forward; }
        public virtual bool AddToWorld() { if (HasBeenDestroyed) return false; if (InventoryOwner != null) InventoryOwner.Inventory.TryToRemove(this); InWorld = true; return true; }
        public virtual void RemoveFromWorld() { InWorld = false; }
        public override void Destroy() { if (InventoryOwner != null) InventoryOwner.Inventory.TryToRemove(this); base.Destroy(); InWorld = false; GameWorld.Objects.Remove(this); }
        public Lot GetOwnerLot() { return mOwnerLot ?? LotCurrent; }
        public void SetOwnerLot(Lot lot) { mOwnerLot = lot; }
        private Lot mOwnerLot;

        public Matrix44 Transform
        {
            get
            {
                // The transform last set (a tilted pose too) while the object has not been moved or turned since.
                if (mSetTransform.HasValue && new Vector3(mSetTransform.Value.pos) == mPosition && new Vector3(mSetTransform.Value.at) == mForward) return mSetTransform.Value;
                Vector3 up = Vector3.UnitY, at = mForward.Normalize(); Vector3 right = new Vector3(at.z, 0f, -at.x); return new Matrix44(new Vector4(right, 0f), new Vector4(up, 0f), new Vector4(at, 0f), new Vector4(mPosition, 1f));
            }
            set { mPosition = new Vector3(value.pos); mForward = new Vector3(value.at); mSetTransform = value; }
        }
        private Matrix44? mSetTransform;

        // Who uses the object, and what it holds.
        private readonly List<Sim> mUsers = new List<Sim>();
        internal Inventory mInventory;
        public Inventory Inventory { get { return mInventory; } }
        public List<Sim> ActorsUsingMe { get { return new List<Sim>(mUsers); } }
        public int UseCount { get { return mUsers.Count; } }
        public bool InUse { get { return mUsers.Count > 0; } }
        public bool IsActorUsingMe(Sim actor) { return mUsers.Contains(actor); }
        public void AddToUseList(Sim actor) { if (actor != null && !mUsers.Contains(actor)) mUsers.Add(actor); }
        public void RemoveFromUseList(Sim actor) { mUsers.Remove(actor); }
        public List<Sim> GetReferrersUsersAndContainedActors()
        {
            List<Sim> all = new List<Sim>(mUsers);
            foreach (Sim sim in GameWorld.Sims()) if (!all.Contains(sim) && (sim.Posture.Container == this || sim.Parent == this)) all.Add(sim);
            return all;
        }

        public RepairableComponent Repairable { get { return mRepairable ?? (mRepairable = new RepairableComponent(this)); } }
        private RepairableComponent mRepairable;
        public CleanableComponent Cleanable { get; } = new CleanableComponent();

        public enum FlagField : uint { None = 0 }
        private FlagField mFlags;
        public void SetFlags(FlagField flags, bool on) { mFlags = on ? mFlags | flags : mFlags & ~flags; }

        /// <summary>How visible the object is (0 hidden, 1 shown).</summary>
        public float Opacity { get; private set; } = 1f;
        /// <summary>
        /// The duration is ignored and the opacity changes at once, where the game fades the object
        /// to it over that time.
        /// </summary>
        public void SetOpacity(float opacity, float duration) { Opacity = opacity; }
        public void FadeIn() { Opacity = 1f; }
        public void FadeIn(bool unused) { Opacity = 1f; }
        public void SetHiddenFlags(HiddenFlags flags) { World.ObjectSetHiddenFlags(ObjectId, (uint)flags); }
        public void OnHandToolMovement() { }
        public void UnParent() { Parent = null; }
        public void SetObjectToReset() { foreach (Sim sim in ActorsUsingMe) { sim.InteractionQueue.CancelAllInteractions(); RemoveFromUseList(sim); } }
        public void RemoveAlarm(Sims3.Gameplay.Utilities.AlarmHandle handle) { Sims3.Gameplay.Utilities.AlarmManager.Global.RemoveAlarm(handle); }

        /// <summary>The key the object was made from, or its class's key in the catalogue.</summary>
        public ResourceKey GetResourceKey()
        {
            return ResourceKeyMadeFrom != ResourceKey.kInvalidResourceKey ? ResourceKeyMadeFrom : new ResourceKey(ResourceUtils.HashString64(GetType().Name), 0x319E4F1DU, 0U);
        }

        public static GameObject GetObject(ObjectGuid id) { return id.IsValid ? GameWorld.Objects.Find(o => o.ObjectId == id) : null; }
        public static T GetObject<T>(ObjectGuid id) where T : class { return GetObject(id) as T; }
        public static GameObject GetObjectForCommonInteraction(GameObject[] candidates, Predicate<GameObject> test)
        {
            return candidates == null ? null : candidates.FirstOrDefault(o => o != null && !o.HasBeenDestroyed && (test == null || test(o)));
        }

        public override string ToString() { return CatalogName; }
    }
}

namespace Sims3.Gameplay.Core
{
    /// <summary>A lot of the world: residential or community, with rooms (axis-aligned boxes) and its objects.</summary>
    public partial class Lot : GameObject
    {
        public ulong LotId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsResidentialLot { get; set; }
        /// <summary>The lot of the open world itself (not a lot a household or a venue has).</summary>
        public bool IsWorldLot { get; set; }
        public CommercialLotSubType CommercialLotSubType { get; set; }
        public StreetParking StreetParking { get; } = new StreetParking();
        public bool IsCommunityLot { get { return !IsResidentialLot; } }
        public Vector3 Corner;
        public float Width = 30f, Depth = 30f;
        public readonly List<Room> Rooms = new List<Room>();
        /// <summary>Closed fences (boxes): walls between tiles without making a room.</summary>
        public readonly List<Room> Fences = new List<Room>();

        public sealed class Room
        {
            public int Id;
            public string Name;
            public float X0, Z0, X1, Z1;
            public bool Hidden, Public;
            public bool Contains(Vector3 p) { return p.x >= X0 && p.x <= X1 && p.z >= Z0 && p.z <= Z1; }
        }

        public Lot() { GameWorld.Objects.Remove(this); InWorld = true; AddInteraction(VisitCommunityLot.Singleton); AddInteraction(GoHome.Singleton); }

        public override Vector3 Position { get { return new Vector3(Corner.x + Width / 2f, Corner.y, Corner.z + Depth / 2f); } }
        public override Lot LotCurrent { get { return this; } }
        public override string CatalogName { get { return Name; } }

        public bool Contains(Vector3 p) { return p.x >= Corner.x && p.x <= Corner.x + Width && p.z >= Corner.z && p.z <= Corner.z + Depth; }

        public int RoomAt(Vector3 p)
        {
            foreach (Room r in Rooms) if (r.Contains(p)) return r.Id;
            return 0;
        }

        public T[] GetObjects<T>() where T : class
        {
            return GameWorld.Objects.Where(o => o.InWorld && !o.HasBeenDestroyed && o.LotCurrent == this).OfType<T>().ToArray();
        }

        public Household Household { get { return Household.sHouseholdList.FirstOrDefault(h => h.LotHome == this); } }

        public bool IsRoomHidden(int roomId) { Room r = Rooms.Find(x => x.Id == roomId); return r != null && r.Hidden; }
        public bool IsRoomPublic(int roomId) { Room r = Rooms.Find(x => x.Id == roomId); return r == null ? IsCommunityLot : r.Public; }

        public Matrix44 mWorldToLotTransform { get { return new Matrix44(new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f), new Vector4(-Corner.x, -Corner.y, -Corner.z, 1f)); } }

        /// <summary>A route to the lot ends at its middle.</summary>
        public RoutePlanResult PlanToLot(Route route) { return route.PlanToPoint(Position); }

        public delegate bool OnAllowedInRoomCheck(int room, Sim sim);
        private readonly List<KeyValuePair<int, OnAllowedInRoomCheck>> mRoomChecks = new List<KeyValuePair<int, OnAllowedInRoomCheck>>();
        public void RegisterRoomRestrictionCheckCallback(int room, OnAllowedInRoomCheck check) { mRoomChecks.Add(new KeyValuePair<int, OnAllowedInRoomCheck>(room, check)); }
        public void UnRegisterRoomRestrictionCheckCallback(int room, OnAllowedInRoomCheck check) { mRoomChecks.RemoveAll(p => p.Key == room && p.Value == check); }
        /// <summary>Whether the room's restriction checks let the sim in.</summary>
        internal bool IsAllowedInRoom(int room, Sim sim) { return mRoomChecks.All(p => p.Key != room || p.Value(room, sim)); }
    }

    public enum CommercialLotSubType { kNone, kGraveyard, kPark, kChapel, kLibrary, kGym, kPool, kBeach }

    /// <summary>The street parking in front of a lot.</summary>
    public class StreetParking
    {
        public void FreeParkingSpotForCar(GameObject car) { }
    }

    public static class LotManager
    {
        public static readonly Dictionary<ulong, Lot> sLots = new Dictionary<ulong, Lot>();
        public static IEnumerable<Lot> AllLots { get { return sLots.Values; } }
        public static Lot GetLot(ulong lotId) { Lot lot; return sLots.TryGetValue(lotId, out lot) ? lot : null; }
        public static Lot GetLotAtPoint(Vector3 p) { return sLots.Values.FirstOrDefault(l => l.Contains(p)); }
    }
}

namespace Sims3.Gameplay
{
    public static class Queries
    {
        public static T[] GetObjects<T>() where T : class
        {
            return GameWorld.Objects.Where(o => o.InWorld && !o.HasBeenDestroyed).OfType<T>().ToArray();
        }

        public static T[] GetObjects<T>(Lot lot) where T : class { return lot == null ? new T[0] : lot.GetObjects<T>(); }
    }
}

namespace Sims3.StandIn
{
    /// <summary>The world in memory that the queries search.</summary>
    public static class GameWorld
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        /// <summary>Catalogue names of object classes (as the world file and CreateObject name them).</summary>
        public static readonly Dictionary<string, Type> Classes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Custom content and game resources installed (instance ids of resource keys).</summary>
        public static readonly HashSet<ulong> InstalledContent = new HashSet<ulong>();
        /// <summary>The XML resources of the installed mod packages, by the instance of their name.</summary>
        public static readonly Dictionary<ulong, string> PackageXml = new Dictionary<ulong, string>();
        /// <summary>Object classes that installed resource keys make.</summary>
        public static readonly Dictionary<ulong, Type> ContentClasses = new Dictionary<ulong, Type>();
        /// <summary>How many built-in colour presets the objects of installed resource keys have.</summary>
        public static readonly Dictionary<ulong, int> ContentPresets = new Dictionary<ulong, int>();

        /// <summary>The world (town) that is loaded.</summary>
        public static WorldName CurrentWorld = WorldName.UserCreated;

        /// <summary>The object class a catalogue name makes: as registered, else the class of that name, else the longest class name it starts with.</summary>
        public static Type ResolveClass(string name)
        {
            Type type;
            if (string.IsNullOrEmpty(name)) return null;
            if (Classes.TryGetValue(name, out type)) return type;
            Type[] all = typeof(GameObject).Assembly.GetTypes().Where(t => typeof(GameObject).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
            type = all.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.Ordinal)) ?? all.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            // A script class of a loaded assembly (a mod's own object class) by its full name.
            type = type ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null && typeof(GameObject).IsAssignableFrom(t) && !t.IsAbstract);
            return type ?? all.Where(t => t != typeof(GameObject) && name.StartsWith(t.Name, StringComparison.OrdinalIgnoreCase)).OrderByDescending(t => t.Name.Length).FirstOrDefault();
        }

        public static IEnumerable<Sim> Sims() { return Objects.OfType<Sim>().Where(s => !s.HasBeenDestroyed).ToList(); }

        public static void Clear()
        {
            Objects.Clear();
            LotManager.sLots.Clear();
            Household.sHouseholdList.Clear();
            new Household { Name = "NPC" };
            SimDescription.sAll.Clear();
            Household.ActiveHousehold = null;
            GameTerrain.Clear();
            RandomUtil.sRandom = new Random(3); // each world plays out alike, as each start of the game program
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Sim sim in Sims()) if (string.Equals(sim.FullName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(sim.SimDescription.FirstName, name, StringComparison.OrdinalIgnoreCase)) return sim;
            foreach (Lot lot in LotManager.AllLots) if (string.Equals(lot.Name, name.Replace('_', ' '), StringComparison.OrdinalIgnoreCase)) return lot;
            ulong id;
            string hex = name.StartsWith("0x") ? name.Substring(2) : name;
            if (ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out id))
                foreach (GameObject o in Objects) if (o.ObjectId.Value == id) return o;
            foreach (GameObject o in Objects) if (o.InWorld && string.Equals(o.GetType().Name + "#" + o.ObjectId.Value % 100000, name, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        public static string Label(GameObject o)
        {
            if (o == null) return "nothing";
            Sim sim = o as Sim;
            if (sim != null) return sim.FullName;
            if (o is Lot) return ((Lot)o).Name;
            return o.GetType().Name + "#" + o.ObjectId.Value % 100000;
        }
    }
}
