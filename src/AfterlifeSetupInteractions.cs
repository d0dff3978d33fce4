/*
 * Defines the player-facing Sim-to-Sim menu actions that configure the afterlife setup: assigning
 * a cemetery lot or a chapel room, saving coffin scenes, naming a keeper, saving numbered burial
 * sections, and showing the current setup. Each action pairs an interaction class, whose Run does
 * the work, with a private Definition that builds the menu entry, picks its icon and decides in
 * Test whether it is offered. Run always passes the clicked target Sim, not the actor, to a
 * Bootstrap helper. The helper returns success plus a detail string through an out parameter, and
 * the result is handed to Bootstrap.ReportAfterlifeSetupResult with a title and a success and a
 * failure message. Most actions can be used when Bootstrap.AfterlifeDiagnosticsEnabled is on, or,
 * for the cemetery ones, when Bootstrap.CanExpandPlayerCemetery allows the target.
 */
using System;
using System.Xml.Serialization;
using Sims3.SimIFace;
using Sims3.UI;
using Sims3.Gameplay;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Objects.Gardening;
using System.Resources;

namespace ZenneLor
{
    /// <summary>
    /// Adds the lot the target Sim is standing on to the cemetery. The whole lot lookup happens
    /// inside Bootstrap.MarkCurrentLotAsCemetery, so Run only needs the Sim.
    /// </summary>
    public class MarkCemeteryLotInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The gate from Test is repeated here, so Run does nothing on its own when neither
        /// diagnostics nor cemetery expansion allow it.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled
                && !Bootstrap.CanExpandPlayerCemetery(Target))
            {
                return false;
            }

            string detail;
            // The helper fills detail whether or not it succeeds, and detail is forwarded
            // unchanged to the report, so the player sees the helper's own explanation along with
            // the fixed message.
            bool isSuccessful = Bootstrap.MarkCurrentLotAsCemetery(Target, out detail);
            // The arguments are the dialog title, the outcome, the helper's detail, then the
            // success text and the failure text. Each localized text is built by
            // AfterlifeText.Detail from a Russian and an English string.
            Bootstrap.ReportAfterlifeSetupResult(
                AfterlifeText.Detail("Кладбище", "Cemetery"),
                isSuccessful,
                detail,
                AfterlifeText.Detail("Участок назначен кладбищем.", "This lot has been assigned as a cemetery."),
                AfterlifeText.Detail(
                    "Не удалось назначить кладбище. Выбранный сим должен находиться на нужном участке.",
                    "Could not assign the cemetery. The selected Sim must be on the desired lot."
                )
            );
            // The interaction's result is the helper's outcome, so a failed assignment is also
            // reported to the game as a failed run.
            return isSuccessful;
        }

        /// <summary>
        /// The one definition instance for this action. Its generic argument
        /// MarkCemeteryLotInteraction tells the game which interaction class to create when the
        /// menu entry is picked.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// DoesntRequireTuning lets this definition be used without a tuning entry. Every
        /// Definition in this file carries it and implements the same three icon and visual-type
        /// interfaces.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, MarkCemeteryLotInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// The trait icon and the menu-path icon are both AfterlifeMenuIcons.Funeral here and
            /// in every other definition below, so all afterlife entries look the same in the pie
            /// menu.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            /// <summary>
            /// AlwaysShowDefaultVisualType makes the game show the default visual type for this
            /// entry no matter the context.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            /// <summary>
            /// Bootstrap.MenuPath gets the submenu names for this action and builds the full path
            /// from them. This entry sits under one expand-cemetery submenu, shared with
            /// ShowCemeterySetupStatus and used as the first level by the burial-section action.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] {
                    AfterlifeText.Player(
                        "Расширить кладбище...",
                        "Expand the Cemetery..."
                    ),
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                // AfterlifeText.Player builds the player-facing label from a Russian and an
                // English string. The Detail texts used in Run come from a separate helper.
                return AfterlifeText.Player(
                    "Добавить этот участок как кладбище",
                    "Add This Lot as a Cemetery"
                );
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // The entry is offered when diagnostics are on or when the target may expand the
                // cemetery; it is hidden only when both are false.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled
                    && !Bootstrap.CanExpandPlayerCemetery(target))
                {
                    return false;
                }

                // Autonomous use is refused, so Sims never pick this on their own. A target with
                // no current lot is refused too, because there would be no lot to mark. Run does
                // not repeat the LotCurrent check.
                if (isAutonomous || target == null || target.LotCurrent == null)
                {
                    return false;
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Marks the room the target Sim is in as the chapel. Unlike the cemetery actions, this one and
    /// the three scene savers below are gated on diagnostics alone.
    /// </summary>
    public class MarkChapelRoomInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // Only Bootstrap.AfterlifeDiagnosticsEnabled is checked. CanExpandPlayerCemetery does
            // not apply, so with diagnostics off this action never runs, even for a Sim who could
            // expand the cemetery.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string detail;
            bool isSuccessful = Bootstrap.MarkCurrentRoomAsChapel(Target, out detail);
            // The texts here are plain literals, not AfterlifeText pairs, so they appear exactly
            // as written whatever language the other entries use.
            Bootstrap.ReportAfterlifeSetupResult(
                "Собор",
                isSuccessful,
                detail,
                "Помещение назначено собором.",
                "Не удалось назначить собор. Выбранный сим должен находиться в нужном помещении."
            );
            return isSuccessful;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, MarkChapelRoomInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            /// <summary>
            /// The chapel entries share a two-level path: a cemetery-setup submenu, then a chapel
            /// submenu. MarkChapelRoomInteraction and all three scene savers use this same array,
            /// so they appear side by side.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] {
                    "Настройка кладбища...",
                    "Собор..."
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Отметить эту комнату как собор";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // No lot check is made here, unlike the cemetery lot entry. Whether the target is
                // in a usable room is left to Bootstrap.MarkCurrentRoomAsChapel.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Shared Run for the coffin-scene savers. Subclasses supply only SceneCount and their own
    /// Definition, and the rest of the flow stays in this one place.
    /// </summary>
    public abstract class SaveChapelSceneFromRoomBase : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The number of coffins the saved scene describes. The concrete subclasses return 1, 2 or
        /// 3, and the value goes straight to Bootstrap.SaveChapelSceneFromRoom.
        /// </summary>
        protected abstract int SceneCount { get; }

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }

            string detail;
            // The target Sim's room is read by the helper, so for example a SceneCount of 2 saves
            // the two-coffin layout from whatever room that Sim is in at the moment.
            bool isSuccessful = Bootstrap.SaveChapelSceneFromRoom(Target, SceneCount, out detail);
            // The title and messages are the same for every coffin count, so the report does not
            // say which scene size was saved unless the helper's detail says so.
            Bootstrap.ReportAfterlifeSetupResult(
                "Расстановка гробов",
                isSuccessful,
                detail,
                "Расстановка гробов сохранена.",
                "Не удалось сохранить расстановку. Проверьте гробы и столы в соборе."
            );
            return isSuccessful;
        }
    }

    /// <summary>
    /// Saves the one-coffin chapel scene. It differs from its two siblings only in SceneCount, its
    /// menu label and the interaction type bound by its Definition.
    /// </summary>
    public class SaveChapelSceneOneFromRoom : SaveChapelSceneFromRoomBase
    {
        protected override int SceneCount { get { return 1; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SaveChapelSceneOneFromRoom>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Same chapel submenu path as the room marker, so all chapel setup actions group
                // together.
                return Bootstrap.MenuPath(new string[] {
                    "Настройка кладбища...",
                    "Собор..."
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Сохранить сцену: 1 гроб";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }

                // Diagnostics must be on, autonomy is refused and a target is required. These are
                // the same rules as the other chapel entries.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Saves the two-coffin chapel scene by returning 2 for SceneCount. Everything else comes from
    /// the base class.
    /// </summary>
    public class SaveChapelSceneTwoFromRoom : SaveChapelSceneFromRoomBase
    {
        protected override int SceneCount { get { return 2; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SaveChapelSceneTwoFromRoom>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] {
                    "Настройка кладбища...",
                    "Собор..."
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Сохранить сцену: 2 гроба";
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
    /// Saves the three-coffin chapel scene by returning 3 for SceneCount. Its Definition mirrors
    /// the one- and two-coffin versions.
    /// </summary>
    public class SaveChapelSceneThreeFromRoom : SaveChapelSceneFromRoomBase
    {
        protected override int SceneCount { get { return 3; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SaveChapelSceneThreeFromRoom>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] {
                    "Настройка кладбища...",
                    "Собор..."
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Сохранить сцену: 3 гроба";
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
    /// Opens a read-only dialog with the text from Bootstrap.CemeterySetupStatus. It changes
    /// nothing, so it returns true whenever the gate passes.
    /// </summary>
    public class ShowCemeterySetupStatus : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled
                && !Bootstrap.CanExpandPlayerCemetery(Target))
            {
                return false;
            }

            // PauseSimulator stops the simulation while the dialog is open. The status text is
            // built fresh on each run, so it reflects any setup saved just before.
            SimpleMessageDialog.Show(
                AfterlifeText.Detail("Настройки кладбища", "Cemetery Settings"),
                Bootstrap.CemeterySetupStatus(),
                ModalDialog.PauseMode.PauseSimulator
            );
            return true;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, ShowCemeterySetupStatus>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Shares the expand-cemetery submenu with the lot marker, so the player can check
                // the status right beside the action that changes it.
                return Bootstrap.MenuPath(new string[] {
                    AfterlifeText.Player(
                        "Расширить кладбище...",
                        "Expand the Cemetery..."
                    ),
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player(
                    "Показать настройку кладбища",
                    "Show Cemetery Settings"
                );
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled
                    && !Bootstrap.CanExpandPlayerCemetery(target))
                {
                    return false;
                }

                // Same gate as the lot marker, but there is no LotCurrent check, because showing
                // the status does not depend on where the target stands.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Makes the target Sim the cemetery keeper. This is the only action here with no diagnostics
    /// bypass: both Test and Run use Bootstrap.CanAssignPlayerCemeteryKeeper alone.
    /// </summary>
    public class AssignCemeteryKeeperInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // The permission check is repeated at run time, so a Sim who no longer qualifies when
            // the action executes is rejected without a report dialog.
            if (!Bootstrap.CanAssignPlayerCemeteryKeeper(Target))
            {
                return false;
            }

            string detail;
            bool isSuccessful = Bootstrap.AssignCemeteryKeeper(Target, out detail);
            Bootstrap.ReportAfterlifeSetupResult(
                AfterlifeText.Detail("Смотритель кладбища", "Cemetery Keeper"),
                isSuccessful,
                detail,
                AfterlifeText.Detail("Смотритель назначен.", "The keeper has been assigned."),
                AfterlifeText.Detail("Не удалось назначить смотрителя.", "Could not assign the keeper.")
            );
            return isSuccessful;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, AssignCemeteryKeeperInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            public override string[] GetPath(bool isFemale)
            {
                // An empty submenu list means the entry sits directly under whatever root
                // Bootstrap.MenuPath adds, not inside the expand-cemetery submenu.
                return Bootstrap.MenuPath(new string[0]);
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Назначить смотрителем", "Assign as Keeper");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // A null target is not filtered here, so CanAssignPlayerCemeteryKeeper receives it
                // as is.
                return !isAutonomous && Bootstrap.CanAssignPlayerCemeteryKeeper(target);
            }
        }
    }

    /// <summary>
    /// Asks the player for a section number, then saves the fenced section around a placed
    /// gravestone under that number. The gravestone's exact position and facing, and the fence
    /// boundary, are read by Bootstrap.SaveCurrentFencedCemeterySector, not here.
    /// </summary>
    public class SaveFencedCemeterySectorInteraction : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled
                && !Bootstrap.CanExpandPlayerCemetery(Target))
            {
                return false;
            }

            // The dialog text is built from several AfterlifeText.Detail pieces joined with +. The
            // input starts filled with "1", and the simulator is paused while the dialog is open.
            string sectorText = StringInputDialog.Show(
                AfterlifeText.Detail("сектор кладбища", "Cemetery section"),
                AfterlifeText.Detail(
                    "Поставьте одну настоящую могилку ВНУТРИ огороженного сектора ровно так, как должны смотреть все будущие могилы.\n",
                    "Place one real gravestone INSIDE the fenced section, facing exactly the way all future graves should face.\n"
                )
                + AfterlifeText.Detail(
                    "Подведите смотрителя рядом с этой могилкой. Его собственный разворот больше не важен.\n\n",
                    "Bring the keeper near this gravestone. The keeper's own orientation no longer matters.\n\n"
                )
                + AfterlifeText.Detail(
                    "Мод сохранит точную позицию и точный угол могилки, а границей останется ваш забор.\n\n",
                    "The mod saves the gravestone's exact position and orientation; your fence defines the boundary.\n\n"
                )
                + AfterlifeText.Detail(
                    "Введите номер сектора: 1, 2, 3...\nФиксированного лимита по количеству секторов больше нет.\nНумерация общая для всех кладбищ города.",
                    "Enter a section number: 1, 2, 3...\nThere is no fixed limit on the number of sections.\nSection numbers are shared across all cemeteries in this world."
                ),
                "1",
                false,
                ModalDialog.PauseMode.PauseSimulator
            );

            // A null result means the player cancelled. It returns true so cancelling is not
            // treated as a failure, and no error dialog is shown.
            if (sectorText == null)
            {
                return true;
            }

            int sectorNumber;
            // NumberStyles.None accepts digits only: a sign, spaces or separators make parsing
            // fail. So "12" gives 12 and "007" gives 7, while "+3", " 2" and "-1" are rejected.
            // Values above Int32.MaxValue also fail to parse, and "0" parses but is then rejected
            // by the < 1 check.
            if (!Int32.TryParse(
                    sectorText,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out sectorNumber)
                || sectorNumber < 1)
            {
                // Bad input gets its own dialog and returns false before the helper is called, so
                // nothing is saved and ReportAfterlifeSetupResult is not shown.
                SimpleMessageDialog.Show(
                    AfterlifeText.Detail("сектор кладбища", "Cemetery section"),
                    AfterlifeText.Detail(
                        "Введите положительное целое число: 1, 2, 3...",
                        "Enter a positive whole number: 1, 2, 3..."
                    ),
                    ModalDialog.PauseMode.PauseSimulator
                );
                return false;
            }

            string detail;
            // The number is passed unchanged. As the prompt tells the player, numbering has no
            // fixed upper limit and is shared across all cemeteries in the world, so reusing a
            // number is left for the helper to resolve.
            bool isSuccessful = Bootstrap.SaveCurrentFencedCemeterySector(Target, sectorNumber, out detail);
            Bootstrap.ReportAfterlifeSetupResult(
                AfterlifeText.Detail("Сектор кладбища", "Cemetery Section"),
                isSuccessful,
                detail,
                AfterlifeText.Detail("Сектор захоронений сохранён.", "The burial section has been saved."),
                AfterlifeText.Detail(
                    "Не удалось сохранить сектор. Проверьте ограду и положение могилы внутри неё.",
                    "Could not save the section. Check the fence and the gravestone's position inside it."
                )
            );
            return isSuccessful;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SaveFencedCemeterySectorInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                get { return InteractionVisualTypes.AlwaysShowDefaultVisualType; }
            }

            public override string[] GetPath(bool isFemale)
            {
                // Two levels: the shared expand-cemetery submenu, then a burial-sections submenu
                // that holds only this entry.
                return Bootstrap.MenuPath(new string[] {
                    AfterlifeText.Player(
                        "Расширить кладбище...",
                        "Expand the Cemetery..."
                    ),
                    AfterlifeText.Player(
                        "Секторы захоронений...",
                        "Burial Sections..."
                    )
                });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player(
                    "Сохранить сектор по могилке...",
                    "Save Section from a Gravestone..."
                );
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled
                    && !Bootstrap.CanExpandPlayerCemetery(target))
                {
                    return false;
                }

                // SimDescription is required here before the keeper check below.
                if (isAutonomous || target == null || target.SimDescription == null)
                {
                    return false;
                }

                // Only a Sim already set up as cemetery keeper is offered this action, which
                // matches the prompt asking the player to bring the keeper to the gravestone. Run
                // does not repeat this keeper check.
                return Bootstrap.IsConfiguredCemeteryKeeper(target);
            }
        }
    }
}
