/*
 * Runs a staged funeral finale and two separate upkeep tasks, all held in static fields of the
 * partial Bootstrap class. UpdateCeremonyFinale moves sCeremonyFinalePhase from 0 (prepare graves,
 * capture the scene) to 1 (frame a coffin, run the cover effect), then 2 (coffins removed), then 3
 * (grave framed with sparkles). CompleteCeremonyFinale then shows the farewell dialog and clears
 * mourning state, and ResetCeremonyFinale returns everything to phase 0. An age gate replaces the
 * kill interaction definition, turns off job deaths for underage sims and cancels queued deaths
 * their age forbids. MaintainChapelLights keeps two lamp models on the chapel lot switched on or
 * off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Talsavel.Performance;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Lighting;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Roles;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.CelebritySystem;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Wall-clock tick at which the current timed finale step began. Zero means no step has
        /// started timing yet.
        /// </summary>
        private static long sCeremonyFinaleRealAt;
        /// <summary>
        /// Wall-clock tick before which UpdateCeremonyFinale does nothing. Failures push it 5 s
        /// ahead.
        /// </summary>
        private static long sCeremonyFinaleRetryAt;
        /// <summary>
        /// Finale step: 0 prepare, 1 cover effect with coffins, 2 coffins removed, 3 grave shown.
        /// UpdateCeremonyFinale stops advancing at 3.
        /// </summary>
        private static int sCeremonyFinalePhase;
        /// <summary>
        /// Re-entrancy guard for UpdateCeremonyFinale. It is cleared in that method's finally
        /// block.
        /// </summary>
        private static bool sCeremonyFinaleBusy;
        /// <summary>
        /// Wall-clock tick when the grave was shown. The farewell dialog waits 0.9 s after it, and
        /// zero means the wait has not started.
        /// </summary>
        private static long sCeremonyFinaleMessageAt;
        private static bool sCeremonyFarewellShown;
        /// <summary>
        /// True while one age reconciliation task is pending, so events that arrive together share
        /// a single task.
        /// </summary>
        private static bool sAgeMortalityEventQueued;
        /// <summary>
        /// Bumped by ResetAgeMortalityRuntime. A queued task that captured an older value exits
        /// without doing anything.
        /// </summary>
        private static int sAgeMortalityGeneration;
        /// <summary>
        /// Handle of the finale sound. Zero means no sound is active.
        /// </summary>
        private static uint sCeremonyFinaleSound;
        private static bool sCeremonyFinaleSoundPlayed;
        /// <summary>
        /// Compared with 2 in phase 2. When it equals 2, coffin removal and the cover-effect stop
        /// are skipped there.
        /// </summary>
        private static int sCeremonyFinaleViewKind;
        private static Sims3.Gameplay.Abstracts.GameObject sCeremonyFinaleViewObject;
        private static long sCeremonyFinaleViewAt;
        /// <summary>
        /// Wall-clock tick after which MaintainCeremonyGraveEffects fades out the grave sparkles.
        /// </summary>
        private static long sCeremonyGraveEffectsUntil;
        /// <summary>
        /// Cached chapel lot, its lights, and the game tick of that snapshot. ResetChapelLightCache
        /// clears all three together.
        /// </summary>
        private static Lot sChapelLightLot;
        private static LightGameObject[] sChapelLights;
        private static long sChapelLightSnapshotTicks;

        /// <summary>
        /// Frames focus with the camera. graveView places the camera on a diagonal behind and above
        /// the grave. Otherwise it places it 3.5 units out and 3.4 up from a coffin, facing the
        /// stand point.
        /// </summary>
        private static void FocusCeremonyFinaleCamera(
            Sims3.Gameplay.Abstracts.GameObject focus,
            bool graveView)
        {
            if (focus == null || focus.HasBeenDestroyed) return;
            // The aim point is lifted above the object's origin: 0.45 for a grave, 0.65 for a
            // coffin.
            Sims3.SimIFace.Vector3 target = focus.Position
                + new Sims3.SimIFace.Vector3(0f, graveView ? 0.45f : 0.65f, 0f);

            // Camera-only framing.  It deliberately does not create, fade,
            // reveal, or move a urnstone.  Coffins are framed along the line
            // from the ceremony stand point when one is set.
            Sims3.SimIFace.Vector3 forward = NormalizeHorizontalForward(focus.ForwardVector);
            Sims3.SimIFace.Vector3 position;
            if (graveView)
            {
                // The offset is forward rotated 45 degrees and scaled. For example, forward
                // (0,0,1) gives (2.2, 2.5, 2.2), a corner view.
                position = target
                    + new Sims3.SimIFace.Vector3(
                        (forward.x + forward.z) * 2.20f,
                        2.50f,
                        (forward.z - forward.x) * 2.20f);
            }
            else
            {
                Sims3.SimIFace.Vector3 reveal = forward;
                if (sCeremonyStandPointSet)
                {
                    // The stand-point direction is used only if its horizontal squared distance is
                    // between 0.5 and 225, about 0.71 to 15 units. Closer or farther stand points
                    // keep the object's own forward.
                    Sims3.SimIFace.Vector3 across = sCeremonyStandPoint - target;
                    across.y = 0f;
                    float lengthSquared = across.LengthSqr();
                    if (lengthSquared >= 0.5f && lengthSquared <= 225f)
                        reveal = NormalizeHorizontalForward(across);
                }
                position = target
                    + reveal * 3.50f
                    + new Sims3.SimIFace.Vector3(0f, 3.40f, 0f);
            }

            // At most two tries. Each try releases every camera lock, shows the focus lot at the
            // object's floor, sets the view, yields one simulator step, and accepts once the
            // read-back target is within 1 unit.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Bail out if another ceremony view has taken over or the object is gone. This
                // avoids overriding a newer camera request.
                if (!CeremonyCameraCurrent()
                    || focus.HasBeenDestroyed) return;
                if (Sims3.SimIFace.CameraController.IsMapViewModeEnabled())
                    Sims3.SimIFace.CameraController.DisableMapViewMode();
                Sims3.Gameplay.Core.Camera.UnlockFromSim();
                Sims3.SimIFace.CameraController.Unlock();
                Sims3.SimIFace.CameraController.Untether();
                Sims3.SimIFace.CameraController.FinishTimeLerp();
                Sims3.Gameplay.Core.Lot lot = focus.LotCurrent;
                if (lot != null)
                {
                    Sims3.SimIFace.World.LotSetDisplayLevel(lot.LotId,
                        focus.Level);
                }
                Sims3.SimIFace.CameraController.SetPositionAndTarget(position,
                    target);
                // Yields one simulator step before the target is read back for the 1-unit check.
                Sims3.SimIFace.Simulator.Sleep(1);
                if (!CeremonyCameraCurrent()) return;
                if ((Sims3.SimIFace.CameraController.GetTarget() - target)
                    .LengthSqr() <= 1f)
                    return;
            }
        }

        /// <summary>
        /// Advances the finale by at most one step per call. Calls repeat until phase 3. Every wait
        /// returns early and is retried on a later call rather than blocking.
        /// </summary>
        private static void UpdateCeremonyFinale()
        {
            // The finale starts only once the evening is due on the game clock, in live mode, and
            // not while the world is compositing.
            if (!sCeremonyEveningPending
                || SimClock.CurrentTicks < sCeremonyEveningDueTicks
                || World.sIsCompositing
                || !GameStates.IsLiveState) return;
            // Phase 3 ends this method's work. The remaining steps belong to
            // CompleteCeremonyFinale.
            if (sCeremonyFinaleBusy || !sMourningActive
                || !sCeremonyStarted || sAfterlifeWorldClosing
                || sCeremonyFinalePhase == 3) return;
            // Step timing below uses wall-clock ticks (100 ns each), so 50000000 is 5 s,
            // independent of game speed.
            long now = DateTime.UtcNow.Ticks;
            if (now < sCeremonyFinaleRetryAt) return;
            sCeremonyFinaleBusy = true;
            try
            {
                string reason;
                if (sCeremonyFinalePhase == 0)
                {
                    if (!PrepareCeremonyGraves(out reason))
                    {
                        sCeremonyFinaleRetryAt = DateTime.UtcNow.Ticks
                            + 50000000; // 5s
                        Log("CEREMONY_FINALE PREPARE_WAIT detail="
                            + SafeName(reason));
                        return;
                    }
                    CaptureCeremonyFinaleScene();
                    // No captured centers keeps phase 0, and the next call prepares again with no
                    // retry delay.
                    if (sCeremonyFinaleCenters.Count == 0) return;
                    // The phase advances before the camera check, so a later call resumes phase 1
                    // without capturing the scene again.
                    sCeremonyFinalePhase = 1;
                    if (!CeremonyCameraCurrent()) return;
                }

                // Timing for the current step has not started. In phase 1 the first coffin must be
                // framed before the cover effect is started.
                if (sCeremonyFinaleRealAt == 0)
                {
                    if (sCeremonyFinalePhase == 1
                        && !WaitForCeremonyFinaleView(
                            FirstCeremonyFinaleCoffin(),
                            false))
                    {
                        return;
                    }
                    // Phase 2 with no timestamp just starts its 0.65 s wait from now.
                    if (sCeremonyFinalePhase == 2)
                    {
                        sCeremonyFinaleRealAt = DateTime.UtcNow.Ticks;
                    }
                    else if (!StartCeremonyFinaleEffects())
                    {
                        sCeremonyFinaleRetryAt = DateTime.UtcNow.Ticks
                            + 50000000;
                        Log("CEREMONY_FINALE WAIT reason=cover-effect-not-started");
                        return;
                    }
                }
                // If the wall clock moves backwards, the start is clamped to now so the elapsed
                // time never goes negative.
                now = DateTime.UtcNow.Ticks;
                if (now < sCeremonyFinaleRealAt)
                    sCeremonyFinaleRealAt = now;
                // 26000000 ticks is 2.6 s of cover effect before the coffins may go.
                if (sCeremonyFinalePhase == 1
                    && now - sCeremonyFinaleRealAt >= 26000000)
                {
                    // Final coverage gate: the coffins are removed only after
                    // the cover effect has run long enough to hide the lot.
                    if (!RemoveCoveredCeremonyScene())
                        return;
                    // The timestamp restarts so phase 2 measures its 0.65 s (6500000 ticks) from
                    // the moment of removal.
                    sCeremonyFinalePhase = 2;
                    sCeremonyFinaleRealAt = now;
                    Log("CEREMONY_FINALE COFFINS_REMOVED under-cover=1");
                    return;
                }
                if (sCeremonyFinalePhase == 2
                    && now - sCeremonyFinaleRealAt >= 6500000)
                {
                    // Unless view kind is 2, removal is confirmed again and the cover effect is
                    // stopped with a soft fade (false).
                    if (sCeremonyFinaleViewKind != 2)
                    {
                        if (!RemoveCoveredCeremonyScene())
                            return;
                        StopCeremonyFinaleEffects(false);
                    }
                    // With no grave left, framing is skipped but the finale still reaches phase 3.
                    Urnstone grave =
                        FirstCeremonyFinaleGrave();
                    if (grave != null
                        && !WaitForCeremonyFinaleView(grave, true))
                        return;
                    if (!CeremonyCameraCurrent()) return;
                    StartCeremonyGraveEffects();
                    sCeremonyFinaleMessageAt = DateTime.UtcNow.Ticks;
                    sCeremonyFinalePhase = 3;
                    Log("CEREMONY_FINALE GRAVE_SHOWN decorations=temporary-until-winter");
                }
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                // Normal if the player changes lots or saves during the
                // warm-up. Never force coffins away from a living sim.
                sCeremonyFinaleRetryAt = DateTime.UtcNow.Ticks + 50000000;
                LogException("CEREMONY_FINALE UPDATE", ex);
            }
            finally { sCeremonyFinaleBusy = false; }
        }

        /// <summary>
        /// Must run after the finale reaches phase 3. Earlier calls only reschedule the farewell.
        /// Calls repeat until the dialog has shown and the mourning state is reset.
        /// </summary>
        private static void CompleteCeremonyFinale()
        {
            if (sCeremonyFinalePhase != 3)
            {
                ScheduleCeremonyEveningFarewell();
                return;
            }
            // Even in phase 3, completion waits for the evening to be due on the game clock.
            if (!sCeremonyEveningPending || SimClock.CurrentTicks < sCeremonyEveningDueTicks) return;
            if (!sCeremonyFarewellShown)
            {
                // The grave is framed again on each call until the camera settles on it, so the
                // dialog appears over the grave.
                Urnstone grave =
                    FirstCeremonyFinaleGrave();
                if (grave != null
                    && !WaitForCeremonyFinaleView(grave, true))
                    return;
                if (!CeremonyCameraCurrent()) return;
                // No timestamp means phase 3 was reached without one. The sparkles are restarted
                // if none remain, and the 0.9 s wait begins on the next call.
                if (sCeremonyFinaleMessageAt == 0)
                {
                    if (sCeremonyGraveEffects.Count == 0)
                        StartCeremonyGraveEffects();
                    sCeremonyFinaleMessageAt = DateTime.UtcNow.Ticks;
                    return;
                }
                long now = DateTime.UtcNow.Ticks;
                // A backward wall clock restarts the wait instead of producing a negative
                // interval.
                if (now < sCeremonyFinaleMessageAt)
                {
                    sCeremonyFinaleMessageAt = now;
                    return;
                }
                // 9000000 ticks is 0.9 s between showing the grave and showing the dialog.
                if (now - sCeremonyFinaleMessageAt < 9000000) return;
                // The flag is set before the dialog, so later calls skip straight to the reset
                // below.
                sCeremonyFarewellShown = true;
                SimpleMessageDialog.Show(
                    AfterlifeText.Player("Память о близких", "Remembering Loved Ones"),
                    AfterlifeText.Player("Навещайте могилу ", "Visit the grave of ") + sMourningDeceasedName
                    + AfterlifeText.Player(", приносите цветы и зажигайте свечи. ", ", bring flowers, and light candles. ")
                    + AfterlifeText.Player("Ваша забота сохраняет связь с ушедшими близкими — им радостно знать, что о них помнят.",
                        "Your care keeps the bond with your departed loved ones alive. It brings them joy to know they are remembered."),
                    ModalDialog.PauseMode.PauseSimulator);
                // The dialog pauses the simulator. If the world began closing or mourning ended
                // meanwhile, the reset is left to whatever ended it.
                if (sAfterlifeWorldClosing || !sMourningActive || !sCeremonyStarted) return;
            }
            // The buff is removed before the mourning state is reset, both tagged
            // "ceremony-complete".
            RemoveMourningDaysBuff("ceremony-complete");
            ResetMourningState("ceremony-complete");
            Log("CEREMONY_FINALE COMPLETE audience-released=1");
        }

        /// <summary>
        /// Returns the finale to phase 0. The view is reset and cover effects are stopped
        /// immediately (true) before the scene lists and stand points are cleared. This lets a
        /// later finale start from preparation.
        /// </summary>
        private static void ResetCeremonyFinale()
        {
            ResetCeremonyFinaleView();
            StopCeremonyFinaleEffects(true);
            sCeremonyFinalePhase = 0;
            sCeremonyFinaleRealAt = 0;
            sCeremonyFinaleRetryAt = 0;
            sCeremonyFinaleGraves.Clear();
            sCeremonyFinaleOwned.Clear();
            sCeremonyFinaleCenters.Clear();
            sCeremonyFinaleForwards.Clear();
            sCeremonyStandPointSet = false;
            sCeremonyFallbackPointSet = false;
            sCeremonyResumeClosingOnly = false;
            StopCeremonyFinaleSound();
            sCeremonyFinaleSoundPlayed = false;
            sCeremonyFarewellShown = false;
        }

        /// <summary>
        /// Plays the finale sting at most once per finale. ResetCeremonyFinale clears the played
        /// flag.
        /// </summary>
        private static void PlayCeremonyFinaleSound()
        {
            if (sCeremonyFinaleSoundPlayed) return;
            // The flag is set before the calls, so a sound that fails to start is logged once and
            // not retried.
            sCeremonyFinaleSoundPlayed = true;
            try
            {
                sCeremonyFinaleSound = Audio.CreateSound(
                    "sting_magic_imagination");
                Audio.SetSoundProperty(sCeremonyFinaleSound,
                    635371784, 0.1f);
                Audio.SetSoundProperty(sCeremonyFinaleSound,
                    2561444246, 0.8f);
                Audio.SetSoundProperty(sCeremonyFinaleSound,
                    1842381336, 0f);
                Audio.StartSoundById(sCeremonyFinaleSound);
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_FINALE SOUND", ex);
            }
        }

        /// <summary>
        /// Stops the sting if one was created. The handle is zeroed even when stopping throws, so
        /// the next stop is a no-op.
        /// </summary>
        private static void StopCeremonyFinaleSound()
        {
            try
            {
                if (sCeremonyFinaleSound != 0)
                    Audio.StopSound(sCeremonyFinaleSound);
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_FINALE SOUND_STOP", ex);
            }
            sCeremonyFinaleSound = 0;
        }

        /// <summary>
        /// Starts one sparkle effect per surviving grave and tracks them for about 5 s. The
        /// previous set is torn down hard first, so repeated calls never stack effects.
        /// </summary>
        private static void StartCeremonyGraveEffects()
        {
            StopCeremonyGraveEffects(true);
            foreach (Urnstone grave
                in sCeremonyFinaleGraves)
            {
                if (grave == null || grave.HasBeenDestroyed) continue;
                VisualEffect effect = null;
                try
                {
                    Vector3 anchor, anchorForward;
                    string anchorDetail;
                    // Without a decoration anchor, the grave's own position and facing are used.
                    if (!TryGetGraveDecorationAnchor(grave, out anchor,
                            out anchorForward, out anchorDetail))
                    {
                        anchor = grave.Position;
                        anchorForward = grave.ForwardVector;
                    }
                    // side is the facing rotated 90 degrees horizontally. For example, forward
                    // (0,0,1) gives side (1,0,0), so the spark sits beside the grave, offset by
                    // the candle side adjustment and 0.25 up.
                    Vector3 side = new Vector3(
                        anchorForward.z, 0f, -anchorForward.x);
                    effect = VisualEffect.Create(
                        "ep6GenieLotSparks_main");
                    // A null effect skips this grave only. The other graves still get sparkles.
                    if (effect == null) continue;
                    effect.SetPosAndOrient(anchor
                            + side * GraveDecorTallCandleSideAdjust
                            + new Vector3(0f, 0.25f, 0f),
                        new Vector3(1f, 0f, 0f),
                        new Vector3(0f, 0f, 1f));
                    // The effect is submitted as a one-shot that auto-destroys, and is kept in the
                    // list so it can still be stopped early.
                    effect.SetAutoDestroy(true);
                    effect.SetNeverHide(true);
                    effect.SetEffectLifeScale(2.5f);
                    effect.SetFloatParams(2, new float[] { 0.75f });
                    effect.SubmitOneShotEffect(
                        VisualEffect.TransitionType.SoftTransition);
                    sCeremonyGraveEffects.Add(effect);
                }
                catch (ResetException)
                {
                    // An effect that failed partway is disposed rather than added to the list,
                    // including when a reset exception is rethrown.
                    if (effect != null) effect.Dispose();
                    throw;
                }
                catch (Exception ex)
                {
                    if (effect != null) effect.Dispose();
                    LogException("CEREMONY_FINALE GRAVE_SPARKLES", ex);
                }
            }
            // The 5 s deadline is set even if no effect was created. MaintainCeremonyGraveEffects
            // returns early on an empty list.
            sCeremonyGraveEffectsUntil = DateTime.UtcNow.Ticks
                + 50000000;
        }

        /// <summary>
        /// Periodic check that fades the grave sparkles once their deadline passes. It is timed
        /// through AfterlifeCallbackTiming.
        /// </summary>
        private static void MaintainCeremonyGraveEffects()
        {
            long timingToken = AfterlifeCallbackTiming.Begin("MaintainCeremonyGraveEffects");
            try {
            if (sCeremonyGraveEffects.Count == 0) return;
            if (DateTime.UtcNow.Ticks >= sCeremonyGraveEffectsUntil)
                StopCeremonyGraveEffects(false);
            } finally { AfterlifeCallbackTiming.End(timingToken); }
        }

        /// <summary>
        /// immediate uses a hard stop and disposes each effect. Otherwise effects fade softly and
        /// are left to auto-destroy. One failing effect is logged and does not stop the rest, and
        /// the list and deadline are always cleared.
        /// </summary>
        private static void StopCeremonyGraveEffects(bool immediate)
        {
            foreach (VisualEffect e in sCeremonyGraveEffects)
            {
                try
                {
                    e.Stop(immediate
                        ? VisualEffect.TransitionType.HardTransition
                        : VisualEffect.TransitionType.SoftTransition);
                    if (immediate) e.Dispose();
                }
                catch (Exception ex)
                {
                    LogException("CEREMONY_FINALE GRAVE_FX_STOP", ex);
                }
            }
            sCeremonyGraveEffects.Clear();
            sCeremonyGraveEffectsUntil = 0;
        }
        // ---------------------------------------------------------------------
        // Age-aware mortality. Children are protected, teens die only by
        // accidents, adults keep the native causes and elders may also die of
        // old age.
        // ---------------------------------------------------------------------
        internal static bool IsAgeMortalitySubject(SimDescription d)
        {
            // Only human sims that are not EP11 bots are subjects. AgeAllowsDeathCause lets every
            // cause through for anyone else.
            return d != null && d.IsHuman && !d.IsEP11Bot;
        }

        internal static bool IsUnderageMortalitySubject(SimDescription d)
        {
            // Teens count as underage here, for job-death protection, but are not in the fully
            // protected group below.
            return IsAgeMortalitySubject(d)
                && (d.Age & (CASAgeGenderFlags.Baby | CASAgeGenderFlags.Toddler
                    | CASAgeGenderFlags.Child | CASAgeGenderFlags.Teen)) != 0;
        }

        internal static bool IsProtectedChildAge(SimDescription d)
        {
            return IsAgeMortalitySubject(d)
                && (d.Age & (CASAgeGenderFlags.Baby | CASAgeGenderFlags.Toddler
                    | CASAgeGenderFlags.Child)) != 0;
        }

        /// <summary>
        /// Causes a teen may die of. Any cause not listed is refused for teens.
        /// </summary>
        internal static bool IsTeenAccident(SimDescription.DeathType cause)
        {
            switch (cause)
            {
                case SimDescription.DeathType.Drown:
                case SimDescription.DeathType.Electrocution:
                case SimDescription.DeathType.Burn:
                case SimDescription.DeathType.Meteor:
                case SimDescription.DeathType.JellyBeanDeath:
                case SimDescription.DeathType.Thirst:
                case SimDescription.DeathType.Freeze:
                case SimDescription.DeathType.BluntForceTrauma:
                case SimDescription.DeathType.Ranting:
                case SimDescription.DeathType.Shark:
                case SimDescription.DeathType.ScubaDrown:
                case SimDescription.DeathType.MermaidDehydrated:
                case SimDescription.DeathType.Jetpack:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Decides by age in order. Null is refused, non-subjects are allowed, children are
        /// refused, teens get only listed accidents, and old age is for elders only. For example, a
        /// teen with OldAge is refused, a young adult with OldAge is refused, and an adult with
        /// Drown is allowed.
        /// </summary>
        internal static bool AgeAllowsDeathCause(
            SimDescription d, SimDescription.DeathType cause)
        {
            if (d == null) return false;
            if (!IsAgeMortalitySubject(d)) return true;
            if (IsProtectedChildAge(d)) return false;
            if ((d.Age & CASAgeGenderFlags.Teen) != 0) return IsTeenAccident(cause);
            if (cause == SimDescription.DeathType.OldAge)
                return (d.Age & CASAgeGenderFlags.Elder) != 0;
            // These causes are refused for every subject age that reaches this point.
            switch (cause)
            {
                case SimDescription.DeathType.None:
                case SimDescription.DeathType.HumanStatue:
                case SimDescription.DeathType.Transmuted:
                case SimDescription.DeathType.HauntingCurse:
                case SimDescription.DeathType.Causality:
                case SimDescription.DeathType.Robot:
                    return false;
            }
            return (d.Age & (CASAgeGenderFlags.YoungAdult
                | CASAgeGenderFlags.Adult | CASAgeGenderFlags.Elder)) != 0;
        }

        /// <summary>
        /// Elders get OldAge and everyone else gets Burn. Burn passes the gate for teens and adults
        /// but not for children, and null also gets Burn.
        /// </summary>
        internal static SimDescription.DeathType AgeAppropriateTestDeathCause(
            SimDescription d)
        {
            return d != null && (d.Age & CASAgeGenderFlags.Elder) != 0
                ? SimDescription.DeathType.OldAge
                : SimDescription.DeathType.Burn;
        }

        /// <summary>
        /// Swaps the native kill definition for the age-checking one. It does nothing if ours is
        /// already installed. A definition of another non-native type is logged and left in place,
        /// and a null singleton is replaced.
        /// </summary>
        private static void InstallAgeMortalityGate()
        {
            if (Urnstone.KillSim.Singleton
                is AgeProtectedKillSim.Definition)
                return;
            if (Urnstone.KillSim.Singleton != null
                && Urnstone.KillSim.Singleton.GetType()
                    != typeof(Urnstone.KillSim.Definition))
            {
                Log("AGE_MORTALITY NATIVE_GATE_FOREIGN definition="
                    + Urnstone.KillSim.Singleton.GetType().FullName);
                return;
            }
            Urnstone.KillSim.Singleton =
                new AgeProtectedKillSim.Definition();
            Log("AGE_MORTALITY NATIVE_GATE_INSTALLED before-death-style=1");
        }

        /// <summary>
        /// Keeps job-death eligibility in step with age. Underage sims are tracked and have the
        /// flag turned off, with an original true value remembered once. Older sims get the
        /// remembered value back if the flag is still off, and their entries are dropped. Dead,
        /// dying or zero-id sims are skipped.
        /// </summary>
        internal static void ApplyAgeMortalityProtection(SimDescription d)
        {
            if (sAfterlifeWorldClosing || d == null
                || d.SimDescriptionId == 0
                || d.IsDead
                || d.DeathStyle != SimDescription.DeathType.None)
                return;
            ulong id = d.SimDescriptionId;
            if (sAgeMortalityJobFlags == null)
                sAgeMortalityJobFlags = new Dictionary<ulong, bool>();
            if (IsUnderageMortalitySubject(d))
            {
                sAgeMortalityTracked[id] = d;
                if (d.CanBeKilledOnJob)
                {
                    // Only the first turn-off is recorded, so a repeat call cannot overwrite the
                    // original with false.
                    if (!sAgeMortalityJobFlags.ContainsKey(id))
                        sAgeMortalityJobFlags[id] = true;
                    d.CanBeKilledOnJob = false;
                }
            }
            else
            {
                // For example, a teen recorded as true ages to young adult. The flag is restored
                // to true, and both dictionary entries are removed.
                bool oldValue;
                if (sAgeMortalityJobFlags.TryGetValue(id, out oldValue))
                {
                    if (!d.CanBeKilledOnJob)
                        d.CanBeKilledOnJob = oldValue;
                    sAgeMortalityJobFlags.Remove(id);
                }
                sAgeMortalityTracked.Remove(id);
            }
        }

        /// <summary>
        /// Applies age protection to every household member and every loaded sim. Loaded sims also
        /// get their queued forbidden deaths cancelled. The lists are copied before iterating, and
        /// one failing household is logged without stopping the others.
        /// </summary>
        private static void SeedAgeMortalityProtection()
        {
            if (sAfterlifeWorldClosing) return;
            if (Household.sHouseholdList != null)
            {
                foreach (Household h
                    in new List<Household>(Household.sHouseholdList))
                {
                    if (h == null) continue;
                    try
                    {
                        foreach (SimDescription d
                            in new List<SimDescription>(
                                h.AllSimDescriptions))
                            ApplyAgeMortalityProtection(d);
                    }
                    catch (ResetException) { throw; }
                    catch (Exception ex)
                    {
                        LogException("AGE_MORTALITY HOUSEHOLD", ex);
                    }
                }
            }
            Sim[] loaded = GetAfterlifeSimSnapshot();
            if (loaded != null)
            {
                foreach (Sim s in loaded)
                {
                    if (s != null && !s.HasBeenDestroyed)
                    {
                        ApplyAgeMortalityProtection(s.SimDescription);
                        CancelLoadedForbiddenDeath(s);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels queued kill interactions whose cause the sim's age forbids and logs each block.
        /// Sims already dead or mid-death are left alone. The queue is copied because cancelling
        /// changes it.
        /// </summary>
        private static void CancelLoadedForbiddenDeath(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed
                || sim.SimDescription == null
                || sim.SimDescription.IsDead
                || sim.SimDescription.DeathStyle != SimDescription.DeathType.None
                || sim.InteractionQueue == null) return;
            foreach (InteractionInstance item
                in new List<InteractionInstance>(
                    sim.InteractionQueue.InteractionList))
            {
                Urnstone.KillSim kill = item as Urnstone.KillSim;
                if (kill != null
                    && !AgeAllowsDeathCause(sim.SimDescription,
                        kill.simDeathType))
                {
                    kill.CancelDeath = false;
                    sim.InteractionQueue.CancelInteraction(kill, false);
                    ReportBlockedAgeDeath(sim.SimDescription,
                        kill.simDeathType, "loaded-queue");
                }
            }
        }

        /// <summary>
        /// Re-applies protection to every tracked sim, dropping dead or null entries. Keys are
        /// copied because both apply and removal change the dictionary. The pass is timed through
        /// AfterlifeCallbackTiming.
        /// </summary>
        private static void MaintainAgeMortalityProtection()
        {
            long timingToken = AfterlifeCallbackTiming.Begin("MaintainAgeMortalityProtection");
            try {
            if (sAfterlifeWorldClosing) return;
            foreach (ulong id
                in new List<ulong>(sAgeMortalityTracked.Keys))
            {
                SimDescription d = sAgeMortalityTracked[id];
                if (d == null || d.IsDead)
                {
                    sAgeMortalityTracked.Remove(id);
                    if (d != null && sAgeMortalityJobFlags != null)
                        sAgeMortalityJobFlags.Remove(id);
                    continue;
                }
                ApplyAgeMortalityProtection(d);
            }
            } finally { AfterlifeCallbackTiming.End(timingToken); }
        }

        private static ListenerAction OnAgeMortalityChanged(Event e)
        {
            // Several events can arrive together. One queued reconciliation
            // sees the final age.
            if (sAfterlifeWorldClosing) return ListenerAction.Keep;
            // The queued flag is cleared in the task's finally block. A task that exits on a stale
            // generation leaves it set, but ResetAgeMortalityRuntime clears it too.
            if (sAgeMortalityEventQueued) return ListenerAction.Keep;
            sAgeMortalityEventQueued = true;
            // The captured generation lets a later runtime reset cancel this task before it seeds.
            int generation = sAgeMortalityGeneration;
            try
            {
                Simulator.AddObject(new OneShotFunctionTask(delegate
                {
                    // Yields once before reconciling, so events raised in the same step are
                    // covered by this single pass.
                    Simulator.Sleep(0);
                    if (generation != sAgeMortalityGeneration
                        || sAfterlifeWorldClosing) return;
                    try { SeedAgeMortalityProtection(); }
                    catch (ResetException) { throw; }
                    catch (Exception ex)
                    {
                        LogException("AGE_MORTALITY EVENT", ex);
                    }
                    finally { sAgeMortalityEventQueued = false; }
                }));
            }
            catch
            {
                // If the task cannot be queued, the flag is cleared so later events can queue one.
                sAgeMortalityEventQueued = false;
                throw;
            }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Rebuilds the age gate in order. It resets runtime state and old listeners, installs the
        /// kill definition, and re-applies protection to sims whose job flag was remembered. Then
        /// it listens for six age and household events and seeds every current sim.
        /// </summary>
        private static void InitializeAgeMortalityProtection()
        {
            ResetAgeMortalityRuntime();
            InstallAgeMortalityGate();
            if (sAgeMortalityJobFlags == null)
                sAgeMortalityJobFlags = new Dictionary<ulong, bool>();
            foreach (ulong id
                in new List<ulong>(sAgeMortalityJobFlags.Keys))
            {
                // Job-flag entries outlive ResetAgeMortalityRuntime. This lets sims found by id
                // again have their remembered flags restored or their protection kept.
                SimDescription d = SimDescription.Find(id);
                if (d != null) ApplyAgeMortalityProtection(d);
            }
            foreach (EventTypeId type in new EventTypeId[] {
                    EventTypeId.kSimAgeTransition,
                    EventTypeId.kSimInstantiated,
                    EventTypeId.kNewBabyBorn,
                    EventTypeId.kAdoptedChild,
                    EventTypeId.kSimCreated,
                    EventTypeId.kMovedHouses })
                sAgeMortalityListeners.Add(EventTracker.AddListener(type,
                    OnAgeMortalityChanged));
            SeedAgeMortalityProtection();
            Log("AGE_MORTALITY READY children=protected teens=accidents adults=native elders=native-plus-old-age aging=unchanged");
        }

        /// <summary>
        /// Bumping the generation voids any queued reconciliation task. Job flags are not cleared
        /// here.
        /// </summary>
        private static void ResetAgeMortalityRuntime()
        {
            sAgeMortalityGeneration++;
            sAgeMortalityEventQueued = false;
            foreach (EventListener l in sAgeMortalityListeners)
                RemoveListener(l, "AgeMortality");
            sAgeMortalityListeners.Clear();
            sAgeMortalityTracked.Clear();
            sAgeMortalityBlockedLogs.Clear();
        }

        /// <summary>
        /// Logs at most one block per sim per game hour. Blocks within that hour are dropped
        /// silently.
        /// </summary>
        internal static void ReportBlockedAgeDeath(SimDescription d,
            SimDescription.DeathType cause, string route)
        {
            if (d == null) return;
            long nextAllowed;
            if (sAgeMortalityBlockedLogs.TryGetValue(d.SimDescriptionId,
                    out nextAllowed)
                && SimClock.CurrentTicks < nextAllowed)
                return;
            sAgeMortalityBlockedLogs[d.SimDescriptionId] =
                SimClock.CurrentTicks
                + SimClock.ConvertToTicks(1f, TimeUnit.Hours);
            Log("AGE_MORTALITY BLOCK simId="
                + d.SimDescriptionId.ToString(
                    CultureInfo.InvariantCulture)
                + " age=" + d.Age + " cause=" + cause + " route="
                + route + " state-not-committed=1");
        }

        private static void ResetChapelLightCache()
        {
            sChapelLightLot = null;
            sChapelLights = null;
            sChapelLightSnapshotTicks = 0;
        }

        /// <summary>
        /// Each live-mode call switches the chapel lot's two known lamp models to their set state.
        /// Whenever live mode, the chapel setting or its lot is missing, it drops the cached
        /// snapshot instead.
        /// </summary>
        private static void MaintainChapelLights()
        {
            if (sAfterlifeWorldClosing || World.sIsCompositing) return;
            if (!GameStates.IsLiveState)
            {
                ResetChapelLightCache();
                return;
            }
            if (!sChapelRoomConfigured || sChapelRoomLotId == 0)
            {
                ResetChapelLightCache();
                return;
            }
            Lot lot = LotManager.GetLot(sChapelRoomLotId);
            if (lot == null)
            {
                ResetChapelLightCache();
                return;
            }
            try
            {
                long now = SimClock.CurrentTicks;
                // The light list is refreshed when the lot changes, the list is missing, the game
                // clock went backwards, or 5 game minutes have passed.
                if (sChapelLightLot != lot || sChapelLights == null
                    || now < sChapelLightSnapshotTicks
                    || now - sChapelLightSnapshotTicks
                        >= SimClock.ConvertToTicks(5f, TimeUnit.Minutes))
                {
                    sChapelLightLot = lot;
                    sChapelLights = lot
                        .GetObjects<LightGameObject>();
                    sChapelLightSnapshotTicks = now;
                }
                if (sChapelLights == null) return;
                foreach (LightGameObject light in sChapelLights)
                {
                    // Lamps that are gone, off-world, in an inventory or moved to another lot are
                    // skipped.
                    if (light == null || light.HasBeenDestroyed
                        || !light.InWorld || light.InInventory
                        || light.LotCurrent != lot) continue;
                    try
                    {
                        ulong model = light.GetResourceKey().InstanceId;
                        bool desiredOn;
                        // Only these two model instance ids are handled: the first is kept on and
                        // the second off. Every other light is left alone.
                        if (model == 0x08BA5C7A4B5AB561UL)
                            desiredOn = true;
                        else if (model == 0xF4EB8UL)
                            desiredOn = false;
                        else continue;
                        // Switches a lamp when it is not user controlled or its on state is wrong,
                        // and logs each switch.
                        if (!light.UserControlled
                            || light.IsLightOn() != desiredOn)
                        {
                            light.SwitchLight(desiredOn, true);
                            Log("CHAPEL_LIGHTS SWITCH object="
                                + light.ObjectId + " model="
                                + model.ToString("X16")
                                + " room="
                                + light.RoomId.ToString(
                                    CultureInfo.InvariantCulture)
                                + " on=" + (desiredOn ? "1" : "0"));
                        }
                    }
                    catch (ResetException) { throw; }
                    catch (Exception ex)
                    {
                        LogException("CHAPEL_LIGHTS LAMP", ex);
                    }
                }
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                // An outer failure drops the cache, so the next call takes a fresh snapshot.
                ResetChapelLightCache();
                LogException("CHAPEL_LIGHTS MAINTAIN", ex);
            }
        }
    }
}
