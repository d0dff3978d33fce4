// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// A sim's inner systems: motives, buffs, traits, occults, reactions, overlays and autonomy.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI.Hud;

namespace Sims3.Gameplay.Autonomy
{
    public enum CommodityKind
    {
        None = 0, Hunger = 17774806, Bladder = 17774807, Energy = 17774808, Hygiene = 17774809, Fun = 17774810, Comfort = 17774811, Social = 17774816
    }

    public static class CommodityTest
    {
        public static bool IsPhysicalMotive(CommodityKind kind) { return kind == CommodityKind.Hunger || kind == CommodityKind.Bladder || kind == CommodityKind.Energy || kind == CommodityKind.Hygiene; }
    }

    public sealed class MotiveTuning
    {
        public readonly CommodityKind Commodity;
        internal MotiveTuning(CommodityKind commodity) { Commodity = commodity; }
    }

    /// <summary>One need of a sim, from -100 (failing) to 100 (full); it does not decay while frozen.</summary>
    public class Motive
    {
        public bool mInstanceHasDecay = true;
        public float mValue;
        public Motive(CommodityKind kind, float value) { Commodity = kind; mValue = value; Tuning = new MotiveTuning(kind); }
        public CommodityKind Commodity { get; private set; }
        public MotiveTuning Tuning { get; private set; }
        public float Value { get { return mValue; } set { mValue = Math.Max(-100f, Math.Min(100f, value)); } }
        public float GetIdealMotiveValue() { return 100f; }
        /// <summary>
        /// In the game this call refreshes the need moodlets, such as hungry or tired, from the
        /// motive's value. This stub's body is empty, so no buff is added or removed through it.
        /// </summary>
        public void UpdateMotiveBuffs(Sim sim, CommodityKind kind, int unused) { }
        public void FreezeDecay(bool freeze) { mInstanceHasDecay = !freeze; }
    }

    public interface IMetaObject { }

    /// <summary>A sim's autonomy, and the public places autonomous sims may visit.</summary>
    public class Autonomy
    {
        private static readonly List<IMetaObject> sPublic = new List<IMetaObject>();
        public bool AllowedToRunMetaAutonomy { get; set; } = true;
        public static IEnumerable<IMetaObject> PublicMetaObjects { get { return sPublic.ToList(); } }
        public static void AddPublicMetaObject(Lot lot) { if (lot != null && !sPublic.Contains(lot)) sPublic.Add(lot); }
        public static void RemovePublicMetaObject(Lot lot) { sPublic.Remove(lot); }
    }
}

namespace Sims3.Gameplay.Core
{
    public partial class Lot : IMetaObject { }
}

namespace Sims3.Gameplay.ActorSystems
{
    /// <summary>The needs of a sim, by commodity.</summary>
    public class Motives
    {
        private readonly Sim mSim;
        public readonly Dictionary<int, Motive> mMotives = new Dictionary<int, Motive>();

        public Motives(Sim sim)
        {
            mSim = sim;
            foreach (CommodityKind kind in new[] { CommodityKind.Hunger, CommodityKind.Bladder, CommodityKind.Energy, CommodityKind.Hygiene, CommodityKind.Fun, CommodityKind.Comfort, CommodityKind.Social })
                mMotives[(int)kind] = new Motive(kind, 100f);
        }

        public bool HasMotive(CommodityKind kind) { return mMotives.ContainsKey((int)kind); }
        public Motive GetMotive(CommodityKind kind) { Motive m; return mMotives.TryGetValue((int)kind, out m) ? m : null; }
        public float GetValue(CommodityKind kind) { Motive m = GetMotive(kind); return m == null ? 0f : m.Value; }
        public void SetValue(CommodityKind kind, float value) { Motive m = GetMotive(kind); if (m != null) m.Value = value; }
        public void FreezeDecay(CommodityKind kind, bool freeze) { Motive m = GetMotive(kind); if (m != null) m.FreezeDecay(freeze); }
        public void RestoreDecay(CommodityKind kind) { FreezeDecay(kind, false); }
        internal bool IsFailingPhysical() { return mMotives.Values.Any(m => CommodityTest.IsPhysicalMotive(m.Commodity) && m.Value <= -50f); }
        public override string ToString() { return string.Join(" ", mMotives.Values.Select(m => m.Commodity + "=" + m.Value.ToString("0"))); }
    }

    public enum BuffNames : ulong { Undefined = 0 }
    public enum Origin { None, FromWitnessingDeath, FromSeeingGhost }

    /// <summary>The buffs (moodlets) a sim has: the game's own and those of loaded buff data.</summary>
    public class BuffManager
    {
        private static readonly HashSet<ulong> sLoadedBuffs = new HashSet<ulong>();
        private readonly Sim mSim;
        private readonly Dictionary<ulong, Origin> mBuffs = new Dictionary<ulong, Origin>();
        public BuffManager(Sim sim) { mSim = sim; }

        /// <summary>Reads buff definitions of an installed XML resource; their buffs can be added from then on.</summary>
        public static void ParseBuffData(Sims3.Gameplay.Utilities.XmlDbData data, bool custom)
        {
            if (data == null) return;
            foreach (System.Xml.Linq.XElement buff in data.Document.Descendants("Buff")) sLoadedBuffs.Add(ulong.Parse((string)buff.Attribute("Guid")));
        }

        private static bool IsKnown(ulong guid) { return guid != 0 && (Enum.IsDefined(typeof(BuffNames), guid) || sLoadedBuffs.Contains(guid)); }

        public bool AddElement(ulong guid, Origin origin) { if (!IsKnown(guid)) return false; mBuffs[guid] = origin; return true; }
        public bool HasElement(BuffNames buff) { return mBuffs.ContainsKey((ulong)buff); }
        public bool RemoveElement(BuffNames buff) { return mBuffs.Remove((ulong)buff); }
        public override string ToString() { return string.Join(",", mBuffs.Keys.Select(k => Enum.IsDefined(typeof(BuffNames), k) ? ((BuffNames)k).ToString() : "0x" + k.ToString("X16"))); }
    }

    public enum TraitNames : ulong { LuckyDog = 1, Unlucky = 0x04C800171BD46B00UL, Loser = 0xB82D0015B9294440UL }

    /// <summary>The traits of a sim (the world gives them).</summary>
    public class TraitManager
    {
        private readonly HashSet<TraitNames> mTraits = new HashSet<TraitNames>();
        public bool HasElement(TraitNames trait) { return mTraits.Contains(trait); }
    }

    public enum ReactionTypes { None, Cringe, Socializing, Shocked, Scared, Cry }
    public enum ReactionSpeed { Immediate, ImmediateWithoutOverlay, AfterInteraction }
    public enum AwarenessLevel { Low, Medium, High }

    public class ReactionBroadcasterParams { public float Radius = 10f; }

    /// <summary>Makes the sims near an object react: start for each sim around it now, end when it is disposed.</summary>
    public class ReactionBroadcaster
    {
        public delegate void BroadcastCallback(Sim sim, ReactionBroadcaster broadcaster);
        private readonly List<Sim> mReacting = new List<Sim>();
        private readonly BroadcastCallback mEnd;

        public ReactionBroadcaster(GameObject source, ReactionBroadcasterParams parameters, BroadcastCallback start, BroadcastCallback end)
        {
            mEnd = end;
            float radius = parameters == null ? 10f : parameters.Radius;
            if (source == null) return;
            foreach (Sim sim in Sims3.StandIn.GameWorld.Sims())
                if (sim != source && sim.InWorld && (sim.Position - source.Position).Length() <= radius) { mReacting.Add(sim); if (start != null) start(sim, this); }
        }

        public void Dispose()
        {
            foreach (Sim sim in mReacting) if (mEnd != null) mEnd(sim, this);
            mReacting.Clear();
        }
    }

    public class OccultBaseClass
    {
        public OccultTypes ClassOccultType { get; private set; }
    }

    /// <summary>The occult kinds a sim is (vampire, genie, ...), as the world gives them.</summary>
    public class OccultManager
    {
        public readonly List<OccultBaseClass> mOccultList = new List<OccultBaseClass>();
        public OccultTypes CurrentOccultTypes { get { OccultTypes all = OccultTypes.None; foreach (OccultBaseClass o in mOccultList) all |= o.ClassOccultType; return all; } }
        public bool HasOccultType(OccultTypes type) { return (CurrentOccultTypes & type) != 0; }
    }

    public class AgingState
    {
        public bool SimBuilderTaskDeferred { get; set; }
        public void PreInstantiateSim(ref ResourceKey outfitKey) { }
    }

    public class BuffExhausted
    {
        /// <summary>An exhausted sim drops where it stands and sleeps a while; its energy comes back.</summary>
        public class PassOut : Interaction<Sim, Sim>
        {
            public override bool Run()
            {
                bool slept = DoTimedLoop(120f);
                if (slept) Actor.Motives.SetValue(CommodityKind.Energy, 0f);
                return slept;
            }
        }
    }

    public class Overlay
    {
        public Overlay(ReactionTypes reaction, Sim actor, int lookAtPriority) { }
    }

    public class OverlayInstance
    {
        public OverlayInstance(Overlay overlay, Sim actor, object unused) { }
    }
}

namespace Sims3.Gameplay.Actors
{
    using Sims3.Gameplay.ActorSystems;

    /// <summary>The animations layered over what the sim does (talking, reacting).</summary>
    public class OverlayComponent
    {
        public enum OverlayLevels { None = 0, Head = 1, UpperBody = 2, FullBody = 3 }
        public int mInteractionPartsUsedFlags;
        public OverlayInstance CurrentOverlay { get; private set; }
        public void UpdateInteractionFreeParts(OverlayLevels level, AnimationPriority priority) { mInteractionPartsUsedFlags = (int)level; }
        public void RequestOverlay(OverlayInstance overlay, bool unused, AwarenessLevel awareness) { CurrentOverlay = overlay; }
    }
}
