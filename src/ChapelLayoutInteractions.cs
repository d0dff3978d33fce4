/*
 * Three player-only menu tools work on the chapel scene state that Bootstrap holds: one resets the
 * saved scenes, one records the chapel centre from where a sim stands, and one removes a test
 * layout. Each Definition shows its tool only when the diagnostics switch is on, the choice is not
 * autonomous and a target exists. Run then checks the switch again before calling into Bootstrap.
 * Results appear in a modal dialog, and Run's return value tells the game whether the Bootstrap
 * step went through.
 */
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// Chapel scene tools. All of them are guarded by the diagnostics switch.
    /// </summary>
    public class ResetChapelScenesInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Shared definition object. The nested Definition type is private, so this field is the
        /// only way outside code can reach it.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            // Run reads the switch again instead of relying on Test. If the interaction runs after
            // diagnostics were turned off, it does nothing and returns false.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            Bootstrap.ResetChapelScenes();
            // This tool uses SimpleMessageDialog directly, not ShowAfterlifeDiagnosticDialog as
            // the other tools here do.
            SimpleMessageDialog.Show("сцены собора", "Сцены 1/2/3 сброшены. Метка комнаты собора сохранена.\n\nЧтобы это состояние сохранилось, сохраните игру.", ModalDialog.PauseMode.PauseTask);
            return true;
        }

        /// <summary>
        /// DoesntRequireTuning lets this definition work without a tuning entry. The definition
        /// supplies the icons, menu path, label and availability test.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, ResetChapelScenesInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            /// <summary>
            /// Reports the Trait visual type, which goes with the icon returned by GetTraitIcon
            /// above.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            /// <summary>
            /// isFemale is ignored, so every sim gets the same path: the cemetery setup submenu,
            /// then the chapel submenu, built by Bootstrap.MenuPath.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Настройка кладбища...", "Собор..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Сбросить сохранённые сцены";
            }

            /// <summary>
            /// No greyed-out tooltip is ever assigned, so a false result comes with no explanation
            /// to the player.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                // Autonomous offers are refused, so sims never pick this tool on their own. The
                // target only has to be non-null.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Saves the chapel centre point from the clicked sim's current spot and facing, through
    /// Bootstrap.SetChapelMarkerFromSim.
    /// </summary>
    public class TestSetChapelMarker : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            string error;
            // Passes Target, the clicked sim, not Actor. The marker therefore comes from where the
            // target stands, and on failure error holds the reason.
            bool ok = Bootstrap.SetChapelMarkerFromSim(Target, out error);
            // The success text says the point was saved where the sim stands and that the sim's
            // facing sets the coffin direction. The failure text shows only the error from
            // Bootstrap.
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — центр собора", ok ? "PASS.\n\nТочка сохранена там, где сейчас стоит сим.\n\nНаправление взгляда сима задаёт направление гробов." : "FAIL.\n\n" + error, ModalDialog.PauseMode.PauseTask);
            // Returning ok lets the interaction report failure when the marker could not be set.
            return ok;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestSetChapelMarker>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Unlike the other two tools in this file, this entry sits under the diagnostics
                // submenu, not the chapel submenu.
                return Bootstrap.MenuPath(new string[] { "Диагностика..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Тест: отметить центр собора здесь";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Removes the test layout placed by the preview tools, through Bootstrap.ClearChapelPreview.
    /// </summary>
    public class TestClearChapelLayout : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            // "manual" is passed as a fixed argument. Nothing comes back from the call, so Run
            // returns true whenever the switch is on.
            Bootstrap.ClearChapelPreview("manual");
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — раскладка собора", "Тестовая раскладка убрана.", ModalDialog.PauseMode.PauseTask);
            return true;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestClearChapelLayout>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Настройка кладбища...", "Собор..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Убрать тестовую сцену";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                // Same gate as the other chapel tools: diagnostics on, not autonomous, non-null
                // target.
                return !isAutonomous && target != null;
            }
        }
    }
}
