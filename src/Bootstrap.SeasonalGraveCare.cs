/*
 * Provides grave-care helpers for the two seasonal human grave models, which are recognised by
 * their resource instance as MEDIUM or TALL. TryGetGraveCareCells is the shared base: it turns a
 * grave into a lot id, an under cell, a front cell and matching ground points. Leaf scanning,
 * raking, rake-sector grouping and weed lookup all measure against those cells and points. Winter
 * cleanup instead groups decoration anchors by lot and destroys funeral candles, wreaths and vases
 * placed near them. A separate test helper records the active household as the deceased Sim's
 * former family.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Seasons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Side offset (metres) of the second vase at a medium grave. The tuned value is recorded nowhere
        // in src/: 0 until it is tuned again.
        internal const float GraveDecorMediumVase2SideAdjust = 0f;

        // Test helper: records the currently active household as the deceased Sim's
        // former family.
        internal static bool LinkGraveFormerFamilyToActive(Urnstone grave, out string detail)
        {
            detail = "";
            // A zero id from GraveMemorySimId is treated as "no deceased Sim", so nothing is
            // recorded for an empty grave.
            ulong simId = GraveMemorySimId(grave);
            if (simId == 0UL)
            {
                detail = "У могилы нет умершего.";
                return false;
            }

            Household active = null;
            // The empty catch leaves active null, so a failing property read ends in the same "not
            // found" branch as a missing household.
            try { active = Household.ActiveHousehold; } catch { }
            if (active == null)
            {
                detail = "Активная семья не найдена.";
                return false;
            }

            ulong activeHouseholdId = 0UL;
            // A zero id, whether read or left over from a failed read, stops the link, because
            // publishing under household 0 would record no real family.
            try { activeHouseholdId = active.HouseholdId; } catch { }
            if (activeHouseholdId == 0UL)
            {
                detail = "Не удалось получить ID активной семьи.";
                return false;
            }

            // The membership is observed with the flag set to true and then published under the
            // active household's id; the log line records the same pair.
            PublishActualMembership(ObserveActualMembership(simId, active, true), activeHouseholdId);
            Log("GRAVE_MEMORY TEST_LINK simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                " householdId=" + activeHouseholdId.ToString(CultureInfo.InvariantCulture));
            detail = "Для теста активная семья сохранена как бывшая семья этого умершего.";
            return true;
        }

        /// <summary>
        /// Prefers the deceased Sim's description id, so the key follows the dead Sim rather than
        /// the stone object. An empty grave or a zero description id falls back to the object id.
        /// Returns 0 only for a null grave or when both reads fail.
        /// </summary>
        private static ulong GraveCareKey(Urnstone grave)
        {
            if (grave == null) return 0UL;
            try
            {
                SimDescription sd = grave.DeadSimsDescription;
                if (sd != null && sd.SimDescriptionId != 0UL) return sd.SimDescriptionId;
            }
            catch { }
            try { return grave.ObjectId.Value; }
            catch { }
            return 0UL;
        }

        /// <summary>
        /// Compares the season value's ToString text case-insensitively, so "Winter" and "winter"
        /// both match. A null season or any exception gives false.
        /// </summary>
        private static bool IsCurrentSeason(string name)
        {
            try
            {
                object season = SeasonsManager.CurrentSeason;
                return season != null && string.Equals(season.ToString(), name, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static bool IsGraveDecorationSeasonAvailable()
        {
            // Because IsCurrentSeason returns false when the season can't be read, decorating
            // stays available in that case too.
            return !IsCurrentSeason("Winter");
        }

        /// <summary>
        /// Works in two passes. The first collects one decoration anchor per usable grave, grouped
        /// by lot. The second fetches each lot's objects once and destroys matching decorations
        /// near any anchor of that lot. Returns the total destroyed across all lots.
        /// </summary>
        private static int RemoveWinterGraveDecorations(Urnstone[] graves)
        {
            if (graves == null || graves.Length <= 0) return 0;
            // Grouping by lot means each lot's object list is fetched once, however many graves
            // stand on it.
            Dictionary<Lot, List<Vector3>> anchorsByLot = new Dictionary<Lot, List<Vector3>>();
            for (int i = 0; i < graves.Length; i++)
            {
                Urnstone grave = graves[i];
                if (grave == null || grave.HasBeenDestroyed) continue;
                Lot currentLot = null;
                try { currentLot = grave.LotCurrent; }
                catch { }
                string detailIgnored;
                Vector3 anchor, forwardIgnored;
                // A grave with no current lot or no resolvable anchor adds nothing. Its forward
                // and detail outputs are not needed here.
                if (currentLot == null || !TryGetGraveDecorationAnchor(grave, out anchor, out forwardIgnored, out detailIgnored)) continue;
                List<Vector3> anchors;
                if (!anchorsByLot.TryGetValue(currentLot, out anchors))
                {
                    anchors = new List<Vector3>();
                    anchorsByLot.Add(currentLot, anchors);
                }
                anchors.Add(anchor);
            }
            int destroyed = 0;
            // 0.5625 is 0.75 squared, so the horizontal reach is 0.75 m. For example, dx 0.6 and
            // dz 0.4 give 0.36 + 0.16 = 0.52, which is within reach.
            const float radiusSq = 0.5625f;
            foreach (KeyValuePair<Lot, List<Vector3>> pair in anchorsByLot)
            {
                Lot lot = pair.Key;
                List<Vector3> anchors = pair.Value;
                if (lot == null || anchors == null || anchors.Count == 0) continue;
                GameObject[] objects = null;
                try { objects = lot.GetObjects<GameObject>(); }
                catch { }
                if (objects == null) continue;
                int removed = 0;
                int near = 0;
                int resourceChecks = 0;
                for (int o = 0; o < objects.Length; o++)
                {
                    GameObject obj = objects[o];
                    // Urnstones are skipped so that a neighbouring grave inside the radius is
                    // never destroyed. An object whose position can't be read is skipped too.
                    if (obj == null || obj.HasBeenDestroyed || obj is Urnstone) continue;
                    Vector3 pos;
                    try { pos = obj.Position; }
                    catch { continue; }
                    bool isNearMarker = false;
                    for (int a = 0; a < anchors.Count; a++)
                    {
                        float dx = pos.x - anchors[a].x;
                        float dz = pos.z - anchors[a].z;
                        float yDiff = Math.Abs(pos.y - anchors[a].y);
                        // The 1.5 m vertical limit keeps objects on a different floor or height
                        // above the same spot from counting as near.
                        if (dx * dx + dz * dz <= radiusSq && yDiff <= 1.5f) { isNearMarker = true; break; }
                    }
                    if (!isNearMarker) continue;
                    near++;
                    // The check counter is raised before the lookup, so near objects whose
                    // resource instance can't be read are still counted.
                    resourceChecks++;
                    ulong resourceId;
                    string detail;
                    if (!TryGetObjectResourceInstance(obj, out resourceId, out detail)) continue;
                    bool isCandle = resourceId == PearlescentCandleInstance;
                    bool isWreath = resourceId == FuneralWreath;
                    bool isVase = resourceId == FuneralVase1 || resourceId == FuneralVase2;
                    // Only the candle, the wreath and the two funeral vases are removal
                    // candidates; any other nearby object stays.
                    if (!isCandle && !isWreath && !isVase) continue;
                    // KeepNewWinterFuneralDecoration can spare a matching object; spared objects
                    // are neither destroyed nor counted as removed.
                    if (KeepNewWinterFuneralDecoration(obj)) continue;
                    // The counters are raised only after Destroy returns, so a throwing Destroy
                    // leaves both totals unchanged.
                    try { obj.Destroy(); destroyed++; removed++; }
                    catch { continue; }
                }
                // One log line per lot, covering the objects scanned, graves, near hits and
                // removals for that lot alone.
                Log("GRAVE_DECOR WINTER_SCOPE lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture) +
                    " objects=" + objects.Length.ToString(CultureInfo.InvariantCulture) +
                    " graves=" + anchors.Count.ToString(CultureInfo.InvariantCulture) +
                    " near=" + near.ToString(CultureInfo.InvariantCulture) +
                    " resourceChecks=" + resourceChecks.ToString(CultureInfo.InvariantCulture) +
                    " removed=" + removed.ToString(CultureInfo.InvariantCulture));
            }
            return destroyed;
        }

        /// <summary>
        /// Classifies a grave by its object resource instance. Only the medium and tall human grave
        /// instances succeed, setting kind to "MEDIUM" or "TALL". Every other case, including
        /// exceptions, returns false with kind left empty.
        /// </summary>
        internal static bool TryGetSeasonalHumanGraveKind(Urnstone grave, out string kind)
        {
            kind = "";
            if (grave == null || grave.HasBeenDestroyed) return false;
            try
            {
                ulong graveInstance;
                string detail;
                if (!TryGetObjectResourceInstance(grave, out graveInstance, out detail)) return false;
                if (graveInstance == MediumHumanGraveInstance) { kind = "MEDIUM"; return true; }
                if (graveInstance == TallHumanGraveInstance) { kind = "TALL"; return true; }
            }
            catch { }
            return false;
        }

        private static bool IsSeasonalHumanGrave(Urnstone grave)
        {
            // The kind string is discarded; only the yes/no answer is used by the rake-sector
            // scan.
            string kind;
            return TryGetSeasonalHumanGraveKind(grave, out kind);
        }

        /// <summary>
        /// Works only for seasonal human graves. On any failure it returns false, leaving the cells
        /// Invalid and the points at zero, or as far as they had been set. The front direction is
        /// reduced to a single grid step along the dominant axis of the grave's forward vector.
        /// </summary>
        internal static bool TryGetGraveCareCells(Urnstone grave, out ulong lotId, out LotLocation underCell, out LotLocation frontCell, out Vector3 underPoint, out Vector3 frontPoint)
        {
            lotId = 0UL;
            underCell = LotLocation.Invalid;
            frontCell = LotLocation.Invalid;
            underPoint = Vector3.Zero;
            frontPoint = Vector3.Zero;
            if (grave == null || grave.HasBeenDestroyed) return false;
            string kind;
            if (!TryGetSeasonalHumanGraveKind(grave, out kind)) return false;
            try
            {
                underPoint = grave.Position;
                // A zero lot id means the grave's position is not on a lot, so no cells can be
                // resolved.
                lotId = World.GetLotLocationAtFloor(underPoint, ref underCell);
                if (lotId == 0UL) return false;
                Vector3 graveForward = CardinalBurialForward(grave.ForwardVector);
                int frontStepX = 0, frontStepZ = 0;
                // Ties between |x| and |z| go to the X axis. For example, forward (0.2, 0, -0.9)
                // has the larger |z|, so frontStepZ = -1 and frontStepX = 0.
                if (Math.Abs(graveForward.x) >= Math.Abs(graveForward.z)) frontStepX = graveForward.x >= 0f ? 1 : -1; else frontStepZ = graveForward.z >= 0f ? 1 : -1;
                // A medium grave covers one cell. The grave's offset inside its cell is carried
                // over to the front cell. For example, a grave at x 10.3 with its cell origin at x
                // 10 gives ox 0.3, so the front point also sits 0.3 in from its cell's origin.
                if (kind == "MEDIUM")
                {
                    Vector3 under = Vector3.Zero;
                    World.GetWorldPosition(lotId, underCell, ref under);
                    frontCell = new LotLocation(underCell.mX + frontStepX, underCell.mZ + frontStepZ, underCell.mLevel, underCell.mRoom);
                    Vector3 front = Vector3.Zero;
                    World.GetWorldPosition(lotId, frontCell, ref front);
                    float ox = grave.Position.x - under.x;
                    float oz = grave.Position.z - under.z;
                    // The y values are zeroed here and then replaced with terrain height, so the
                    // points sit on the ground rather than at the grave's own height.
                    underPoint = new Vector3(under.x + ox, 0f, under.z + oz);
                    frontPoint = new Vector3(front.x + ox, 0f, front.z + oz);
                    underPoint.y = World.GetTerrainHeight(underPoint.x, underPoint.z, true);
                    frontPoint.y = World.GetTerrainHeight(frontPoint.x, frontPoint.z, true);
                    return true;
                }
                LotLocation head = underCell;
                // (z, 0, -x) is the forward vector turned 90 degrees in the horizontal plane. For
                // example, forward (0, 0, 1) gives side (1, 0, 0), so sideStepX = 1 and the feet
                // cell is one cell lower in X than the head cell.
                Vector3 sideForward = CardinalBurialForward(new Vector3(graveForward.z, 0f, -graveForward.x));
                int sideStepX = 0, sideStepZ = 0;
                if (Math.Abs(sideForward.x) >= Math.Abs(sideForward.z)) sideStepX = sideForward.x >= 0f ? 1 : -1; else sideStepZ = sideForward.z >= 0f ? 1 : -1;
                // A tall grave spans a head cell and a feet cell. The front row is the same pair
                // shifted one step in the front direction.
                LotLocation feet = new LotLocation(head.mX - sideStepX, head.mZ - sideStepZ, head.mLevel, head.mRoom);
                LotLocation frontHeadCell = new LotLocation(head.mX + frontStepX, head.mZ + frontStepZ, head.mLevel, head.mRoom);
                LotLocation frontFeetCell = new LotLocation(feet.mX + frontStepX, feet.mZ + frontStepZ, feet.mLevel, head.mRoom);
                Vector3 headPos = Vector3.Zero, feetPos = Vector3.Zero, frontHeadPos = Vector3.Zero, frontFeetPos = Vector3.Zero;
                World.GetWorldPosition(lotId, head, ref headPos);
                World.GetWorldPosition(lotId, feet, ref feetPos);
                World.GetWorldPosition(lotId, frontHeadCell, ref frontHeadPos);
                World.GetWorldPosition(lotId, frontFeetCell, ref frontFeetPos);
                // The under and front points are midpoints of the head/feet pairs, so they sit
                // centred along the long grave rather than over one cell.
                underPoint = new Vector3((headPos.x + feetPos.x) * 0.5f, 0f, (headPos.z + feetPos.z) * 0.5f);
                frontPoint = new Vector3((frontHeadPos.x + frontFeetPos.x) * 0.5f, 0f, (frontHeadPos.z + frontFeetPos.z) * 0.5f);
                underPoint.y = World.GetTerrainHeight(underPoint.x, underPoint.z, true);
                frontPoint.y = World.GetTerrainHeight(frontPoint.x, frontPoint.z, true);
                // Only head-side cells are returned. The feet cell is adjacent to the head cell,
                // so the one-cell neighbourhood test around the head still covers it.
                underCell = head;
                frontCell = frontHeadCell;
                return true;
            }
            catch (Exception ex) { LogException("GRAVE_CARE CELLS", ex); return false; }
        }

        /// <summary>
        /// Chebyshev test: a tile on the same level is near when it lies within one cell on both
        /// axes of either the under or the front cell. For example, tile (5, 7) against under (4,
        /// 6) gives dx 1 and dz 1, which counts as near.
        /// </summary>
        private static bool IsLeafTileNearGraveCells(LotLocation tile, LotLocation underCell, LotLocation frontCell)
        {
            if (tile.mLevel != underCell.mLevel) return false;
            int udx = Math.Abs(tile.mX - underCell.mX), udz = Math.Abs(tile.mZ - underCell.mZ);
            int fdx = Math.Abs(tile.mX - frontCell.mX), fdz = Math.Abs(tile.mZ - frontCell.mZ);
            return (udx <= 1 && udz <= 1) || (fdx <= 1 && fdz <= 1);
        }

        /// <summary>
        /// Returns an empty list when the cells can't be resolved, when the engine returns no
        /// tiles, or after a logged exception. Leaf tiles are requested for the grave's lot and
        /// under cell, then filtered to the grave's neighbourhood.
        /// </summary>
        internal static List<LotLocation> GetGraveLeafTiles(Urnstone grave)
        {
            List<LotLocation> result = new List<LotLocation>();
            ulong lotId; LotLocation under, front; Vector3 underP, frontP;
            if (!TryGetGraveCareCells(grave, out lotId, out under, out front, out underP, out frontP)) return result;
            try
            {
                LotLocation[] leaves = World.GetLeavesTiles(lotId, under);
                if (leaves == null) return result;
                for (int i = 0; i < leaves.Length; i++)
                    if (IsLeafTileNearGraveCells(leaves[i], under, front)) result.Add(leaves[i]);
            }
            catch (Exception ex) { LogException("GRAVE_CARE LEAVES_SCAN", ex); }
            return result;
        }


        /// <summary>
        /// Finds which saved cemetery sector the grave belongs to by choosing the sector with an
        /// anchor nearest to the grave, within 0.8 × spacing. It then gathers every seasonal human
        /// grave on that lot that lies within the same radius of any of that sector's anchors. The
        /// list is ordered with the given grave first and the rest by horizontal distance from it.
        /// </summary>
        internal static bool TryGetGraveRakeSector(Urnstone anchorGrave, out int sector, out List<Urnstone> orderedGraves)
        {
            sector = 0;
            orderedGraves = new List<Urnstone>();
            if (anchorGrave == null || anchorGrave.HasBeenDestroyed) return false;

            Lot anchorLot = null;
            try { anchorLot = LotManager.GetLotAtPoint(anchorGrave.Position); }
            catch { }
            if (anchorLot == null) return false;

            List<int> numbers = GetSavedCemeterySectorNumbers();
            if (numbers == null || numbers.Count == 0) return false;

            Lot chosenLot = null;
            List<Vector3> chosenAnchors = null;
            float chosenSpacing = 1f;
            float bestDistance = float.MaxValue;

            for (int n = 0; n < numbers.Count; n++)
            {
                int sectorNumber = numbers[n];
                Lot lot;
                Vector3 forward;
                float spacing;
                List<Vector3> anchors;
                string detail;
                if (!TryGetCemeterySectorLayout(sectorNumber, out lot, out forward, out spacing, out anchors, out detail)) continue;
                // Sectors on other lots are skipped, so a grave is matched only against layouts on
                // its own lot.
                if (lot == null || lot.LotId != anchorLot.LotId || anchors == null || anchors.Count == 0) continue;

                // For example, spacing 2.5 gives a radius of 2 and a squared radius of 4. A grave
                // 1.5 m from its nearest anchor gives 2.25, so that sector qualifies.
                float ownRadius = spacing * 0.8f;
                if (ownRadius < 0f) ownRadius = 0f;
                float ownRadiusSq = ownRadius * ownRadius;
                float anchorMinSq = float.MaxValue;
                for (int a = 0; a < anchors.Count; a++)
                {
                    float dx = anchorGrave.Position.x - anchors[a].x;
                    float dz = anchorGrave.Position.z - anchors[a].z;
                    float d = dx * dx + dz * dz;
                    if (d < anchorMinSq) anchorMinSq = d;
                }
                // Strict less-than means that on equal distances the sector listed first among the
                // saved numbers keeps the match.
                if (anchorMinSq <= ownRadiusSq && anchorMinSq < bestDistance)
                {
                    bestDistance = anchorMinSq;
                    sector = sectorNumber;
                    chosenLot = lot;
                    chosenAnchors = anchors;
                    chosenSpacing = spacing;
                }
            }

            // A chosen sector number of zero or below is treated the same as no match.
            if (sector <= 0 || chosenLot == null || chosenAnchors == null || chosenAnchors.Count == 0) return false;

            float collectRadius = chosenSpacing * 0.8f;
            if (collectRadius < 0f) collectRadius = 0f;
            float collectRadiusSq = collectRadius * collectRadius;
            try
            {
                Urnstone[] graves = chosenLot.GetObjects<Urnstone>();
                if (graves != null)
                {
                    for (int i = 0; i < graves.Length; i++)
                    {
                        Urnstone grave = graves[i];
                        if (grave == null || grave.HasBeenDestroyed) continue;
                        // Only graves that classify as MEDIUM or TALL are collected for raking.
                        if (!IsSeasonalHumanGrave(grave)) continue;
                        bool near = false;
                        for (int a = 0; a < chosenAnchors.Count; a++)
                        {
                            float dx = grave.Position.x - chosenAnchors[a].x;
                            float dz = grave.Position.z - chosenAnchors[a].z;
                            if (dx * dx + dz * dz <= collectRadiusSq)
                            {
                                near = true;
                                break;
                            }
                        }
                        // The Contains check keeps a grave from being listed twice.
                        if (near && !orderedGraves.Contains(grave)) orderedGraves.Add(grave);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("GRAVE_CARE RAKE_SECTOR_GRAVES", ex);
            }

            // The starting grave is added even when the radius scan missed it or rejected it, so
            // it is always part of the result.
            if (!orderedGraves.Contains(anchorGrave)) orderedGraves.Add(anchorGrave);
            Vector3 anchorPosition = anchorGrave.Position;
            // Comparator: the starting grave sorts first, and the others follow by ascending
            // squared horizontal distance. List.Sort is not stable, so graves at equal distance
            // have no guaranteed order.
            orderedGraves.Sort(delegate(Urnstone a, Urnstone b)
            {
                if (ReferenceEquals(a, b)) return 0;
                if (ReferenceEquals(a, anchorGrave)) return -1;
                if (ReferenceEquals(b, anchorGrave)) return 1;
                float ax = a.Position.x - anchorPosition.x;
                float az = a.Position.z - anchorPosition.z;
                float bx = b.Position.x - anchorPosition.x;
                float bz = b.Position.z - anchorPosition.z;
                float ad = ax * ax + az * az;
                float bd = bx * bx + bz * bz;
                if (ad < bd) return -1;
                if (ad > bd) return 1;
                return 0;
            });
            // The starting grave was added just above, so this is true whenever this line is
            // reached.
            return orderedGraves.Count > 0;
        }

        /// <summary>
        /// Returns the leaf tiles near any of the given graves. An empty list, or no grave whose
        /// cells resolve on the starting grave's lot, falls back to the single-grave scan of
        /// GetGraveLeafTiles.
        /// </summary>
        internal static List<LotLocation> GetGraveRakeSectorLeafTiles(Urnstone anchorGrave, List<Urnstone> allowedGraves)
        {
            List<LotLocation> result = new List<LotLocation>();
            if (anchorGrave == null || anchorGrave.HasBeenDestroyed) return result;
            if (allowedGraves == null || allowedGraves.Count == 0) return GetGraveLeafTiles(anchorGrave);
            ulong lotId;
            LotLocation under, front;
            Vector3 underP, frontP;
            if (!TryGetGraveCareCells(anchorGrave, out lotId, out under, out front, out underP, out frontP)) return result;

            List<LotLocation> allUnders = new List<LotLocation>();
            List<LotLocation> allFronts = new List<LotLocation>();
            for (int i = 0; i < allowedGraves.Count; i++)
            {
                Urnstone grave = allowedGraves[i];
                if (grave == null || grave.HasBeenDestroyed) continue;
                ulong otherLot;
                LotLocation otherUnder, otherFront;
                Vector3 otherUnderP, otherFrontP;
                if (!TryGetGraveCareCells(grave, out otherLot, out otherUnder, out otherFront, out otherUnderP, out otherFrontP)) continue;
                // Graves on another lot are dropped because leaf tiles are read for one lot only.
                if (otherLot != lotId) continue;
                allUnders.Add(otherUnder);
                allFronts.Add(otherFront);
            }
            if (allUnders.Count == 0) return GetGraveLeafTiles(anchorGrave);

            try
            {
                // Leaf tiles are read once, from the starting grave's lot and under cell. The
                // break adds each tile at most once, even when it is near several graves.
                LotLocation[] leaves = World.GetLeavesTiles(lotId, under);
                if (leaves == null) return result;
                for (int l = 0; l < leaves.Length; l++)
                {
                    for (int g = 0; g < allUnders.Count; g++)
                    {
                        if (IsLeafTileNearGraveCells(leaves[l], allUnders[g], allFronts[g]))
                        {
                            result.Add(leaves[l]);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { LogException("GRAVE_CARE RAKE_SECTOR_LEAVES", ex); }
            return result;
        }


        internal static bool CanRakeGraveLeaves(Urnstone grave)
        {
            // Raking is offered only in fall and only when at least one leaf tile lies near the
            // grave.
            if (grave == null || grave.HasBeenDestroyed || !IsCurrentSeason("Fall")) return false;
            return GetGraveLeafTiles(grave).Count > 0;
        }

        /// <summary>
        /// Clears leaves on the 3×3 block of cells centred on the given cell. It walks z through
        /// three cells, resets z and then advances x. For example, cell (10, 4) covers x 9 to 11
        /// and z 3 to 5.
        /// </summary>
        private static void RemoveLeavesFromEaPuddleArea(ulong lotId, LotLocation puddleCell)
        {
            LotLocation start = new LotLocation(puddleCell.mX - 1, puddleCell.mZ - 1, puddleCell.mLevel, puddleCell.mRoom);
            for (int x = 0; x < 3; x++)
            {
                for (int z = 0; z < 3; z++)
                {
                    World.SetLeaves(lotId, start, false);
                    start.mZ++;
                }
                start.mZ = puddleCell.mZ - 1;
                start.mX++;
            }
        }

        /// <summary>
        /// Rakes in two sweeps: it clears a 3×3 block around each leaf tile found before raking,
        /// rescans, then clears around whatever is still reported. Success is decided by a final
        /// rescan, which must find no tiles. The detail text reports either success or the number
        /// of patches left.
        /// </summary>
        internal static bool RakeGraveLeaves(Sim actor, Urnstone grave, out string detail)
        {
            detail = "";
            if (actor == null || grave == null || grave.HasBeenDestroyed)
            {
                detail = AfterlifeText.Detail("Сим или могила недоступны.", "The Sim or grave is unavailable.");
                return false;
            }
            ulong lotId;
            LotLocation under, front;
            Vector3 underP, frontP;
            if (!TryGetGraveCareCells(grave, out lotId, out under, out front, out underP, out frontP))
            {
                detail = AfterlifeText.Detail("Не удалось определить клетку могилы.", "Could not identify the grave's tile.");
                return false;
            }
            // An empty scan returns false with a message, so raking never runs when there are no
            // leaves to clear.
            List<LotLocation> before = GetGraveLeafTiles(grave);
            int beforeCount = before.Count;
            if (beforeCount == 0)
            {
                detail = AfterlifeText.Detail("Рядом с могилой уже нет листвы.", "There are no leaves left around the grave.");
                return false;
            }

            // Counts 3×3 clearing calls across both sweeps, not individual cells.
            int eaCallsAttempted = 0;
            try
            {
                for (int i = 0; i < before.Count; i++)
                {
                    RemoveLeavesFromEaPuddleArea(lotId, before[i]);
                    eaCallsAttempted++;
                }

                // The second sweep handles tiles that the engine still reports after the first
                // round of clearing.
                List<LotLocation> after = GetGraveLeafTiles(grave);
                for (int i = 0; i < after.Count; i++)
                {
                    RemoveLeavesFromEaPuddleArea(lotId, after[i]);
                    eaCallsAttempted++;
                }
            }
            catch (Exception ex)
            {
                LogException("GRAVE_CARE RAKE", ex);
                detail = AfterlifeText.Detail("Не удалось убрать листву.", "Could not clear the leaves.");
                return false;
            }

            // This third scan sets the return value: true only when no leaf tile remains near the
            // grave.
            List<LotLocation> remaining = GetGraveLeafTiles(grave);
            int afterCount = remaining.Count;
            Log("GRAVE_CARE RAKE PASS grave=" + grave.ObjectId.ToString() +
                " beforePuddles=" + beforeCount.ToString(CultureInfo.InvariantCulture) +
                " afterPuddles=" + afterCount.ToString(CultureInfo.InvariantCulture) +
                " eaAreas=" + eaCallsAttempted.ToString(CultureInfo.InvariantCulture));
            detail = afterCount == 0 ? AfterlifeText.Detail("Листва у могилы убрана.", "The leaves around the grave have been cleared.") : AfterlifeText.Detail("После сгребания осталось пятен листвы: ", "Leaf patches remaining after raking: ") + afterCount.ToString(CultureInfo.InvariantCulture) + ".";
            return afterCount == 0;
        }

        /// <summary>
        /// Horizontal distance only; the y difference is ignored, so an object directly above or
        /// below counts as near.
        /// </summary>
        private static bool IsNearPoint(Vector3 value, Vector3 target, float radius)
        {
            float dx = value.x - target.x;
            float dz = value.z - target.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// Scans every Weeds object from the global query and keeps the nearest one within 0.45 m
        /// (0.2025 = 0.45 squared) of the front point, and separately of the under point. One weed
        /// can fill both outputs. Weeds attached to a parent are skipped.
        /// </summary>
        private static void FindGraveWeeds(Urnstone grave, out Weeds frontWeeds, out Weeds underWeeds)
        {
            frontWeeds = null;
            underWeeds = null;
            ulong lotId;
            LotLocation under;
            LotLocation front;
            Vector3 underPoint;
            Vector3 frontPoint;
            if (!TryGetGraveCareCells(grave, out lotId, out under, out front, out underPoint, out frontPoint)) return;
            try
            {
                Weeds[] objects = Sims3.Gameplay.Queries.GetObjects<Weeds>();
                if (objects == null) return;
                float frontBest = float.MaxValue;
                float underBest = float.MaxValue;
                for (int i = 0; i < objects.Length; i++)
                {
                    Weeds weeds = objects[i];
                    if (weeds == null || weeds.HasBeenDestroyed) continue;
                    // If reading Parent throws, the weed is still considered as if it had no
                    // parent.
                    try { if (weeds.Parent != null) continue; } catch { }
                    Vector3 p;
                    try { p = weeds.Position; } catch { continue; }
                    float dx = p.x - frontPoint.x;
                    float dz = p.z - frontPoint.z;
                    float d2 = dx * dx + dz * dz;
                    if (d2 <= 0.2025f && d2 < frontBest) { frontWeeds = weeds; frontBest = d2; }
                    dx = p.x - underPoint.x;
                    dz = p.z - underPoint.z;
                    d2 = dx * dx + dz * dz;
                    if (d2 <= 0.2025f && d2 < underBest) { underWeeds = weeds; underBest = d2; }
                }
            }
            catch (Exception ex) { LogException("GRAVE_CARE WEEDS_SCAN", ex); }
        }

        /// <summary>
        /// True when a weed is found at either the front point or the under point of the grave.
        /// </summary>
        internal static bool HasGraveWeeds(Urnstone grave)
        {
            Weeds f, u;
            FindGraveWeeds(grave, out f, out u);
            return f != null || u != null;
        }

        /// <summary>
        /// Takes a Weeds array collected by the caller, so many graves can be checked against one
        /// query. Unlike FindGraveWeeds, it returns on the first weed within range of either point
        /// instead of finding the nearest.
        /// </summary>
        private static bool HasGraveWeedsInSnapshot(Urnstone grave, Weeds[] all)
        {
            if (grave == null || grave.HasBeenDestroyed || all == null) return false;
            ulong lotId;
            LotLocation under;
            LotLocation front;
            Vector3 underPoint;
            Vector3 frontPoint;
            if (!TryGetGraveCareCells(grave, out lotId, out under, out front, out underPoint, out frontPoint)) return false;
            float radius2 = 0.2025f;
            for (int i = 0; i < all.Length; i++)
            {
                Weeds weeds = all[i];
                if (weeds == null || weeds.HasBeenDestroyed) continue;
                try { if (weeds.Parent != null) continue; } catch { }
                Vector3 p;
                try { p = weeds.Position; } catch { continue; }
                float dx = p.x - frontPoint.x;
                float dz = p.z - frontPoint.z;
                if (dx * dx + dz * dz <= radius2) return true;
                dx = p.x - underPoint.x;
                dz = p.z - underPoint.z;
                if (dx * dx + dz * dz <= radius2) return true;
            }
            return false;
        }

        /// <summary>
        /// The weed is positioned and turned while still out of the world, then added to the world.
        /// If any step throws, the partly built object is destroyed and null is returned. A created
        /// object that is not a Weeds also returns null.
        /// </summary>
        private static Weeds CreateGraveWeedsAt(Vector3 point, Vector3 forward)
        {
            Weeds w = null;
            try
            {
                w = GlobalFunctions.CreateObjectOutOfWorld("GardenWeeds") as Weeds;
                if (w == null) return null;
                w.SetPosition(point);
                w.SetForward(NormalizeHorizontalForward(forward));
                w.AddToWorld();
                return w;
            }
            catch (Exception ex)
            {
                LogException("GRAVE_CARE WEEDS_CREATE", ex);
                try { if (w != null && !w.HasBeenDestroyed) w.Destroy(); }
                catch { }
                return null;
            }
        }
    }
}
