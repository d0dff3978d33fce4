/*
 * Adds seven player-only diagnostic interactions on a Sim, grouped under one diagnostics submenu,
 * for stepping through the funeral flow by hand: place a closed coffin, open it, remove it, end
 * mourning, show mourning status, start the ceremony, and release the family. Each interaction
 * checks Bootstrap.AfterlifeDiagnosticsEnabled in its Test and again in Run. Each Run calls one
 * Bootstrap routine and reports the result in a dialog that pauses the game. Apart from the coffin
 * spawn, none of them passes its target to Bootstrap, so the coffin, mourning and ceremony they
 * act on are tracked as state inside Bootstrap. The FAIL texts show the order the later steps
 * need: a real death in the active household, then mourning, then the call and the open coffin
 * moved to the cathedral.
 */
using System.Globalization;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;
using PauseMode = Sims3.UI.ModalDialog.PauseMode;

namespace ZenneLor
{
    /// <summary>
    /// Manual test: spawn a closed coffin on a coffin table near the selected Sim.
    /// </summary>
    public class TestSpawnSelectedCoffin : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Sims 3 attribute that lets the definition be used without a matching tuning entry; every
        /// definition in this file carries it.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestSpawnSelectedCoffin>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// The trait icon and the menu path icon both use the funeral icon, so the entry and
            /// its submenu look the same.
            /// </summary>
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            /// <summary>
            /// Reporting the Trait visual type makes the menu draw the entry in trait style, which
            /// shows the icons above.
            /// </summary>
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            /// <summary>
            /// All seven definitions return the same submenu path, which keeps the test entries
            /// together in one place.
            /// </summary>
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: поставить стол + выбранный гроб"; }
            /// <summary>
            /// The diagnostics flag is checked first, so the entry is hidden whenever diagnostics
            /// are off. Rejecting autonomous use means Sims never choose this on their own. This
            /// test also rejects a target with no SimDescription; the other tests only require a
            /// non-null target.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null && target.SimDescription != null;
            }
        }

        /// <summary>
        /// The one shared definition instance through which this interaction type is offered on
        /// Sims.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// The flag is checked again here, so an interaction that was already queued does nothing
        /// if diagnostics were switched off after the menu opened.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            int tier;
            long spent;
            string detail;
            string failure;
            // On success, tier selects both the display name and the model number shown below,
            // spent is shown after the § sign, and detail is appended to the report. failure is
            // read only when no object comes back.
            var tester = Bootstrap.CreateSelectedClosedCoffinNearSim(Target, out tier, out spent, out detail, out failure);
            // A null result means nothing was placed. The dialog shows the failure reason and asks
            // for the log bundle, and Run returns false.
            if (tester == null)
            {
                Bootstrap.ShowAfterlifeDiagnosticDialog(
                    "Afterlife — создание гроба",
                    "FAIL.\n\nТраурная композиция не создана.\n" + failure + "\n\nСоберите AFTERLIFE_COLLECT_LOGS.bat.",
                    PauseMode.PauseTask);
                return false;
            }
            // Numbers are formatted with the invariant culture, so the report does not depend on
            // the game's locale.
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — создание гроба",
                "PASS.\n\nУровень: " + Bootstrap.CoffinTierName(tier) +
                ".\nВыбрана модель ATS3 Coffin #" + Bootstrap.CoffinModelNumber(tier).ToString(CultureInfo.InvariantCulture) +
                ".\nAfterlife нашёл свободное место в комнате и поставил Coffin Table + гроб.\n\nДостаток: §" +
                spent.ToString(CultureInfo.InvariantCulture) + "\n" + detail +
                "\n\nСМОТРИ ГЛАЗАМИ:\n1) стол и гроб не в дверном проёме;\n2) гроб лежит НА столе, не в полу и не в воздухе;\n3) оба стоят ровно;\n4) симы могут пройти мимо.",
                PauseMode.PauseTask);
            return true;
        }
    }

    /// <summary>
    /// Replaces the closed test coffin with the open form of the same model, leaving the table
    /// where it is.
    /// </summary>
    public class TestOpenSelectedCoffin : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestOpenSelectedCoffin>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: открыть выбранный гроб"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                // Only a non-null target is required, because Run never reads Target.
                return !isAutonomous && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string detail;
            // ok chooses between the PASS and FAIL text. detail is shown in both cases and
            // explains the failure when ok is false.
            bool ok = Bootstrap.ReplaceTestCoffinWithOpen(out detail);
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — открытый гроб",
                ok ? "PASS.\n\nЗакрытый гроб заменён на открытый вариант ТОЙ ЖЕ модели.\nСтол должен остаться на месте.\n" + detail :
                     "FAIL.\n\n" + detail + "\n\nСоберите AFTERLIFE_COLLECT_LOGS.bat.",
                PauseMode.PauseTask);
            // Returning ok makes the interaction's result match what actually happened.
            return ok;
        }
    }

    /// <summary>
    /// Removes both the test coffin and its table and reports the outcome.
    /// </summary>
    public class TestRemoveSelectedCoffin : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestRemoveSelectedCoffin>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: убрать гроб после прощания"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string detail;
            // As with opening, the coffin to remove is found by Bootstrap itself; the Sim only
            // hosts the menu entry.
            bool ok = Bootstrap.RemoveTestCoffin(out detail);
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — завершение прощания",
                ok ? "PASS.\n\nТестовые гроб И стол убраны.\n" + detail : "FAIL.\n\n" + detail,
                PauseMode.PauseTask);
            return ok;
        }
    }

    /// <summary>
    /// Moves the mourning period straight to its end instead of waiting the full 48 hours.
    /// </summary>
    public class TestFinishMourningNow : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestFinishMourningNow>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: закончить 48 часов траура сейчас"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // The string passed in is a reason tag for this skip. A false result is reported as
            // meaning that no real death in the active household has happened yet.
            bool ok = Bootstrap.CompleteMourningPeriod("manual-test-skip");
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — 48 часов траура",
                ok ? "PASS.\n\nAfterlife перевёл траур в стадию «готово к прощальной церемонии».\n\nСМОТРИ: гроб и стол должны ОСТАТЬСЯ дома. Мы их пока никуда не переносим."
                   : "FAIL.\n\nСначала должна произойти настоящая смерть члена активной семьи.",
                PauseMode.PauseTask);
            return ok;
        }
    }

    /// <summary>
    /// Read-only check that shows the current mourning state as text.
    /// </summary>
    public class TestMourningStatus : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestMourningStatus>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: состояние траура"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // Whatever MourningStatus returns is shown as-is, and Run always returns true, since
            // there is nothing that can fail here.
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — состояние траура",
                Bootstrap.MourningStatus(), PauseMode.PauseTask);
            return true;
        }
    }

    /// <summary>Manual ceremony start.</summary>
    public class TestStartCeremonyNow : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Same gating as the other tests; the target only hosts the menu entry.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestStartCeremonyNow>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: начать назначенную церемонию сейчас"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // Starts the scheduled ceremony right away with a manual reason tag. A successful
            // start shows no dialog from here.
            var ok = Bootstrap.StartCeremonyNow("manual-test-now");
            // A dialog appears only on failure and lists the steps that must come first: death,
            // mourning, the call, and moving the open coffin to the cathedral.
            if (!ok) Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — церемония", "FAIL.\n\nСначала должна пройти смерть → траур → звонок → перенос открытого гроба в собор.", PauseMode.PauseTask);
            return ok;
        }
    }

    /// <summary>Clean manual release for ceremony seats.</summary>
    public class TestReleaseCeremonyFamily : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Same definition pattern; only the name and the Run action differ.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestReleaseCeremonyFamily>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath("Диагностика..."); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: закончить церемонию и отпустить семью"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // The release call returns nothing, so the dialog always reports that autonomy and the
            // phone are restored, and Run always returns true.
            Bootstrap.ReleaseCeremonyFamilyForTest();
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — церемония", "Семья освобождена от церемониальной рассадки.\n\nАвтономия и телефон восстановлены.", PauseMode.PauseTask);
            return true;
        }
    }
}
