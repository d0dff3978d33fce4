// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Game-wide services: object creation, cheat commands, load hooks, inventories, the installed packs, going to lots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;

namespace Sims3.Gameplay
{
    public static class GameStates
    {
        /// <summary>Live mode (the player plays the household), as opposed to build/buy or CAS.</summary>
        public static bool IsLiveState { get; set; } = true;
    }

    public delegate void Function();

    public class OneShotFunctionTask : Task
    {
        private readonly Function mFunction;
        public OneShotFunctionTask(Function function) { mFunction = function; }
        public override void Simulate() { if (mFunction != null) mFunction(); }
    }
}

namespace Sims3.SimIFace
{
    public static class GameUtils
    {
        public static bool IsInstalled(ProductVersion version) { return (GameHost.Installed & version) == version; }
        public static WorldName GetCurrentWorld() { return GameWorld.CurrentWorld; }
    }
}

namespace Sims3.Gameplay.Core
{
    /// <summary>Makes objects: by catalogue name (its class) or by resource key (installed content only).</summary>
    public static class GlobalFunctions
    {
        public enum FindGoodLocationStrategies { All = 127 }

        /// <summary>The game's catalogue names whose class name differs from the name.</summary>
        private static readonly Dictionary<string, string> sCatalogue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { { "GardenWeeds", "Weeds" }, { "BaseBall", "PlayCatchObject" }, { "SlowdanceJig", "SocialJigTwoPerson" }, { "GameSim", "Sim" } };

        private static GameObject Make(Type type, string name, ResourceKey key)
        {
            GameObject o = type == null ? new Prop(name) : (GameObject)Activator.CreateInstance(type, true);
            if (key != ResourceKey.kInvalidResourceKey) o.ResourceKeyMadeFrom = key;
            return o;
        }

        private static Type ClassOf(string name)
        {
            string real;
            return GameWorld.ResolveClass(sCatalogue.TryGetValue(name ?? "", out real) && !GameWorld.Classes.ContainsKey(name) ? real : name);
        }

        public static ResourceKey CreateProductKey(string name, ProductVersion version) { return new ResourceKey(ResourceUtils.HashString64(name), 0x319E4F1DU, 0U); }

        public static IGameObject CreateObjectOutOfWorld(string name) { return Make(ClassOf(name), name, CreateProductKey(name, ProductVersion.BaseGame)); }
        public static IGameObject CreateObjectOutOfWorld(string name, ProductVersion version) { return GameUtils.IsInstalled(version) ? CreateObjectOutOfWorld(name) : null; }
        public static IGameObject CreateObjectOutOfWorld(string name, ProductVersion version, object unused, Simulator.ObjectInitParameters init) { return Init(CreateObjectOutOfWorld(name, version), init); }
        public static IGameObject CreateObjectOutOfWorld(string name, object unused, Simulator.ObjectInitParameters init) { return Init(CreateObjectOutOfWorld(name), init); }
        /// <summary>A photograph takes the picture of its init parameters.</summary>
        private static IGameObject Init(IGameObject o, Simulator.ObjectInitParameters init) { Sims3.Gameplay.Objects.HobbiesSkills.Photograph p = o as Sims3.Gameplay.Objects.HobbiesSkills.Photograph; if (p != null) p.ApplyInit(init as Sims3.Gameplay.Objects.HobbiesSkills.PhotographInitParameters); return o; }

        /// <summary>An object from installed content: of the class the content makes (or the class named), else a plain object.</summary>
        public static IGameObject CreateObjectOutOfWorld(ResourceKey key) { return CreateObjectOutOfWorld(key, null, null); }

        public static IGameObject CreateObjectOutOfWorld(ResourceKey key, string className, Simulator.ObjectInitParameters init)
        {
            if (!GameWorld.InstalledContent.Contains(key.InstanceId)) return null;
            Type type;
            if (className == null || (type = GameWorld.ResolveClass(className)) == null) GameWorld.ContentClasses.TryGetValue(key.InstanceId, out type);
            return Make(type, "0x" + key.InstanceId.ToString("X16"), key);
        }

        public static object CreateObject(string name, Vector3 position, int level, Vector3 forward)
        {
            GameObject o = (GameObject)CreateObjectOutOfWorld(name);
            o.SetPosition(position);
            o.SetForward(forward);
            o.AddToWorld();
            return o;
        }

        public static ObjectGuid CreateProp(string name, ProductVersion version, Vector3 position, int level, Vector3 forward)
        {
            GameObject o = CreateObjectOutOfWorld(name, version) as GameObject;
            if (o == null) return ObjectGuid.InvalidObjectGuid;
            o.SetPosition(position);
            o.SetForward(forward);
            return o.ObjectId;
        }

        /// <summary>A sim of the description given in the init data, put in the world where asked.</summary>
        public static object CreateObjectWithOverrides(string name, ProductVersion version, Vector3 position, int level, Vector3 forward, Hashtable overrides, SimInitParameters init)
        {
            if (!GameUtils.IsInstalled(version)) return null;
            if (init == null || init.SimDescription == null) return CreateObject(name, position, level, forward);
            Sim sim = init.SimDescription.Instantiate(position);
            sim.SetForward(forward);
            return sim;
        }

        public static void FillInInitData(Vector3 position, int level, Vector3 forward, ref Simulator.ObjectInitParameters init)
        {
            SimInitParameters sim = init as SimInitParameters;
            if (sim != null) { sim.Position = position; sim.Forward = forward; }
        }

        /// <summary>Makes the object of a product key out of the world (a sim for the game's sim product).</summary>
        public static ObjectGuid CreateFromKeyAndData(ResourceKey productKey, Hashtable data, Simulator.ObjectInitParameters init)
        {
            SimInitParameters sim = init as SimInitParameters;
            GameObject o;
            if (sim != null && sim.SimDescription != null && productKey == CreateProductKey("GameSim", ProductVersion.BaseGame))
            {
                Sim made = new Sim(sim.SimDescription);
                made.SetPosition(sim.Position);
                made.SetForward(sim.Forward);
                o = made;
            }
            else o = Make(GameWorld.ContentClasses.ContainsKey(productKey.InstanceId) ? GameWorld.ContentClasses[productKey.InstanceId] : null, productKey.ToString(), productKey);
            return o.ObjectId;
        }

        public static object GetInitializedScriptObject(ObjectGuid id, Simulator.ObjectInitParameters init, ResourceKey key) { return GameObject.GetObject(id); }

        public static bool FindGoodLocation(GameObject placed, World.FindGoodLocationParams parameters, out Vector3 position, out Vector3 forward)
        {
            forward = placed == null ? Vector3.UnitZ : placed.ForwardVector;
            return parameters.Search(placed, out position);
        }

        public static bool FindGoodLocationNearby(GameObject placed, ObjectGuid[] ignored, ref Vector3 position, ref Vector3 forward, float radius, FindGoodLocationStrategies strategies, FindGoodLocationBooleans constraints)
        {
            World.FindGoodLocationParams parameters = new World.FindGoodLocationParams(position) { BooleanConstraints = constraints, MaximumSearchRadius = radius };
            Vector3 found;
            if (!parameters.Search(placed, out found)) return false;
            position = found;
            return true;
        }
    }

    /// <summary>An object the catalogue knows only by name (a prop or an unknown piece of content).</summary>
    internal sealed class Prop : GameObject
    {
        private readonly string mName;
        public Prop(string name) { mName = name; }
        public override string CatalogName { get { return mName; } }
    }

    public delegate int CommandHandler(object[] parameters);

    /// <summary>Cheat commands: the mod registers them; the game program runs them by their text.</summary>
    public static class CommandSystem
    {
        private static readonly Dictionary<string, CommandHandler> sCommands = new Dictionary<string, CommandHandler>(StringComparer.OrdinalIgnoreCase);

        public static bool Exists() { return true; }

        public static bool RegisterCommand(string name, string description, CommandHandler handler)
        {
            if (string.IsNullOrEmpty(name) || handler == null || sCommands.ContainsKey(name)) return false;
            sCommands[name] = handler;
            return true;
        }

        public static void UnregisterCommand(string name) { if (name != null) sCommands.Remove(name); }

        /// <summary>Runs a typed command ("Afterlife on"): the handler gets the words after the name; null when no such command.</summary>
        public static int? ExecuteCommandString(string text)
        {
            string[] words = (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            CommandHandler handler;
            if (words.Length == 0 || !sCommands.TryGetValue(words[0], out handler)) return null;
            return handler(words.Skip(1).Cast<object>().ToArray());
        }
    }

    /// <summary>Hooks the game fires while it loads a save, before the object groups are read.</summary>
    public static class LoadSaveManager
    {
        public static Action ObjectGroupsPreLoad;
        public static void FirePreLoad() { Action handlers = ObjectGroupsPreLoad; if (handlers != null) GameHost.Guard("preload", handlers); }
    }

    public static class Camera
    {
        /// <summary>
        /// In the game this stops the camera from following a sim. Here the body is empty, so the
        /// call does nothing.
        /// </summary>
        public static void UnlockFromSim() { }
    }

    public static class PlumbBob
    {
        public static Sim SelectedActor { get { return Sim.ActiveActor; } }
    }

    /// <summary>The game's random numbers (one seeded generator, so a run can be repeated).</summary>
    public static class RandomUtil
    {
        public static Random sRandom = new Random(3);
        public static float GetFloat(float min, float max) { return min + (float)sRandom.NextDouble() * (max - min); }
        public static int GetInt(int min, int max) { return sRandom.Next(min, max + 1); }
        public static bool RandomChance01(float chance) { return sRandom.NextDouble() < chance; }
    }

    /// <summary>The households waiting in the bin (they have no lot).</summary>
    public class Bin
    {
        public static readonly Bin Singleton = new Bin();
        public List<Household> Households { get { return Household.sHouseholdList.Where(h => h.LotHome == null && h != Household.NpcHousehold).ToList(); } }
    }

    public static class ThumbnailHelper
    {
        public class PoseInfo
        {
            public string mPose;
            public ProductVersion mProductVersion;
            public Vector2 mDisplacement;
            public float mRotation;
            public string mNameSpace;
        }

        public static readonly List<SimBuilder> sBuilders = new List<SimBuilder>();

        /// <summary>A photo booth pose for each sim, side by side.</summary>
        public static Hashtable GetSimPosesForPhotoBoothThumbnnail(List<SimDescription> sims)
        {
            Hashtable poses = new Hashtable();
            for (int i = 0; sims != null && i < sims.Count; i++)
                if (sims[i] != null) poses[sims[i]] = new PoseInfo { mPose = "a_photobooth_pose_" + (i + 1), mProductVersion = ProductVersion.BaseGame, mDisplacement = new Vector2(0.6f * i, 0f), mNameSpace = "photobooth" };
            return poses;
        }

        public static bool PreparePhotoBoothSimsForThumbnail(ulong subject, ulong partner)
        {
            GameObject o = GameObject.GetObject(new ObjectGuid(subject));
            return o != null && !o.HasBeenDestroyed;
        }
    }

    /// <summary>What an object holds: items out of the world, owned by the object.</summary>
    public class Inventory
    {
        private readonly GameObject mOwner;
        private readonly List<GameObject> mItems = new List<GameObject>();
        public Inventory(GameObject owner) { mOwner = owner; owner.mInventory = this; }

        public static Inventory ParentInventory(GameObject item) { return item == null || item.InventoryOwner == null ? null : item.InventoryOwner.Inventory; }

        public bool TryToAdd(IGameObject item)
        {
            GameObject o = item as GameObject;
            if (o == null || o is Sim || o.HasBeenDestroyed || o == mOwner) return false;
            if (o.InventoryOwner != null) o.InventoryOwner.Inventory.TryToRemove(o);
            o.RemoveFromWorld();
            mItems.Add(o);
            o.InventoryOwner = mOwner;
            return true;
        }

        public bool TryToRemove(GameObject item)
        {
            if (item == null || !mItems.Remove(item)) return false;
            item.InventoryOwner = null;
            return true;
        }

        public void RemoveByForce(IGameObject item) { TryToRemove(item as GameObject); }
        public bool Contains(IGameObject item) { return mItems.Contains(item as GameObject); }
        public T Find<T>() where T : class { return mItems.OfType<T>().FirstOrDefault(); }
        public List<T> FindAll<T>(bool includeStacks) where T : class { return mItems.OfType<T>().ToList(); }
    }

    /// <summary>The sim goes to a community lot (it stands in the middle of it).</summary>
    public class VisitCommunityLot : Interaction<Sim, Lot>
    {
        public class Definition : InteractionDefinition<Sim, Lot, VisitCommunityLot>
        {
            public override bool Test(Sim actor, Lot target, bool isAutonomous, ref GreyedOutTooltipCallback callback) { return target.IsCommunityLot; }
            public override string GetInteractionName(Sim actor, Lot target, InteractionObjectPair interaction) { return "Visit Lot"; }
        }
        public static readonly InteractionDefinition Singleton = new Definition();
        public static readonly InteractionDefinition NoAdditionalActionsSingleton = new Definition();
        public bool TakingSimToWork { get; private set; }
        public void SetTakingSimToWork() { TakingSimToWork = true; }
        public override bool Run() { return Target != null && Actor.DoRoute(Target.PlanToLotFor(Actor)); }
    }

    /// <summary>The sim goes home: to its home lot, or out of the world when it has none.</summary>
    public class GoHome : Interaction<Sim, GameObject>
    {
        public class Definition : InteractionDefinition<Sim, GameObject, GoHome>
        {
            /// <summary>On the sim's home lot, when it is elsewhere.</summary>
            public override bool Test(Sim actor, GameObject target, bool isAutonomous, ref GreyedOutTooltipCallback callback) { return !(target is Lot) || (actor.LotHome == target && actor.LotCurrent != target); }
            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair interaction) { return "Go Home"; }
        }
        public static readonly InteractionDefinition Singleton = new Definition();
        public override bool Run()
        {
            if (Actor.LotHome == null) { Actor.RemoveFromWorld(); return true; }
            return Actor.DoRoute(Actor.LotHome.PlanToLotFor(Actor));
        }
    }

    /// <summary>The place where two sims do something face to face: slot A (1) and slot B (2) on its forward axis.</summary>
    public class SocialJigTwoPerson : GameObject
    {
        private Sim mA, mB;
        public void RegisterParticipants(Sim a, Sim b) { mA = a; mB = b; }
        public Slot GetSlotForActor(Sim sim, bool unused) { return sim != null && sim == mB ? (Slot)2 : (Slot)1; }
        public Vector3 GetPositionOfSlot(Slot slot) { return Position + ForwardVector * ((uint)slot == 2 ? 0.6f : -0.6f); }
        public Route RouteToJigA(Sim sim) { Route route = sim.CreateRoute(); route.PlanToPoint(GetPositionOfSlot((Slot)1)); return route; }
    }

    public partial class Lot
    {
        internal Route PlanToLotFor(Sim sim) { Route route = sim.CreateRoute(); PlanToLot(route); return route; }
    }
}

namespace Sims3.Gameplay.Actors
{
    public class SimInitParameters : Simulator.ObjectInitParameters
    {
        public SimDescription SimDescription;
        public Vector3 Position, Forward = Vector3.UnitZ;
        public SimInitParameters(SimDescription description) { SimDescription = description; }
    }
}

namespace Sims3.Gameplay.Utilities
{
    /// <summary>The data of an XML resource of the installed content.</summary>
    public class XmlDbData
    {
        public ResourceKey Key { get; private set; }
        public System.Xml.Linq.XDocument Document { get; private set; }
        public static XmlDbData ReadData(ResourceKey key, bool unused)
        {
            string xml;
            return GameWorld.PackageXml.TryGetValue(key.InstanceId, out xml) ? new XmlDbData { Key = key, Document = System.Xml.Linq.XDocument.Parse(xml) } : null;
        }
    }
}
