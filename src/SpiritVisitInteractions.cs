/*
 * Adds spirit options to the sim menu and two persistable actions that move a forgotten ghost
 * around, all deferring their decisions to Bootstrap. The two immediate interactions each pass a
 * Test gate through Bootstrap, start the effect through Bootstrap in Run, report the outcome to
 * the player and return whether it worked. The forgotten ghost actions capture a generation number
 * from Bootstrap before doing anything that takes time. After each blocking step they recheck that
 * generation and their permission. In a finally block they refresh the ghost's visibility, but
 * only while that generation is still valid.
 */
using System;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Core;
using Sims3.SimIFace;

namespace ZenneLor
{
    // Интерактив «Смотреть телевизор вместе» с привидением. Доступность и запуск проверяет Bootstrap.
    public class SpiritWatchTvTogetherInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The spirit icon on both the trait and the menu path, together with the Trait visual
        /// type, gives the option the same look as the other spirit options in this file.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritWatchTvTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public ResourceKey GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] {
                    AfterlifeText.Player("Привидение...", "Spirit..."),
                    AfterlifeText.Player("Провести время вместе...", "Spend Time Together...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Смотреть телевизор вместе", "Watch TV Together");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // The option is only for player-directed use. The null checks run first, so
                // Bootstrap never receives a null sim.
                return !isAutonomous && actor != null && target != null && Bootstrap.CanOfferSpiritSharedActivity(actor, target);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            string message;
            // Bootstrap does the work and returns a message along with the success flag, and the
            // same pair is handed on to the player report.
            bool choiceAccepted = Bootstrap.StartSpiritWatchTvTogether(Actor, Target, out message);
            // Any exception from reporting is swallowed, so a failed report can never change the
            // value Run returns. The last argument is the failure detail text passed alongside
            // Bootstrap's message.
            try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Совместный просмотр телевизора", "Watch TV together"), choiceAccepted, message, AfterlifeText.Detail("Не удалось начать просмотр. Рядом нужен доступный телевизор.", "Could not start watching. An accessible TV is needed nearby.")); } catch { }
            return choiceAccepted;
        }
    }

    // Просьба к духу побыть подольше; результат сообщается игроку.
    public class AskSpiritStayLongerInteraction : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, AskSpiritStayLongerInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public ResourceKey GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] {
                    AfterlifeText.Player("Привидение...", "Spirit...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Попросить побыть подольше", "Ask to Stay Longer");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // The Test works the same way as the TV option, except that CanAskSpiritStayLonger
                // decides availability.
                return !isAutonomous && actor != null && target != null && Bootstrap.CanAskSpiritStayLonger(actor, target);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            string message;
            bool stayed = Bootstrap.AskSpiritStayLonger(Actor, Target, out message);
            // As with the TV option, reporting errors are swallowed, and Run returns exactly what
            // AskSpiritStayLonger returned.
            try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Продление встречи с духом", "Extend the spirit's visit"), stayed, message, AfterlifeText.Detail("Сейчас не удалось продлить встречу с духом.", "Could not extend the spirit's visit right now.")); } catch { }
            return stayed;
        }
    }


    // Забытый призрак идёт к дому семьи; после прохода Bootstrap обновляет его видимость.
    [Persistable]
    public sealed class ForgottenGhostTravel : VisitLot
    {
        /// <summary>
        /// This is passed with Actor and Target to each ForgottenTravelAllowed check in Run.
        /// </summary>
        public ulong DeadId;

        [DoesntRequireTuningAttribute]
        [Persistable]
        public sealed class Definition : VisitLotWith.VisitWithDefinition, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Test uses this value. The interaction's own DeadId field is a separate value.
            /// </summary>
            public ulong DeadId;

            public ResourceKey GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public ResourceKey GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override bool Test(Sim actor, Lot target, bool isAutonomous, ref GreyedOutTooltipCallback tooltip)
            {
                // The option is hidden from autonomy, and Bootstrap decides whether this ghost may
                // travel to this lot.
                return !isAutonomous && Bootstrap.ForgottenTravelAllowed(actor, DeadId, target);
            }

            public override string GetInteractionName(Sim actor, Lot target, InteractionObjectPair pair)
            {
                return AfterlifeText.Player("Прийти в дом семьи", "Visit the Family Home");
            }
        }

        public override bool Run()
        {
            // The permission is checked before a generation is taken, so a refused travel skips
            // the visibility refresh in finally.
            if (!Bootstrap.ForgottenTravelAllowed(Actor, DeadId, Target)) return false;
            // The generation marks the world state at the start.
            // ForgottenActionWorldValid(generation) is checked after each blocking call, and Run
            // stops as soon as it fails.
            int generation = Bootstrap.ForgottenActionGeneration();
            // A ResetException is rethrown unchanged. Any other exception is logged and turned
            // into false.
            try
            {
                // When the posture is not SittingInVehicle, or its container is not a Vehicle,
                // both casts give null and getting out is skipped.
                SittingInVehicle vehicleSeat = Actor.Posture as SittingInVehicle;
                Vehicle vehicle = vehicleSeat == null ? null : vehicleSeat.Container as Vehicle;
                if (vehicle != null) vehicle.GetOut(Actor);
                // Getting out of a vehicle can take time, so the world, cancellation and
                // permission are checked again before routing starts.
                if (!Bootstrap.ForgottenActionWorldValid(generation) || base.Cancelled || !Bootstrap.ForgottenTravelAllowed(Actor, DeadId, Target)) return false;
                Actor.GreetSimOnLot(Target);
                Route route = Actor.CreateRoute();
                // Several route options are switched off before the route is planned to the lot.
                route.SetOption((Route.RouteOption)16L, false);
                route.SetOption((Route.RouteOption)64L, false);
                route.SetOption((Route.RouteOption)128L, false);
                route.SetOption((Route.RouteOption)32L, false);
                route.SetOption((Route.RouteOption)34359738368L, false);
                route.SetOption((Route.RouteOption)576460752303423488L, false);
                route.SetOption((Route.RouteOption)1152921504606846976L, false);
                // If no path to the lot is planned, Run gives up with false. The finally block
                // still refreshes visibility.
                if (!Target.PlanToLot(route).Succeeded()) return false;
                Bootstrap.LogSpiritNativeStage("FORGOTTEN_WALK", "BEGIN", Actor, Actor);
                bool walked = Actor.DoRoute(route);
                // When the world has changed during the walk, Run returns before logging END.
                if (!Bootstrap.ForgottenActionWorldValid(generation)) return false;
                Bootstrap.LogSpiritNativeStage("FORGOTTEN_WALK", "END result=" + (walked ? "1" : "0"), Actor, Actor);
                // Travel counts as successful only if the route completed, the interaction was not
                // cancelled, and Bootstrap still allows the travel after arriving.
                return walked && !base.Cancelled && Bootstrap.ForgottenTravelAllowed(Actor, DeadId, Target);
            }
            catch (ResetException) { throw; }
            catch (Exception error) { Bootstrap.LogException("FORGOTTEN WALK", error); return false; }
            finally { if (Bootstrap.ForgottenActionWorldValid(generation)) Bootstrap.RefreshForgottenGhostVisibility(Actor); }
        }
    }

    // Призрак бродит по текущей комнате; после шага Bootstrap обновляет его видимость.
    [Persistable]
    public sealed class ForgottenGhostWander : Interaction<Sim, Sim>
    {
        /// <summary>
        /// This is passed to each ForgottenWanderAllowed check in Run.
        /// </summary>
        public ulong DeadId;

        [DoesntRequireTuningAttribute]
        [Persistable]
        public sealed class Definition : SoloSimInteractionDefinition<ForgottenGhostWander>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Unlike the other definitions in this file, the singleton lives inside the Definition
            /// class.
            /// </summary>
            public static readonly InteractionDefinition Singleton = new Definition();

            public ResourceKey GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public ResourceKey GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return AfterlifeText.Player("Бродить по дому", "Wander Around the House");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback tooltip)
            {
                // This is a solo action: the sim must target itself, and autonomy never picks it.
                return !isAutonomous && actor == target && actor != null;
            }
        }

        public override bool Run()
        {
            // A cancelled or disallowed wander returns before a generation is taken, so the
            // visibility refresh in finally is skipped.
            if (base.Cancelled || !Bootstrap.ForgottenWanderAllowed(Actor, DeadId)) return false;
            // As in the travel action, the generation lets Run detect a changed world after Wander
            // blocks. The finally block refreshes visibility only while it is still valid.
            int generation = Bootstrap.ForgottenActionGeneration();
            try
            {
                // RoomId удерживает прогулку в текущей комнате.
                bool wandered = Actor.Wander(1.5f, 4.0f, (RouteDistancePreference)0, new int[] { Actor.RoomId }, false);
                // Wander can take time, so the world, cancellation and permission are checked
                // again before the result is used.
                if (!Bootstrap.ForgottenActionWorldValid(generation) || base.Cancelled || !Bootstrap.ForgottenWanderAllowed(Actor, DeadId)) return false;
                // Если путь не найден, призрак остаётся на месте и проигрывает короткую реакцию.
                if (!wandered) Actor.PlayReaction((ReactionTypes)0, (ReactionSpeed)2);
                // The step counts as successful even when no path was found, because the reaction
                // has already filled the turn.
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception error) { Bootstrap.LogException("FORGOTTEN WANDER", error); return false; }
            finally { if (Bootstrap.ForgottenActionWorldValid(generation)) Bootstrap.RefreshForgottenGhostVisibility(Actor); }
        }
    }
}
