// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Interactions: definitions, instances, object pairs and the sims' queues.
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interfaces;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Gameplay.Autonomy
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoesntRequireTuningAttribute : Attribute { }

    public class InteractionTuning
    {
        public Availability Availability = new Availability();
    }

    public class Availability { }
}

namespace Sims3.Gameplay.Interactions
{
    using Sims3.Gameplay.Autonomy;

    public enum InteractionTestResult { Pass, Fail, Def_TestFailed, Gen_BadTarget }

    public enum InteractionVisualTypes { Pie, Autonomous, AlwaysShowDefaultVisualType, Opportunity, SupernaturalGenerated, Skill, Heart }

    public enum InteractionPriorityLevel { Zero = 0, Autonomous = 1, UserDirected = 5, High = 8, RequiredNPCBehavior = 9, CriticalNPCBehavior = 10, MaxDeath = 11 }

    [Flags]
    public enum ExitReason
    {
        None = 0, Finished = 1, FinishedNormally = 1, Canceled = 2, CanceledByScript = 4, HigherPriorityNext = 8,
        UserCanceled = 16, StageComplete = 32, Default = 0x2E, SuspensionRequested = 64, MoodFailure = 128
    }

    public struct InteractionPriority
    {
        public InteractionPriorityLevel Level;
        public InteractionPriority(InteractionPriorityLevel level) { Level = level; }
    }

    public interface IHasTraitIcon { ResourceKey GetTraitIcon(Sim actor, GameObject target); }
    public interface IHasMenuPathIcon { ResourceKey GetPathIcon(Sim actor, GameObject target); }
    public interface IOverridesVisualType { InteractionVisualTypes GetVisualType { get; } }

    public class InteractionObjectPair
    {
        public InteractionTuning mTuning = new InteractionTuning();
        public InteractionObjectPair(InteractionDefinition definition, IGameObject target)
        {
            InteractionDefinition = definition;
            Target = target as GameObject;
        }
        public InteractionDefinition InteractionDefinition { get; private set; }
        public GameObject Target { get; private set; }
        public InteractionTuning Tuning { get { return mTuning; } }
    }

    public struct InteractionInstanceParameters
    {
        public InteractionObjectPair InteractionObjectPair;
        public IActor Actor;
        public InteractionPriority Priority;
        public bool Autonomous;
        public bool CancellableByPlayer;
        public GameObjectHit Hit;

        public InteractionInstanceParameters(InteractionObjectPair pair, IActor actor, InteractionPriority priority, bool isAutonomous, bool cancellableByPlayer)
            : this(pair, actor, priority, isAutonomous, cancellableByPlayer, default(GameObjectHit)) { }

        public InteractionInstanceParameters(InteractionObjectPair pair, IActor actor, InteractionPriority priority, bool isAutonomous, bool cancellableByPlayer, GameObjectHit hit)
        {
            InteractionObjectPair = pair;
            Actor = actor;
            Priority = priority;
            Autonomous = isAutonomous;
            CancellableByPlayer = cancellableByPlayer;
            Hit = hit;
        }

        public IGameObject Target { get { return InteractionObjectPair == null ? null : InteractionObjectPair.Target; } }
    }

    public abstract class InteractionDefinition
    {
        public virtual InteractionInstance CreateInstance(ref InteractionInstanceParameters parameters) { return null; }

        public InteractionInstance CreateInstance(IGameObject target, IActor actor, InteractionPriority priority, bool isAutonomous, bool cancellableByPlayer)
        {
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(new InteractionObjectPair(this, target), actor, priority, isAutonomous, cancellableByPlayer);
            return CreateInstance(ref parameters);
        }

        public abstract InteractionTestResult Test(ref InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback);

        /// <summary>The menu path and name a player sees for this definition on a target.</summary>
        public abstract string[] GetPathFor(IActor actor);
        public abstract string GetNameFor(IActor actor, IGameObject target, InteractionObjectPair pair);
    }

    public abstract class InteractionDefinition<TActor, TTarget, TInteraction> : InteractionDefinition
        where TActor : class, IActor where TTarget : class, IGameObject where TInteraction : InteractionInstance, new()
    {
        public override InteractionInstance CreateInstance(ref InteractionInstanceParameters parameters)
        {
            TInteraction instance = new TInteraction();
            instance.Init(ref parameters);
            return instance;
        }

        public override InteractionTestResult Test(ref InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
        {
            TActor actor = parameters.Actor as TActor;
            TTarget target = parameters.Target as TTarget;
            if (actor == null || target == null) return InteractionTestResult.Gen_BadTarget;
            return Test(actor, target, parameters.Autonomous, ref greyedOutTooltipCallback) ? InteractionTestResult.Pass : InteractionTestResult.Def_TestFailed;
        }

        public virtual bool Test(TActor actor, TTarget target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return true; }
        public virtual string GetInteractionName(TActor actor, TTarget target, InteractionObjectPair interaction) { return typeof(TInteraction).Name; }
        public virtual string GetInteractionName(ref InteractionInstanceParameters parameters) { return GetInteractionName(parameters.Actor as TActor, parameters.Target as TTarget, parameters.InteractionObjectPair); }
        public virtual string[] GetPath(bool isFemale) { return new string[0]; }

        public override string[] GetPathFor(IActor actor)
        {
            Sim sim = actor as Sim;
            return GetPath(sim != null && sim.SimDescription != null && sim.SimDescription.IsFemale) ?? new string[0];
        }

        public override string GetNameFor(IActor actor, IGameObject target, InteractionObjectPair pair) { return GetInteractionName(actor as TActor, target as TTarget, pair); }
    }

    public abstract class ImmediateInteractionDefinition<TActor, TTarget, TInteraction> : InteractionDefinition<TActor, TTarget, TInteraction>
        where TActor : class, IActor where TTarget : class, IGameObject where TInteraction : InteractionInstance, new()
    {
    }

    public abstract class SoloSimInteractionDefinition<TInteraction> : InteractionDefinition<Sim, Sim, TInteraction>
        where TInteraction : InteractionInstance, new()
    {
    }

    public abstract class InteractionInstance
    {
        public delegate void InsideLoopFunction(StateMachineClient smc, LoopData loopData);
        public class LoopData { public float mLifeTime; public int mLoopCount; }

        protected StateMachineClient mCurrentStateMachine;
        private InteractionInstanceParameters mParameters;

        public IActor InstanceActor { get { return mParameters.Actor; } }
        public IGameObject Target { get { return mParameters.Target; } }
        public InteractionDefinition InteractionDefinition { get { return mParameters.InteractionObjectPair == null ? null : mParameters.InteractionObjectPair.InteractionDefinition; } }
        public InteractionObjectPair InteractionObjectPair { get { return mParameters.InteractionObjectPair; } }
        public InteractionPriority GetPriority() { return mParameters.Priority; }
        public bool Autonomous { get { return mParameters.Autonomous; } }
        public bool MustRun { get; set; }
        public bool CancellableByPlayer { get; set; }
        public bool Cancelled { get; internal set; }
        public ExitReason CancelledReason { get; internal set; }
        public InteractionInstance LinkedInteractionInstance { get; set; }

        public virtual void Init(ref InteractionInstanceParameters parameters)
        {
            mParameters = parameters;
            CancellableByPlayer = parameters.CancellableByPlayer;
        }

        internal Sim ActorSim { get { return mParameters.Actor as Sim; } }

        public virtual bool Test() { return true; }
        public abstract bool Run();
        public virtual void Cleanup() { }

        /// <summary>Runs the interaction to its end; its cleanup always runs.</summary>
        public bool RunInteraction()
        {
            Sim actor = ActorSim;
            if (actor != null) actor.ClearExitReasons();
            bool result = false;
            try { result = Run(); }
            catch (ResetException) { }
            catch (Exception e) { GameHost.ScriptError("interaction " + GetType().Name, e); }
            finally { GameHost.Guard("cleanup " + GetType().Name, Cleanup); }
            return result;
        }

        public bool StandardEntry() { return true; }
        public bool StandardEntry(bool addToUseList) { return true; }
        public void StandardExit() { }
        public void StandardExit(bool removeFromUseList, bool enableAllBalloons) { }
        public void BeginCommodityUpdates() { }
        public void EndCommodityUpdates(bool succeeded) { }

        /// <summary>Waits the given game minutes, or until the actor is asked to stop.</summary>
        public bool DoTimedLoop(float minutes)
        {
            long end = GameClock.Now + Sims3.Gameplay.Utilities.SimClock.ConvertToTicks(minutes, Sims3.Gameplay.Utilities.TimeUnit.Minutes);
            while (GameClock.Now < end)
            {
                if (Cancelled || (ActorSim != null && ActorSim.HasExitReason(ExitReason.Canceled))) return false;
                Simulator.Sleep((uint)Math.Min(GameClock.TicksPerMinute, end - GameClock.Now));
            }
            return true;
        }

        public bool DoLoop(ExitReason exitReason) { return DoLoop(exitReason, null, null); }

        /// <summary>Calls the loop function each minute until the actor has one of the exit reasons.</summary>
        public bool DoLoop(ExitReason exitReason, InsideLoopFunction function, StateMachineClient smc)
        {
            LoopData data = new LoopData();
            long start = GameClock.Now;
            while (!Cancelled && (ActorSim == null || !ActorSim.HasExitReason(exitReason)))
            {
                if (function != null) function(smc, data);
                if (Cancelled || (ActorSim != null && ActorSim.HasExitReason(exitReason))) break;
                Simulator.Sleep((uint)GameClock.TicksPerMinute);
                data.mLoopCount++;
                data.mLifeTime = Sims3.Gameplay.Utilities.SimClock.ConvertFromTicks(GameClock.Now - start, Sims3.Gameplay.Utilities.TimeUnit.Minutes);
            }
            return !Cancelled;
        }
    }

    public abstract class Interaction<TActor, TTarget> : InteractionInstance where TActor : class, IActor where TTarget : class, IGameObject
    {
        public TActor Actor { get { return InstanceActor as TActor; } }
        public new TTarget Target { get { return base.Target as TTarget; } }
    }

    public abstract class ImmediateInteraction<TActor, TTarget> : Interaction<TActor, TTarget> where TActor : class, IActor where TTarget : class, IGameObject
    {
    }

    /// <summary>The queue of a sim: what is added runs when time passes, immediate interactions at once.</summary>
    public class InteractionQueue
    {
        private readonly Sim mSim;
        public readonly List<InteractionInstance> InteractionList = new List<InteractionInstance>();
        public readonly List<InteractionInstance> mRunningInteractions = new List<InteractionInstance>();

        public InteractionQueue(Sim sim) { mSim = sim; }

        public int Count { get { return InteractionList.Count + mRunningInteractions.Count; } }
        public bool IsRunning(InteractionInstance instance, bool checkLinked) { return mRunningInteractions.Contains(instance); }
        public InteractionInstance RunningInteraction { get { return mRunningInteractions.Count == 0 ? null : mRunningInteractions[mRunningInteractions.Count - 1]; } }

        public bool Add(InteractionInstance instance)
        {
            if (instance == null) return false;
            if (IsImmediate(instance)) { RunNow(instance); return true; }
            InteractionList.Add(instance);
            return true;
        }

        public bool AddNext(InteractionInstance instance)
        {
            if (instance == null) return false;
            if (IsImmediate(instance)) { RunNow(instance); return true; }
            InteractionList.Insert(0, instance);
            return true;
        }

        public bool TryPushAsContinuation(InteractionInstance current, InteractionInstance next) { return AddNext(next); }
        public bool TransitionInteraction(InteractionInstance current, InteractionInstance next) { return AddNext(next); }

        public void CancelInteraction(InteractionInstance instance, bool userCanceled)
        {
            if (instance == null) return;
            instance.Cancelled = true;
            instance.CancelledReason = userCanceled ? ExitReason.UserCanceled : ExitReason.CanceledByScript;
            InteractionList.Remove(instance);
        }

        public void CancelAllInteractions()
        {
            foreach (InteractionInstance i in InteractionList) i.Cancelled = true;
            foreach (InteractionInstance i in mRunningInteractions) i.Cancelled = true;
            InteractionList.Clear();
            if (mSim != null) mSim.AddExitReason(ExitReason.Canceled);
        }

        private static bool IsImmediate(InteractionInstance instance)
        {
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ImmediateInteraction<,>)) return true;
            return false;
        }

        private void RunNow(InteractionInstance instance)
        {
            mRunningInteractions.Add(instance);
            try { instance.RunInteraction(); }
            finally { mRunningInteractions.Remove(instance); }
        }

        /// <summary>When time passes: the head of the queue runs, unless the sim is already running one.</summary>
        internal void RunNext()
        {
            if (mRunningInteractions.Count > 0 || InteractionList.Count == 0 || mSim == null || mSim.HasBeenDestroyed) return;
            InteractionInstance next = InteractionList[0];
            InteractionList.RemoveAt(0);
            if (next.Cancelled) return;
            RunNow(next);
        }
    }
}
