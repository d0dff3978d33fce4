/*
 * Saves a numbered burial section for a registered cemetery lot and reports which sections exist
 * on which cemetery. Saving takes the section point from the assigned keeper's position and the
 * grave direction from the nearest reference gravestone. It then asks TryScanFencedBurialSector to
 * build a cached grid of burial spots and stores that grid as the section's layout. The remaining
 * helpers serve that grid work: they snap a direction to an axis, build a text key for a cell,
 * decide whether two neighbouring cells are split by a wall, room change, gate or failed route,
 * and turn a lot cell into a world point that must fall back on the same lot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using OG = Sims3.Gameplay.Objects.Gardening;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, returning false with a
        /// bilingual message in detail. On success the raw sector, reference point and layout are
        /// all written before detail is built. If only the grid scan fails, the raw sector and
        /// reference stay saved but the method still returns false.
        /// </summary>
        internal static bool SaveCurrentFencedCemeterySector(Sim target, int sector, out string detail)
        {
            detail = "";
            // Zero and negative numbers are rejected. There is no upper bound here, so any
            // positive int is accepted.
            if (sector < 1)
            {
                detail = AfterlifeText.Detail("Номер сектора должен быть положительным целым числом: 1, 2, 3...",
                    "The section number must be a positive whole number: 1, 2, 3...");
                return false;
            }
            // A main cemetery with a non-zero lot id must already exist. Additional cemeteries
            // alone do not satisfy this check.
            if (!sCemeteryLotConfigured || sCemeteryLotId == 0UL)
            {
                detail = AfterlifeText.Detail("Сначала отметьте хотя бы одно кладбище. Первое станет главным.",
                    "Assign at least one cemetery first. The first one becomes the main cemetery.");
                return false;
            }
            if (target == null || target.LotCurrent == null || target.SimDescription == null)
            {
                detail = AfterlifeText.Detail("Смотритель должен находиться на кладбище.",
                    "The keeper must be at the cemetery.");
                return false;
            }
            // Only the sim whose description id equals the stored keeper id may mark sections,
            // even if another sim stands on the same lot.
            if (target.SimDescription.SimDescriptionId != sCemeteryKeeperSimId)
            {
                detail = AfterlifeText.Detail("Разметка сектора делается через назначенного смотрителя.",
                    "Cemetery sections must be marked out by the assigned keeper.");
                return false;
            }
            if (!IsRegisteredCemeteryLotId(target.LotCurrent.LotId))
            {
                detail = AfterlifeText.Detail("Этот участок ещё не зарегистрирован как кладбище. ",
                    "This lot is not registered as a cemetery yet. ") +
                         AfterlifeText.Detail("Сначала выберите «Добавить этот участок как кладбище».",
                             "First select \"Add This Lot as a Cemetery\".");
                return false;
            }

            float keeperReferenceDistance;
            // The distance comes back through the out parameter and is used only in the success
            // log below.
            Urnstone reference = FindNearestSectorReferenceGrave(target, out keeperReferenceDistance);
            if (reference == null)
            {
                detail = AfterlifeText.Detail("Поставьте одну настоящую могилку внутри этого сектора ровно так, ",
                             "Place one real gravestone inside this section, facing exactly ") +
                         AfterlifeText.Detail("как должны смотреть будущие могилы, и подведите смотрителя рядом с ней ",
                             "the way future graves should face, and bring the keeper near it ") +
                         AfterlifeText.Detail("(не дальше примерно 6 клеток).\n\n",
                             "(within about 6 tiles).\n\n") +
                         AfterlifeText.Detail("Мод возьмёт точный разворот с этой могилки, а точку внутри сектора — от смотрителя.",
                             "The mod takes the exact orientation from this gravestone and the point inside the section from the keeper.");
                return false;
            }

            // The keeper's position becomes the seed inside the fence. The gravestone's forward
            // vector is flattened to the horizontal plane so the grid direction ignores any tilt.
            Vector3 seed = target.Position;
            Vector3 forward = NormalizeHorizontalForward(reference.ForwardVector);
            // The room id is stored as 0 because the fence scan, not a room, defines the boundary.
            SetCemeterySectorRaw(sector, true, target.LotCurrent.LotId, 0, seed, forward);
            SetCemeterySectorReference(sector, true, reference.Position);
            // Clearing corner A and resetting corner B to the zero vector drops any earlier
            // two-point marking for this number, so only the single-point reference data remains.
            SetCemeterySectorCornerAFlag(sector, false);
            SetCemeterySectorCornerB(sector, Vector3.Zero);

            Lot burialLot;
            Vector3 gridForward;
            float gridSpacing;
            List<Vector3> activeCandidates;
            string scanProblem;
            if (!TryScanFencedBurialSector(sector, target, out burialLot, out gridForward, out gridSpacing, out activeCandidates, out scanProblem))
            {
                // The layout is overwritten as disabled, with lot 0, spacing 1, forward +Z and no
                // candidates. A grid left from an earlier save of the same number therefore cannot
                // be reused after a failed rescan.
                SetCemeterySectorLayout(sector, false, 0UL, 1f, Vector3.UnitZ, null);
                detail = AfterlifeText.Detail("Сектор сохранён, но быструю сетку построить не удалось: ", "The section was saved, but its cached burial grid could not be built: ") +
                         scanProblem +
                         AfterlifeText.Detail("\n\nИсправьте ограду/точку смотрителя и сохраните сектор ещё раз. ",
                             "\n\nAdjust the fence or the keeper's position, then save the section again. ") +
                         AfterlifeText.Detail("Без готовой сетки естественные смерти не будут запускать тяжёлый scan.",
                             "Natural deaths will not trigger a full routing scan without a ready grid.");
                Log("CEMETERY_SECTOR FAST_LAYOUT FAIL sector=" + sector.ToString(CultureInfo.InvariantCulture) +
                    " reason=" + SafeName(scanProblem));
                return false;
            }

            // The lot id comes from the scan result rather than the keeper's lot, together with
            // the spacing, direction and candidate list the scan produced.
            SetCemeterySectorLayout(sector, true, burialLot.LotId, gridSpacing, gridForward, activeCandidates);
            Log("CEMETERY_SECTOR FAST_LAYOUT PASS sector=" + sector.ToString(CultureInfo.InvariantCulture) +
                " candidates=" + activeCandidates.Count.ToString(CultureInfo.InvariantCulture));

            // The cemetery number shown comes from CemeteryLotOrdinal for the keeper's lot.
            detail = AfterlifeText.Detail("Сектор ", "Section ") + sector.ToString(CultureInfo.InvariantCulture) +
                     AfterlifeText.Detail(" сохранён на кладбище №", " saved in cemetery #") + CemeteryLotOrdinal(target.LotCurrent.LotId).ToString(CultureInfo.InvariantCulture) + ".\n\n" +
                     AfterlifeText.Detail("Граница — ваш забор.\n",
                         "Your fence defines the boundary.\n") +
                     AfterlifeText.Detail("Точка сектора — позиция смотрителя внутри ограды.\n",
                         "The section point is the keeper's position inside the fence.\n") +
                     AfterlifeText.Detail("Направление всех будущих могил — ТОЧНЫЙ разворот эталонной могилки.\n",
                         "All future graves use the exact orientation of the reference gravestone.\n") +
                     AfterlifeText.Detail("Смотритель должен стоять внутри свободной части сектора рядом с могилкой.\n\n",
                         "The keeper must stand in a free area inside the section, near the gravestone.\n\n") +
                     AfterlifeText.Detail("Быстрая сетка сохранена: ", "Cached burial grid saved: ") + activeCandidates.Count.ToString(CultureInfo.InvariantCulture) +
                     AfterlifeText.Detail(" мест. Естественные смерти используют её без routing-сканирования.\n\n",
                         " spaces. Natural deaths use this grid without a routing scan.\n\n") +
                     AfterlifeText.Detail("Вторую точку ставить НЕ нужно.", "A second marker is not needed.");
            Log("CEMETERY_SECTOR REFERENCE_GRAVE PASS sector=" + sector.ToString(CultureInfo.InvariantCulture) +
                " lotId=" + target.LotCurrent.LotId.ToString(CultureInfo.InvariantCulture) +
                " graveObjectId=" + reference.ObjectId.ToString() +
                " keeperDistance=" + keeperReferenceDistance.ToString("0.00", CultureInfo.InvariantCulture) +
                " seed=" + FormatVector(seed) +
                " forward=" + FormatVector(forward) +
                " boundary=fence seed=keeper latticeOrigin=reference-grave orientation=reference-grave");
            return true;
        }

        /// <summary>
        /// Builds a bilingual summary text and reads saved data only, without changing it.
        /// </summary>
        internal static string CemeterySectorStatus()
        {
            List<int> sectors = GetSavedCemeterySectorNumbers();
            if (sectors.Count == 0)
            {
                return AfterlifeText.Detail("Секторы захоронений:\n", "Burial sections:\n") +
                       AfterlifeText.Detail("пока не сохранено ни одного сектора.\n\n",
                           "no sections have been saved yet.\n\n") +
                       AfterlifeText.Detail("Нумерация сквозная для всех кладбищ и не ограничена 1–8.",
                           "Section numbers are shared across all cemeteries and are not limited to 1-8.");
            }

            // Finds the smallest positive number not yet saved. For saved sections {1, 2, 4} the
            // loop stops at 3; for {2, 3} it stops at 1.
            int nextSector = 1;
            while (sectors.Contains(nextSector)) nextSector++;

            string text = AfterlifeText.Detail("Секторы захоронений:\n", "Burial sections:\n") +
                          AfterlifeText.Detail("сохранено: ", "saved: ") + sectors.Count.ToString(CultureInfo.InvariantCulture) +
                          AfterlifeText.Detail("\nномера: ", "\nnumbers: ") +
                          FormatCemeterySectorNumberRanges(sectors) +
                          AfterlifeText.Detail("\nследующий свободный номер: ", "\nnext available number: ") +
                          nextSector.ToString(CultureInfo.InvariantCulture) +
                          AfterlifeText.Detail("\n\nПо кладбищам:", "\n\nBy cemetery:");
            // The main cemetery is listed first when configured, then each additional lot not
            // already present. Cemeteries are numbered by this list position plus one.
            List<ulong> cemeteries = new List<ulong>();
            if (sCemeteryLotConfigured && sCemeteryLotId != 0UL) cemeteries.Add(sCemeteryLotId);
            List<ulong> extraCemeteries = GetAdditionalCemeteryLotIds();
            int cemeteryScan;
            for (cemeteryScan = 0; cemeteryScan < extraCemeteries.Count; cemeteryScan++)
            {
                if (!cemeteries.Contains(extraCemeteries[cemeteryScan]))
                    cemeteries.Add(extraCemeteries[cemeteryScan]);
            }
            for (int cemeteryIndex = 0; cemeteryIndex < cemeteries.Count; cemeteryIndex++)
            {
                ulong cemeteryLotId = cemeteries[cemeteryIndex];
                List<int> cemeterySectors = new List<int>();
                for (int sectorScan = 0; sectorScan < sectors.Count; sectorScan++)
                {
                    bool enabled;
                    ulong lotId;
                    int roomId;
                    Vector3 seed, forward;
                    // A section is listed under a cemetery only if its raw record reads back, is
                    // enabled and carries that exact lot id. Sections on a lot missing from the
                    // list appear under no cemetery, though they still count in the totals above.
                    if (TryGetCemeterySectorRaw(sectors[sectorScan], out enabled, out lotId, out roomId, out seed, out forward))
                    {
                        if (enabled && lotId == cemeteryLotId) cemeterySectors.Add(sectors[sectorScan]);
                    }
                }
                text += AfterlifeText.Detail("\n  Кладбище №", "\n  Cemetery #") + (cemeteryIndex + 1).ToString(CultureInfo.InvariantCulture) +
                        " (LotId " + cemeteryLotId.ToString(CultureInfo.InvariantCulture) + "): " +
                        (cemeterySectors.Count == 0 ? AfterlifeText.Detail("секторов пока нет", "no sections yet") : FormatCemeterySectorNumberRanges(cemeterySectors));
            }
            return text + AfterlifeText.Detail("\n\nФиксированного лимита по количеству секторов и кладбищ нет.",
                       "\n\nThere is no fixed limit on the number of sections or cemeteries.");
        }

        /// <summary>
        /// Snaps a direction to the nearest world axis. The larger horizontal component wins and a
        /// tie goes to X. For example, (0.6, 0, -0.8) becomes (0, 0, -1) and (0.7, 0, 0.7) becomes
        /// (1, 0, 0).
        /// </summary>
        static Vector3 CardinalBurialForward(Vector3 forward)
        {
            forward = NormalizeHorizontalForward(forward);
            if (Math.Abs(forward.x) >= Math.Abs(forward.z))
                return new Vector3(forward.x >= 0f ? 1f : -1f, 0f, 0f);
            return new Vector3(0f, 0f, forward.z >= 0f ? 1f : -1f);
        }

        /// <summary>
        /// Produces "x:z:level", for example "3:5:0". Two locations with equal x, z and level
        /// always give the same string.
        /// </summary>
        static string BurialCellKey(LotLocation loc)
        {
            return loc.mX.ToString(CultureInfo.InvariantCulture) + ":" +
                   loc.mZ.ToString(CultureInfo.InvariantCulture) + ":" +
                   loc.mLevel.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks for any object on the lot whose runtime type name contains "Gate", in any case,
        /// near the midpoint of the two world points. Every call walks all objects on the lot.
        /// </summary>
        static bool IsGateBetweenCells(Lot lot, Vector3 a, Vector3 b)
        {
            if (lot == null) return false;
            try
            {
                Sims3.Gameplay.Abstracts.GameObject[] objects = lot.GetObjects<Sims3.Gameplay.Abstracts.GameObject>();
                if (objects == null) return false;
                Vector3 midpoint = new Vector3((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, (a.z + b.z) * 0.5f);
                for (int i = 0; i < objects.Length; i++)
                {
                    Sims3.Gameplay.Abstracts.GameObject obj = objects[i];
                    if (obj == null || obj.HasBeenDestroyed) continue;
                    string typeName = "";
                    // If the type name cannot be read, it stays empty and the object is skipped by
                    // the name test.
                    try { typeName = obj.GetType().FullName ?? ""; }
                    catch { }
                    if (typeName.IndexOf("Gate", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Vector3 pos;
                    try { pos = obj.Position; }
                    catch { continue; }
                    float dx = pos.x - midpoint.x;
                    float dz = pos.z - midpoint.z;
                    // This compares squared horizontal distance, so the radius is 1.45. Height is
                    // ignored, so a gate on another level at the same x and z still matches.
                    if (dx * dx + dz * dz <= 2.1025002f) return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the object scan is logged and treated as "no gate".
                LogException("BURIAL_GRID GATE_SCAN", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when cells a and b must not be joined. The checks run from cheapest to most
        /// costly: walls, room ids, gates, then an optional route plan. blockedByRoutingProbe is
        /// set only when the route plan causes the block, so callers can tell it apart from a wall
        /// or gate.
        /// </summary>
        static bool IsBurialBoundaryBetween(Lot lot, LotLocation a, LotLocation b,
            Vector3 aWorld, Vector3 bWorld, Route routingProbe,
            out bool blockedByRoutingProbe)
        {
            blockedByRoutingProbe = false;
            // A missing lot counts as a boundary, so nothing is linked across it.
            if (lot == null) return true;

            // First use the game's explicit wall data: object walls and room walls.
            try
            {
                if (World.WallExistsBetween(lot.LotId, a, b)) return true;
                if (World.WallExistsBetweenPoints(lot.LotId, aWorld, bWorld, eRoomDefinition.LightBlocking)) return true;
                short roomA = World.GetRoomId(lot.LotId, a, eRoomDefinition.LightBlocking);
                short roomB = World.GetRoomId(lot.LotId, b, eRoomDefinition.LightBlocking);
                // Room ids of zero or below do not count. An outdoor cell with room 0 next to room
                // 3 passes here and is left to the later checks.
                if (roomA > 0 && roomB > 0 && roomA != roomB) return true;
            }
            catch (Exception ex)
            {
                // A failure in the wall queries is logged only, and the gate and route checks
                // still run.
                LogException("BURIAL_GRID WALL_CHECK", ex);
            }

            if (IsGateBetweenCells(lot, aWorld, bWorld)) return true;

            if (routingProbe != null)
            {
                try
                {
                    // The shared probe is cleared first so that the length read below belongs to
                    // this plan only.
                    routingProbe.ClearPaths();
                    RoutePlanResult edgeResult = routingProbe.PlanToPointFromPoint(aWorld, bWorld);
                    if (!edgeResult.Succeeded()) { blockedByRoutingProbe = true; return true; }
                    float dx = bWorld.x - aWorld.x;
                    float dz = bWorld.z - aWorld.z;
                    float expected = (float)Math.Sqrt(dx * dx + dz * dz);
                    float actual = routingProbe.GetRouteLength();
                    // A route may be up to 0.70 longer than the straight line. For points 1.0
                    // apart, a 1.6 route passes while a 1.8 route (over 1.7) marks a detour around
                    // something in between.
                    if (actual > expected + 0.70f) { blockedByRoutingProbe = true; return true; }
                }
                catch (Exception ex)
                {
                    // If the probe throws, the edge is treated as open after any earlier checks
                    // have passed.
                    LogException("BURIAL_GRID ROUTE_EDGE_CHECK", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Succeeds only when the cell's world point, dropped onto the terrain, maps back to the
        /// same lot id. A cell whose position lands on a neighbouring lot or off any lot is
        /// refused. When the method returns false, point may hold a partly computed value.
        /// </summary>
        static bool TryWorldPointForBurialCell(ulong lotId, LotLocation cell, out Vector3 point)
        {
            point = Vector3.Zero;
            try
            {
                World.GetWorldPosition(lotId, cell, ref point);
                // The terrain height replaces the height from GetWorldPosition. The final true
                // argument is passed as-is.
                point.y = World.GetTerrainHeight(point.x, point.z, true);
                LotLocation locCheck = LotLocation.Invalid;
                ulong checkLot = World.GetLotLocation(point, ref locCheck, eRoomDefinition.LightBlocking);
                return checkLot == lotId;
            }
            catch { return false; }
        }
    }
}
