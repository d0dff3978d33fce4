/*
 * Adds a diagnostics entry to an urnstone's menu that shows the acting sim's spirit-bond status
 * for that grave. The text is built by Bootstrap.SpiritBondStatus from both the actor and the
 * grave. Definition.Test hides the entry unless Bootstrap.AfterlifeDiagnosticsEnabled is on and a
 * player is acting on a grave that has not been destroyed. Run checks the flag again before it
 * shows anything.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>Диагностика личной связи с духом.</summary>
    public class SpiritBondStatusInteraction : ImmediateInteraction<Sim, Urnstone>
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, Urnstone, SpiritBondStatusInteraction>,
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
                // Uses the same "Диагностика..." submenu, built by Bootstrap.MenuPath, as the
                // other test entries.
                return Bootstrap.MenuPath(new string[] { "Диагностика..." });
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: статус личной связи";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Returns false for autonomous requests, null arguments or a destroyed urnstone.
                return !isAutonomous
                    && actor != null
                    && target != null
                    && !target.HasBeenDestroyed;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            // If the flag is off at run time, Run returns false and shows nothing, even when Test
            // passed earlier.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            try
            {
                // Both Actor and Target are passed, so the report covers this sim's bond with this
                // grave rather than the grave alone. Any exception while showing it is dropped,
                // and Run still returns true.
                StyledNotification.Show(new StyledNotification.Format(
                    "Afterlife — личная связь" + "\n" +
                    Bootstrap.SpiritBondStatus(Actor, Target),
                    StyledNotification.NotificationStyle.kGameMessagePositive
                ));
            }
            catch
            {
            }

            return true;
        }
    }
}
