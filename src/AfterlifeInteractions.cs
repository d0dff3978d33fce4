/*
 * Provides the player-facing interactions of an afterlife mod. The interactions cover a family of
 * diagnostic commands that share one dialog, two funeral ceremony steps (stepping away from the
 * speaker's stand and giving a eulogy), a phone call that arranges the ceremony, a base class for
 * buying grave decorations, and weeding near a grave. Each interaction takes its inputs from its
 * definition, actor and target, then passes the real work to static Bootstrap methods and reports
 * the result through logs, dialogs or player-action reports. The ceremony interactions set public
 * flags, StandClear and Speaking, while they run.
 */
using System;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.SimIFace;

namespace ZenneLor
{
    /// <summary>Безопасная диагностика охотника и зимнего баланса (не PASS/FAIL Test runner).</summary>
    public sealed class AfterlifeHunterTestInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Each of the seven singletons is a definition subclass that fixes a Mode from 0 to 6.
        /// That number indexes the menu name list and is passed to the debug report, so the
        /// subclasses and the names must stay in step.
        /// </summary>
        public static readonly InteractionDefinition StatusSingleton = new StatusDefinition();
        public static readonly InteractionDefinition CallSingleton = new CallDefinition();
        public static readonly InteractionDefinition WinSingleton = new WinDefinition();
        public static readonly InteractionDefinition LoseSingleton = new LoseDefinition();
        public static readonly InteractionDefinition StopSingleton = new StopDefinition();
        public static readonly InteractionDefinition WinterSingleton = new WinterDefinition();
        public static readonly InteractionDefinition SpringSingleton = new SpringDefinition();

        /// <summary>
        /// Shared base for the diagnostic commands: icon, submenu path, name lookup and the
        /// availability test are common, and only Mode differs.
        /// </summary>
        public abstract class CommandDefinition : ImmediateInteractionDefinition<Sim, Sim, AfterlifeHunterTestInteraction>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Mode must stay within 0 to 6, because GetInteractionName indexes a seven-entry array
            /// with it and any other value throws.
            /// </summary>
            internal abstract int Mode { get; }
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            /// <summary>
            /// Bootstrap.MenuPath receives both submenu levels, so the seven commands appear
            /// together under one nested diagnostics menu.
            /// </summary>
            public override string[] GetPath(bool isFemale) { return Bootstrap.MenuPath(new string[] { "Диагностика...", "Охотник и зимний визит..." }); }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                // The array position is the Mode value: StatusDefinition (0) gets the first label
                // and SpringDefinition (6) gets the last, so inserting a label shifts every later
                // command's name.
                string[] names = new string[] { "Проверить охотника и зимний повтор", "Тест: вызвать охотника", "Тест: охотник победит", "Тест: охотник не поймает духа", "Тест: отменить вызов", "Тест: зимний повтор сейчас", "Тест: наступление весны" };
                return names[Mode];
            }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback tooltip)
            {
                // When the diagnostics flag is off, every command in the family fails Test and is
                // hidden from the menu.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                // Only player-directed use is allowed, and both sims must belong to the active
                // household, although Run itself uses only Actor.
                return !isAutonomous && actor != null && actor.Household == Household.ActiveHousehold &&
                    target != null && target.Household == Household.ActiveHousehold;
            }
        }
        [DoesntRequireTuning]
        private sealed class StatusDefinition : CommandDefinition { internal override int Mode { get { return 0; } } }
        [DoesntRequireTuning]
        private sealed class CallDefinition : CommandDefinition { internal override int Mode { get { return 1; } } }
        [DoesntRequireTuning]
        private sealed class WinDefinition : CommandDefinition { internal override int Mode { get { return 2; } } }
        [DoesntRequireTuning]
        private sealed class LoseDefinition : CommandDefinition { internal override int Mode { get { return 3; } } }
        [DoesntRequireTuning]
        private sealed class StopDefinition : CommandDefinition { internal override int Mode { get { return 4; } } }
        [DoesntRequireTuning]
        private sealed class WinterDefinition : CommandDefinition { internal override int Mode { get { return 5; } } }
        [DoesntRequireTuning]
        private sealed class SpringDefinition : CommandDefinition { internal override int Mode { get { return 6; } } }

        public override bool Run()
        {
            // Run checks the flag again, so a queued command whose flag has since been turned off
            // returns false without showing anything.
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            // The cast fails only if this interaction was started from a definition outside the
            // CommandDefinition family; it then returns false.
            var def = InteractionDefinition as CommandDefinition;
            if (def == null) return false;
            // AfterlifeHunterDebug receives Actor and the Mode number, and its returned text
            // becomes the dialog body; Target is not passed.
            Bootstrap.ShowAfterlifeDiagnosticDialog("Afterlife — охотник и зимний визит",
                Bootstrap.AfterlifeHunterDebug(Actor, def.Mode));
            return true;
        }
    }
    /// <summary>Короткий шаг вежливого исчезновения из кадра, чтобы следующий оратор мог встать на место.</summary>
    public sealed class CeremonyLeaveStand : Interaction<Sim, GameObject>
    {
        public static readonly InteractionDefinition Singleton = new Definition();
        /// <summary>
        /// Set to true only after the actor has routed clear of the stand. Nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool StandClear;

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, GameObject, CeremonyLeaveStand>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string GetInteractionName(Sim a, GameObject t, InteractionObjectPair p)
            { return AfterlifeText.Player("Освободить место для выступления", "Make Room for the Next Speaker"); }
            /// <summary>
            /// Only null checks are made here, with no autonomy or household filter, unlike the
            /// diagnostic commands.
            /// </summary>
            public override bool Test(Sim a, GameObject t, bool autonomous, ref GreyedOutTooltipCallback tip)
            { return a != null && t != null; }
        }

        public override bool Run()
        {
            // If routing away from the stand fails, the interaction ends with StandClear still
            // false.
            if (Actor == null || Target == null || !Bootstrap.RouteClearOfCeremonyStand(Actor, Target)) return false;
            StandClear = true;
            Bootstrap.FaceCeremonyAudience(Actor);
            while (!Cancelled && Bootstrap.CeremonyKeeperWaitingNearby(Actor)) Simulator.Sleep(10);
            return true;
        }
    }
    /// <summary>Анимированная обязательная речь оратора прощальной церемонии.</summary>
    public sealed class CeremonyEulogy : Interaction<Sim, GameObject>
    {
        public static readonly InteractionDefinition Singleton = new Definition();
        /// <summary>
        /// Set to true only inside the try block. The finally block resets it, so it reads true
        /// only while the speech loop is running.
        /// </summary>
        public bool Speaking;

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, GameObject, CeremonyEulogy>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string GetInteractionName(Sim a, GameObject t, InteractionObjectPair p)
            { return AfterlifeText.Player("Произнести прощальную речь", "Give a Eulogy"); }
            public override bool Test(Sim a, GameObject t, bool autonomous, ref GreyedOutTooltipCallback tip)
            { return a != null && t != null; }
        }

        public override bool Run()
        {
            // Both checks run before StandardEntry, so failing either one returns early with
            // nothing that needs undoing.
            if (!Bootstrap.CeremonyEulogyActive(Actor) || !Bootstrap.RouteToCeremonySpeechPoint(Actor, Target))
                return false;
            // Entry and commodity updates begin before the try block, and the finally block closes
            // both on every exit path.
            StandardEntry(false);
            BeginCommodityUpdates();
            Speaking = true;
            try
            {
                // The speech lasts until the player cancels or Bootstrap reports that this actor's
                // eulogy has ended, and both cases return true.
                while (!Cancelled && Bootstrap.CeremonyEulogyActive(Actor))
                {
                    // A new socializing overlay aimed at the current listener is requested on
                    // every pass. The look-at therefore follows CeremonyEulogyListener if it
                    // changes, about every 10 sleep units.
                    Overlay overlay = new Overlay(ReactionTypes.Socializing, Bootstrap.CeremonyEulogyListener(), Sim.LookAtPriorityForSocializingSim);
                    OverlayInstance instance = new OverlayInstance(overlay, Actor, null);
                    Actor.OverlayComponent.RequestOverlay(instance, true, AwarenessLevel.High);
                    Simulator.Sleep(10);
                }
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            { Bootstrap.LogException("CEREMONY EULOGY", ex); return false; }
            finally
            {
                Speaking = false;
                EndCommodityUpdates(true);
                StandardExit(false, false);
            }
        }
    }
    /// <summary>
    /// Three flags make sure exactly one outcome is reported for each call:
    /// OnCeremonyPhoneCallFinished on a full connected call, otherwise OnCeremonyPhoneCallAborted.
    /// </summary>
    public class ArrangeFuneralCall : Phone.Call
    {
        public static readonly InteractionDefinition Singleton = new Definition();
        private bool mConnected;
        private bool mFinished;
        /// <summary>
        /// Whoever first sees mHandled as false reports the outcome and sets it to true. Run's
        /// finally block and Cleanup both check it, so an abort is reported once, not twice.
        /// </summary>
        private bool mHandled;

        [DoesntRequireTuning]
        public sealed class Definition : CallDefinition<ArrangeFuneralCall>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Funeral; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string GetInteractionName(ref InteractionInstanceParameters parameters)
            { return AfterlifeText.Player("Договориться о прощальной церемонии", "Arrange a Farewell Ceremony"); }
            public override string[] GetPath(bool isFemale) { return new string[] { "Afterlife" }; }
        }

        public override bool Run()
        {
            // All three flags are cleared before the call starts, so the checks after base.Run see
            // only what happened during this call.
            mConnected = false;
            mFinished = false;
            mHandled = false;
            // The start is reported before base.Run, and every path afterwards reports either
            // finished or aborted.
            Bootstrap.OnCeremonyPhoneCallStarted(Actor);
            try
            {
                bool ok = base.Run();
                // Success needs all four conditions. For example, if the player cancels after
                // connecting, mConnected is true but Cancelled makes this return false, and the
                // finally block reports an abort.
                if (!ok || !mConnected || !mFinished || Cancelled) return false;
                mHandled = true;
                Bootstrap.OnCeremonyPhoneCallFinished(Actor);
                return true;
            }
            finally
            {
                // This also covers exceptions thrown from base.Run, which still produce an abort
                // report.
                if (!mHandled)
                {
                    mHandled = true;
                    Bootstrap.OnCeremonyPhoneCallAborted(Actor);
                }
            }
        }
        public override ConversationBehavior OnCallConnected()
        {
            // A connection that arrives after cancellation does not count, so a later success
            // check fails.
            mConnected = !Cancelled;
            Bootstrap.Log("CEREMONY_CALL CONNECTED");
            return ConversationBehavior.Speaking;
        }
        public override void OnCallFinished() { mFinished = true; }
        /// <summary>
        /// Cleanup reports an abort if Run did not mark the call as handled. The mHandled guard
        /// keeps this from repeating a report already made in Run.
        /// </summary>
        public override void Cleanup()
        {
            // base.Cleanup runs inside try so the abort report still happens if it throws.
            try { base.Cleanup(); }
            finally
            {
                if (!mHandled)
                {
                    mHandled = true;
                    Bootstrap.OnCeremonyPhoneCallAborted(Actor);
                }
            }
        }
    }
    /// <summary>Общая реакция на выбранный дизайн могилы: цена и размещение.</summary>
    public abstract class GraveDecorationInteractionBase : ImmediateInteraction<Sim, Urnstone>
    {
        /// <summary>
        /// Subclasses supply the values that Run passes unchanged to
        /// TryPurchaseAndPlaceGraveDecoration.
        /// </summary>
        protected abstract ulong DecorationInstance { get; }
        protected abstract bool ResolvePearlescentCandle { get; }
        protected abstract int DecorationCost { get; }
        protected abstract string DecorationLabel { get; }
        /// <summary>
        /// The defaults -1 and 0 are passed through as they are; subclasses override them only when
        /// they need other values.
        /// </summary>
        protected virtual int DecorationPresetIndex { get { return -1; } }
        protected virtual int DecorationReplaceGroup { get { return 0; } }
        public override bool Run()
        {
            string reason;
            Bootstrap.Log("GRAVE_DECOR RUN_START label=" + DecorationLabel +
                " actor=" + (Actor != null ? Actor.ObjectId.ToString() : "null") +
                " grave=" + (Target != null ? Target.ObjectId.ToString() : "null"));
            // Purchase and placement happen in a single Bootstrap call, and reason receives its
            // detail text for both the report and the log.
            bool ok = Bootstrap.TryPurchaseAndPlaceGraveDecoration(
                Actor, Target, DecorationInstance, ResolvePearlescentCandle, DecorationCost, DecorationLabel, DecorationPresetIndex, DecorationReplaceGroup, out reason);
            // A failure inside the report is swallowed, so it cannot change ok or skip the
            // end-of-run log.
            try
            {
                // The last argument is a fallback message about space around the grave, given
                // alongside the reason returned by the purchase call.
                Bootstrap.ReportAfterlifePlayerAction(
                    AfterlifeText.Detail("Уход за могилой", "Grave care"), ok, reason,
                    AfterlifeText.Detail(
                        "Не удалось поставить украшение. Проверьте свободное место у могилы.",
                        "Could not place the decoration. Check that there is space around the grave."));
            }
            catch { }
            Bootstrap.Log("GRAVE_DECOR RUN_END label=" + DecorationLabel + " ok=" + (ok ? "1" : "0") + " detail=" + reason);
            return ok;
        }
    }
    /// <summary>Подход к сорняку того же могильного меню и проигрывание обычной анимации прополки.</summary>
    public class CleanGraveWeedPairInteraction : Interaction<Sim, Weeds>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Weeds, CleanGraveWeedPairInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Trait; } }
            public override string GetInteractionName(Sim actor, Weeds target, InteractionObjectPair interaction)
            { return AfterlifeText.Player("Прополоть у могилы", "Weed Around the Grave"); }
            /// <summary>
            /// Only player-directed weeding on a weed that has not been destroyed is offered.
            /// </summary>
            public override bool Test(Sim actor, Weeds target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            { return !isAutonomous && actor != null && target != null && !target.HasBeenDestroyed; }
        }

        public override bool Run()
        {
            // These flags record which setup steps have run, so the finally block undoes only
            // those and does not repeat steps already closed on the normal path.
            bool entered = false, commodityUpdatesBegan = false, loopCompleted = false, weedCleared = false;
            string clearReason = "";
            try
            {
                Bootstrap.Log("GRAVE_CARE WEED_ANIM BEGIN target=" + (Target == null ? "null" : Target.ObjectId.ToString()));
                // If routing or the in-use check fails, the method returns before StandardEntry,
                // so nothing needs undoing.
                if (!Plant.DoPlantRouteAndCheckInUse(Actor, Target))
                {
                    Bootstrap.Log("GRAVE_CARE WEED_ANIM ROUTE_FAIL");
                    return false;
                }
                StandardEntry();
                entered = true;
                BeginCommodityUpdates(); commodityUpdatesBegan = true;
                EnterStateMachine("plantMedium", "Enter Standing", "x");
                AnimateSim("Loop Weed");
                // The weeding animation loops for Weeds.Weed.kSimMinutesToWeed, and loopCompleted
                // keeps the loop's result.
                loopCompleted = DoTimedLoop(Weeds.Weed.kSimMinutesToWeed);
                AnimateSim("Exit Standing");
                Bootstrap.Log("GRAVE_CARE WEED_ANIM LOOP_END result=" + (loopCompleted ? "1" : "0"));
                // The clearing attempt runs even when the loop did not complete, and clearReason
                // holds any failure detail.
                weedCleared = Bootstrap.CleanGraveWeedPairFromWeed(Actor, Target, out clearReason);
                // On the normal path, commodity updates end with true and the flags are cleared,
                // so the finally block skips its own cleanup with false.
                if (commodityUpdatesBegan) { EndCommodityUpdates(true); commodityUpdatesBegan = false; }
                if (entered) { StandardExit(); entered = false; }
                // The player is notified only when clearing failed and Bootstrap gave a reason. A
                // silent failure with an empty reason is only reflected in the return value.
                if (!weedCleared && !string.IsNullOrEmpty(clearReason))
                    Bootstrap.ReportAfterlifePlayerAction(
                        AfterlifeText.Detail("Уход за могилой", "Grave care"), false, clearReason,
                        AfterlifeText.Detail("Не удалось убрать сорняки. Проверьте, свободен ли подход к могиле.",
                            "Could not clear the weeds. Check that the grave is accessible."));
                // Success needs both the full animation loop and a cleared weed.
                return loopCompleted && weedCleared;
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { Bootstrap.LogException("GRAVE_CARE NATIVE_WEED_ANIM", ex); return false; }
            finally
            {
                // These steps run only after an exception or early exit left a step open, and each
                // is wrapped so one failure does not stop the other.
                if (commodityUpdatesBegan) { try { EndCommodityUpdates(false); } catch { } }
                if (entered) { try { StandardExit(); } catch { } }
            }
        }
    }
}
