// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Math types, camera, effects, sound, thumbnails and object design: no rendering; generated pictures become resources.
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;

namespace Sims3.SimIFace
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Vector4(Vector3 v, float w) : this(v.x, v.y, v.z, w) { }
    }

    /// <summary>An object's transform: right, up and at axes (assumed orthonormal) and the position.</summary>
    public struct Matrix44
    {
        public Vector4 right, up, at, pos;
        public Matrix44(Vector4 right, Vector4 up, Vector4 at, Vector4 pos) { this.right = right; this.up = up; this.at = at; this.pos = pos; }
        private static float Dot(Vector4 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public Vector3 TransformVector(Vector3 v) { return new Vector3(right) * v.x + new Vector3(up) * v.y + new Vector3(at) * v.z; }
        public Vector3 InverseTransformVector(Vector3 v) { return new Vector3(Dot(right, v), Dot(up, v), Dot(at, v)); }
        public Vector3 InverseTransformPoint(Vector3 p) { return InverseTransformVector(p - new Vector3(pos)); }
    }

    public struct Color
    {
    }

    public enum Slot : uint { None = 0 }

    public enum WorldName : uint { Undefined = 0, SunsetValley, RiverView, TwinBrook, Bridgeport, AppaloosaPlains, StarlightShores, MoonlightFalls, IslaParadiso, UserCreated }

    [Flags]
    public enum HiddenFlags : uint { Nothing = 0, Model = 1, Shadow = 2, Everything = 0xFFFFFFFF }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class PersistableStaticAttribute : Attribute { }

    public interface IPersistPreSave { void PersistPreSave(); }

    public static class StringTable
    {
        public static string GetLocale() { return GameHost.Locale; }
    }

    /// <summary>The camera: where it looks is kept; the stand-in draws nothing.</summary>
    public static class CameraController
    {
        private static Vector3 sPosition, sTarget;
        private static bool sMapView;
        public static bool IsMapViewModeEnabled() { return sMapView; }
        public static void DisableMapViewMode() { sMapView = false; }
        /// <summary>
        /// Unlock, Untether and FinishTimeLerp have empty bodies in this stub, whereas in the game
        /// these calls act on the live camera.
        /// </summary>
        public static void Unlock() { }
        public static void Untether() { }
        public static void FinishTimeLerp() { }
        /// <summary>
        /// Only the two points are stored, for GetTarget to return; the game moves the camera view
        /// to them.
        /// </summary>
        public static void SetPositionAndTarget(Vector3 position, Vector3 target) { sPosition = position; sTarget = target; }
        public static Vector3 GetTarget() { return sTarget; }
    }

    public class VisualEffect : IDisposable
    {
        public enum TransitionType { SoftTransition, HardTransition }
        public string Name { get; private set; }
        public Vector3 Position { get; private set; }
        public bool Playing { get; private set; }
        private VisualEffect(string name) { Name = name; }
        public static VisualEffect Create(string name) { return string.IsNullOrEmpty(name) ? null : new VisualEffect(name); }
        /// <summary>
        /// The two axes are ignored here, so only the position is kept; the game orients the effect
        /// along them.
        /// </summary>
        public void SetPosAndOrient(Vector3 position, Vector3 xAxis, Vector3 zAxis) { Position = position; }
        public void SetAutoDestroy(bool autoDestroy) { }
        public void SetNeverHide(bool neverHide) { }
        public void SetEffectLifeScale(float scale) { }
        public void SetFloatParams(int index, float[] values) { }
        /// <summary>
        /// Only the Playing flag changes in this stub; the game draws the effect in the world.
        /// </summary>
        public void SubmitOneShotEffect(TransitionType transition) { Playing = true; }
        public void Stop(TransitionType transition) { Playing = false; }
        public void Stop() { Playing = false; }
        public void Dispose() { Playing = false; }
    }

    /// <summary>Sounds: handles are made and remembered as playing or not; nothing is heard.</summary>
    public static class Audio
    {
        internal static readonly Dictionary<uint, string> sSounds = new Dictionary<uint, string>();
        internal static readonly HashSet<uint> sPlaying = new HashSet<uint>();
        private static uint sNext = 1;
        public static uint CreateSound(string name) { uint h = sNext++; sSounds[h] = name; return h; }
        /// <summary>
        /// The property and value are dropped by this stub, unlike the game, where they change how
        /// the sound plays.
        /// </summary>
        public static void SetSoundProperty(uint handle, uint property, float value) { }
        public static void StartSoundById(uint handle) { if (sSounds.ContainsKey(handle)) sPlaying.Add(handle); }
        public static void StopSound(uint handle) { sPlaying.Remove(handle); }
    }

    public class Sound
    {
        protected readonly uint mHandle;
        protected Sound(string name) { mHandle = Audio.CreateSound(name); }
        public void Start() { Audio.StartSoundById(mHandle); }
        public void Stop() { Audio.StopSound(mHandle); }
        public void Dispose() { Audio.StopSound(mHandle); Audio.sSounds.Remove(mHandle); }
    }

    public class ObjectSound : Sound
    {
        public ObjectGuid ObjectId { get; private set; }
        public ObjectSound(ObjectGuid objectId, string name) : base(name) { ObjectId = objectId; }
        public void StartLoop() { Start(); }
    }

    public static class Animation
    {
        /// <summary>Animation clips that exist: those of the installed content.</summary>
        public static bool ClipExists(ulong clip, uint group) { return GameWorld.InstalledContent.Contains(clip); }
    }

    public enum ThumbnailSize { Small, Medium, Large, ExtraLarge }
    [Flags]
    public enum ThumbnailSizeMask { Small = 1, Medium = 2, Large = 4, ExtraLarge = 8 }
    public enum ThumbnailCamera { Default }
    public enum ThumbnailTechnique { Default }

    public struct ThumbnailKey
    {
        public ResourceKey mDescKey;
        public int mIndex;
        public ThumbnailSize mSize;
        public ThumbnailKey(SimOutfit outfit, int index, ThumbnailSize size, ThumbnailCamera camera, ThumbnailTechnique technique)
        { mDescKey = outfit == null ? ResourceKey.kInvalidResourceKey : outfit.Key; mIndex = index; mSize = size; }
    }

    public delegate bool PrepareThumbnailObject(ObjectGuid templateId, ObjectGuid targetId, int index, uint uintVal1, uint uintVal2, ThumbnailSize size, uint prepareType, uint uintVal3);

    /// <summary>Makes pictures of objects and sims: a picture is a new resource (PNG key) that exists from then on.</summary>
    public class ThumbnailManager
    {
        public static readonly ThumbnailManager sInstance = new ThumbnailManager();
        /// <summary>Called to pose the subjects before a picture is taken; the game's own handler poses them.</summary>
        public PrepareThumbnailObject OnPrepareObject;
        private static readonly HashSet<ResourceKey> sOutfitThumbnails = new HashSet<ResourceKey>();

        private ThumbnailManager() { OnPrepareObject = delegate { return true; }; }

        private static bool Picture(string kind, ulong subject, ulong partner, ThumbnailSizeMask size, uint prepareType, out ResourceKey key)
        {
            key = ResourceKey.kInvalidResourceKey;
            GameObject o = GameWorld.Objects.Find(g => g.ObjectId.Value == subject);
            if (o == null || o.HasBeenDestroyed || !o.InWorld) return false;
            PrepareThumbnailObject prepare = sInstance.OnPrepareObject;
            if (prepare != null) prepare(new ObjectGuid(subject), new ObjectGuid(partner), 0, 0u, 0u, ThumbnailSize.Large, prepareType, 0u);
            key = ResourceKey.CreatePNGKey(kind + ":" + subject.ToString("X16") + ":" + partner.ToString("X16") + ":" + size + ":" + GameClock.Now, 0u);
            GameWorld.InstalledContent.Add(key.InstanceId);
            return true;
        }

        public static bool GeneratePromPicture(ulong subject, ulong partner, ThumbnailSizeMask size, out ResourceKey key) { return Picture("prom", subject, partner, size, 5u, out key); }
        public static bool GeneratePhotoBoothPicture(ulong subject, ulong partner, ThumbnailSizeMask size, out ResourceKey key) { return Picture("photobooth", subject, partner, size, 4u, out key); }
        public static bool GenerateSelfPhotoPicture(ulong subject, ulong partner, ThumbnailSizeMask size, out ResourceKey key) { return Picture("selfphoto", subject, partner, size, 3u, out key); }

        /// <summary>A household portrait of an outfit: its picture resources use the given instance id.</summary>
        public static bool GenerateHouseholdSimThumbnail(ResourceKey outfitKey, ulong instance, uint group, ThumbnailSizeMask size, ThumbnailTechnique technique, bool a, bool b, CASAgeGenderFlags ageGenderSpecies)
        {
            if (outfitKey == ResourceKey.kInvalidResourceKey) return false;
            sOutfitThumbnails.Add(outfitKey);
            GameWorld.InstalledContent.Add(instance);
            return true;
        }

        public static bool KeyExistsInDB(ThumbnailKey key) { return sOutfitThumbnails.Contains(key.mDescKey); }

        /// <summary>
        /// These thumbnail setup calls do nothing here, so models, rigs, poses, offsets and
        /// rotations never reach a picture; in the game they set up the scene that is rendered.
        /// </summary>
        public static void AddModel(uint modelHandle) { }
        public static void AddRig(ResourceKey rig) { }
        public static void AddPose(string pose, ProductVersion version) { }
        public static void AddDisplacement(float x, float y, float z) { }
        public static void AddRotation(float rotation) { }
        public static void AddNameSpace(string nameSpace) { }
        public static void AddOccultState(uint occultState) { }
        public static void AddSimBuilder(ulong simBuilderHandle) { }
        public static void SetHouseholdCamera(uint camera) { }
    }

    /// <summary>Design mode: the object being designed and its preset (the object's DesignPreset).</summary>
    public static class ObjectDesigner
    {
        private static GameObject sDesigning;
        public const uint DefaultPresetId = 0;
        /// <summary>The built-in colour presets of the object's resource (the world's content line), else its own preset if it has one.</summary>
        public static uint NumDesignPresets { get { return sDesigning == null ? 0u : BuiltInPresets(sDesigning) > 0 ? (uint)BuiltInPresets(sDesigning) : sDesigning.DesignPreset == null ? 0u : 1u; } }
        private static int BuiltInPresets(GameObject o) { int n; return GameWorld.ContentPresets.TryGetValue(o.ResourceKeyMadeFrom.InstanceId, out n) ? n : 0; }
        public static uint GetDesignPresetIndexFromId(uint presetId) { return presetId; }

        public static bool SetObject(ObjectGuid id)
        {
            sDesigning = GameWorld.Objects.Find(o => o.ObjectId == id && !o.HasBeenDestroyed);
            return sDesigning != null;
        }

        public static string GetDesignPreset(uint index)
        {
            if (sDesigning == null || index >= NumDesignPresets) return null;
            if (BuiltInPresets(sDesigning) == 0) return sDesigning.DesignPreset;
            return "<preset><complate name=\"Preset\" reskey=\"0x" + sDesigning.ResourceKeyMadeFrom.InstanceId.ToString("X16") + "\"><value key=\"Index\" value=\"" + index + "\"/></complate></preset>";
        }

        public static string GetObjectDesignPreset(ObjectGuid id)
        {
            GameObject o = GameWorld.Objects.Find(g => g.ObjectId == id);
            return o == null ? null : o.DesignPreset;
        }

        public static void SetPresetInfo(ObjectGuid id, string preset)
        {
            GameObject o = GameWorld.Objects.Find(g => g.ObjectId == id);
            if (o != null) o.DesignPreset = preset;
        }

        public static void EndDesigning(bool keep) { sDesigning = null; }
    }

    /// <summary>A design swap: the preset set up from complates is written to the object when applied.</summary>
    public class DesignModeSwap : IDisposable
    {
        internal ObjectGuid mTarget;
        internal string mPreset;
        public bool SetSourceObject(ObjectGuid id) { mTarget = id; return GameWorld.Objects.Exists(o => o.ObjectId == id && !o.HasBeenDestroyed); }
        public void ClearOldCompositors() { }
        public void ApplyToObject() { if (mPreset != null) ObjectDesigner.SetPresetInfo(mTarget, mPreset); }
        public void Dispose() { }
    }
}

namespace Sims3.SimIFace.Enums
{
    public enum HauntedObjectType { Default, RockingChair, RockingRiderHorse, Bed }
}
