/*
 * Adds a diagnostics entry that asks Bootstrap.SpawnGraveWeeds to put weeds on an urnstone and
 * then shows its message. The entry is offered only when the diagnostics flag is on, a player is
 * acting, and Bootstrap.HasGraveWeeds reports no weeds on that grave. Once weeds exist, the entry
 * drops out of the menu. Run checks the flag again, then reports success or failure through the
 * notification style and its return value.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public class TestSpawnGraveWeedsInteraction : ImmediateInteraction<Sim, Urnstone>
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, Urnstone, TestSpawnGraveWeedsInteraction>,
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
                // Shares the "Диагностика..." submenu, built by Bootstrap.MenuPath, with the other
                // test entries.
                return Bootstrap.MenuPath(new string[] { "Диагностика..." });
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return "Тест: добавить сорняки";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Unlike the sibling entries, this test does not check HasBeenDestroyed; the weed
                // check is what keeps the entry from appearing again on a grave that already has
                // weeds.
                return !isAutonomous && actor != null && target != null && !Bootstrap.HasGraveWeeds(target);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string result;
            bool success = Bootstrap.SpawnGraveWeeds(Target, out result);
            // The result is shown without an "Afterlife: " prefix and without a surrounding
            // try/catch, so an exception while showing it leaves Run instead of being dropped.
            StyledNotification.Show(new StyledNotification.Format(
                result,
                success
                    ? StyledNotification.NotificationStyle.kGameMessagePositive
                    : StyledNotification.NotificationStyle.kGameMessageNegative
            ));
            // Returns the Bootstrap flag, so a failed spawn also fails the interaction.
            return success;
        }
    }
}
