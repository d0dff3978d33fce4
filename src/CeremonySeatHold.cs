/*
 * Runs a player-ordered ceremony attendance: the sim changes outfit, travels to the ceremony lot,
 * waits for a seating turn, sits on the target object and stays there in a looping hold. Every
 * stage rechecks Bootstrap.CanQueueCeremonySeatHold and stops when it turns false, reporting
 * failures back to Bootstrap. Run's finally block and Cleanup both call RestoreProtectedNeeds,
 * which empties its list before working, so decay is restored once however many times it is
 * called. Two diagnostic immediate interactions, available only while
 * Bootstrap.AfterlifeDiagnosticsEnabled is set, start a test death or a townie burial and show the
 * result in a dialog.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.InteractionsShared;
using Sims3.Gameplay.Interfaces;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// The public read-only properties expose attendance progress to other code. The phase string
    /// is also written into exception logs.
    /// </summary>
    [Persistable]
    public sealed class CeremonySeatHold : Interaction<Sim, GameObject>
    {
        /// <summary>
        /// Run sets this true before its first gate check and clears it only once that check
        /// passes, so it reads false only while a Run is past the gate and has not yet reached its
        /// finally block.
        /// </summary>
        private bool mAttendanceFinished;
        /// <summary>
        /// Moves through queued, dress-before-travel, travel, bench-wait, bench-entry, seated and
        /// finished; the bench-entry and seated pair can repeat from LoopDel.
        /// </summary>
        private string mAttendancePhase = "queued";
        private bool mAttendanceStarted;
        /// <summary>
        /// Only stored and returned here; other code sets and reads it.
        /// </summary>
        private long mAttendanceQueuedAtTicks;
        /// <summary>
        /// Commodities whose decay RestoreProtectedNeeds restores; the list is replaced with an
        /// empty one on each restore.
        /// </summary>
        private List<CommodityKind> mProtectedNeeds = new List<CommodityKind>();

        public bool AttendanceFinished
        {
            get { return mAttendanceFinished; }
        }

        /// <summary>
        /// Marks the attendance finished without stopping Run; the sim keeps its seat until Run
        /// exits.
        /// </summary>
        public void RetireForSpeech()
        {
            mAttendanceFinished = true;
        }

        public bool AttendanceStarted
        {
            get { return mAttendanceStarted; }
        }

        public long AttendanceQueuedAtTicks
        {
            get { return mAttendanceQueuedAtTicks; }
            set { mAttendanceQueuedAtTicks = value; }
        }

        public string AttendancePhase
        {
            get { return mAttendancePhase; }
        }

        /// <summary>
        /// The list is swapped for a new one before restoring, so a second call, such as Cleanup
        /// after Run's finally, has nothing left to restore. A null list only resets the field and
        /// returns without the refresh call. Each RestoreDecay failure is swallowed so one kind
        /// cannot block the rest, and the refresh runs even for a destroyed actor.
        /// </summary>
        private void RestoreProtectedNeeds()
        {
            if (mProtectedNeeds == null)
            {
                mProtectedNeeds = new List<CommodityKind>();
                return;
            }

            List<CommodityKind> needs = mProtectedNeeds;
            mProtectedNeeds = new List<CommodityKind>();
            if (Actor != null && !Actor.HasBeenDestroyed && Actor.Motives != null)
            {
                foreach (CommodityKind kind in needs)
                {
                    try { Actor.Motives.RestoreDecay(kind); }
                    catch { }
                }
            }

            Bootstrap.RefreshHeldCeremonyNeeds(Actor);
        }

        internal void ReleaseLegacyProtectedNeeds()
        {
            RestoreProtectedNeeds();
        }

        /// <summary>
        /// The finally ensures base.Cleanup runs even when restoring needs throws.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                RestoreProtectedNeeds();
            }
            finally
            {
                base.Cleanup();
            }
        }

        public override bool Run()
        {
            // Finished is set true together with started, so a failed first gate check leaves the
            // interaction reading as already finished.
            mAttendanceStarted = true;
            mAttendanceFinished = true;
            if (!Bootstrap.CanQueueCeremonySeatHold(Actor, Target)) return false;
            mAttendanceFinished = false;
            Bootstrap.Log("CEREMONY_OWNER START simId="
                + Actor.SimDescription.SimDescriptionId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            bool pathWasSet = false;
            bool commodityUpdatesStarted = false;
            // Restores anything left in the list before Bootstrap places a new hold on the
            // participant's needs.
            RestoreProtectedNeeds();
            try
            {
                Bootstrap.HoldCeremonyParticipantNeeds(Actor);
                Actor.UnregisterGroupTalk();
                Lot attendanceLot = Bootstrap.CeremonyAttendanceLot();
                if (attendanceLot == null) return false;
                mAttendancePhase = "dress-before-travel";
                // The post-increment test admits counts 0 through 119, so the wait is at most 120
                // passes with a 15-tick sleep after each, about 1800 ticks. After that the sim
                // travels even if the outfit is still pending.
                for (int dressSafety = 0;
                     dressSafety++ < 120 && Bootstrap.CeremonyDepartureOutfitPending(Actor);
                     Simulator.Sleep(15))
                {
                    if (!Bootstrap.CanQueueCeremonySeatHold(Actor, Target)) return false;
                }
                // Rechecked because the loop can end on its cap or on a cleared outfit flag
                // without having run the check in that pass.
                if (!Bootstrap.CanQueueCeremonySeatHold(Actor, Target)) return false;
                // Travel happens only when the sim is not already on the lot. A null instance or a
                // failed travel run is reported as a failed attendance.
                if (Actor.LotCurrent != attendanceLot)
                {
                    mAttendancePhase = "travel";
                    VisitCommunityLot go = VisitCommunityLot.NoAdditionalActionsSingleton.CreateInstance(
                        attendanceLot, Actor, GetPriority(), false, false) as VisitCommunityLot;
                    if (go != null) go.SetTakingSimToWork();
                    if (go == null || !go.RunInteraction())
                    {
                        Bootstrap.CeremonyAttendanceFailed(Actor);
                        return false;
                    }
                }

                // Clears a MaxTimeReached exit reason that is already on the actor, because
                // LoopDel uses that reason to end the hold and a leftover one could end the later
                // DoLoop early.
                Actor.RemoveExitReason(ExitReason.MaxTimeReached);
                if (!Bootstrap.CanQueueCeremonySeatHold(Actor, Target)) return false;
                Bootstrap.RequestCeremonyMourningOutfit(Actor);

                mAttendancePhase = "bench-wait";
                // Has no cap: it waits for as long as the gate stays true, keeping the sim quiet
                // and sleeping 10 ticks per pass until it is seated or its turn comes.
                while (!Bootstrap.CeremonyAttendanceSeated(Actor, Target)
                    && !Bootstrap.CeremonyAttendanceTurn(Actor, Target))
                {
                    if (!Bootstrap.CanQueueCeremonySeatHold(Actor, Target)) return false;

                    Bootstrap.CeremonyAttendanceQuiet(Actor, this);
                    Simulator.Sleep(10);
                }
                // EnterSeat returns true at once if the sim is already seated, so the turn path
                // and the already-seated path both reach this point.
                if (!EnterSeat())
                {
                    Bootstrap.CeremonyAttendanceFailed(Actor);
                    return false;
                }
                mAttendancePhase = "seated";
                Bootstrap.CeremonyAttendanceEntered(Actor, Target);
                Actor.RemoveExitReason(ExitReason.MaxTimeReached);

                // The two flags record that entry and commodity updates really began, so the
                // finally block undoes only what was started.
                StandardEntry(false);
                pathWasSet = true;
                BeginCommodityUpdates();
                commodityUpdatesStarted = true;
                Bootstrap.Log("CEREMONY_OWNER SEATED simId="
                    + Actor.SimDescription.SimDescriptionId.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));

                // Calls LoopDel about once per simulated second until an exit reason ends the
                // loop. Run then returns true whatever caused the exit.
                DoLoop(ExitReason.Default, LoopDel, null, 1f);
                return true;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.CeremonyAttendanceFailed(Actor);
                Bootstrap.LogException("CEREMONY_OWNER simId="
                    + Actor.SimDescription.SimDescriptionId.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " phase=" + mAttendancePhase, ex);
                return false;
            }
            finally
            {
                // The inner finally makes sure the finished flag and phase are set even if
                // unregistering, restoring, ending commodity updates or exiting throws.
                try
                {
                    if (Actor != null && !Actor.HasBeenDestroyed)
                    {
                        Actor.UnregisterGroupTalk();
                    }
                    RestoreProtectedNeeds();
                    if (commodityUpdatesStarted) EndCommodityUpdates(true);
                    if (pathWasSet) StandardExit(false, false);
                }
                finally
                {
                    mAttendanceFinished = true;
                    mAttendancePhase = "finished";
                }
            }
        }

        /// <summary>
        /// Holds a Bootstrap seat-entry claim around the Sit run, and EndCeremonySeatEntry always
        /// runs once BeginCeremonySeatEntry has succeeded. Success needs the Sit instance to exist,
        /// the Sit run to succeed and Bootstrap to then confirm the sim is seated.
        /// </summary>
        private bool EnterSeat()
        {
            if (Bootstrap.CeremonyAttendanceSeated(Actor, Target)) return true;
            if (!Bootstrap.BeginCeremonySeatEntry(Actor, Target)) return false;
            try
            {
                mAttendancePhase = "bench-entry";
                InteractionInstance sit = Sit.Singleton.CreateInstance(Target, Actor, GetPriority(), false, false);
                return sit != null && sit.RunInteraction()
                    && Bootstrap.CeremonyAttendanceSeated(Actor, Target);
            }
            finally
            {
                Bootstrap.EndCeremonySeatEntry(Actor, Target);
            }
        }

        /// <summary>
        /// Runs every DoLoop pass. A failed gate adds MaxTimeReached, which ends the loop. A sim
        /// that is not seated and whose turn has come tries to sit again; a success clears the exit
        /// reason so the hold continues.
        /// </summary>
        public void LoopDel(StateMachineClient stateMachine, InteractionInstance.LoopData data)
        {
            if (!Bootstrap.CanQueueCeremonySeatHold(Actor, Target))
            {
                Actor.AddExitReason(ExitReason.MaxTimeReached);
                return;
            }
            Bootstrap.CeremonyAttendanceQuiet(Actor, this);
            if (!Bootstrap.CeremonyAttendanceSeated(Actor, Target)
                && Bootstrap.CeremonyAttendanceTurn(Actor, Target))
            {
                if (EnterSeat())
                {
                    Actor.RemoveExitReason(ExitReason.MaxTimeReached);
                    mAttendancePhase = "seated";
                }
                else
                {
                    Bootstrap.CeremonyAttendanceFailed(Actor);
                    Actor.AddExitReason(ExitReason.MaxTimeReached); // never reseat every loop after failure
                }
            }
        }

        /// <summary>
        /// Shared definition instance through which this interaction is offered.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, GameObject, CeremonySeatHold>,
            Sims3.Gameplay.Interactions.IHasTraitIcon, Sims3.Gameplay.Interactions.IHasMenuPathIcon, Sims3.Gameplay.Interactions.IOverridesVisualType
        {
            ResourceKey Sims3.Gameplay.Interactions.IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey Sims3.Gameplay.Interactions.IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            Sims3.Gameplay.Interactions.InteractionVisualTypes Sims3.Gameplay.Interactions.IOverridesVisualType.GetVisualType
            {
                get { return Sims3.Gameplay.Interactions.InteractionVisualTypes.NoRabbitHole; }
            }

            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair pair)
            {
                return AfterlifeText.Player(
                    "Присутствовать на церемонии прощания",
                    "Attend the Farewell Ceremony");
            }

            /// <summary>
            /// Only direct player orders pass, never autonomous ones, and only while Bootstrap
            /// allows a ceremony seat hold for this sim and object.
            /// </summary>
            public override bool Test(Sim actor, GameObject target, bool autonomous, ref GreyedOutTooltipCallback tip)
            {
                return !autonomous && Bootstrap.CanQueueCeremonySeatHold(actor, target);
            }
        }
    }

    /// <summary>
    /// Тестовая кнопка: запускает смерть выбранного сима.
    /// </summary>
    public class TestStartDeath : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Does nothing unless diagnostics are enabled. On failure the dialog title and body depend
        /// on whether the target is a protected child age: protected children get the diagnostics
        /// text alone, and other targets get it wrapped with a FAIL header and a request to send
        /// logs.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string diagnostics;
            bool ok = Bootstrap.TryStartTestDeath(Target, out diagnostics);
            if (!ok)
            {
                // A null target passes a null description into the age check instead of throwing
                // here.
                bool childGuard = Bootstrap.IsProtectedChildAge(Target == null ? null : Target.SimDescription);
                Bootstrap.ShowAfterlifeDiagnosticDialog(
                    childGuard ? "Возрастная защита" : "Afterlife — тест смерти",
                    childGuard ? diagnostics
                               : "FAIL.\n\n" + diagnostics + "\n\nНикого вручную не убивай — собери логи и пришли их.",
                    ModalDialog.PauseMode.NoPause);
            }
            return ok;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestStartDeath>,
            Sims3.Gameplay.Interactions.IHasTraitIcon, Sims3.Gameplay.Interactions.IHasMenuPathIcon, Sims3.Gameplay.Interactions.IOverridesVisualType
        {
            ResourceKey Sims3.Gameplay.Interactions.IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey Sims3.Gameplay.Interactions.IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            Sims3.Gameplay.Interactions.InteractionVisualTypes Sims3.Gameplay.Interactions.IOverridesVisualType.GetVisualType
            {
                get { return Sims3.Gameplay.Interactions.InteractionVisualTypes.NoRabbitHole; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Диагностика...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Тест: запустить смерть этого сима";
            }

            /// <summary>
            /// Offered only while diagnostics are enabled, only as a direct player order, and only
            /// with a non-null target.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                return !isAutonomous && target != null;
            }
        }
    }

    /// <summary>
    /// Тест реального пути захоронения горожанина.
    /// </summary>
    public class TestKillTownieRealBurialInteraction : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// The burial test receives the actor rather than the target. The dialog is shown on pass
        /// and on fail, and a pass adds a note about waiting a few sim-minutes for the grave
        /// transfer.
        /// </summary>
        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
            string diagnostics;
            bool ok = Bootstrap.TryKillTownieForRealBurial(Actor, out diagnostics);
            Bootstrap.ShowAfterlifeDiagnosticDialog(
                "Afterlife — реальное тестовое захоронение",
                (ok ? "PASS.\n\n" : "FAIL.\n\n") + diagnostics
                    + (ok ? "\n\nПодождите несколько сим-минут: Afterlife дождётся родной EA-могилки, даже если игра сначала отправит её в мавзолей, и перенесёт в первый свободный сектор." : ""),
                ModalDialog.PauseMode.NoPause);
            return ok;
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, TestKillTownieRealBurialInteraction>,
            Sims3.Gameplay.Interactions.IHasTraitIcon, Sims3.Gameplay.Interactions.IHasMenuPathIcon, Sims3.Gameplay.Interactions.IOverridesVisualType
        {
            ResourceKey Sims3.Gameplay.Interactions.IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            ResourceKey Sims3.Gameplay.Interactions.IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            Sims3.Gameplay.Interactions.InteractionVisualTypes Sims3.Gameplay.Interactions.IOverridesVisualType.GetVisualType
            {
                get { return Sims3.Gameplay.Interactions.InteractionVisualTypes.NoRabbitHole; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return Bootstrap.MenuPath("Диагностика...");
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return "Тест: умертвить горожанина → похоронить";
            }

            /// <summary>
            /// Visible only when the target belongs to the active household. Each lookup is wrapped
            /// so that an exception leaves its value null, and a null active household always fails
            /// the test, even when the target's household is null too.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (!Bootstrap.AfterlifeDiagnosticsEnabled) return false;
                if (isAutonomous || actor == null || target == null) return false;
                Household active = null;
                Household targetHousehold = null;
                try { active = Household.ActiveHousehold; } catch { }
                try { if (target.SimDescription != null) targetHousehold = target.SimDescription.Household; } catch { }
                return active != null && targetHousehold == active;
            }
        }
    }

}
