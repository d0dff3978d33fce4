/*
 * Finds where graves can go inside a saved, fenced cemetery section and creates test graves there.
 * TryScanFencedBurialSector flood-fills lot tiles outward from a saved seed point until fence
 * edges, as judged by IsBurialBoundaryBetween, stop it. It then estimates the tile size and lays a
 * lattice of candidate points two tiles apart around an anchor. It returns the points that land on
 * reached tiles, sorted from the centre outward. The two spacing checks compare a candidate with
 * known grave positions, sized by that same cell size. The remaining helpers create an Urnstone at
 * a chosen point, set its visual state through reflection, and find a dead sim description to bind
 * to it, skipping graves listed in sTestBurialGraves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Most tiles a fenced burial section may flood-fill: a whole 64 x 64 lot.
        private const int kBurialFloodMaxCells = 4096;

        /// <summary>
        /// Returns true with a non-empty, centre-first list of candidate grave positions, plus the
        /// lot, the flattened saved forward and the measured tile size. On any failure it returns
        /// false, and detail holds a two-language message built with AfterlifeText.Detail.
        /// routingProbe is optional: if it is null or destroyed, the boundary test gets a null
        /// route.
        /// </summary>
        private static bool TryScanFencedBurialSector(
            int sector,
            Sim routingProbe,
            out Lot lot,
            out Vector3 savedForward,
            out float gridCellSize,
            out List<Vector3> cells,
            out string detail)
        {
            // Every out value is set first so that each early return leaves it defined: forward
            // defaults to +Z, the cell size to 1 and cells to an empty list.
            lot = null;
            savedForward = new Vector3(0f, 0f, 1f);
            gridCellSize = 1f;
            cells = new List<Vector3>();
            detail = "";

            bool hasData;
            ulong lotId;
            int savedLevel;
            Vector3 savedReference;
            Vector3 savedSeedForward;
            // The sector needs saved data with a non-zero lot id; a missing record, hasData false
            // or lot id 0 all fail here.
            if (!TryGetCemeterySectorRaw(sector, out hasData, out lotId, out savedLevel, out savedReference, out savedSeedForward) ||
                !hasData || lotId == 0UL)
            {
                detail = AfterlifeText.Detail("Сектор ", "Section ") +
                         sector.ToString(CultureInfo.InvariantCulture) +
                         AfterlifeText.Detail(" не сохранён.", " has not been saved.");
                return false;
            }

            lot = LotManager.GetLot(lotId);
            if (lot == null)
            {
                detail = AfterlifeText.Detail(
                    "Не найден участок кладбища для сектора ",
                    "Could not find the cemetery lot for section ") + sector.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }

            // The saved seed forward is passed through NormalizeHorizontalForward. It later
            // defines the lattice axes and the sort order.
            savedForward = NormalizeHorizontalForward(savedSeedForward);
            LotLocation seedLocation = LotLocation.Invalid;
            ulong seedLot = 0UL;
            try
            {
                // The saved keeper point is mapped to a lot tile. The lot id that comes back must
                // equal the saved one, so a point that now falls on another lot fails the scan.
                seedLot = World.GetLotLocation(savedReference, ref seedLocation, eRoomDefinition.LightBlocking);
            }
            catch (Exception ex)
            {
                detail = AfterlifeText.Detail(
                    "Не удалось определить клетку под сохранённой точкой смотрителя.",
                    "Could not identify the tile beneath the keeper's saved position.");
                LogException("BURIAL_GRID SEED_LOCATION sector=" + sector, ex);
                return false;
            }
            if (seedLot != lotId)
            {
                detail = AfterlifeText.Detail(
                    "Сохранённая точка сектора больше не находится на нужном участке.",
                    "The saved section point is no longer on the correct lot.");
                return false;
            }

            // The Keeper is only a seed. The traversal uses real placement lot indices.
            List<LotLocation> frontier = new List<LotLocation>();
            // frontier is both the breadth-first queue and the record of every reached tile in
            // visit order. frontierIndex is the read head, and entries are never removed, so the
            // later passes walk all reached tiles.
            int frontierIndex = 0;
            // seen holds a BurialCellKey for every accepted tile, seed included, and its count is
            // the size of the region. worldPoints caches each tile's world point so it is resolved
            // only once.
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            Dictionary<string, Vector3> worldPoints = new Dictionary<string, Vector3>();
            // These counters feed the enclosure checks after the fill and the diagnostic log
            // lines.
            bool hitLotBoundary = false;
            int blockedEdges = 0;
            int routingBlockedEdges = 0;

            Route routingProbeRoute = null;
            if (routingProbe != null && !routingProbe.HasBeenDestroyed)
            {
                // If route creation throws, the error is logged and the scan goes on without the
                // routing probe.
                try { routingProbeRoute = routingProbe.CreateRoute(); }
                catch (Exception ex) { LogException("BURIAL_GRID ROUTE_PROBE_CREATE", ex); }
            }

            frontier.Add(seedLocation);
            seen[BurialCellKey(seedLocation)] = true;

            // These are the four orthogonal offsets: +X, -X, +Z and -Z. Diagonal steps are never
            // taken, so the fence only has to block orthogonal edges.
            int[] dx = new int[] { 1, -1, 0, 0 };
            int[] dz = new int[] { 0, 0, 1, -1 };
            while (frontierIndex < frontier.Count)
            {
                // The limit is checked before each tile is taken from the queue. One tile can add
                // up to four entries to seen, so the count may pass 4096 slightly before the fill
                // stops.
                if (seen.Count > kBurialFloodMaxCells)
                {
                    detail = AfterlifeText.Detail(
                        "Граница сектора не замкнулась: найдено больше ",
                        "The section boundary did not close: more than ") +
                             kBurialFloodMaxCells.ToString(CultureInfo.InvariantCulture) +
                             AfterlifeText.Detail(" клеток. Проверьте забор/ворота.", " tiles found. Check the fence and gates.");
                    Log("BURIAL_GRID SCAN FAIL sector=" + sector + " reason=flood-limit cells=" + seen.Count);
                    return false;
                }

                LotLocation loc = frontier[frontierIndex++];
                string currentKey = BurialCellKey(loc);
                Vector3 currentBase;
                if (!worldPoints.TryGetValue(currentKey, out currentBase))
                {
                    // Neighbours get their world point cached before they are queued, so only the
                    // seed can reach this lookup. If the seed has no world point, it is dropped
                    // and nothing is expanded.
                    if (!TryWorldPointForBurialCell(lotId, loc, out currentBase))
                        continue;
                    worldPoints[currentKey] = currentBase;
                }

                for (int i = 0; i < 4; i++)
                {
                    LotLocation next = new LotLocation(loc.mX + dx[i], loc.mZ + dz[i], loc.mLevel, 0);
                    string nextKey = BurialCellKey(next);
                    if (seen.ContainsKey(nextKey)) continue;

                    Vector3 nextBase;
                    // A neighbour with no world point on this lot means the fill has leaked past
                    // the fence. The fill keeps going, but the flag makes the scan fail
                    // afterwards.
                    if (!TryWorldPointForBurialCell(lotId, next, out nextBase))
                    {
                        hitLotBoundary = true;
                        continue;
                    }

                    bool routingBlocked;
                    // A blocked neighbour is not marked as seen. The same tile can be tested again
                    // from another side and still be reached through an open edge; each blocked
                    // test is counted separately.
                    if (IsBurialBoundaryBetween(lot, loc, next, currentBase, nextBase, routingProbeRoute, out routingBlocked))
                    {
                        blockedEdges++;
                        if (routingBlocked) routingBlockedEdges++;
                        continue;
                    }

                    seen[nextKey] = true;
                    worldPoints[nextKey] = nextBase;
                    frontier.Add(next);
                }
            }

            // Any leak off the lot fails the whole scan, however many tiles were enclosed.
            if (hitLotBoundary)
            {
                detail = AfterlifeText.Detail(
                    "Поиск дошёл до границы участка — ограда сектора не была распознана как замкнутая. ",
                    "The search reached the edge of the lot; the section fence was not recognized as a closed boundary. ") +
                         AfterlifeText.Detail("Могилки не ставились.", "No graves were placed.");
                Log("BURIAL_GRID SCAN FAIL sector=" + sector + " reason=lot-boundary cells=" + seen.Count + " blockedEdges=" + blockedEdges + " routingBlockedEdges=" + routingBlockedEdges);
                return false;
            }

            // A real enclosure must reach at least 3 tiles and meet at least 2 blocked edges. For
            // example, a 2-tile pocket, or a region stopped by a single fence edge, fails here.
            if (seen.Count < 3 || blockedEdges < 2)
            {
                detail = AfterlifeText.Detail(
                    "Слишком мало данных о замкнутой ограде. Могилки не ставились.",
                    "Could not identify a closed fence boundary. No graves were placed.");
                Log("BURIAL_GRID SCAN FAIL sector=" + sector + " reason=no-enclosure cells=" + seen.Count + " blockedEdges=" + blockedEdges + " routingBlockedEdges=" + routingBlockedEdges);
                return false;
            }

            // This gathers tiles whose four neighbours were all reached. Only its count is used,
            // as insetDiagnostic in the success summary; candidate selection uses seen.
            List<LotLocation> interior = new List<LotLocation>();
            Dictionary<string, bool> interiorLookup = new Dictionary<string, bool>();
            for (int i = 0; i < frontier.Count; i++)
            {
                LotLocation loc = frontier[i];
                bool allNeighborsInside = true;
                for (int n = 0; n < 4; n++)
                {
                    LotLocation neighbor = new LotLocation(loc.mX + dx[n], loc.mZ + dz[n], loc.mLevel, 0);
                    if (!seen.ContainsKey(BurialCellKey(neighbor)))
                    {
                        allNeighborsInside = false;
                        break;
                    }
                }
                if (!allNeighborsInside) continue;
                interior.Add(loc);
                interiorLookup[BurialCellKey(loc)] = true;
            }

            // The tile size is the mean horizontal distance between the world points of adjacent
            // reached tiles, sampled over at most 32 spans. Spans at or below 0.05 and at or above
            // 4 are ignored, and an edge may be sampled from both ends.
            float gridSum = 0f;
            int gridSpan = 0;
            for (int i = 0; i < frontier.Count && gridSpan < 32; i++)
            {
                LotLocation loc = frontier[i];
                Vector3 basePoint;
                if (!worldPoints.TryGetValue(BurialCellKey(loc), out basePoint)) continue;
                for (int n = 0; n < 4 && gridSpan < 32; n++)
                {
                    LotLocation neighbor = new LotLocation(loc.mX + dx[n], loc.mZ + dz[n], loc.mLevel, 0);
                    if (!seen.ContainsKey(BurialCellKey(neighbor))) continue;

                    Vector3 neighborBase;
                    if (!worldPoints.TryGetValue(BurialCellKey(neighbor), out neighborBase)) continue;
                    float sx = neighborBase.x - basePoint.x;
                    float sz = neighborBase.z - basePoint.z;
                    float span = (float)Math.Sqrt(sx * sx + sz * sz);
                    if (span > 0.05f && span < 4f)
                    {
                        gridSum += span;
                        gridSpan++;
                    }
                }
            }
            if (gridSpan > 0) gridCellSize = gridSum / gridSpan;
            // With no usable sample, or a mean outside 0.2 to 3, the size falls back to 1. For
            // example, spans of 1.0 give 1.0, while spans of 3.5 give a mean of 3.5 and become 1.
            if (gridCellSize < 0.2f || gridCellSize > 3f) gridCellSize = 1f;

            Vector3 anchorReference;
            Urnstone anchorGrave = null;
            float anchorDistance;
            // The anchor is chosen in this order: the stored sector reference; then the nearest
            // reference grave within 6 units, which is saved as the sector reference for later
            // scans; then the keeper seed point, which is not saved.
            if (!TryGetCemeterySectorReference(sector, out anchorReference))
            {
                anchorGrave = FindNearestSectorReferenceGrave(lot, savedReference, out anchorDistance);
                if (anchorGrave != null && anchorDistance <= 6f)
                {
                    anchorReference = anchorGrave.Position;
                    SetCemeterySectorReference(sector, true, anchorReference);
                    Log("BURIAL_GRID REFERENCE_MIGRATE sector=" + sector +
                        " distance=" + anchorDistance.ToString("F2", CultureInfo.InvariantCulture) +
                        " position=" + FormatVector(anchorReference));
                }
                else
                {
                    anchorReference = savedReference;
                    Log("BURIAL_GRID REFERENCE_FALLBACK sector=" + sector + " origin=keeper-seed");
                }
            }
            // Only the anchor's x and z come from the reference; its height is reset to the
            // terrain height there.
            anchorReference.y = World.GetTerrainHeight(anchorReference.x, anchorReference.z, true);

            Vector3 forward = savedForward;
            // (z, 0, -x) is perpendicular to forward in the horizontal plane. For example, forward
            // (0,0,1) gives right (1,0,0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            right = NormalizeHorizontalForward(right);
            // Lattice points are two tiles apart, which leaves one empty tile between graves. A
            // cell size of 1 gives a step of 2.
            float step = gridCellSize * 2f;

            // These track the bounding box of the reached tiles in anchor-relative right and
            // forward coordinates; it sets the lattice range.
            float minAlongRight = float.MaxValue;
            float maxAlongRight = float.MinValue;
            float minAlongForward = float.MaxValue;
            float maxAlongForward = float.MinValue;
            for (int i = 0; i < frontier.Count; i++)
            {
                Vector3 basePoint;
                if (!worldPoints.TryGetValue(BurialCellKey(frontier[i]), out basePoint)) continue;
                Vector3 delta = basePoint - anchorReference;
                float alongRight = delta.x * right.x + delta.z * right.z;
                float alongForward = delta.x * forward.x + delta.z * forward.z;
                if (alongRight < minAlongRight) minAlongRight = alongRight;
                if (alongRight > maxAlongRight) maxAlongRight = alongRight;
                if (alongForward < minAlongForward) minAlongForward = alongForward;
                if (alongForward > maxAlongForward) maxAlongForward = alongForward;
            }
            // The box stays unset only when no frontier tile has a cached world point.
            if (minAlongRight == float.MaxValue || minAlongForward == float.MaxValue)
            {
                detail = AfterlifeText.Detail("Не удалось построить локальную сетку внутри сектора.", "Could not build a local grid inside the section.");
                return false;
            }

            // The index range is padded by one step on each side so that edge tiles are covered.
            // For example, minAlongRight -5 with step 2 gives floor(-2.5) - 1 = -4.
            int firstRight = (int)Math.Floor(minAlongRight / step) - 1;
            int lastRight = (int)Math.Ceiling(maxAlongRight / step) + 1;
            int firstForward = (int)Math.Floor(minAlongForward / step) - 1;
            int lastForward = (int)Math.Ceiling(maxAlongForward / step) + 1;
            Dictionary<string, bool> candidateLookup = new Dictionary<string, bool>();

            for (int forwardStep = firstForward; forwardStep <= lastForward; forwardStep++)
            {
                for (int rightStep = firstRight; rightStep <= lastRight; rightStep++)
                {
                    // Each candidate is anchor + rightStep·step·right + forwardStep·step·forward.
                    // Index (0,0) is the anchor itself, so the lattice always passes through it.
                    Vector3 candidate = new Vector3(
                        anchorReference.x + right.x * rightStep * step + forward.x * forwardStep * step,
                        anchorReference.y,
                        anchorReference.z + right.z * rightStep * step + forward.z * forwardStep * step);
                    candidate.y = World.GetTerrainHeight(candidate.x, candidate.z, true);

                    LotLocation candidateLocation = LotLocation.Invalid;
                    ulong candidateLot = 0UL;
                    // A candidate survives only if it maps to this lot, its tile was reached by
                    // the fill, and no earlier candidate claimed that tile. That keeps at most one
                    // candidate per tile, the first in loop order; a lookup that throws just skips
                    // the point.
                    try { candidateLot = World.GetLotLocation(candidate, ref candidateLocation, eRoomDefinition.LightBlocking); }
                    catch { continue; }
                    if (candidateLot != lotId) continue;

                    string key = BurialCellKey(candidateLocation);
                    if (!seen.ContainsKey(key) || candidateLookup.ContainsKey(key)) continue;

                    candidateLookup[key] = true;
                    cells.Add(candidate);
                }
            }

            // The fence closed, but no lattice point landed on a reached tile.
            if (cells.Count == 0)
            {
                detail = AfterlifeText.Detail(
                    "Ограда найдена, но на локальной сетке с одной пустой клеткой свободных центров не осталось.",
                    "The fence was found, but no available burial positions remain with a one-tile gap between graves.");
                return false;
            }

            // Local copies are captured by the sort delegate below.
            Vector3 sortForward = forward;
            Vector3 sortRight = right;
            Vector3 sortOrigin = anchorReference;
            float sortLatticeStep = step;
            // The comparator turns each point back into rounded lattice indices. It orders by
            // ring, then by smaller |forward index|, with positive forward first, then by smaller
            // |right index|, with positive right first. For example, ring 1 begins (1,0), (-1,0),
            // (0,1), (1,1), (-1,1), (0,-1).
            cells.Sort(delegate(Vector3 a, Vector3 b)
            {
                Vector3 da = a - sortOrigin;
                Vector3 db = b - sortOrigin;
                float aRight = da.x * sortRight.x + da.z * sortRight.z;
                float aForward = da.x * sortForward.x + da.z * sortForward.z;
                float bRight = db.x * sortRight.x + db.z * sortRight.z;
                float bForward = db.x * sortForward.x + db.z * sortForward.z;

                // Center first, then each Chebyshev ring outward.
                int aX = (int)Math.Round(aRight / sortLatticeStep);
                int aZ = (int)Math.Round(aForward / sortLatticeStep);
                int bX = (int)Math.Round(bRight / sortLatticeStep);
                int bZ = (int)Math.Round(bForward / sortLatticeStep);
                int aChebyshev = Math.Max(Math.Abs(aX), Math.Abs(aZ));
                int bChebyshev = Math.Max(Math.Abs(bX), Math.Abs(bZ));
                if (aChebyshev != bChebyshev) return aChebyshev.CompareTo(bChebyshev);

                int aAbsZ = Math.Abs(aZ);
                int bAbsZ = Math.Abs(bZ);
                if (aAbsZ != bAbsZ) return aAbsZ.CompareTo(bAbsZ);
                if (aZ != bZ) return bZ.CompareTo(aZ);

                int aAbsX = Math.Abs(aX);
                int bAbsX = Math.Abs(bX);
                if (aAbsX != bAbsX) return aAbsX.CompareTo(bAbsX);
                if (aX != bX) return bX.CompareTo(aX);
                // Points with identical rounded indices compare equal, and List.Sort is not
                // stable, so their relative order is not fixed.
                return 0;
            });

            // On success, detail becomes a diagnostic summary for the log, not a user message.
            // latticeStep is recomputed and equals step.
            detail = "cells=" + seen.Count.ToString(CultureInfo.InvariantCulture) +
                     "; candidates=" + cells.Count.ToString(CultureInfo.InvariantCulture) +
                     "; blockedEdges=" + blockedEdges.ToString(CultureInfo.InvariantCulture) +
                     "; routingBlockedEdges=" + routingBlockedEdges.ToString(CultureInfo.InvariantCulture) +
                     "; gridCell=" + gridCellSize.ToString("F2", CultureInfo.InvariantCulture) +
                     "; latticeStep=" + (gridCellSize * 2f).ToString("F2", CultureInfo.InvariantCulture) +
                     "; insetDiagnostic=" + interior.Count.ToString(CultureInfo.InvariantCulture) +
                     "; placement=fenced-cells";
            Log("BURIAL_GRID SCAN PASS sector=" + sector + " lotId=" + lotId.ToString(CultureInfo.InvariantCulture) + " " + SafeName(detail) + " forward=" + FormatVector(savedForward));
            return true;
        }

        /// <summary>
        /// A candidate counts as occupied when any occupied point lies within 0.8 cell sizes of it
        /// in the horizontal plane; height is ignored. A null or empty list means free. For
        /// example, with a cell size of 1 the radius is 0.8, so a grave 0.5 away occupies the spot.
        /// </summary>
        private static bool IsBurialCandidateOccupied(Vector3 candidate, List<Vector3> occupied, float gridCellSize)
        {
            if (occupied == null || occupied.Count == 0) return false;

            float radius = gridCellSize * 0.8f;
            // A negative cell size clamps the radius to 0, so only an exact horizontal match
            // counts.
            if (radius < 0f) radius = 0f;
            float radiusSq = radius * radius;
            for (int i = 0; i < occupied.Count; i++)
            {
                float dx = candidate.x - occupied[i].x;
                float dz = candidate.z - occupied[i].z;
                float distSq = dx * dx + dz * dz;
                if (distSq <= radiusSq) return true;
            }
            return false;
        }

        /// <summary>
        /// The offset is measured along the candidate's right and forward axes, built from forward
        /// as in the scan. With a cell size of 1, min is 1.5: an offset of 2 along right and 0
        /// along forward passes, while 1 and 1 fails. Lattice points one step (2 cells) apart
        /// therefore pass against each other. A null list counts as spaced.
        /// </summary>
        private static bool IsBurialPositionSpaced(Vector3 candidate, List<Vector3> occupied, Vector3 forward, float gridCellSize)
        {
            if (occupied == null) return true;
            forward = NormalizeHorizontalForward(forward);
            Vector3 right = NormalizeHorizontalForward(new Vector3(forward.z, 0f, -forward.x));

            // A candidate is rejected when it is closer than 1.5 cells to a grave
            // on both body axes.
            float min = gridCellSize * 1.5f;
            // An empty list runs no iterations and returns true.
            for (int i = 0; i < occupied.Count; i++)
            {
                Vector3 delta = candidate - occupied[i];
                float alongRight = Math.Abs(delta.x * right.x + delta.z * right.z);
                float alongForward = Math.Abs(delta.x * forward.x + delta.z * forward.z);
                if (alongRight < min && alongForward < min) return false;
            }
            return true;
        }
        /// <summary>
        /// Odd variants, including negative odd ones whose remainder is -1, get the wealthy name;
        /// even variants get the plain one.
        /// </summary>
        private static string TestBurialGraveName(int variant)
        {
            if ((variant % 2) != 0) return "UrnstoneHumanWealthy";
            return "UrnstoneHuman";
        }

        /// <summary>
        /// Sets up a grave's look through reflection and returns a semicolon-joined status such as
        /// "SetDeathStyle=…;UpdateMaterialState=PASS". The two steps sit in separate try blocks, so
        /// a failure in the first still lets UpdateMaterialState run.
        /// </summary>
        private static string InitializeTestUrnstoneVisual(Urnstone grave)
        {
            if (grave == null) return "grave=null";
            List<string> details = new List<string>();

            Type graveType = grave.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                MethodInfo setDeathStyle = null;
                // The first method found named SetDeathStyle with exactly one parameter is used;
                // other overloads are ignored.
                foreach (MethodInfo candidate in graveType.GetMethods(flags))
                {
                    if (candidate == null || candidate.Name != "SetDeathStyle") continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    if (parameters == null || parameters.Length != 1) continue;
                    setDeathStyle = candidate;
                    break;
                }

                if (setDeathStyle != null)
                {
                    ParameterInfo[] parameters = setDeathStyle.GetParameters();
                    Type styleType = parameters[0].ParameterType;
                    object style = null;
                    // For an enum parameter, the listed names are tried in order, then the enum's
                    // first value. A non-enum parameter leaves style null and reports
                    // no-enum-value.
                    if (styleType.IsEnum)
                    {
                        string[] names = new string[] { "OldAge", "Starvation", "Fire" };
                        for (int n = 0; n < names.Length && style == null; n++)
                        {
                            try
                            {
                                // Name matching is case-sensitive, both in IsDefined and in Parse
                                // with ignoreCase false.
                                if (Enum.IsDefined(styleType, names[n]))
                                    style = Enum.Parse(styleType, names[n], false);
                            }
                            catch { }
                        }
                        if (style == null)
                        {
                            Array values = Enum.GetValues(styleType);
                            // Enum.GetValues returns values sorted by their underlying value, so
                            // this picks the lowest one.
                            if (values != null && values.Length > 0) style = values.GetValue(0);
                        }
                    }
                    if (style != null)
                    {
                        setDeathStyle.Invoke(grave, new object[] { style });
                        details.Add("SetDeathStyle=" + style.ToString());
                    }
                    else details.Add("SetDeathStyle=no-enum-value");
                }
                else details.Add("SetDeathStyle=missing");
            }
            catch (Exception ex)
            {
                details.Add("SetDeathStyle=" + ex.GetType().Name);
                LogException("BURIAL_GRID VISUAL SetDeathStyle", ex);
            }

            try
            {
                // Only a parameterless, instance UpdateMaterialState is looked up; if it is
                // missing, that is reported rather than treated as an error.
                MethodInfo updateMaterial = graveType.GetMethod(
                    "UpdateMaterialState", flags, null, Type.EmptyTypes, null);
                if (updateMaterial != null)
                {
                    updateMaterial.Invoke(grave, null);
                    details.Add("UpdateMaterialState=PASS");
                }
                else details.Add("UpdateMaterialState=missing");
            }
            catch (Exception ex)
            {
                details.Add("UpdateMaterialState=" + ex.GetType().Name);
                LogException("BURIAL_GRID VISUAL UpdateMaterialState", ex);
            }

            return string.Join(";", details.ToArray());
        }

        /// <summary>
        /// Returns a dead sim description to use as a template, or null with the reason in detail.
        /// It looks first on existing graves on the lot, then in the world repositories. Graves in
        /// sTestBurialGraves and destroyed graves are skipped, so graves listed there never serve
        /// as templates.
        /// </summary>
        private static object FindExistingUrnstoneDeadSimTemplate(Lot lot, out string detail)
        {
            detail = "";
            if (lot == null)
            {
                detail = "lot=null";
                return null;
            }

            try
            {
                // First reuse the dead sim description of an existing grave on this lot.
                Urnstone[] graves = lot.GetObjects<Urnstone>();
                if (graves == null || graves.Length == 0)
                {
                    detail = "На кладбище не найдено ни одной существующей EA-могилы.";
                    return null;
                }

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                for (int i = 0; i < graves.Length; i++)
                {
                    Urnstone candidate = graves[i];
                    if (candidate == null || candidate.HasBeenDestroyed) continue;
                    if (sTestBurialGraves.Contains(candidate)) continue;

                    object description = null;
                    try
                    {
                        // The description is read first through the DeadSimsDescription property,
                        // then through its getter method. Errors in either read are ignored and
                        // the grave is skipped.
                        PropertyInfo descriptionProperty = candidate.GetType().GetProperty("DeadSimsDescription", flags);
                        if (descriptionProperty != null && descriptionProperty.CanRead)
                            description = descriptionProperty.GetValue(candidate, null);
                    }
                    catch { }
                    if (description == null)
                    {
                        try
                        {
                            MethodInfo descriptionGetter = candidate.GetType().GetMethod(
                                "get_DeadSimsDescription", flags, null, Type.EmptyTypes, null);
                            if (descriptionGetter != null) description = descriptionGetter.Invoke(candidate, null);
                        }
                        catch { }
                    }
                    if (description == null) continue;

                    detail = "templateObjectId=" + candidate.ObjectId.ToString() +
                             "; templateType=" + candidate.GetType().FullName;
                    return description;
                }

                // Otherwise look for an already dead human sim description in every repository.
                try
                {
                    // Every SimDescription.Repository value is searched, and the first dead
                    // description counted as human is returned. isHuman stays true when IsHuman
                    // cannot be read or is not a bool.
                    foreach (SimDescription.Repository repository in Enum.GetValues(typeof(SimDescription.Repository)))
                    {
                        IEnumerable<SimDescription> deadDescriptions = SimDescription.GetAll(repository);
                        if (deadDescriptions == null) continue;

                        foreach (SimDescription candidate in deadDescriptions)
                        {
                            if (candidate == null) continue;
                            bool isDead = false;
                            // A description whose IsDead read throws is treated as not dead.
                            try { isDead = candidate.IsDead; } catch { isDead = false; }
                            if (!isDead) continue;

                            bool isHuman = true;
                            try
                            {
                                PropertyInfo humanProperty = candidate.GetType().GetProperty(
                                    "IsHuman", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                if (humanProperty != null && humanProperty.CanRead)
                                {
                                    object humanValue = humanProperty.GetValue(candidate, null);
                                    if (humanValue is bool) isHuman = (bool)humanValue;
                                }
                            }
                            catch { }
                            if (!isHuman) continue;

                            detail = "deadSimDescription=" + candidate.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                                     "; source=world-repository:" + repository.ToString();
                            return candidate;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in the repository search is only logged, and the method falls
                    // through to the not-found message.
                    LogException("BURIAL_GRID TEMPLATE_FIND_DEAD_DESCRIPTION", ex);
                }

                detail = "На участке нет настоящей EA-могилы с DeadSimsDescription, и в мире не найдено ни одного уже умершего человеческого SimDescription.";
                return null;
            }
            catch (Exception ex)
            {
                // An unexpected error in the lot search returns null, with the exception type and
                // message as detail.
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("BURIAL_GRID TEMPLATE_FIND", ex);
                return null;
            }
        }

        /// <summary>
        /// Binds a template to a grave through the first one-parameter SetDeadSimDescription whose
        /// parameter type accepts deadSim's runtime type. It returns a status string: PASS,
        /// missing, or the name of the exception type.
        /// </summary>
        private static string BindTestUrnstoneToDeadSimTemplate(Urnstone grave, object deadSim)
        {
            if (grave == null) return "grave=null";
            if (deadSim == null) return "deadSim=null";
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                Type graveType = grave.GetType();
                foreach (MethodInfo candidate in graveType.GetMethods(flags))
                {
                    if (candidate == null || candidate.Name != "SetDeadSimDescription") continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    if (parameters == null || parameters.Length != 1) continue;
                    Type parameterType = parameters[0].ParameterType;
                    Type deadSimType = deadSim.GetType();
                    if (!parameterType.IsAssignableFrom(deadSimType)) continue;
                    candidate.Invoke(grave, new object[] { deadSim });
                    return "SetDeadSimDescription=PASS";
                }
                return "SetDeadSimDescription=missing";
            }
            catch (Exception ex)
            {
                LogException("BURIAL_GRID TEMPLATE_BIND", ex);
                return "SetDeadSimDescription=" + ex.GetType().Name;
            }
        }

        private static SimDescription.DeathType TestBurialDeathType(int variant)
        {
            // The remainder picks the death type: 0 gives Drown, 1 Starve and 2 Freeze. For
            // example, 4 gives Starve. A negative variant gives a negative remainder, so -1 also
            // gives Freeze.
            int type = variant % 3;
            if (type == 0) return SimDescription.DeathType.Drown;
            if (type == 1) return SimDescription.DeathType.Starve;
            return SimDescription.DeathType.Freeze;
        }

        /// <summary>
        /// Creates a grave through Urnstone.CreateGrave with a death type chosen from variant, and
        /// places it at wantedPosition facing forward. Every false return leaves grave null, and
        /// any grave already created is destroyed.
        /// </summary>
        private static bool TryCreateTestBurialGrave(int variant,
            Vector3 wantedPosition,
            Vector3 forward,
            out Urnstone grave,
            out string detail)
        {
            grave = null;
            detail = "";

            SimDescription.DeathType wantedDeathType = TestBurialDeathType(variant);
            try
            {
                grave = Urnstone.CreateGrave(wantedDeathType);
                if (grave == null)
                {
                    detail = "Urnstone.CreateGrave(" + wantedDeathType.ToString() + ") returned null";
                    return false;
                }

                // Position and forward are applied before AddToWorld and again after it. The check
                // below then measures where the grave actually ended up.
                grave.SetPosition(wantedPosition);
                grave.SetForward(forward);
                grave.AddToWorld();
                grave.SetPosition(wantedPosition);
                grave.SetForward(forward);

                Vector3 actual = grave.Position;
                float dx = actual.x - wantedPosition.x;
                float dz = actual.z - wantedPosition.z;
                // 0.16 is 0.4 squared, so the grave may drift at most 0.4 units horizontally. A
                // drift of 0.3 on both x and z gives 0.18, so the grave is destroyed.
                if ((dx * dx) + (dz * dz) > 0.16000001f)
                {
                    detail = "EA CreateGrave не удержал выбранную клетку: actual=" + FormatVector(actual);
                    grave.Destroy();
                    grave = null;
                    return false;
                }

                string lotText = "lot=null";
                // The lot and dead sim details are read in separate try blocks, so a failure only
                // leaves the default text and never fails the creation.
                try { if (grave.LotCurrent != null) lotText = "lot=" + grave.LotCurrent.LotId.ToString(CultureInfo.InvariantCulture); }
                catch { }
                string deadSimText = "deadSim=null";
                try
                {
                    SimDescription deadSim = grave.DeadSimsDescription;
                    if (deadSim != null) deadSimText = "deadSim=" + deadSim.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        "; lifetimeHappiness=" + deadSim.LifetimeHappiness.ToString(CultureInfo.InvariantCulture);
                }
                catch { }
                detail = "EA CreateGrave(" + wantedDeathType.ToString() + ") @ " + FormatVector(actual) +
                    " " + lotText + " " + deadSimText + " objectId=" + grave.ObjectId.ToString();
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("BURIAL_GRID NATIVE_CREATEGRAVE deathType=" + wantedDeathType.ToString(), ex);
                // If anything throws after creation, the half-made grave is destroyed and grave is
                // cleared before returning false.
                if (grave != null)
                {
                    try { grave.Destroy(); } catch { }
                    grave = null;
                }
                return false;
            }
        }
    }
}
