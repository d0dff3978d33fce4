/*
 * Adds three debug-only Sim-on-Sim menu entries that a player can start but that never run
 * autonomously; each runs an afterlife diagnostic and shows the result in a dialog that pauses the
 * game. Two of them call Bootstrap.TestGhostResurrection on the targeted Sim and differ only in
 * the flag they pass and in the dialog text. The third shows the text from
 * Bootstrap.ApiDiagnostics. Each checks Bootstrap.AfterlifeDiagnosticsEnabled in both its menu
 * Test and its Run, and a small static class holds the icon keys the definitions use.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Utilities;
using Sims3.UI;
using Sims3.SimIFace;
using Sims3.Gameplay.Interfaces;


namespace ZenneLor
{
    public class TestResurrectGhostInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The nested Definition type is private, so this static instance is the only way other
        /// code can reach this interaction's definition.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Lets the definition work without a matching interaction tuning entry.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestResurrectGhostInteraction>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            /// <summary>
            /// Shows the entry in the debug visual style, which marks it as a diagnostic and not
            /// normal gameplay.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Debug; } }

            public override string[] GetPath(bool isFemale)
            {
                // Puts the entry in a ghosts submenu under the diagnostics submenu; the Ambrosia
                // test uses the same path, so both appear together.
                return Bootstrap.MenuPath("Диагностика...", "Призраки...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: воскресить призрака (EA API)";
            }

            /// <summary>
            /// Returning false hides the entry. The checks run from cheapest to most specific: the
            /// global switch, then autonomy and a null actor, and only then Bootstrap's
            /// ghost-target rule.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                if (isAutonomous || actor == null) return false;
                return Bootstrap.IsGhostRuleTestTarget(target);
            }
        }

        public override bool Run()
        {
            // Run checks the switch again, so a queued run does nothing if diagnostics were turned
            // off after the menu was built.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string info;
            // Passing false selects the plain resurrection test. The info text is filled in
            // whether the test passes or fails, and the dialog shows it either way.
            bool ok = Bootstrap.TestGhostResurrection(this.Target, false, out info);
            // The dialog text starts with PASS or FAIL, followed by the details. The interaction's
            // return value matches the test result.
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — тест воскрешения", (ok ? "PASS.\n\n" : "FAIL.\n\n") + info, ModalDialog.PauseMode.PauseSimulator);
            return ok;
        }
    }

    public class TestAmbrosiaGhostInteraction : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestAmbrosiaGhostInteraction>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Debug; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Диагностика...", "Призраки...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: Амброзия — имитация воскрешения";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                if (isAutonomous || actor == null) return false;
                return Bootstrap.IsGhostRuleTestTarget(target);
            }
        }

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string info;
            // Passing true selects the Ambrosia variant of the same test.
            bool ok = Bootstrap.TestGhostResurrection(this.Target, true, out info);
            // The extra sentence tells the player this only imitates the Ambrosia result and does
            // not create the dish.
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — тест Амброзии", (ok ? "PASS.\n\n" : "FAIL.\n\n") + info + "\n\nЭто диагностическая имитация результата Амброзии, а не создание блюда.", ModalDialog.PauseMode.PauseSimulator);
            return ok;
        }
    }

    public class AfterlifeApiDiagnostics : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, AfterlifeApiDiagnostics>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Debug; } }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Диагностика...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Тест: API для CC-гробов";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                // Unlike the ghost tests, this entry only needs a non-null target; it does not
                // check the actor, and any Sim target qualifies.
                if (isAutonomous || target == null) return false;
                return true;
            }
        }

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string info = Bootstrap.ApiDiagnostics();
            // Always returns true because this report has no pass or fail state. The appended line
            // tells the player to run the log-collection batch file afterwards.
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — API диагностика", info + "\n\nПосле теста соберите AFTERLIFE_COLLECT_LOGS.bat.", ModalDialog.PauseMode.PauseSimulator);
            return true;
        }
    }

    /// <summary>
    /// Icon keys used by the menu definitions above. Both keys share the same type and group values
    /// and differ only in their instance value.
    /// </summary>
    static class AfterlifeMenuIcons
    {
        internal static readonly ResourceKey Funeral = new ResourceKey(10213989443898700307UL, 796721156U, 0U);
        internal static readonly ResourceKey Spirit = new ResourceKey(13236365716124704144UL, 796721156U, 0U);
    }
}
