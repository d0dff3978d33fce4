/*
 * Drives a sim by car to or from a lot for a hunter request, as a player-only visit interaction.
 * Run first checks that travel is allowed, then registers a native action with Bootstrap and makes
 * the car trip. A trip out ends there; an arrival is checked again, the sim greets the lot, and
 * the base visit runs. The native action is ended on every path after registration. Definition
 * holds its own token and direction for Test and the menu name.
 */
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.Gameplay.Abstracts;

namespace ZenneLor
{
    [Persistable]
    public sealed class AfterlifeHunterTravel : VisitLot
    {
        public long RequestToken;
        public bool Leaving;

        public override bool Run()
        {
            if (!Bootstrap.HunterTravelAllowed(Actor, RequestToken, Target, Leaving))
            {
                return false;
            }
            // Registration comes after the permission check, so a refused trip never registers; a
            // negative result means refused.
            int acceptedGeneration = Bootstrap.BeginHunterNativeAction(Actor, this, RequestToken);
            if (acceptedGeneration < 0)
            {
                return false;
            }
            try
            {
                if (!Bootstrap.TravelAfterlifeHunterByCar(Actor, RequestToken, Target, Leaving) || Cancelled)
                {
                    return false;
                }
                // A leaving trip is complete once the car travel succeeds; no greeting or visit
                // follows.
                if (Leaving)
                {
                    return true;
                }
                // Checked again with Leaving false because the request may have changed during the
                // trip.
                if (!Bootstrap.HunterTravelAllowed(Actor, RequestToken, Target, false))
                {
                    return false;
                }
                Actor.GreetSimOnLot(Target);
                return base.Run();
            }
            finally
            {
                Bootstrap.EndHunterNativeAction(this, acceptedGeneration);
            }
        }

        [DoesntRequireTuning]
        [Persistable]
        public sealed class Definition : VisitLotWith.VisitWithDefinition, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// These are separate from the interaction's fields of the same names; Test and the
            /// menu name read only these.
            /// </summary>
            public long RequestToken;
            public bool Leaving;

            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.ShowAsCustomInteraction; } }
            public override bool Test(Sim actor, Lot target, bool isAutonomous, ref GreyedOutTooltipCallback tooltip)
            {
                // Autonomous use is never allowed, whatever Bootstrap says.
                return !isAutonomous && Bootstrap.HunterTravelAllowed(actor, RequestToken, target, Leaving);
            }
            public override string GetInteractionName(Sim actor, Lot target, InteractionObjectPair pair)
            {
                return Leaving
                    ? AfterlifeText.Player("Завершить вызов", "Finish the Call")
                    : AfterlifeText.Player("Приехать на вызов", "Travel to the Call");
            }
        }
    }
}
