/*
 * Lets the player start one of seven outdoor weather activities between two sims from the pie
 * menu, and runs each activity as a wrapper around a stock game interaction.
 * SpiritWeatherTogetherInteraction tests and starts a request through Bootstrap. Each wrapper
 * holds the shared SpiritSharedWeatherState and its own SpiritSharedActionState. It reports entry
 * to Bootstrap and runs the base interaction only after Bootstrap's ready and partner-wait checks
 * pass. It then reports completion with success and reset flags, however the run ends.
 * SpiritWeatherPolicy holds the pure rules for whether a kind may be offered, may go on, or must
 * stop.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using static Sims3.Gameplay.Core.Terrain;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using static Sims3.Gameplay.Objects.Environment.Snowman;
using static Sims3.Gameplay.Objects.Environment.SnowAngel;
using static Sims3.Gameplay.Objects.SkatingRink;
using static Sims3.Gameplay.Objects.SnowWaterFight;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// One record that both wrapper interactions reach through their Weather field, so a value
    /// written by one side is seen by the other. It keeps the two sims both as ids and as object
    /// references.
    /// </summary>
    [Persistable]
    public sealed class SpiritSharedWeatherState
    {
        public ulong LivingId;
        public ulong DeadId;
        public Sim Living;
        public Sim Ghost;
        public int Kind;
        public bool Active;
        public bool Together;
        public bool PlayerCancelled;
        public bool NativeFailed;
        public int WalkLeg;
        public Lot Lot;
        public GameObject Target;
        public bool NewConstruction;
        public IPond IcePond;
        public Vector3 LivingPoint;
        public Vector3 GhostPoint;
        public GameObjectHitType HitType;
        public InteractionInstance LivingAction;
        public InteractionInstance GhostAction;
        public SpiritSharedActionState LivingState;
        public SpiritSharedActionState GhostState;
        public long StartedAt;
        /// <summary>
        /// These are absolute times. SpiritWeatherPolicy.Decide compares its now value to a startup
        /// deadline and an end deadline with &gt;=, so a deadline equal to now already counts as
        /// passed.
        /// </summary>
        public long StartupUntil;
        public long SynchronizingUntil;
        public long EndsAt;
        public SpiritVisitEnergyHold EnergyHold;
        /// <summary>
        /// Both lists are created empty along with the record, so code can add to them without a
        /// null check.
        /// </summary>
        public List<InteractionInstance> Owned = new List<InteractionInstance>();
        public List<InteractionInstance> Before = new List<InteractionInstance>();
    }

    /// <summary>
    /// A player-only immediate interaction aimed at another sim. It asks Bootstrap to start the
    /// chosen weather kind and reports the outcome.
    /// </summary>
    public class SpiritWeatherTogetherInteraction
        : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The kind number is the only thing that separates the seven menu entries. It drives the
        /// entry's name, its availability test and the start request.
        /// </summary>
        [DoesntRequireTuning]
        private class Definition
            : ImmediateInteractionDefinition<Sim, Sim, SpiritWeatherTogetherInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            internal int Kind;

            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.SelfAndOthersPie; }
            }

            public Definition(int kind) { Kind = kind; }

            public override string[] GetPath(bool female)
            {
                return new string[] {
                    AfterlifeText.Player("Привидение...", "Spirit..."),
                    AfterlifeText.Player("Провести время вместе...",
                        "Spend Time Together...") };
            }

            public override string GetInteractionName(Sim actor, Sim target,
                InteractionObjectPair pair)
            {
                return AfterlifeText.Menu(Bootstrap.SpiritWeatherName(Kind));
            }

            /// <summary>
            /// Autonomous use is always refused, so the entry only appears when the player picks
            /// it. Whether it is offered also depends on Bootstrap's check for this actor, target
            /// and kind.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous,
                ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous &&
                    Bootstrap.CanOfferSpiritWeather(actor, target, Kind);
            }
        }

        [DoesntRequireTuning]
        private sealed class RainDefinition : Definition
        { public RainDefinition() : base(15) { } }
        [DoesntRequireTuning]
        private sealed class PuddlesDefinition : Definition
        { public PuddlesDefinition() : base(16) { } }
        [DoesntRequireTuning]
        private sealed class SnowmanDefinition : Definition
        { public SnowmanDefinition() : base(17) { } }
        [DoesntRequireTuning]
        private sealed class IglooDefinition : Definition
        { public IglooDefinition() : base(18) { } }
        [DoesntRequireTuning]
        private sealed class SnowballsDefinition : Definition
        { public SnowballsDefinition() : base(19) { } }
        [DoesntRequireTuning]
        private sealed class IceDefinition : Definition
        { public IceDefinition() : base(20) { } }
        [DoesntRequireTuning]
        private sealed class AngelsDefinition : Definition
        { public AngelsDefinition() : base(21) { } }

        /// <summary>
        /// The seven definitions cover kinds 15 through 21, exactly the range SpiritWeatherPolicy
        /// accepts. A kind outside it would never pass MenuAllowed or Conditions.
        /// </summary>
        public static readonly InteractionDefinition[] Definitions =
            new InteractionDefinition[] {
                new RainDefinition(), new PuddlesDefinition(),
                new SnowmanDefinition(), new IglooDefinition(),
                new SnowballsDefinition(), new IceDefinition(),
                new AngelsDefinition() };

        public override bool Run()
        {
            // The cast yields null if the running definition is not one of the nested Definition
            // types.
            Definition definition = InteractionDefinition as Definition;
            string reason = AfterlifeText.Detail("Приглашение не найдено.",
                "Invitation not found.");
            // Because of short-circuiting, StartSpiritWeather is called only when a definition
            // exists. Its out parameter then replaces the default text, so the
            // invitation-not-found reason reaches the reports only when definition is null.
            bool ok = definition != null && Bootstrap.StartSpiritWeather(Actor,
                Target, definition.Kind, out reason);
            // Kind -1 marks a request with no usable definition.
            Bootstrap.ReportSpiritTogetherRequest(true,
                definition == null ? -1 : definition.Kind, Actor, Target, ok, reason);
            // Any exception from this second report is swallowed, so reporting cannot change the
            // value Run returns.
            try
            {
                Bootstrap.ReportAfterlifePlayerAction(
                    AfterlifeText.Detail("Игры на улице с духом",
                        "Outdoor activities with a spirit"),
                    ok, reason,
                    AfterlifeText.Detail(
                        "Не удалось начать действие. Проверьте погоду и свободное место рядом.",
                        "Could not start the activity. Check the weather and the free space nearby."));
            }
            catch { }
            return ok;
        }
    }

    /// <summary>
    /// Wraps GoHere so that both sims run to a spot as one leg of the rain walk, with the same
    /// gated run as the other wrappers.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherWalk : GoHere, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        public override bool Run()
        {
            // success stays false on every early return or exception, so the finally block reports
            // a failure unless base.Run finished normally.
            bool success = false; bool reset = false;
            // Entry is reported before the gates. A wrapper that is refused still shows up as
            // entered and is then reported finished.
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                // Both checks must pass before the stock behaviour starts. If either fails, Run
                // returns false without calling base.Run.
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                // The run walk style is requested before base.Run so that the move uses it from
                // the start.
                RequestWalkStyle(Sim.WalkStyle.Run);
                success = base.Run();
                return success;
            }
            catch (ResetException)
            {
                // A reset is flagged separately from an ordinary failure and is then rethrown, so
                // the game's reset handling still happens.
                reset = true;
                throw;
            }
            catch (Exception exception)
            {
                // Other exceptions are logged with the concrete type name and then rethrown, so
                // the base interaction's failure path is unchanged.
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                // This always runs, so Bootstrap hears about every exit: success, early refusal,
                // reset or exception.
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        /// <summary>
        /// CleanupFinished is set in finally, so it becomes true even when base.Cleanup throws,
        /// including on a reset.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// The puddle-splash wrapper. It follows the walk wrapper's gating and reporting but requests
    /// no walk style.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherSplash : SplashInPuddle, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        /// <summary>
        /// Same entry, gate, run and finish sequence as the walk wrapper's Run, around
        /// SplashInPuddle.
        /// </summary>
        public override bool Run()
        {
            bool success = false; bool reset = false;
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        /// <summary>
        /// Marks the shared action state as cleaned up whether or not the base cleanup completes.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// Wraps MakeSnowman with the same shared-state hooks, so snowman building is gated and
    /// reported like the other kinds.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherSnowman : MakeSnowman, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        /// <summary>
        /// Bootstrap.SpiritWeatherFinished receives success only when base.Run returns true. A
        /// refused gate reports false with reset false.
        /// </summary>
        public override bool Run()
        {
            bool success = false; bool reset = false;
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// Wraps MakeIgloo in the same way. Igloo building only starts once both gate checks on the
    /// shared record pass.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherIgloo : MakeIgloo, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        /// <summary>
        /// A ResetException sets reset before it is rethrown, and that flag is what separates a
        /// reset from a plain failure in the finish report.
        /// </summary>
        public override bool Run()
        {
            bool success = false; bool reset = false;
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// Wraps the snow fight waiting interaction. Only this wait step is gated and tracked, not any
    /// snowball actions that follow it.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherSnowFightWait : SnowWaterFightWait, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        /// <summary>
        /// As with the other wrappers, an exception is never swallowed here. It is logged or
        /// flagged and then passed on after the finish report.
        /// </summary>
        public override bool Run()
        {
            bool success = false; bool reset = false;
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// Wraps Skate for the ice kind, with the same shared-state hooks as the other wrappers.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherSkate : Skate, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        /// <summary>
        /// The ready and partner checks run in that order. If the first fails, the partner wait is
        /// never reached.
        /// </summary>
        public override bool Run()
        {
            bool success = false; bool reset = false;
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// Wraps MakeSnowAngel. This is the last of the seven wrapper types, each tied to one base
    /// interaction.
    /// </summary>
    [Persistable]
    public sealed class SpiritWeatherSnowAngel : MakeSnowAngel, ISpiritWeatherAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedWeatherState Weather;
        public SpiritSharedActionState Shared;
        SpiritSharedWeatherState ISpiritWeatherAction.Owner
        { get { return Weather; } set { Weather = value; } }
        SpiritSharedActionState ISpiritWeatherAction.State
        { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState
        { get { return Shared; } }
        public override bool Run()
        {
            bool success = false; bool reset = false;
            Bootstrap.SpiritWeatherEntered(Weather, Shared, this);
            try
            {
                if (!Bootstrap.SpiritWeatherRunReady(Weather, this) ||
                    !Bootstrap.WaitSpiritWeatherPartner(Weather, this))
                { return false; }
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_WEATHER NATIVE_RUN " + GetType().FullName,
                    exception);
                throw;
            }
            finally
            {
                Bootstrap.SpiritWeatherFinished(Weather, Shared, this, success, reset);
            }
        }
        /// <summary>
        /// Cleanup only touches Shared and ignores a null one, so a wrapper with no shared state
        /// can still clean up.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) { Shared.CleanupFinished = true; } }
        }
    }

    /// <summary>
    /// Pure rule checks for weather kinds 15 through 21 and for the life of a running activity.
    /// Callers supply every flag.
    /// </summary>
    internal static class SpiritWeatherPolicy
    {
        /// <summary>
        /// Used for offering a kind. Kind 15 needs rain, and kind 16 needs both rain and puddles.
        /// Every other kind needs winter, then ice for 20 and deep snow for 17, 18, 19 and 21. For
        /// example, kind 17 in winter without deep snow returns false.
        /// </summary>
        internal static bool MenuAllowed(int kind, bool seasons, bool raining,
            bool winter, bool deepSnow, bool puddles, bool ice)
        {
            if (!seasons || kind < 15 || kind > 21) { return false; }
            if (kind == 15) { return raining; }
            if (kind == 16) { return raining && puddles; }
            if (!winter) { return false; }
            if (kind == 20) { return ice; }
            return deepSnow;
        }

        /// <summary>
        /// A looser check for an activity already running. It takes no winter flag, and kind 16
        /// passes without rain or puddles. So puddle play started in rain is not stopped by this
        /// check when the rain ends.
        /// </summary>
        internal static bool Conditions(int kind, bool seasons, bool raining,
            bool deepSnow, bool ice)
        {
            if (!seasons || kind < 15 || kind > 21) { return false; }
            if (kind == 15) { return raining; }
            if (kind == 16) { return true; }
            if (kind == 20) { return ice; }
            return deepSnow;
        }

        /// <summary>
        /// The order matters. gameOver returns Completed before the finished checks, even if only
        /// one side is done. When both sides are done and succeeded, a rain walk returns NextWalk
        /// while walkLeg is below 3: leg 2 gives NextWalk and leg 3 gives Completed. If neither
        /// side is outstanding and neither finished successfully, the result is Stop.
        /// </summary>
        internal static SpiritWeatherDecision Decide(long now, long startupUntil,
            long endsAt, bool valid, bool normalVisit, bool conditions, bool cancelled,
            bool failed, bool together, bool bothOutstanding, bool bothDone,
            bool bothSucceeded, bool oneDoneSuccessfully, bool gameOver,
            bool rainWalk, int walkLeg)
        {
            if (!valid || !normalVisit || !conditions || cancelled ||
                failed || now >= endsAt)
            { return SpiritWeatherDecision.Stop; }
            // Before the pair is together, the activity may only go on until the startup deadline.
            // At now equal to startupUntil it stops.
            if (!together && now >= startupUntil) { return SpiritWeatherDecision.Stop; }
            if (gameOver) { return SpiritWeatherDecision.Completed; }
            if (bothDone)
            {
                if (!bothSucceeded) { return SpiritWeatherDecision.Stop; }
                return rainWalk && walkLeg < 3
                    ? SpiritWeatherDecision.NextWalk
                    : SpiritWeatherDecision.Completed;
            }
            return bothOutstanding || oneDoneSuccessfully
                ? SpiritWeatherDecision.Protect
                : SpiritWeatherDecision.Stop;
        }

        /// <summary>
        /// A follow-on action is accepted only if every flag holds. One that existedBefore is
        /// always refused, even when the actor, target and snowball checks all pass.
        /// </summary>
        internal static bool ContinuationAllowed(bool active, bool exactActor,
            bool exactTarget, bool nativeFightAction, bool isSnowball,
            bool existedBefore)
        {
            return active && exactActor && exactTarget && nativeFightAction &&
                isSnowball && !existedBefore;
        }

        /// <summary>
        /// The end check is strict, so now equal to endsAt refuses a restore. This matches Decide,
        /// which stops at that moment.
        /// </summary>
        internal static bool RestoreAllowed(bool active, bool bodies, bool ids,
            bool target, bool normalVisit, bool ownedRemains, long now, long endsAt)
        {
            return active && bodies && ids && target && normalVisit &&
                ownedRemains && now < endsAt;
        }
    }
}
