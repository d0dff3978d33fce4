/*
 * Saves a cemetery lot's cathedral scenes and burial sectors into the lot description, and later
 * rebuilds them on whatever lot carries that description. Every saved position is stored relative
 * to a frame taken from three props on the lot, each the only one of its kind there. Saving runs
 * SavePortableCathedral, then CathedralCapture, then PortableCathedralCodec, and reads the text
 * back to check it. Restoring finds the props again with CathedralResolveFrame and runs
 * CathedralApply, either from the menu or from MaintainPortableCathedralSettings after world
 * events. Per-lot receipt and suppression maps keep a profile from being applied twice or in a new
 * city.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.SimIFace.Enums;
using Sims3.UI;
using Talsavel.Performance;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// True once a main cemetery lot is set. It decides whether a capture is the main one and
        /// whether an additional profile may be applied, and it is among the fields that
        /// CathedralSettingsBackup snapshots.
        /// </summary>
        private static bool sCemeteryLotConfigured;
        /// <summary>
        /// Records that the three World handlers are subscribed, so ResetPortableCathedralRuntime
        /// removes only what InitializePortableCathedralSettings added.
        /// </summary>
        private static bool sPortableCathedralHooks;
        /// <summary>
        /// Set by events, by initialization and by a CathedralApply that finds a ceremony running.
        /// MaintainPortableCathedralSettings clears it before scanning, so each request leads to at
        /// most one scan.
        /// </summary>
        private static bool sPortableCathedralPending;
        /// <summary>
        /// True only while CathedralApply writes settings. The finally block clears it on every
        /// path, and maintenance skips while it is set.
        /// </summary>
        private static bool sPortableCathedralImporting;
        /// <summary>
        /// Counts captures in this session, so two tokens made within the same tick still differ;
        /// the first capture ends its token with "-1".
        /// </summary>
        private static int sPortableCathedralTokenSerial;

        /// <summary>
        /// A saved anchor votes only when exactly one lot object has its kind; missing or repeated
        /// models simply give no vote. CathedralFrame.TryChoose then weighs the votes against the
        /// number of saved anchors to decide whether a frame can be trusted.
        /// </summary>
        private static bool CathedralResolveFrame(
            Lot lot, PortableCathedralProfile p, out CathedralFrame frame)
        {
            List<GameObject> objects = CathedralAnchorObjects(lot);
            List<CathedralFrame> votes = new List<CathedralFrame>();
            foreach (CathedralAnchor anchor in p.Anchors)
            {
                GameObject found = null; int count = 0;
                foreach (GameObject o in objects)
                    if (anchor.SameKind(CathedralObjectKind(o))) { found = o; count++; }
                // The vote pairs the anchor's saved local position and heading with the world
                // position and heading of the matched object.
                if (count == 1) votes.Add(CathedralFrame.FromAnchor(
                    anchor, CathedralValue(found.Position), CathedralValue(found.ForwardVector)));
            }
            return CathedralFrame.TryChoose(votes, p.Anchors.Count, out frame);
        }

        /// <summary>
        /// Builds a profile in the local coordinates of a frame set on the first chosen prop. The
        /// same layout can then be rebuilt after the lot is moved or turned. All failures are
        /// InvalidOperationException with text meant for the player.
        /// </summary>
        private static PortableCathedralProfile CathedralCapture(Lot lot, out CathedralFrame frame)
        {
            if (CathedralCeremonyBusy())
                throw new InvalidOperationException("Сохраните настройки после завершения текущего прощания.");
            if (!IsRegisteredCemeteryLotId(lot.LotId))
                throw new InvalidOperationException("Сначала назначьте этот участок кладбищем.");
            PortableCathedralProfile p = new PortableCathedralProfile();
            // The token identifies this save. Save compares it on read-back, and the suppression
            // map compares it to tell one save from a later one.
            p.Token = "AL-" + DateTime.UtcNow.Ticks.ToString("X", CultureInfo.InvariantCulture) + "-"
                + (++sPortableCathedralTokenSerial).ToString(CultureInfo.InvariantCulture);
            // Only the lot registered as the main cemetery captures chapel scenes and the coffin
            // pose; any other lot is saved as an additional cemetery.
            p.Main = sCemeteryLotConfigured && sCemeteryLotId == lot.LotId;
            List<GameObject> objects = CathedralAnchorObjects(lot);
            List<GameObject> chosen = new List<GameObject>();
            // Tiers: a speech prop in the cathedral room first, then other props
            // in that room, then any unique prop on the lot.
            for (int tier = 0; tier < 3 && chosen.Count < 3; tier++)
                foreach (GameObject o in objects)
                {
                    // Skips objects already taken in an earlier tier and stops adding once three
                    // are chosen.
                    if (chosen.Count >= 3 || chosen.Contains(o)) continue;
                    // For a non-main lot inRoom is always false, so tiers 0 and 1 add nothing and
                    // every anchor comes from tier 2, in enumeration order.
                    bool inRoom = p.Main && o.RoomId == sChapelRoomId;
                    if (tier == 0 && (!inRoom || !IsCeremonySpeechProp(o))) continue;
                    if (tier == 1 && !inRoom) continue;
                    CathedralAnchor kind = CathedralObjectKind(o);
                    // The count includes the object itself, so similar == 1 means its kind is
                    // unique on the lot, which CathedralResolveFrame needs later to match it.
                    int similar = 0; foreach (GameObject other in objects)
                        if (kind.SameKind(CathedralObjectKind(other))) similar++;
                    if (similar == 1) chosen.Add(o);
                }
            if (chosen.Count < 3)
                throw new InvalidOperationException("Для надёжного переноса нужны три постоянных предмета разных моделей, каждый в единственном экземпляре на участке. Подойдут кафедра и два разных предмета декора. Оставьте их в соборе при сохранении участка.");
            // The frame's origin is the basis prop's position and its heading is the prop's
            // forward vector on the x/z plane, so the basis anchor's own local position is its
            // frame origin.
            GameObject basis = chosen[0];
            frame = new CathedralFrame(CathedralValue(basis.Position), basis.ForwardVector.x, basis.ForwardVector.z);
            foreach (GameObject o in chosen)
            {
                CathedralAnchor kind = CathedralObjectKind(o);
                kind.Position = frame.LocalPoint(CathedralValue(o.Position));
                kind.Forward = frame.LocalDirection(CathedralValue(NormalizeHorizontalForward(o.ForwardVector)));
                p.Anchors.Add(kind);
            }
            if (p.Main)
            {
                // The marked chapel room must belong to this lot and have a positive id.
                if (!sChapelRoomConfigured || sChapelRoomLotId != lot.LotId || sChapelRoomId <= 0)
                    throw new InvalidOperationException("Сначала отметьте комнату собора.");
                // Scene n holds n coffin places, so scenes 1 to 3 give six scene points in all.
                for (int scene = 1; scene <= 3; scene++)
                {
                    if (!IsChapelSceneComplete(scene))
                        throw new InvalidOperationException("Сначала сохраните расстановки на один, два и три гроба.");
                    for (int index = 0; index < scene; index++)
                    {
                        // The model field name is built from scene and place; for scene 2, index 1
                        // it reads "sChapelS2P2Model". The field is read by reflection.
                        string modelField = "sChapelS" + scene.ToString(CultureInfo.InvariantCulture)
                            + "P" + (index + 1).ToString(CultureInfo.InvariantCulture) + "Model";
                        FieldInfo modelInfo = typeof(Bootstrap).GetField(modelField,
                            BindingFlags.NonPublic | BindingFlags.Static);
                        Vector3 table, tableForward, coffin, coffinForward;
                        int tableRoom, coffinModel;
                        string coffinTag;
                        // Throws when the field is absent, the model is below 1, or either the
                        // table or the coffin snapshot is missing.
                        if (modelInfo == null || (int)modelInfo.GetValue(null) < 1
                            || !TryGetChapelScenePoint(scene, index, out table, out tableForward, out tableRoom, out coffinTag)
                            || !TryGetChapelSceneCoffinSnapshot(scene, index, out coffin, out coffinForward, out coffinModel))
                            throw new InvalidOperationException("Пересохраните расстановку через команду сохранения готовой сцены, чтобы записать столы и гробы вместе.");
                        // Tables, coffins and their headings are all stored in frame space.
                        // Headings are made horizontal first.
                        p.Scenes.Add(new CathedralScenePoint {
                            Scene = scene, Index = index, Model = coffinModel,
                            Table = frame.LocalPoint(CathedralValue(table)),
                            TableForward = frame.LocalDirection(CathedralValue(NormalizeHorizontalForward(tableForward))),
                            Coffin = frame.LocalPoint(CathedralValue(coffin)),
                            CoffinForward = frame.LocalDirection(CathedralValue(NormalizeHorizontalForward(coffinForward)))
                        });
                    }
                }
                // The chapel point is the table of scene 1, place 0, the first scene point added.
                // CathedralApply uses it to find the room on the target lot.
                p.Chapel = p.Scenes[0].Table;
                p.Pose = SavedCoffinProfile().Serialize();
            }
            // Sectors assigned to other lots, or not assigned at all, are skipped. A sector that
            // is assigned to this lot but has no finished layout grid fails the whole capture.
            foreach (int number in GetSavedCemeterySectorNumbers())
            {
                bool assigned; ulong cemeteryId; int room; Vector3 seed, forward;
                if (!TryGetCemeterySectorRaw(number, out assigned, out cemeteryId, out room, out seed, out forward)
                    || !assigned || cemeteryId != lot.LotId) continue;
                Lot sectorLot; Vector3 layoutForward; float cell; List<Vector3> points; string detail;
                if (!TryGetCemeterySectorLayout(number, out sectorLot, out layoutForward, out cell, out points, out detail)
                    || sectorLot == null || sectorLot.LotId != lot.LotId)
                    throw new InvalidOperationException("Пересохраните секторы захоронений: для переноса нужна готовая сетка каждого сектора.");
                CathedralSector sector = new CathedralSector();
                sector.Number = number;
                sector.Seed = frame.LocalPoint(CathedralValue(seed));
                sector.Forward = frame.LocalDirection(CathedralValue(NormalizeHorizontalForward(forward)));
                Vector3 reference;
                sector.HasReference = TryGetCemeterySectorReference(number, out reference);
                sector.Reference = sector.HasReference ? frame.LocalPoint(CathedralValue(reference)) : default(CathedralPoint);
                sector.HasCorner = CemeterySectorCornerASet(number);
                // The corner A flag decides whether the corner B point is stored.
                sector.Corner = sector.HasCorner ? frame.LocalPoint(CathedralValue(GetCemeterySectorCornerB(number))) : default(CathedralPoint);
                sector.Cell = cell;
                sector.LayoutForward = frame.LocalDirection(CathedralValue(NormalizeHorizontalForward(layoutForward)));
                foreach (Vector3 v in points) sector.Points.Add(frame.LocalPoint(CathedralValue(v)));
                // A main profile renumbers its sectors 1, 2, 3, and so on, in capture order; an
                // additional profile keeps the original numbers. CathedralApply moves any number
                // already in use.
                if (p.Main) sector.Number = p.Sectors.Count + 1;
                p.Sectors.Add(sector);
            }
            if (p.Sectors.Count == 0)
                throw new InvalidOperationException("Сначала сохраните хотя бы один сектор захоронений на этом участке.");
            // The profile checks itself last; whatever it throws reaches the catch in
            // SavePortableCathedral.
            p.Validate();
            return p;
        }

        /// <summary>Store the cathedral's own configuration into its lot description. Menu action.</summary>
        internal static bool SavePortableCathedral(Sim target, out string detail)
        {
            detail = "";
            Lot lot = target == null ? null : target.LotCurrent;
            if (lot == null) { detail = "Подведите сима к настроенному собору."; return false; }
            // The old description is kept so it can be put back if any later step fails.
            string old = CathedralDescription(lot);
            try
            {
                CathedralFrame frame;
                PortableCathedralProfile p = CathedralCapture(lot, out frame);
                // WithProfile merges the encoded profile into the existing description text.
                string encoded = PortableCathedralCodec.Encode(p), updated = PortableCathedralCodec.WithProfile(old, encoded);
                lot.Description = updated;
                // Reads the description back and decodes it. The save counts only if the token
                // matches and the whole text is exactly what was written, which catches a
                // description the game cut short or changed.
                PortableCathedralProfile check = PortableCathedralCodec.Decode(CathedralDescription(lot));
                if (check.Token != p.Token || CathedralDescription(lot) != updated)
                    throw new InvalidOperationException("Игра не сохранила описание участка полностью.");
                if (sPortableCathedralReceipts == null) sPortableCathedralReceipts = new Dictionary<ulong, string>();
                if (sPortableCathedralSuppressed == null) sPortableCathedralSuppressed = new Dictionary<ulong, string>();
                // The receipt lets the automatic scan skip this lot while the profile and frame
                // stay unchanged. Removing the suppression entry lets the new token be restored
                // again.
                sPortableCathedralReceipts[lot.LotId] = CathedralReceipt(p, frame);
                sPortableCathedralSuppressed.Remove(lot.LotId);
                detail = "Настройки собора сохранены для переноса. Сохраните игру, затем заново сохраните участок в библиотеку и экспортируйте его через «Поделиться».\n\nСохраните служебную запись [ALCH1:…] в описании участка: она переносит настройки. В новом городе потребуется назначить смотрителя.";
                Log("PORTABLE_CATHEDRAL SAVE lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture)
                    + " scenes=" + p.Scenes.Count.ToString(CultureInfo.InvariantCulture)
                    + " sectors=" + p.Sectors.Count.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception e)
            {
                // The rollback's own errors are swallowed, so the player still gets a message.
                try { lot.Description = old; } catch { }
                // Only InvalidOperationException text is shown to the player; other errors get a
                // general message and are logged.
                detail = e is InvalidOperationException ? e.Message
                    : "Не удалось сохранить настройки для переноса. Проверьте расстановки и секторы собора.";
                LogException("PORTABLE_CATHEDRAL SAVE", e);
                return false;
            }
        }

        /// <summary>
        /// Rejects NaN or infinite coordinates first, then any point that does not fall on this
        /// same lot. For example, a frame resolved with the wrong rotation can put a point past the
        /// lot edge.
        /// </summary>
        private static void CathedralCheckPoint(Lot lot, CathedralPoint point)
        {
            if (float.IsNaN(point.X) || float.IsNaN(point.Y) || float.IsNaN(point.Z)
                || float.IsInfinity(point.X) || float.IsInfinity(point.Y) || float.IsInfinity(point.Z))
                throw new InvalidOperationException("Недопустимая позиция в настройках собора.");
            Lot atPoint = LotManager.GetLotAtPoint(CathedralVector(point));
            if (atPoint == null || atPoint.LotId != lot.LotId)
                throw new InvalidOperationException("Сохранённая расстановка выходит за границы участка. Проверьте поворот и положение здания.");
        }

        /// <summary>
        /// Snapshots, by reflection, the value of every static field that CathedralApply may write,
        /// matched by name prefix or exact name, so a failed apply can set each one back.
        /// </summary>
        private static Dictionary<FieldInfo, object> CathedralSettingsBackup()
        {
            Dictionary<FieldInfo, object> v = new Dictionary<FieldInfo, object>();
            foreach (FieldInfo f in typeof(Bootstrap).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                string n = f.Name;
                if (n.StartsWith("sChapelS", StringComparison.Ordinal) || n.StartsWith("sCemeterySector", StringComparison.Ordinal)
                    || n == "sCemeteryLotConfigured" || n == "sCemeteryLotId" || n == "sAdditionalCemeteryLotStore"
                    || n == "sChapelRoomConfigured" || n == "sChapelRoomLotId" || n == "sChapelRoomId" || n == "sCoffinCalibrationProfile")
                    v[f] = f.GetValue(null);
            }
            return v;
        }

        /// <summary>
        /// Fully clears every saved sector tied to lotId: raw data, reference, corner flag, corner
        /// point and layout. Sectors from an earlier import therefore do not survive beside the new
        /// ones.
        /// </summary>
        private static void CathedralRemoveLotSectors(ulong lotId)
        {
            foreach (int n in GetSavedCemeterySectorNumbers())
            {
                bool s; ulong id; int r; Vector3 sd, f;
                if (TryGetCemeterySectorRaw(n, out s, out id, out r, out sd, out f) && s && id == lotId)
                {
                    SetCemeterySectorRaw(n, false, 0, 0, Vector3.Zero, Vector3.UnitZ);
                    SetCemeterySectorReference(n, false, Vector3.Zero);
                    SetCemeterySectorCornerAFlag(n, false);
                    SetCemeterySectorCornerB(n, Vector3.Zero);
                    SetCemeterySectorLayout(n, false, 0, 1F, Vector3.UnitZ, null);
                }
            }
        }

        /// <summary>
        /// All checks run before any field changes, and the backup is taken only after them. With
        /// explicitChoice false, a matching receipt means the profile is already applied and the
        /// method returns true at once.
        /// </summary>
        private static bool CathedralApply(Lot lot, PortableCathedralProfile p, CathedralFrame frame, bool explicitChoice, out string detail)
        {
            detail = "";
            p.Validate();
            // A running ceremony sets pending again, so a later maintenance pass retries.
            if (CathedralCeremonyBusy()) { detail = "Восстановите настройки после завершения текущего прощания."; sPortableCathedralPending = true; return false; }
            // Refuses to replace a different main cemetery while its lot still exists; a main lot
            // that no longer exists may be taken over.
            if (p.Main && sCemeteryLotConfigured && sCemeteryLotId != lot.LotId && LotManager.GetLot(sCemeteryLotId) != null)
            { detail = "В городе уже назначен другой главный собор. Сначала сбросьте его настройку через существующую команду нового города."; return false; }
            if (!p.Main && !sCemeteryLotConfigured)
            { detail = "Сначала установите главный собор."; return false; }
            if (!explicitChoice && CathedralHasReceipt(lot, p, frame)) return true;
            CathedralCheckPoint(lot, frame.WorldPoint(p.Chapel));
            // The chapel point's room becomes the room for the whole scene; it is 0 for an
            // additional profile.
            int room = p.Main ? World.GetRoomId(CathedralVector(frame.WorldPoint(p.Chapel))) : 0;
            if (p.Main && room <= 0)
                throw new InvalidOperationException("Сохранённая комната собора не найдена. Проверьте стены и расстановку здания.");
            CoffinPoseProfile pose;
            // The coffin pose string must parse before anything is written; the string itself is
            // what gets stored.
            if (p.Main && !CoffinPoseProfile.TryRead(p.Pose, out pose))
                throw new InvalidOperationException("Подгонка тела в гробу повреждена.");
            foreach (CathedralScenePoint sp in p.Scenes)
            {
                CathedralPoint table = frame.WorldPoint(sp.Table), coffin = frame.WorldPoint(sp.Coffin);
                CathedralCheckPoint(lot, table);
                CathedralCheckPoint(lot, coffin);
                // Every table and coffin place must fall inside that same room. A wall moved on
                // the new lot makes this fail.
                if (World.GetRoomId(CathedralVector(table)) != room || World.GetRoomId(CathedralVector(coffin)) != room)
                    throw new InvalidOperationException("Часть сохранённых мест гробов оказалась вне комнаты собора.");
            }
            foreach (CathedralSector s in p.Sectors)
            {
                CathedralCheckPoint(lot, frame.WorldPoint(s.Seed));
                if (s.HasReference) CathedralCheckPoint(lot, frame.WorldPoint(s.Reference));
                if (s.HasCorner) CathedralCheckPoint(lot, frame.WorldPoint(s.Corner));
                foreach (CathedralPoint v in s.Points) CathedralCheckPoint(lot, frame.WorldPoint(v));
            }
            // The backup is taken right before the first write, after every check has passed.
            Dictionary<FieldInfo, object> backup = CathedralSettingsBackup();
            try
            {
                sPortableCathedralImporting = true;
                if (p.Main)
                {
                    sCemeteryLotConfigured = true; sCemeteryLotId = lot.LotId;
                    sChapelRoomConfigured = true; sChapelRoomLotId = lot.LotId; sChapelRoomId = room;
                    sChapelSceneLotId = lot.LotId;
                    // All six scene flags are reset before the profile's points are written.
                    sChapelS1P1Set = sChapelS2P1Set = sChapelS2P2Set = sChapelS3P1Set = sChapelS3P2Set = sChapelS3P3Set = false;
                    foreach (CathedralScenePoint sp in p.Scenes)
                    {
                        SetChapelScenePoint(sp.Scene, sp.Index, CathedralVector(frame.WorldPoint(sp.Table)),
                            CathedralVector(frame.WorldDirection(sp.TableForward)), room);
                        SetChapelSceneCoffinSnapshot(sp.Scene, sp.Index, CathedralVector(frame.WorldPoint(sp.Coffin)),
                            CathedralVector(frame.WorldDirection(sp.CoffinForward)), sp.Model);
                    }
                    sCoffinCalibrationProfile = p.Pose;
                }
                else AddAdditionalCemeteryLotId(lot.LotId);
                CathedralRemoveLotSectors(lot.LotId);
                // A taken number is replaced by the smallest free number counting up from 1. With
                // 1 and 2 in use, sectors 1 and 2 become 3 and 4.
                List<int> used = GetSavedCemeterySectorNumbers(); int free = 1;
                foreach (CathedralSector s in p.Sectors)
                {
                    int n = s.Number;
                    if (used.Contains(n)) { while (used.Contains(free)) free++; n = free; }
                    used.Add(n);
                    Vector3 seed = CathedralVector(frame.WorldPoint(s.Seed)), forward = CathedralVector(frame.WorldDirection(s.Forward));
                    // The sector's room is read again from its seed point on this lot, not taken
                    // from the profile.
                    SetCemeterySectorRaw(n, true, lot.LotId, World.GetRoomId(seed), seed, forward);
                    SetCemeterySectorReference(n, s.HasReference, s.HasReference ? CathedralVector(frame.WorldPoint(s.Reference)) : Vector3.Zero);
                    SetCemeterySectorCornerAFlag(n, s.HasCorner);
                    SetCemeterySectorCornerB(n, s.HasCorner ? CathedralVector(frame.WorldPoint(s.Corner)) : Vector3.Zero);
                    List<Vector3> points = new List<Vector3>();
                    foreach (CathedralPoint v in s.Points) points.Add(CathedralVector(frame.WorldPoint(v)));
                    SetCemeterySectorLayout(n, true, lot.LotId, s.Cell, CathedralVector(frame.WorldDirection(s.LayoutForward)), points);
                }
                ClearCeremonyBenchCache();
                if (sPortableCathedralReceipts == null) sPortableCathedralReceipts = new Dictionary<ulong, string>();
                if (sPortableCathedralSuppressed == null) sPortableCathedralSuppressed = new Dictionary<ulong, string>();
                sPortableCathedralReceipts[lot.LotId] = CathedralReceipt(p, frame);
                sPortableCathedralSuppressed.Remove(lot.LotId);
                detail = "Настройки собора восстановлены. Назначьте смотрителя в этом городе.";
                Log("PORTABLE_CATHEDRAL RESTORE lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture)
                    + " main=" + p.Main.ToString() + " sectors=" + p.Sectors.Count.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch
            {
                foreach (KeyValuePair<FieldInfo, object> item in backup) item.Key.SetValue(null, item.Value);
                throw;
            }
            finally { sPortableCathedralImporting = false; }
        }

        /// <summary>True when the target stands on a lot carrying the tagged cathedral profile (menu visibility).</summary>
        internal static bool HasPortableCathedral(Sim target)
        {
            // Any exception counts as false, so the menu check never throws.
            try { return target != null && target.LotCurrent != null && PortableCathedralCodec.HasTag(CathedralDescription(target.LotCurrent)); }
            catch { return false; }
        }

        /// <summary>True when the target's lot is a registered cemetery (show the Save item).</summary>
        internal static bool CanSavePortableCathedral(Sim target)
        { return target != null && target.LotCurrent != null && IsRegisteredCemeteryLotId(target.LotCurrent.LotId); }

        /// <summary>Restore a portable profile from the target's lot. Menu action.</summary>
        internal static bool RestorePortableCathedral(Sim target, out string detail)
        {
            // Menu restore passes explicitChoice true, so it applies again even when a receipt
            // matches.
            detail = "";
            Lot lot = target == null ? null : target.LotCurrent;
            if (lot == null) { detail = "Подведите сима к сохранённому собору."; return false; }
            try
            {
                PortableCathedralProfile p = PortableCathedralCodec.Decode(CathedralDescription(lot));
                CathedralFrame frame;
                if (!CathedralResolveFrame(lot, p, out frame))
                { detail = "Не удалось сопоставить постоянные предметы собора. Верните исходные модели предметов и их расстановку."; return false; }
                return CathedralApply(lot, p, frame, true, out detail);
            }
            catch (ResetException) { throw; }
            catch (Exception e)
            { detail = e is InvalidOperationException ? e.Message : "Сохранённые настройки собора не удалось прочитать. Пересохраните подготовленный участок в исходном городе."; LogException("PORTABLE_CATHEDRAL RESTORE", e); return false; }
        }

        /// <summary>
        /// Lot additions and bounds changes only mark work as pending;
        /// MaintainPortableCathedralSettings does the work.
        /// </summary>
        private static void OnPortableCathedralLotChanged(object sender, EventArgs e)
        { sPortableCathedralPending = true; }

        /// <summary>
        /// Placing an object on a tagged lot can make a missing anchor resolvable, so it marks work
        /// as pending. Errors other than ResetException are swallowed.
        /// </summary>
        private static void OnPortableCathedralObjectPlaced(object sender, EventArgs e)
        {
            try
            {
                World.OnObjectPlacedInLotEventArgs placed = e as World.OnObjectPlacedInLotEventArgs;
                GameObject o = placed == null ? null : GameObject.GetObject(placed.ObjectId);
                if (o != null && o.LotCurrent != null && PortableCathedralCodec.HasTag(CathedralDescription(o.LotCurrent)))
                    sPortableCathedralPending = true;
            }
            catch (ResetException) { throw; }
            catch { }
        }

        /// <summary>
        /// Resets first so the handlers are not added twice, then subscribes, marks work as pending
        /// and runs one pass at once.
        /// </summary>
        private static void InitializePortableCathedralSettings()
        {
            ResetPortableCathedralRuntime();
            World.sOnLotAddedEventHandler += OnPortableCathedralLotChanged;
            World.sOnLotBoundsChangedEventHandler += OnPortableCathedralLotChanged;
            World.sOnObjectPlacedInLotEventHandler += OnPortableCathedralObjectPlaced;
            sPortableCathedralHooks = true;
            sPortableCathedralPending = true;
            MaintainPortableCathedralSettings();
        }

        private static void ResetPortableCathedralRuntime()
        {
            if (sPortableCathedralHooks)
            {
                World.sOnLotAddedEventHandler -= OnPortableCathedralLotChanged;
                World.sOnLotBoundsChangedEventHandler -= OnPortableCathedralLotChanged;
                World.sOnObjectPlacedInLotEventHandler -= OnPortableCathedralObjectPlaced;
            }
            sPortableCathedralHooks = false;
            sPortableCathedralPending = false;
            sPortableCathedralImporting = false;
        }

        /// <summary>
        /// Runs only when work is pending and the world is not closing, importing or holding a
        /// ceremony. Pending is cleared before the scan, so a failing lot does not make it repeat
        /// without a new event.
        /// </summary>
        private static void MaintainPortableCathedralSettings()
        {
            long t = AfterlifeCallbackTiming.Begin("MaintainPortableCathedralSettings");
            try
            {
                if (!sPortableCathedralPending || sAfterlifeWorldClosing || sPortableCathedralImporting || CathedralCeremonyBusy()) return;
                sPortableCathedralPending = false;
                try
                {
                    List<Lot> lots = new List<Lot>();
                    List<PortableCathedralProfile> profiles = new List<PortableCathedralProfile>();
                    // Counts main profiles that decoded and are not suppressed; it decides whether
                    // a main profile is unambiguous.
                    int mains = 0;
                    foreach (Lot lot in LotManager.AllLots)
                    {
                        if (lot == null || !PortableCathedralCodec.HasTag(CathedralDescription(lot))) continue;
                        try
                        {
                            PortableCathedralProfile p = PortableCathedralCodec.Decode(CathedralDescription(lot));
                            string suppressed;
                            // Skips a lot whose suppressed token equals the current one; saving
                            // again gives a new token and ends the skip.
                            if (sPortableCathedralSuppressed != null && sPortableCathedralSuppressed.TryGetValue(lot.LotId, out suppressed) && suppressed == p.Token) continue;
                            lots.Add(lot); profiles.Add(p); if (p.Main) mains++;
                        }
                        catch (ResetException) { throw; }
                        catch (Exception e) { LogException("PORTABLE_CATHEDRAL READ", e); }
                    }
                    // Phase 0 applies main profiles and phase 1 additional ones, so an additional
                    // lot can rely on a main set earlier in the same pass.
                    for (int phase = 0; phase < 2; phase++)
                        for (int i = 0; i < lots.Count; i++)
                        {
                            PortableCathedralProfile p = profiles[i]; Lot lot = lots[i];
                            if ((phase == 0) != p.Main) continue;
                            if (p.Main && sCemeteryLotConfigured && sCemeteryLotId != lot.LotId && LotManager.GetLot(sCemeteryLotId) != null) continue;
                            // When several main profiles exist and no live main lot is set, none
                            // is applied, because which one to use is unclear.
                            if (p.Main && mains != 1 && !(sCemeteryLotConfigured && LotManager.GetLot(sCemeteryLotId) != null)) continue;
                            if (!p.Main && !sCemeteryLotConfigured) continue;
                            try
                            {
                                CathedralFrame frame;
                                if (!CathedralResolveFrame(lot, p, out frame))
                                { Log("PORTABLE_CATHEDRAL ANCHORS_UNRESOLVED lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture)); continue; }
                                string detail;
                                // Automatic apply uses the receipt shortcut. Its result is
                                // ignored, and failures are only logged.
                                CathedralApply(lot, p, frame, false, out detail);
                            }
                            catch (ResetException) { throw; }
                            catch (Exception e) { LogException("PORTABLE_CATHEDRAL AUTO_RESTORE", e); }
                        }
                }
                catch (ResetException) { throw; }
                catch (Exception e) { LogException("PORTABLE_CATHEDRAL SCAN", e); }
            }
            finally { AfterlifeCallbackTiming.End(t); }
        }

        /// <summary>
        /// Records every tagged lot's current token, so automatic restore skips profiles that were
        /// already in the world. A later save or apply on a lot clears its entry.
        /// </summary>
        private static void SuppressPortableCathedralRestoreForNewCity()
        {
            if (sPortableCathedralSuppressed == null) sPortableCathedralSuppressed = new Dictionary<ulong, string>();
            foreach (Lot lot in LotManager.AllLots)
                try
                {
                    if (lot == null || !PortableCathedralCodec.HasTag(CathedralDescription(lot))) continue;
                    PortableCathedralProfile p = PortableCathedralCodec.Decode(CathedralDescription(lot));
                    sPortableCathedralSuppressed[lot.LotId] = p.Token;
                }
                catch (ResetException) { throw; } catch { }
        }

        /// <summary>
        /// Gives an "age-gender" key for humans aged teen or older, such as "young-female" for a
        /// young adult woman, and "" otherwise. Female is checked before male.
        /// </summary>
        private static string FuneralClothingProfile(SimDescription d)
        {
            if (d == null || d.Species != CASAgeGenderFlags.Human || !d.TeenOrAbove) return "";
            string age = d.Age == CASAgeGenderFlags.Teen ? "teen" : d.Age == CASAgeGenderFlags.YoungAdult ? "young" : d.Age == CASAgeGenderFlags.Adult ? "adult" : d.Age == CASAgeGenderFlags.Elder ? "elder" : "";
            if (age.Length == 0) return "";
            if ((d.Gender & CASAgeGenderFlags.Female) != 0) return age + "-female";
            if ((d.Gender & CASAgeGenderFlags.Male) != 0) return age + "-male";
            return "";
        }

        /// <summary>
        /// Teens get their own uniform arrays. Young adults, adults and elders all share the adult
        /// arrays. The result is null when there is no key.
        /// </summary>
        private static CeremonyUniformPart[] FuneralClothingReferences(SimDescription d)
        {
            string profile = FuneralClothingProfile(d);
            if (profile.Length == 0) return null;
            if (profile == "teen-female") return sFuneralTeenFemaleUniform;
            if (profile == "teen-male") return sFuneralTeenMaleUniform;
            if (profile.EndsWith("-female", StringComparison.Ordinal)) return sFuneralAdultFemaleUniform;
            if (profile.EndsWith("-male", StringComparison.Ordinal)) return sFuneralAdultMaleUniform;
            return null;
        }
    }
}
