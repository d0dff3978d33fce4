/*
 * Runs a player-ordered ghost mischief and two sets of diagnostic menu commands, all routed
 * through Bootstrap. ForgottenGhostPossession walks the ghost to a piece of furniture. It then
 * either plays the Haunt state machine, with a looping sound driven by its script events, or plays
 * a short cringe. After a completed loop it asks Bootstrap to commit the mischief chosen by
 * DamageKind. A generation number taken at the start is rechecked after each blocking step, and
 * cleanup in the finally block runs only while it is still valid. The two test interactions put
 * commands under a diagnostics submenu and show Bootstrap's report in a dialog.
 */
using System;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    /// <summary>
    /// Player-only haunt of one object; its use-list entry, commodity updates, broadcaster and
    /// animation are all released in Run, whether it returns normally or throws.
    /// </summary>
    [Persistable]
    public sealed class ForgottenGhostPossession : Sim.Haunt
    {
        [Persistable]
        [DoesntRequireTuning]
        public sealed class Definition : SoloSimInteractionDefinition<ForgottenGhostPossession>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            { get { return InteractionVisualTypes.SupernaturalGenerated; } }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            { return AfterlifeText.Player("Вселиться в предмет", "Possess an Object"); }

            public override bool Test(Sim actor, Sim target, bool isAutonomous,
                ref GreyedOutTooltipCallback tooltip)
            {
                // Offered only on the sim's own menu (actor must equal target) and never to
                // autonomy.
                return !isAutonomous && actor != null && actor == target;
            }
        }

        public ulong DeadId;
        public GameObject Furniture;
        /// <summary>
        /// Only values 5 and 6 are treated specially here: 5 forces the non-animated cringe path,
        /// and 6 aborts Run when the object cannot be animated. The value is then passed unchanged
        /// to CompleteForgottenMischief.
        /// </summary>
        public int DamageKind;
        /// <summary>
        /// Persisted so that once Bootstrap reports the mischief done, any later Run of this
        /// instance returns false at once instead of committing again.
        /// </summary>
        [Persistable]
        bool mDamageCommitted;
        /// <summary>
        /// This field and the next two are per-run state that is not saved. Run resets the closed
        /// flag and generation before any animation exists.
        /// </summary>
        [Persistable(false)]
        StateMachineClient mForgottenAnimation;
        [Persistable(false)]
        bool mHauntSoundClosed;
        [Persistable(false)]
        int mHauntGeneration;

        /// <summary>
        /// Handler for script event 1001. It is ignored after close, for another client, or when
        /// the generation is stale, and it starts at most one loop on a furniture object that still
        /// exists.
        /// </summary>
        void OnForgottenHauntSoundStart(StateMachineClient sender, IEvent evt)
        {
            if (mHauntSoundClosed || sender != mForgottenAnimation
                || !Bootstrap.ForgottenActionWorldValid(mHauntGeneration)) return;
            if (Furniture == null || Furniture.HasBeenDestroyed || hauntLoop != null) return;
            hauntLoop = new ObjectSound(Furniture.ObjectId, "ghost_haunt_obj_float_obj");
            hauntLoop.StartLoop();
        }

        void OnForgottenHauntSoundStop(StateMachineClient sender, IEvent evt)
        {
            if (mHauntSoundClosed || sender != mForgottenAnimation
                || !Bootstrap.ForgottenActionWorldValid(mHauntGeneration)) return;
            // The field is cleared before Dispose, so a handler or close that runs again finds
            // nothing to release twice.
            Sound loop = hauntLoop;
            hauntLoop = null;
            if (loop != null) loop.Dispose();
        }

        /// <summary>
        /// Safe to call twice. The closed flag is set first, so sound events raised while the
        /// client is disposed are ignored. The caller's variable is nulled, so the second call from
        /// finally disposes nothing. The sound loop is stopped even if the client's Dispose throws.
        /// </summary>
        void CloseForgottenAnimation(ref StateMachineClient animation)
        {
            mHauntSoundClosed = true;
            mForgottenAnimation = null;
            StateMachineClient client = animation;
            animation = null;
            try { if (client != null) client.Dispose(); }
            finally
            {
                Sound loop = hauntLoop;
                hauntLoop = null;
                if (loop != null) loop.Dispose();
            }
        }

        /// <summary>
        /// The order is: permission check, route, second permission check, entry and use-list add,
        /// haunt, explicit teardown, then mischief. The flags below record which steps took effect,
        /// so the finally block undoes only those.
        /// </summary>
        public override bool Run()
        {
            if (mDamageCommitted || !Bootstrap.ForgottenPossessionAllowed(Actor, DeadId, Furniture))
                return false;
            // Compared through ForgottenActionWorldValid after the route and after the timed loop.
            // A failed check ends the run, and the finally block then skips use-list, commodity
            // and exit cleanup.
            int generation = Bootstrap.ForgottenActionGeneration();
            mHauntGeneration = generation;
            mHauntSoundClosed = false;

            ReactionBroadcaster panicBroadcaster = null;
            StateMachineClient animation = null;
            bool addedToUseList = false, entered = false, commodityUpdates = false;
            bool loopRan = false;

            try
            {
                Bootstrap.LogSpiritNativeStage("FORGOTTEN_ROUTE", "BEGIN", Actor, Furniture);
                // Succeeds only if the ghost gets within 1.5 of the object and the object passes
                // the in-use check. A failure is reported to Bootstrap as a failed action.
                bool arrived = Actor.RouteToObjectRadiusAndCheckInUse(Furniture, 1.5f);
                Bootstrap.LogSpiritNativeStage("FORGOTTEN_ROUTE",
                    "END result=" + (arrived ? "1" : "0"), Actor, Furniture);
                if (!Bootstrap.ForgottenActionWorldValid(generation)) return false;
                if (!arrived)
                {
                    Bootstrap.ForgottenActionFailed(Furniture);
                    return false;
                }
                // Rechecked after routing, because cancellation or conditions can change while the
                // ghost walks.
                if (Cancelled || !Bootstrap.ForgottenPossessionAllowed(Actor, DeadId, Furniture))
                    return false;

                // For example, DamageKind 5 always gives animate = false. Kind 6 with an object
                // that cannot be animated returns before StandardEntry, so nothing needs undoing.
                bool animate = DamageKind != 5
                    && Bootstrap.CanAnimateForgottenPossession(Furniture);
                if (DamageKind == 6 && !animate) return false;
                StandardEntry(false);
                entered = true;
                Furniture.AddToUseList(Actor);
                addedToUseList = true;
                BeginCommodityUpdates();
                commodityUpdates = true;
                mObject = Furniture;
                Bootstrap.LogSpiritNativeStage("FORGOTTEN_HAUNT", "BEGIN", Actor, Furniture);

                // Panic reactions from the Ghost Hunter career are broadcast only when that
                // expansion is installed and its reaction parameters exist.
                if (GameUtils.IsInstalled(ProductVersion.EP3)
                    && Sims3.Gameplay.ActiveCareer.ActiveCareers.GhostHunter.kReactionParametersPossessedObject
                        != null)
                {
                    panicBroadcaster = new ReactionBroadcaster(Furniture,
                        Sims3.Gameplay.ActiveCareer.ActiveCareers.GhostHunter.kReactionParametersPossessedObject,
                        new ReactionBroadcaster.BroadcastCallback(
                            Sims3.Gameplay.ActiveCareer.ActiveCareers.GhostHunter.GhostHunterJob
                                .OnPanicStart),
                        new ReactionBroadcaster.BroadcastCallback(
                            Sims3.Gameplay.ActiveCareer.ActiveCareers.GhostHunter.GhostHunterJob
                                .OnPanicEnd));
                }

                if (animate)
                {
                    animation = StateMachineClient.Acquire(Actor, "Haunt");
                    mForgottenAnimation = animation;
                    animation.SetActor("x", Actor);
                    animation.SetActor("object", Furniture);
                    // Checked in this order, so an object that is both a rocking chair and a
                    // single bed maps to RockingChair. An altar uses the Bed animation, and
                    // anything unmatched uses Default.
                    Sims3.SimIFace.Enums.HauntedObjectType objectType =
                        Furniture is Sims3.Gameplay.Interfaces.IRockingChair
                            ? Sims3.SimIFace.Enums.HauntedObjectType.RockingChair
                            : Furniture is Sims3.Gameplay.Interfaces.IRockingRider
                                ? Sims3.SimIFace.Enums.HauntedObjectType.RockingRiderHorse
                                : (Furniture is Sims3.Gameplay.Interfaces.IBedSingle
                                    || Furniture is Sims3.Gameplay.Interfaces.IAltar
                                    ? Sims3.SimIFace.Enums.HauntedObjectType.Bed
                                    : Sims3.SimIFace.Enums.HauntedObjectType.Default);
                    animation.SetParameter("ObjectType", objectType);
                    // One-shot handlers: the state machine's 1001 event starts the object sound
                    // and 1002 stops it.
                    animation.AddOneShotScriptEventHandler(1001u,
                        new SacsEventHandler(OnForgottenHauntSoundStart));
                    animation.AddOneShotScriptEventHandler(1002u,
                        new SacsEventHandler(OnForgottenHauntSoundStop));
                    animation.EnterState("x", "Enter");
                    animation.RequestState("x", "HauntLoop");
                    // Its result decides both the commodity outcome and whether mischief is
                    // attempted.
                    loopRan = DoTimedLoop(4f);
                    // Exit is requested only while the generation is valid and the actor still
                    // exists.
                    if (Bootstrap.ForgottenActionWorldValid(generation)
                        && !Actor.HasBeenDestroyed)
                        animation.RequestState("x", "Exit");
                }
                else
                {
                    Actor.PlayReaction(ReactionTypes.Cringe, ReactionSpeed.ImmediateWithoutOverlay);
                    // A shorter one-unit wait replaces the four-unit haunt loop when there is no
                    // animation.
                    loopRan = DoTimedLoop(1f);
                }

                // The normal-path teardown resets each flag after its step, so the finally block
                // finds nothing left to repeat.
                CloseForgottenAnimation(ref animation);
                ReactionBroadcaster broadcasterToDispose = panicBroadcaster;
                panicBroadcaster = null;
                if (broadcasterToDispose != null)
                    broadcasterToDispose.Dispose();

                // If the furniture was destroyed, the flag stays true, and the finally block's
                // destroyed check skips removal there as well.
                if (addedToUseList && !Furniture.HasBeenDestroyed)
                {
                    Furniture.RemoveFromUseList(Actor);
                    addedToUseList = false;
                }
                EndCommodityUpdates(loopRan);
                commodityUpdates = false;
                StandardExit(false, false);
                entered = false;
                Bootstrap.LogSpiritNativeStage("FORGOTTEN_HAUNT",
                    "END result=" + (loopRan ? "1" : "0"), Actor, Furniture);
                // Mischief needs a loop that ran to completion, no cancellation and a still-valid
                // generation. Otherwise the haunt plays but nothing is committed.
                if (!loopRan || Cancelled || !Bootstrap.ForgottenActionWorldValid(generation))
                    return false;

                mDamageCommitted = Bootstrap.CompleteForgottenMischief(
                    Actor, DeadId, Furniture, DamageKind);
                return mDamageCommitted;
            }
            catch (ResetException)
            {
                // Rethrown so the engine's reset is not swallowed; the finally block still runs.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is reported as a failed action on the furniture, logged, and
                // treated as "no mischief".
                Bootstrap.ForgottenActionFailed(Furniture);
                Bootstrap.LogException("FORGOTTEN MISCHIEF", exception);
                return false;
            }
            finally
            {
                // Nested try/finally blocks make each cleanup step run even when the one before it
                // throws.
                try
                {
                    try { CloseForgottenAnimation(ref animation); }
                    finally
                    {
                        ReactionBroadcaster broadcasterToDispose = panicBroadcaster;
                        panicBroadcaster = null;
                        if (broadcasterToDispose != null) broadcasterToDispose.Dispose();
                    }
                }
                finally
                {
                    // With a stale generation, all use-list, commodity, exit and visibility
                    // cleanup is skipped.
                    if (Bootstrap.ForgottenActionWorldValid(generation))
                    {
                        try
                        {
                            try
                            {
                                if (addedToUseList && Furniture != null
                                    && !Furniture.HasBeenDestroyed)
                                    Furniture.RemoveFromUseList(Actor);
                            }
                            finally
                            {
                                // An abnormal exit ends commodity updates as unsuccessful.
                                try { if (commodityUpdates) EndCommodityUpdates(false); }
                                finally { if (entered) StandardExit(false, false); }
                            }
                        }
                        finally
                        {
                            // Runs whenever the generation is valid, even if an earlier cleanup
                            // step threw.
                            Bootstrap.RefreshForgottenGhostVisibility(Actor);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Diagnostic grave commands. Each of the eight definitions supplies a Mode from 0 to 7, which
    /// both picks the menu label and is passed to RunForgottenGraveTest.
    /// </summary>
    public sealed class ForgottenGraveTestInteraction
        : ImmediateInteraction<Sim, Urnstone>
    {
        public static readonly InteractionDefinition StatusSingleton =
            new StatusDefinition();
        public static readonly InteractionDefinition AssessSingleton =
            new AssessDefinition();
        public static readonly InteractionDefinition StartSingleton =
            new StartDefinition();
        public static readonly InteractionDefinition ActionSingleton =
            new ActionDefinition();
        public static readonly InteractionDefinition ExpireSingleton =
            new ExpireDefinition();
        public static readonly InteractionDefinition StopSingleton =
            new StopDefinition();
        public static readonly InteractionDefinition CaredSingleton =
            new CaredDefinition();
        public static readonly InteractionDefinition NeglectedSingleton =
            new NeglectedDefinition();

        public abstract class CommandDefinition
            : ImmediateInteractionDefinition<Sim, Urnstone, ForgottenGraveTestInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Indexes the eight-entry names array, so a new mode needs a matching label or
            /// GetInteractionName will go out of range.
            /// </summary>
            internal abstract int Mode { get; }

            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            { get { return InteractionVisualTypes.SupernaturalGenerated; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Забытые духи..." });
            }

            public override string GetInteractionName(Sim actor, Urnstone target,
                InteractionObjectPair pair)
            {
                string[] names = new string[]
                {
                    "Проверить уход и визит",
                    "Тест: проверить осень",
                    "Тест: начать визит сейчас",
                    "Тест: навредить сейчас",
                    "Тест: уход через минуту",
                    "Тест: завершить визит",
                    "Тест: весна и лето с подношением",
                    "Тест: весна и лето без ухода"
                };
                // For example, ExpireDefinition returns 4, which selects the fifth label.
                return names[Mode];
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous,
                ref GreyedOutTooltipCallback tooltip)
            {
                // Hidden unless diagnostics are on. It also needs a player-directed actor and an
                // intact gravestone that still holds a dead sim's description.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && actor != null && target != null
                    && !target.HasBeenDestroyed && target.DeadSimsDescription != null;
            }
        }

        [DoesntRequireTuning]
        sealed class StatusDefinition : CommandDefinition
        {
            internal override int Mode { get { return 0; } }
        }

        [DoesntRequireTuning]
        sealed class AssessDefinition : CommandDefinition
        {
            internal override int Mode { get { return 1; } }
        }

        [DoesntRequireTuning]
        sealed class StartDefinition : CommandDefinition
        {
            internal override int Mode { get { return 2; } }
        }

        [DoesntRequireTuning]
        sealed class ActionDefinition : CommandDefinition
        {
            internal override int Mode { get { return 3; } }
        }

        [DoesntRequireTuning]
        sealed class ExpireDefinition : CommandDefinition
        {
            internal override int Mode { get { return 4; } }
        }

        [DoesntRequireTuning]
        sealed class StopDefinition : CommandDefinition
        {
            internal override int Mode { get { return 5; } }
        }

        [DoesntRequireTuning]
        sealed class CaredDefinition : CommandDefinition
        {
            internal override int Mode { get { return 6; } }
        }

        [DoesntRequireTuning]
        sealed class NeglectedDefinition : CommandDefinition
        {
            internal override int Mode { get { return 7; } }
        }

        public override bool Run()
        {
            // Checked again at run time, so a queued command does nothing if diagnostics were
            // switched off in the meantime.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            CommandDefinition definition = InteractionDefinition as CommandDefinition;
            // Only definitions derived from CommandDefinition carry a Mode, so any other
            // definition makes the interaction do nothing.
            if (definition == null) return false;
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — осенний визит",
                Bootstrap.RunForgottenGraveTest(Target, definition.Mode));
            return true;
        }
    }

    /// <summary>
    /// Household-level diagnostics with a report command and a stop command; the definition's type
    /// alone decides which one runs.
    /// </summary>
    public sealed class ForgottenFamilyTestInteraction
        : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition StatusSingleton =
            new StatusDefinition();
        public static readonly InteractionDefinition StopSingleton =
            new StopDefinition();

        public abstract class CommandDefinition
            : ImmediateInteractionDefinition<Sim, Sim, ForgottenFamilyTestInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            { get { return InteractionVisualTypes.SupernaturalGenerated; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Забытые духи..." });
            }

            public override string GetInteractionName(Sim actor, Sim target,
                InteractionObjectPair pair)
            {
                // The label is chosen by the definition's type, since this class has no Mode.
                return this is StopDefinition
                    ? "Тест: завершить все осенние визиты"
                    : "Проверить забытые могилы семьи";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous,
                ref GreyedOutTooltipCallback tooltip)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                // Offered only on sims of the active household.
                return !isAutonomous && actor != null && target != null
                    && target.Household != null
                    && target.Household == Household.ActiveHousehold;
            }
        }

        [DoesntRequireTuning]
        sealed class StatusDefinition : CommandDefinition { }

        [DoesntRequireTuning]
        sealed class StopDefinition : CommandDefinition { }

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // The stop flag comes from the definition type and is passed straight to
            // ForgottenFamilyTest.
            bool stop = InteractionDefinition is StopDefinition;
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — могилы семьи",
                Bootstrap.ForgottenFamilyTest(stop));
            return true;
        }
    }
}
