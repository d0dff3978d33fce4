/*
 * Adds a confirmed, player-only command under the cemetery-setup and new-city submenus that calls
 * Bootstrap.ResetCemeteryForNewCity and reports through Bootstrap.ReportAfterlifeSetupResult.
 * Before calling it, Run asks the player to type the confirmation word, and any other input leaves
 * everything untouched. The prompt states that physical graves remain and are removed by a
 * separate command. The Definition only requires the diagnostics flag, a manual call and a
 * non-null target, with no household or lot check.
 */
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public class ResetCemeteryForNewCityInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // Re-checked at run time, so no prompt or reset happens while diagnostics are off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string confirmation = StringInputDialog.Show(
                "новый город",
                "Это сбросит ВСЮ настройку кладбища: участки, собор, сцены, смотрителя и сектора.\n\nФизические могилы останутся на месте и удаляются отдельной командой.\n\nЧтобы подтвердить, введите: СБРОСИТЬ",
                "",
                false,
                ModalDialog.PauseMode.PauseSimulator);

            // The match is ordinal and case-insensitive, so lowercase typing confirms, but extra
            // spaces do not. A cancelled prompt or a mismatch returns true as an ordinary exit
            // without resetting.
            if (!string.Equals(confirmation, "СБРОСИТЬ", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string details;
            // The reset takes no Sim or lot, so the clicked Sim plays no part in what is cleared.
            bool ok = Bootstrap.ResetCemeteryForNewCity(out details);
            // ok decides which of the two closing messages is shown alongside details.
            Bootstrap.ReportAfterlifeSetupResult(
                "Настройки кладбища",
                ok,
                details,
                "Настройки кладбища сброшены. Могилы остались на месте.",
                "Не удалось сбросить настройки кладбища.");
            return ok;
        }

        /// <summary>
        /// Single static definition instance for this command.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        [Sims3.Gameplay.Autonomy.DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, ResetCemeteryForNewCityInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Pie; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Настройка кладбища...", "Новый город...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Начать настройку города с нуля...";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Any manually clicked Sim qualifies, whether or not it is on a lot or in the
                // active household.
                return !isAutonomous && target != null;
            }
        }
    }
}
