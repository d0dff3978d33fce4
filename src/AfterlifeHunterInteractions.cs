/*
 * Runs a player-ordered fight in which one sim sucks a target sim into a ghost gun using the
 * game's ghost-hunter jig, animations and tunables, and adds a phone call that asks for such a
 * hunter. Run gets a generation number from Bootstrap for its RequestToken and re-checks it, along
 * with Bootstrap's permission and a tick deadline, between nearly every stage. A stale generation
 * makes Run stop and skip its own teardown. The success roll is passed to Bootstrap, which commits
 * it and reports the winner. Cleanup later disposes the state machine, jig, broadcaster and gun
 * prop.
 */
using System;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;
using Math = System.Math;

namespace ZenneLor
{
    [Persistable]
    public sealed class AfterlifeHunterBanish : Interaction<Sim, Sim>, GhostHunter.IGhostHunterFightInteraction
    {
        /// <summary>
        /// Identifies this request in every Bootstrap begin, check, commit and end call; this class
        /// reads it but never assigns it.
        /// </summary>
        public long RequestToken;
        private ObjectGuid mHunterGun = ObjectGuid.InvalidObjectGuid;
        private SocialJigTwoPerson mHunterJig;
        private ReactionBroadcaster mHunterReaction;
        private bool mOutcomeChosen;
        private bool mHunterWon;
        /// <summary>
        /// Stays -1 until Run is granted a generation, which lets Cleanup tell a run that never
        /// began from one whose generation went stale.
        /// </summary>
        private int mHunterGeneration = -1;
        /// <summary>
        /// Absolute tick time after which KeepHunterPairSync fails; Run sets it twice, each time to
        /// three sim minutes ahead.
        /// </summary>
        private long mHunterSyncDeadline;

        /// <summary>
        /// Becomes true only when CommitHunterBanish accepts the outcome; a failed or interrupted
        /// sweep leaves both flags false.
        /// </summary>
        public bool HasOutcomeBeenDetermined { get { return mOutcomeChosen; } }
        public bool IsGhostHunterWinner { get { return mHunterWon; } }

        /// <summary>
        /// Serves as the StartSync keep-alive callback and as the guard in the wait loop, so
        /// cancellation, a stale generation, lost permission or a passed deadline each end the
        /// pairing.
        /// </summary>
        private bool KeepHunterPairSync()
        {
            return !Cancelled && Bootstrap.IsHunterGenerationCurrent(mHunterGeneration) &&
                Bootstrap.HunterBanishAllowed(Actor, Target, RequestToken) &&
                SimClock.CurrentTicks < mHunterSyncDeadline;
        }

        /// <summary>
        /// Moves Actor into range, then places a hidden jig so its target slot sits on Target's
        /// current spot, facing from Actor toward Target; any failed step returns false and Run
        /// gives up.
        /// </summary>
        private bool PlaceHunterJigLocally()
        {
            Vector3 offsetToTarget = Actor.Position - Target.Position;
            // 16 is 4 squared, so Actor routes only when farther than 4 units; at 5 units away, 25
            // exceeds 16 and it routes to within 3 units.
            if (offsetToTarget.LengthSqr() > 16f &&
                !Actor.RouteToObjectRadius(Target, 3f))
            {
                return false;
            }
            if (!Bootstrap.HunterBanishAllowed(Actor, Target, RequestToken))
            {
                return false;
            }

            Vector3 targetRearPosition = Target.Position;
            Vector3 facing = targetRearPosition - Actor.Position;
            // If Actor stands within 0.1 units of Target, the direction vector is too short to
            // normalize, so Actor's own facing is used.
            if (facing.LengthSqr() < 0.01f)
            {
                facing = Actor.ForwardVector;
            }
            facing = facing.Normalize();

            mHunterJig = GlobalFunctions.CreateObjectOutOfWorld(
                "SocialJigTwoPerson_3Unit") as SocialJigTwoPerson;
            if (mHunterJig == null)
            {
                return false;
            }

            mHunterJig.RegisterParticipants(Actor, Target);
            mHunterJig.SetPosition(targetRearPosition);
            mHunterJig.SetForward(facing);
            // The target slot's offset from the jig origin is subtracted from Target's position;
            // if that slot sits 1 unit in front of the origin, the jig is placed 1 unit behind
            // Target.
            Vector3 targetOffset = mHunterJig.GetPositionOfSlot(
                mHunterJig.GetSlotForActor(Target, false)) - mHunterJig.Position;
            Vector3 location = targetRearPosition - targetOffset;
            if (!GlobalFunctions.FindGoodLocationNearby(mHunterJig,
                new ObjectGuid[] { Actor.ObjectId, Target.ObjectId },
                ref location, ref facing,
                0f, (GlobalFunctions.FindGoodLocationStrategies)127,
                (FindGoodLocationBooleans)84))
            {
                return false;
            }
            // The generation is checked again before the found spot is committed, so a stale run
            // never moves the jig.
            if (!Bootstrap.IsHunterGenerationCurrent(mHunterGeneration))
            {
                return false;
            }

            mHunterJig.SetPosition(location);
            mHunterJig.SetForward(facing);
            Vector3 committedTargetPosition = mHunterJig.GetPositionOfSlot(
                mHunterJig.GetSlotForActor(Target, false));
            // Rejects a placement that moved Target's slot more than 3 units (9 is 3 squared) or
            // more than 0.5 up or down; a shift of 2 units sideways and 0.6 up passes the first
            // test but fails the height test.
            if ((committedTargetPosition - targetRearPosition).LengthSqr() > 9f ||
                Math.Abs(committedTargetPosition.y - targetRearPosition.y) > 0.5f)
            {
                return false;
            }

            // The jig is made invisible before entering the world; success also requires it to
            // land on Target's lot.
            mHunterJig.SetOpacity(0f, 0f);
            mHunterJig.AddToWorld();
            return mHunterJig.LotCurrent == Target.LotCurrent;
        }


        /// <summary>
        /// Returns true when the hunter wins. Failure chance is interpolated between the tunable
        /// min and max by Level over HighestLevel, clamped to 0–1, so level 5 of 10 gives the
        /// midpoint. The Unlucky and Loser multipliers are then applied and the result is clamped
        /// again. An actor whose occupation is not GhostHunter always loses.
        /// </summary>
        private bool RollNativeHunterOutcome()
        {
            GhostHunter native = Actor.Occupation as GhostHunter;
            if (native == null) return false;
            float levelProgress = native.HighestLevel <= 0
                ? 0f
                : Math.Max(0f, Math.Min(1f,
                    (float)native.Level / native.HighestLevel));
            float failureChance = GhostHunter.BanishWithGhostGun.kFailureChanceAtMin +
                (GhostHunter.BanishWithGhostGun.kFailureChanceAtMax - GhostHunter.BanishWithGhostGun.kFailureChanceAtMin) *
                levelProgress;
            if (Actor.HasTrait(TraitNames.Unlucky))
                failureChance *= GhostHunter.BanishWithGhostGun.kFailureChanceUnluckyMultiplier;
            if (Actor.HasTrait(TraitNames.Loser))
                failureChance *= GhostHunter.BanishWithGhostGun.kFailureChanceLoserMultiplier;
            return !RandomUtil.RandomChance01(Math.Max(0f,
                Math.Min(1f, failureChance)));
        }

        public override bool Run()
        {
            // A negative generation means Bootstrap refused the banish, and nothing has been
            // acquired yet.
            int generation = Bootstrap.BeginHunterBanish(Actor, Target, RequestToken);
            if (generation < 0)
            {
                return false;
            }
            // The native-action slot must report the same generation; if it does not, the banish
            // reservation is released at once.
            if (Bootstrap.BeginHunterNativeAction(Actor, this, RequestToken) != generation)
            {
                Bootstrap.EndHunterBanish(RequestToken, generation); return false;
            }
            mHunterGeneration = generation;
            // These flags record which paired setup calls have run, so the finally block undoes
            // only those; each is cleared after its normal teardown so it is not undone twice.
            bool standardEntryStarted = false;
            bool commodityUpdatesStarted = false;
            bool linkedInteractionStarted = false;
            try
            {
                mHunterSyncDeadline = ForgottenGravePolicy.AddTime(
                    SimClock.CurrentTicks, SimClock.ConvertToTicks(3f, TimeUnit.Minutes));

                // After cancelling Target's queue, Run polls until Target's current interaction is
                // none of the four ghost behaviours, giving up when the pair check fails or the
                // generation changes.
                Target.InteractionQueue.CancelAllInteractions();
                while (Target.CurrentInteraction is ForgottenGhostPossession ||
                    Target.CurrentInteraction is ForgottenGhostWander ||
                    Target.CurrentInteraction is ForgottenGhostTravel ||
                    Target.CurrentInteraction is Sim.Haunt)
                {
                    if (!KeepHunterPairSync()) return false;
                    Simulator.Sleep(5u);
                    if (!Bootstrap.IsHunterGenerationCurrent(generation)) return false;
                }

                Bootstrap.LogSpiritNativeStage("HUNTER_PAIR", "LOCAL_PLACE_BEGIN", Actor, Target);
                if (!PlaceHunterJigLocally())
                {
                    return false;
                }
                // Target is given the game's be-banished interaction bound to the same jig;
                // MustRun and AddNext put it next in Target's queue so the two sims can
                // synchronise.
                LinkedInteractionInstance = new GhostHunter.BeBanishedWithGhostGun.Definition(mHunterJig).CreateInstance(
                    Actor, Target, new InteractionPriority((InteractionPriorityLevel)11), false, true);
                LinkedInteractionInstance.MustRun = true;
                if (!Target.InteractionQueue.AddNext(LinkedInteractionInstance))
                {
                    return false;
                }
                linkedInteractionStarted = true;
                // The deadline restarts here so routing and synchronisation get a fresh three
                // minutes after the wait and placement.
                mHunterSyncDeadline = ForgottenGravePolicy.AddTime(
                    SimClock.CurrentTicks, SimClock.ConvertToTicks(3f, TimeUnit.Minutes));

                Bootstrap.LogSpiritNativeStage("HUNTER_PAIR", "SYNC_BEGIN", Actor, Target);
                if (!StartSync(true, false, KeepHunterPairSync, .1f))
                {
                    return false;
                }
                // Actor walks to jig slot A, the slot opposite the one Target was placed on.
                Route route = mHunterJig.RouteToJigA(Actor);
                if (!Actor.DoRoute(route))
                {
                    return false;
                }
                if (!Bootstrap.IsHunterGenerationCurrent(generation)) return false;

                Actor.LoopIdle();
                // Actor raises its own sync level, then waits up to 3 for Target to reach the same
                // level before the animation begins.
                Actor.SynchronizationLevel = (Sim.SyncLevel)2;
                if (!Actor.WaitForSynchronizationLevelWithSim(Target,
                    (Sim.SyncLevel)2, 3f))
                {
                    return false;
                }
                if (!Bootstrap.HunterBanishAllowed(Actor, Target, RequestToken))
                {
                    return false;
                }
                Bootstrap.LogSpiritNativeStage("HUNTER_PAIR", "SUCTION_BEGIN", Actor, Target);

                bool superGhostGun = true;
                // The prop is created out of the world; the state machine attaches it as the
                // "ghostgun" prop actor.
                mHunterGun = GlobalFunctions.CreateProp(
                    superGhostGun ? "ghostGunSuper" : "ghostGun", ProductVersion.EP3,
                    Vector3.OutOfWorld, 0, Vector3.UnitZ);
                if (mHunterGun == ObjectGuid.InvalidObjectGuid)
                {
                    return false;
                }

                // Each flag is set right after its call so the finally block sees exactly what was
                // started.
                StandardEntry();
                standardEntryStarted = true;
                BeginCommodityUpdates();
                commodityUpdatesStarted = true;
                AcquireStateMachine("GhostHunter", unchecked((AnimationPriority)(-2)));
                SetActorAndEnter("x", Actor, "Enter Suction");
                SetActor("y", Target);
                SetParameter("huntingSkill", GhostHunter.GetSkillLevelParameterForJazzGraph(Actor));
                SetParameter("hasSuperGhostGun", superGhostGun);
                mCurrentStateMachine.SetPropActor("ghostgun", mHunterGun);
                mHunterReaction = GhostHunter.GhostHunterJob.CreateFightBroadcaster(Actor);

                AnimateSim("Suction");
                // The timed loop runs for the game's suction tunable; its result decides whether
                // an outcome is attempted and is also passed to EndCommodityUpdates.
                bool swept = DoTimedLoop(GhostHunter.BanishWithGhostGun.kTimeToSuctionGhost);
                if (!Bootstrap.IsHunterGenerationCurrent(generation)) return false;
                // The roll is evaluated only when the loop finished and the banish is still
                // allowed, and the winner is read back from Bootstrap rather than taken from the
                // roll.
                if (swept && Bootstrap.HunterBanishAllowed(Actor, Target, RequestToken) &&
                    Bootstrap.CommitHunterBanish(Actor, Target, RequestToken, generation,
                    RollNativeHunterOutcome()))
                {
                    mOutcomeChosen = true;
                    mHunterWon = Bootstrap.HunterBanishWon(RequestToken);
                    AnimateSim(mHunterWon ? "Suction Success" : "Suction Fail");
                }
                else
                {
                    AnimateSim("Suction Fail");
                }
                // Each animation state change is followed by a generation check; a stale run
                // returns here and the finally block then skips the teardown.
                if (!Bootstrap.IsHunterGenerationCurrent(generation)) return false;

                AnimateSim("Exit Suction");
                if (!Bootstrap.IsHunterGenerationCurrent(generation)) return false;
                // Normal teardown reverses the setup order: linked interaction, commodity updates,
                // standard exit, with each flag cleared.
                FinishLinkedInteraction(true);
                linkedInteractionStarted = false;
                EndCommodityUpdates(swept);
                commodityUpdatesStarted = false;
                StandardExit();
                standardEntryStarted = false;
                WaitForSyncComplete(2f);
                // Returns false when no outcome was committed, even though the full animation
                // played.
                return mOutcomeChosen;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception failure)
            {
                Bootstrap.LogException("HUNTER BANISH", failure);
                return false;
            }
            finally
            {
                // Nested finally blocks make every later release run even if an earlier one
                // throws; EndHunterBanish and EndHunterNativeAction run whatever the generation.
                try
                {
                    if (Bootstrap.IsHunterGenerationCurrent(generation))
                    {
                        if (linkedInteractionStarted) FinishLinkedInteraction(false);
                        if (commodityUpdatesStarted) EndCommodityUpdates(false);
                        if (standardEntryStarted) StandardExit();
                    }
                }
                finally
                {
                    try
                {
                    if (Bootstrap.IsHunterGenerationCurrent(generation))
                    {
                        Bootstrap.RefreshForgottenGhostVisibility(Target);
                        }
                    }
                    finally
                    {
                        try { Bootstrap.EndHunterBanish(RequestToken, generation); }
                        finally { Bootstrap.EndHunterNativeAction(this, generation); }
                    }
                }
            }
        }

        /// <summary>
        /// With a stale generation, the references are only dropped. Otherwise each resource is
        /// taken into a local and its field cleared before disposal, and nested finally blocks keep
        /// one failure from skipping the rest and from skipping base.Cleanup.
        /// </summary>
        public override void Cleanup()
        {
            if (mHunterGeneration >= 0 && !Bootstrap.IsHunterGenerationCurrent(mHunterGeneration))
            {
                mHunterJig = null;
                mHunterReaction = null;
                mHunterGun = ObjectGuid.InvalidObjectGuid;
                mCurrentStateMachine = null;
                base.Cleanup();
                return;
            }
            try
            {
                StateMachineClient machine = mCurrentStateMachine;
                mCurrentStateMachine = null;
                try
                {
                    if (machine != null) machine.Dispose();
                }
                finally
                {
                    SocialJigTwoPerson hunterJig = mHunterJig;
                    mHunterJig = null;
                    try
                    {
                        if (hunterJig != null && !hunterJig.HasBeenDestroyed)
                            hunterJig.Destroy();
                    }
                    finally
                    {
                        ReactionBroadcaster reaction = mHunterReaction;
                        mHunterReaction = null;
                        try
                        {
                            if (reaction != null) reaction.Dispose();
                        }
                        finally
                        {
                            ObjectGuid gun = mHunterGun;
                            mHunterGun = ObjectGuid.InvalidObjectGuid;
                            if (gun != ObjectGuid.InvalidObjectGuid)
                                Simulator.DestroyObject(gun);
                        }
                    }
                }
            }
            finally { base.Cleanup(); }
        }

        [Persistable, DoesntRequireTuning]
        public sealed class Definition : InteractionDefinition<Sim, Sim, AfterlifeHunterBanish>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Shared definition instance used to offer this interaction.
            /// </summary>
            public static readonly InteractionDefinition Singleton = new Definition();
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                // AfterlifeText.Player picks between the two supplied strings for display.
                return AfterlifeText.Player(
                    "\u0418\u0437\u0433\u043D\u0430\u0442\u044C \u0431\u0443\u0439\u043D\u043E\u0433\u043E \u0434\u0443\u0445\u0430",
                    "Banish the Angry Spirit");
            }
            /// <summary>
            /// Offered only when the player directs it and both sims exist; autonomy never picks
            /// it.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback tooltip)
            { return !isAutonomous && actor != null && target != null; }
        }
    }

    public sealed class CallAfterlifeHunter : Sims3.Gameplay.Objects.Electronics.Phone.Call
    {
        public static readonly InteractionDefinition Singleton = new Definition();
        /// <summary>
        /// Set only when the call connects, so a call that never connects requests nothing when it
        /// finishes.
        /// </summary>
        private bool mConnected;
        public override ConversationBehavior OnCallConnected()
        {
            mConnected = true;
            return (ConversationBehavior)3;
        }
        public override void OnCallFinished()
        {
            // CanCallAfterlifeHunter is checked again at the end of the call, not only in Test.
            if (!mConnected || Cancelled || Actor == null ||
                !Bootstrap.CanCallAfterlifeHunter(Actor)) return;
            // The status string Bootstrap returns is shown to the player as a notification.
            string status = Bootstrap.RequestAfterlifeHunter(Actor, 0);
            StyledNotification.Show(new StyledNotification.Format(
                status, (StyledNotification.NotificationStyle)3));
        }
        [DoesntRequireTuning]
        public sealed class Definition : CallDefinition<CallAfterlifeHunter>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string GetInteractionName(ref InteractionInstanceParameters parameters)
            {
                return AfterlifeText.Player(
                    "\u0412\u044B\u0437\u0432\u0430\u0442\u044C \u043E\u0445\u043E\u0442\u043D\u0438\u043A\u0430 \u0437\u0430 \u043F\u0440\u0438\u0432\u0438\u0434\u0435\u043D\u0438\u044F\u043C\u0438",
                    "Call a Ghost Hunter");
            }
            /// <summary>
            /// Returns an empty menu path for this call.
            /// </summary>
            public override string[] GetPath(bool isFemale) { return new string[0]; }
            public override bool Test(Sim actor, Phone target, bool isAutonomous,
                ref GreyedOutTooltipCallback tooltip)
            {
                // When the vehicle package is missing, the call is greyed out and the tooltip
                // tells the player to install it separately.
                if (!Bootstrap.AfterlifeEctoInstalled())
                {
                    tooltip =
                        delegate()
                        {
                            return AfterlifeText.Player(
                                "\u0423\u0441\u0442\u0430\u043D\u043E\u0432\u0438\u0442\u0435 \u043E\u0442\u0434\u0435\u043B\u044C\u043D\u043E MTSModAuthor-Ecto1-2011.package \u0434\u043B\u044F \u043C\u0430\u0448\u0438\u043D\u044B \u043E\u0445\u043E\u0442\u043D\u0438\u043A\u0430.",
                                "Install MTSModAuthor-Ecto1-2011.package separately for the ghost hunter's vehicle.");
                        };
                    return false;
                }
                // Otherwise the call requires a player order, a phone the actor can use, and
                // Bootstrap's permission to call a hunter.
                return !isAutonomous && target != null && actor != null &&
                    target.IsUsableBy(actor) && Bootstrap.CanCallAfterlifeHunter(actor);
            }
        }
    }
}
