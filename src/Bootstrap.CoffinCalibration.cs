/*
 * Handles three jobs: upkeep for cemetery ghosts, an in-game tool for fitting a sim's lying pose
 * to an open coffin, and funeral membership plus capture of coffin appearance. Calibration state
 * lives in sCoffinCalibrationHolds, keyed by sim description id. Each hold records the session
 * token that was current when it was created, so after a world reset issues a new token, older
 * holds are no longer found and are cancelled when seen in a queue. Commands are checked by
 * CanCoffinCalibrationCommand, then run by ExecuteCoffinCalibration, which edits a hold's profile
 * and reapplies placement. A profile stores the sim's position and axes in the coffin's local
 * frame: CaptureCoffinCalibration produces it and CoffinCalibrationTransform turns it back into a
 * world matrix.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Sims3.SimIFace;
using Sims3.UI;
using static Sims3.UI.ModalDialog;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.ActiveCareer;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects;
using Sims3.UI.Hud;
using Talsavel;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Utilities;
using static Sims3.UI.ObjectPicker;

namespace ZenneLor
{
    public partial class Bootstrap
    {
    /// <summary>
    /// Walks the given sims and, for each ordinary cemetery ghost that is not visible on the
    /// current lot, sends its spirit back to its grave. Each ghost is handled in its own try block,
    /// so one failing ghost is logged and the rest are still processed; ResetException is rethrown
    /// so a script reset is not swallowed.
    /// </summary>
    static void MaintainCemeteryGhosts(Sim[] sims)
    {
        // Both timing tokens are taken before the outer try, so the finally block always has a
        // token to close, even when the method returns early.
        long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("MaintainCemeteryGhosts");
        long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "MaintainCemeteryGhosts");
        try {
        if (sAfterlifeWorldClosing || sims == null) return;
        for (int i = 0; i < sims.Length; i++) {
            Sim ghost = sims[i];
            try {
                if (!IsOrdinaryCemeteryGhost(ghost)) continue;
                ulong dead = ghost.SimDescription.SimDescriptionId;
                // A ghost that is visible again needs no recovery, so its retry and tick
                // bookkeeping is dropped; the next disappearance then starts with fresh counters.
                if (IsCemeteryGhostVisibleAtCurrentLot(ghost)) {
                    sCemeteryReturnRetries.Remove(dead);
                    sCemeteryGhostReturnTicks.Remove(dead);
                    continue;
                }
                InteractionInstance current = ghost.CurrentInteraction;
                if (IsCemeteryReturnAction(current)) continue;
                // TryBeginCemeteryReturn is the gate for an attempt and receives both game ticks
                // and wall-clock ticks. Once it passes, the finally below always calls
                // FinishCemeteryReturn, even on the continue or on an exception.
                if (!TryBeginCemeteryReturn(ghost, dead, SimClock.CurrentTicks, DateTime.UtcNow.Ticks)) continue;
                bool started = false;
                try {
                    // A return already waiting in the queue counts as started, so no second one is
                    // added; started stays true and is passed to FinishCemeteryReturn.
                    foreach (InteractionInstance queued in CeremonyQueueSnapshot(ghost)) {
                        if (IsCemeteryReturnAction(queued)) { started = true; break; }
                    }
                    if (started) continue;
                    // The current interaction is made non-mandatory and player-cancellable first,
                    // because a MustRun interaction could otherwise resist the cancel and block
                    // the return.
                    if (current != null && ghost.InteractionQueue != null) {
                        current.MustRun = false;
                        current.CancellableByPlayer = true;
                        ghost.InteractionQueue.CancelInteraction(current, false);
                    }
                    // The ghost is hidden at once, so it does not linger visibly while the queued
                    // return runs.
                    ghost.SetOpacity(0f, 0f);
                    string detail;
                    started = TryReturnSpiritToGrave(dead, ghost, out detail);
                    Log("CEMETERY_GHOST RECOVER dead=" + dead.ToString(CultureInfo.InvariantCulture) +
                        " returnQueued=" + (started ? "1" : "0") + " detail=" + SafeName(detail));
                } finally {
                    // Receives whether a return was actually queued, so the bookkeeping can tell a
                    // successful attempt from a failed one.
                    FinishCemeteryReturn(ghost, dead, DateTime.UtcNow.Ticks, started);
                }
            } catch (ResetException) { throw; } catch (Exception e) { LogException("CEMETERY_GHOST RECOVER", e); }
        }
        } finally {
            // Profiling ends in the reverse order of Begin, so the two measurements stay properly
            // nested.
            Talsavel.Performance.ProfileClient.End(profileToken);
            Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
        }
    }

    /// <summary>
    /// Calibration is refused while the afterlife world is closing; OwnsCoffinCalibration and
    /// CanCoffinCalibrationCommand both check this.
    /// </summary>
    internal static bool CoffinCalibrationWorldReady { get { return !sAfterlifeWorldClosing; } }
    internal static string CoffinCalibrationToken { get { return sCoffinCalibrationToken; } }

    /// <summary>
    /// Incremented for each new token, so two tokens made within the same tick still differ.
    /// </summary>
    private static int sCoffinCalibrationEpoch;

    /// <summary>
    /// Builds tokens such as hex UTC ticks, a dash, then the epoch number. Only equality with
    /// sCoffinCalibrationToken matters; the format is never parsed.
    /// </summary>
    static string NewCoffinCalibrationToken() {
        sCoffinCalibrationEpoch++;
        return DateTime.UtcNow.Ticks.ToString("X", CultureInfo.InvariantCulture) + "-" +
            sCoffinCalibrationEpoch.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns 0 for a null sim or description, so lookups for such a sim simply miss unless
    /// something is stored under 0.
    /// </summary>
    static ulong CalibrationSimId(Sim sim) {
        return sim != null && sim.SimDescription != null ? sim.SimDescription.SimDescriptionId : 0UL;
    }

    /// <summary>
    /// A stored hold only counts if its token matches the current session; a hold left over from
    /// before a reset yields null here.
    /// </summary>
    internal static CoffinCalibrationHold FindCoffinCalibration(Sim sim) {
        CoffinCalibrationHold hold;
        return sCoffinCalibrationHolds.TryGetValue(CalibrationSimId(sim), out hold) && hold != null &&
            hold.SessionToken == sCoffinCalibrationToken ? hold : null;
    }

    /// <summary>
    /// Start needs no existing hold and a living human townie aged teen or older. CancelAll and
    /// ApplyAll work from any sim while at least one hold exists. ShowValues is always allowed.
    /// Every other command needs this sim's own current hold.
    /// </summary>
    internal static bool CanCoffinCalibrationCommand(Sim sim, int command) {
        if (!CoffinCalibrationWorldReady || sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) {
            return false;
        }
        CoffinCalibrationHold hold = FindCoffinCalibration(sim);
        if (command == CoffinCalibrationCommand.Start) {
            return hold == null && IsHumanTownieDescription(sim.SimDescription) &&
                !IsAfterlifeDead(sim.SimDescription) && sim.SimDescription.TeenOrAbove;
        }
        if (command == CoffinCalibrationCommand.CancelAll || command == CoffinCalibrationCommand.ApplyAll) {
            return sCoffinCalibrationHolds.Count > 0;
        }
        if (command == CoffinCalibrationCommand.ShowValues) {
            return true;
        }
        return hold != null;
    }

    /// <summary>
    /// Adds every definition from CoffinCalibrationCommand.Definitions to the sim, and each one's
    /// availability is then decided by CanCoffinCalibrationCommand.
    /// </summary>
    static void AddCoffinCalibrationInteractions(Sim sim) {
        InteractionDefinition[] definitions = CoffinCalibrationCommand.Definitions;
        for (int i = 0; i < definitions.Length; i++) AddInteraction(sim, definitions[i]);
    }

    /// <summary>
    /// When restore is true, each hold's pose is released before the table is cleared, and a
    /// failure on one hold is logged without stopping the others. A new token is always issued,
    /// which invalidates any hold object still queued somewhere.
    /// </summary>
    static void ResetCoffinCalibrationRuntime(bool restore) {
        if (restore) {
            // The values are copied first, so releasing a pose cannot disturb the dictionary while
            // it is being walked.
            List<CoffinCalibrationHold> restored = new List<CoffinCalibrationHold>(sCoffinCalibrationHolds.Values);
            for (int i = 0; i < restored.Count; i++) {
                try { if (restored[i] != null) restored[i].ReleaseOwnedPose(); }
                catch (Exception e) { LogException("COFFIN_CALIBRATION WORLD_RELEASE", e); }
            }
        }
        sCoffinCalibrationHolds.Clear();
        sCoffinCalibrationToken = NewCoffinCalibrationToken();
    }

    /// <summary>
    /// After a load, a queued calibration hold whose token belongs to an earlier session has no
    /// dictionary entry, so its pose is released and it is cancelled rather than left running
    /// unowned.
    /// </summary>
    static void RecoverLoadedCoffinCalibration(Sim sim) {
        foreach (InteractionInstance queued in CeremonyQueueSnapshot(sim)) {
            CoffinCalibrationHold hold = queued as CoffinCalibrationHold;
            if (hold != null && hold.SessionToken != sCoffinCalibrationToken) {
                hold.ReleaseOwnedPose();
                if (sim.InteractionQueue != null) sim.InteractionQueue.CancelInteraction(hold, false);
            }
        }
    }

    /// <summary>
    /// A hold keeps control only while the world is open, both sim and coffin still exist, the
    /// coffin is placed in the world and not held in an inventory, and the dictionary entry for the
    /// sim is this exact hold from the current session.
    /// </summary>
    internal static bool OwnsCoffinCalibration(CoffinCalibrationHold hold, Sim sim, GameObject coffin) {
        return hold != null && CoffinCalibrationWorldReady && sim != null &&
            !sim.HasBeenDestroyed && coffin != null && !coffin.HasBeenDestroyed &&
            coffin.InWorld && !coffin.InInventory && hold.SessionToken == sCoffinCalibrationToken &&
            FindCoffinCalibration(sim) == hold;
    }

    /// <summary>
    /// Removes the entry only if it is this exact hold, so an old hold cleaning up cannot delete a
    /// newer hold registered for the same sim.
    /// </summary>
    internal static void ForgetCoffinCalibration(CoffinCalibrationHold hold, Sim sim) {
        ulong id = CalibrationSimId(sim);
        CoffinCalibrationHold current;
        if (sCoffinCalibrationHolds.TryGetValue(id, out current) && current == hold) {
            sCoffinCalibrationHolds.Remove(id);
        }
    }

    /// <summary>
    /// Only coffins placed on a lot qualify, and their model instance id must be one of the three
    /// open-coffin ids.
    /// </summary>
    static bool IsCalibrationCoffin(GameObject obj) {
        if (obj == null || obj.HasBeenDestroyed || !obj.InWorld || obj.InInventory) return false;
        ulong model = obj.GetResourceKey().InstanceId;
        return model == Coffin1Open || model == Coffin2Open || model == Coffin3Open;
    }

    /// <summary>
    /// Collects qualifying coffins on the sim's lot that no hold is already targeting, sorted
    /// nearest first. With none it shows a notice and returns null; with exactly one it returns
    /// that coffin without asking; with more it opens a single-choice picker. Cancelling the picker
    /// returns null.
    /// </summary>
    static GameObject PickCalibrationCoffin(Sim sim) {
        List<GameObject> nearby = new List<GameObject>();
        foreach (GameObject obj in Queries.GetObjects<GameObject>()) {
            if (obj.LotCurrent != sim.LotCurrent || !IsCalibrationCoffin(obj)) continue;
            bool inUse = false;
            foreach (CoffinCalibrationHold hold in sCoffinCalibrationHolds.Values) {
                if (hold != null && hold.CoffinTarget == obj) { inUse = true; break; }
            }
            if (!inUse) nearby.Add(obj);
        }
        nearby.Sort(delegate(GameObject a, GameObject b) {
            // Compares squared distances, which avoids square roots and gives the same order; ties
            // fall back to object id, so equal distances always sort the same way.
            int result = (a.Position - sim.Position).LengthSqr().CompareTo((b.Position - sim.Position).LengthSqr());
            return result == 0 ? a.ObjectId.Value.CompareTo(b.ObjectId.Value) : result;
        });
        if (nearby.Count == 0) {
            CoffinCalibrationNotice("На этом участке нет свободного открытого гроба ATS3.");
            return null;
        }
        if (nearby.Count == 1) return nearby[0];
        List<HeaderInfo> headers = new List<HeaderInfo>();
        headers.Add(new HeaderInfo("Открытый гроб", null, 220));
        List<RowInfo> rows = new List<RowInfo>();
        for (int i = 0; i < nearby.Count; i++) {
            GameObject obj = nearby[i];
            // Maps the model id to a display number 1, 2 or 3; any id that is not the first or
            // second model is shown as 3, which here can only be the third open model.
            int model = obj.GetResourceKey().InstanceId == Coffin1Open ? 1 :
                (obj.GetResourceKey().InstanceId == Coffin2Open ? 2 : 3);
            List<ColumnInfo> cells = new List<ColumnInfo>();
            cells.Add(new TextColumn("Гроб " + (i + 1).ToString(CultureInfo.InvariantCulture) +
                " · модель " + model.ToString(CultureInfo.InvariantCulture) + " · " +
                (obj.Position - sim.Position).Length().ToString("0.0", CultureInfo.InvariantCulture) + " м"));
            rows.Add(new RowInfo(obj, cells));
        }
        List<TabInfo> tabs = new List<TabInfo>();
        tabs.Add(new TabInfo("shop_all_r2", "Гробы", rows));
        // The last argument limits the picker to one selection, so only the first selected row is
        // read.
        List<RowInfo> selected = ObjectPickerDialog.Show(
            "Выбери гроб для примерки", "Выбрать", "Отмена", tabs, headers, 1);
        return selected != null && selected.Count > 0 ? selected[0].Item as GameObject : null;
    }

    /// <summary>
    /// Uses the stored serialized profile if it parses, and otherwise the built-in default.
    /// </summary>
    static CoffinPoseProfile SavedCoffinProfile() {
        CoffinPoseProfile saved;
        return CoffinPoseProfile.TryRead(sCoffinCalibrationProfile, out saved)
            ? saved : CoffinPoseProfile.Default();
    }

    static void CoffinCalibrationNotice(string text) {
        ShowAfterlifeDiagnosticDialog("Afterlife — поза в гробу", text, PauseMode.PauseTutorial);
    }

    /// <summary>
    /// Runs one calibration command for the sim after the same permission check the menu uses, and
    /// returns whether the command took effect.
    /// </summary>
    internal static bool ExecuteCoffinCalibration(Sim sim, int command) {
        if (!CanCoffinCalibrationCommand(sim, command)) return false;
        CoffinCalibrationHold active = FindCoffinCalibration(sim);
        if (command == CoffinCalibrationCommand.Start) {
            if (!Animation.ClipExists(CoffinPoseProfile.PoseInstance, 0U)) {
                CoffinCalibrationNotice("Не удалось загрузить встроенную позу. Закрой игру и переустанови Afterlife через прежний батник.");
                return false;
            }
            // At most three sims may hold a calibration pose at the same time.
            if (sCoffinCalibrationHolds.Count >= 3) {
                CoffinCalibrationNotice("Одновременно можно примерять позу на трёх симах.");
                return false;
            }
            GameObject selected = PickCalibrationCoffin(sim);
            // The coffin is checked again after the picker closes, because the dialog waits for
            // the player and the coffin may have changed in the meantime.
            if (selected == null || !IsCalibrationCoffin(selected)) return false;
            foreach (CoffinCalibrationHold other in sCoffinCalibrationHolds.Values) {
                if (other != null && other.CoffinTarget == selected) {
                    return false;
                }
            }
            CoffinPoseProfile saved = SavedCoffinProfile() ?? CoffinPoseProfile.Default();
            CoffinCalibrationHold hold = new CoffinCalibrationHold();
            // The hold gets its own copy of the saved profile, so adjusting it never changes the
            // saved profile or another hold.
            hold.Profile = saved.Copy();
            hold.SessionToken = sCoffinCalibrationToken;
            InitSpiritSharedNativeAction(hold, CoffinCalibrationHold.Singleton, selected, sim,
                InteractionPriorityLevel.UserDirected);
            if (sim.InteractionQueue == null) return false;
            sim.InteractionQueue.CancelAllInteractions();
            // The hold is registered before it is queued, so OwnsCoffinCalibration already
            // recognises it when it starts to run; if AddNext refuses it, the entry is removed
            // again.
            sCoffinCalibrationHolds[CalibrationSimId(sim)] = hold;
            if (!sim.InteractionQueue.AddNext(hold)) {
                ForgetCoffinCalibration(hold, sim);
                return false;
            }
            return true;
        }
        if (command == CoffinCalibrationCommand.Cancel) { StopCoffinCalibration(active); return true; }
        if (command == CoffinCalibrationCommand.CancelAll) {
            List<CoffinCalibrationHold> all = new List<CoffinCalibrationHold>(sCoffinCalibrationHolds.Values);
            for (int i = 0; i < all.Count; i++) StopCoffinCalibration(all[i]);
            return true;
        }
        if (command == CoffinCalibrationCommand.ShowValues) {
            // Shows the live profile of this sim's hold if there is one, otherwise the saved one.
            // The offset shown is Values 0 to 2, and the move step is converted from metres to
            // centimetres.
            CoffinPoseProfile profile = active != null ? active.Profile : SavedCoffinProfile();
            string text = profile == null ? "Эталон ещё не сохранён." :
                "Поза: a_Unfathomable_vamppack2\n" +
                "Смещение относительно гроба, м: " +
                profile.Values[0].ToString("0.0000", CultureInfo.InvariantCulture) + "; " +
                profile.Values[1].ToString("0.0000", CultureInfo.InvariantCulture) + "; " +
                profile.Values[2].ToString("0.0000", CultureInfo.InvariantCulture) + "\n" +
                "Шаг перемещения: " + (profile.MoveStep * 100.0).ToString("0.####", CultureInfo.InvariantCulture) + " см\n" +
                "Шаг поворота: " + profile.TurnStep.ToString("0.####", CultureInfo.InvariantCulture) + "°\n\n" +
                (active == null ? "Эталон для новых примерок." : (active.Ready ? "Сим в позе." : "Ожидание завершения предыдущего действия."));
            CoffinCalibrationNotice(text);
            return true;
        }
        if (command == CoffinCalibrationCommand.ApplyAll) {
            CoffinPoseProfile profile = SavedCoffinProfile();
            if (profile == null) { CoffinCalibrationNotice("Сначала сохрани эталон."); return false; }
            ApplyCoffinProfileToAll(profile);
            return true;
        }
        // Every command below changes a live pose, so the hold must exist and report Ready.
        if (active == null || !active.Ready) { CoffinCalibrationNotice("Дождись, пока сим примет позу."); return false; }
        // Turn steps are 1°, 5° or 90°; any command in this range other than Step1 or Step5 is
        // treated as 90°.
        if (command >= CoffinCalibrationCommand.Step1 && command <= CoffinCalibrationCommand.Step90) {
            active.Profile.TurnStep = command == CoffinCalibrationCommand.Step1 ? 1.0 :
                (command == CoffinCalibrationCommand.Step5 ? 5.0 : 90.0);
            return true;
        }
        if (command >= CoffinCalibrationCommand.MoveStep1Cm && command <= CoffinCalibrationCommand.MoveStep90Cm) {
            // Move steps are kept in metres: 1 cm is 0.01, 5 cm is 0.05, and anything else in the
            // range is 0.9.
            active.Profile.MoveStep = command == CoffinCalibrationCommand.MoveStep1Cm ? 0.01 :
                (command == CoffinCalibrationCommand.MoveStep5Cm ? 0.05 : 0.9);
            return true;
        }
        if (command == CoffinCalibrationCommand.Save) {
            // Reads the sim's actual transform relative to the coffin rather than trusting the
            // profile, so the saved values match the pose as it is shown.
            CoffinPoseProfile exact = CaptureCoffinCalibration(sim, active.CoffinTarget, active.Profile);
            if (exact == null || !exact.IsValid()) {
                CoffinCalibrationNotice("Положение не удалось сохранить.");
                return false;
            }
            sCoffinCalibrationProfile = exact.Serialize();
            Log("COFFIN_CALIBRATION_PROFILE " + sCoffinCalibrationProfile);
            ApplyCoffinProfileToAll(exact);
            CoffinCalibrationNotice("Эталон сохранён относительно гроба и применён ко всем симам на примерке. Новые примерки тоже будут использовать его.");
            return true;
        }
        if (command == CoffinCalibrationCommand.Recall) {
            CoffinPoseProfile saved = SavedCoffinProfile();
            if (saved == null) { CoffinCalibrationNotice("Сначала сохрани эталон."); return false; }
            active.Profile = saved.Copy();
            active.ApplyPlacement();
            return true;
        }
        if (command == CoffinCalibrationCommand.Reset) { active.Profile = CoffinPoseProfile.Default(); active.ApplyPlacement(); return true; }
        if (command == CoffinCalibrationCommand.SetMoveStep || command == CoffinCalibrationCommand.SetTurnStep) {
            bool moveStep = command == CoffinCalibrationCommand.SetMoveStep;
            // The move step is shown and entered in centimetres but stored in metres. For example,
            // input "2,5" becomes "2.5", is parsed as 2.5, passes the 0.01 to 100 range and is
            // stored as 0.025.
            double current = moveStep ? active.Profile.MoveStep * 100.0 : active.Profile.TurnStep;
            string text = StringInputDialog.Show(
                "Шаг подгонки", moveStep ? "Шаг перемещения в сантиметрах (0,01–100):" : "Шаг поворота в градусах (0,01–180):",
                current.ToString("0.####", CultureInfo.InvariantCulture));
            if (text == null) return false;
            double value;
            if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) ||
                value < 0.01 || value > (moveStep ? 100.0 : 180.0)) {
                CoffinCalibrationNotice("Введи число в указанном диапазоне.");
                return false;
            }
            if (moveStep) active.Profile.MoveStep = value / 100.0; else active.Profile.TurnStep = value;
            return true;
        }
        // Nudge commands edit a copy, and the hold keeps it only if Move or Rotate reports a
        // change; a rejected nudge leaves the hold as it was.
        CoffinPoseProfile preview = active.Profile.Copy();
        // Commands from 10 to 15 move and commands from 16 up rotate. Each pair of commands shares
        // a group, and even offsets go positive. For example, command 13 gives axis 3, direction
        // -1 and group 1, so Move(1, -1); command 16 gives axis 0, direction +1 and group 0, so
        // Rotate(0, +1).
        int axis = command < 16 ? command - 10 : command - 16;
        int direction = axis % 2 == 0 ? 1 : -1;
        int group = axis / 2;
        bool changed = command < 16
            ? preview.Move(group, direction)
            : preview.Rotate(group, direction);
        if (!changed) return false;
        active.Profile = preview;
        active.ApplyPlacement();
        return true;
    }

    /// <summary>
    /// Each hold gets its own copy of the profile. Only holds that are already Ready are re-placed;
    /// holds that are not Ready only have the profile stored.
    /// </summary>
    static void ApplyCoffinProfileToAll(CoffinPoseProfile profile) {
        List<CoffinCalibrationHold> all = new List<CoffinCalibrationHold>(sCoffinCalibrationHolds.Values);
        for (int i = 0; i < all.Count; i++) {
            CoffinCalibrationHold active = all[i];
            if (active != null) {
                active.Profile = profile.Copy();
                if (active.Ready) {
                    active.ApplyPlacement();
                }
            }
        }
    }

    static void StopCoffinCalibration(CoffinCalibrationHold hold) {
        if (hold == null) return;
        // The posing sim is read before the pose is released, and then the hold is cancelled with
        // a user-cancel exit reason.
        Sim sim = hold.PosingSim;
        hold.ReleaseOwnedPose();
        if (sim != null && !sim.HasBeenDestroyed && sim.InteractionQueue != null) {
            sim.AddExitReason(ExitReason.UserCanceled);
            sim.InteractionQueue.CancelInteraction(hold, false);
        }
    }

    /// <summary>
    /// Reads three consecutive doubles as a vector: offset 0 is the position offset, and offsets 3,
    /// 6 and 9 are the right, up and forward axes, all in the coffin's local frame.
    /// </summary>
    static Vector3 CalibrationVector(double[] values, int offset) {
        return new Vector3((float)values[offset], (float)values[offset + 1], (float)values[offset + 2]);
    }

    /// <summary>
    /// Turns a profile into a world matrix by rotating each local axis through the coffin transform
    /// and adding the rotated local offset to the coffin position. It is the inverse of
    /// CaptureCoffinCalibration, so a captured profile rebuilds the captured pose for the same
    /// coffin.
    /// </summary>
    internal static Matrix44 CoffinCalibrationTransform(GameObject coffin, CoffinPoseProfile profile) {
        Matrix44 baseTransform = coffin.Transform;
        Vector3 x = baseTransform.TransformVector(CalibrationVector(profile.Values, 3));
        Vector3 y = baseTransform.TransformVector(CalibrationVector(profile.Values, 6));
        Vector3 z = baseTransform.TransformVector(CalibrationVector(profile.Values, 9));
        Vector3 position = new Vector3(baseTransform.pos) +
            baseTransform.TransformVector(CalibrationVector(profile.Values, 0));
        return new Matrix44(new Vector4(x.x, x.y, x.z, 0), new Vector4(y.x, y.y, y.z, 0),
            new Vector4(z.x, z.y, z.z, 0), new Vector4(position.x, position.y, position.z, 1));
    }

    /// <summary>
    /// Each component may differ by up to 0.000001 before counting as a change, so tiny float noise
    /// does not trigger re-placement.
    /// </summary>
    static bool CalibrationVectorChanged(Vector4 left, Vector4 right) {
        return System.Math.Abs(left.x - right.x) > 0.000001f || System.Math.Abs(left.y - right.y) > 0.000001f ||
            System.Math.Abs(left.z - right.z) > 0.000001f || System.Math.Abs(left.w - right.w) > 0.000001f;
    }

    internal static bool CoffinCalibrationTransformChanged(Matrix44 left, Matrix44 right) {
        return CalibrationVectorChanged(left.right, right.right) ||
            CalibrationVectorChanged(left.up, right.up) ||
            CalibrationVectorChanged(left.at, right.at) ||
            CalibrationVectorChanged(left.pos, right.pos);
    }

    /// <summary>
    /// Stores the sim's position as a coffin-local point and its three axes as coffin-local
    /// directions, using the same twelve-value layout that CoffinCalibrationTransform reads. Step
    /// sizes and any other fields come from the copy of previous. The result is null if it fails
    /// validation.
    /// </summary>
    static CoffinPoseProfile CaptureCoffinCalibration(GameObject sim, GameObject coffin, CoffinPoseProfile previous) {
        if (sim == null || sim.HasBeenDestroyed || !IsCalibrationCoffin(coffin)) return null;
        Matrix44 coffinTransform = coffin.Transform;
        Matrix44 simTransform = sim.Transform;
        CoffinPoseProfile captured = previous.Copy();
        Vector3[] local = new Vector3[4];
        local[0] = coffinTransform.InverseTransformPoint(new Vector3(simTransform.pos));
        local[1] = coffinTransform.InverseTransformVector(new Vector3(simTransform.right));
        local[2] = coffinTransform.InverseTransformVector(new Vector3(simTransform.up));
        local[3] = coffinTransform.InverseTransformVector(new Vector3(simTransform.at));
        for (int v = 0; v < local.Length; v++) {
            captured.Values[v * 3] = local[v].x;
            captured.Values[v * 3 + 1] = local[v].y;
            captured.Values[v * 3 + 2] = local[v].z;
        }
        return captured.IsValid() ? captured : null;
    }

    /// <summary>
    /// Adds a dead sim to the funeral list. Returns true without adding anything if the sim is
    /// already listed, fails if the list belongs to another household, and fails beyond three
    /// members; detail holds the reason on failure.
    /// </summary>
    static bool RememberFuneralMember(SimDescription dead, global::Sims3.Gameplay.CAS.Household household,
        int tier, out string detail)
    {
        detail = "";
        if (dead == null || household == null) {
            detail = "Не найден умерший или его семья."; return false;
        }
        foreach (FuneralMember member in sFuneralMembers) {
            // A repeat call for a sim already listed succeeds, so callers may register the same
            // sim more than once.
            if (member.Dead != null && member.Dead.SimDescriptionId == dead.SimDescriptionId) return true;
            if (member.HouseholdId != household.HouseholdId) {
                detail = "Прощание уже организовано для другой семьи."; return false;
            }
        }
        if (sFuneralMembers.Count >= 3) {
            detail = "В одной прощальной церемонии поддерживается до трёх умерших."; return false;
        }
        FuneralMember added = new FuneralMember();
        added.Dead = dead; added.HouseholdId = household.HouseholdId; added.Tier = tier;
        sFuneralMembers.Add(added);
        Log("COFFIN_FUNERAL MEMBER dead=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
            " count=" + sFuneralMembers.Count.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Copies the design presets of the coffin and table used for this member into the member. In
    /// home mourning these are the stored mourning objects; on the ceremony lot they come from the
    /// member's non-preview coffin binding. Returns true even when no coffin is found.
    /// </summary>
    static bool CaptureFuneralMemberAppearance(FuneralMember member, out string detail) {
        detail = "";
        if (member == null || member.Dead == null) {
            detail = "Не найден умерший для переноса оформления.";
            return false;
        }
        GameObject coffin = null, table = null;
        if (!sCoffinAtCeremonyLot && member.Dead.SimDescriptionId == sMourningDeceasedSimId) {
            coffin = sMourningCoffin; table = sMourningTable;
        } else if (sCoffinAtCeremonyLot) {
            foreach (CoffinBodyBinding b in sCoffinBodies) {
                if (b == null || b.Preview || b.Dead == null ||
                    b.Dead.SimDescriptionId != member.Dead.SimDescriptionId) continue;
                coffin = b.Coffin;
                int coffinIndex = sFuneralCoffins.IndexOf(coffin);
                // Funeral coffins and tables are parallel lists, so the table is the one at the
                // coffin's index; if that index has no table, only the coffin is used.
                if (coffinIndex < 0 || coffinIndex >= sFuneralTables.Count) break;
                table = sFuneralTables[coffinIndex];
                break;
            }
        }
        try {
            if (coffin != null && !coffin.HasBeenDestroyed) {
                string preset = ObjectDesigner.GetObjectDesignPreset(coffin.ObjectId);
                // An empty preset is skipped, so a value captured earlier is not overwritten with
                // nothing.
                if (!string.IsNullOrEmpty(preset)) member.CoffinPreset = preset;
            }
            if (table != null && !table.HasBeenDestroyed) {
                string preset = ObjectDesigner.GetObjectDesignPreset(table.ObjectId);
                if (!string.IsNullOrEmpty(preset)) member.TablePreset = preset;
            }
            return true;
        } catch (ResetException) { throw; }
        catch (Exception e) {
            detail = "Не удалось сохранить оформление домашнего гроба: " + e.Message;
            LogException("COFFIN_APPEARANCE CAPTURE", e);
            return false;
        }
    }

    /// <summary>
    /// Searches only the direct children of root, not deeper descendants, and returns the first
    /// element whose name and attribute both match.
    /// </summary>
    static XmlElement FindFuneralPresetElement(XmlElement root, string element, string attribute, string value)
    {
        foreach (XmlNode child in root.ChildNodes) {
            XmlElement childElement = child as XmlElement;
            if (childElement != null && childElement.Name == element && childElement.GetAttribute(attribute) == value) {
                return childElement;
            }
        }
        return null;
    }

}
}
