/*
 * Keeps the cemetery and cathedral setup state for the partial Bootstrap class, along with the
 * player actions that change it. These actions register a main cemetery lot and any number of
 * additional ones, mark one room on the main lot as the cathedral, assign or clear a keeper Sim,
 * and save chapel layouts of one to three coffin tables. A layout is captured either from where a
 * Sim stands or from the tables and coffins the player placed in the cathedral room. It is stored
 * in flat fields per scene and place, which PreviewChapelLayout reads back to spawn temporary
 * preview objects. All saved scenes are tied to one lot through sChapelSceneLotId, and additional
 * cemetery lots are kept as a comma-separated id string with a lazily rebuilt lookup cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.SimIFace;
#pragma warning disable 162, 168, 219, 414
namespace ZenneLor {
    public partial class Bootstrap {
        /// <summary>
        /// Lot id of the main cemetery; 0 means none. It is read together with
        /// sCemeteryLotConfigured, and any additional-cemetery id equal to it is dropped from the
        /// additional list.
        /// </summary>
        private static ulong sCemeteryLotId;
        /// <summary>
        /// Lookup cache of additional cemetery lot ids for IsRegisteredCemeteryLotId. Only the keys
        /// matter, since every stored value is true. It stays null until the first lookup that is
        /// not the main lot.
        /// </summary>
        private static Dictionary<ulong, bool> sCemeteryMembership;
        /// <summary>
        /// Main lot id at the time the membership cache was built. A mismatch forces a rebuild,
        /// because the main id is filtered out of the additional list.
        /// </summary>
        private static ulong sCemeteryMembershipMain;
        /// <summary>
        /// Additional-lot store string the cache was built from; it is compared ordinally with the
        /// current store to detect edits.
        /// </summary>
        private static string sCemeteryMembershipSource;
        /// <summary>
        /// Set once MarkCurrentRoomAsChapel succeeds. SaveChapelSceneFromRoom refuses to run
        /// without it.
        /// </summary>
        private static bool sChapelRoomConfigured;
        private static ulong sChapelRoomLotId;
        /// <summary>
        /// Room id of the cathedral on sChapelRoomLotId. Objects must report this RoomId to be
        /// picked up when a layout is saved from the room.
        /// </summary>
        private static int sChapelRoomId;
        /// <summary>
        /// Marker centre set by SetChapelMarkerFromSim; GetChapelLayoutPosition spreads places
        /// sideways from its position and facing.
        /// </summary>
        private static bool sChapelMarkerSet;
        private static ulong sChapelMarkerLotId;
        private static Vector3 sChapelMarkerPosition;
        private static Vector3 sChapelMarkerForward;
        private static int sChapelMarkerRoomId;
        /// <summary>
        /// Lot that every saved chapel scene belongs to; 0 means no scene is saved yet. Saving on
        /// another lot is refused until the scenes are reset, and marking a cathedral on another
        /// lot clears them.
        /// </summary>
        private static ulong sChapelSceneLotId;
        // Saved chapel layouts: scene S (1..3 coffins), place P. X/Y/Z/FX/FZ/Room is the table spot,
        // CX/CY/CZ/CFX/CFZ/Model the coffin snapshot (Model is read by reflection as int).
        private static bool sChapelS1P1Set;
        private static float sChapelS1P1X;
        private static float sChapelS1P1Y;
        private static float sChapelS1P1Z;
        /// <summary>
        /// Only the horizontal forward is kept; the y part is dropped and rebuilt as 0 when read.
        /// </summary>
        private static float sChapelS1P1FX;
        private static float sChapelS1P1FZ;
        /// <summary>
        /// Room of the table spot: the cathedral room id for room saves, or the Sim's own room for
        /// point saves.
        /// </summary>
        private static int sChapelS1P1Room;
        private static float sChapelS1P1CX;
        private static float sChapelS1P1CY;
        private static float sChapelS1P1CZ;
        private static float sChapelS1P1CFX;
        private static float sChapelS1P1CFZ;
        /// <summary>
        /// Coffin model, a positive value from GetFuneralCoffinModel for room saves or 0 after a
        /// Sim-based point save; OpenCoffinInstanceForModel turns any value other than 2 or 3 into
        /// model 1's coffin.
        /// </summary>
        private static int sChapelS1P1Model;
        /// <summary>
        /// Two-coffin scene, place 1; place 2 follows, and both must be set for
        /// IsChapelSceneComplete(2).
        /// </summary>
        private static bool sChapelS2P1Set;
        private static float sChapelS2P1X;
        private static float sChapelS2P1Y;
        private static float sChapelS2P1Z;
        private static float sChapelS2P1FX;
        private static float sChapelS2P1FZ;
        private static int sChapelS2P1Room;
        private static float sChapelS2P1CX;
        private static float sChapelS2P1CY;
        private static float sChapelS2P1CZ;
        private static float sChapelS2P1CFX;
        private static float sChapelS2P1CFZ;
        private static int sChapelS2P1Model;
        private static bool sChapelS2P2Set;
        private static float sChapelS2P2X;
        private static float sChapelS2P2Y;
        private static float sChapelS2P2Z;
        private static float sChapelS2P2FX;
        private static float sChapelS2P2FZ;
        private static int sChapelS2P2Room;
        private static float sChapelS2P2CX;
        private static float sChapelS2P2CY;
        private static float sChapelS2P2CZ;
        private static float sChapelS2P2CFX;
        private static float sChapelS2P2CFZ;
        private static int sChapelS2P2Model;
        /// <summary>
        /// Three-coffin scene, places 1 to 3; all three must be set for IsChapelSceneComplete(3).
        /// </summary>
        private static bool sChapelS3P1Set;
        private static float sChapelS3P1X;
        private static float sChapelS3P1Y;
        private static float sChapelS3P1Z;
        private static float sChapelS3P1FX;
        private static float sChapelS3P1FZ;
        private static int sChapelS3P1Room;
        private static float sChapelS3P1CX;
        private static float sChapelS3P1CY;
        private static float sChapelS3P1CZ;
        private static float sChapelS3P1CFX;
        private static float sChapelS3P1CFZ;
        private static int sChapelS3P1Model;
        private static bool sChapelS3P2Set;
        private static float sChapelS3P2X;
        private static float sChapelS3P2Y;
        private static float sChapelS3P2Z;
        private static float sChapelS3P2FX;
        private static float sChapelS3P2FZ;
        private static int sChapelS3P2Room;
        private static float sChapelS3P2CX;
        private static float sChapelS3P2CY;
        private static float sChapelS3P2CZ;
        private static float sChapelS3P2CFX;
        private static float sChapelS3P2CFZ;
        private static int sChapelS3P2Model;
        private static bool sChapelS3P3Set;
        private static float sChapelS3P3X;
        private static float sChapelS3P3Y;
        private static float sChapelS3P3Z;
        private static float sChapelS3P3FX;
        private static float sChapelS3P3FZ;
        private static int sChapelS3P3Room;
        private static float sChapelS3P3CX;
        private static float sChapelS3P3CY;
        private static float sChapelS3P3CZ;
        private static float sChapelS3P3CFX;
        private static float sChapelS3P3CFZ;
        private static int sChapelS3P3Model;

        /// <summary>
        /// Makes the target Sim the cemetery keeper. If a different Sim holds the work lease, it is
        /// released first. A different previous keeper loses protection. Then the new id, name and
        /// age are stored, protection is applied and the work update runs. Reassigning the same Sim
        /// skips both release steps and reapplies protection. The method returns false only when
        /// the Sim or its description is missing.
        /// </summary>
        internal static bool AssignCemeteryKeeper(Sim target, out string detail) {
            detail = "";
            if (target == null || target.SimDescription == null) {
                detail = AfterlifeText.Detail("Сим не найден.", "Sim not found.");
                return false;
            }
            ulong newId = target.SimDescription.SimDescriptionId;
            // A lease owned by another Sim is dropped; when the same Sim is reassigned, the lease
            // is left running.
            if (sKeeperWorkLease && sKeeperWorkOwner != newId) ReleaseCemeteryKeeperWorkAutonomy();
            // Runs before the id is overwritten below, while sCemeteryKeeperSimId still names the
            // previous keeper.
            if (sCemeteryKeeperSimId != 0UL && sCemeteryKeeperSimId != newId) {
                SimDescription previousKeeper = FindCemeteryKeeperDescription();
                if (previousKeeper != null) ReleaseCemeteryKeeperProtection(previousKeeper);
            }
            sCemeteryKeeperSimId = newId;
            // Falls back from the description's name to the Sim's name and then to an empty
            // string, so the stored name is never null.
            sCemeteryKeeperName = target.SimDescription.FullName ?? target.FullName ?? "";
            // The age read here is stored and logged as ageLock.
            sCemeteryKeeperAge = ReadKeeperAge(target.SimDescription);
            ProtectCemeteryKeeperDescription(target.SimDescription);
            CemeteryKeeperWorkUpdate();
            // Each fragment is passed in Russian and English to AfterlifeText.Detail and
            // concatenated with the keeper's name.
            detail = AfterlifeText.Detail("Смотритель кладбища назначен:\n", "Cemetery keeper assigned:\n") + sCemeteryKeeperName + AfterlifeText.Detail("\n\nОн теперь служебный сим Afterlife:\n", "\n\nThis Sim is now an Afterlife staff member:\n") + AfterlifeText.Detail("• не стареет;\n", "- does not age;\n") + AfterlifeText.Detail("• потребности поддерживаются полными;\n", "- needs are kept full;\n") + AfterlifeText.Detail("• защищён от смерти;\n", "- protected from death;\n") + AfterlifeText.Detail("• защищён от culling/story progression удаления.\n\n", "- protected from culling and story progression removal.\n\n") + AfterlifeText.Detail("Назначение сохранится вместе с сохранением игры.", "This assignment is stored with your saved game.");
            Log("CEMETERY_KEEPER SET PASS simId=" + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(sCemeteryKeeperName) + " ageLock=" + sCemeteryKeeperAge.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        /// <summary>
        /// Removes the keeper role. It releases the ceremony wardrobe and work autonomy, and drops
        /// protection from the old keeper's description if one is found. It then logs the old
        /// values and zeroes the stored id, name, age and travel-push ticks. The releases and the
        /// log run before the fields are cleared, while they still describe the old keeper. With no
        /// keeper assigned, every step still runs with id 0.
        /// </summary>
        internal static void ClearCemeteryKeeper() {
            ReleaseKeeperCeremonyWardrobe(sCemeteryKeeperSimId);
            ReleaseCemeteryKeeperWorkAutonomy();
            SimDescription oldKeeper = FindCemeteryKeeperDescription();
            if (oldKeeper != null) ReleaseCemeteryKeeperProtection(oldKeeper);
            Log("CEMETERY_KEEPER CLEAR oldId=" + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture) + " oldName=" + SafeName(sCemeteryKeeperName));
            sCemeteryKeeperSimId = 0UL;
            sCemeteryKeeperName = "";
            sCemeteryKeeperAge = 0;
            sCemeteryKeeperLastTravelPushTicks = 0;
        }
        /// <summary>
        /// Builds the multi-line status text in this order: cemetery lots, cathedral lot and room,
        /// keeper, each of the three layouts, then the sector status. A layout reads READY only
        /// when every place of that scene is set.
        /// </summary>
        internal static string CemeterySetupStatus() {
            string lots = CemeteryLotsStatus();
            string chapel = sChapelRoomConfigured ? AfterlifeText.Detail("ДА (LotId ", "YES (LotId ") + sChapelRoomLotId.ToString(CultureInfo.InvariantCulture) + ", RoomId " + sChapelRoomId.ToString(CultureInfo.InvariantCulture) + ")" : AfterlifeText.Detail("НЕТ", "NO");
            string keeper = sCemeteryKeeperSimId != 0UL ? sCemeteryKeeperName + " (SimId " + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture) + AfterlifeText.Detail(", служебный/защищён)", ", staff/protected)") : AfterlifeText.Detail("не назначен", "not assigned");
            return AfterlifeText.Detail("Кладбища: ", "Cemeteries: ") + lots + AfterlifeText.Detail("\nСобор отмечен: ", "\nCathedral assigned: ") + chapel + AfterlifeText.Detail("\nСмотритель: ", "\nKeeper: ") + keeper + AfterlifeText.Detail("\n\nСцена 1 гроб: ", "\n\nOne-coffin layout: ") + (IsChapelSceneComplete(1) ? AfterlifeText.Detail("ГОТОВА", "READY") : AfterlifeText.Detail("не сохранена", "not saved")) + AfterlifeText.Detail("\nСцена 2 гроба: ", "\nTwo-coffin layout: ") + (IsChapelSceneComplete(2) ? AfterlifeText.Detail("ГОТОВА", "READY") : AfterlifeText.Detail("не сохранена", "not saved")) + AfterlifeText.Detail("\nСцена 3 гроба: ", "\nThree-coffin layout: ") + (IsChapelSceneComplete(3) ? AfterlifeText.Detail("ГОТОВА", "READY") : AfterlifeText.Detail("не сохранена", "not saved")) + "\n\n" + CemeterySectorStatus();
        }
        /// <summary>
        /// Forgets all six saved places and the scene lot after clearing any preview. Only the Set
        /// flags are reset; coordinates remain in the fields but are ignored, because readers go by
        /// the flags. The cathedral room and the marker are left untouched.
        /// </summary>
        private static void ClearSavedChapelScenesOnly(string reason) {
            ClearChapelPreview("clear-saved-scenes");
            sChapelS1P1Set = false;
            sChapelS2P1Set = false;
            sChapelS2P2Set = false;
            sChapelS3P1Set = false;
            sChapelS3P2Set = false;
            sChapelS3P3Set = false;
            sChapelSceneLotId = 0UL;
            Log("CHAPEL_SCENES CLEAR_ONLY reason=" + SafeName(reason));
        }
        /// <summary>
        /// Saves one place of a scene from where the Sim stands and faces. sceneCount must be 1 to
        /// 3 and pointIndex 0 to sceneCount-1; for example, scene 3 accepts 0, 1 and 2, while scene
        /// 2 rejects 2. The lot must be a Graveyard lot, the Sim must be in a room with RoomId
        /// above 0, and the lot must match any scenes already saved. The place's coffin snapshot is
        /// reset to the zero position with model 0.
        /// </summary>
        internal static bool SaveChapelScenePointFromSim(Sim target, int sceneCount, int pointIndex, out string detail) {
            detail = "";
            if (target == null || target.LotCurrent == null) {
                detail = "Сим должен находиться на участке.";
                return false;
            }
            if (sceneCount < 1 || sceneCount > 3 || pointIndex < 0 || pointIndex >= sceneCount) {
                detail = "Неверный номер сцены или места.";
                return false;
            }
            Lot currentLot = target.LotCurrent;
            if (!IsGraveyardLot(currentLot)) {
                detail = "Сохранять сцену можно только на общественном участке Graveyard.";
                return false;
            }
            if (target.RoomId <= 0) {
                detail = "Сим должен стоять внутри собора/зала прощания.";
                return false;
            }
            // Zero means no scene is saved yet, so the first save on any Graveyard lot is accepted
            // and claims that lot.
            if (sChapelSceneLotId != 0UL && sChapelSceneLotId != currentLot.LotId) {
                detail = "Другие сцены уже сохранены для другого кладбища. Сначала выполните «Сбросить все сцены собора».";
                Log("CHAPEL_SCENE SAVE FAIL reason=other-lot existingLot=" + sChapelSceneLotId.ToString(CultureInfo.InvariantCulture) + " currentLot=" + currentLot.LotId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            // Forward is flattened to the ground plane and made unit length before it is stored.
            Vector3 forward = NormalizeHorizontalForward(target.ForwardVector);
            SetChapelScenePoint(sceneCount, pointIndex, target.Position, forward, target.RoomId);
            // Overwrites any coffin data a room save left in this place, keeping the flattened Sim
            // facing as the coffin forward.
            SetChapelSceneCoffinSnapshot(sceneCount, pointIndex, new Vector3(0f, 0f, 0f), forward, 0);
            sChapelSceneLotId = currentLot.LotId;
            // A preview built from the old values is removed, so it does not show a layout that no
            // longer matches the saved one.
            ClearChapelPreview("scene-point-saved");
            detail = "Сцена " + sceneCount.ToString(CultureInfo.InvariantCulture) + ", место " + (pointIndex + 1).ToString(CultureInfo.InvariantCulture) + " сохранено.\n\nПозиция: " + FormatVector(target.Position) + "\nНаправление: " + FormatVector(forward) + "\n\nСохраните игру, чтобы калибровка осталась после перезапуска.";
            Log("CHAPEL_SCENE SAVE PASS scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + " point=" + (pointIndex + 1).ToString(CultureInfo.InvariantCulture) + " lotId=" + currentLot.LotId.ToString(CultureInfo.InvariantCulture) + " room=" + target.RoomId.ToString(CultureInfo.InvariantCulture) + " position=" + FormatVector(target.Position) + " forward=" + FormatVector(forward) + " complete=" + (IsChapelSceneComplete(sceneCount) ? "1" : "0"));
            return true;
        }
        /// <summary>
        /// Captures a whole scene from the cathedral room. It scans the lot for tables and coffins
        /// whose RoomId equals the marked cathedral room and requires exactly sceneCount of each.
        /// It then orders the tables across the room, pairs each table with its nearest unpaired
        /// coffin, and writes the table spot and coffin snapshot for every place. Nothing is
        /// written unless every check passes, so a failure leaves earlier saves intact. The method
        /// requires the cathedral to be marked, the Sim to be on that lot, and no real funeral in
        /// the chapel.
        /// </summary>
        internal static bool SaveChapelSceneFromRoom(Sim target, int sceneCount, out string detail) {
            detail = "";
            if (sceneCount < 1 || sceneCount > 3) {
                detail = "Поддерживаются сцены на 1–3 гроба.";
                return false;
            }
            // target may be null here; the null lot then fails the check below with the cathedral
            // message.
            Lot currentLot = target == null ? null : target.LotCurrent;
            if (!sChapelRoomConfigured || sChapelRoomId <= 0 || currentLot == null || currentLot.LotId != sChapelRoomLotId) {
                detail = "Сначала отметьте комнату собора, затем выберите сохранение, находясь на участке собора.";
                return false;
            }
            if (sChapelSceneLotId != 0UL && sChapelSceneLotId != currentLot.LotId) {
                detail = "Другие сцены уже сохранены для другого кладбища. Сначала выполните «Сбросить все сцены собора».";
                Log("CHAPEL_SCENE ROOM_SAVE FAIL reason=other-lot existingLot=" + sChapelSceneLotId.ToString(CultureInfo.InvariantCulture) + " currentLot=" + currentLot.LotId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            if (HasActualFuneralInChapel()) {
                detail = "В соборе уже находится гроб с умершим. Сохраните расстановку после завершения прощания.";
                return false;
            }
            // Only the player's own tables and coffins count, never the preview copies.
            ClearChapelPreview("scene-room-save");
            List<GameObject> tables = new List<GameObject>();
            List<GameObject> coffins = new List<GameObject>();
            List<int> models = new List<int>();
            GameObject[] objects = currentLot.GetObjects<GameObject>();
            for (int i = 0; objects != null && i < objects.Length; i++) {
                GameObject obj = objects[i];
                // Skips destroyed objects, Sims, objects out of the world or in an inventory, and
                // anything outside the cathedral room.
                if (obj == null || obj.HasBeenDestroyed || obj is Sim || !obj.InWorld || obj.InInventory || obj.RoomId != sChapelRoomId) continue;
                ulong instance;
                string keyDetail;
                // The success flag travels with the instance, together with the catalog name, into
                // both classifiers below.
                bool gotKey = TryGetObjectResourceInstance(obj, out instance, out keyDetail);
                string catalog = GetObjectCatalogName(obj);
                // The table check comes first, so an object counted as a table is never also
                // counted as a coffin.
                if (IsFuneralCoffinTable(instance, gotKey, catalog)) { tables.Add(obj); continue; }
                int model = GetFuneralCoffinModel(instance, gotKey, catalog);
                // A model above 0 marks a coffin. models stays index-aligned with coffins, which
                // is how the model is found again after pairing.
                if (model > 0) { coffins.Add(obj); models.Add(model); }
            }
            // Counts must match exactly. For example, sceneCount 2 with three tables, or with only
            // one coffin, fails.
            if (tables.Count != sceneCount || coffins.Count != sceneCount) {
                detail = "В соборе найдено столов: " + tables.Count.ToString(CultureInfo.InvariantCulture) + ", гробов: " + coffins.Count.ToString(CultureInfo.InvariantCulture) + ". Для этой сцены нужно ровно " + sceneCount.ToString(CultureInfo.InvariantCulture) + " стол(а) и " + sceneCount.ToString(CultureInfo.InvariantCulture) + " гроб(а).";
                Log("CHAPEL_SCENE ROOM_SAVE FAIL reason=count scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + " tables=" + tables.Count.ToString(CultureInfo.InvariantCulture) + " coffins=" + coffins.Count.ToString(CultureInfo.InvariantCulture) + " room=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            // Places run left to right across the tables, as the layout preview numbers them.
            Vector3 front = NormalizeHorizontalForward(tables[0].ForwardVector);
            // Right is the front turned a quarter turn on the ground plane: front (0,0,1) gives
            // right (1,0,0), and front (1,0,0) gives (0,0,-1). Only the first table's facing
            // defines this axis.
            Vector3 right = new Vector3(front.z, 0f, -front.x);
            // Sorts by projection onto the right axis. With right (1,0,0), tables at x 10, 4 and 7
            // are ordered 4, 7, 10 and become places 1, 2 and 3.
            tables.Sort(delegate(GameObject a, GameObject b) {
                return (a.Position.x * right.x + a.Position.z * right.z).CompareTo(b.Position.x * right.x + b.Position.z * right.z);
            });
            List<GameObject> paired = new List<GameObject>();
            // Greedy pairing: each table in sorted order takes the closest coffin not yet used, so
            // an earlier table can claim a coffin that a later table was nearer to.
            for (int i = 0; i < sceneCount; i++) {
                GameObject best = null;
                float bestDistance = 0f;
                for (int c = 0; c < coffins.Count; c++) {
                    if (paired.Contains(coffins[c])) continue;
                    // Squared distance, so no square root is taken; the limit of 4 below means 2
                    // units.
                    float distance = (coffins[c].Position - tables[i].Position).LengthSqr();
                    if (best == null || distance < bestDistance) { best = coffins[c]; bestDistance = distance; }
                }
                // A squared distance above 4 counts as no coffin on the table. A coffin 1.5 units
                // off gives 2.25 and passes; one 2.5 units off gives 6.25 and fails the whole
                // save.
                if (best == null || bestDistance > 4f) {
                    detail = "На столе #" + (i + 1).ToString(CultureInfo.InvariantCulture) + " нет гроба. Поставьте каждый гроб на свой стол.";
                    Log("CHAPEL_SCENE ROOM_SAVE FAIL reason=coffin-off-table scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + " table=" + tables[i].ObjectId.ToString());
                    return false;
                }
                paired.Add(best);
            }
            for (int i = 0; i < sceneCount; i++) {
                GameObject table = tables[i];
                GameObject coffin = paired[i];
                // Finds the model through the coffin's index in the unsorted coffins list, which
                // models mirrors.
                int model = models[coffins.IndexOf(coffin)];
                // Stores the cathedral room id; the scan already required every object to be in
                // that room.
                SetChapelScenePoint(sceneCount, i, table.Position, NormalizeHorizontalForward(table.ForwardVector), sChapelRoomId);
                // The coffin snapshot keeps the full position, including height, and its own
                // flattened facing.
                SetChapelSceneCoffinSnapshot(sceneCount, i, coffin.Position, NormalizeHorizontalForward(coffin.ForwardVector), model);
                Log("CHAPEL_SCENE ROOM_SAVE_ITEM scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + " point=" + (i + 1).ToString(CultureInfo.InvariantCulture) + " model=" + model.ToString(CultureInfo.InvariantCulture) + " tablePosition=" + FormatVector(table.Position) + " tableForward=" + FormatVector(table.ForwardVector) + " coffinPosition=" + FormatVector(coffin.Position) + " coffinForward=" + FormatVector(coffin.ForwardVector));
            }
            // The lot is claimed only after all places were written.
            sChapelSceneLotId = currentLot.LotId;
            detail = "Сцена на " + sceneCount.ToString(CultureInfo.InvariantCulture) + " гроб(а) сохранена: столы и гробы записаны вместе.\n\nСохраните игру, чтобы расстановка осталась после перезапуска.";
            Log("CHAPEL_SCENE ROOM_SAVE PASS scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + " lotId=" + currentLot.LotId.ToString(CultureInfo.InvariantCulture) + " room=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture) + " complete=" + (IsChapelSceneComplete(sceneCount) ? "1" : "0"));
            return true;
        }
        /// <summary>
        /// Writes the table spot of one place into its flat fields and marks the place set; only x
        /// and z of the forward are kept. A scene/place pair outside the six valid ones is ignored
        /// without notice.
        /// </summary>
        private static void SetChapelScenePoint(int sceneCount, int pointIndex, Vector3 position, Vector3 forward, int roomId) {
            if (sceneCount == 1 && pointIndex == 0) { sChapelS1P1Set = true; sChapelS1P1X = position.x; sChapelS1P1Y = position.y; sChapelS1P1Z = position.z; sChapelS1P1FX = forward.x; sChapelS1P1FZ = forward.z; sChapelS1P1Room = roomId; return; }
            if (sceneCount == 2 && pointIndex == 0) { sChapelS2P1Set = true; sChapelS2P1X = position.x; sChapelS2P1Y = position.y; sChapelS2P1Z = position.z; sChapelS2P1FX = forward.x; sChapelS2P1FZ = forward.z; sChapelS2P1Room = roomId; return; }
            if (sceneCount == 2 && pointIndex == 1) { sChapelS2P2Set = true; sChapelS2P2X = position.x; sChapelS2P2Y = position.y; sChapelS2P2Z = position.z; sChapelS2P2FX = forward.x; sChapelS2P2FZ = forward.z; sChapelS2P2Room = roomId; return; }
            if (sceneCount == 3 && pointIndex == 0) { sChapelS3P1Set = true; sChapelS3P1X = position.x; sChapelS3P1Y = position.y; sChapelS3P1Z = position.z; sChapelS3P1FX = forward.x; sChapelS3P1FZ = forward.z; sChapelS3P1Room = roomId; return; }
            if (sceneCount == 3 && pointIndex == 1) { sChapelS3P2Set = true; sChapelS3P2X = position.x; sChapelS3P2Y = position.y; sChapelS3P2Z = position.z; sChapelS3P2FX = forward.x; sChapelS3P2FZ = forward.z; sChapelS3P2Room = roomId; return; }
            if (sceneCount == 3 && pointIndex == 2) { sChapelS3P3Set = true; sChapelS3P3X = position.x; sChapelS3P3Y = position.y; sChapelS3P3Z = position.z; sChapelS3P3FX = forward.x; sChapelS3P3FZ = forward.z; sChapelS3P3Room = roomId; return; }
        }
        /// <summary>
        /// Same dispatch for the coffin half of a place. It also sets the Set flag, and both
        /// callers write the table spot for the same place.
        /// </summary>
        private static void SetChapelSceneCoffinSnapshot(int sceneCount, int pointIndex, Vector3 position, Vector3 forward, int model) {
            if (sceneCount == 1 && pointIndex == 0) { sChapelS1P1Set = true; sChapelS1P1CX = position.x; sChapelS1P1CY = position.y; sChapelS1P1CZ = position.z; sChapelS1P1CFX = forward.x; sChapelS1P1CFZ = forward.z; sChapelS1P1Model = model; return; }
            if (sceneCount == 2 && pointIndex == 0) { sChapelS2P1Set = true; sChapelS2P1CX = position.x; sChapelS2P1CY = position.y; sChapelS2P1CZ = position.z; sChapelS2P1CFX = forward.x; sChapelS2P1CFZ = forward.z; sChapelS2P1Model = model; return; }
            if (sceneCount == 2 && pointIndex == 1) { sChapelS2P2Set = true; sChapelS2P2CX = position.x; sChapelS2P2CY = position.y; sChapelS2P2CZ = position.z; sChapelS2P2CFX = forward.x; sChapelS2P2CFZ = forward.z; sChapelS2P2Model = model; return; }
            if (sceneCount == 3 && pointIndex == 0) { sChapelS3P1Set = true; sChapelS3P1CX = position.x; sChapelS3P1CY = position.y; sChapelS3P1CZ = position.z; sChapelS3P1CFX = forward.x; sChapelS3P1CFZ = forward.z; sChapelS3P1Model = model; return; }
            if (sceneCount == 3 && pointIndex == 1) { sChapelS3P2Set = true; sChapelS3P2CX = position.x; sChapelS3P2CY = position.y; sChapelS3P2CZ = position.z; sChapelS3P2CFX = forward.x; sChapelS3P2CFZ = forward.z; sChapelS3P2Model = model; return; }
            if (sceneCount == 3 && pointIndex == 2) { sChapelS3P3Set = true; sChapelS3P3CX = position.x; sChapelS3P3CY = position.y; sChapelS3P3CZ = position.z; sChapelS3P3CFX = forward.x; sChapelS3P3CFZ = forward.z; sChapelS3P3Model = model; return; }
        }
        /// <summary>
        /// Reads back a place's table spot. An unset or invalid scene/place returns false with
        /// origin, forward (0,0,1), room 0, and a detail naming the scene and the 1-based place. On
        /// success the forward is rebuilt from the stored x and z.
        /// </summary>
        private static bool TryGetChapelScenePoint(int sceneCount, int pointIndex, out Vector3 position, out Vector3 forward, out int roomId, out string detail) {
            position = new Vector3(0f, 0f, 0f);
            forward = new Vector3(0f, 0f, 1f);
            roomId = 0;
            detail = "not-set";
            bool set = false;
            float x = 0f, y = 0f, z = 0f, fx = 0f, fz = 1f;
            if (sceneCount == 1 && pointIndex == 0) { set = sChapelS1P1Set; x = sChapelS1P1X; y = sChapelS1P1Y; z = sChapelS1P1Z; fx = sChapelS1P1FX; fz = sChapelS1P1FZ; roomId = sChapelS1P1Room; }
            else if (sceneCount == 2 && pointIndex == 0) { set = sChapelS2P1Set; x = sChapelS2P1X; y = sChapelS2P1Y; z = sChapelS2P1Z; fx = sChapelS2P1FX; fz = sChapelS2P1FZ; roomId = sChapelS2P1Room; }
            else if (sceneCount == 2 && pointIndex == 1) { set = sChapelS2P2Set; x = sChapelS2P2X; y = sChapelS2P2Y; z = sChapelS2P2Z; fx = sChapelS2P2FX; fz = sChapelS2P2FZ; roomId = sChapelS2P2Room; }
            else if (sceneCount == 3 && pointIndex == 0) { set = sChapelS3P1Set; x = sChapelS3P1X; y = sChapelS3P1Y; z = sChapelS3P1Z; fx = sChapelS3P1FX; fz = sChapelS3P1FZ; roomId = sChapelS3P1Room; }
            else if (sceneCount == 3 && pointIndex == 1) { set = sChapelS3P2Set; x = sChapelS3P2X; y = sChapelS3P2Y; z = sChapelS3P2Z; fx = sChapelS3P2FX; fz = sChapelS3P2FZ; roomId = sChapelS3P2Room; }
            else if (sceneCount == 3 && pointIndex == 2) { set = sChapelS3P3Set; x = sChapelS3P3X; y = sChapelS3P3Y; z = sChapelS3P3Z; fx = sChapelS3P3FX; fz = sChapelS3P3FZ; roomId = sChapelS3P3Room; }
            if (!set) { detail = "scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + ";point=" + (pointIndex + 1).ToString(CultureInfo.InvariantCulture) + ";not-set"; return false; }
            position = new Vector3(x, y, z);
            // Renormalising copes with stored zeros: x 0 and z 0 come back as (0,0,1).
            forward = NormalizeHorizontalForward(new Vector3(fx, 0f, fz));
            detail = "scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + ";point=" + (pointIndex + 1).ToString(CultureInfo.InvariantCulture) + ";room=" + roomId.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        /// <summary>
        /// A scene is complete when every one of its places has its Set flag; a sceneCount outside
        /// 1 to 3 is never complete.
        /// </summary>
        internal static bool IsChapelSceneComplete(int sceneCount) {
            if (sceneCount == 1) return sChapelS1P1Set;
            if (sceneCount == 2) return sChapelS2P1Set && sChapelS2P2Set;
            if (sceneCount == 3) return sChapelS3P1Set && sChapelS3P2Set && sChapelS3P3Set;
            return false;
        }
        /// <summary>
        /// Returns the same text as CemeterySetupStatus.
        /// </summary>
        internal static string ChapelSceneStatus() {
            return CemeterySetupStatus();
        }
        /// <summary>
        /// Writes one log line with the scene lot and the completion of all three scenes.
        /// </summary>
        private static void LogChapelSceneStatus(string reason) {
            Log("CHAPEL_SCENES STATUS reason=" + SafeName(reason) + " lotId=" + sChapelSceneLotId.ToString(CultureInfo.InvariantCulture) + " scene1=" + (IsChapelSceneComplete(1) ? "1" : "0") + " scene2=" + (IsChapelSceneComplete(2) ? "1" : "0") + " scene3=" + (IsChapelSceneComplete(3) ? "1" : "0"));
        }
        /// <summary>
        /// Player-facing reset of all saved layouts; it logs twice, once with the reason and once
        /// as RESET.
        /// </summary>
        internal static void ResetChapelScenes() {
            ClearSavedChapelScenesOnly("manual-reset");
            Log("CHAPEL_SCENES RESET");
        }
        /// <summary>
        /// Stores the Sim's position, flattened facing, room and lot as the chapel marker, which
        /// GetChapelLayoutPosition spreads places from. It requires a Graveyard lot and an indoor
        /// room. Unlike MarkCurrentRoomAsChapel, it does not check the main cemetery, and unlike
        /// the scene saves, it does not check sChapelSceneLotId.
        /// </summary>
        internal static bool SetChapelMarkerFromSim(Sim target, out string detail) {
            detail = "";
            if (target == null || target.LotCurrent == null) {
                detail = "Сим должен находиться на участке.";
                return false;
            }
            Lot currentLot = target.LotCurrent;
            if (!IsGraveyardLot(currentLot)) {
                detail = "Сим должен стоять на общественном участке типа Graveyard.";
                Log("CHAPEL_MARKER SET FAIL reason=not-graveyard lotId=" + currentLot.LotId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            if (target.RoomId <= 0) {
                detail = "Поставьте сима внутри собора/зала прощания, не на улице.";
                Log("CHAPEL_MARKER SET FAIL reason=outdoor");
                return false;
            }
            sChapelMarkerSet = true;
            sChapelMarkerLotId = currentLot.LotId;
            sChapelMarkerPosition = target.Position;
            sChapelMarkerForward = NormalizeHorizontalForward(target.ForwardVector);
            sChapelMarkerRoomId = target.RoomId;
            ClearChapelPreview("marker-reset");
            detail = "Центр сохранён. RoomId=" + sChapelMarkerRoomId.ToString(CultureInfo.InvariantCulture);
            Log("CHAPEL_MARKER SET PASS lotId=" + sChapelMarkerLotId.ToString(CultureInfo.InvariantCulture) + " room=" + sChapelMarkerRoomId.ToString(CultureInfo.InvariantCulture) + " position=" + FormatVector(sChapelMarkerPosition) + " forward=" + FormatVector(sChapelMarkerForward));
            return true;
        }
        /// <summary>
        /// Marks the Sim's current room as the cathedral. A main cemetery must exist, and the Sim
        /// must be indoors on exactly that lot; additional cemeteries are refused. Marking again on
        /// the same lot keeps the saved layouts and only replaces the room id. The ceremony bench
        /// cache is cleared afterwards.
        /// </summary>
        internal static bool MarkCurrentRoomAsChapel(Sim target, out string detail) {
            detail = "";
            if (target == null || target.LotCurrent == null) {
                detail = "Сим должен находиться на участке.";
                return false;
            }
            Lot currentLot = target.LotCurrent;
            // The cathedral cannot come before a main cemetery, since its lot has to equal
            // sCemeteryLotId.
            if (!sCemeteryLotConfigured || sCemeteryLotId == 0UL) {
                detail = "Сначала отметьте хотя бы одно кладбище. Первое станет главным.";
                return false;
            }
            if (currentLot.LotId != sCemeteryLotId) {
                detail = "Собор отмечается только на главном кладбище.";
                Log("CHAPEL_ROOM SET FAIL reason=not-main-cemetery lotId=" + currentLot.LotId.ToString(CultureInfo.InvariantCulture) + " mainLotId=" + sCemeteryLotId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            if (target.RoomId <= 0) {
                detail = "Поставьте сима внутри собора/зала прощания, не на улице.";
                Log("CHAPEL_ROOM SET FAIL reason=outdoor");
                return false;
            }
            // Layouts saved in a cathedral on another lot do not fit this one.
            if (sChapelSceneLotId != 0UL && sChapelSceneLotId != currentLot.LotId) ClearSavedChapelScenesOnly("chapel-room-moved");
            sChapelRoomConfigured = true;
            sChapelRoomLotId = currentLot.LotId;
            sChapelRoomId = target.RoomId;
            ClearCeremonyBenchCache();
            detail = "Собор отмечен. LotId=" + sChapelRoomLotId.ToString(CultureInfo.InvariantCulture) + ", RoomId=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture);
            Log("CHAPEL_ROOM SET PASS lotId=" + sChapelRoomLotId.ToString(CultureInfo.InvariantCulture) + " room=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        /// <summary>
        /// Spawns temporary tables and open coffins at the saved spots of one complete scene so the
        /// player can check it. Each object is created out of the world, positioned and faced, then
        /// added to the world and recorded in sChapelPreviewObjects, so a failure partway can clear
        /// what was made. It refuses while a real funeral is in the chapel and clears previews in
        /// that case. Overlapping props are removed once all pairs exist.
        /// </summary>
        internal static bool PreviewChapelLayout(int count, out string detail) {
            detail = "";
            if (count < 1 || count > 3) {
                detail = "Поддерживаются сцены на 1–3 гроба.";
                return false;
            }
            if (HasActualFuneralInChapel()) {
                ClearChapelPreview("actual-funeral-kept");
                detail = "В соборе уже находится гроб с умершим. Тестовую расстановку можно проверить после завершения прощания.";
                Log("CHAPEL_LAYOUT SKIP reason=actual-funeral-in-chapel");
                return false;
            }
            // The preview only renders the saved layout; it never changes it.
            if (!IsChapelSceneComplete(count)) {
                detail = "Сцена на " + count.ToString(CultureInfo.InvariantCulture) + " гроб(а) настроена не полностью.";
                return false;
            }
            // An earlier preview is cleared first, so previews never stack.
            ClearChapelPreview("new-saved-scene-preview");
            try {
                for (int i = 0; i < count; i++) {
                    Vector3 tablePosition;
                    Vector3 tableForward;
                    int tableRoom;
                    string tableDetail;
                    if (!TryGetChapelScenePoint(count, i, out tablePosition, out tableForward, out tableRoom, out tableDetail)) {
                        detail = tableDetail;
                        ClearChapelPreview("saved-point-missing");
                        return false;
                    }
                    GameObject table = GlobalFunctions.CreateObjectOutOfWorld(FuneralKey(CoffinTable)) as GameObject;
                    if (table == null) {
                        detail = "Не удалось создать Coffin Table #" + (i + 1).ToString(CultureInfo.InvariantCulture);
                        ClearChapelPreview("table-create-fail");
                        return false;
                    }
                    // Position and facing are set before AddToWorld, so the object appears already
                    // in place.
                    table.SetPosition(tablePosition);
                    table.SetForward(tableForward);
                    table.AddToWorld();
                    // Tracked at once, before appearance is applied, so a later failure or
                    // exception still removes it.
                    sChapelPreviewObjects.Add(table);
                    string tableMaterial;
                    // A failed appearance is only logged; the table stays in the preview.
                    if (!TryApplyFuneralObjectAppearance(table, null, out tableMaterial)) Log("CHAPEL_SCENE TABLE_DEFAULT_FAILED " + SafeName(tableMaterial));

                    Vector3 savedCoffinPosition;
                    Vector3 savedCoffinForward;
                    int savedModel;
                    if (!TryGetChapelSceneCoffinSnapshot(count, i, out savedCoffinPosition, out savedCoffinForward, out savedModel)) {
                        detail = "Не найдена сохранённая позиция гроба #" + (i + 1).ToString(CultureInfo.InvariantCulture);
                        ClearChapelPreview("coffin-snapshot-missing");
                        return false;
                    }
                    // Always the open variant of the saved model; a model of 0 from a Sim-based
                    // save gives model 1's open coffin.
                    GameObject previewCoffin = GlobalFunctions.CreateObjectOutOfWorld(FuneralKey(OpenCoffinInstanceForModel(savedModel))) as GameObject;
                    if (previewCoffin == null) {
                        detail = "Не удалось создать гроб #" + (i + 1).ToString(CultureInfo.InvariantCulture);
                        ClearChapelPreview("coffin-create-fail");
                        return false;
                    }
                    previewCoffin.SetPosition(savedCoffinPosition);
                    previewCoffin.SetForward(savedCoffinForward);
                    previewCoffin.AddToWorld();
                    sChapelPreviewObjects.Add(previewCoffin);
                    string coffinMaterial;
                    if (!TryApplyFuneralObjectAppearance(previewCoffin, null, out coffinMaterial)) Log("CHAPEL_SCENE COFFIN_DEFAULT_FAILED " + SafeName(coffinMaterial));
                    // Logging only: records the coffin's geometry with no Sim placed in it.
                    TraceCoffinBodyAnchor(count, i, previewCoffin, savedModel);
                    Log("CHAPEL_SCENE PREVIEW_ITEM PASS scene=" + count.ToString(CultureInfo.InvariantCulture) + " point=" + (i + 1).ToString(CultureInfo.InvariantCulture) + " model=" + savedModel.ToString(CultureInfo.InvariantCulture) + " open=1 room=" + tableRoom.ToString(CultureInfo.InvariantCulture) + " tablePosition=" + FormatVector(tablePosition) + " tableForward=" + FormatVector(tableForward) + " coffinPosition=" + FormatVector(savedCoffinPosition) + " coffinForward=" + FormatVector(savedCoffinForward));
                }
                detail = "PASS. Сцена на " + count.ToString(CultureInfo.InvariantCulture) + " гроб(а) воспроизведена по сохранённым точкам.";
                // Runs once over all preview objects after the loop.
                RemoveOverlappingChapelProps(sChapelPreviewObjects, "test-preview");
                Log("CHAPEL_SCENE PREVIEW PASS scene=" + count.ToString(CultureInfo.InvariantCulture) + " lotId=" + sChapelSceneLotId.ToString(CultureInfo.InvariantCulture));
                return true;
            } catch (Exception ex) {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("CHAPEL_SCENE PREVIEW", ex);
                ClearChapelPreview("preview-exception");
                return false;
            }
        }
        /// <summary>
        /// Logs a preview coffin's id, position and forward together with its scene and 0-based
        /// slot; does nothing for a null or destroyed coffin.
        /// </summary>
        private static void TraceCoffinBodyAnchor(int sceneCount, int index, GameObject coffin, int model) {
            if (coffin == null || coffin.HasBeenDestroyed) return;
            Log("COFFIN_BODY_ANCHOR version=0.1.93 scene=" + sceneCount.ToString(CultureInfo.InvariantCulture) + " slot=" + index.ToString(CultureInfo.InvariantCulture) + " model=" + model.ToString(CultureInfo.InvariantCulture) + " coffinId=" + coffin.ObjectId.ToString() + " position=" + FormatVector(coffin.Position) + " forward=" + FormatVector(coffin.ForwardVector) + " status=GEOMETRY_ONLY_NO_SIM");
        }
        /// <summary>
        /// Destroys every tracked preview object except those also listed as real funeral coffins
        /// or tables, then empties the list. Coffin bodies are cleared first. Each destroy is
        /// wrapped in its own try, so one failure does not stop the rest. The list is created on
        /// first use, so this may run before any preview exists.
        /// </summary>
        internal static void ClearChapelPreview(string reason) {
            ClearCoffinBodies(true);
            if (sChapelPreviewObjects == null) sChapelPreviewObjects = new List<GameObject>();
            for (int i = 0; i < sChapelPreviewObjects.Count; i++) {
                GameObject obj = sChapelPreviewObjects[i];
                if (obj == null) continue;
                // Objects shared with the real funeral lists stay in the world, but the Clear
                // below still drops them from the preview list.
                if (sFuneralCoffins.Contains(obj) || sFuneralTables.Contains(obj)) {
                    Log("CHAPEL_LAYOUT KEEP_ACTUAL object=" + obj.ObjectId.ToString());
                    continue;
                }
                try {
                    if (!obj.HasBeenDestroyed) obj.Destroy();
                } catch (Exception ex) { LogException("CHAPEL_LAYOUT CLEAR", ex); }
            }
            // Logs only when something was tracked; the count includes kept and null entries.
            if (sChapelPreviewObjects.Count > 0) Log("CHAPEL_LAYOUT CLEAR count=" + sChapelPreviewObjects.Count.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(reason));
            sChapelPreviewObjects.Clear();
        }
        /// <summary>
        /// Spreads a place sideways from the marker along its right vector. Count 2 gives offsets
        /// -1.5 and +1.5, and count 3 gives (index-1)*3, that is -3, 0 and 3. Count 1 or any other
        /// count stays on the marker. With forward (0,0,1), right is (1,0,0), so index 2 of three
        /// lands 3 units along +x.
        /// </summary>
        private static Vector3 GetChapelLayoutPosition(int count, int index) {
            Vector3 forward = NormalizeHorizontalForward(sChapelMarkerForward);
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            float lateral = 0f;
            if (count == 2) lateral = index == 0 ? -1.5f : 1.5f;
            else if (count == 3) lateral = (index - 1) * 3.0f;
            return sChapelMarkerPosition + right * lateral;
        }
        /// <summary>
        /// Drops y and scales to unit length; anything shorter than 0.001 on the ground plane, such
        /// as straight up, becomes (0,0,1). For example, (3,5,4) becomes (0.6,0,0.8).
        /// </summary>
        private static Vector3 NormalizeHorizontalForward(Vector3 value) {
            Vector3 normalized = new Vector3(value.x, 0f, value.z);
            float len = normalized.Length();
            if (len < 0.001f) return new Vector3(0f, 0f, 1f);
            return new Vector3(normalized.x / len, 0f, normalized.z / len);
        }
        /// <summary>
        /// Fixed model per place: one coffin uses model 3, two use 1 then 2, and three use 1, 3, 2.
        /// Any count other than 1 or 2 follows the three-place pattern, and index 2 or above yields
        /// 2.
        /// </summary>
        private static int GetPreviewModel(int count, int index) {
            if (count == 1) return 3;
            if (count == 2) return index == 0 ? 1 : 2;
            if (index == 0) return 1;
            if (index == 1) return 3;
            return 2;
        }
        /// <summary>
        /// Models 2 and 3 map to their own open coffin; every other value, including 0, gives
        /// Coffin1Open.
        /// </summary>
        private static ulong OpenCoffinInstanceForModel(int model) {
            if (model == 2) return Coffin2Open;
            if (model == 3) return Coffin3Open;
            return Coffin1Open;
        }
        /// <summary>
        /// Closed-coffin counterpart: models 2 and 3 map to their own closed coffin, and anything
        /// else gives Coffin1Closed.
        /// </summary>
        private static ulong ClosedCoffinInstanceForModel(int model) {
            if (model == 2) return Coffin2Closed;
            if (model == 3) return Coffin3Closed;
            return Coffin1Closed;
        }
        /// <summary>
        /// Parses the comma-separated store into a list, keeping the order of first appearance,
        /// which defines the lot numbering. Entries that are not plain digits are dropped, because
        /// NumberStyles.None rejects signs and spaces. Zero, the main lot id and duplicates are
        /// also dropped. For example, "5, 7,5,0" gives [5], since " 7" has a leading space.
        /// </summary>
        private static List<ulong> GetAdditionalCemeteryLotIds() {
            List<ulong> result = new List<ulong>();
            if (string.IsNullOrEmpty(sAdditionalCemeteryLotStore)) return result;
            string[] parts = sAdditionalCemeteryLotStore.Split(new char[] { ',' });
            for (int i = 0; i < parts.Length; i++) {
                ulong id;
                if (!ulong.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out id)) continue;
                if (id == 0UL || id == sCemeteryLotId) continue;
                if (!result.Contains(id)) result.Add(id);
            }
            return result;
        }
        /// <summary>
        /// Writes the ids back as a comma-joined string with the same filtering of zero, the main
        /// id and duplicate text; a null or empty list leaves an empty store.
        /// </summary>
        private static void SaveAdditionalCemeteryLotIds(List<ulong> ids) {
            List<string> parts = new List<string>();
            if (ids != null) {
                for (int i = 0; i < ids.Count; i++) {
                    ulong id = ids[i];
                    if (id == 0UL || id == sCemeteryLotId) continue;
                    string text = id.ToString(CultureInfo.InvariantCulture);
                    if (!parts.Contains(text)) parts.Add(text);
                }
            }
            // Changing this string is what makes IsRegisteredCemeteryLotId rebuild its cache.
            sAdditionalCemeteryLotStore = string.Join(",", parts.ToArray());
        }
        /// <summary>
        /// Appends a lot id, returning false for zero, the main lot, or an id already present.
        /// Appending keeps existing numbers stable, and the new lot takes the next one.
        /// </summary>
        private static bool AddAdditionalCemeteryLotId(ulong lotId) {
            if (lotId == 0UL || lotId == sCemeteryLotId) return false;
            List<ulong> ids = GetAdditionalCemeteryLotIds();
            if (ids.Contains(lotId)) return false;
            ids.Add(lotId);
            SaveAdditionalCemeteryLotIds(ids);
            return true;
        }
        /// <summary>
        /// Registers the Sim's lot. The first call sets the main cemetery, a call on the main lot
        /// reports it as already main, and any other lot is appended as an additional cemetery. A
        /// missing lot or a world lot is refused. The method also returns true when nothing
        /// changed, so the result does not show whether a new registration happened.
        /// </summary>
        internal static bool MarkCurrentLotAsCemetery(Sim target, out string detail) {
            detail = "";
            Lot currentLot = target == null ? null : target.LotCurrent;
            if (currentLot == null || currentLot.IsWorldLot) {
                detail = AfterlifeText.Detail("Сим должен находиться на участке, который станет кладбищем.", "The Sim must be on the lot that will become a cemetery.");
                return false;
            }
            string lotText = currentLot.LotId.ToString(CultureInfo.InvariantCulture);
            if (!sCemeteryLotConfigured || sCemeteryLotId == 0UL) {
                // The first cemetery becomes the main one: the cathedral and the ceremony live there.
                sCemeteryLotConfigured = true;
                sCemeteryLotId = currentLot.LotId;
                detail = AfterlifeText.Detail("Этот участок отмечен как ГЛАВНОЕ кладбище.\n\nLotId: ", "This lot is now the MAIN cemetery.\n\nLotId: ") + lotText + AfterlifeText.Detail("\n\nНа главном кладбище находится собор и проходит прощальная церемония. ", "\n\nThe cathedral and farewell ceremony are located at the main cemetery. ") + AfterlifeText.Detail("Теперь зайдите симом в нужную комнату и отметьте её как собор.", "Now take a Sim into the desired room and mark it as the cathedral.");
                Log("CEMETERY_LOT SET PASS role=main lotId=" + lotText);
                return true;
            }
            if (currentLot.LotId == sCemeteryLotId) {
                detail = AfterlifeText.Detail("Этот участок уже является ГЛАВНЫМ кладбищем.\n\nLotId: ", "This lot is already the MAIN cemetery.\n\nLotId: ") + lotText + AfterlifeText.Detail("\n\nСобор и прощальная церемония остаются здесь.", "\n\nThe cathedral and farewell ceremony remain here.");
                return true;
            }
            bool added = AddAdditionalCemeteryLotId(currentLot.LotId);
            // The number is taken after the add, so a new lot gets its final number; for example,
            // the main lot plus two earlier extras makes the new one #4.
            string number = AfterlifeText.Detail(" №", " #") + CemeteryLotOrdinal(currentLot.LotId).ToString(CultureInfo.InvariantCulture);
            if (!added) {
                detail = AfterlifeText.Detail("Этот участок уже зарегистрирован как дополнительное кладбище", "This lot is already registered as an additional cemetery") + number + ".";
                return true;
            }
            detail = AfterlifeText.Detail("Участок добавлен как ДОПОЛНИТЕЛЬНОЕ кладбище", "Lot added as an ADDITIONAL cemetery") + number + ".\n\nLotId: " + lotText + AfterlifeText.Detail("\n\nСобор остаётся на главном кладбище. Здесь можно размечать следующие ", "\n\nThe cathedral remains at the main cemetery. You can mark out more ") + AfterlifeText.Detail("секторы захоронений с общей сквозной нумерацией.", "burial sections here using the shared numbering sequence.") + AfterlifeText.Detail("\n\nФиксированного лимита по количеству секторов и кладбищ нет.", "\n\nThere is no fixed limit on the number of sections or cemeteries.");
            Log("CEMETERY_LOT SET PASS role=additional lotId=" + lotText + " number=" + CemeteryLotOrdinal(currentLot.LotId).ToString(CultureInfo.InvariantCulture));
            return true;
        }
        /// <summary>
        /// True for the main lot or any additional lot. Additional lots are looked up in a cached
        /// dictionary, which is rebuilt whenever the store string or the main id differs from what
        /// it was built from, so edits to the store need no explicit invalidation.
        /// </summary>
        private static bool IsRegisteredCemeteryLotId(ulong lotId) {
            if (lotId == 0UL) return false;
            if (sCemeteryLotConfigured && sCemeteryLotId != 0UL && lotId == sCemeteryLotId) return true;
            string store = sAdditionalCemeteryLotStore ?? "";
            if (sCemeteryMembership == null || sCemeteryMembershipMain != sCemeteryLotId || !string.Equals(store, sCemeteryMembershipSource, StringComparison.Ordinal)) {
                Dictionary<ulong, bool> built = new Dictionary<ulong, bool>();
                List<ulong> extra = GetAdditionalCemeteryLotIds();
                for (int i = 0; i < extra.Count; i++) built[extra[i]] = true;
                sCemeteryMembership = built;
                sCemeteryMembershipSource = store;
                sCemeteryMembershipMain = sCemeteryLotId;
            }
            return sCemeteryMembership.ContainsKey(lotId);
        }
        /// <summary>
        /// Shared numbering: the main lot is 1, additional lots are 2 onward in store order, and
        /// unknown or zero lots are 0. For example, with the store "11,22", lot 22 is number 3.
        /// </summary>
        private static int CemeteryLotOrdinal(ulong lotId) {
            if (lotId == 0UL) return 0;
            if (sCemeteryLotConfigured && lotId == sCemeteryLotId) return 1;
            List<ulong> ids = GetAdditionalCemeteryLotIds();
            int index = ids.IndexOf(lotId);
            if (index >= 0) return index + 2;
            return 0;
        }
        /// <summary>
        /// Lists the main lot, then each additional lot with the same numbering as
        /// CemeteryLotOrdinal. It answers NO when no main cemetery is set, even if the store holds
        /// ids.
        /// </summary>
        private static string CemeteryLotsStatus() {
            if (!sCemeteryLotConfigured || sCemeteryLotId == 0UL) return AfterlifeText.Detail("НЕТ", "NO");
            List<ulong> extra = GetAdditionalCemeteryLotIds();
            string text = AfterlifeText.Detail("ДА\nГлавное: LotId ", "YES\nMain: LotId ") + sCemeteryLotId.ToString(CultureInfo.InvariantCulture);
            if (extra.Count == 0) return text + AfterlifeText.Detail("\nДополнительных: 0", "\nAdditional: 0");
            text += AfterlifeText.Detail("\nДополнительных: ", "\nAdditional: ") + extra.Count.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < extra.Count; i++) text += "\n  №" + (i + 2).ToString(CultureInfo.InvariantCulture) + ": LotId " + extra[i].ToString(CultureInfo.InvariantCulture);
            return text;
        }
} }
