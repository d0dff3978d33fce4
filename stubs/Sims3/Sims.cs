// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Sims, their descriptions and households; death and the grave it leaves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;
using Sims3.UI.Hud;

namespace Sims3.SimIFace.CAS
{
    /// <summary>
    /// Imitates the game's sim data. A new SimDescription joins a static list, which Find, GetAll
    /// and IsValidDescription search until Dispose takes it out. Household keeps its members and
    /// takes a description out of its old household when it is added. Sim ties itself to its
    /// description as CreatedSim and lets go of it on Destroy. Death is a stored DeathType with a
    /// ghost flag. Instantiate reuses a live CreatedSim or makes a new Sim, places it, and sends
    /// kSimInstantiated for a new one.
    /// </summary>
    [Flags]
    public enum CASAgeGenderFlags : uint
    {
        None = 0, Baby = 1, Toddler = 2, Child = 4, Teen = 8, YoungAdult = 16, Adult = 32, Elder = 64, AgeMask = 127,
        Human = 0x100, SpeciesMask = 0xF00, Male = 0x1000, Female = 0x2000, GenderMask = 0x3000
    }
}

namespace Sims3.Gameplay.CAS
{
    /// <summary>The outfits of a sim by category (each category an ArrayList of SimOutfit).</summary>
    public class OutfitCategoryMap
    {
        private readonly Dictionary<OutfitCategories, ArrayList> mMap = new Dictionary<OutfitCategories, ArrayList>();
        public object this[OutfitCategories category] { get { ArrayList l; return mMap.TryGetValue(category, out l) ? l : null; } }
        internal ArrayList Get(OutfitCategories category, bool create)
        {
            ArrayList l;
            if (!mMap.TryGetValue(category, out l) && create) mMap[category] = l = new ArrayList();
            return l;
        }
        internal void Remove(OutfitCategories category) { mMap.Remove(category); }
    }

    /// <summary>The part of a description that holds its special (named) outfits.</summary>
    public class SimDescriptionCore
    {
        internal readonly Dictionary<string, SimOutfit> mSpecialOutfits = new Dictionary<string, SimOutfit>();
        public SimOutfit GetSpecialOutfit(string name) { SimOutfit o; return name != null && mSpecialOutfits.TryGetValue(name, out o) ? o : null; }
    }

    /// <summary>Who a sim is: name, age, gender, household, outfits, career, and whether alive, dead (how) or a ghost.</summary>
    public partial class SimDescription : SimDescriptionCore
    {
        public enum DeathType
        {
            None, Drown, Starve, Thirst, Burn, Freeze, ScubaDrown, Shark, Electrocution, Meteor, OldAge, HauntingCurse,
            JellyBeanDeath, Jetpack, BluntForceTrauma, Ranting, Transmuted, HumanStatue, MermaidDehydrated, Robot, Causality
        }

        public enum Repository { None = 0, Local = 1, Household = 2, BinHousehold = 3, Saved = 4 }

        internal static readonly List<SimDescription> sAll = new List<SimDescription>();
        private static ulong sNextId = 0x00A0000000000001UL;

        public SimDescription()
        {
            // Ids look random, as the game's do (the mod derives per-sim rolls from them).
            SimDescriptionId = unchecked(sNextId++ * 0x9E3779B97F4A7C15UL) >> 4 | 1UL; sAll.Add(this); CareerManager = new CareerManager(this);
            // A sim made by the game has an outfit in each of its basic categories.
            foreach (OutfitCategories c in new[] { OutfitCategories.Everyday, OutfitCategories.Formalwear, OutfitCategories.Sleepwear, OutfitCategories.Swimwear, OutfitCategories.Athletic, OutfitCategories.Naked, OutfitCategories.Outerwear })
                AddOutfit(new SimOutfit(new ResourceKey(ResourceUtils.HashString64("Outfit" + SimDescriptionId + c), 0x025ED6F4U, 0U),
                    new[] { new CASPart(new ResourceKey(ResourceUtils.HashString64("Body" + c), 0x034AEECBU, 0U), BodyTypes.FullBody, CASAgeGenderFlags.None, ResourceKey.kInvalidResourceKey, "body") }, ResourceKey.kInvalidResourceKey), c, false);
        }
        public SimDescription(SimOutfit outfit) : this() { if (outfit != null) mOutfits.Get(OutfitCategories.Everyday, true)[0] = outfit; }

        public ulong SimDescriptionId { get; internal set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
        public CASAgeGenderFlags Age { get; set; }
        public CASAgeGenderFlags Gender { get; set; }
        public CASAgeGenderFlags Species { get; set; } = CASAgeGenderFlags.Human;
        public bool IsFemale { get { return Gender == CASAgeGenderFlags.Female; } }
        public CASAgeGenderFlags AgeGenderSpecies { get { return Age | Gender | Species; } }
        public bool IsHuman { get { return Species == CASAgeGenderFlags.Human; } }
        public bool IsHorse { get; set; }
        public bool IsEP11Bot { get; set; }
        public bool IsAlien { get; set; }
        public bool IsVampire { get { return OccultManager.HasOccultType(OccultTypes.Vampire); } }
        public bool IsGenie { get { return OccultManager.HasOccultType(OccultTypes.Genie); } }
        public bool IsWerewolf { get { return OccultManager.HasOccultType(OccultTypes.Werewolf); } }
        public bool IsSupernaturalForm { get; set; }
        public bool IsUsingMaternityOutfits { get; set; }
        public bool CanBeKilledOnJob { get; set; } = true;
        public float LifetimeHappiness { get; set; }
        public int CareerOutfitIndex { get; set; }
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
        /// <summary>The game's age transition when the sim's time in its age is up: the next age, unless aging is off.</summary>
        public void AgeUp()
        {
            if (!AgingEnabled || IsDead || Age == CASAgeGenderFlags.Elder) return;
            Age = (CASAgeGenderFlags)((uint)Age << 1);
            EventTracker.SendEvent(new SimDescriptionEvent(EventTypeId.kSimAgeTransition, this));
        }
        public AgingState AgingState { get; } = new AgingState();
        public Household Household { get; internal set; }
        public Sim CreatedSim { get; internal set; }
        public bool IsNeverSelectable { get; set; }
        public bool IsValidDescription { get { return sAll.Contains(this); } }
        public OccultManager OccultManager { get; } = new OccultManager();
        public TraitManager TraitManager { get; } = new TraitManager();
        public CareerManager CareerManager { get; private set; }
        public Occupation Occupation { get { return CareerManager.Occupation; } }

        public DeathType DeathStyle { get; private set; }
        public bool IsDead { get { return DeathStyle != DeathType.None; } }
        /// <summary>A dead sim whose spirit walks the world.</summary>
        public bool IsGhost { get; set; }

        public void SetDeathStyle(DeathType type, bool isPlayableGhost)
        {
            DeathStyle = type;
            IsGhost = type != DeathType.None && isPlayableGhost;
        }

        public OutfitCategoryMap mOutfits = new OutfitCategoryMap();
        public OutfitCategoryMap mMaternityOutfits = new OutfitCategoryMap();

        public SimOutfit GetOutfit(OutfitCategories category, int index)
        {
            ArrayList list = (IsUsingMaternityOutfits ? mMaternityOutfits : mOutfits).Get(category, false);
            return list != null && index >= 0 && index < list.Count ? list[index] as SimOutfit : null;
        }

        public int AddOutfit(SimOutfit outfit, OutfitCategories category, bool unused)
        {
            ArrayList list = mOutfits.Get(category, true);
            list.Add(outfit);
            return list.Count - 1;
        }

        public void RemoveOutfits(OutfitCategories category, bool unused) { mOutfits.Remove(category); }

        public int HasOutfit(OutfitCategories category, ResourceKey key)
        {
            ArrayList list = mOutfits.Get(category, false);
            if (list != null) for (int i = 0; i < list.Count; i++) if (list[i] is SimOutfit && ((SimOutfit)list[i]).Key == key) return i;
            return -1;
        }

        public int AddSpecialOutfit(SimOutfit outfit, string name)
        {
            if (outfit == null || name == null) return -1;
            mSpecialOutfits[name] = outfit;
            return mSpecialOutfits.Count - 1;
        }

        public void RemoveSpecialOutfit(string name) { if (name != null) mSpecialOutfits.Remove(name); }

        public bool AcquireOccupation(AcquireOccupationParameters parameters) { return CareerManager.Acquire(parameters.Occupation); }

        /// <summary>Puts the sim into the world at a position (a ghost of a dead sim, or a living one).</summary>
        public Sim Instantiate(Vector3 position)
        {
            if (CreatedSim != null && !CreatedSim.HasBeenDestroyed) { CreatedSim.SetPosition(position); CreatedSim.AddToWorld(); return CreatedSim; }
            Sim sim = new Sim(this);
            sim.SetPosition(position);
            sim.AddToWorld();
            EventTracker.SendEvent(EventTypeId.kSimInstantiated, null, sim);
            return sim;
        }

        public Sim Instantiate(Vector3 position, ResourceKey outfitKey) { return Instantiate(position); }

        public void Fixup() { }
        public void PushAgingEnabledToAgingManager() { }

        public void Dispose()
        {
            if (CreatedSim != null && !CreatedSim.HasBeenDestroyed) CreatedSim.Destroy();
            if (Household != null) Household.Remove(this);
            sAll.Remove(this);
            EventTracker.SendEvent(new SimDescriptionEvent(EventTypeId.kSimDescriptionDisposed, this));
        }

        public void Dispose(bool a, bool b, bool c, bool d, bool e) { Dispose(); }

        public static SimDescription Find(ulong id) { return sAll.FirstOrDefault(d => d.SimDescriptionId == id); }

        public static SimDescription[] GetAll(Repository repository)
        {
            switch (repository)
            {
                case Repository.None: return new SimDescription[0];
                case Repository.Household: return sAll.Where(d => d.Household != null).ToArray();
                case Repository.BinHousehold: return sAll.Where(d => d.Household != null && d.Household.LotHome == null && d.Household != Household.NpcHousehold).ToArray();
                default: return sAll.ToArray();
            }
        }

        public static List<SimDescription> GetAll() { return new List<SimDescription>(sAll); }

        public override string ToString() { return FullName; }
    }

    /// <summary>Makes new sims (townies) of an age: gender and name at random.</summary>
    public static class Genetics
    {
        private static readonly string[] sFemale = { "Anna", "Maria", "Olga", "Vera", "Irina" }, sMale = { "Ivan", "Pavel", "Oleg", "Viktor", "Sergei" }, sLast = { "Smirnov", "Volkov", "Lebedev", "Morozov", "Sokolov" };

        public static SimDescription MakeSim(CASAgeGenderFlags age)
        {
            bool female = RandomUtil.RandomChance01(0.5f);
            string[] first = female ? sFemale : sMale;
            return new SimDescription { Age = age, Gender = female ? CASAgeGenderFlags.Female : CASAgeGenderFlags.Male, FirstName = first[RandomUtil.GetInt(0, first.Length - 1)], LastName = sLast[RandomUtil.GetInt(0, sLast.Length - 1)] + (female ? "a" : "") };
        }
    }

    /// <summary>A household: members, home lot and funds; the active household is the player's.</summary>
    public partial class Household
    {
        public static readonly List<Household> sHouseholdList = new List<Household>();
        public static Household ActiveHousehold { get; set; }
        /// <summary>The game's household of service sims and other NPCs (always there).</summary>
        public static Household NpcHousehold { get { return sHouseholdList.FirstOrDefault(h => h.Name == "NPC") ?? new Household { Name = "NPC" }; } }
        private static ulong sNextId = 0x00B0000000000001UL;

        private readonly List<SimDescription> mMembers = new List<SimDescription>();

        public Household() { HouseholdId = sNextId++; sHouseholdList.Add(this); }

        public ulong HouseholdId { get; internal set; }
        public string Name { get; set; }
        public Lot LotHome { get; set; }
        public int FamilyFunds { get; set; }
        public bool IsSpecialHousehold { get { return this == NpcHousehold; } }
        public List<SimDescription> SimDescriptions { get { return mMembers.ToList(); } }
        public List<SimDescription> AllSimDescriptions { get { return mMembers.ToList(); } }
        public List<Sim> Sims { get { return mMembers.Where(d => d.CreatedSim != null && !d.CreatedSim.HasBeenDestroyed).Select(d => d.CreatedSim).ToList(); } }

        public void ModifyFamilyFunds(int delta) { FamilyFunds += delta; }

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
            mInventory = new Inventory(this);
            Motives = new Motives(this);
            BuffManager = new BuffManager(this);
            // The game's sims can be chatted with.
            AddInteraction(new Sims3.Gameplay.Socializing.SocialInteractionA.Definition("Chat", new string[0], null, false));
            // A living teen or older carries a cell phone, as the game gives one.
            if (description.TeenOrAbove && !description.IsDead) mInventory.TryToAdd(new Sims3.Gameplay.Objects.Electronics.PhoneCell());
        }

        public Sim() : this(new SimDescription()) { }

        public SimDescription SimDescription { get; private set; }
        public InteractionQueue InteractionQueue { get; private set; }
        public string FullName { get { return SimDescription.FullName; } }
        public ulong SimDescriptionId { get { return SimDescription.SimDescriptionId; } }
        public Household Household { get { return SimDescription.Household; } }
        public Lot LotHome { get { return Household == null ? null : Household.LotHome; } }
        public bool IsSelectable { get { return Household != null && Household == Household.ActiveHousehold && !SimDescription.IsNeverSelectable; } }
        public bool IsHuman { get { return SimDescription.IsHuman; } }
        public bool IsEP11Bot { get { return SimDescription.IsEP11Bot; } }
        /// <summary>A dead sim's spirit in the world (a playable ghost or one let out of its grave) can haunt objects.</summary>
        public bool CanHauntObjects { get { return SimDescription.IsDead; } }
        internal bool mDying;
        public bool IsDying() { return mDying; }
        public InteractionInstance CurrentInteraction { get { return InteractionQueue.RunningInteraction; } }
        public override string CatalogName { get { return FullName; } }

        public static Sim ActiveActor { get; set; }

        private ExitReason mExitReasons;
        public ExitReason ExitReason { get { return mExitReasons; } }
        public void AddExitReason(ExitReason reason) { mExitReasons |= reason; }
        public void RemoveExitReason(ExitReason reason) { mExitReasons &= ~reason; }
        public bool HasExitReason(ExitReason reason) { return (mExitReasons & reason) != 0; }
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
