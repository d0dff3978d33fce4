/*
 * Provides player-only pie-menu entries that start or stop a funeral-clothing preview on a target
 * Sim. Eight definitions carry group numbers 0–7, and a Stop definition carries -1. Run rechecks
 * the target, stops the preview for a negative group, and otherwise calls
 * Bootstrap.PreviewFuneralClothing. When that call fails, Run shows Bootstrap's text, or a
 * fallback message after an exception, in a dialog that pauses the simulator. Test shows Stop only
 * while Bootstrap.HasFuneralClothingPreview reports an active preview.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;
using System;

namespace ZenneLor
{
    public sealed class FuneralClothingPreview : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The order follows the group numbers 0 through 7, with Stop last.
        /// </summary>
        internal static readonly InteractionDefinition[] Definitions = new InteractionDefinition[]
        {
            new TeenFemale(), new TeenMale(), new YoungFemale(), new YoungMale(),
            new AdultFemale(), new AdultMale(), new ElderFemale(), new ElderMale(),
            new Stop()
        };

        public override bool Run()
        {
            // Repeats the target check that Test made, now at run time; if it fails, Run returns
            // false and no dialog is shown.
            if (!Bootstrap.CanPreviewFuneralClothing(Target)) return false;
            Definition definition = InteractionDefinition as Definition;
            if (definition == null) return false;
            // Any negative group, in practice Stop's -1, ends the preview with the reason
            // "player". This branch returns true without checking whether anything stopped.
            if (definition.Group < 0)
            {
                Bootstrap.StopFuneralClothingPreview("player");
                return true;
            }

            string text;
            bool ok;
            try
            {
                // Bootstrap fills text through the out parameter. The text is only used for the
                // failure dialog below.
                ok = Bootstrap.PreviewFuneralClothing(Target, definition.Group, out text);
            }
            catch (ResetException)
            {
                // A ResetException passes through untouched. Only other exceptions are caught
                // below.
                throw;
            }
            catch (Exception exception)
            {
                Bootstrap.LogException("FUNERAL_CLOTHES PREVIEW", exception);
                // Replaces the text, which the failed call may not have set, so the dialog always
                // has a message.
                text = "Не удалось подготовить примерку. Проверьте сохранённую сцену и выбранную одежду.";
                ok = false;
            }

            // A successful preview shows no dialog, and the result alone is returned.
            if (!ok)
            {
                Bootstrap.ShowAfterlifeDiagnosticDialog(
                    "Примерка одежды для прощания",
                    text,
                    ModalDialog.PauseMode.PauseSimulator);
            }
            return ok;
        }

        private class Definition : ImmediateInteractionDefinition<Sim, Sim, FuneralClothingPreview>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            internal readonly int Group;
            internal readonly string Label;
            internal Definition(int group, string label)
            {
                this.Group = group; this.Label = label;
            }

            public override string[] GetPath(bool female)
            {
                // Every entry shares this two-level path, so the entries are told apart only by
                // Label.
                return Bootstrap.MenuPath("Диагностика...", "Примерка одежды умерших...");
            }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return Label;
            }
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tip)
            {
                // Group entries need only a player and a valid target. Stop (Group -1) also needs
                // an active preview, so it stays hidden until one exists.
                return !autonomous && Bootstrap.CanPreviewFuneralClothing(target)
                    && (Group >= 0 || Bootstrap.HasFuneralClothingPreview());
            }
            public ResourceKey GetTraitIcon(Sim actor, GameObject target){return AfterlifeMenuIcons.Funeral;}
            public ResourceKey GetPathIcon(Sim actor, GameObject target){return AfterlifeMenuIcons.Funeral;}
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Pie; } }
        }

        /// <summary>
        /// By their class names, even numbers are female and odd numbers are male, across the teen,
        /// young, adult and elder stages: 0/1 teen, 2/3 young, 4/5 adult, 6/7 elder.
        /// </summary>
        [DoesntRequireTuning] private sealed class TeenFemale : Definition {
            internal TeenFemale() : base(0, "Девушка-подросток") {}}
        [DoesntRequireTuning] private sealed class TeenMale : Definition {
            internal TeenMale() : base(1, "Юноша-подросток") {}}
        [DoesntRequireTuning] private sealed class YoungFemale : Definition {
            internal YoungFemale() : base(2, "Молодая женщина") {}}
        [DoesntRequireTuning] private sealed class YoungMale : Definition {
            internal YoungMale() : base(3, "Молодой мужчина") {}}
        [DoesntRequireTuning] private sealed class AdultFemale : Definition {
            internal AdultFemale() : base(4, "Взрослая женщина") {}}
        [DoesntRequireTuning] private sealed class AdultMale : Definition {
            internal AdultMale() : base(5, "Взрослый мужчина") {}}
        [DoesntRequireTuning] private sealed class ElderFemale : Definition {
            internal ElderFemale() : base(6, "Пожилая женщина") {}}
        [DoesntRequireTuning] private sealed class ElderMale : Definition {
            internal ElderMale() : base(7, "Пожилой мужчина") {}}
        /// <summary>
        /// -1 is the value that the Group &lt; 0 branch in Run treats as a stop request.
        /// </summary>
        [DoesntRequireTuning] private sealed class Stop : Definition {
            internal Stop() : base(-1, "Закончить примерку") {}}
    }
}
