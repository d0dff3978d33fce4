/*
 * Wraps the native Stereo dance-together and turn-on interactions so that each run and cleanup is
 * reported to Bootstrap through a shared SpiritSharedActionState. It also adds three player-only
 * menu interactions that hand chess, dance or slow dance with a spirit to Bootstrap. Each tracked
 * run calls SpiritSharedNativeRunEntered before the base work and SpiritSharedNativeRunFinished in
 * a finally block, passing the result and whether a ResetException ended it. Cleanup always sets
 * CleanupFinished. A slow dance replaces the native run with its own sequence, which forces
 * acceptance and sets RuntimeTogether. SpiritSharedActivityPolicy holds stateless functions that
 * turn flags and timestamps into a decision or a deadline.
 */
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;
using System;

namespace ZenneLor
{
    /// <summary>
    /// Native run/cleanup hooks for the visit-owned Stereo dance-together pair.
    /// </summary>
    [Persistable]
    public class SpiritVisitDanceTogether : Sims3.Gameplay.Objects.Electronics.Stereo.DanceTogetherA, ISpiritSharedTrackedAction
    {
        /// <summary>
        /// Shared is the bookkeeping object Bootstrap reads for this action. It can be null, so
        /// every use below checks it first. The explicit interface property exposes it without a
        /// second field.
        /// </summary>
        public SpiritSharedActionState Shared;
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }

        /// <summary>
        /// Resolves the stereo from the interaction definition. The result is null when the
        /// definition is not a DanceTogetherA.Definition, and Run then refuses to start.
        /// </summary>
        internal Sims3.Gameplay.Objects.Electronics.Stereo DanceStereo
        {
            get
            {
                Sims3.Gameplay.Objects.Electronics.Stereo.DanceTogetherA.Definition definition =
                    base.InteractionDefinition as Sims3.Gameplay.Objects.Electronics.Stereo.DanceTogetherA.Definition;
                return (definition == null) ? null : definition.TargetStereo;
            }
        }

        /// <summary>
        /// Returning false here keeps a slow dance from ending on fun while the energy hold is
        /// active. Other dances, or an inactive or missing hold, defer to the native rule.
        /// </summary>
        public override bool DoFunExit()
        {
            // While the visit energy hold is active, slow dances skip the native fun exit.
            if (base.IsSlowDance && Shared != null && Shared.EnergyHold != null && Shared.EnergyHold.Active)
            {
                return false;
            }
            return base.DoFunExit();
        }

        /// <summary>
        /// Mirrors DoFunExit for the stress exit, with the same slow-dance and hold conditions.
        /// </summary>
        public override bool DoStressExit()
        {
            if (base.IsSlowDance && Shared != null && Shared.EnergyHold != null && Shared.EnergyHold.Active)
            {
                return false;
            }
            return base.DoStressExit();
        }

        public override bool Run()
        {
            // This guard returns before SpiritSharedNativeRunEntered, so Bootstrap never sees an
            // entered or finished report for a run that did not start.
            if (Bootstrap.IsAfterlifeWorldClosing || Actor == null || Target == null ||
                Actor.HasBeenDestroyed || Target.HasBeenDestroyed || DanceStereo == null || DanceStereo.HasBeenDestroyed)
            {
                return false;
            }

            // Both flags are read in the finally block. If any exception escapes, accepted stays
            // false.
            bool accepted = false;
            bool wasReset = false;
            Bootstrap.SpiritSharedNativeRunEntered(Shared, this, "DANCE_RUN", Actor, DanceStereo);
            try
            {
                if (base.IsSlowDance)
                {
                    accepted = RunAfterlifeSlowDanceAccepted();
                }
                else
                {
                    accepted = base.Run();
                }
                return accepted;
            }
            catch (ResetException)
            {
                // The reset flag is recorded so that the finally block takes the reset release
                // path. The exception is rethrown so the engine's reset still proceeds.
                wasReset = true;
                throw;
            }
            catch (Exception exception)
            {
                // Other exceptions are logged and rethrown with wasReset still false, so the
                // finally block uses the normal release with Target.
                Bootstrap.LogException("SPIRIT_SHARED Dance NATIVE_RUN", exception);
                throw;
            }
            finally
            {
                // The finished report is sent before the energy hold is released. It runs on
                // success, failure and exception alike.
                Bootstrap.SpiritSharedNativeRunFinished(Shared, "DANCE_RUN", Actor, DanceStereo,
                    accepted, wasReset);
                if (Shared != null)
                {
                    // Release the visit-wide energy hold.
                    if (wasReset)
                    {
                        // The reset path releases without Target; the normal path passes Target
                        // along with the hold.
                        Bootstrap.ReleaseSpiritVisitEnergyOnReset(Shared.EnergyHold);
                    }
                    else
                    {
                        Bootstrap.ReleaseSpiritVisitEnergy(Shared.EnergyHold, Target);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the slow dance by hand rather than through base.Run. It gets the relationship,
        /// registers both Sims as stereo listeners, creates the jig, starts the social with a
        /// custom receiver, and then drives the slowdance_together state machine. Any missing piece
        /// returns false before commodity updates begin, so nothing needs ending.
        /// </summary>
        private bool RunAfterlifeSlowDanceAccepted()
        {
            Bootstrap.Log("SPIRIT_SHARED SlowDance RUNTIME_RELATIONSHIP_BYPASS pass=1 living=" +
                (Shared == null ? 0UL : Shared.LivingId) + " dead=" + (Shared == null ? 0UL : Shared.DeadId));
            // mRelationship is assigned before the null check, so a failed lookup leaves it null
            // on the instance.
            mRelationship = Relationship.Get(Actor, Target, true);
            if (mRelationship == null)
            {
                Bootstrap.Log("SPIRIT_SHARED SlowDance RUNTIME_ABORT reason=no-relationship-object");
                return false;
            }

            Sims3.Gameplay.Objects.Electronics.Stereo stereo = DanceStereo;
            // Keep a native listener for both participants.
            if (stereo != null)
            {
                stereo.AddSimListener(Actor);
                stereo.AddSimListener(Target);
            }

            // The jig is created out of the world and cast to SocialJigTwoPerson. A failed
            // creation or a failed cast both give null and abort.
            SocialJig = GlobalFunctions.CreateObjectOutOfWorld("SlowdanceJig",
                ProductVersion.SP6) as SocialJigTwoPerson;
            if (SocialJig == null)
            {
                Bootstrap.Log("SPIRIT_SHARED SlowDance RUNTIME_ABORT reason=no-slowdance-jig");
                return false;
            }
            // Both Sims start from NotStarted before the social handshake below.
            Actor.SynchronizationLevel = Sim.SyncLevel.NotStarted;
            Target.SynchronizationLevel = Sim.SyncLevel.NotStarted;

            // The receiver definition carries Shared, so the receiving side can report into the
            // same state object.
            SocialInteractionB.Definition socialDefinition =
                new SpiritSlowDanceReceiverDefinition(Shared);
            bool receiverAccepted = base.BeginSocialInteraction(socialDefinition, true, false);
            Bootstrap.Log("SPIRIT_SHARED SlowDance RUNTIME_RECEIVER accepted=" + (receiverAccepted ? 1 : 0));
            if (!receiverAccepted)
            {
                return false;
            }

            // The state machine is acquired on Actor. Actor and Target are then bound to the "x"
            // and "y" slots.
            StateMachineClient client = StateMachineClient.Acquire(Actor, "slowdance_together");
            if (client == null)
            {
                Bootstrap.Log("SPIRIT_SHARED SlowDance RUNTIME_ABORT reason=no-state-machine");
                return false;
            }
            // These flags let the finally block end commodity updates only if they began, passing
            // the loop's result as the outcome.
            bool beganCommodityUpdates = false;
            bool loopAccepted = false;
            try
            {
                client.SetActor("x", Actor);
                client.SetActor("y", Target);
                client.EnterState("x", "enter");
                client.EnterState("y", "enter");
                // Commodity updates begin only once both actors are bound.
                base.BeginCommodityUpdates();
                beganCommodityUpdates = true;

                // Each state is requested for x and then y, in the order Ask_To_Dance, Last_Sync,
                // dance. The second call of each pair passes true, the first false.
                client.RequestState(false, "x", "Ask_To_Dance");
                client.RequestState(true, "y", "Ask_To_Dance");
                Bootstrap.Log("SPIRIT_SHARED SlowDance RUNTIME_ACCEPT_FORCED pass=1");
                // RuntimeTogether is set only after Ask_To_Dance was requested. Any earlier abort
                // leaves it unchanged.
                if (Shared != null)
                {
                    Shared.RuntimeTogether = true;
                }

                client.RequestState(false, "x", "Last_Sync");
                client.RequestState(true, "y", "Last_Sync");
                client.RequestState(false, "x", "dance");
                client.RequestState(true, "y", "dance");
                Bootstrap.Log("SPIRIT_SHARED SlowDance LOOP_ACTIVE until=player-cancel-or-visit-end");

                // The loop calls the base DanceTogetherDelegate until one of the exit reasons in
                // the given mask fires. Its result becomes the method's return value.
                loopAccepted = DoLoop(unchecked((ExitReason)0xFFA9BFFFu),
                    new InsideLoopFunction(base.DanceTogetherDelegate), client);

                // The friendly state is requested only when the loop returns normally; an
                // exception skips it.
                client.RequestState(false, "x", "friendly");
                client.RequestState(true, "y", "friendly");
                return loopAccepted;
            }
            finally
            {
                // Commodity updates end with the loop result, which is false if the loop never
                // returned. Actor's synchronization data is cleared on every exit from the try,
                // but Target's is not touched here.
                if (beganCommodityUpdates)
                {
                    base.EndCommodityUpdates(loopAccepted);
                }
                if (Actor != null)
                {
                    Actor.ClearSynchronizationData();
                }
            }
        }

        /// <summary>
        /// Wraps base.Cleanup. CleanupFinished is set in finally, so Bootstrap sees cleanup as done
        /// even when base.Cleanup throws. A ResetException is rethrown without being logged.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("DANCE_CLEANUP", "BEGIN", Actor, DanceStereo);
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_SHARED Dance NATIVE_CLEANUP", exception);
                throw;
            }
            finally
            {
                if (Shared != null) { Shared.CleanupFinished = true; }
                Bootstrap.LogSpiritNativeStage("DANCE_CLEANUP", "END", Actor, DanceStereo);
            }
        }
    }

    /// <summary>
    /// The tracked turn-on interaction follows the same entered/finished reporting as the dance.
    /// Its finally block releases no energy hold.
    /// </summary>
    [Persistable]
    public class SpiritVisitDanceMusic : Sims3.Gameplay.Objects.Electronics.Stereo.TurnOnInteraction, ISpiritSharedTrackedAction
    {
        public SpiritSharedActionState Shared;
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }

        public override bool Run()
        {
            // No separate stereo check is needed, because Target is the stereo being turned on and
            // is passed as the object in every report.
            if (Bootstrap.IsAfterlifeWorldClosing || Actor == null || Target == null ||
                Actor.HasBeenDestroyed || Target.HasBeenDestroyed)
            {
                return false;
            }

            bool succeeded = false;
            bool wasReset = false;
            Bootstrap.SpiritSharedNativeRunEntered(Shared, this, "DANCE_MUSIC_RUN", Actor, Target);
            try
            {
                succeeded = base.Run();
                return succeeded;
            }
            catch (ResetException)
            {
                wasReset = true;
                throw;
            }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_SHARED Dance MUSIC_NATIVE_RUN", exception);
                throw;
            }
            finally
            {
                // Relay the native result to Bootstrap's state machine.
                Bootstrap.SpiritSharedNativeRunFinished(Shared, "DANCE_MUSIC_RUN", Actor, Target,
                    succeeded, wasReset);
            }
        }

        /// <summary>
        /// Same cleanup pattern as the dance: CleanupFinished is set in finally, ResetException
        /// passes through unlogged, and other exceptions are logged and rethrown.
        /// </summary>
        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("DANCE_MUSIC_CLEANUP", "BEGIN", Actor, Target);
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception exception)
            {
                Bootstrap.LogException("SPIRIT_SHARED Dance MUSIC_NATIVE_CLEANUP", exception);
                throw;
            }
            finally
            {
                if (Shared != null) { Shared.CleanupFinished = true; }
                Bootstrap.LogSpiritNativeStage("DANCE_MUSIC_CLEANUP", "END", Actor, Target);
            }
        }
    }

    /// <summary>
    /// Visible living-Sim interaction. It is deliberately non-autonomous.
    /// </summary>
    public class SpiritChessTogetherInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// One shared definition instance is used when registering this interaction.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Shows the spirit icon for both the trait and the path, and reports the Trait visual
        /// type.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritChessTogetherInteraction>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.Trait; }
            }

            /// <summary>
            /// Both menu levels go through AfterlifeText.Player with two language variants. The
            /// three interactions share this path, so they appear under one submenu.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    AfterlifeText.Player("Привидение...", "Spirit..."),
                    AfterlifeText.Player("Провести время вместе...", "Spend Time Together...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Играть в шахматы вместе", "Play Chess Together");
            }

            /// <summary>
            /// Only a player can start it, never autonomy, and only when Bootstrap allows the pair.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous && Bootstrap.CanOfferSpiritSharedActivity(actor, target);
            }
        }

        /// <summary>
        /// Bootstrap does the actual start and fills status. Any exception from the report is
        /// discarded, so the start result is still returned.
        /// </summary>
        public override bool Run()
        {
            string status;
            bool started = Bootstrap.StartSpiritChessTogether(Actor, Target, out status);
            try
            {
                Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Шахматы с духом", "Chess with a spirit"),
                    started, status, AfterlifeText.Detail("Не удалось начать игру. Рядом нужен доступный шахматный стол.", "Could not start the game. An accessible chess table is needed nearby."));
            }
            catch { }
            return started;
        }
    }

    /// <summary>
    /// Same shape as the chess interaction, except that it calls StartSpiritDanceTogether and
    /// reports with dance wording.
    /// </summary>
    public class SpiritDanceTogetherInteraction : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritDanceTogetherInteraction>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    AfterlifeText.Player("Привидение...", "Spirit..."),
                    AfterlifeText.Player("Провести время вместе...", "Spend Time Together...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Танцевать вместе", "Dance Together");
            }

            /// <summary>
            /// Uses the same availability check as chess.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous && Bootstrap.CanOfferSpiritSharedActivity(actor, target);
            }
        }

        public override bool Run()
        {
            string status;
            bool started = Bootstrap.StartSpiritDanceTogether(Actor, Target, out status);
            try
            {
                Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Танец с духом", "Dance with a spirit"),
                    started, status, AfterlifeText.Detail("Не удалось начать танец. Проверьте музыку и свободное место рядом.", "Could not start dancing. Check the music and the free space nearby."));
            }
            catch { }
            return started;
        }
    }

    /// <summary>
    /// Same shape again, but it uses the slow-dance start and a separate availability check.
    /// </summary>
    public class SpiritSlowDanceTogetherInteraction : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritSlowDanceTogetherInteraction>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    AfterlifeText.Player("Привидение...", "Spirit..."),
                    AfterlifeText.Player("Провести время вместе...", "Spend Time Together...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Медленный танец вместе", "Slow Dance Together");
            }

            /// <summary>
            /// Slow dance has its own test, CanOfferSpiritSlowDance, not the general
            /// shared-activity check.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tooltip)
            {
                return !autonomous && Bootstrap.CanOfferSpiritSlowDance(actor, target);
            }
        }

        public override bool Run()
        {
            string status;
            bool started = Bootstrap.StartSpiritSlowDanceTogether(Actor, Target, out status);
            try
            {
                Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Медленный танец с духом", "Slow dance with a spirit"),
                    started, status, AfterlifeText.Detail("Не удалось начать танец. Проверьте музыку и свободное место рядом.", "Could not start dancing. Check the music and the free space nearby."));
            }
            catch { }
            return started;
        }
    }

    /// <summary>Pure outcome policy for shared spirit activities.</summary>
    internal static class SpiritSharedActivityPolicy
    {
        /// <summary>
        /// An action counts only if it is valid, not cancelled, and neither run nor cleanup has
        /// finished. It must also have entered or at least be queued. For example, valid and queued
        /// but not entered gives true; once runFinished or cleanupFinished is set, it gives false.
        /// </summary>
        internal static bool Outstanding(bool valid, bool entered, bool runFinished, bool cleanupFinished, bool cancelled, bool queued)
        {
            return valid && !cancelled && !runFinished && !cleanupFinished && (entered || queued);
        }

        /// <summary>
        /// The checks run in fixed order and the first match wins. Example: now=100,
        /// startupUntil=50, endsAt=200, valid, normal visit, both outstanding gives StartupTimedOut
        /// if not together and Protect if together. With now=200 it gives Expired, even when
        /// together.
        /// </summary>
        internal static SpiritSharedDecision Decide(long now, long startupUntil, long endsAt, bool valid,
            bool normalVisit, bool livingOutstanding, bool ghostOutstanding, bool together)
        {
            if (!valid) { return SpiritSharedDecision.ParticipantsMissing; }
            if (!normalVisit) { return SpiritSharedDecision.VisitEnding; }
            if (now >= endsAt) { return SpiritSharedDecision.Expired; }
            if (!livingOutstanding) { return SpiritSharedDecision.LivingEnded; }
            if (!ghostOutstanding) { return SpiritSharedDecision.GhostEnded; }
            if (!together && now >= startupUntil) { return SpiritSharedDecision.StartupTimedOut; }
            return SpiritSharedDecision.Protect;
        }

        /// <summary>
        /// Here the startup deadline applies even after preparation finished. Once finished, the
        /// result is MusicReady only if preparation succeeded and the music is on; succeeded with
        /// the music off gives MusicFailed. If preparation is neither finished nor outstanding, the
        /// result is also MusicFailed.
        /// </summary>
        internal static SpiritSharedDecision DecideMusic(long now, long startupUntil, long endsAt, bool valid,
            bool normalVisit, bool preparationOutstanding, bool preparationFinished, bool preparationSucceeded, bool musicOn)
        {
            if (!valid) { return SpiritSharedDecision.ParticipantsMissing; }
            if (!normalVisit) { return SpiritSharedDecision.VisitEnding; }
            if (now >= endsAt) { return SpiritSharedDecision.Expired; }
            if (now >= startupUntil) { return SpiritSharedDecision.StartupTimedOut; }
            if (preparationFinished) { return (preparationSucceeded && musicOn) ? SpiritSharedDecision.MusicReady : SpiritSharedDecision.MusicFailed; }
            return preparationOutstanding ? SpiritSharedDecision.Protect : SpiritSharedDecision.MusicFailed;
        }

        internal static bool CanCancelOwned(bool ownsAction, bool hasAction, bool worldClosing)
        {
            return ownsAction && hasAction && !worldClosing;
        }

        /// <summary>
        /// Example: now=90, endsAt=100, window=15 gives true. With now=100 it gives false because
        /// endsAt is no longer ahead, and a window of 0 or less disables the check.
        /// </summary>
        internal static bool NearVisitEnd(long now, long endsAt, long warningWindow)
        {
            return warningWindow > 0L && endsAt > now && endsAt - now <= warningWindow;
        }

        /// <summary>Extends the progress deadline by one step, bounded by the total
        /// budget and the visit end. Works in milliseconds or ticks.</summary>
        internal static long ProgressDeadline(long now, long startedAt, long currentDeadline,
            long endsAt, long stepBudget, long totalBudget, bool together, bool playerCancelled)
        {
            // The deadline stays unchanged when the pair is together, the player cancelled, the
            // visit ended, or either budget is not positive.
            if (together || playerCancelled || now >= endsAt || stepBudget <= 0L || totalBudget <= 0L)
            {
                return currentDeadline;
            }
            // Example: startedAt=0, endsAt=1000, totalBudget=100, stepBudget=30,
            // currentDeadline=50. With now=40 the cap is 100 and the stepped value is
            // max(50,70)=70, giving 70. With now=90 the stepped value is 120, capped to 100. With
            // now=100 the current deadline is returned. The deadline never moves earlier.
            long totalBudgetDeadline = Math.Min(endsAt, startedAt + totalBudget);
            if (now >= totalBudgetDeadline) { return currentDeadline; }
            long steppedDeadline = Math.Max(currentDeadline, now + stepBudget);
            return Math.Min(totalBudgetDeadline, steppedDeadline);
        }

        internal static SpiritSharedDecision DecideGame(long now, long startupUntil, long endsAt,
            bool valid, bool normalVisit, bool livingOutstanding, bool ghostOutstanding, bool together,
            bool playerCancelled, bool awaitingReceiver, bool nativePairRemains, long handoffUntil)
        {
            // A player cancellation is never turned into a success.
            if (playerCancelled)
            {
                // Both sides are passed as ended. So within a valid, normal, unexpired visit the
                // result is LivingEnded, because living is checked before ghost.
                return Decide(now, startupUntil, endsAt, valid, normalVisit, false, false, together);
            }

            // While the receiver is still pending, an outstanding living action
            // keeps the ghost side counted as outstanding.
            if (!together && awaitingReceiver)
            {
                // Without this, a queued receiver that has not entered yet would give GhostEnded
                // while the living side is still running.
                if (livingOutstanding) { ghostOutstanding = true; }
            }

            // After the pair is together, a remaining native pair holds both
            // sides until the handoff interval ends.
            if (together && nativePairRemains && now < handoffUntil)
            {
                // The comparison is strict, so at now equal to handoffUntil the real outstanding
                // flags apply again.
                livingOutstanding = true;
                ghostOutstanding = true;
            }

            return Decide(now, startupUntil, endsAt, valid, normalVisit, livingOutstanding, ghostOutstanding, together);
        }
    }
}
