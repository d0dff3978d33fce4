/*
 * Wraps stock Sims 3 games and a slow dance receiver so they can run inside a shared spirit visit.
 * Each game subclass keeps a SpiritSharedGameState and brackets the base Run and Cleanup with
 * Bootstrap calls in a fixed order. First comes a readiness check, then a run-entered notice, the
 * base game, and a run-finished notice. After that, a reset releases the visit's energy hold and
 * any other exit captures game continuations. Cleanup also marks the root state's CleanupFinished.
 * The darts immediate interaction is the player menu entry that asks Bootstrap to start such a
 * shared game.
 */
using System;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Objects.Toys;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;

namespace ZenneLor
{
    /// <summary>
    /// Social receiver definition whose instances point back at a shared action state, so that
    /// state's energy hold can keep the dance from ending early.
    /// </summary>
    [Persistable]
    public sealed class SpiritSlowDanceReceiverDefinition : SocialInteractionB.Definition, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
    {
        /// <summary>
        /// Copied into each receiver's Owner by CreateInstance. It stays null when the
        /// parameterless constructor is used, and receivers built then fall back to the base fun
        /// and stress exit rules.
        /// </summary>
        public SpiritSharedActionState Shared;

        /// <summary>
        /// The trait icon and the menu path icon below both return the same Spirit icon.
        /// </summary>
        ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
        {
            return AfterlifeMenuIcons.Spirit;
        }

        ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
        {
            return AfterlifeMenuIcons.Spirit;
        }

        /// <summary>
        /// Reports the Autonomous visual type whatever way the interaction was queued.
        /// </summary>
        InteractionVisualTypes IOverridesVisualType.GetVisualType
        {
            get { return InteractionVisualTypes.Autonomous; }
        }

        /// <summary>
        /// Passes null as the first base argument and a localized name built from Russian and
        /// English text. The final argument is false.
        /// </summary>
        public SpiritSlowDanceReceiverDefinition()
            : base(null, AfterlifeText.Player("Медленный танец вместе", "Slow Dance Together"), false)
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the name setup is shared and only
        /// Shared is added.
        /// </summary>
        public SpiritSlowDanceReceiverDefinition(SpiritSharedActionState shared)
            : this()
        {
            Shared = shared;
        }

        /// <summary>
        /// Builds the receiver directly instead of relying on the base definition, which is how
        /// Owner gets linked. Owner is assigned before Init, and CancellableByPlayer is assigned
        /// after Init, so true is the value the instance leaves with.
        /// </summary>
        public override InteractionInstance CreateInstance(ref InteractionInstanceParameters parameters)
        {
            SpiritVisitSlowDanceReceiver instance = new SpiritVisitSlowDanceReceiver();
            instance.Owner = Shared;
            instance.Init(ref parameters);
            instance.CancellableByPlayer = true;
            return instance;
        }
    }

    [Persistable]
    public sealed class SpiritVisitSlowDanceReceiver : SocialInteractionB
    {
        public SpiritSharedActionState Owner;

        /// <summary>
        /// Blocks the fun-based exit while an active energy hold exists. With Owner set and
        /// EnergyHold.Active true, the expression is false and base.DoFunExit is never called. If
        /// Owner or its hold is null, or the hold is inactive, the base decides.
        /// </summary>
        public override bool DoFunExit()
        {
            return (Owner == null || Owner.EnergyHold == null || !Owner.EnergyHold.Active) && base.DoFunExit();
        }

        /// <summary>
        /// Same rule as DoFunExit, applied to the stress-based exit.
        /// </summary>
        public override bool DoStressExit()
        {
            return (Owner == null || Owner.EnergyHold == null || !Owner.EnergyHold.Active) && base.DoStressExit();
        }

        /// <summary>
        /// Adds BEGIN and END log lines around the stock receiver run without changing its result.
        /// </summary>
        public override bool Run()
        {
            Bootstrap.LogSpiritNativeStage("SLOW_DANCE_RECEIVER", "BEGIN", Actor, Target);
            try
            {
                return base.Run();
            }
            catch (ResetException)
            {
                // A ResetException passes through unchanged; the catch only makes explicit that
                // resets are not swallowed.
                throw;
            }
            finally
            {
                // Runs on every exit path, including resets, and records CancelledReason as it
                // stands at that moment.
                Bootstrap.LogSpiritNativeStage("SLOW_DANCE_RECEIVER", "END cancel=" + CancelledReason, Actor, Target);
            }
        }
    }

    /// <summary>
    /// Darts game bound to a shared spirit game; the pool, ping pong, catch and pillow fight
    /// classes below repeat this Run and Cleanup pattern.
    /// </summary>
    [Persistable]
    public class SpiritVisitDarts : Dartboard.PlayWith, ISpiritSharedGameAction, ISpiritSharedTrackedAction
    {
        /// <summary>
        /// The shared game this instance belongs to. It is set through
        /// ISpiritSharedGameAction.GameState and read by every Bootstrap call below.
        /// </summary>
        public SpiritSharedGameState Game;

        SpiritSharedGameState ISpiritSharedGameAction.GameState { get { return Game; } set { Game = value; } }
        /// <summary>
        /// Exposes the game's root state for tracking, or null while no game is attached.
        /// </summary>
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Game != null ? Game.RootState : null; } }

        public override bool Run()
        {
            // Returning false here comes before the try, so neither the entered notice nor the
            // finished notice is sent. No energy release or continuation capture happens either.
            if (!Bootstrap.SpiritSharedGameRunReady(Game, Actor, Target)) return false;
            bool result = false;
            // Only a ResetException sets cancelled. Other exceptions are logged and rethrown with
            // cancelled left false, so the finally block then captures continuations instead of
            // releasing energy.
            bool cancelled = false;
            // Registers this instance as the running native action on the root state before the
            // base game starts.
            Bootstrap.SpiritSharedNativeRunEntered(Game.RootState, this, "DARTS_RUN", Actor, Target);
            try
            {
                // result stays false whenever base.Run throws, so the finished notice then reports
                // failure.
                result = base.Run();
                return result;
            }
            catch (ResetException)
            {
                cancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED DARTS_RUN", ex);
                throw;
            }
            finally
            {
                // Sent on every exit path after the entered notice. It carries whether the base
                // run succeeded and whether a reset cut it short.
                Bootstrap.SpiritSharedNativeRunFinished(Game.RootState, "DARTS_RUN", Actor, Target, result, cancelled);
                // On a reset the visit's energy hold is released. Otherwise the game's
                // continuations are captured, whether the run succeeded, failed or threw something
                // other than a reset.
                if (cancelled)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
            }
        }

        /// <summary>
        /// Mirrors Run for the teardown stage. Unlike Run, there is no general exception catch, so
        /// non-reset errors from base.Cleanup are rethrown without being logged here.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("DARTS_RUN_CLEANUP", "BEGIN", Actor, Target);
            bool resetCleanup = false;
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                resetCleanup = true;
                throw;
            }
            finally
            {
                // Set in finally, so the root state is marked finished even when base.Cleanup
                // throws, provided Game and RootState are present.
                if (Game != null && Game.RootState != null) Game.RootState.CleanupFinished = true;
                // Uses the same split as Run: a reset during cleanup releases the energy hold, and
                // any other outcome captures continuations.
                if (resetCleanup)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
                Bootstrap.LogSpiritNativeStage("DARTS_RUN_CLEANUP", "END", Actor, Target);
            }
        }
    }

    /// <summary>
    /// Pool version of the shared game wrapper. The steps and their order match the darts class,
    /// and only the log tags differ.
    /// </summary>
    [Persistable]
    public class SpiritVisitPool : PoolTable.PlayPoolWith, ISpiritSharedGameAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedGameState Game;

        SpiritSharedGameState ISpiritSharedGameAction.GameState { get { return Game; } set { Game = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Game != null ? Game.RootState : null; } }

        /// <summary>
        /// The readiness gate, entered notice, finished notice and reset split all work as
        /// described for darts Run.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.SpiritSharedGameRunReady(Game, Actor, Target)) return false;
            bool result = false;
            bool cancelled = false;
            Bootstrap.SpiritSharedNativeRunEntered(Game.RootState, this, "POOL_RUN", Actor, Target);
            try
            {
                result = base.Run();
                return result;
            }
            catch (ResetException)
            {
                cancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED POOL_RUN", ex);
                throw;
            }
            finally
            {
                Bootstrap.SpiritSharedNativeRunFinished(Game.RootState, "POOL_RUN", Actor, Target, result, cancelled);
                if (cancelled)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
            }
        }

        /// <summary>
        /// Marks CleanupFinished and chooses between energy release and continuation capture, just
        /// as darts Cleanup does.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("POOL_RUN_CLEANUP", "BEGIN", Actor, Target);
            bool resetCleanup = false;
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                resetCleanup = true;
                throw;
            }
            finally
            {
                if (Game != null && Game.RootState != null) Game.RootState.CleanupFinished = true;
                if (resetCleanup)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
                Bootstrap.LogSpiritNativeStage("POOL_RUN_CLEANUP", "END", Actor, Target);
            }
        }
    }

    /// <summary>
    /// Ping pong version of the shared game wrapper, with the same flow as the darts class.
    /// </summary>
    [Persistable]
    public class SpiritVisitPingPong : PingPongTable.PlayPingPong, ISpiritSharedGameAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedGameState Game;

        SpiritSharedGameState ISpiritSharedGameAction.GameState { get { return Game; } set { Game = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Game != null ? Game.RootState : null; } }

        /// <summary>
        /// Follows the darts Run order, using PING_PONG_RUN as the tag for the notices and the
        /// exception log.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.SpiritSharedGameRunReady(Game, Actor, Target)) return false;
            bool result = false;
            bool cancelled = false;
            Bootstrap.SpiritSharedNativeRunEntered(Game.RootState, this, "PING_PONG_RUN", Actor, Target);
            try
            {
                result = base.Run();
                return result;
            }
            catch (ResetException)
            {
                cancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED PING_PONG_RUN", ex);
                throw;
            }
            finally
            {
                Bootstrap.SpiritSharedNativeRunFinished(Game.RootState, "PING_PONG_RUN", Actor, Target, result, cancelled);
                if (cancelled)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
            }
        }

        /// <summary>
        /// Cleanup flow matches darts; only the tag, PING_PONG_RUN_CLEANUP, is different.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("PING_PONG_RUN_CLEANUP", "BEGIN", Actor, Target);
            bool resetCleanup = false;
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                resetCleanup = true;
                throw;
            }
            finally
            {
                if (Game != null && Game.RootState != null) Game.RootState.CleanupFinished = true;
                if (resetCleanup)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
                Bootstrap.LogSpiritNativeStage("PING_PONG_RUN_CLEANUP", "END", Actor, Target);
            }
        }
    }

    /// <summary>
    /// Catch game wrapper. Beyond Run and Cleanup, it also wraps RunFromInventory, the second entry
    /// point of the base pick-up-ball interaction.
    /// </summary>
    [Persistable]
    public class SpiritVisitCatch : PlayCatchObject.PlayCatchPickUpBall, ISpiritSharedGameAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedGameState Game;

        SpiritSharedGameState ISpiritSharedGameAction.GameState { get { return Game; } set { Game = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Game != null ? Game.RootState : null; } }

        /// <summary>
        /// Covers the path where the ball is picked up from the world. It is tagged
        /// CATCH_PICKUP_RUN.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.SpiritSharedGameRunReady(Game, Actor, Target)) return false;
            bool result = false;
            bool cancelled = false;
            Bootstrap.SpiritSharedNativeRunEntered(Game.RootState, this, "CATCH_PICKUP_RUN", Actor, Target);
            try
            {
                result = base.Run();
                return result;
            }
            catch (ResetException)
            {
                cancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED CATCH_PICKUP_RUN", ex);
                throw;
            }
            finally
            {
                Bootstrap.SpiritSharedNativeRunFinished(Game.RootState, "CATCH_PICKUP_RUN", Actor, Target, result, cancelled);
                if (cancelled)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
            }
        }

        /// <summary>
        /// Uses the same cleanup bracket as darts. Note that this single Cleanup serves both the
        /// pickup entry and the inventory entry.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("CATCH_PICKUP_RUN_CLEANUP", "BEGIN", Actor, Target);
            bool resetCleanup = false;
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                resetCleanup = true;
                throw;
            }
            finally
            {
                if (Game != null && Game.RootState != null) Game.RootState.CleanupFinished = true;
                if (resetCleanup)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
                Bootstrap.LogSpiritNativeStage("CATCH_PICKUP_RUN_CLEANUP", "END", Actor, Target);
            }
        }

        /// <summary>
        /// Covers the path where the ball starts in inventory. It has the same readiness gate and
        /// notices as Run, but there is no general exception catch, so non-reset errors are not
        /// logged here. The finally block still runs for them with cancelled false.
        /// </summary>
        public override bool RunFromInventory()
        {
            if (!Bootstrap.SpiritSharedGameRunReady(Game, Actor, Target)) return false;
            bool result = false;
            bool cancelled = false;
            Bootstrap.SpiritSharedNativeRunEntered(Game.RootState, this, "CATCH_INVENTORY_RUN", Actor, Target);
            try
            {
                result = base.RunFromInventory();
                return result;
            }
            catch (ResetException)
            {
                cancelled = true;
                throw;
            }
            finally
            {
                Bootstrap.SpiritSharedNativeRunFinished(Game.RootState, "CATCH_INVENTORY_RUN", Actor, Target, result, cancelled);
                if (cancelled)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
            }
        }
    }

    /// <summary>
    /// Pillow fight wrapper built on the Sim social interaction instead of an object, and otherwise
    /// identical to darts.
    /// </summary>
    [Persistable]
    public class SpiritVisitPillowFight : Sim.PillowFight, ISpiritSharedGameAction, ISpiritSharedTrackedAction
    {
        public SpiritSharedGameState Game;

        SpiritSharedGameState ISpiritSharedGameAction.GameState { get { return Game; } set { Game = value; } }
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Game != null ? Game.RootState : null; } }

        /// <summary>
        /// Uses the same Run bracket, with PILLOW_FIGHT_RUN as the tag.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.SpiritSharedGameRunReady(Game, Actor, Target)) return false;
            bool result = false;
            bool cancelled = false;
            Bootstrap.SpiritSharedNativeRunEntered(Game.RootState, this, "PILLOW_FIGHT_RUN", Actor, Target);
            try
            {
                result = base.Run();
                return result;
            }
            catch (ResetException)
            {
                cancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED PILLOW_FIGHT_RUN", ex);
                throw;
            }
            finally
            {
                Bootstrap.SpiritSharedNativeRunFinished(Game.RootState, "PILLOW_FIGHT_RUN", Actor, Target, result, cancelled);
                if (cancelled)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
            }
        }

        /// <summary>
        /// Uses the same Cleanup bracket, with PILLOW_FIGHT_RUN_CLEANUP as the tag.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("PILLOW_FIGHT_RUN_CLEANUP", "BEGIN", Actor, Target);
            bool resetCleanup = false;
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                resetCleanup = true;
                throw;
            }
            finally
            {
                if (Game != null && Game.RootState != null) Game.RootState.CleanupFinished = true;
                if (resetCleanup)
                {
                    Bootstrap.ReleaseSpiritVisitEnergyOnReset(Game == null ? null : Game.EnergyHold);
                }
                else
                {
                    Bootstrap.CaptureSpiritGameContinuations(Game);
                }
                Bootstrap.LogSpiritNativeStage("PILLOW_FIGHT_RUN_CLEANUP", "END", Actor, Target);
            }
        }
    }

    /// <summary>
    /// Immediate, player-only menu entry on a Sim that asks Bootstrap to start a shared darts game
    /// between the actor and the target.
    /// </summary>
    public class SpiritDartsTogetherInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// A single shared definition instance serves every registration of this interaction.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritDartsTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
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
                get { return InteractionVisualTypes.Autonomous; }
            }

            /// <summary>
            /// Places the entry under a two-level localized submenu, a spirit menu followed by a
            /// spend-time-together menu.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return new string[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Играть в дартс вместе", "Play Darts Together");
            }

            /// <summary>
            /// Returns false for every autonomous request, so the entry is offered only when the
            /// player picks it. The value 3 passed here matches the one passed in Run, so both the
            /// offer check and the start request refer to the same game.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous && Bootstrap.CanOfferSpiritSharedGame(actor, target, 3);
            }
        }

        public override bool Run()
        {
            string detail;
            // The start attempt comes before reporting, so the returned success depends only on
            // StartSpiritSharedGame. On failure, detail carries whatever explanation Bootstrap
            // supplies.
            bool success = Bootstrap.StartSpiritSharedGame(Actor, Target, 3, out detail);
            try
            {
                // Sends the action name, the outcome, Bootstrap's detail and a localized failure
                // text about needing a reachable dartboard. The empty catch around it means an
                // error while reporting cannot change the returned success.
                Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Дартс с духом", "Darts with a spirit"), success, detail,
                    AfterlifeText.Detail("Не удалось начать игру. Рядом нужна доступная мишень для дартса.", "Could not start the game. An accessible dartboard is needed nearby."));
            }
            catch { }
            return success;
        }
    }
}
