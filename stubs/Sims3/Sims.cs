// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Sims, their descriptions and households; death and the grave it leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;

namespace Sims3.SimIFace.CAS
{
    [Flags]
    public enum CASAgeGenderFlags : uint
    {
        None = 0, Baby = 1, Toddler = 2, Child = 4, Teen = 8, YoungAdult = 16, Adult = 32, Elder = 64, AgeMask = 127,
        Human = 0x100, SpeciesMask = 0xF00, Male = 0x1000, Female = 0x2000, GenderMask = 0x3000
    }
}

namespace Sims3.Gameplay.CAS
{
    /// <summary>Who a sim is: name, age, gender, household, and whether alive, dead (how) or a ghost.</summary>
    public partial class SimDescription
    {
        public enum DeathType
        {
            None, Drown, Starve, Thirst, Burn, Freeze, ScubaDrown, Shark, Electrocution, Meteor, OldAge, HauntingCurse,
            JellyBeanDeath, Jetpack, BluntForceTrauma, Ranting, Transmuted, HumanStatue, MermaidDehydrated, Robot, Causality
        }

        internal static readonly List<SimDescription> sAll = new List<SimDescription>();
        private static ulong sNextId = 0x00A0000000000001UL;

        public SimDescription() { SimDescriptionId = sNextId++; sAll.Add(this); }

        public ulong SimDescriptionId { get; internal set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
        public CASAgeGenderFlags Age { get; set; }
        public CASAgeGenderFlags Gender { get; set; }
        public bool IsFemale { get { return Gender == CASAgeGenderFlags.Female; } }
        public bool IsMale { get { return !IsFemale; } }
        public CASAgeGenderFlags AgeGenderSpecies { get { return Age | Gender | CASAgeGenderFlags.Human; } }
        public bool IsHuman { get { return true; } }
        public bool Child { get { return Age == CASAgeGenderFlags.Child; } }
        public bool Teen { get { return Age == CASAgeGenderFlags.Teen; } }
        public bool YoungAdult { get { return Age == CASAgeGenderFlags.YoungAdult; } }
        public bool Adult { get { return Age == CASAgeGenderFlags.Adult; } }
        public bool Elder { get { return Age == CASAgeGenderFlags.Elder; } }
        public bool TeenOrAbove { get { return Age >= CASAgeGenderFlags.Teen; } }
        public bool ChildOrAbove { get { return Age >= CASAgeGenderFlags.Child; } }
        public bool ChildOrBelow { get { return Age <= CASAgeGenderFlags.Child; } }
        public bool ToddlerOrBelow { get { return Age <= CASAgeGenderFlags.Toddler; } }
        public bool AgingEnabled { get; set; } = true;
        public Household Household { get; internal set; }
        public Sim CreatedSim { get; internal set; }
        public bool IsNeverSelectable { get; set; }

        public DeathType DeathStyle { get; private set; }
        public bool IsDead { get { return DeathStyle != DeathType.None; } }
        /// <summary>A dead sim whose spirit walks the world.</summary>
        public bool IsGhost { get; set; }
        public bool IsPlayableGhost { get { return IsGhost; } }

        public void SetDeathStyle(DeathType type, bool isPlayableGhost)
        {
            DeathStyle = type;
            IsGhost = type != DeathType.None && isPlayableGhost;
        }

        /// <summary>Puts the sim into the world at a position (a ghost of a dead sim, or a living one).</summary>
        public Sim Instantiate(Vector3 position)
        {
            if (CreatedSim != null && !CreatedSim.HasBeenDestroyed) { CreatedSim.SetPosition(position); CreatedSim.AddToWorld(); return CreatedSim; }
            Sim sim = new Sim(this);
            sim.SetPosition(position);
            sim.AddToWorld();
            EventTracker.SendEvent(EventTypeId.kSimInstantiated, sim);
            return sim;
        }

        public static SimDescription Find(ulong id) { return sAll.FirstOrDefault(d => d.SimDescriptionId == id); }
        public static List<SimDescription> GetAll() { return new List<SimDescription>(sAll); }

        public override string ToString() { return FullName; }
    }

    /// <summary>A household: members, home lot and funds; the active household is the player's.</summary>
    public partial class Household
    {
        public static readonly List<Household> sHouseholdList = new List<Household>();
        public static Household ActiveHousehold { get; set; }
        public static Household NpcHousehold { get { return sHouseholdList.FirstOrDefault(h => h.Name == "NPC"); } }
        private static ulong sNextId = 0x00B0000000000001UL;

        private readonly List<SimDescription> mMembers = new List<SimDescription>();

        public Household() { HouseholdId = sNextId++; sHouseholdList.Add(this); }

        public ulong HouseholdId { get; internal set; }
        public string Name { get; set; }
        public Lot LotHome { get; set; }
        public int FamilyFunds { get; set; }
        public List<SimDescription> SimDescriptions { get { return mMembers.ToList(); } }
        public List<SimDescription> AllSimDescriptions { get { return mMembers.ToList(); } }
        public List<Sim> Sims { get { return mMembers.Where(d => d.CreatedSim != null && !d.CreatedSim.HasBeenDestroyed).Select(d => d.CreatedSim).ToList(); } }
        public List<Sim> AllActors { get { return Sims; } }
        public int NumMembers { get { return mMembers.Count; } }

        public void ModifyFamilyFunds(int delta) { FamilyFunds += delta; }
        public bool Contains(SimDescription desc) { return mMembers.Contains(desc); }

        public void Add(SimDescription desc)
        {
            if (desc == null || mMembers.Contains(desc)) return;
            if (desc.Household != null) desc.Household.mMembers.Remove(desc);
            mMembers.Add(desc);
            desc.Household = this;
        }

        public void AddTemporary(SimDescription desc) { Add(desc); }
        public void Remove(SimDescription desc) { if (mMembers.Remove(desc) && desc.Household == this) desc.Household = null; }
        public void RemoveTemporary(SimDescription desc) { Remove(desc); }

        public static Household Find(ulong id) { return sHouseholdList.FirstOrDefault(h => h.HouseholdId == id); }

        public override string ToString() { return Name; }
    }
}

namespace Sims3.Gameplay.Actors
{
    using Sims3.Gameplay.CAS;

    /// <summary>A sim in the world, with its queue of interactions and exit reasons.</summary>
    public partial class Sim : GameObject, IActor
    {
        public Sim(SimDescription description)
        {
            SimDescription = description;
            description.CreatedSim = this;
            InteractionQueue = new InteractionQueue(this);
        }

        public Sim() : this(new SimDescription()) { }

        public SimDescription SimDescription { get; private set; }
        public InteractionQueue InteractionQueue { get; private set; }
        public string FullName { get { return SimDescription.FullName; } }
        public string Name { get { return SimDescription.FirstName; } }
        public ulong SimDescriptionId { get { return SimDescription.SimDescriptionId; } }
        public Household Household { get { return SimDescription.Household; } }
        public Lot LotHome { get { return Household == null ? null : Household.LotHome; } }
        public bool IsSelectable { get { return Household != null && Household == Household.ActiveHousehold && !SimDescription.IsNeverSelectable; } }
        public bool IsActiveSim { get { return this == ActiveActor; } }
        public bool IsHuman { get { return true; } }
        public bool IsDying { get; internal set; }
        public InteractionInstance CurrentInteraction { get { return InteractionQueue.RunningInteraction; } }
        public override string CatalogName { get { return FullName; } }

        public static Sim ActiveActor { get; set; }

        private ExitReason mExitReasons;
        public ExitReason ExitReason { get { return mExitReasons; } }
        public void AddExitReason(ExitReason reason) { mExitReasons |= reason; }
        public void RemoveExitReason(ExitReason reason) { mExitReasons &= ~reason; }
        public bool HasExitReason(ExitReason reason) { return (mExitReasons & reason) != 0; }
        public bool HasExitReason() { return mExitReasons != ExitReason.None; }
        internal void ClearExitReasons() { mExitReasons = ExitReason.None; }
        public bool WaitForExitReason(float minutes, ExitReason reason)
        {
            long end = GameClock.Now + Sims3.Gameplay.Utilities.SimClock.ConvertToTicks(minutes, Sims3.Gameplay.Utilities.TimeUnit.Minutes);
            while (GameClock.Now < end) { if (HasExitReason(reason)) return true; Simulator.Sleep((uint)GameClock.TicksPerMinute); }
            return HasExitReason(reason);
        }

        public override void Destroy()
        {
            InteractionQueue.CancelAllInteractions();
            if (SimDescription.CreatedSim == this) SimDescription.CreatedSim = null;
            base.Destroy();
        }
    }
}
