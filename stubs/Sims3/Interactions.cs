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

    /// <summary>The tuning of an interaction on an object (the game reads it from its tuning files).</summary>
    public class InteractionTuning
    {
        public uint mFlags;
        public string FullInteractionName, FullObjectName, ShortInteractionName, ShortObjectName, CodeVersion, ScoringFunctionString, ActionTopic;
        public object ScoringFunction, mChecks, PosturePreconditions;
        public bool ScoringFunctionOnlyAppliesToSpecificCommodity, AlwaysChooseBest;
        public Availability Availability = new Availability();
        public Tradeoff mTradeoff = new Tradeoff();
    }

    /// <summary>What an interaction trades: by default it ends when fun is full or the sim is stressed.</summary>
    public class Tradeoff
    {
        public uint mFlags;
        public string mName;
        public int mNumParameters;
        public float TimeEstimate;
        public object mInputs, mOutputs, mVariableRestrictions;
        public bool StressExit = true, FunExit = true;
    }

    public class Availability { }
}

namespace Sims3.Gameplay.Interactions
{
    using Sims3.Gameplay.Autonomy;
    using Sims3.Gameplay.Utilities;

    public enum InteractionTestResult { Pass, Fail, Def_TestFailed, Gen_BadTarget, NotInTree }

    public enum InteractionVisualTypes
    {
        Pie, Autonomous, AlwaysShowDefaultVisualType, Trait, Opportunity, SupernaturalGenerated, Skill, Heart, Special, NoRabbitHole,
        Push, Debug, SelfAndOthersPie, Computer, AffectsTarget, InSituation, ShowAsCustomInteraction, NonSocial
    }

    public enum InteractionPriorityLevel
    {
        Zero = 0, Autonomous = 1, AutonomousGameObjectRequest = 2, Nurturing = 3, UserDirected = 5, LongLivedPostureOrRequiredSubInteraction = 6,
        High = 8, RequiredNPCBehavior = 9, CriticalNPCBehavior = 10, Pregnant = 11, MaxDeath = 12, Maximum = 13
    }

    [Flags]
    public enum ExitReason
    {
        None = 0, Finished = 1, FinishedNormally = 1, Canceled = 2, CanceledByScript = 4, HigherPriorityNext = 8,
        UserCanceled = 16, StageComplete = 32, Default = 0x42E, SuspensionRequested = 64, MoodFailure = 128, MotiveFailed = 256,
        DefaultActionComplete = 512, MaxTimeReached = 1024
    }

    /// <summary>The other name the mod gives the player-cancel reason.</summary>
    public static class InteractionCancelReason
    {
        public const InteractionInstance.CancelReason User = InteractionInstance.CancelReason.PlayerCancelled;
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

        public virtual string GetInteractionName(ref InteractionInstanceParameters parameters) { return GetType().Name; }

        /// <summary>The menu path and name a player sees for this definition on a target.</summary>
        public abstract string[] GetPathFor(IActor actor);
        public string GetNameFor(IActor actor, IGameObject target, InteractionObjectPair pair)
        {
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(pair ?? new InteractionObjectPair(this, target), actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
            return GetInteractionName(ref parameters);
        }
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
        public override string GetInteractionName(ref InteractionInstanceParameters parameters) { return GetInteractionName(parameters.Actor as TActor, parameters.Target as TTarget, parameters.InteractionObjectPair); }
        public virtual string[] GetPath(bool isFemale) { return new string[0]; }

        public override string[] GetPathFor(IActor actor)
        {
            Sim sim = actor as Sim;
            return GetPath(sim != null && sim.SimDescription != null && sim.SimDescription.IsFemale) ?? new string[0];
        }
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
        public class LoopData { public float mLifeTime; }

        [Flags]
        public enum CancelReason { None = 0, PlayerCancelled = 1, ScriptCancelled = 2, Failed = 4, GameError = 8, HigherPriority = 16 }

        private static ulong sNextGroup = 1;
        protected StateMachineClient mCurrentStateMachine;
        private InteractionInstanceParameters mParameters;
        public List<object> mSelectedObjects;

        public Sim InstanceActor { get { return mParameters.Actor as Sim; } }
        public IGameObject Target { get { return mParameters.Target; } }
        public InteractionDefinition InteractionDefinition { get { return mParameters.InteractionObjectPair == null ? null : mParameters.InteractionObjectPair.InteractionDefinition; } }
        public InteractionObjectPair InteractionObjectPair { get { return mParameters.InteractionObjectPair; } }
        public InteractionPriority GetPriority() { return mParameters.Priority; }
        public bool Autonomous { get { return mParameters.Autonomous; } }
        public ulong GroupId { get; private set; } = sNextGroup++;
        public bool MustRun { get; set; }
        public bool CancellableByPlayer { get; set; }
        public bool Cancelled { get; internal set; }
        public CancelReason CancelledReason { get; internal set; }
        public InteractionInstance LinkedInteractionInstance { get; set; }
        /// <summary>Set when the interaction that linked this one says the pair is done.</summary>
        internal bool LinkedFinished;
        /// <summary>The interaction this one was pushed to go on with (part of the same action).</summary>
        internal InteractionInstance ContinuationOf;

        public virtual void Init(ref InteractionInstanceParameters parameters)
        {
            mParameters = parameters;
            CancellableByPlayer = parameters.CancellableByPlayer;
        }

        internal Sim ActorSim { get { return mParameters.Actor as Sim; } }
        internal IActor ActorObject { get { return mParameters.Actor; } }

        public virtual bool Test() { return true; }
        public abstract bool Run();
        public virtual void Cleanup() { }

        /// <summary>Runs the interaction to its end; its cleanup always runs.</summary>
        public bool RunInteraction()
        {
            Sim actor = ActorSim;
            if (actor != null) actor.ClearExitReasons();
            bool result = false;
            try { result = Run(); if (!result && !Cancelled) CancelledReason |= CancelReason.Failed; }
            catch (ResetException) { }
            catch (Exception e) { CancelledReason |= CancelReason.GameError; GameHost.ScriptError("interaction " + GetType().Name, e); }
            finally { GameHost.Guard("cleanup " + GetType().Name, Cleanup); StandardExit(true, true); }
            return result;
        }

        /// <summary>The actor starts using the target (it joins the target's use list), until the standard exit.</summary>
        public bool StandardEntry() { return StandardEntry(true); }
        public bool StandardEntry(bool addToUseList) { GameObject target = Target as GameObject; if (addToUseList && target != null) target.AddToUseList(ActorSim); return true; }
        public void StandardExit() { StandardExit(true, true); }
        public void StandardExit(bool removeFromUseList, bool enableAllBalloons) { GameObject target = Target as GameObject; if (removeFromUseList && target != null) target.RemoveFromUseList(ActorSim); }
        /// <summary>
        /// No need changes are applied here while the interaction runs; in the game these calls
        /// start and stop the tuned changes to the sim's motives.
        /// </summary>
        public void BeginCommodityUpdates() { }
        public void EndCommodityUpdates(bool succeeded) { }
        /// <summary>
        /// No animation state machine is loaded here: entering or acquiring one gives a blank
        /// client, and setting actors, parameters or states does nothing, so no animation plays,
        /// unlike the game, which drives the sim's animations through these state machines.
        /// </summary>
        public bool EnterStateMachine(string machine, string entryState, string actorName) { mCurrentStateMachine = new StateMachineClient(); return true; }
        public void AcquireStateMachine(string machine, AnimationPriority priority) { mCurrentStateMachine = new StateMachineClient(); }
        public void SetActorAndEnter(string name, Sim actor, string state) { }
        public void SetActor(string name, Sim actor) { }
        public void SetParameter<T>(string name, T value) { }
        public void AnimateSim(string state) { }

        /// <summary>The fun exit: the tuning allows it and the sim's fun is full.</summary>
        public virtual bool DoFunExit()
        {
            Sim sim = ActorSim;
            return InteractionObjectPair != null && InteractionObjectPair.Tuning.mTradeoff.FunExit && sim != null && sim.Motives.GetValue(CommodityKind.Fun) >= 100f;
        }

        /// <summary>The stress exit: the tuning allows it and a physical need of the sim is failing.</summary>
        public virtual bool DoStressExit()
        {
            Sim sim = ActorSim;
            return InteractionObjectPair != null && InteractionObjectPair.Tuning.mTradeoff.StressExit && sim != null && sim.Motives.IsFailingPhysical();
        }

        /// <summary>Starts the pair with the linked interaction: it goes on while the test holds.</summary>
        public bool StartSync(bool isMaster, bool unused, Func<bool> test, float minutes)
        {
            // Only the actor's level is set to Started here and the minutes are ignored; it does
            // not wait for the linked side, unlike the game, where both sims are brought into step
            // before the pair goes on.
            Sim sim = ActorSim;
            if (sim != null) sim.SynchronizationLevel = Sim.SyncLevel.Started;
            return test == null || test();
        }

        public void FinishLinkedInteraction(bool succeeded) { if (LinkedInteractionInstance != null) LinkedInteractionInstance.LinkedFinished = true; }

        /// <summary>Waits (at most the minutes given) until the linked interaction has ended.</summary>
        public void WaitForSyncComplete(float minutes)
        {
            InteractionInstance linked = LinkedInteractionInstance;
            Sim other = linked == null ? null : linked.ActorSim;
            long end = GameClock.Now + SimClock.ConvertToTicks(minutes, TimeUnit.Minutes);
            while (other != null && other.InteractionQueue.IsRunning(linked, false) && GameClock.Now < end) Simulator.Sleep((uint)GameClock.TicksPerMinute);
        }

        /// <summary>The plain job of a game interaction: the actor goes to the target and uses it for some game minutes.</summary>
        internal bool DoPlainJob(IGameObject target, float minutes)
        {
            Sim sim = ActorSim;
            GameObject o = target as GameObject;
            if (sim == null || sim.HasBeenDestroyed) return false;
            if (o != null && o != sim && !o.HasBeenDestroyed && !(o is Sims3.Gameplay.Core.Lot)) sim.RouteToObjectRadius(o, 1f);
            return DoTimedLoop(minutes);
        }

        /// <summary>Waits the given game minutes, or until the actor is asked to stop.</summary>
        public bool DoTimedLoop(float minutes)
        {
            long end = GameClock.Now + SimClock.ConvertToTicks(minutes, TimeUnit.Minutes);
            while (true)
            {
                // A cancel that comes while the actor sleeps stops it too, in the last minute as well.
                if (Cancelled || (ActorSim != null && ActorSim.HasExitReason(ExitReason.Canceled))) return false;
                if (GameClock.Now >= end) return true;
                Simulator.Sleep((uint)Math.Min(GameClock.TicksPerMinute, end - GameClock.Now));
            }
        }

        /// <summary>Calls the loop function every interval minutes (by default each minute) until the actor has one of the exit reasons.</summary>
        public bool DoLoop(ExitReason exitReason, InsideLoopFunction function, StateMachineClient smc, float interval = 1f)
        {
            LoopData data = new LoopData();
            long start = GameClock.Now;
            while (!Cancelled && (ActorSim == null || !ActorSim.HasExitReason(exitReason)))
            {
                if (function != null) function(smc, data);
                if (Cancelled || (ActorSim != null && ActorSim.HasExitReason(exitReason))) break;
                Simulator.Sleep((uint)Math.Max(1L, SimClock.ConvertToTicks(interval, TimeUnit.Minutes)));
                data.mLifeTime = SimClock.ConvertFromTicks(GameClock.Now - start, TimeUnit.Minutes);
            }
            return !Cancelled;
        }
    }

    public abstract class Interaction<TActor, TTarget> : InteractionInstance where TActor : class, IActor where TTarget : class, IGameObject
    {
        public TActor Actor { get { return ActorObject as TActor; } }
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
        /// <summary>The interaction about to take over from the running one.</summary>
        public InteractionInstance TransitionInteraction { get { return mRunningInteractions.Count > 0 && InteractionList.Count > 0 ? InteractionList[0] : null; } }
        public List<InteractionInstance> GetInteractionList() { return new List<InteractionInstance>(InteractionList); }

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

        public bool TryPushAsContinuation(InteractionInstance current, InteractionInstance next) { if (next != null) next.ContinuationOf = current; return AddNext(next); }

        /// <summary>The interaction, or one that goes on with it (its continuation), is queued or running.</summary>
        public bool IsBusyWith(InteractionInstance instance)
        {
            List<InteractionInstance> all = new List<InteractionInstance>(InteractionList);
            all.AddRange(mRunningInteractions);
            foreach (InteractionInstance i in all)
                for (InteractionInstance c = i; c != null; c = c.ContinuationOf) if (c == instance) return true;
            return false;
        }

        public void CancelInteraction(InteractionInstance instance, bool userCanceled)
        {
            if (instance == null) return;
            instance.Cancelled = true;
            instance.CancelledReason |= userCanceled ? InteractionInstance.CancelReason.PlayerCancelled : InteractionInstance.CancelReason.ScriptCancelled;
            InteractionList.Remove(instance);
        }

        public void CancelAllInteractions()
        {
            foreach (InteractionInstance i in InteractionList) { i.Cancelled = true; i.CancelledReason |= InteractionInstance.CancelReason.ScriptCancelled; }
            foreach (InteractionInstance i in mRunningInteractions) { i.Cancelled = true; i.CancelledReason |= InteractionInstance.CancelReason.ScriptCancelled; }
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
            if (mFiber != null)
            {
                // The running one goes on when its sleep is over (it is stopped when its sim is gone).
                if (mSim == null || mSim.HasBeenDestroyed) mFiber.Kill();
                else if (mFiber.WakeAt <= GameClock.Now) mFiber.Resume();
                if (!mFiber.Done) return;
                mFiber = null;
            }
            if (mRunningInteractions.Count > 0 || InteractionList.Count == 0 || mSim == null || mSim.HasBeenDestroyed) return;
            InteractionInstance next = InteractionList[0];
            InteractionList.RemoveAt(0);
            if (next.Cancelled) return;
            // Each started interaction runs on its own line of script, side by side with the other sims' ones.
            mFiber = new Fiber(() => RunNow(next));
            mFiber.Resume();
            if (mFiber.Done) mFiber = null;
        }

        private Fiber mFiber;
    }
}
