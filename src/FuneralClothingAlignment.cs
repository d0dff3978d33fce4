/*
 * Provides player-only pie-menu commands for adjusting, saving, restoring and listing the
 * funeral-clothing fit of a group, aimed at a target Sim. Each entry is a Definition subclass with
 * a fixed command number and label. Run passes the target and the number to
 * Bootstrap.ExecuteFuneralAlignment. GetPath uses the same number to choose the submenu, and Test
 * asks Bootstrap.CanAlignFuneralClothing whether that command is currently offered. The whole menu
 * is driven by the number: every behaviour difference between entries lives in Bootstrap, keyed by
 * it.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using System;

namespace ZenneLor
{
    public sealed class FuneralClothingAlignment : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Holds 25 entries, one per command number. The numbers run 3 to 5 and then 7 to 28, and
        /// no definition carries 6.
        /// </summary>
        internal static readonly InteractionDefinition[] Definitions = new InteractionDefinition[]
        {
            new D3(), new D4(), new D5(), new D7(), new D8(), new D9(),
            new D10(), new D11(), new D12(), new D13(), new D14(), new D15(),
            new D16(), new D17(), new D18(), new D19(), new D20(), new D21(),
            new D22(), new D23(), new D24(), new D25(), new D26(), new D27(),
            new D28()
        };

        public override bool Run()
        {
            // The as-cast yields null when the running definition is not one of this class's, and
            // Run then reports failure.
            Definition definition = InteractionDefinition as Definition;
            if (definition == null) return false;
            // A ResetException is let through unchanged. Any other exception is logged under a
            // fixed tag and becomes a false result, so a failing command does not escape Run.
            try
            {
                return Bootstrap.ExecuteFuneralAlignment(Target, definition.Command);
            }
            catch (ResetException) { throw; }
            catch (Exception exception)
            {
                Bootstrap.LogException("FUNERAL_GROUP_ALIGNMENT COMMAND", exception);
                return false;
            }
        }

        private class Definition : ImmediateInteractionDefinition<Sim, Sim, FuneralClothingAlignment>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Command chooses both the Bootstrap operation and the submenu. Label is not shown
            /// directly but is handed to Bootstrap together with Command to build the visible name.
            /// </summary>
            internal readonly int Command; internal readonly string Label;
            internal Definition(int command, string label)
            {
                this.Command = command; this.Label = label;
            }
            public override string[] GetPath(bool female)
            {
                const string group = "Подгонка текущей группы…";
                // The ranges do not overlap, so the order of these checks does not change the
                // result. For example, command 26 falls in 25–27 and gets the five-level path
                // ending in the movement-step submenu. Command 23 falls in 22–24 and ends in the
                // rotation-step submenu.
                if (Command == 8 || (Command >= 25 && Command <= 27))
                    return Bootstrap.MenuPath("Диагностика...", "Примерка одежды умерших...", group, "Перемещение…", "Шаг перемещения…");
                if (Command == 9 || (Command >= 22 && Command <= 24))
                    return Bootstrap.MenuPath("Диагностика...", "Примерка одежды умерших...", group, "Повороты и наклоны…", "Шаг поворота…");
                // Commands 10–15 (axis moves) sit one level above the movement-step submenu that
                // holds their step sizes.
                if (Command >= 10 && Command <= 15)
                    return Bootstrap.MenuPath("Диагностика...", "Примерка одежды умерших...", group, "Перемещение…");
                // Commands 16–21 (tilts and turns) sit one level above the rotation-step submenu.
                if (Command >= 16 && Command <= 21)
                    return Bootstrap.MenuPath("Диагностика...", "Примерка одежды умерших...", group, "Повороты и наклоны…");
                // Commands 3, 4, 5, 7 and 28 match no range and appear directly in the group
                // submenu.
                return Bootstrap.MenuPath("Диагностика...", "Примерка одежды умерших...", group);
            }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                // The visible name is whatever Bootstrap returns for the command and label pair,
                // so it may differ from Label itself.
                return Bootstrap.FuneralAlignmentName(Command, Label);
            }
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback tip)
            {
                // Never offered to autonomy. Availability is decided per command, so entries of
                // the same menu can appear or hide independently.
                return !autonomous && Bootstrap.CanAlignFuneralClothing(target, Command);
            }
            public ResourceKey GetTraitIcon(Sim actor, GameObject target){return AfterlifeMenuIcons.Funeral;}
            public ResourceKey GetPathIcon(Sim actor, GameObject target){return AfterlifeMenuIcons.Funeral;}
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Pie; } }
        }

        /// <summary>
        /// Each subclass only fixes one command number and label. The attribute marks the
        /// definition as not needing tuning data.
        /// </summary>
        [DoesntRequireTuning] private sealed class D3 : Definition{internal D3() : base(3, "Показать текущую подгонку") {}}
        [DoesntRequireTuning] private sealed class D4 : Definition{internal D4() : base(4, "Сохранить подгонку группы") {}}
        [DoesntRequireTuning] private sealed class D5 : Definition{internal D5() : base(5, "Вернуть сохранённую подгонку") {}}
        [DoesntRequireTuning] private sealed class D7 : Definition{internal D7() : base(7, "Начать с общего эталона") {}}
        /// <summary>
        /// D8 and D9 share the same label but differ by number. GetPath places D8 in the
        /// movement-step submenu and D9 in the rotation-step submenu.
        /// </summary>
        [DoesntRequireTuning] private sealed class D8 : Definition{internal D8() : base(8, "Другой шаг…") {}}
        [DoesntRequireTuning] private sealed class D9 : Definition{internal D9() : base(9, "Другой шаг…") {}}
        /// <summary>
        /// Commands 10–15 come in opposite pairs per axis: 10/11 for X, 12/13 for Y, 14/15 for Z.
        /// </summary>
        [DoesntRequireTuning] private sealed class D10 : Definition{internal D10() : base(10, "X: вправо") {}}
        [DoesntRequireTuning] private sealed class D11 : Definition{internal D11() : base(11, "X: влево") {}}
        [DoesntRequireTuning] private sealed class D12 : Definition{internal D12() : base(12, "Y: поднять") {}}
        [DoesntRequireTuning] private sealed class D13 : Definition{internal D13() : base(13, "Y: опустить") {}}
        [DoesntRequireTuning] private sealed class D14 : Definition{internal D14() : base(14, "Z: вперёд") {}}
        [DoesntRequireTuning] private sealed class D15 : Definition{internal D15() : base(15, "Z: назад") {}}
        /// <summary>
        /// Commands 16–21 likewise pair plus and minus per axis: 16/17, 18/19, 20/21.
        /// </summary>
        [DoesntRequireTuning] private sealed class D16 : Definition{internal D16() : base(16, "Наклон X: +") {}}
        [DoesntRequireTuning] private sealed class D17 : Definition{internal D17() : base(17, "Наклон X: −") {}}
        [DoesntRequireTuning] private sealed class D18 : Definition{internal D18() : base(18, "Поворот Y: +") {}}
        [DoesntRequireTuning] private sealed class D19 : Definition{internal D19() : base(19, "Поворот Y: −") {}}
        [DoesntRequireTuning] private sealed class D20 : Definition{internal D20() : base(20, "Наклон Z: +") {}}
        [DoesntRequireTuning] private sealed class D21 : Definition{internal D21() : base(21, "Наклон Z: −") {}}
        /// <summary>
        /// Commands 22–24 are the rotation step sizes listed in the rotation-step submenu.
        /// </summary>
        [DoesntRequireTuning] private sealed class D22 : Definition{internal D22() : base(22, "1°") {}}
        [DoesntRequireTuning] private sealed class D23 : Definition{internal D23() : base(23, "5°") {}}
        [DoesntRequireTuning] private sealed class D24 : Definition{internal D24() : base(24, "90°") {}}
        /// <summary>
        /// Commands 25–27 are the movement step sizes listed in the movement-step submenu.
        /// </summary>
        [DoesntRequireTuning] private sealed class D25 : Definition{internal D25() : base(25, "1 см") {}}
        [DoesntRequireTuning] private sealed class D26 : Definition{internal D26() : base(26, "5 см") {}}
        [DoesntRequireTuning] private sealed class D27 : Definition{internal D27() : base(27, "90 см") {}}
        /// <summary>
        /// Command 28 matches no range in GetPath and so stays at group level with 3, 4, 5 and 7.
        /// </summary>
        [DoesntRequireTuning] private sealed class D28 : Definition{internal D28() : base(28, "Показать все сохранённые группы") {}}
    }
}
