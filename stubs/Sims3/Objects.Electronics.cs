// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Electronics: the TV and its channels, the stereo, phones.
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Gameplay.Objects.Electronics
{
    public class TVChannelData
    {
        public static Dictionary<string, TVChannelData> sTVChannelDictionary = new Dictionary<string, TVChannelData>
        {
            { "Romance", new TVChannelData() }, { "Cooking", new TVChannelData() }, { "Kids", new TVChannelData() },
            { "Sports", new TVChannelData() }, { "Workout", new TVChannelData { IsWorkOutChannel = true } },
            { "VideoGame", new TVChannelData { IsVideoGameChannel = true } }
        };
        public bool IsWorkOutChannel { get; private set; }
        public bool IsVideoGameChannel { get; private set; }
    }

    /// <summary>A TV: one watch interaction per channel; who is watching.</summary>
    public class TV : GameObject
    {
        public List<Sim> HumansWatchingTv = new List<Sim>();

        public TV()
        {
            Repairable.ObjectRepairableType = Sims3.Gameplay.ObjectComponents.RepairableComponent.RepairableType.ElectronicsAndComputer;
            foreach (string channel in TVChannelData.sTVChannelDictionary.Keys) AddInteraction(new WatchTV.Definition("Watch " + channel, channel));
        }

        public class WatchTV : ObjectJob<TV>
        {
            public class Definition : InteractionDefinition<Sim, TV, WatchTV>
            {
                public string InteractionName, ChannelName;
                public ObjectGuid HomeMovie = ObjectGuid.InvalidObjectGuid;
                public bool bCheckActorUsingTv = true, bCheckWeather = true;
                public Definition(string interactionName, string channelName) { InteractionName = interactionName; ChannelName = channelName; }
                public override string GetInteractionName(Sim actor, TV target, InteractionObjectPair interaction) { return InteractionName; }
                public override bool Test(Sim actor, TV target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    return target.InWorld && !target.HasBeenDestroyed && (!bCheckActorUsingTv || !target.HumansWatchingTv.Contains(actor));
                }
            }

            /// <summary>Watches until cancelled; after an hour, until the fun is had (a show lasts at most four hours).</summary>
            public override bool Run()
            {
                Actor.RouteToObjectRadius(Target, 2f);
                Target.HumansWatchingTv.Add(Actor);
                Target.AddToUseList(Actor);
                for (int minutes = 1; DoTimedLoop(1f); minutes++) if (minutes >= 240 || (minutes >= 60 && DoFunExit())) return true;
                return false;
            }

            public override void Cleanup() { if (Target != null) { Target.HumansWatchingTv.Remove(Actor); Target.RemoveFromUseList(Actor); } }
        }
    }

    /// <summary>A stereo: on or off with a kind of music; the sims who hear it can dance.</summary>
    public class Stereo : GameObject
    {
        private static readonly Dictionary<ulong, string> sLastMusic = new Dictionary<ulong, string>();
        private readonly List<Sim> mListeners = new List<Sim>();
        private string mMusic;

        public Stereo() { Repairable.ObjectRepairableType = Sims3.Gameplay.ObjectComponents.RepairableComponent.RepairableType.ElectronicsAndComputer; AddInteraction(new TurnOnInteraction.Definition()); }

        public bool IsTurnedOn() { return mMusic != null; }
        public bool AllowsDance { get { return InWorld; } }
        public void AddSimListener(Sim sim) { if (sim != null && !mListeners.Contains(sim)) mListeners.Add(sim); }

        /// <summary>The sims in earshot: listeners and the sims in the stereo's room while it plays.</summary>
        public List<Sim> mSimsWithinStereoBroadcast
        {
            get
            {
                if (!IsTurnedOn()) return new List<Sim>();
                return GameWorld.Sims().Where(s => s.InWorld && (mListeners.Contains(s) || (s.LotCurrent == LotCurrent && s.RoomId == RoomId))).ToList();
            }
        }

        public static string GetMusicType(Sim sim)
        {
            string music;
            return sim != null && sLastMusic.TryGetValue(sim.SimDescriptionId, out music) ? music : "Pop";
        }

        public static bool SimCanBaseDance(Sim sim, Stereo stereo) { return sim != null && stereo != null && sim.SimDescription.ChildOrAbove; }

        public static bool SimsCanSlowDanceTogether(Sim a, Sim b, Stereo stereo)
        {
            return a != null && b != null && a != b && stereo != null && a.SimDescription.TeenOrAbove && b.SimDescription.TeenOrAbove && a.SimDescription.Teen == b.SimDescription.Teen;
        }

        public class TurnOnInteraction : ObjectJob<Stereo>
        {
            public class Definition : InteractionDefinition<Sim, Stereo, TurnOnInteraction>
            {
                public string Music;
                public Definition() : this("Pop", false) { }
                public Definition(string music, bool isAutonomous) { Music = music; }
                public override string GetInteractionName(Sim actor, Stereo target, InteractionObjectPair interaction) { return "Turn On"; }
                public override bool Test(Sim actor, Stereo target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld && !target.IsTurnedOn(); }
            }

            public override bool Run()
            {
                Definition definition = InteractionDefinition as Definition;
                if (!Use(Target, 1f)) return false;
                Target.mMusic = definition == null ? GetMusicType(Actor) : definition.Music;
                sLastMusic[Actor.SimDescriptionId] = Target.mMusic;
                Target.AddSimListener(Actor);
                return true;
            }
        }
        /// <summary>Dancing together to the stereo's music: the target dances along (side B) until the dance is over.</summary>
        public class DanceTogetherA : SocialInteractionA
        {
            public enum DanceType { Normal, Slow }

            public new class Definition : InteractionDefinition<Sim, Sim, DanceTogetherA>
            {
                public string Name;
                public string[] Path;
                public DanceType Type;
                public Stereo mTargetDanceObject;
                public Stereo TargetStereo { get { return mTargetDanceObject; } }
                public Definition(string name, string[] path, DanceType type, Stereo stereo) { Name = name; Path = path; Type = type; mTargetDanceObject = stereo; }
                public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return Name; }
                public override string[] GetPath(bool isFemale) { return Path; }
                public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    return actor != target && mTargetDanceObject != null && mTargetDanceObject.InWorld && SimCanBaseDance(actor, mTargetDanceObject) && SimCanBaseDance(target, mTargetDanceObject)
                        && (Type != DanceType.Slow || SimsCanSlowDanceTogether(actor, target, mTargetDanceObject));
                }
            }

            public DanceType mDanceType;
            public float mCumulativeDanceTime;
            public bool IsSlowDance { get { Definition d = InteractionDefinition as Definition; return (d == null ? mDanceType : d.Type) == DanceType.Slow; } }

            /// <summary>Each minute of the dance: it ends when the music stops, or after an hour once the fun is had (four hours at most).</summary>
            public void DanceTogetherDelegate(StateMachineClient smc, LoopData loopData)
            {
                Definition d = InteractionDefinition as Definition;
                mCumulativeDanceTime = loopData.mLifeTime;
                if (d == null || !d.TargetStereo.IsTurnedOn() || mCumulativeDanceTime >= 240f || (mCumulativeDanceTime >= 60f && DoFunExit())) Actor.AddExitReason(ExitReason.StageComplete);
            }

            public override bool Run()
            {
                Definition d = InteractionDefinition as Definition;
                if (d == null || d.TargetStereo == null || Target == null) return false;
                mDanceType = d.Type;
                Actor.RouteToObjectRadius(d.TargetStereo, 2f);
                d.TargetStereo.AddSimListener(Actor);
                d.TargetStereo.AddSimListener(Target);
                if (LinkedInteractionInstance == null && !BeginSocialInteraction(new SocialInteractionB.Definition(null, d.Name, false), true, false)) return false;
                mRelationship = Relationship.Get(Actor, Target, true);
                bool done = DoLoop(ExitReason.Default, DanceTogetherDelegate, null);
                FinishLinkedInteraction(done);
                return done;
            }
        }
    }

    /// <summary>A phone (a home phone, or a cell phone in a sim's inventory).</summary>
    public class Phone : GameObject
    {
        public sealed class ItemComponent { public readonly List<InteractionObjectPair> InteractionsInventory = new List<InteractionObjectPair>(); }

        private Sim mUser;
        public ItemComponent ItemComp { get; private set; } = new ItemComponent();

        public void AddGivenInventoryInteraction(InteractionDefinition definition) { ItemComp.InteractionsInventory.Add(new InteractionObjectPair(definition, this)); }

        public override List<InteractionObjectPair> GetAllInteractionsForActor(Sim actor)
        {
            List<InteractionObjectPair> all = base.GetAllInteractionsForActor(actor);
            all.AddRange(ItemComp.InteractionsInventory);
            return all;
        }

        public bool IsUsableBy(Sim actor)
        {
            return actor != null && !HasBeenDestroyed && (mUser == null || mUser == actor || mUser.HasBeenDestroyed) && (InWorld || InventoryOwner == actor);
        }

        /// <summary>A call: the caller takes the phone, gets through, talks a while and hangs up.</summary>
        public abstract class Call : Interaction<Sim, Phone>
        {
            public enum ConversationBehavior { None, Speaking }

            public abstract class CallDefinition<T> : InteractionDefinition<Sim, Phone, T> where T : Call, new()
            {
                public override bool Test(Sim actor, Phone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.IsUsableBy(actor); }
            }

            public virtual ConversationBehavior OnCallConnected() { return ConversationBehavior.Speaking; }
            public virtual void OnCallFinished() { }

            public override bool Run()
            {
                if (!Target.IsUsableBy(Actor)) return false;
                if (Target.InWorld) Actor.RouteToObjectRadius(Target, 1f);
                Target.mUser = Actor;
                if (!DoTimedLoop(1f)) return false;
                OnCallConnected();
                if (!DoTimedLoop(10f)) return false;
                OnCallFinished();
                return true;
            }

            public override void Cleanup() { if (Target != null && Target.mUser == Actor) Target.mUser = null; }
        }
    }

    public class PhoneCell : Phone { }
}
