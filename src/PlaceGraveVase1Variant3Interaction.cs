/*
 * Defines the player-only immediate Urnstone menu choice for the first vase model in its third
 * color, priced at 75 §. Its overrides pass Bootstrap.FuneralVase1, preset 2, replace group 3 and
 * no pearlescent-candle handling to GraveDecorationInteractionBase. The nested Definition places
 * the entry in the vase submenu and gates it on the decoration season.
 */
using System;
using System.Globalization;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;

namespace ZenneLor
{
    public class PlaceGraveVase1Variant3Interaction : GraveDecorationInteractionBase
    {
        protected override ulong DecorationInstance => Bootstrap.FuneralVase1;

        protected override bool ResolvePearlescentCandle => false;

        protected override int DecorationCost => 75;

        protected override string DecorationLabel => "Ваза №1 — цвет 3";

        /// <summary>
        /// Index 2 under zero-based counting, shown to the player as "Color 3".
        /// </summary>
        protected override int DecorationPresetIndex => 2;

        protected override int DecorationReplaceGroup => 3;

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, PlaceGraveVase1Variant3Interaction>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            public Sims3.SimIFace.ResourceKey GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            public Sims3.SimIFace.ResourceKey GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType => InteractionVisualTypes.Push;

            public override string[] GetPath(bool isFemale)
            {
                // Two menu levels, "Place a Vase..." and then "Vase #1...". Every Vase #1 variant
                // returns the same two strings, each given to AfterlifeText.Player as a Russian
                // and English pair, so all of them share this path.
                return new string[] { AfterlifeText.Player("Поставить вазу...", "Place a Vase..."), AfterlifeText.Player("Ваза №1...", "Vase #1...") };
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Цвет 3 (", "Color 3 (") + 75.ToString(CultureInfo.InvariantCulture) + " §)";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref Sims3.SimIFace.GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Because isAutonomous must be false, Sims never choose this on their own.
                // Bootstrap's season gate is checked before the null and destroyed checks.
                return Bootstrap.IsGraveDecorationSeasonAvailable() && !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed;
            }
        }
    }
}
