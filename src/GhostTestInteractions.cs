/*
 * Ghost diagnostics that run Bootstrap's ghost routines on demand and show their reports:
 * summoning a ghost from the nearest grave, adding a ghost to the active family, describing how
 * one sim perceives another, and giving a night activity right away. Two tools are offered only on
 * a target that Bootstrap.IsCemeteryKeeperTestTarget accepts, and two only on one that
 * IsGhostRuleTestTarget accepts. All four need the diagnostics switch, a non-autonomous choice and
 * a non-null actor. Each Run checks the switch again, hands the clicked sim to Bootstrap, and
 * shows the report in a dialog under the diagnostics and ghosts submenus. The report is prefixed
 * with PASS or FAIL where Bootstrap returns a result.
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
    /// Ghost diagnostics, offered on the cemetery keeper or on a ghost.
    /// </summary>
    public class TestSummonGhostOnKeeperInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Shared definition object, the only outside handle to the private Definition.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            // Checked again at run time, so nothing is summoned once diagnostics are off.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            string report;
            // Target is the sim the menu was opened on. report is filled whether the call passes
            // or fails.
            bool ok = Bootstrap.TestSummonGhostFromNearestGrave(Target, out report);
            // ok only picks the prefix; the report always follows it. The chapel marker tool, by
            // contrast, shows its error text only on failure.
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — создание призрака", (ok ? "PASS.\n\n" : "FAIL.\n\n") + report, ModalDialog.PauseMode.PauseTask);
            // The summon result becomes the interaction's result.
            return ok;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestSummonGhostOnKeeperInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// All ghost tools here use the Spirit icon, where the chapel tools use the Funeral
            /// icon.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                // isFemale is ignored. All four ghost tools share the diagnostics, then ghosts,
                // submenu path.
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Призраки..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: создать призрака из ближайшей могилы";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                // Target is not null-checked here: IsCemeteryKeeperTestTarget alone screens it.
                // Only the actor is checked for null directly.
                return !isAutonomous && actor != null && Bootstrap.IsCemeteryKeeperTestTarget(target);
            }
        }
    }

    /// <summary>
    /// Asks Bootstrap to add a ghost to the active family, starting from the clicked keeper.
    /// </summary>
    public class TestAddGhostToFamilyOnKeeperInteraction : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            string report;
            // Same pattern as the summon tool: Target goes to Bootstrap, which fills report for
            // both outcomes.
            bool ok = Bootstrap.TestAddGhostToActiveFamily(Target, out report);
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — тест playable ghost", (ok ? "PASS.\n\n" : "FAIL.\n\n") + report, ModalDialog.PauseMode.PauseTask);
            return ok;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestAddGhostToFamilyOnKeeperInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Призраки..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: добавить призрака в активную семью";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                // Same keeper gate as the summon tool, so both keeper tools appear on exactly the
                // same targets.
                return !isAutonomous && actor != null && Bootstrap.IsCemeteryKeeperTestTarget(target);
            }
        }
    }

    /// <summary>
    /// Reports how the acting sim and the clicked sim see and talk to each other, as described by
    /// Bootstrap.DescribeGhostPerception.
    /// </summary>
    public class TestGhostPerceptionInteraction : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            // This is the only tool here that passes Actor as well as Target, because the report
            // describes the pair.
            string report = Bootstrap.DescribeGhostPerception(Actor, Target);
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — восприятие духа", report, ModalDialog.PauseMode.PauseTask);
            // There is no pass or fail result, so Run returns true whenever the switch is on, and
            // the dialog has no PASS or FAIL prefix.
            return true;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestGhostPerceptionInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Призраки..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: видимость и разговор";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                // actor != target keeps the tool off the actor's own menu, so the report always
                // covers two different sims. IsGhostRuleTestTarget then screens the target.
                return !isAutonomous && actor != null && actor != target && Bootstrap.IsGhostRuleTestTarget(target);
            }
        }
    }

    /// <summary>
    /// Asks Bootstrap to give the clicked sim a night activity at once and reports the outcome.
    /// </summary>
    public class TestGhostNightActivityInteraction : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            string report;
            // The second argument is always true. ok and report both come from this single call.
            bool ok = Bootstrap.TryAssignGhostNightActivity(Target, true, out report);
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — ночная жизнь духа", (ok ? "PASS.\n\n" : "FAIL.\n\n") + report, ModalDialog.PauseMode.PauseTask);
            return ok;
        }

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestGhostNightActivityInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Призраки..." });
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "ТЕСТ: дать ночное занятие сейчас";
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                // Unlike the perception tool, this test has no actor != target check, so the actor
                // can use it on itself whenever IsGhostRuleTestTarget accepts that sim.
                return !isAutonomous && actor != null && Bootstrap.IsGhostRuleTestTarget(target);
            }
        }
    }
}
