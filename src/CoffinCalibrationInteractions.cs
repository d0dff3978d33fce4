/*
 * Lets a user fit a sim's pose into a coffin and inspect the result. CoffinCalibrationHold is a
 * long-running interaction that pins the sim to a transform computed from the coffin and a pose
 * profile, with a looping animation playing. It records the sim's transform, free overlay parts
 * and look-at state on entry, and ReleaseOwnedPose restores them once on every exit path.
 * CoffinCalibrationCommand is a family of immediate menu items, each forwarding a numeric command
 * to Bootstrap.ExecuteCoffinCalibration. CoffinDeceasedPreview places an urnstone's dead sim in
 * the chapel coffin and reports the outcome in a dialog.
 */
using System;
using System.Globalization;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// Pins the actor to a coffin-relative transform for as long as Bootstrap lists this instance
    /// as the owner of the calibration, and puts the actor back as it was on exit.
    /// </summary>
    [Persistable]
    public sealed class CoffinCalibrationHold : Interaction<Sim, GameObject>
    {
        /// <summary>
        /// Combined with the complement of the actor's used interaction parts to record which parts
        /// were free before entry, so release can hand back that same set.
        /// </summary>
        private const int FreePartsMask = 510;

        /// <summary>
        /// Compared with Bootstrap.CoffinCalibrationToken at release; the state machine is disposed
        /// only while the two match.
        /// </summary>
        internal string SessionToken;
        /// <summary>
        /// Offsets the target transform is computed from; excluded from persistence, and Run
        /// refuses to start when it is null or reports itself invalid.
        /// </summary>
        [Persistable(false)] internal CoffinPoseProfile Profile;
        /// <summary>
        /// Captured before StandardEntry and before any move; mHasOriginalTransform gates the
        /// restore so an aborted run never writes an uncaptured, default matrix onto the actor.
        /// </summary>
        private Matrix44 mOriginalTransform;
        private bool mHasOriginalTransform;
        /// <summary>
        /// Set by the first ReleaseOwnedPose call, which makes later calls from Run's finally or
        /// from Cleanup return at once, and keeps Ready false from then on.
        /// </summary>
        private bool mReleased;
        private bool mRestoreLookAts;
        private bool mRestoreOverlayParts;
        private OverlayComponent.OverlayLevels mPreviousFreeParts;
        /// <summary>
        /// Becomes true only after the animation has been requested; ApplyPlacement does nothing
        /// until then.
        /// </summary>
        [Persistable(false)] private bool mReady;
        /// <summary>
        /// Tick deadline before which LoopDel skips re-placement.
        /// </summary>
        [Persistable(false)] private long mNextFollow;
        internal Sim PosingSim { get { return Actor; } }
        internal GameObject CoffinTarget { get { return Target; } }
        internal bool Ready { get { return mReady && !mReleased; } }

        /// <summary>
        /// Checks ownership and the profile, records the actor's state, switches to full-body
        /// overlay, turns look-ats off, snaps to the coffin transform and loops the animation until
        /// an exit reason arrives.
        /// </summary>
        public override bool Run()
        {
            // Lets the finally block pair StandardExit only with a StandardEntry that actually
            // ran; an early return at the ownership check must not call it.
            bool standardEntryRan = false;
            try
            {
                if (!Bootstrap.OwnsCoffinCalibration(this, Actor, Target) || Profile == null || !Profile.IsValid())
                {
                    return false;
                }
                mOriginalTransform = Actor.Transform;
                mHasOriginalTransform = true;
                base.StandardEntry();
                standardEntryRan = true;
                if (Actor.OverlayComponent != null)
                {
                    // Records the parts that were free before the full-body request below
                    // overwrites them.
                    mPreviousFreeParts = (OverlayComponent.OverlayLevels)(FreePartsMask & ~(int)Actor.OverlayComponent.mInteractionPartsUsedFlags);
                    mRestoreOverlayParts = true;
                    Actor.OverlayComponent.UpdateInteractionFreeParts(OverlayComponent.OverlayLevels.FullBody, AnimationPriority.kAPDefault);
                }
                if (Actor.LookAtManager != null && Actor.LookAtManager.IsEnabled)
                {
                    mRestoreLookAts = true;
                    Actor.LookAtManager.DisableLookAts();
                }
                // Snaps the actor into place before the state machine starts, so the animation
                // begins at the coffin pose.
                Actor.Transform = Bootstrap.CoffinCalibrationTransform(Target, Profile);
                mCurrentStateMachine = StateMachineClient.Acquire(Actor, "solo_generic");
                // Returning here still runs the finally block, which restores everything recorded
                // so far.
                if (mCurrentStateMachine == null) return false;
                mCurrentStateMachine.SetParameter("AnimationName", "a_Unfathomable_vamppack2");
                mCurrentStateMachine.SetActor("x", Actor);
                mCurrentStateMachine.EnterState("x", "Enter");
                mCurrentStateMachine.RequestState(false, "x", "Play Animation");
                // Must precede ApplyPlacement, which returns at once while Ready is false.
                mReady = true;
                ApplyPlacement();
                Bootstrap.Log("COFFIN_CALIBRATION START sim=" + Actor.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " coffin=" + Target.ObjectId.ToString() + " clip=32FF681FCE7FAAF9 playback=ENTER_REQUEST fullBody=1");
                // DoLoop calls LoopDel each iteration until the actor gets an exit reason, for
                // example the cancel LoopDel adds itself.
                return DoLoop(ExitReason.Default, new InteractionInstance.InsideLoopFunction(LoopDel), null);
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { Bootstrap.LogException("COFFIN_CALIBRATION HOLD", ex); return false; }
            finally
            {
                // Release runs first and StandardExit runs even if release throws, so the
                // interaction stack is always exited after a successful entry.
                try { ReleaseOwnedPose(); }
                finally { if (standardEntryRan) base.StandardExit(); }
            }
        }

        /// <summary>
        /// Cancels the hold once Bootstrap no longer names this instance as owner; otherwise
        /// re-applies placement at most once per throttle window.
        /// </summary>
        public void LoopDel(StateMachineClient machine, InteractionInstance.LoopData data)
        {
            if (!Bootstrap.OwnsCoffinCalibration(this, Actor, Target))
            {
                Actor.AddExitReason(ExitReason.Canceled);
                return;
            }
            if (SimClock.CurrentTicks < mNextFollow) return;
            // Windows are 0.1 sim-minutes long, so repeated edits to the profile show up on the
            // actor within that much game time.
            mNextFollow = SimClock.CurrentTicks + SimClock.ConvertToTicks(0.1f, TimeUnit.Minutes);
            ApplyPlacement();
        }

        /// <summary>
        /// Recomputes the coffin transform from the current profile and writes it only when
        /// Bootstrap reports a change, which avoids redundant transform writes on every pass.
        /// </summary>
        internal void ApplyPlacement()
        {
            if (!Ready || Profile == null || !Bootstrap.OwnsCoffinCalibration(this, Actor, Target)) return;
            Matrix44 desired = Bootstrap.CoffinCalibrationTransform(Target, Profile);
            if (Bootstrap.CoffinCalibrationTransformChanged(Actor.Transform, desired))
                Actor.Transform = desired;
        }

        /// <summary>
        /// Undoes everything Run recorded, in a fixed order: dispose the state machine, reset
        /// animation, restore free parts, re-enable look-ats, restore the transform, then tell
        /// Bootstrap to forget the session.
        /// </summary>
        internal void ReleaseOwnedPose()
        {
            if (mReleased) return;
            mReleased = true;
            mReady = false;
            // The field is cleared before disposal, so a throw from Dispose still leaves no stale
            // machine behind.
            StateMachineClient machine = mCurrentStateMachine;
            mCurrentStateMachine = null;
            try
            {
                // Disposal is skipped when the session token is stale or the world is not ready.
                if (machine != null && SessionToken == Bootstrap.CoffinCalibrationToken && Bootstrap.CoffinCalibrationWorldReady) machine.Dispose();
            }
            finally
            {
                // Every step sits in its own finally, so one failing restore does not stop the
                // later ones; ForgetCoffinCalibration runs even when the actor is gone, was never
                // moved or the world is not ready.
                try
                {
                    // Restores happen only for a live actor whose transform was captured; an
                    // early-aborted run skips straight to ForgetCoffinCalibration.
                    if (mHasOriginalTransform && Actor != null && !Actor.HasBeenDestroyed && Bootstrap.CoffinCalibrationWorldReady) try { Actor.ResetAllAnimation(); } finally
                    {
                        try
                        {
                            if (mRestoreOverlayParts && Actor.OverlayComponent != null) Actor.OverlayComponent.UpdateInteractionFreeParts(mPreviousFreeParts, AnimationPriority.kAPDefault);
                        }
                        finally
                        {
                            try { if (mRestoreLookAts && Actor.LookAtManager != null) Actor.LookAtManager.EnableLookAts(); } finally { Actor.Transform = mOriginalTransform; }
                        }
                    }
                }
                finally { Bootstrap.ForgetCoffinCalibration(this, Actor); }
            }
        }

        /// <summary>
        /// A second release route for interactions that are torn down without finishing Run;
        /// mReleased keeps the restore from running twice.
        /// </summary>
        public override void Cleanup()
        {
            try { ReleaseOwnedPose(); }
            finally { base.Cleanup(); }
        }

        /// <summary>
        /// Menu entry for the hold: user-directed only, offered for any non-destroyed object
        /// target, and not gated on diagnostics.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, GameObject, CoffinCalibrationHold>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair pair)
            { return "Примерять позу в гробу"; }
            public override bool Test(Sim actor, GameObject target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            { return !autonomous && actor != null && target != null && !target.HasBeenDestroyed; }
        }

        /// <summary>
        /// Shared definition instance through which the hold is offered.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();
    }

    /// <summary>
    /// Immediate menu commands on a sim; each definition carries a number and a label, and Run
    /// forwards the number to Bootstrap.ExecuteCoffinCalibration for that sim.
    /// </summary>
    public sealed class CoffinCalibrationCommand : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Commands 10 to 21 have no named constants: 10 to 15 move along X, Y and Z in plus/minus
        /// pairs, 16 to 21 rotate about X, Y and Z likewise, and GetPath and GetInteractionName
        /// rely on those ranges.
        /// </summary>
        internal const int Start = 0, Cancel = 1, CancelAll = 2, ShowValues = 3, Save = 4, Recall = 5, ApplyAll = 6, Reset = 7;
        internal const int SetMoveStep = 8, SetTurnStep = 9, Step1 = 22, Step5 = 23, Step90 = 24;
        internal const int MoveStep1Cm = 25, MoveStep5Cm = 26, MoveStep90Cm = 27;

        /// <summary>
        /// Holds one definition instance per command number, 0 through 27; the order here is the
        /// order they are listed in, not numeric order.
        /// </summary>
        internal static readonly InteractionDefinition[] Definitions = new InteractionDefinition[]
        {
            new StartDefinition(), new StopDefinition(), new StopAllDefinition(), new StatusDefinition(),
            new SaveDefinition(), new ApplyDefinition(), new ApplyAllDefinition(), new ResetDefinition(),
            new MoveStepDefinition(), new TurnStepDefinition(),
            new MoveXPlusDefinition(), new MoveXMinusDefinition(), new MoveYPlusDefinition(), new MoveYMinusDefinition(),
            new MoveZPlusDefinition(), new MoveZMinusDefinition(),
            new RotateXPlusDefinition(), new RotateXMinusDefinition(), new RotateYPlusDefinition(), new RotateYMinusDefinition(),
            new RotateZPlusDefinition(), new RotateZMinusDefinition(),
            new TurnOneDefinition(), new TurnFiveDefinition(), new TurnNinetyDefinition(),
            new MoveOneDefinition(), new MoveFiveDefinition(), new MoveNinetyDefinition()
        };

        /// <summary>
        /// Refuses when diagnostics are off, then dispatches the number stored on the definition
        /// that created this instance.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // A definition of any other type yields null here and the command does nothing.
            Definition definition = InteractionDefinition as Definition;
            if (definition == null) return false;
            try { return Bootstrap.ExecuteCoffinCalibration(Target, definition.Command); }
            catch (ResetException) { throw; }
            catch (Exception ex) { Bootstrap.LogException("COFFIN_CALIBRATION COMMAND", ex); return false; }
        }

        /// <summary>
        /// Shared base for every command item; icons and the visual type are the same for all,
        /// while menu path, name and availability depend on Command.
        /// </summary>
        private class Definition : ImmediateInteractionDefinition<Sim, Sim, CoffinCalibrationCommand>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            internal int Command;
            internal string Label;
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Special; } }

            internal Definition(int command, string label) { Command = command; Label = label; }
            /// <summary>
            /// Sorts commands into submenus by number; the step-size checks come first because 22
            /// to 27 would otherwise fall into the rotation branch's open-ended range.
            /// </summary>
            public override string[] GetPath(bool female)
            {
                // Command 8 and 25 to 27 go under the move-step submenu.
                if (Command == CoffinCalibrationCommand.SetMoveStep || (Command >= CoffinCalibrationCommand.MoveStep1Cm && Command <= CoffinCalibrationCommand.MoveStep90Cm))
                    return Bootstrap.MenuPath(new string[] { "Диагностика...", "Поза в гробу...", "Перемещение...", "Шаг перемещения..." });
                // Command 9 and 22 to 24 go under the turn-step submenu.
                if (Command == CoffinCalibrationCommand.SetTurnStep ||
                    (Command >= CoffinCalibrationCommand.Step1 && Command <= CoffinCalibrationCommand.Step90))
                    return Bootstrap.MenuPath(new string[] { "Диагностика...", "Поза в гробу...", "Повороты и наклоны...", "Шаг поворота..." });
                // Commands 10 to 15, the translations, go one level up under the movement submenu.
                if (Command == CoffinCalibrationCommand.SetMoveStep || (Command >= 10 && Command <= 15))
                    return Bootstrap.MenuPath(new string[] { "Диагностика...", "Поза в гробу...", "Перемещение..." });
                // Only 16 to 21 can still reach this branch, since everything above 21 returned
                // earlier.
                if (Command == CoffinCalibrationCommand.SetTurnStep || Command >= 16)
                    return Bootstrap.MenuPath(new string[] { "Диагностика...", "Поза в гробу...", "Повороты и наклоны..." });
                // Commands 0 to 7 stay at the top of the coffin-pose submenu.
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Поза в гробу..." });
            }

            /// <summary>
            /// For move and rotate items, appends the current step from the active hold's profile;
            /// without a hold or profile the plain label is shown.
            /// </summary>
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                CoffinCalibrationHold hold = Bootstrap.FindCoffinCalibration(target);
                if (hold == null || hold.Profile == null ||
                    Command < 10 || Command > 21) return Label;
                // Move steps are multiplied by 100 before the centimetre suffix, so a MoveStep of
                // 0.05 shows as "5 см"; a TurnStep of 2.5 shows as "2.5°", with at most four
                // decimals in both cases.
                return Label + " (" + (Command < 16 ?
                    (hold.Profile.MoveStep * 100d).ToString("0.####", CultureInfo.InvariantCulture) + " см" :
                    hold.Profile.TurnStep.ToString("0.####", CultureInfo.InvariantCulture) + "°") + ")";
            }

            /// <summary>
            /// Availability per command is decided by Bootstrap.CanCoffinCalibrationCommand, after
            /// the diagnostics gate and the autonomy check.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !autonomous && Bootstrap.CanCoffinCalibrationCommand(target, Command);
            }
        }

        /// <summary>
        /// The remaining definitions each bind one command number to its menu label.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class StartDefinition : Definition
        {
            internal StartDefinition() : base(CoffinCalibrationCommand.Start, "Положить в гроб: примерка") { }
        }

        [DoesntRequireTuning]
        private sealed class StopDefinition : Definition
        {
            internal StopDefinition() : base(CoffinCalibrationCommand.Cancel, "Закончить примерку") { }
        }

        [DoesntRequireTuning]
        private sealed class StopAllDefinition : Definition
        {
            internal StopAllDefinition() : base(CoffinCalibrationCommand.CancelAll, "Закончить все примерки") { }
        }

        [DoesntRequireTuning]
        private sealed class StatusDefinition : Definition
        {
            internal StatusDefinition() : base(CoffinCalibrationCommand.ShowValues, "Показать подгонку") { }
        }

        [DoesntRequireTuning]
        private sealed class SaveDefinition : Definition
        {
            internal SaveDefinition() : base(CoffinCalibrationCommand.Save, "Сохранить эталон") { }
        }

        [DoesntRequireTuning]
        private sealed class ApplyDefinition : Definition
        {
            internal ApplyDefinition() : base(CoffinCalibrationCommand.Recall, "Применить эталон") { }
        }

        [DoesntRequireTuning]
        private sealed class ApplyAllDefinition : Definition
        {
            internal ApplyAllDefinition() : base(CoffinCalibrationCommand.ApplyAll, "Применить эталон всем") { }
        }

        [DoesntRequireTuning]
        private sealed class ResetDefinition : Definition
        {
            internal ResetDefinition() : base(CoffinCalibrationCommand.Reset, "Сбросить текущую подгонку") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveStepDefinition : Definition
        {
            internal MoveStepDefinition() : base(CoffinCalibrationCommand.SetMoveStep, "Другой шаг...") { }
        }

        [DoesntRequireTuning]
        private sealed class TurnStepDefinition : Definition
        {
            internal TurnStepDefinition() : base(CoffinCalibrationCommand.SetTurnStep, "Другой шаг...") { }
        }

        [DoesntRequireTuning]
        private sealed class TurnOneDefinition : Definition
        {
            internal TurnOneDefinition() : base(CoffinCalibrationCommand.Step1, "1°") { }
        }

        [DoesntRequireTuning]
        private sealed class TurnFiveDefinition : Definition
        {
            internal TurnFiveDefinition() : base(CoffinCalibrationCommand.Step5, "5°") { }
        }

        [DoesntRequireTuning]
        private sealed class TurnNinetyDefinition : Definition
        {
            internal TurnNinetyDefinition() : base(CoffinCalibrationCommand.Step90, "90°") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveOneDefinition : Definition
        {
            internal MoveOneDefinition() : base(CoffinCalibrationCommand.MoveStep1Cm, "1 см") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveFiveDefinition : Definition
        {
            internal MoveFiveDefinition() : base(CoffinCalibrationCommand.MoveStep5Cm, "5 см") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveNinetyDefinition : Definition
        {
            internal MoveNinetyDefinition() : base(CoffinCalibrationCommand.MoveStep90Cm, "90 см") { }
        }

        /// <summary>
        /// Translation items: numbers 10 to 15, which GetPath files under the movement submenu and
        /// GetInteractionName labels with the move step.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class MoveXPlusDefinition : Definition
        {
            internal MoveXPlusDefinition() : base(10, "X: вправо") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveXMinusDefinition : Definition
        {
            internal MoveXMinusDefinition() : base(11, "X: влево") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveYPlusDefinition : Definition
        {
            internal MoveYPlusDefinition() : base(12, "Y: поднять") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveYMinusDefinition : Definition
        {
            internal MoveYMinusDefinition() : base(13, "Y: опустить") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveZPlusDefinition : Definition
        {
            internal MoveZPlusDefinition() : base(14, "Z: вперёд") { }
        }

        [DoesntRequireTuning]
        private sealed class MoveZMinusDefinition : Definition
        {
            internal MoveZMinusDefinition() : base(15, "Z: назад") { }
        }

        /// <summary>
        /// Rotation items: numbers 16 to 21, labelled with the turn step.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class RotateXPlusDefinition : Definition
        {
            internal RotateXPlusDefinition() : base(16, "Наклон X: +") { }
        }

        [DoesntRequireTuning]
        private sealed class RotateXMinusDefinition : Definition
        {
            internal RotateXMinusDefinition() : base(17, "Наклон X: −") { }
        }

        [DoesntRequireTuning]
        private sealed class RotateYPlusDefinition : Definition
        {
            internal RotateYPlusDefinition() : base(18, "Поворот Y: +") { }
        }

        [DoesntRequireTuning]
        private sealed class RotateYMinusDefinition : Definition
        {
            internal RotateYMinusDefinition() : base(19, "Поворот Y: −") { }
        }

        [DoesntRequireTuning]
        private sealed class RotateZPlusDefinition : Definition
        {
            internal RotateZPlusDefinition() : base(20, "Наклон Z: +") { }
        }

        [DoesntRequireTuning]
        private sealed class RotateZMinusDefinition : Definition
        {
            internal RotateZMinusDefinition() : base(21, "Наклон Z: −") { }
        }
    }

    /// <summary>
    /// Asks Bootstrap to place the urnstone's deceased in the chapel coffin and shows the returned
    /// text in a semi-modal dialog, whether or not placement succeeded.
    /// </summary>
    public sealed class CoffinDeceasedPreview : ImmediateInteraction<Sim, Urnstone>
    {
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string result;
            bool placed = Bootstrap.PreviewDeceasedInChapel(Target, out result);
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — умерший в гробу",
                result,
                ModalDialog.PauseMode.SemiModal);
            // The interaction result mirrors the placement result; the dialog appears in both
            // cases.
            return placed;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, CoffinDeceasedPreview>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool female)
            { return Bootstrap.MenuPath(new string[] { "Диагностика...", "Поза в гробу..." }); }
            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair pair)
            { return "Показать умершего в гробу собора"; }
            /// <summary>
            /// Offered only when diagnostics are on, the choice is not autonomous and the urnstone
            /// holds a dead sim aged teen or older.
            /// </summary>
            public override bool Test(Sim actor, Urnstone target, bool autonomous, ref GreyedOutTooltipCallback tip)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !autonomous && target != null && target.DeadSimsDescription != null && target.DeadSimsDescription.TeenOrAbove;
            }
        }

        /// <summary>
        /// Hides any inherited Singleton so the menu registers this definition.
        /// </summary>
        public new static readonly InteractionDefinition Singleton = new Definition();
    }
}
