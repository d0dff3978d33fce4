/*
 * Defines player-only immediate interactions on a Sim that drive afterlife cemetery setup through
 * shared Bootstrap helpers: a diagnostic that places six test graves into a saved sector, a
 * cleanup that removes those graves, removal of the cemetery keeper assignment, saving coffin
 * positions for one-, two- and three-coffin chapel scenes, and a dialog listing saved scenes. Each
 * interaction pairs a nested Definition with a Run. The Definition supplies the funeral icon, the
 * Trait visual type, a submenu path, a label and an availability test. The Run calls Bootstrap and
 * reports the outcome in a modal dialog that pauses the simulation. All of them except the keeper
 * removal are hidden unless Bootstrap.AfterlifeDiagnosticsEnabled is set, and their Run methods
 * check that flag again. The six coffin-position interactions share SaveChapelScenePointBase and
 * differ only in scene size, zero-based slot index and menu text.
 */
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// Diagnostic interaction that asks for a saved sector number, has Bootstrap place six test
    /// graves in that sector with Actor as the acting Sim, and shows a PASS or FAIL / PARTIAL
    /// report.
    /// </summary>
    public class TestBurialGridInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Single Definition instance for this interaction; it holds no per-use state, so one
        /// instance serves every Sim.
        /// </summary>
        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu-side description with icon, visual type, submenu path, label and availability test;
        /// the DoesntRequireTuning attribute marks it as not needing tuning data.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                TestBurialGridInteraction>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            /// <summary>
            /// Both icon hooks return the same funeral icon, so the entry and its submenu path
            /// share one picture.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            /// <summary>
            /// Reports the Trait visual type, the style every entry in this file pairs with the
            /// funeral icon.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            /// <summary>
            /// Places the entry two levels below the root that Bootstrap.MenuPath builds; isFemale
            /// is ignored, so the path is the same for every Sim.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Расширить кладбище...",
                    "Секторы захоронений...");
            }

            /// <summary>
            /// Fixed label that ignores actor, target and the interaction pair.
            /// </summary>
            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                return "Тест: поставить 6 разных могил...";
            }

            /// <summary>
            /// greyedOutTooltipCallback is never assigned, so a failed test supplies no tooltip.
            /// </summary>
            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                // The diagnostics flag is checked first, so with diagnostics off the other
                // conditions are never evaluated.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Passes only for a player-issued command on a non-null target, so autonomy never
                // picks this interaction.
                return !isAutonomous && target != null;
            }
        }

        public override bool Run()
        {
            // Run repeats the diagnostics check rather than relying on Test having passed, and
            // returns false without showing any dialog when the flag is off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            // Text prompt with "1" prefilled; PauseSimulator keeps the simulation paused while the
            // player types.
            string sectorText = StringInputDialog.Show(
                "Afterlife — тест сектора",
                "Введите номер уже сохранённого сектора.\n\n"
                + "Afterlife попробует распознать область ВНУТРИ "
                + "физического забора и поставить 6 тестовых "
                + "могил: бедная, обычная, богатая, затем повтор.\n\n"
                + "Между могилами должна оставаться одна свободная "
                + "клетка.",
                "1",
                false,
                ModalDialog.PauseMode.PauseSimulator);

            // A null reply is treated as the player backing out: the interaction ends as
            // successful without placing anything or showing a report.
            if (sectorText == null)
            {
                return true;
            }

            int sectorNumber;

            // NumberStyles.None accepts digits only, with no sign, whitespace or separators. For
            // example, "12" gives 12 and "007" gives 7. " 3", "+3" and "-1" fail to parse, and a
            // value above int.MaxValue fails as overflow. "0" parses but is then rejected by the <
            // 1 check.
            if (!int.TryParse(
                    sectorText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out sectorNumber)
                || sectorNumber < 1)
            {
                // Every invalid entry gets the same hint about the expected format and ends the
                // interaction as failed, without calling the placement code.
                Bootstrap.ShowAfterlifeDiagnosticDialog(
                    "Afterlife — тест сектора",
                    "Введите положительный номер сектора: 1, 2, 3...",
                    ModalDialog.PauseMode.PauseSimulator);

                return false;
            }

            string summary;
            // Requests six graves in the chosen sector; ok is Bootstrap's overall verdict and
            // summary is its text report, which is shown whether ok is true or false.
            bool ok =
                Bootstrap.PlaceBurialGridTest(
                    sectorNumber,
                    6,
                    Actor,
                    out summary);

            // The title ends with the sector number, so sector 3 gives "… тест сектора 3". The
            // body opens with PASS when ok is true and FAIL / PARTIAL otherwise, then the summary,
            // then a reminder to use the remove-test-graves entry and not to keep a save
            // containing them.
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — тест сектора "
                + sectorNumber.ToString(CultureInfo.InvariantCulture),
                (ok ? "PASS.\n\n" : "FAIL / PARTIAL.\n\n")
                + summary
                + "\n\nПосле осмотра используйте "
                + "«Убрать тестовые могилки». Не сохраняйте "
                + "тестовое сохранение с ними без необходимости.",
                ModalDialog.PauseMode.PauseSimulator);

            // The interaction's result mirrors the placement verdict, so a partial placement
            // counts as a failure.
            return ok;
        }
    }

    /// <summary>
    /// Diagnostic cleanup paired with TestBurialGridInteraction: asks Bootstrap to remove the test
    /// graves and reports how many were removed.
    /// </summary>
    public class ClearTestBurialGravesInteraction
        : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// The full name DoesntRequireTuningAttribute resolves to the same attribute as the short
        /// form used elsewhere in this file.
        /// </summary>
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                ClearTestBurialGravesInteraction>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            /// <summary>
            /// Same submenu as the grid test, so the place and remove entries appear side by side.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Расширить кладбище...",
                    "Секторы захоронений...");
            }

            /// <summary>
            /// Fixed label regardless of actor or target.
            /// </summary>
            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                return "Убрать тестовые могилки";
            }

            /// <summary>
            /// Same gating as the grid test: diagnostics on, command issued by the player, and a
            /// non-null target.
            /// </summary>
            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                return !isAutonomous && target != null;
            }
        }

        public override bool Run()
        {
            // Re-checks the diagnostics flag at run time and returns false with no dialog when it
            // is off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            // Passes the string "manual" to Bootstrap unchanged; removed is the count that
            // Bootstrap returns.
            int removed = Bootstrap.ClearTestBurialGraves("manual");

            // The count is shown even when it is zero, so the player can see that nothing was left
            // to remove.
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — тестовые могилки",
                "Убрано: "
                + removed.ToString(CultureInfo.InvariantCulture)
                + ".",
                ModalDialog.PauseMode.PauseSimulator);

            // Returns true for any count, so clearing an already empty set still counts as
            // success.
            return true;
        }
    }


    /// <summary>
    /// Removes the cemetery keeper assignment when used on the Sim that Bootstrap reports as the
    /// keeper; unlike the other interactions here, it does not depend on the diagnostics flag.
    /// </summary>
    public class ClearCemeteryKeeperInteraction
        : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the keeper removal, with the same icon and visual type as the other
        /// entries.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                ClearCemeteryKeeperInteraction>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            /// <summary>
            /// No submenu segments are passed, so the entry sits directly at the root that
            /// Bootstrap.MenuPath builds, outside the setup submenus.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath();
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // AfterlifeText.Player receives both a Russian and an English variant of the
                // label; this is the only label in the file that supplies both.
                return AfterlifeText.Player(
                    "Перестать быть смотрителем",
                    "Stop Being the Keeper");
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                // Offered only when the player issues it and only on a Sim that
                // Bootstrap.IsConfiguredCemeteryKeeper accepts; the diagnostics flag plays no
                // part.
                return !isAutonomous
                    && Bootstrap.IsConfiguredCemeteryKeeper(target);
            }
        }

        public override bool Run()
        {
            // Checks the keeper condition on Target again at run time, and returns false without
            // clearing or reporting anything if it no longer holds.
            if (!Bootstrap.IsConfiguredCemeteryKeeper(Target))
            {
                return false;
            }

            Bootstrap.ClearCemeteryKeeper();
            // Reports success with an empty summary and an empty failure text, because
            // ClearCemeteryKeeper returns nothing for this code to check.
            Bootstrap.ReportAfterlifeSetupResult(
                AfterlifeText.Player(
                    "Смотритель кладбища",
                    "Cemetery Keeper"),
                true,
                string.Empty,
                AfterlifeText.Player(
                    "Назначение смотрителя снято.",
                    "The keeper assignment has been removed."),
                string.Empty);
            return true;
        }
    }


    /// <summary>
    /// Shared Run for the six coffin-position interactions; each subclass fixes which scene layout,
    /// and which slot in it, the target Sim's spot is saved to.
    /// </summary>
    public abstract class SaveChapelScenePointBase
        : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Number of coffins in the scene layout being configured, which is 1, 2 or 3 in the
        /// subclasses below.
        /// </summary>
        protected abstract int SceneCount
        {
            get;
        }

        /// <summary>
        /// Zero-based slot within that layout, from 0 to SceneCount - 1 in the subclasses. Menu
        /// labels count from 1, so the entry labelled place 2 uses PointIndex 1.
        /// </summary>
        protected abstract int PointIndex
        {
            get;
        }

        public override bool Run()
        {
            // Diagnostics gate at run time; returns false with no report when the flag is off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string summary;

            // Passes Target rather than Actor, so the position comes from the Sim the menu was
            // opened on. For example, SaveChapelScene3Point2 sends SceneCount 3 and PointIndex 1.
            bool ok =
                Bootstrap.SaveChapelScenePointFromSim(
                    Target,
                    SceneCount,
                    PointIndex,
                    out summary);

            // Arguments go in this order: title, ok, Bootstrap's summary, the success message,
            // then the failure message.
            Bootstrap.ReportAfterlifeSetupResult(
                "Расстановка гробов",
                ok,
                summary,
                "Положение гроба сохранено.",
                "Не удалось сохранить положение гроба.");
            // The interaction's result follows the save outcome.
            return ok;
        }
    }

    /// <summary>
    /// Single-coffin scene with its only slot, index 0.
    /// </summary>
    public class SaveChapelScene1Point1
        : SaveChapelScenePointBase
    {
        protected override int SceneCount
        {
            get { return 1; }
        }

        protected override int PointIndex
        {
            get { return 0; }
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the one-coffin save entry; gating matches the other diagnostic
        /// entries.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                SaveChapelScene1Point1>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Path is cemetery setup, then chapel, then the one-coffin scene; each scene size
                // gets its own third-level submenu.
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...",
                    "Сцена: 1 гроб...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // Unnumbered label, because this layout has only one place.
                return "Сохранить место здесь";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                // Hidden when diagnostics are off, before any other condition is checked.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Only a player-issued command on a non-null target passes.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Two-coffin scene, first slot at index 0; shares its submenu with SaveChapelScene2Point2.
    /// </summary>
    public class SaveChapelScene2Point1
        : SaveChapelScenePointBase
    {
        protected override int SceneCount
        {
            get { return 2; }
        }

        protected override int PointIndex
        {
            get { return 0; }
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the first place of the two-coffin scene.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                SaveChapelScene2Point1>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Same path as SaveChapelScene2Point2, so both places of this layout are listed
                // together.
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...",
                    "Сцена: 2 гроба...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // Label place 1 maps to PointIndex 0.
                return "Сохранить место 1 здесь";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Player-only and needs a non-null target, as with the other save entries.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Two-coffin scene, second slot at index 1, the highest valid index when SceneCount is 2.
    /// </summary>
    public class SaveChapelScene2Point2
        : SaveChapelScenePointBase
    {
        protected override int SceneCount
        {
            get { return 2; }
        }

        protected override int PointIndex
        {
            get { return 1; }
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the second place of the two-coffin scene.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                SaveChapelScene2Point2>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...",
                    "Сцена: 2 гроба...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // Label place 2 maps to PointIndex 1, following the one-based labels.
                return "Сохранить место 2 здесь";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Same non-autonomous, non-null target condition, checked after the diagnostics
                // flag.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Three-coffin scene, first slot at index 0.
    /// </summary>
    public class SaveChapelScene3Point1
        : SaveChapelScenePointBase
    {
        protected override int SceneCount
        {
            get { return 3; }
        }

        protected override int PointIndex
        {
            get { return 0; }
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the first place of the three-coffin scene.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                SaveChapelScene3Point1>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Shared third-level submenu for all three places of this layout.
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...",
                    "Сцена: 3 гроба...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // The label repeats the two-coffin wording; the submenu path is what tells the two
                // entries apart.
                return "Сохранить место 1 здесь";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Player-only and needs a non-null target.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Three-coffin scene, middle slot at index 1.
    /// </summary>
    public class SaveChapelScene3Point2
        : SaveChapelScenePointBase
    {
        protected override int SceneCount
        {
            get { return 3; }
        }

        protected override int PointIndex
        {
            get { return 1; }
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the second place of the three-coffin scene.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                SaveChapelScene3Point2>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...",
                    "Сцена: 3 гроба...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // Label place 2 maps to PointIndex 1.
                return "Сохранить место 2 здесь";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Same gating as its sibling entries.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Three-coffin scene, last slot at index 2, the highest valid index when SceneCount is 3.
    /// </summary>
    public class SaveChapelScene3Point3
        : SaveChapelScenePointBase
    {
        protected override int SceneCount
        {
            get { return 3; }
        }

        protected override int PointIndex
        {
            get { return 2; }
        }

        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the third place of the three-coffin scene.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                SaveChapelScene3Point3>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...",
                    "Сцена: 3 гроба...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // Label place 3 maps to PointIndex 2.
                return "Сохранить место 3 здесь";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Player-only and needs a non-null target, checked after the diagnostics flag.
                return !isAutonomous && target != null;
            }
        }
    }


    /// <summary>
    /// Diagnostic viewer that shows Bootstrap's text description of saved chapel scenes in a
    /// message dialog.
    /// </summary>
    public class ShowChapelSceneStatus
        : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        /// <summary>
        /// Menu description for the scene status entry.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<
                Sim,
                Sim,
                ShowChapelSceneStatus>,
                IHasTraitIcon,
                IHasMenuPathIcon,
                IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(
                Sim actor,
                GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.Trait;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Sits in the chapel submenu itself, one level above the per-scene-size submenus.
                return Bootstrap.MenuPath(
                    "Настройка кладбища...",
                    "Собор...");
            }

            public override string GetInteractionName(
                Sim actor,
                Sim target,
                InteractionObjectPair interaction)
            {
                // Fixed label regardless of actor or target.
                return "Показать сохранённые сцены";
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool isAutonomous,
                ref GreyedOutTooltipCallback
                    greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Player-only and needs a non-null target, as with the save entries.
                return !isAutonomous && target != null;
            }
        }

        public override bool Run()
        {
            // Returns false with no dialog when diagnostics are off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            // The dialog body is a single string built by Bootstrap, shown in a message box that
            // pauses the simulation.
            SimpleMessageDialog.Show(
                "Расстановки в соборе",
                Bootstrap.AfterlifeDiagnosticsEnabled
                    ? Bootstrap.ChapelSceneStatus()
                    : Bootstrap.PlayerChapelSceneStatus(),
                ModalDialog.PauseMode.PauseSimulator);
            // Returns true once the dialog has been shown.
            return true;
        }
    }
}
