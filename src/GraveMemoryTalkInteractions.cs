/*
 * Two player grave interactions, "remember" and "talk about the family", that differ only in the
 * strings their subclasses supply. The shared base hands the label, two animation names and a
 * balloon icon to Bootstrap.RunGraveMemoryTalk. It then reports the outcome as a player action,
 * with a path-blocked message used as failure text. CanUse gates both menu entries the same way.
 */
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;

namespace ZenneLor
{
    /// <summary>
    /// Subclasses provide only the four strings; running and reporting happen in Run.
    /// </summary>
    public abstract class GraveMemoryTalkInteractionBase
        : Interaction<Sim, Urnstone>
    {
        protected abstract string MemoryLabel { get; }
        protected abstract string TalkAnimation { get; }
        protected abstract string FollowupTalkAnimation { get; }
        protected abstract string SpeechBalloonIcon { get; }

        public override bool Run()
        {
            string outcome;
            // The talk runs before any reporting. Bootstrap sets the outcome text, and the return
            // value becomes the interaction's result.
            bool success = Bootstrap.RunGraveMemoryTalk(Actor, Target, MemoryLabel,
                TalkAnimation, FollowupTalkAnimation, SpeechBalloonIcon, out outcome);
            // Exceptions from reporting are swallowed, so a reporting failure cannot change the
            // returned success.
            try
            {
                Bootstrap.ReportAfterlifePlayerAction(
                    AfterlifeText.Detail("Воспоминания у могилы", "Memories at the grave"),
                    success, outcome,
                    AfterlifeText.Detail(
                        "Не удалось подойти к могиле. Проверьте, свободен ли проход.",
                        "Could not reach the grave. Check that the path is clear."));
            }
            catch { }
            return success;
        }

        /// <summary>
        /// Allows only a living, player-directed sim at an intact grave that holds a dead sim's
        /// description. An exception while reading IsDead is ignored and treated as "alive". An
        /// exception while reading the description rejects the grave.
        /// </summary>
        internal static bool CanUse(Sim actor, Urnstone target, bool isAutonomous)
        {
            if (isAutonomous || actor == null || target == null
                || target.HasBeenDestroyed || actor.SimDescription == null)
                return false;
            try
            {
                if (actor.SimDescription.IsDead) return false;
            }
            catch { }
            try { return target.DeadSimsDescription != null; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Crying start and loop animations with a tombstone balloon.
    /// </summary>
    public class RememberAtGraveInteraction : GraveMemoryTalkInteractionBase
    {
        [DoesntRequireTuning]
        private sealed class Definition
            : InteractionDefinition<Sim, Urnstone, RememberAtGraveInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType
            { get { return InteractionVisualTypes.SupernaturalGenerated; } }

            public override string GetInteractionName(Sim actor, Urnstone target,
                InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Вспомнить", "Remember");
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous,
                ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return GraveMemoryTalkInteractionBase.CanUse(
                    actor, target, isAutonomous);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        /// <summary>
        /// The label is always this fixed string, whereas the menu name goes through
        /// AfterlifeText.Player.
        /// </summary>
        protected override string MemoryLabel { get { return "Вспомнить"; } }
        protected override string TalkAnimation
        { get { return "a_react_cry_start"; } }
        protected override string FollowupTalkAnimation
        { get { return "a_react_cry_loop"; } }
        protected override string SpeechBalloonIcon
        { get { return "balloon_tombstone"; } }
    }

    /// <summary>
    /// A talking animation followed by a look-down idle, with a house balloon.
    /// </summary>
    public class TellFamilyAtGraveInteraction : GraveMemoryTalkInteractionBase
    {
        [DoesntRequireTuning]
        private sealed class Definition
            : InteractionDefinition<Sim, Urnstone, TellFamilyAtGraveInteraction>,
              IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType
            { get { return InteractionVisualTypes.SupernaturalGenerated; } }

            public override string GetInteractionName(Sim actor, Urnstone target,
                InteractionObjectPair interaction)
            {
                return AfterlifeText.Player(
                    "Рассказать о семье", "Talk About the Family");
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous,
                ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return GraveMemoryTalkInteractionBase.CanUse(
                    actor, target, isAutonomous);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        /// <summary>
        /// Like the other subclass, a fixed label independent of the localized menu name.
        /// </summary>
        protected override string MemoryLabel { get { return "Рассказать о семье"; } }
        protected override string TalkAnimation
        { get { return "a_soc_talkTalk_gen_e_x"; } }
        protected override string FollowupTalkAnimation
        { get { return "a_idle_neutral_look_down_x"; } }
        protected override string SpeechBalloonIcon { get { return "balloon_house"; } }
    }
}
