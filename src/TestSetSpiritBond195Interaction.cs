/*
 * Adds a diagnostics entry that sets the acting sim's spirit bond with the grave to a fixed value
 * through Bootstrap.SetSpiritBondForTest. Run passes the actor, the grave and the value, and
 * receives a success flag plus a message through an out parameter. It then shows that message,
 * followed by an instruction, in a positive or negative notification. The entry is available only
 * when the diagnostics flag is on, the request comes from a player, and the grave still exists.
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
    /// <summary>
    /// Тест: поставить личную связь с духом на 195/200.
    /// Одно действие у могилы (+5) доводит её до 200.
    /// </summary>
    public class TestSetSpiritBond195Interaction : ImmediateInteraction<Sim, Urnstone>
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, Urnstone, TestSetSpiritBond195Interaction>,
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
                return Bootstrap.MenuPath(new string[] { "Диагностика..." });
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: поставить связь 195/200";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Autonomous requests, null arguments and destroyed urnstones are rejected.
                return !isAutonomous
                    && actor != null
                    && target != null
                    && !target.HasBeenDestroyed;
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
            // The literal 195 matches the entry name and the instruction text; if it changes, both
            // strings must change with it. The call sits outside the try, so only the notification
            // step is guarded.
            bool success = Bootstrap.SetSpiritBondForTest(Actor, Target, 195, out result);

            try
            {
                // The instruction is appended after result even when success is false, and the
                // style alone shows the outcome.
                StyledNotification.Show(new StyledNotification.Format(
                    "Afterlife: " + result + " Сделайте одно действие у могилы (+5), чтобы проверить 200.",
                    success
                        ? StyledNotification.NotificationStyle.kGameMessagePositive
                        : StyledNotification.NotificationStyle.kGameMessageNegative
                ));
            }
            catch
            {
            }

            // Returns the Bootstrap flag, so a refused change also fails the interaction.
            return success;
        }
    }
}
