/*
 * Adds player-only menu choices for putting one of five colour presets of a vase on an Urnstone
 * grave, plus three Sim interactions that show diagnostic dialogs. Each vase class only overrides
 * properties of GraveDecorationInteractionBase, and the five differ only in preset index and
 * label. Its nested Definition sets the icon, the "Place a Vase..." submenu, the displayed price
 * and the availability test. The diagnostic interactions sit under a "Диагностика..." submenu
 * built by Bootstrap.MenuPath and do nothing unless Bootstrap.AfterlifeDiagnosticsEnabled is true.
 * The coffin test chains household wealth, tier and coffin resource ids, then logs them and shows
 * them in a dialog.
 */
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActiveCareer;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.SimIFace;
using Sims3.UI;
using Sims3.UI.Hud;
using static Sims3.Gameplay.Queries;

namespace ZenneLor
{
    /// <summary>
    /// Vase preset index 0, shown to the player as "Color 1". All the base-class behaviour is
    /// driven by the overridden properties below.
    /// </summary>
    public class PlaceGraveVase2Variant1Interaction : GraveDecorationInteractionBase
    {
        /// <summary>
        /// All five vase variants share this one object instance and tell themselves apart only by
        /// DecorationPresetIndex.
        /// </summary>
        protected override ulong DecorationInstance { get { return Bootstrap.FuneralVase2; } }
        /// <summary>
        /// False in every vase variant here, unlike any decoration that overrides it to true.
        /// </summary>
        protected override bool ResolvePearlescentCandle { get { return false; } }
        /// <summary>
        /// The menu name in GetInteractionName writes its own literal 75 and does not read this
        /// value, so a price change has to be made in both places.
        /// </summary>
        protected override int DecorationCost { get { return 75; } }
        /// <summary>
        /// Russian-only label ("Vase — colour 1"). Unlike the menu text, it is not passed through
        /// AfterlifeText.Player.
        /// </summary>
        protected override string DecorationLabel { get { return "Ваза — цвет 1"; } }
        /// <summary>
        /// Zero-based, so "Color N" in the menu uses preset N − 1. Here Color 1 maps to 0.
        /// </summary>
        protected override int DecorationPresetIndex { get { return 0; } }
        /// <summary>
        /// Group 3 is shared by all five vase variants.
        /// </summary>
        protected override int DecorationReplaceGroup { get { return 3; } }
        /// <summary>
        /// One immutable definition instance per interaction class, exposed so the interaction can
        /// be offered on an Urnstone.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();
        /// <summary>
        /// Immediate definition with Sim as actor and Urnstone as target, so the interaction runs
        /// without a queued animation step.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveVase2Variant1Interaction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// The trait icon and the menu-path icon return the same Spirit icon.
            /// </summary>
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            /// <summary>
            /// Explicit interface implementation, so the Computer visual type is only visible
            /// through IOverridesVisualType.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            /// <summary>
            /// A single-element path, so every vase variant appears under one "Place a Vase..."
            /// submenu.
            /// </summary>
            public override string[] GetPath(bool isFemale) { return new string[] { AfterlifeText.Player("Поставить вазу...", "Place a Vase...") }; }
            /// <summary>
            /// The text is given in Russian and English forms, and the price is formatted with the
            /// invariant culture, so the digits never carry locale separators. For example, this
            /// yields "Color 1 (75 §)" in the English form.
            /// </summary>
            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction) { return AfterlifeText.Player("Цвет 1 (", "Color 1 (") + 75.ToString(System.Globalization.CultureInfo.InvariantCulture) + " §)"; }
            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Short-circuit order matters. The season check runs first, even for a null
                // target. Autonomous requests are then refused, so Sims never choose this on their
                // own. The null checks come before target.HasBeenDestroyed is read.
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }
    }

    /// <summary>
    /// Second colour preset (index 1). Apart from the index and the "2" in both labels, it matches
    /// the first variant exactly.
    /// </summary>
    public class PlaceGraveVase2Variant2Interaction : GraveDecorationInteractionBase
    {
        protected override ulong DecorationInstance { get { return Bootstrap.FuneralVase2; } }
        protected override bool ResolvePearlescentCandle { get { return false; } }
        protected override int DecorationCost { get { return 75; } }
        protected override string DecorationLabel { get { return "Ваза — цвет 2"; } }
        /// <summary>
        /// "Color 2" maps to zero-based preset 1.
        /// </summary>
        protected override int DecorationPresetIndex { get { return 1; } }
        protected override int DecorationReplaceGroup { get { return 3; } }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveVase2Variant2Interaction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            public override string[] GetPath(bool isFemale) { return new string[] { AfterlifeText.Player("Поставить вазу...", "Place a Vase...") }; }
            /// <summary>
            /// Appends the same literal 75 as the first variant. It stays independent of
            /// DecorationCost.
            /// </summary>
            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction) { return AfterlifeText.Player("Цвет 2 (", "Color 2 (") + 75.ToString(System.Globalization.CultureInfo.InvariantCulture) + " §)"; }
            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Same gate as every vase variant: seasonal availability, player-issued only, and
                // a live, non-null grave.
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }
    }

    /// <summary>
    /// Third colour preset (index 2). It shares the object, price, replace group and submenu with
    /// the other vase variants.
    /// </summary>
    public class PlaceGraveVase2Variant3Interaction : GraveDecorationInteractionBase
    {
        protected override ulong DecorationInstance { get { return Bootstrap.FuneralVase2; } }
        protected override bool ResolvePearlescentCandle { get { return false; } }
        protected override int DecorationCost { get { return 75; } }
        protected override string DecorationLabel { get { return "Ваза — цвет 3"; } }
        /// <summary>
        /// "Color 3" maps to preset 2.
        /// </summary>
        protected override int DecorationPresetIndex { get { return 2; } }
        protected override int DecorationReplaceGroup { get { return 3; } }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveVase2Variant3Interaction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            public override string[] GetPath(bool isFemale) { return new string[] { AfterlifeText.Player("Поставить вазу...", "Place a Vase...") }; }
            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction) { return AfterlifeText.Player("Цвет 3 (", "Color 3 (") + 75.ToString(System.Globalization.CultureInfo.InvariantCulture) + " §)"; }
            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }
    }

    /// <summary>
    /// Fourth colour preset (index 3). Only the index and labels differ from its siblings.
    /// </summary>
    public class PlaceGraveVase2Variant4Interaction : GraveDecorationInteractionBase
    {
        protected override ulong DecorationInstance { get { return Bootstrap.FuneralVase2; } }
        protected override bool ResolvePearlescentCandle { get { return false; } }
        protected override int DecorationCost { get { return 75; } }
        protected override string DecorationLabel { get { return "Ваза — цвет 4"; } }
        /// <summary>
        /// "Color 4" maps to preset 3.
        /// </summary>
        protected override int DecorationPresetIndex { get { return 3; } }
        protected override int DecorationReplaceGroup { get { return 3; } }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveVase2Variant4Interaction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            public override string[] GetPath(bool isFemale) { return new string[] { AfterlifeText.Player("Поставить вазу...", "Place a Vase...") }; }
            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction) { return AfterlifeText.Player("Цвет 4 (", "Color 4 (") + 75.ToString(System.Globalization.CultureInfo.InvariantCulture) + " §)"; }
            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }
    }

    /// <summary>
    /// Fifth and last vase preset (index 4), which makes five menu entries under "Place a Vase...".
    /// </summary>
    public class PlaceGraveVase2Variant5Interaction : GraveDecorationInteractionBase
    {
        protected override ulong DecorationInstance { get { return Bootstrap.FuneralVase2; } }
        protected override bool ResolvePearlescentCandle { get { return false; } }
        protected override int DecorationCost { get { return 75; } }
        protected override string DecorationLabel { get { return "Ваза — цвет 5"; } }
        /// <summary>
        /// "Color 5" maps to preset 4, the highest index used by these classes.
        /// </summary>
        protected override int DecorationPresetIndex { get { return 4; } }
        protected override int DecorationReplaceGroup { get { return 3; } }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveVase2Variant5Interaction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            public override string[] GetPath(bool isFemale) { return new string[] { AfterlifeText.Player("Поставить вазу...", "Place a Vase...") }; }
            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction) { return AfterlifeText.Player("Цвет 5 (", "Color 5 (") + 75.ToString(System.Globalization.CultureInfo.InvariantCulture) + " §)"; }
            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }
    }

    /// <summary>
    /// Sim-on-Sim diagnostic entry that only shows a fixed, Russian-language description of the
    /// mod's funeral features.
    /// </summary>
    public class AfterlifeInfo : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // Repeats the Test gate, so a run that arrives after the diagnostics flag was switched
            // off returns false without opening the dialog.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) { return false; }
            // The body is one constant concatenated string, and nothing in it depends on the actor
            // or the target. PauseSimulator keeps game time frozen while the dialog is open.
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife",
                "Belrotix DalveNia — Afterlife 0.1.93\n\n" +
                "Первая безопасная тестовая сборка.\n" +
                "• отслеживает смерть симов;\n" +
                "• определяет достаток семьи;\n" +
                "• выбирает один из трёх гробов ATS3;\n" +
                "• проверяет все 3 пары гробов ATS3 и Coffin Table;\n" +
                "• ищет свободное проходимое место ВНУТРИ комнаты;\n" +
                "• избегает дверей/арок/лестниц/лифтов;\n" +
                "• ставит Coffin Table и выбранный гроб НА НЕГО;\n" +
                "• заменяет закрытый гроб на открытый вариант ТОЙ ЖЕ модели;\n" +
                "• убирает всю тестовую композицию после прощания.\n\n" +
                "0.1.4 уже реагирует на НАСТОЯЩУЮ смерть члена активной семьи:\n" +
                "• штатную смерть EA не отменяет и могилу пока не двигает;\n" +
                "• дома автоматически ставит Coffin Table + закрытый гроб;\n" +
                "• модель выбирает по достатку семьи;\n" +
                "• запускает внутренние 48 сим-часов траура;\n" +
                "• после 48 часов сообщает, что пора устраивать прощание.\n\n" +
                "Важно: состояние траура в 0.1.6 пока не сохраняет траур/церемонию через выход из сохранения — это тест цепочки.\n\n" +
                "В Диагностике есть «Тест: запустить смерть этого сима» — используй только на копии сохранения и в семье минимум из двух симов.",
                ModalDialog.PauseMode.PauseSimulator);
            // Returns true only after the dialog call, which reports the interaction as completed.
            return true;
        }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, AfterlifeInfo>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            /// <summary>
            /// Bootstrap.MenuPath receives the diagnostics submenu name, so all three diagnostic
            /// entries share one path.
            /// </summary>
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath(new string[] { "Диагностика..." }); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Информация"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // With diagnostics off, the entry is hidden rather than greyed out, because no
                // tooltip callback is set.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) { return false; }
                // Player-issued only, on a non-null target Sim.
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Diagnostic that runs the coffin-selection chain for the target Sim's household and reports
    /// every intermediate value, without placing any object.
    /// </summary>
    public class TestCoffinTier : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            // Same diagnostics gate as Test, rechecked at run time.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) { return false; }
            // Test already requires a SimDescription, but it is rechecked here because the target
            // can change between the menu test and this run.
            if (Target == null || Target.SimDescription == null) { return false; }
            Household household = null;
            // Any exception while reading the household is swallowed and leaves household null, so
            // the wealth estimate still runs and receives null.
            try { household = Target.SimDescription.Household; } catch { }
            string explanation;
            // The estimate also returns a human-readable breakdown through explanation, which is
            // reused in both the log and the dialog.
            long wealth = Bootstrap.EstimateHouseholdWealth(household, out explanation);
            // The tier comes from the wealth figure alone. The closed and open coffin ids below
            // are then both looked up from that same tier, so they always belong to one tier.
            int tier = Bootstrap.SelectCoffinTier(wealth);
            ulong closedId = Bootstrap.ClosedCoffinInstance(tier);
            ulong openId = Bootstrap.OpenCoffinInstance(tier);
            // One log line with key=value pairs. Numbers use the invariant culture, and ids use
            // "X16", which gives upper-case hex zero-padded to 16 digits (0x1A becomes
            // 000000000000001A).
            Bootstrap.Log("COFFIN_TIER_TEST simId=" + Target.SimDescription.SimDescriptionId +
                " name=" + Target.FullName +
                " wealth=" + wealth.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " detail=" + explanation +
                " tier=" + tier.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " model=" + Bootstrap.CoffinModelNumber(tier).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " closed=0x" + closedId.ToString("X16") +
                " open=0x" + openId.ToString("X16"));
            // Shows the same values as the log line, plus the tier's display name.
            // CoffinModelNumber is called again rather than stored.
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — выбор гроба",
                "Сим: " + Target.FullName +
                "\nДостаток семьи: §" + wealth.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "\n" + explanation +
                "\n\nУровень: " + Bootstrap.CoffinTierName(tier) +
                "\nМодель ATS3: Coffin #" + Bootstrap.CoffinModelNumber(tier).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "\nClosed: 0x" + closedId.ToString("X16") +
                "\nOpen: 0x" + openId.ToString("X16"),
                ModalDialog.PauseMode.PauseSimulator);
            // Reached only when the Sim has a description. A missing household still gets here
            // with whatever the estimate returned for null.
            return true;
        }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestCoffinTier>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath(new string[] { "Диагностика..." }); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: выбрать гроб по достатку"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) { return false; }
                // Unlike the other diagnostics, it also requires a SimDescription, matching the
                // check at the start of Run.
                return !isAutonomous && target != null && target.SimDescription != null;
            }
        }
    }

    /// <summary>
    /// Diagnostic that asks Bootstrap for a report on the required custom content and shows it,
    /// whichever Sim is targeted.
    /// </summary>
    public class TestRequiredCc : ImmediateInteraction<Sim, Sim>
    {
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) { return false; }
            // The whole report text comes from Bootstrap.ProbeRequiredCc. This method only appends
            // a fixed Russian note below it.
            string report = Bootstrap.ProbeRequiredCc();
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — Funeral Parlor CC",
                report + "\n\nПроверка создаёт объекты вне мира и сразу удаляет их.",
                ModalDialog.PauseMode.PauseSimulator);
            // Returns true once the dialog has been shown, whatever the report says.
            return true;
        }
        public static readonly InteractionDefinition Singleton = new Definition();
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestRequiredCc>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Computer; } }
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath(new string[] { "Диагностика..." }); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return "Тест: проверить Funeral Parlor CC"; }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) { return false; }
                // Needs only a non-null target. The target is not used by Run.
                return !isAutonomous && target != null;
            }
        }
    }
}
