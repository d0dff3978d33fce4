/*
 * Defines a player "Say Goodbye" entry on an urnstone that runs the grave-talk behaviour of
 * GraveMemoryTalkInteractionBase with its own settings. These are a memory label, a talking clip,
 * a looking-down idle as the follow-up, and an urn speech balloon. It does not override Run, so
 * the base class carries out the interaction, and availability is decided by the inherited CanUse.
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
    public class SayGoodbyeAtGraveInteraction : GraveMemoryTalkInteractionBase
    {
        [DoesntRequireTuningAttribute]
        private sealed class Definition
            : InteractionDefinition<Sim, Urnstone, SayGoodbyeAtGraveInteraction>,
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
                return AfterlifeText.Player("Попрощаться", "Say Goodbye");
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Passes isAutonomous through to CanUse, so whether autonomy may pick this entry
                // depends on that shared check.
                return CanUse(actor, target, isAutonomous);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        protected override string MemoryLabel
        {
            // MemoryLabel holds only the Russian text, while the menu name passes both a Russian
            // and an English form to AfterlifeText.Player.
            get { return "Попрощаться"; }
        }

        protected override string TalkAnimation
        {
            get { return "a_soc_talkTalk_gen_e_x"; }
        }

        protected override string FollowupTalkAnimation
        {
            get { return "a_idle_neutral_look_down_x"; }
        }

        protected override string SpeechBalloonIcon
        {
            get { return "balloon_urn"; }
        }
    }
}
