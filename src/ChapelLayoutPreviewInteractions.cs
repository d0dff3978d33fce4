/*
 * Previews a chapel layout of one, two or three coffins through Bootstrap.PreviewChapelLayout, so
 * the player can check by eye that they sit at the saved spots. ChapelLayoutPreviewBase holds the
 * shared Run, and each subclass only supplies a fixed PreviewCount and its own Definition with a
 * menu label. Each Definition is generic over its concrete class, so picking a menu entry creates
 * that class and fixes the count. All entries sit under the cemetery setup and chapel submenus.
 * They appear only with diagnostics on and a non-autonomous, non-null target, and they report PASS
 * or FAIL with Bootstrap's text in a dialog.
 */
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// Chapel layout previews with one, two or three coffins placed at the saved spots.
    /// </summary>
    public abstract class ChapelLayoutPreviewBase : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Number of coffins to lay out. The subclasses here return 1, 2 and 3. A new size needs a
        /// new subclass with its own Definition and Singleton.
        /// </summary>
        protected abstract int PreviewCount { get; }

        public override bool Run()
        {
            // Checked again at run time, so a preview never places anything once diagnostics are
            // off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            string report;
            // report is shown in both outcomes. After PASS it comes before a reminder to check
            // that the tables stand exactly at the saved spots with the saved rotations. After
            // FAIL it is the whole explanation.
            bool ok = Bootstrap.PreviewChapelLayout(PreviewCount, out report);
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — раскладка собора", ok ? "PASS.\n\n" + report + "\n\nСмотри глазами: столы должны появиться ТОЧНО в сохранённых местах и с сохранёнными разворотами." : "FAIL.\n\n" + report, ModalDialog.PauseMode.PauseTask);
            // The result of PreviewChapelLayout becomes the interaction's result.
            return ok;
        }
    }

    public class TestChapelLayoutOne : ChapelLayoutPreviewBase
    {
        /// <summary>
        /// Shared definition object. Definition is private, so this field is the only outside
        /// handle to it.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        protected override int PreviewCount
        {
            // With this value, Run calls PreviewChapelLayout(1, out report).
            get { return 1; }
        }

        /// <summary>
        /// Apart from the generic argument and the label, this definition matches those of the two-
        /// and three-coffin subclasses.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestChapelLayoutOne>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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

            /// <summary>
            /// isFemale is ignored. The path is the same for every sim and every preview size.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Настройка кладбища...", "Собор..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Проверить сцену: 1 гроб";
            }

            /// <summary>
            /// Gate shared by all three preview sizes: diagnostics on, a player's choice, and a
            /// non-null target.
            /// </summary>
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

    public class TestChapelLayoutTwo : ChapelLayoutPreviewBase
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        protected override int PreviewCount
        {
            // With this value, Run calls PreviewChapelLayout(2, out report).
            get { return 2; }
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestChapelLayoutTwo>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                return "Проверить сцену: 2 гроба";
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

    public class TestChapelLayoutThree : ChapelLayoutPreviewBase
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        protected override int PreviewCount
        {
            // With this value, Run calls PreviewChapelLayout(3, out report).
            get { return 3; }
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestChapelLayoutThree>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                // The label is the only user-visible difference from the other sizes; all three
                // share the same menu path.
                return "Проверить сцену: 3 гроба";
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
}
