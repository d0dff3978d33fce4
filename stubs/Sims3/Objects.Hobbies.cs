// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Games and hobbies: chess, darts, pool, ping pong, playing catch; photographs, podium and mirror speeches.
using System.Collections.Generic;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.StandIn
{
    /// <summary>A game two sims play at an object until it is over (a game lasts an hour of game time).</summary>
    public abstract class PairGame<TTarget> : ObjectJob<TTarget> where TTarget : GameObject
    {
        internal static readonly Dictionary<GameObject, long> sGameEnds = new Dictionary<GameObject, long>();

        internal static bool Playing(GameObject board) { long end; return sGameEnds.TryGetValue(board, out end) && GameClock.Now < end; }
        internal void StartGame() { sGameEnds[Target] = GameClock.Now + SimClock.ConvertToTicks(60f, TimeUnit.Minutes); }

        /// <summary>Plays until the game at the target is over; each few minutes is a turn.</summary>
        internal bool PlayUntilOver()
        {
            Actor.RouteToObjectRadius(Target, 1.5f);
            Target.AddToUseList(Actor);
            try
            {
                while (Playing(Target)) { if (!DoTimedLoop(2f)) return false; Turn(); }
                return true;
            }
            finally { Target.RemoveFromUseList(Actor); }
        }

        internal virtual void Turn() { }
    }
}

namespace Sims3.Gameplay.Objects.HobbiesSkills
{
    public enum PhotographSize { Small, Medium, Large }
    public enum PaintingStyle { None }

    /// <summary>What a new photograph shows: the picture, its size and style, who took it and of whom.</summary>
    public class PhotographInitParameters : Simulator.ObjectInitParameters
    {
        public Sim Painter;
        public ResourceKey PictureKey;
        public PhotographSize Size;
        public PaintingStyle Style;
        public string Subject;
        public PhotographInitParameters(Sim painter, ResourceKey picture, int unused, PhotographSize size, PaintingStyle style, string subject, object unused2, WorldName world, OccupationNames occupation, JobId job)
        {
            Painter = painter; PictureKey = picture; Size = size; Style = style; Subject = subject;
        }
    }

    /// <summary>A chess table: two seats; sims practise or play against each other.</summary>
    public class ChessTable : GameObject
    {
        public static Slot sContainmentSlotChairWhite = (Slot)1, sContainmentSlotChairBlack = (Slot)2;
        public bool mbPlayingForChessRank;
        private readonly List<Sim> mPlayers = new List<Sim>();

        public bool IsSimPlayingAtThisTable(Sim sim) { return sim != null && mPlayers.Contains(sim) && IsActorUsingMe(sim); }
        public Sim[] GetCurrentPlayers() { mPlayers.RemoveAll(s => s.HasBeenDestroyed); return mPlayers.ToArray(); }

        /// <summary>The seats are part of the table: it is in use while somebody plays.</summary>
        public IGameObject GetContainedObject(Slot slot) { return slot == sContainmentSlotChairWhite || slot == sContainmentSlotChairBlack ? this : null; }

        public class PracticeChess : ObjectJob<ChessTable>
        {
            public class Definition : InteractionDefinition<Sim, ChessTable, PracticeChess>
            {
                public override bool Test(Sim actor, ChessTable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    return target.InWorld && (target.GetCurrentPlayers().Length < 2 || target.mPlayers.Contains(actor));
                }
            }

            /// <summary>Takes a seat and plays: at least an hour, then until the fun is had (at most four hours).</summary>
            public override bool Run()
            {
                if (!Target.mPlayers.Contains(Actor)) { if (Target.GetCurrentPlayers().Length >= 2) return false; Target.mPlayers.Add(Actor); }
                Actor.RouteToObjectRadius(Target, 1f);
                Target.AddToUseList(Actor);
                for (int minutes = 1; DoTimedLoop(1f); minutes++) if (minutes >= 240 || (minutes >= 60 && DoFunExit())) return true;
                return false;
            }

            public override void Cleanup() { if (Target != null) { Target.mPlayers.Remove(Actor); Target.RemoveFromUseList(Actor); } }
        }

        public class PlayChessWithDeath : PracticeChess { }
    }

    /// <summary>A photograph (or painting) on display, showing a picture resource.</summary>
    public class Photograph : GameObject
    {
        public ResourceKey mPictureKey;
        public uint mPaintingStage;
        public ResourceKey PictureKey { get { return mPictureKey; } }

        public static string GetInstanceNameForPhotographSize(PhotographSize size) { return "Photograph" + size; }

        /// <summary>Takes the picture of its init parameters (GlobalFunctions calls it when it makes a photograph).</summary>
        internal void ApplyInit(PhotographInitParameters init) { if (init != null) { mPictureKey = init.PictureKey; UpdatePaintingStage(); } }

        /// <summary>Shows the picture at the current stage of the painting (a photograph's stage does not change).</summary>
        public void UpdatePaintingStage() { World.ObjectSetPainting(ObjectId, mPictureKey, mPaintingStage); }
    }

    public class Podium : GameObject
    {
        public class PracticeSpeech : ObjectJob<Podium>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Podium, PracticeSpeech> { }
            /// <summary>The sim stands at the podium and speaks (its speech state machine runs) for a while.</summary>
            public override bool Run() { EnterStateMachine("Podium", "Enter", "x"); return Use(Target, Minutes); }
        }
    }

    /// <summary>Darts: the players throw in turns until the game is over.</summary>
    public class Dartboard : GameObject
    {
        public List<Sim> Players = new List<Sim>();
        public List<List<Sim>> Teams = new List<List<Sim>>();
        public bool GameOver { get { return !PairGame<Dartboard>.Playing(this); } }

        public class PlayWith : PairGame<Dartboard>
        {
            public class Definition : InteractionDefinition<Sim, Dartboard, PlayWith>
            {
                public static bool IsValidCandidate(Sim sim) { return sim != null && !sim.HasBeenDestroyed && sim.InWorld && sim.SimDescription.ChildOrAbove; }
                public override bool Test(Sim actor, Dartboard target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld && target.GameOver; }
            }

            public override bool Run()
            {
                Sim partner = SelectedSim;
                Target.Players.Clear();
                Target.Players.Add(Actor);
                StartGame();
                if (partner != null) { Target.Players.Add(partner); Push<Join>(partner, Target); }
                return PlayUntilOver();
            }

            public override void Cleanup() { if (Target != null && Target.GameOver) Target.Players.Clear(); }
        }

        public class Join : PairGame<Dartboard> { public override bool Run() { return PlayUntilOver(); } }
        public class Wait : PairGame<Dartboard> { public override bool Run() { return PlayUntilOver(); } }
        public class TakeTurnThrowingDarts : PairGame<Dartboard> { public override bool Run() { return PlayUntilOver(); } }
    }

    /// <summary>A pool table: racked, then the players take shots in turns until the game is over.</summary>
    public class PoolTable : GameObject
    {
        public enum GameState { Idle, TakingTurn }
        public enum PoolGameType { EightBall }

        public GameState mCurrentGameState;
        public int mCurrentSequenceIndex, mFailedShots;
        public Sim mCurrentShooter;
        public bool mIsRackingDone;
        public string mPreviousShotState;
        public PoolGameType mGameType;
        public List<Sim> mCues = new List<Sim>(), mPlayers = new List<Sim>(), mExpectedPlayers = new List<Sim>();

        public bool IsTableInUse() { return mPlayers.Count > 0; }
        public bool AllPlayersReadyToStart() { return mExpectedPlayers.Count > 0 && mExpectedPlayers.All(mPlayers.Contains); }

        public class PlayPool : PairGame<PoolTable>
        {
            public override bool Run()
            {
                if (!Target.mPlayers.Contains(Actor)) Target.mPlayers.Add(Actor);
                if (!Target.mCues.Contains(Actor)) Target.mCues.Add(Actor);
                return PlayUntilOver();
            }

            internal override void Turn()
            {
                if (!Target.AllPlayersReadyToStart()) return;
                Target.mCurrentGameState = GameState.TakingTurn;
                int next = (Target.mPlayers.IndexOf(Target.mCurrentShooter) + 1) % Target.mPlayers.Count;
                Target.mCurrentShooter = Target.mPlayers[next];
                Target.mCurrentSequenceIndex++;
                Target.mPreviousShotState = "Shoot";
            }

            public override void Cleanup()
            {
                if (Target == null) return;
                Target.mPlayers.Remove(Actor);
                Target.mCues.Remove(Actor);
                if (Target.mPlayers.Count > 0) return;
                Target.mExpectedPlayers.Clear();
                Target.mCurrentGameState = GameState.Idle;
                Target.mCurrentShooter = null;
                Target.mIsRackingDone = false;
            }
        }

        public class PlayPoolWith : PlayPool
        {
            public class Definition : InteractionDefinition<Sim, PoolTable, PlayPoolWith>
            {
                public static List<Sim> GetValidCandidates(Lot lot)
                {
                    return GameWorld.Sims().Where(s => s.InWorld && s.LotCurrent == lot && s.SimDescription.TeenOrAbove).ToList();
                }
                public override bool Test(Sim actor, PoolTable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld && !target.IsTableInUse(); }
            }

            public void SetGameType(PoolGameType type) { Target.mGameType = type; }

            public override bool Run()
            {
                Sim partner = SelectedSim;
                Target.mExpectedPlayers.Clear();
                Target.mExpectedPlayers.Add(Actor);
                if (partner != null) Target.mExpectedPlayers.Add(partner);
                Target.mIsRackingDone = true;
                Target.mCurrentSequenceIndex = 0;
                StartGame();
                Push<PlayPool>(partner, Target);
                return base.Run();
            }
        }
    }

    /// <summary>A ping pong table: the two players go to their ends and play until the game is over.</summary>
    public class PingPongTable : GameObject
    {
        public static List<Sim> GetPotentialPlayers(Sim actor, Lot lot, bool isAutonomous, bool unused)
        {
            return GameWorld.Sims().Where(s => s != actor && s.InWorld && s.LotCurrent == lot && s.SimDescription.ChildOrAbove).ToList();
        }

        public class PlayPingPong : PairGame<PingPongTable>
        {
            public Sim mSimX, mSimY;
            public bool mRouteComplete;
            public PlayPingPong mInteractionPersonB;

            public class Definition : InteractionDefinition<Sim, PingPongTable, PlayPingPong>
            {
                public override bool Test(Sim actor, PingPongTable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.InWorld && !PairGame<PingPongTable>.Playing(target); }
            }

            public override bool Run()
            {
                PlayPingPong personA = LinkedInteractionInstance as PlayPingPong;
                if (personA != null) { mSimX = personA.mSimX; mSimY = personA.mSimY; }
                else
                {
                    mSimX = Actor;
                    mSimY = SelectedSim;
                    StartGame();
                    mInteractionPersonB = Push<PlayPingPong>(mSimY, Target) as PlayPingPong;
                }
                mRouteComplete = true;
                return PlayUntilOver();
            }
        }
    }
}

namespace Sims3.Gameplay.Objects.Decorations
{
    public class Mirror : GameObject, IMirror
    {
        public class PracticeSpeech : ObjectJob<Mirror>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Mirror, PracticeSpeech> { }
        }
    }
}

namespace Sims3.Gameplay.Objects.Toys
{
    /// <summary>A ball (or flying disc) to play catch with: picked up (or taken from the inventory), then thrown between two players.</summary>
    public class PlayCatchObject : GameObject
    {
        public Sim Player1, Player2;
        public bool IsBaseball { get { return !(this is FlyingDisc); } }
        public int Value { get { return IsBaseball ? 10 : 15; } }

        public class PlayCatchPickUpBall : PairGame<PlayCatchObject>
        {
            public class Definition : InteractionDefinition<Sim, PlayCatchObject, PlayCatchPickUpBall>
            {
                public override bool Test(Sim actor, PlayCatchObject target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    return target.Player1 == null && (target.InWorld || target.InventoryOwner == actor);
                }
            }

            public static List<Sim> GetValidCatchCandidates(Sim actor, PlayCatchObject ball, bool isAutonomous)
            {
                Lot lot = actor == null ? null : actor.LotCurrent;
                return GameWorld.Sims().Where(s => s != actor && s.InWorld && lot != null && s.LotCurrent == lot && s.SimDescription.ChildOrAbove).ToList();
            }

            public override bool Run()
            {
                if (Target.InInventory) return RunFromInventory();
                Actor.RouteToObjectRadius(Target, 0.5f);
                return StartCatch();
            }

            /// <summary>The ball comes out of the actor's inventory at its feet.</summary>
            public virtual bool RunFromInventory()
            {
                Target.SetPosition(Actor.Position + Actor.ForwardVector);
                Target.AddToWorld();
                return StartCatch();
            }

            private bool StartCatch()
            {
                Sim partner = SelectedSim;
                if (partner == null) return false;
                Target.Player1 = Actor;
                Target.Player2 = partner;
                StartGame();
                Push<PlayCatchInteraction>(Actor, Target);
                Push<PlayCatchPlayer2>(partner, Target);
                return true;
            }
        }

        public class PlayCatchInteraction : PairGame<PlayCatchObject>
        {
            public override bool Run() { return PlayUntilOver(); }
            public override void Cleanup() { if (Target != null && Target.Player1 == Actor) Target.Player1 = Target.Player2 = null; }
        }

        public class PlayCatchPlayer2 : PairGame<PlayCatchObject> { public override bool Run() { return PlayUntilOver(); } }
    }

    public class FlyingDisc : PlayCatchObject { }

    /// <summary>The social side of a game of catch: throwing the ball to the target sim.</summary>
    public class PlayCatchSocialInteraction : ObjectJob<Sim>
    {
        public PlayCatchObject Ball;
        internal override float Minutes { get { return 5f; } }
    }
}

namespace Sims3.Gameplay.Objects.Entertainment
{
    public class PhotoBooth : GameObject
    {
        public static void SetBackdrop() { }
    }
}
