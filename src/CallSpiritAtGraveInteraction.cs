/*
 * Defines a player menu entry on an urnstone that plugs grave-talk settings into
 * GraveMemoryTalkInteractionBase. It supplies a memory label, a start clip name, a follow-up clip
 * name and a speech balloon icon name. Its nested Definition supplies the menu name, the icons and
 * the availability test, and the static Singleton is the instance handed to the game.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Situations;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public class CallSpiritAtGraveInteraction : GraveMemoryTalkInteractionBase
    {
        /// <summary>
        /// Marks the definition as needing no tuning resource.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition
            : InteractionDefinition<Sim, Urnstone, CallSpiritAtGraveInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// The trait icon, the menu path icon and the Trait visual type together make the entry
            /// show with the spirit icon in trait style; the same trio repeats in the other grave
            /// interactions.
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

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Позвать дух", "Call to the Spirit");
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return false;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        protected override string MemoryLabel
        {
            get { return "Позвать дух"; }
        }

        protected override string TalkAnimation
        {
            // Clip name for the opening crying reaction; FollowupTalkAnimation names the looping
            // clip that comes after it.
            get { return "a_react_cry_start"; }
        }

        protected override string FollowupTalkAnimation
        {
            get { return "a_react_cry_loop"; }
        }

        protected override string SpeechBalloonIcon
        {
            get { return "balloon_ghost"; }
        }

        public override bool Run()
        {
            return false;
        }
    }
}
