/*
 * Provides two player-only pie-menu entries, one saving and one restoring settings through
 * Bootstrap, for a target Sim. Both exist only while Bootstrap.AfterlifeDiagnosticsEnabled is
 * true, which is checked in Test and again in Run. Each Run shows Bootstrap's result text in a
 * dialog that pauses the simulator, whether or not the call succeeded, and returns the success
 * flag. Saving requires CanSavePortableCathedral on the target, and restoring requires
 * HasPortableCathedral.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;

namespace ZenneLor
{
    public class SavePortableCathedralSettingsInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // When diagnostics are off, Run returns before any save and no dialog appears, even if
            // the entry was chosen while they were on.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string resultText;
            // The out text is shown below in both the success and the failure case.
            bool succeeded = Bootstrap.SavePortableCathedral(this.Target, out resultText);
            // The dialog appears on every completed call, so failures reach the player through the
            // same text channel as successes.
            Sims3.UI.SimpleMessageDialog.Show(
                "Перенос собора",
                resultText,
                Sims3.UI.ModalDialog.PauseMode.PauseSimulator
            );

            return succeeded;
        }

        /// <summary>
        /// One shared definition instance serves every target.
        /// </summary>
        public static readonly InteractionDefinition Singleton =
            new Definition();

        [DoesntRequireTuning]
        private sealed class Definition :
            ImmediateInteractionDefinition<
                Sim,
                Sim,
                SavePortableCathedralSettingsInteraction
            >,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            /// <summary>
            /// Uses the same path as the restore entry, so both entries appear together in one
            /// submenu.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор..."
                );
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction
            )
            {
                return "Сохранить настройки для переноса";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback tooltip
            )
            {
                // The flag is checked first, so the remaining checks are skipped while diagnostics
                // are off.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;

                // The entry is player-only and needs a non-null actor. Whether saving is possible
                // is decided by Bootstrap for the target.
                return !isAutonomous
                    && actor != null
                    && Bootstrap.CanSavePortableCathedral(target);
            }

            public ResourceKey GetTraitIcon(
                Sim actor,
                GameObject target
            )
            {
                return AfterlifeMenuIcons.Funeral;
            }

            public ResourceKey GetPathIcon(
                Sim actor,
                GameObject target
            )
            {
                return AfterlifeMenuIcons.Funeral;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Pie; }
            }
        }
    }

    /// <summary>
    /// Mirrors the save class. It differs only in the Bootstrap call it makes, its name, and the
    /// Test predicate it uses.
    /// </summary>
    public class RestorePortableCathedralSettingsInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string resultText;
            // As with saving, the out text is shown whatever the outcome, and the flag becomes the
            // result.
            bool succeeded = Bootstrap.RestorePortableCathedral(this.Target, out resultText);
            Sims3.UI.SimpleMessageDialog.Show(
                "Перенос собора",
                resultText,
                Sims3.UI.ModalDialog.PauseMode.PauseSimulator
            );

            return succeeded;
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// DoesntRequireTuningAttribute is the full name of the same attribute written as
        /// DoesntRequireTuning above.
        /// </summary>
        [DoesntRequireTuningAttribute]
        private sealed class Definition :
            ImmediateInteractionDefinition<
                Sim,
                Sim,
                RestorePortableCathedralSettingsInteraction
            >,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор..."
                );
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction
            )
            {
                return "Восстановить сохранённые настройки";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback tooltip
            )
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;

                // Restoring is offered when Bootstrap reports HasPortableCathedral for the target,
                // not when saving would be possible.
                return !isAutonomous
                    && actor != null
                    && Bootstrap.HasPortableCathedral(target);
            }

            public ResourceKey GetTraitIcon(
                Sim actor,
                GameObject target
            )
            {
                return AfterlifeMenuIcons.Funeral;
            }

            public ResourceKey GetPathIcon(
                Sim actor,
                GameObject target
            )
            {
                return AfterlifeMenuIcons.Funeral;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Pie; }
            }
        }
    }
}
