// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// CAS: parts, outfits and the sim builder. An outfit is its list of parts; a cached outfit is kept by its key.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;

namespace Sims3.SimIFace.CAS
{
    public enum OutfitCategories
    {
        None = 0, Everyday = 1, Formalwear = 2, Formal = Formalwear, Sleepwear = 4, Swimwear = 8, Athletic = 16, Career = 32,
        Naked = 64, Special = 128, Outerwear = 256, All = 511
    }

    public enum BodyTypes
    {
        None = 0, Hair = 1, Beard = 2, UpperBody = 3, LowerBody = 4, FullBody = 5, Shoes = 6, Accessories = 7,
        Glasses = 8, Earrings = 9, Necklace = 10, Bracelet = 11, Ring = 12, Gloves = 13, Socks = 14, Hat = 15,
        Makeup = 16, Tattoo = 17, SpareOuterwear = 24, SpareTop = 25
    }

    /// <summary>A CAS part: body type, ages and genders and its parent part, as the world's catalogue defines it.</summary>
    public struct CASPart
    {
        /// <summary>The part catalogue of the installed content, by instance id.</summary>
        public static readonly Dictionary<ulong, CASPart> sCatalogue = new Dictionary<ulong, CASPart>();

        public ResourceKey Key;
        public BodyTypes BodyType;
        public CASAgeGenderFlags AgeGenderSpecies;
        public ResourceKey ParentKey;
        public string Name;

        public CASPart(ResourceKey key)
        {
            CASPart known;
            if (sCatalogue.TryGetValue(key.InstanceId, out known)) { this = known; Key = key; }
            else { Key = key; BodyType = BodyTypes.None; AgeGenderSpecies = CASAgeGenderFlags.None; ParentKey = ResourceKey.kInvalidResourceKey; Name = null; }
        }

        public CASPart(ResourceKey key, BodyTypes bodyType, CASAgeGenderFlags ageGenderSpecies, ResourceKey parent, string name)
        { Key = key; BodyType = bodyType; AgeGenderSpecies = ageGenderSpecies; ParentKey = parent; Name = name; }

        public CASAgeGenderFlags Age { get { return AgeGenderSpecies & CASAgeGenderFlags.AgeMask; } }
    }

    /// <summary>An outfit: a key and the parts (with their presets) it is made of.</summary>
    public class SimOutfit
    {
        private static readonly Dictionary<ResourceKey, SimOutfit> sCache = new Dictionary<ResourceKey, SimOutfit>();
        private readonly List<CASPart> mParts = new List<CASPart>();
        internal readonly Dictionary<ResourceKey, string> mPresets = new Dictionary<ResourceKey, string>();

        public SimOutfit(ResourceKey key)
        {
            Key = key;
            SimOutfit cached;
            if (sCache.TryGetValue(key, out cached)) { mParts.AddRange(cached.mParts); foreach (var p in cached.mPresets) mPresets[p.Key] = p.Value; RigKey = cached.RigKey; }
        }

        /// <summary>An outfit of the given parts; outfits made later with its key have the same parts.</summary>
        public SimOutfit(ResourceKey key, IEnumerable<CASPart> parts, ResourceKey rig)
        {
            Key = key; RigKey = rig;
            if (parts != null) mParts.AddRange(parts);
            sCache[key] = this;
        }

        public ResourceKey Key { get; private set; }
        public ResourceKey RigKey { get; private set; }
        public bool IsValid { get { return Key != ResourceKey.kInvalidResourceKey; } }
        public CASPart[] Parts { get { return mParts.ToArray(); } }
        public override string ToString() { return Key.ToString(); }
    }

    /// <summary>Builds an outfit from parts; CacheOutfit makes it a SimOutfit known by its key.</summary>
    public class SimBuilder : IDisposable
    {
        private static uint sNextHandle = 1;
        private readonly List<CASPart> mParts = new List<CASPart>();
        private readonly Dictionary<ResourceKey, string> mPresets = new Dictionary<ResourceKey, string>();

        public bool UseCompression { get; set; }
        public uint TextureSize { get; set; }
        public bool WaitForTextures { get; set; }
        public ResourceKey Rig { get; set; }
        public uint ModelHandle { get; private set; }
        public ulong SimBuilderHandle { get; private set; }

        public SimBuilder() { SimBuilderHandle = sNextHandle++; }

        public void Clear() { mParts.Clear(); mPresets.Clear(); ModelHandle = 0; }

        public bool AddPart(CASPart part)
        {
            if (part.Key == ResourceKey.kInvalidResourceKey) return false;
            mParts.RemoveAll(p => p.Key == part.Key);
            mParts.Add(part);
            return true;
        }

        public void RemoveParts(BodyTypes[] types)
        {
            if (types != null) mParts.RemoveAll(p => Array.IndexOf(types, p.BodyType) >= 0);
        }

        public void SetPartPreset(ResourceKey part, string unused, string preset) { mPresets[part] = preset; }
        internal string GetPartPreset(ResourceKey part) { string p; return mPresets.TryGetValue(part, out p) ? p : null; }

        internal void Load(SimOutfit outfit)
        {
            Clear();
            if (outfit == null) return;
            mParts.AddRange(outfit.Parts);
            foreach (KeyValuePair<ResourceKey, string> p in outfit.mPresets) mPresets[p.Key] = p.Value;
            Rig = outfit.RigKey;
        }

        public void BuildModel(uint a, uint b) { ModelHandle = mParts.Count == 0 ? 0u : (uint)SimBuilderHandle; }

        public ResourceKey CacheOutfit(string name)
        {
            string parts = string.Join(",", mParts.Select(p => p.Key.ToString() + "=" + GetPartPreset(p.Key)));
            ResourceKey key = new ResourceKey(ResourceUtils.HashString64(name + "|" + parts), 0x025ED6F4U, 0U);
            SimOutfit outfit = new SimOutfit(key, mParts, Rig);
            foreach (KeyValuePair<ResourceKey, string> p in mPresets) outfit.mPresets[p.Key] = p.Value;
            return key;
        }

        /// <summary>Reads a design preset (XML of complates) into (root complate name, complates by name).</summary>
        public static object GetPresetEntryFromPresetString(string preset)
        {
            Dictionary<string, Sims3.Metadata.Complate> complates = Sims3.Metadata.Complate.ParsePreset(preset);
            if (complates == null || complates.Count == 0) return null;
            return new KeyValuePair<string, Dictionary<string, Sims3.Metadata.Complate>>(complates.Keys.First(), complates);
        }

        public void Dispose() { Clear(); }
    }

    public static class CASUtils
    {
        /// <summary>The key of the outfit a sim (or mannequin) is wearing.</summary>
        public static Func<GameObject, ResourceKey> WornOutfit = o => ResourceKey.kInvalidResourceKey;

        public static ResourceKey GetOutfitInGameObject(ObjectGuid id)
        {
            GameObject o = GameWorld.Objects.Find(g => g.ObjectId == id);
            return o == null ? ResourceKey.kInvalidResourceKey : WornOutfit(o);
        }

        public static string PartDataGetName(ResourceKey key)
        {
            CASPart part;
            return CASPart.sCatalogue.TryGetValue(key.InstanceId, out part) ? part.Name : null;
        }

        /// <summary>The rig of a body: one per age, gender and species.</summary>
        public static ResourceKey GetRigKeyForAgeGenderSpecies(CASAgeGenderFlags ageGenderSpecies)
        {
            return new ResourceKey(ResourceUtils.HashString64("rig:" + (uint)ageGenderSpecies), 0x8EAF13DEU, 0U);
        }
    }
}

namespace Sims3.Gameplay.CAS
{
    public static class OutfitUtils
    {
        /// <summary>Loads an outfit's parts into the builder.</summary>
        public static void SetOutfit(SimBuilder builder, SimOutfit outfit, SimDescriptionCore description)
        {
            if (builder != null) builder.Load(outfit);
        }

        public static void SetOutfit(SimBuilder builder, SimOutfit outfit, SimDescriptionCore description, bool unused) { SetOutfit(builder, outfit, description); }

        public static void ApplyPresetStringToPart(SimBuilder builder, CASPart part, string preset)
        {
            if (builder != null) builder.SetPartPreset(part.Key, null, preset);
        }
    }
}
