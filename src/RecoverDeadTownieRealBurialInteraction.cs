/*
 * Adds a player-only diagnostics command that asks for a full or partial name of a townie who has
 * already died. It passes that text to Bootstrap.TryRecoverDeadTownieByName and shows the returned
 * details in a simulator-pausing dialog. The prompt tells the player the matching Urnstone is
 * looked up, including in a mausoleum inventory, and moved to the first free sector slot. The
 * nested Definition uses the Funeral icon and offers the item only for manual use on a member of
 * the active household.
 */
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public class RecoverDeadTownieRealBurialInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // The flag is re-checked at run time, so neither the name prompt nor the search runs
            // while diagnostics are off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string townieName = StringInputDialog.Show(
                "Afterlife — восстановить могилу",
                "Введите имя или часть имени уже умершего горожанина.\n\nНапример: Анжелина Поттер\n\nAfterlife найдёт именно его родной EA Urnstone, в том числе в инвентаре мавзолея, и перенесёт в первый свободный слот сектора.",
                "",
                false,
                ModalDialog.PauseMode.PauseSimulator);

            // Only a null result ends here, returning true without searching. An empty string is
            // not caught by this check and is passed on to the search.
            if (townieName == null)
            {
                return true;
            }

            string details;
            // The typed text goes through as entered, without trimming. A success is headed as
            // PASS / QUEUED and a failure as FAIL.
            bool ok = Bootstrap.TryRecoverDeadTownieByName(townieName, out details);
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — восстановить могилу",
                (ok ? "PASS / QUEUED.\n\n" : "FAIL.\n\n") + details,
                ModalDialog.PauseMode.PauseSimulator);
            return ok;
        }

        /// <summary>
        /// Single static definition instance for this command.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        [Sims3.Gameplay.Autonomy.DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, RecoverDeadTownieRealBurialInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Pie; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Диагностика...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Найти и похоронить уже умершего...";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Autonomous calls and null actor or target hide the command.
                if (isAutonomous || actor == null || target == null)
                    return false;

                Sims3.Gameplay.CAS.Household activeHousehold = null;
                Sims3.Gameplay.CAS.Household targetHousehold = null;

                // Household reads are wrapped in empty catches, so an exception leaves null and
                // the test fails quietly.
                try
                {
                    activeHousehold = Sims3.Gameplay.CAS.Household.ActiveHousehold;
                }
                catch
                {
                }

                try
                {
                    if (target.SimDescription != null)
                    {
                        targetHousehold = target.SimDescription.Household;
                    }
                }
                catch
                {
                }

                // The clicked Sim must belong to the same household object as the non-null active
                // household.
                return activeHousehold != null
                    && targetHousehold == activeHousehold;
            }
        }
    }
}
