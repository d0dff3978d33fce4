/*
 * Defines three player menu entries on an urnstone that place a decoration through
 * GraveDecorationInteractionBase: a candle and two colour variants of a wreath. Each class only
 * supplies the values that the base reads. These are the object instance to place, whether to
 * resolve the pearlescent candle, the price, a label, a preset index where needed, and a replace
 * group number. The candle price comes from Bootstrap.GraveDecorCandleCost, while each wreath
 * hard-codes 150 in two places. All three Definitions share one Test: the Bootstrap season check,
 * a player request, and a grave that still exists. Unlike the diagnostics entries, none of them
 * reads the diagnostics flag.
 */
using System.Globalization;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public class PlaceGraveCandleInteraction : GraveDecorationInteractionBase
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveCandleInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                // The price in the name reads the same Bootstrap.GraveDecorCandleCost that
                // DecorationCost returns, so the menu and the reported cost stay equal.
                // InvariantCulture keeps the digits free of locale formatting; with the English
                // form, a cost of 150 would give "Place a Candle (150 §)".
                return AfterlifeText.Player(
                    "Поставить свечу (",
                    "Place a Candle ("
                ) + Bootstrap.GraveDecorCandleCost.ToString(CultureInfo.InvariantCulture) + " §)";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // The season check runs first; the remaining checks reject autonomous use, null
                // arguments and a destroyed urnstone.
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// The candle reports instance 0 with ResolvePearlescentCandle set to true, while the
        /// wreaths give Bootstrap.FuneralWreath and false. The candle does not override
        /// DecorationPresetIndex, so it keeps whatever the base class supplies.
        /// </summary>
        protected override ulong DecorationInstance { get { return 0; } }
        protected override bool ResolvePearlescentCandle { get { return true; } }
        protected override int DecorationCost { get { return Bootstrap.GraveDecorCandleCost; } }
        protected override string DecorationLabel { get { return "Свеча «Жемчужина»"; } }
        /// <summary>
        /// Replace group 1 is used by the candle alone; both wreath variants use group 2.
        /// </summary>
        protected override int DecorationReplaceGroup { get { return 1; } }
    }

    public class PlaceGraveWreathVariant1Interaction : GraveDecorationInteractionBase
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveWreathVariant1Interaction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                // The wreath entries sit under a "Lay a Wreath..." submenu that is built directly,
                // not through Bootstrap.MenuPath, so it is separate from the diagnostics path.
                return new string[] { AfterlifeText.Player("Положить венок...", "Lay a Wreath...") };
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                // This 150 is separate from the 150 in DecorationCost. A price change means
                // editing both, or the menu and the cost will differ.
                return AfterlifeText.Player("Цвет 1 (", "Color 1 (") + 150.ToString(CultureInfo.InvariantCulture) + " §)";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        protected override ulong DecorationInstance { get { return Bootstrap.FuneralWreath; } }
        protected override bool ResolvePearlescentCandle { get { return false; } }
        protected override int DecorationCost { get { return 150; } }
        protected override string DecorationLabel { get { return "Венок — цвет 1"; } }
        /// <summary>
        /// Apart from the label and menu name, preset index 0 is the only difference from the
        /// second variant, which uses 1.
        /// </summary>
        protected override int DecorationPresetIndex { get { return 0; } }
        protected override int DecorationReplaceGroup { get { return 2; } }
    }

    public class PlaceGraveWreathVariant2Interaction : GraveDecorationInteractionBase
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveWreathVariant2Interaction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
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
                return new string[] { AfterlifeText.Player("Положить венок...", "Lay a Wreath...") };
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Цвет 2 (", "Color 2 (") + 150.ToString(CultureInfo.InvariantCulture) + " §)";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        protected override ulong DecorationInstance { get { return Bootstrap.FuneralWreath; } }
        protected override bool ResolvePearlescentCandle { get { return false; } }
        protected override int DecorationCost { get { return 150; } }
        protected override string DecorationLabel { get { return "Венок — цвет 2"; } }
        protected override int DecorationPresetIndex { get { return 1; } }
        protected override int DecorationReplaceGroup { get { return 2; } }
    }
}
