/*
 * Subclasses of stock game interactions (picnic serve, sit and group talk, fire pit lighting,
 * grabbing a serving, eating held food, seated chat, stargazing, three swim variants) plus two
 * custom fire pit interactions report their lifecycle to Bootstrap. Each Run reports entry, passes
 * a readiness gate, does its work through base.Run or a Bootstrap runner, and always reports the
 * outcome with success and reset flags from a finally block. Every instance carries a shared
 * leisure owner and a shared per-action state. The interfaces read and write both of them. Cleanup
 * marks the action state finished even when base cleanup throws. The two custom fire pit
 * interactions define their own menu entries, and those entries pass only for player-directed use.
 */
using System;
using System.Xml.Serialization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// Wraps the stock picnic-basket serve action so its start, outcome and cleanup are reported
    /// against the shared leisure state it is given.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisurePicnicServe : PicnicBasket.Serve, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        /// <summary>
        /// Leisure owner shared by the actions of one activity. It is assigned from outside through
        /// ISpiritLeisureAction.Owner before Run and is passed unchanged to every Bootstrap call.
        /// </summary>
        public SpiritSharedLeisureState Leisure;
        /// <summary>
        /// Per-action tracking state exposed through both interfaces. It may be null, which only
        /// Cleanup checks for.
        /// </summary>
        public SpiritSharedActionState Shared;

        /// <summary>
        /// The explicit interface members give read and write access to both fields. The public
        /// Owner below is read-only, so callers holding the class type cannot reassign it without
        /// going through the interface.
        /// </summary>
        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        /// <summary>
        /// Read-only view used by tracking code that only needs the action state, not the owner.
        /// </summary>
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Result is false when the readiness gate refuses; otherwise it is whatever the wrapped
        /// action returns. An exception propagates after being reported.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            // Entry is reported before the try block, so an exception thrown here skips the
            // matching SpiritLeisureFinished call.
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            // A ResetException is flagged as a reset and rethrown without logging. Any other
            // exception is logged with the concrete type name and rethrown. In every case the
            // finally block reports success and reset, so an early return from the gate reports
            // false and not reset.
            try
            {
                // When the gate refuses, base.Run is never called, but the finally block still
                // reports the attempt as a failure.
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                // success is set only when base.Run returns normally, so an exception leaves it
                // false in the finished report.
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Base cleanup runs first, and the shared state is flagged afterwards in finally. A reset
        /// or failing cleanup therefore still sets CleanupFinished. The ResetException clause only
        /// rethrows and changes no behaviour.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Same reporting wrapper as the serve action, applied to the picnic-basket sit-down action.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisurePicnicSit : PicnicBasket.SitDown, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Identical flow to the serve wrapper: enter, gate, base.Run, then finished with success
        /// and reset flags.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Flags CleanupFinished on the shared state whether or not base cleanup completes.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Reporting wrapper around the picnic-basket group talk.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisurePicnicTalk : PicnicBasket.GroupTalk, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Gate first, then the stock group talk. The return value is the talk's own result.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Same cleanup ordering as the other picnic wrappers.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Fire pit lighting wrapper whose work is done by Bootstrap instead of the stock lighting
    /// routine.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureFireLight : FirePit.LightFirePit, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;
        public InteractionInstance Lighting;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        /// <summary>
        /// Read-only owner accessor shared by Bootstrap helpers that receive this instance.
        /// </summary>
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Same lifecycle reporting as the picnic wrappers. Only the middle step differs.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                // LightFirePit's own Run is not called here. The lighting result comes entirely
                // from Bootstrap.RunSpiritLeisureFireLight, which receives this instance and its
                // fields.
                success = Bootstrap.RunSpiritLeisureFireLight(this);
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Cleanup still goes through the stock LightFirePit cleanup before flagging the shared
        /// state.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Grab-a-serving wrapper that can skip the stock grab and then hands the actor on to a
    /// Bootstrap meal step.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureGrabServing : ServingContainerGroup.ServingContainerGroup_GrabAServing, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;
        public InteractionInstance Eating;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Success needs both a grab (real or skipped) and a successful meal step. Either one
        /// failing reports false.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                // The prepared flag is chosen by identity. If Actor is the owner's Ghost,
                // GhostPrepared is read. Any other actor reads LivingPrepared.
                bool ownerPrepared = Actor == Leisure.Ghost ? Leisure.GhostPrepared : Leisure.LivingPrepared;
                // The short-circuit means an already prepared actor never runs the stock grab.
                // Example: Actor is the Ghost and GhostPrepared is true, so success is true and
                // base.Run is skipped.
                success = ownerPrepared || base.Run();
                if (success)
                {
                    // Runs only after a successful or skipped grab, and before the meal step
                    // starts.
                    RemoveFromLine();
                    // Overwrites the grab result. A successful grab followed by a failed meal step
                    // reports false to SpiritLeisureFinished.
                    success = Bootstrap.RunSpiritLeisureMeal(this);
                }
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Same cleanup rule: CleanupFinished is set even if the stock cleanup throws.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Wrapper around eating held food, reporting to the same shared leisure and action states.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureEat : EatHeldFood, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Gate, then the stock eat action. A refusal from the gate means nothing is eaten and the
        /// attempt is reported as failed.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Flags the shared state after the stock eat cleanup, in finally.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Wrapper around the stock seated social interaction used for chatting while seated.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureSeatedChat : SeatedSocialInteractionA, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Follows the common pattern. The chat's own result becomes the reported success.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Cleanup ordering matches the other wrappers.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Wrapper around the sim's stock stargazing action.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureStars : Sim.WatchTheStars, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Gate, then stargazing. A reset during stargazing is reported with reset set to true
        /// before the exception continues upward.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Marks cleanup done on the shared state regardless of how base cleanup ends.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Wrapper around the stock swim-here action, used as the entry step of swimming.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureSwimEntry : SwimHere, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Same reporting flow. Success is the stock swim-here result.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Standard cleanup flagging.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Wrapper around the stock swim-around action.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureSwimAround : SwimAround, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Gate, then the stock swim. An exception other than a reset is logged with this class's
        /// full name before being rethrown.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Standard cleanup flagging.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Wrapper around the stock ocean swim-around action.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureOpenSwim : SwimAroundInOcean, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Same pattern as the other swim wrappers.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                success = base.Run();
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Standard cleanup flagging.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }
    }

    /// <summary>
    /// Custom fire pit interaction with no stock base behaviour. Its work and its seat release are
    /// both handled by Bootstrap.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureFireSeat : Interaction<Sim, FirePit>, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;
        public InteractionInstance Part;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Unlike the other wrappers, the seat is released before the finished report, on every
        /// exit path.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                // The whole sitting behaviour comes from Bootstrap.RunSpiritLeisureFireSeat.
                // Interaction<Sim, FirePit> provides no Run of its own to fall back on.
                success = Bootstrap.RunSpiritLeisureFireSeat(this);
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally
            {
                // The release sits in an inner try, so SpiritLeisureFinished still runs even if
                // the release throws.
                try { Bootstrap.ReleaseSpiritLeisureFireSeat(Leisure, Actor); }
                finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
            }
        }

        /// <summary>
        /// Cleanup also requests the seat release. When Cleanup follows a completed Run,
        /// ReleaseSpiritLeisureFireSeat is called twice for the same Leisure and Actor.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally
            {
                // As in Run, the inner try keeps CleanupFinished being set even if the release
                // throws.
                try { Bootstrap.ReleaseSpiritLeisureFireSeat(Leisure, Actor); }
                finally { if (Shared != null) Shared.CleanupFinished = true; }
            }
        }

        /// <summary>
        /// One shared definition instance for this interaction type, used wherever the interaction
        /// is offered or pushed.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Menu definition that marks the entry with the spirit icon and shows it as affecting the
        /// target.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, FirePit, SpiritLeisureFireSeat>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// The trait icon and the path icon both return the same spirit icon.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            /// <summary>
            /// Presents the interaction visually as one acting on the fire pit.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.AffectsTarget; } }

            /// <summary>
            /// Passes only for non-autonomous use with a non-null actor and a fire pit that still
            /// exists. The tooltip is never set, so a refusal carries no greyed-out explanation.
            /// </summary>
            public override bool Test(Sim actor, FirePit target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }

            /// <summary>
            /// Returns the label through AfterlifeText.Player, which receives a Russian and an
            /// English form of the same text.
            /// </summary>
            public override string GetInteractionName(Sim actor, FirePit target, InteractionObjectPair pair)
            {
                return AfterlifeText.Player("Посидеть у кострища вместе", "Sit by the Fire Pit Together");
            }
        }
    }

    /// <summary>
    /// Second custom fire pit interaction. Its work comes from a separate Bootstrap runner, and
    /// unlike the seat interaction it does not release a fire seat.
    /// </summary>
    [Persistable]
    public sealed class SpiritLeisureFireWait : Interaction<Sim, FirePit>, ISpiritLeisureAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedLeisureState Leisure;
        public SpiritSharedActionState Shared;

        SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
        SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
        public SpiritSharedLeisureState Owner { get { return Leisure; } }

        /// <summary>
        /// Same lifecycle as the seat interaction without the release step. The finished report
        /// follows the runner directly.
        /// </summary>
        public override bool Run()
        {
            bool success = false;
            bool reset = false;
            Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
            try
            {
                if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
                // The result comes entirely from Bootstrap.RunSpiritLeisureFireWait. No base Run
                // is involved.
                success = Bootstrap.RunSpiritLeisureFireWait(this);
                return success;
            }
            catch (ResetException) { reset = true; throw; }
            catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + this.GetType().FullName, ex); throw; }
            finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, success, reset); }
        }

        /// <summary>
        /// Only flags CleanupFinished. No seat release happens here, in contrast to the seat
        /// interaction's cleanup.
        /// </summary>
        public override void Cleanup()
        {
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            finally { if (Shared != null) Shared.CleanupFinished = true; }
        }

        /// <summary>
        /// Shared definition instance for the wait interaction.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Uses the same icons and visual type as the seat definition, so the two entries look
        /// alike in menus.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, FirePit, SpiritLeisureFireWait>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.AffectsTarget; } }

            /// <summary>
            /// Same availability rule as the seat definition: player-directed only, on an existing
            /// fire pit.
            /// </summary>
            public override bool Test(Sim actor, FirePit target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }

            /// <summary>
            /// Uses the same label as the seat interaction, so the two interactions show identical
            /// names.
            /// </summary>
            public override string GetInteractionName(Sim actor, FirePit target, InteractionObjectPair pair)
            {
                return AfterlifeText.Player("Посидеть у кострища вместе", "Sit by the Fire Pit Together");
            }
        }
    }
}
