// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Core value types, attributes and the simulator (tasks, sleeping, export files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Sims3.StandIn;

namespace Sims3.SimIFace
{
    /// <summary>
    /// Imitates the game's value types (vectors, resource keys, object ids), its Persistable and
    /// Tunable markers, name hashing, and a Simulator that passes tasks, removal and sleeping on to
    /// GameClock. The Simulator also keeps a table from export handle to file path under
    /// GameHost.OutputFolder. AppendToScriptErrorFile writes only through a handle that
    /// CreateExportFile gave out. After CloseScriptErrorFile, that handle writes nothing.
    /// StateMachineClient accepts animation calls and acts on none of them.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class PersistableAttribute : Attribute
    {
        public PersistableAttribute() { }
        public PersistableAttribute(bool persistable) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class TunableAttribute : Attribute { }

    public delegate string GreyedOutTooltipCallback();

    public class ResetException : Exception
    {
        public ResetException() : base("reset") { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(Vector4 v) { x = v.x; y = v.y; z = v.z; }
        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 UnitY = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 UnitZ = new Vector3(0f, 0f, 1f);
        public static readonly Vector3 OutOfWorld = new Vector3(-1000f, -1000f, -1000f);
        public static readonly Vector3 Invalid = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        public float LengthSqr() { return x * x + y * y + z * z; }
        public float Length() { return (float)Math.Sqrt(LengthSqr()); }
        public Vector3 Normalize() { float l = Length(); return l > 0f ? this * (1f / l) : this; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 && (Vector3)o == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() * 7 ^ z.GetHashCode() * 13; }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct ResourceKey
    {
        public ulong InstanceId;
        public uint TypeId;
        public uint GroupId;
        public ResourceKey(ulong instance, uint type, uint group) { InstanceId = instance; TypeId = type; GroupId = group; }
        public static readonly ResourceKey kInvalidResourceKey = new ResourceKey(0UL, 0U, 0U);
        public static ResourceKey CreatePNGKey(string name, uint group) { return new ResourceKey(ResourceUtils.HashString64(name), 0x2F7D0004U, group); }
        public static bool operator ==(ResourceKey a, ResourceKey b) { return a.InstanceId == b.InstanceId && a.TypeId == b.TypeId && a.GroupId == b.GroupId; }
        public static bool operator !=(ResourceKey a, ResourceKey b) { return !(a == b); }
        public override bool Equals(object o) { return o is ResourceKey && (ResourceKey)o == this; }
        public override int GetHashCode() { return InstanceId.GetHashCode() ^ (int)TypeId ^ (int)GroupId; }
        public override string ToString() { return TypeId.ToString("X8") + ":" + GroupId.ToString("X8") + ":" + InstanceId.ToString("X16"); }
    }

    public struct ObjectGuid : IComparable<ObjectGuid>
    {
        public readonly ulong mValue;
        public ObjectGuid(ulong value) { mValue = value; }
        public ulong Value { get { return mValue; } }
        public static readonly ObjectGuid InvalidObjectGuid = new ObjectGuid(0UL);
        public bool IsValid { get { return mValue != 0UL; } }
        public int CompareTo(ObjectGuid other) { return mValue.CompareTo(other.mValue); }
        public static bool operator ==(ObjectGuid a, ObjectGuid b) { return a.mValue == b.mValue; }
        public static bool operator !=(ObjectGuid a, ObjectGuid b) { return a.mValue != b.mValue; }
        public override bool Equals(object o) { return o is ObjectGuid && ((ObjectGuid)o).mValue == mValue; }
        public override int GetHashCode() { return mValue.GetHashCode(); }
        public override string ToString() { return "0x" + mValue.ToString("X16"); }
    }

    public static class ResourceUtils
    {
        /// <summary>The game's FNV-64 of the lower-cased name (FNV-1: multiply, then xor each byte), as resource instances are named.</summary>
        public static ulong HashString64(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in text ?? "") { hash *= 1099511628211UL; hash ^= (byte)char.ToLowerInvariant(c); }
            return hash;
        }
        public static uint HashString32(string text) { ulong h = HashString64(text); return (uint)(h ^ (h >> 32)); }
    }

    public enum ProductVersion : uint
    {
        BaseGame = 0, EP1 = 1 << 1, EP2 = 1 << 2, EP3 = 1 << 3, EP4 = 1 << 4, EP5 = 1 << 5, EP6 = 1 << 6,
        EP7 = 1 << 7, EP8 = 1 << 8, EP9 = 1 << 9, EP10 = 1 << 10, EP11 = 1 << 11,
        SP1 = 1 << 16, SP2 = 1 << 17, SP3 = 1 << 18, SP4 = 1 << 19, SP5 = 1 << 20, SP6 = 1 << 21, SP7 = 1 << 22, SP8 = 1 << 23, SP9 = 1 << 24
    }

    /// <summary>A piece of script work that the simulator runs.</summary>
    public abstract class Task
    {
        public ObjectGuid ObjectId;
        public abstract void Simulate();
    }

    public static class Simulator
    {
        public class ObjectInitParameters { }

        public static ObjectGuid AddObject(Task task) { return GameClock.AddTask(task); }
        public static void DestroyObject(ObjectGuid id) { GameClock.RemoveTask(id); }
        /// <summary>Lets game time pass inside a running interaction or task.</summary>
        public static void Sleep(uint ticks) { GameClock.Sleep(ticks); }
        /// <summary>
        /// Gives true for any argument, so nothing here is refused or thrown for running where it
        /// cannot sleep. The game's check reports whether the caller may yield, and throws when
        /// asked to and it may not.
        /// </summary>
        public static bool CheckYieldingContext(bool shouldThrow) { return true; }

        private static readonly Dictionary<uint, string> sFiles = new Dictionary<uint, string>();
        private static uint sNextHandle = 1;

        public static string CreateExportFile(ref uint handle, string name)
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string file = name + stamp + ".xml";
            for (int n = 1; File.Exists(Path.Combine(GameHost.OutputFolder, file)); n++) file = name + stamp + "_" + n + ".xml"; // each export file its own
            string path = Path.Combine(GameHost.OutputFolder, file);
            File.WriteAllText(path, "");
            handle = sNextHandle++;
            sFiles[handle] = path;
            return file;
        }

        public static void AppendToScriptErrorFile(uint handle, char[] text)
        {
            string path;
            if (text == null || !sFiles.TryGetValue(handle, out path)) return;
            int end = Array.IndexOf(text, '\0');
            File.AppendAllText(path, new string(text, 0, end < 0 ? text.Length : end), Encoding.UTF8);
        }

        public static void CloseScriptErrorFile(uint handle) { sFiles.Remove(handle); }
    }
}

namespace Sims3.SimIFace
{
    public enum GameObjectHitType { None, Terrain, GameObject, IcePond, UnwalkableWater, TerrainWater, WaterPond, Pond, Ocean, NONE = None }

    public struct GameObjectHit
    {
        public GameObjectHitType mType;
        public Vector3 mPoint;
        public ulong mId;
        public GameObjectHit(GameObjectHitType type) { mType = type; mPoint = Vector3.Zero; mId = 0UL; }
    }

    public interface IEvent { }
    public delegate void SacsEventHandler(StateMachineClient sender, IEvent evt);
    public enum AnimationPriority { kAPDefault = 0, kAPNormal = 1, kAPHigh = 2 }

    /// <summary>An animation state machine: the stand-in plays no animation and accepts every call.</summary>
    public class StateMachineClient
    {
        public static StateMachineClient Acquire(Sims3.Gameplay.Interfaces.IGameObject actor, string name) { return new StateMachineClient(); }
        public static StateMachineClient Acquire(ObjectGuid actor, string name, AnimationPriority priority, bool unused) { return new StateMachineClient(); }
        public void SetActor(string name, Sims3.Gameplay.Interfaces.IGameObject actor) { }
        public void SetPropActor(string name, ObjectGuid prop) { }
        public void SetParameter(string name, string value) { }
        public void SetParameter(string name, string value, ProductVersion version) { }
        public void SetParameter(string name, Enum value) { }
        public void AddOneShotScriptEventHandler(uint eventId, SacsEventHandler handler) { }
        public void EnterState(string actor, string state) { }
        public void RequestState(string actor, string state) { }
        public void RequestState(bool wait, string actor, string state) { }
        public void Dispose() { }
    }
}
