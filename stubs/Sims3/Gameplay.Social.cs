// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Sims together (socials, relationships, groups), careers, seasons and weather, balloons, object components, interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Gameplay.Socializing
{
    public class ActiveTopic { }

    /// <summary>How two sims feel about each other: liking from -100 to 100; they have met once they talked.</summary>
    public class Relationship
    {
        private static readonly Dictionary<string, Relationship> sAll = new Dictionary<string, Relationship>();
        public float LTRLiking { get; set; }
        public float CurrentLTRLiking { get { return LTRLiking; } }
        public bool Met { get; set; }
        public bool AreAcquaintedOrBetter() { return Met && LTRLiking > -20f; }
        public bool AreFriends() { return Met && LTRLiking >= 40f; }

        private static string Key(SimDescription a, SimDescription b) { return Math.Min(a.SimDescriptionId, b.SimDescriptionId) + ":" + Math.Max(a.SimDescriptionId, b.SimDescriptionId); }

        public static Relationship Get(SimDescription a, SimDescription b, bool create)
        {
            if (a == null || b == null || a == b) return null;
            Relationship r;
            if (!sAll.TryGetValue(Key(a, b), out r) && create) sAll[Key(a, b)] = r = new Relationship();
            return r;
        }

        public static Relationship Get(Sim a, Sim b, bool create) { return a == null || b == null ? null : Get(a.SimDescription, b.SimDescription, create); }
    }

    /// <summary>The starting side of a social: the actor goes to the target, the target answers (side B), they talk a while.</summary>
    public class SocialInteractionA : Interaction<Sim, Sim>
    {
        public class Definition : InteractionDefinition<Sim, Sim, SocialInteractionA>
        {
            public string ActionKey { get; private set; }
            public Definition(string socialName, string[] path, ActiveTopic topic, bool unused) { ActionKey = socialName; }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return ActionKey ?? base.GetInteractionName(actor, target, interaction); }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback callback) { return actor != target && target.InWorld && (!target.SimDescription.IsDead || target.SimDescription.IsGhost); }
        }

        public Relationship mRelationship;
        public SocialJigTwoPerson SocialJig { get; set; }
        internal virtual float Minutes { get { return 10f; } }
        /// <summary>The actor goes up to the target to talk.</summary>
        internal virtual bool Approach() { return Actor.RouteToObjectRadius(Target, 1f); }

        /// <summary>Pushes the answering side on the target, linked to this one.</summary>
        public bool BeginSocialInteraction(SocialInteractionB.Definition definition, bool pushAsContinuation, bool unused)
        {
            if (definition == null || Target == null || Target.HasBeenDestroyed) return false;
            InteractionInstance b = definition.CreateInstance(Actor, Target, GetPriority(), false, true);
            if (b == null) return false;
            b.LinkedInteractionInstance = this;
            LinkedInteractionInstance = b;
            return Target.InteractionQueue.AddNext(b);
        }

        public override bool Run()
        {
            if (Target == null || !Approach()) return false;
            if (LinkedInteractionInstance == null) BeginSocialInteraction(new SocialInteractionB.Definition(null, GetType().Name, false), false, false);
            mRelationship = Relationship.Get(Actor, Target, true);
            bool done = DoTimedLoop(Minutes);
            // Whatever the social, one that runs its full time adds a fixed 5 liking here, capped
            // at 100, and one that is cut short only marks the sims as met; in the game the change
            // depends on the social and how it goes.
            if (mRelationship != null) { mRelationship.Met = true; if (done) mRelationship.LTRLiking = Math.Min(100f, mRelationship.LTRLiking + 5f); }
            FinishLinkedInteraction(done);
            return done;
        }
    }

    public class SeatedSocialInteractionA : SocialInteractionA
    {
        /// <summary>Seated sims talk where they sit.</summary>
        internal override bool Approach() { return true; }
        public class SeatedDefinition : InteractionDefinition<Sim, Sim, SeatedSocialInteractionA>
        {
            public string ActionKey { get; private set; }
            public SeatedDefinition(string socialName, string[] path, ActiveTopic topic, bool a, bool b) { ActionKey = socialName; }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return ActionKey ?? base.GetInteractionName(actor, target, interaction); }
        }
    }

    /// <summary>The answering side of a social: the target faces the actor until the starting side is done.</summary>
    public class SocialInteractionB : Interaction<Sim, Sim>
    {
        public class Definition : InteractionDefinition<Sim, Sim, SocialInteractionB>
        {
            public string Name { get; private set; }
            public Definition() { }
            public Definition(string actionKey, string name, bool unused) { Name = name; }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return Name ?? base.GetInteractionName(actor, target, interaction); }
        }

        public bool FunExit { get; set; } = true;

        public override bool Run()
        {
            if (Target != null) Actor.RouteTurnToFace(Target.Position);
            InteractionInstance a = LinkedInteractionInstance;
            long end = GameClock.Now + SimClock.ConvertToTicks(60f, TimeUnit.Minutes);
            while (!LinkedFinished && !Cancelled && GameClock.Now < end)
            {
                if (a != null && a.Cancelled) return false;
                if (!DoTimedLoop(1f)) return false;
                if (FunExit && DoFunExit() || DoStressExit()) break;
            }
            return true;
        }
    }
}

namespace Sims3.Gameplay.Situations
{
    /// <summary>Sims who go about together, with a leader.</summary>
    public class GroupingSituation
    {
        private static readonly List<GroupingSituation> sAll = new List<GroupingSituation>();
        private readonly List<Sim> mMembers = new List<Sim>();
        public Sim Leader { get; private set; }
        public IEnumerable<Sim> Participants { get { return mMembers.ToList(); } }
        public bool IsSimInGroup(Sim sim) { return mMembers.Contains(sim); }

        private static GroupingSituation Of(Sim sim) { return sAll.FirstOrDefault(g => g.IsSimInGroup(sim)); }

        public static bool CanStartGroupingSituation(Sim leader, Sim other)
        {
            return leader != null && other != null && leader != other && leader.InWorld && other.InWorld && Of(leader) == null && Of(other) == null;
        }

        public static GroupingSituation StartGroupingSituation(Sim leader, Sim other, bool unused)
        {
            if (!CanStartGroupingSituation(leader, other)) return null;
            GroupingSituation g = new GroupingSituation { Leader = leader };
            g.mMembers.Add(leader);
            g.mMembers.Add(other);
            sAll.Add(g);
            return g;
        }

        public void DisbandGroupingSituation() { sAll.Remove(this); mMembers.Clear(); }
    }

    public class GrimReaperSituation
    {
        /// <summary>The reaper takes the soul of a dying sim.</summary>
        public class ReapSoul : Interaction<Sim, Sim>
        {
            /// <summary>
            /// The reaper here only goes to the target and waits 10 game minutes; no reaping scene
            /// plays as it does in the game.
            /// </summary>
            public override bool Run() { return DoPlainJob(Target, 10f); }
        }
    }
}

namespace Sims3.Gameplay.Seasons
{
    public enum Season { Spring = 1, Summer = 2, Fall = 4, Winter = 8 }
    public enum SnowLevel { None, Light, Heavy, DeepSnow }
    public enum PrecipitationIntensity { None, Drizzle, Moderate, Heavy }

    /// <summary>The seasons: the world gives the season of day 1 and their length; they follow each other with the days.</summary>
    public static class SeasonsManager
    {
        private static readonly Season[] sOrder = { Season.Spring, Season.Summer, Season.Fall, Season.Winter };
        /// <summary>The weather of the world: snow lies in winter, it rains in the other seasons.</summary>
        public static SnowLevel WinterSnowLevel = SnowLevel.Heavy;
        /// <summary>
        /// Rain keeps whatever value it is given and never changes by itself, unlike the game's
        /// weather, which changes from day to day.
        /// </summary>
        public static PrecipitationIntensity Rain = PrecipitationIntensity.None;

        private static int Length { get { return Math.Max(1, GameHost.DaysPerSeason); } }
        private static Season First { get { Season s; return Enum.TryParse(GameHost.StartSeason, true, out s) && Array.IndexOf(sOrder, s) >= 0 ? s : Season.Summer; } }
        public static Season CurrentSeason { get { return sOrder[(Array.IndexOf(sOrder, First) + SimClock.ElapsedCalendarDays() / Length) % 4]; } }
        public static SnowLevel CurrentSnowLevel { get { return CurrentSeason == Season.Winter ? WinterSnowLevel : SnowLevel.None; } }
        public static float ExpectedDaysUntilEndOfSeason { get { return Length - SimClock.ElapsedCalendarDays() % Length - SimClock.HoursPassedOfDay / 24f; } }

        public static bool IsRaining(out PrecipitationIntensity intensity)
        {
            intensity = CurrentSeason == Season.Winter ? PrecipitationIntensity.None : Rain;
            return intensity != PrecipitationIntensity.None;
        }
    }
}

namespace Sims3.Gameplay.ThoughtBalloons
{
    public enum ThoughtBalloonTypes { kThoughtBalloon, kSpeechBalloon, kScreamerBalloon }
    public enum ThoughtBalloonDuration { Short, Medium, Long }
    public enum ThoughtBalloonAxis { kAxisNone, kAxisActiveEnergy, kAxisNegative, kAxisPositive }

    /// <summary>The balloon over a sim's head (the last one shown is kept).</summary>
    public class ThoughtBalloonManager
    {
        public class BalloonData
        {
            public string Icon { get; private set; }
            public ThoughtBalloonTypes BalloonType;
            public ThoughtBalloonDuration Duration;
            public ThoughtBalloonAxis LowAxis, HighAxis;
            public BalloonData(string icon) { Icon = icon; }
        }

        public BalloonData CurrentBalloon { get; private set; }
        /// <summary>
        /// The balloon is only kept here and nothing appears over the sim, unlike the game, which
        /// shows it over the sim's head.
        /// </summary>
        public void ShowBalloon(BalloonData balloon) { CurrentBalloon = balloon; }
    }
}

namespace Sims3.Gameplay.Careers
{
    public enum OccupationNames : ulong { Undefined = 0, Magician, GhostHunter }
    public enum JobId { Invalid = 0 }

    /// <summary>A sim's job; a job of a class named as the occupation (e.g. GhostHunter) is that class.</summary>
    public class Occupation
    {
        public OccupationNames Guid { get; internal set; }
        public SimDescription OwnerDescription { get; internal set; }
        public int Level { get; set; } = 1;
        public virtual int HighestLevel { get { return 10; } }
        public void PromoteSim() { if (Level < HighestLevel) Level++; }
        public override string ToString() { return Guid.ToString(); }
    }

    public struct AcquireOccupationParameters
    {
        public OccupationNames Occupation;
        public AcquireOccupationParameters(OccupationNames occupation, bool a, bool b) { Occupation = occupation; }
    }

    public class CareerManager
    {
        private readonly SimDescription mOwner;
        public CareerManager(SimDescription owner) { mOwner = owner; }
        public Occupation Occupation { get; private set; }

        internal bool Acquire(OccupationNames name)
        {
            if (name == OccupationNames.Undefined) return false;
            Type type = typeof(Occupation).Assembly.GetTypes().FirstOrDefault(t => t.Name == name.ToString() && typeof(Occupation).IsAssignableFrom(t) && !t.IsAbstract) ?? typeof(Occupation);
            Occupation = (Occupation)Activator.CreateInstance(type, true);
            Occupation.Guid = name;
            Occupation.OwnerDescription = mOwner;
            return true;
        }
    }
}

namespace Sims3.Gameplay.Roles
{
    public class RolePaparazzi { }
}

namespace Sims3.Gameplay.CelebritySystem
{
    public static class CelebrityManager
    {
        /// <summary>No sim of the stand-in is famous: anyone may talk to anyone else.</summary>
        public static bool CanSocialize(Sim a, Sim b) { return a != null && b != null && a != b; }
    }
}

namespace Sims3.Gameplay.Services
{
    /// <summary>A service the game sends NPCs for (the sim's Service when it works for one).</summary>
    public class Service { }
}

namespace Sims3.Gameplay.RouteComponents
{
    public class SimRoutingComponent
    {
        public bool DynamicFootprint { get; private set; }
        public void EnableDynamicFootprint() { DynamicFootprint = true; }
        public void ForceUpdateDynamicFootprint() { }
    }
}

namespace Sims3.Gameplay.ObjectComponents
{
    /// <summary>Whether an object can break (its kind) and is broken.</summary>
    public class RepairableComponent
    {
        public enum RepairableType { None, Plumbing, Appliance, ElectronicsAndComputer }
        private readonly GameObject mOwner;
        public RepairableComponent(GameObject owner) { mOwner = owner; }
        public RepairableType ObjectRepairableType { get; set; }
        public bool Broken { get; set; }
        public bool CanBreak() { return ObjectRepairableType != RepairableType.None && !Broken && !mOwner.HasBeenDestroyed; }
        public void BreakObject(Sim breaker, bool unused) { if (CanBreak()) Broken = true; }
    }

    public class CleanableComponent
    {
        public bool VisuallyDirty { get; set; }
        public void ForceDirty() { VisuallyDirty = true; }
    }
}

namespace Sims3.Gameplay.Interfaces
{
    public interface IRockingChair { }
    public interface IRockingRider { }
    public interface IBedSingle { }
    public interface IAltar { }
    public interface IMirror { }
    public interface IGuitar { }
    public interface IPlayInstrumentInteraction { }
    public interface IIgloo { }
    public interface IBuildableFountain { }
    public interface IBoat { Sim GetDriver(); }
}
