/*
 * Offers a confirmed, player-only command under the cemetery-setup and new-city submenus that
 * clears graves from the lot where the clicked Sim stands. Run counts the Urnstone objects on that
 * lot for a warning prompt. It continues only if the player types the confirmation word, then
 * passes Target to Bootstrap.DeleteAllGravesOnCurrentLot and reports through
 * Bootstrap.ReportAfterlifeSetupResult. Unlike the household-gated diagnostics in this menu, the
 * Definition only requires a manual call and a target standing on a lot.
 */
using System;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public class DeleteOldGravesOnCurrentLotInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // Re-checked at run time, so nothing is counted, prompted or deleted while diagnostics
            // are off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            int count = 0;
            try
            {
                // The count exists only for the warning text. A null target or lot gives a null
                // array and so 0, and any exception also falls back to 0 so the prompt still
                // appears.
                Urnstone[] graves = Target == null || Target.LotCurrent == null ? null : Target.LotCurrent.GetObjects<Urnstone>();
                count = graves == null ? 0 : graves.Length;
            }
            catch
            {
                count = 0;
            }

            // The count is formatted with InvariantCulture, so it appears as plain digits in the
            // prompt whatever the locale.
            string q = StringInputDialog.Show(
                "удалить старые могилы",
                "ВНИМАНИЕ: будут безвозвратно удалены ВСЕ могилы на участке, где сейчас находится выбранный сим.\n\nСейчас найдено могил: " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".\n\nИспользуйте это на перенесённом соборе/кладбище, если новому городу нужны свои умершие.\n\nЧтобы подтвердить, введите: УДАЛИТЬ",
                "",
                false,
                ModalDialog.PauseMode.PauseSimulator);

            // The comparison is ordinal and case-insensitive, so lowercase input also confirms,
            // but surrounding spaces are not trimmed. A cancelled prompt or any other text returns
            // true without deleting anything.
            if (!string.Equals(q, "УДАЛИТЬ", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string details;
            // The clicked Target, not the Actor, decides which lot is cleared.
            bool ok = Bootstrap.DeleteAllGravesOnCurrentLot(Target, out details);
            // ok chooses between the two closing messages, and details is passed through
            // unchanged.
            Bootstrap.ReportAfterlifeSetupResult(
                "Удаление могил",
                ok,
                details,
                "Могилы на этом участке удалены.",
                "Не все могилы удалось удалить.");
            return ok;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [Sims3.Gameplay.Autonomy.DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, DeleteOldGravesOnCurrentLotInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Pie; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Настройка кладбища...", "Новый город...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Удалить старые могилы с этого участка...";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // No household check applies here: any clicked Sim that currently has a lot
                // qualifies.
                return !isAutonomous && target != null && target.LotCurrent != null;
            }
        }
    }
}
