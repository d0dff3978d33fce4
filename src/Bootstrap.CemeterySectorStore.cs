/*
 * Keeps per-sector burial-area data for the cemetery in two forms: eight fixed groups of static
 * fields for sectors 1–8, and semicolon-separated string stores that accept any sector number of 1
 * or more. SetCemeterySectorRaw writes both forms, while TryGetCemeterySectorRaw reads the string
 * store first and falls back to the fixed fields. Two more string stores keep one reference point
 * per sector and a cached list of candidate grid points with lot, cell size and facing; each store
 * is rewritten by dropping the sector's old entries and appending a new one. Numbers are written
 * with InvariantCulture and floats in round-trip "R" format so they parse back unchanged.
 * Nearest-grave helpers measure horizontal distance to urnstones on a lot, skipping test graves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Saved burial sections 1-8: keeper seed point, forward, lot and room, and the second corner.
        private static bool sCemeterySector1Set;
        /// <summary>
        /// The lot id is also written to the string store, but the room id lives only in these
        /// fields, because string entries carry lot, seed and forward but no room; a sector read
        /// back from the string store therefore reports room 0.
        /// </summary>
        private static ulong sCemeterySector1LotId;
        private static int sCemeterySector1RoomId;
        /// <summary>
        /// The seed point is kept as three floats, one field per axis, and rebuilt into a Vector3
        /// by TryGetCemeterySectorRaw.
        /// </summary>
        private static float sCemeterySector1SeedX;
        private static float sCemeterySector1SeedY;
        private static float sCemeterySector1SeedZ;
        /// <summary>
        /// Only the horizontal X and Z of the facing are kept; the reader rebuilds it with Y = 0
        /// and passes it through NormalizeHorizontalForward.
        /// </summary>
        private static float sCemeterySector1ForwardX;
        private static float sCemeterySector1ForwardZ;
        /// <summary>
        /// The corner flag and second corner are written only by SetCemeterySectorCornerAFlag and
        /// SetCemeterySectorCornerB; SetCemeterySectorRaw leaves them unchanged and they have no
        /// string-store form.
        /// </summary>
        private static bool sCemeterySector1CornerASet;
        private static float sCemeterySector1CornerBX;
        private static float sCemeterySector1CornerBY;
        private static float sCemeterySector1CornerBZ;
        /// <summary>
        /// Sectors 2 to 8 repeat the same twelve-field group; a new per-sector field has to be
        /// added to every group and to each switch below.
        /// </summary>
        private static bool sCemeterySector2Set;
        private static ulong sCemeterySector2LotId;
        private static int sCemeterySector2RoomId;
        private static float sCemeterySector2SeedX;
        private static float sCemeterySector2SeedY;
        private static float sCemeterySector2SeedZ;
        private static float sCemeterySector2ForwardX;
        private static float sCemeterySector2ForwardZ;
        private static bool sCemeterySector2CornerASet;
        private static float sCemeterySector2CornerBX;
        private static float sCemeterySector2CornerBY;
        private static float sCemeterySector2CornerBZ;
        private static bool sCemeterySector3Set;
        private static ulong sCemeterySector3LotId;
        private static int sCemeterySector3RoomId;
        private static float sCemeterySector3SeedX;
        private static float sCemeterySector3SeedY;
        private static float sCemeterySector3SeedZ;
        private static float sCemeterySector3ForwardX;
        private static float sCemeterySector3ForwardZ;
        private static bool sCemeterySector3CornerASet;
        private static float sCemeterySector3CornerBX;
        private static float sCemeterySector3CornerBY;
        private static float sCemeterySector3CornerBZ;
        private static bool sCemeterySector4Set;
        private static ulong sCemeterySector4LotId;
        private static int sCemeterySector4RoomId;
        private static float sCemeterySector4SeedX;
        private static float sCemeterySector4SeedY;
        private static float sCemeterySector4SeedZ;
        private static float sCemeterySector4ForwardX;
        private static float sCemeterySector4ForwardZ;
        private static bool sCemeterySector4CornerASet;
        private static float sCemeterySector4CornerBX;
        private static float sCemeterySector4CornerBY;
        private static float sCemeterySector4CornerBZ;
        private static bool sCemeterySector5Set;
        private static ulong sCemeterySector5LotId;
        private static int sCemeterySector5RoomId;
        private static float sCemeterySector5SeedX;
        private static float sCemeterySector5SeedY;
        private static float sCemeterySector5SeedZ;
        private static float sCemeterySector5ForwardX;
        private static float sCemeterySector5ForwardZ;
        private static bool sCemeterySector5CornerASet;
        private static float sCemeterySector5CornerBX;
        private static float sCemeterySector5CornerBY;
        private static float sCemeterySector5CornerBZ;
        private static bool sCemeterySector6Set;
        private static ulong sCemeterySector6LotId;
        private static int sCemeterySector6RoomId;
        private static float sCemeterySector6SeedX;
        private static float sCemeterySector6SeedY;
        private static float sCemeterySector6SeedZ;
        private static float sCemeterySector6ForwardX;
        private static float sCemeterySector6ForwardZ;
        private static bool sCemeterySector6CornerASet;
        private static float sCemeterySector6CornerBX;
        private static float sCemeterySector6CornerBY;
        private static float sCemeterySector6CornerBZ;
        private static bool sCemeterySector7Set;
        private static ulong sCemeterySector7LotId;
        private static int sCemeterySector7RoomId;
        private static float sCemeterySector7SeedX;
        private static float sCemeterySector7SeedY;
        private static float sCemeterySector7SeedZ;
        private static float sCemeterySector7ForwardX;
        private static float sCemeterySector7ForwardZ;
        private static bool sCemeterySector7CornerASet;
        private static float sCemeterySector7CornerBX;
        private static float sCemeterySector7CornerBY;
        private static float sCemeterySector7CornerBZ;
        private static bool sCemeterySector8Set;
        private static ulong sCemeterySector8LotId;
        private static int sCemeterySector8RoomId;
        private static float sCemeterySector8SeedX;
        private static float sCemeterySector8SeedY;
        private static float sCemeterySector8SeedZ;
        private static float sCemeterySector8ForwardX;
        private static float sCemeterySector8ForwardZ;
        private static bool sCemeterySector8CornerASet;
        private static float sCemeterySector8CornerBX;
        private static float sCemeterySector8CornerBY;
        private static float sCemeterySector8CornerBZ;

        /// <summary>
        /// The forward is normalized once before either write, so the string entry and the fixed
        /// fields hold the same facing. The string store is updated for any sector of 1 or more,
        /// but the switch only has cases for 1–8, so for sector 9 and above only the string store
        /// changes and roomId is dropped.
        /// </summary>
        static void SetCemeterySectorRaw(int sector, bool set, ulong lotId, int roomId, Vector3 seed, Vector3 forward)
        {
            forward = NormalizeHorizontalForward(forward);
            // Passing set = false removes the sector's string entry instead of writing a new one.
            SetDynamicCemeterySector(sector, set, lotId, seed, forward);

            // When set is false the fixed fields are still overwritten with the passed lot, room,
            // seed and forward; only the Set flag becomes false.
            switch (sector)
            {
                case 1: sCemeterySector1Set = set; sCemeterySector1LotId = lotId; sCemeterySector1RoomId = roomId; sCemeterySector1SeedX = seed.x; sCemeterySector1SeedY = seed.y; sCemeterySector1SeedZ = seed.z; sCemeterySector1ForwardX = forward.x; sCemeterySector1ForwardZ = forward.z; break;
                case 2: sCemeterySector2Set = set; sCemeterySector2LotId = lotId; sCemeterySector2RoomId = roomId; sCemeterySector2SeedX = seed.x; sCemeterySector2SeedY = seed.y; sCemeterySector2SeedZ = seed.z; sCemeterySector2ForwardX = forward.x; sCemeterySector2ForwardZ = forward.z; break;
                case 3: sCemeterySector3Set = set; sCemeterySector3LotId = lotId; sCemeterySector3RoomId = roomId; sCemeterySector3SeedX = seed.x; sCemeterySector3SeedY = seed.y; sCemeterySector3SeedZ = seed.z; sCemeterySector3ForwardX = forward.x; sCemeterySector3ForwardZ = forward.z; break;
                case 4: sCemeterySector4Set = set; sCemeterySector4LotId = lotId; sCemeterySector4RoomId = roomId; sCemeterySector4SeedX = seed.x; sCemeterySector4SeedY = seed.y; sCemeterySector4SeedZ = seed.z; sCemeterySector4ForwardX = forward.x; sCemeterySector4ForwardZ = forward.z; break;
                case 5: sCemeterySector5Set = set; sCemeterySector5LotId = lotId; sCemeterySector5RoomId = roomId; sCemeterySector5SeedX = seed.x; sCemeterySector5SeedY = seed.y; sCemeterySector5SeedZ = seed.z; sCemeterySector5ForwardX = forward.x; sCemeterySector5ForwardZ = forward.z; break;
                case 6: sCemeterySector6Set = set; sCemeterySector6LotId = lotId; sCemeterySector6RoomId = roomId; sCemeterySector6SeedX = seed.x; sCemeterySector6SeedY = seed.y; sCemeterySector6SeedZ = seed.z; sCemeterySector6ForwardX = forward.x; sCemeterySector6ForwardZ = forward.z; break;
                case 7: sCemeterySector7Set = set; sCemeterySector7LotId = lotId; sCemeterySector7RoomId = roomId; sCemeterySector7SeedX = seed.x; sCemeterySector7SeedY = seed.y; sCemeterySector7SeedZ = seed.z; sCemeterySector7ForwardX = forward.x; sCemeterySector7ForwardZ = forward.z; break;
                case 8: sCemeterySector8Set = set; sCemeterySector8LotId = lotId; sCemeterySector8RoomId = roomId; sCemeterySector8SeedX = seed.x; sCemeterySector8SeedY = seed.y; sCemeterySector8SeedZ = seed.z; sCemeterySector8ForwardX = forward.x; sCemeterySector8ForwardZ = forward.z; break;
            }
        }

        /// <summary>
        /// Builds one string-store entry of seven comma-separated fields: sector, lot, seed x, y,
        /// z, forward x, forward z; forward y is not written. InvariantCulture keeps the decimal
        /// mark a period, so it never collides with the comma separator, and the round-trip "R"
        /// format lets float.TryParse return the same value.
        /// </summary>
        static string EncodeCemeterySectorEntry(int sector, ulong lotId, Vector3 seed, Vector3 forward)
        {
            forward = NormalizeHorizontalForward(forward);
            return sector.ToString(CultureInfo.InvariantCulture) + "," +
                   lotId.ToString(CultureInfo.InvariantCulture) + "," +
                   seed.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                   seed.y.ToString("R", CultureInfo.InvariantCulture) + "," +
                   seed.z.ToString("R", CultureInfo.InvariantCulture) + "," +
                   forward.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                   forward.z.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses one entry made by EncodeCemeterySectorEntry. Outputs are first set to defaults
        /// (sector 0, lot 0, zero seed, forward +Z), so callers see those on any failure. Sector
        /// and lot use NumberStyles.None, so a sign, spaces or a decimal point make the entry
        /// invalid, and a sector below 1 is rejected; float fields accept a sign and an exponent
        /// such as "1E-05", which "R" output can contain.
        /// </summary>
        static bool TryDecodeCemeterySectorEntry(string entry, out int sector, out ulong lotId, out Vector3 seed, out Vector3 forward)
        {
            sector = 0;
            lotId = 0UL;
            seed = Vector3.Zero;
            forward = new Vector3(0f, 0f, 1f);
            if (string.IsNullOrEmpty(entry)) return false;

            // Exactly seven fields are required. Example: "3,42,1.5,0,2.25,0,1" gives sector 3,
            // lot 42, seed (1.5, 0, 2.25) and a forward built from (0, 0, 1).
            string[] p = entry.Split(',');
            if (p == null || p.Length != 7) return false;

            float sx;
            float sy;
            float sz;
            float fx;
            float fz;
            if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out sector) || sector < 1) return false;
            if (!ulong.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out lotId)) return false;
            if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out sx)) return false;
            if (!float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out sy)) return false;
            if (!float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out sz)) return false;
            if (!float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out fx)) return false;
            if (!float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out fz)) return false;

            seed = new Vector3(sx, sy, sz);
            // Forward is rebuilt with Y forced to 0 before normalizing, matching the two stored
            // components.
            forward = NormalizeHorizontalForward(new Vector3(fx, 0f, fz));
            return true;
        }

        // Для каждого сектора храним одну точку-ориентир.
        static void SetCemeterySectorReference(int sector, bool set, Vector3 position)
        {
            // Reference entries have the form sector,x,y,z and are joined with semicolons. A
            // sector below 1 returns at once without touching the store.
            if (sector < 1) return;
            List<string> items = new List<string>();

            // Existing entries are copied except well-formed ones for this sector, so repeated
            // calls keep at most one valid entry per sector; empty pieces are dropped, while
            // pieces without four fields or with an unparsable sector number are kept as they are.
            if (!string.IsNullOrEmpty(sCemeterySectorReferenceStore))
            {
                string[] old = sCemeterySectorReferenceStore.Split(';');
                int oi;

                for (oi = 0; oi < old.Length; oi++)
                {
                    string[] p;
                    int sec;

                    if (string.IsNullOrEmpty(old[oi])) continue;
                    p = old[oi].Split(',');
                    if (p == null || p.Length != 4) { items.Add(old[oi]); continue; }
                    if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out sec) || sec != sector)
                        items.Add(old[oi]);
                }
            }

            // With set false nothing is appended, so the call only deletes the sector's point.
            // Example: store "1,0,0,0;2,5,0,5" with sector 2 and position (7, 0, 3) becomes
            // "1,0,0,0;2,7,0,3".
            if (set)
            {
                items.Add(sector.ToString(CultureInfo.InvariantCulture) + "," +
                          position.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                          position.y.ToString("R", CultureInfo.InvariantCulture) + "," +
                          position.z.ToString("R", CultureInfo.InvariantCulture));
            }

            // An empty list yields an empty string, which both readers treat as no data.
            sCemeterySectorReferenceStore = string.Join(";", items.ToArray());
        }

        /// <summary>
        /// Returns the first entry whose sector matches and whose three coordinates parse;
        /// malformed or non-matching pieces are skipped rather than ending the search, and on
        /// failure position stays at zero.
        /// </summary>
        static bool TryGetCemeterySectorReference(int wantedSector, out Vector3 position)
        {
            position = Vector3.Zero;
            if (wantedSector < 1 || string.IsNullOrEmpty(sCemeterySectorReferenceStore)) return false;

            string[] items = sCemeterySectorReferenceStore.Split(';');
            int i;
            for (i = 0; i < items.Length; i++)
            {
                string[] p;
                int sector;
                float x;
                float y;
                float z;

                if (string.IsNullOrEmpty(items[i])) continue;
                p = items[i].Split(',');
                if (p == null || p.Length != 4) continue;
                if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out sector) || sector != wantedSector) continue;
                if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                if (!float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;

                position = new Vector3(x, y, z);
                return true;
            }

            return false;
        }

        // Храним уже найденные точки-кандидаты сектора,
        // чтобы их можно было взять готовыми без повторного обхода лота.
        static void SetCemeterySectorLayout(int sector, bool set, ulong lotId, float gridCellSize, Vector3 forward, List<Vector3> candidates)
        {
            // Layout entries are six fields joined by '@': sector, lot, grid cell size, forward x,
            // forward z, and the candidate points as x,z pairs joined by '|'; whole entries are
            // separated by ';'. None of these separators appear in InvariantCulture number output,
            // so the splits in the reader stay unambiguous.
            if (sector < 1) return;

            List<string> items = new List<string>();
            // Old entries are kept unless their first '@' field parses to this sector, so a
            // sector's cached layout is replaced rather than duplicated.
            if (!string.IsNullOrEmpty(sCemeterySectorLayoutStore))
            {
                string[] old = sCemeterySectorLayoutStore.Split(';');
                int oi;
                for (oi = 0; oi < old.Length; oi++)
                {
                    if (string.IsNullOrEmpty(old[oi])) continue;
                    string[] p = old[oi].Split('@');
                    int sec;
                    if (p == null || p.Length < 1 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out sec) || sec != sector)
                        items.Add(old[oi]);
                }
            }

            // A new entry is written only for a set request with a nonzero lot and at least one
            // candidate; otherwise the call just removes the old layout. Candidate heights are not
            // saved, since the reader recomputes them from terrain.
            if (set && lotId != 0UL && candidates != null && candidates.Count > 0)
            {
                forward = NormalizeHorizontalForward(forward);
                List<string> pts = new List<string>();
                int i;
                for (i = 0; i < candidates.Count; i++)
                {
                    Vector3 p = candidates[i];
                    // Example: candidates (1.5, 2, 4) and (-3, 2, 0.25) are stored as
                    // "1.5,4|-3,0.25".
                    pts.Add(p.x.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture));
                }
                items.Add(sector.ToString(CultureInfo.InvariantCulture) + "@" +
                          lotId.ToString(CultureInfo.InvariantCulture) + "@" +
                          gridCellSize.ToString("R", CultureInfo.InvariantCulture) + "@" +
                          forward.x.ToString("R", CultureInfo.InvariantCulture) + "@" +
                          forward.z.ToString("R", CultureInfo.InvariantCulture) + "@" +
                          string.Join("|", pts.ToArray()));
            }

            sCemeterySectorLayoutStore = string.Join(";", items.ToArray());
        }

        /// <summary>
        /// Reads the cached layout for a sector and rebuilds lot, forward, cell size and
        /// world-space candidates. The detail string records the outcome: missing store, sector not
        /// found, lot missing, no valid candidates, or the count and cell size on success. Outputs
        /// start at defaults (null lot, forward +Z, cell 1, empty list).
        /// </summary>
        static bool TryGetCemeterySectorLayout(int wantedSector, out Lot lot, out Vector3 forward, out float gridCellSize, out List<Vector3> candidates, out string detail)
        {
            lot = null;
            forward = new Vector3(0f, 0f, 1f);
            gridCellSize = 1f;
            candidates = new List<Vector3>();
            detail = "";

            if (wantedSector < 1 || string.IsNullOrEmpty(sCemeterySectorLayoutStore))
            {
                detail = "fast-layout missing";
                return false;
            }

            string[] items = sCemeterySectorLayoutStore.Split(';');
            int i;
            for (i = 0; i < items.Length; i++)
            {
                if (string.IsNullOrEmpty(items[i])) continue;
                string[] p = items[i].Split('@');
                int sec;
                ulong lid;
                float fx;
                float fz;
                float cell;
                // Only entries with exactly six '@' fields are read; the first one matching the
                // sector whose numbers parse is used.
                if (p == null || p.Length != 6) continue;
                if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out sec) || sec != wantedSector) continue;
                if (!ulong.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out lid)) continue;
                if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out cell)) continue;
                if (!float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out fx)) continue;
                if (!float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out fz)) continue;

                lot = LotManager.GetLot(lid);
                // If the saved lot no longer resolves, the method fails here and does not look at
                // later entries for the same sector.
                if (lot == null) { detail = "fast-layout lot missing"; return false; }

                forward = NormalizeHorizontalForward(new Vector3(fx, 0f, fz));
                gridCellSize = cell;
                // A cell size outside 0.20–3.00 is replaced by 1; a saved 0.05 or 5 both come back
                // as 1, while 0.5 is kept.
                if (gridCellSize < 0.20f || gridCellSize > 3.00f) gridCellSize = 1f;

                string[] pts = p[5].Split('|');
                int j;
                for (j = 0; j < pts.Length; j++)
                {
                    string[] xy;
                    float x;
                    float z;
                    float y;
                    if (string.IsNullOrEmpty(pts[j])) continue;
                    xy = pts[j].Split(',');
                    if (xy == null || xy.Length != 2) continue;
                    if (!float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                    if (!float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    // Y comes from the current terrain height at each x,z, so candidates follow
                    // terrain changes made after the layout was saved; pairs that fail to parse
                    // are skipped.
                    y = World.GetTerrainHeight(x, z, true);
                    candidates.Add(new Vector3(x, y, z));
                }

                // Fails if every pair was skipped, even though lot and forward have already been
                // filled in.
                if (candidates.Count == 0) { detail = "fast-layout has no candidates"; return false; }
                // On success detail reads, for example, "fast-layout candidates=12;
                // gridCell=1.00".
                detail = "fast-layout candidates=" + candidates.Count.ToString(CultureInfo.InvariantCulture) + "; gridCell=" + gridCellSize.ToString("F2", CultureInfo.InvariantCulture);
                return true;
            }

            detail = "fast-layout sector not found";
            return false;
        }

        /// <summary>
        /// Finds the urnstone on the lot closest to the point by horizontal distance, so height
        /// differences on sloped ground are ignored. With no lot, no graves or only skipped ones it
        /// returns null and distance stays float.MaxValue. Any exception is logged and null
        /// returned, and distance may then hold the best value found before the exception.
        /// </summary>
        static Urnstone FindNearestSectorReferenceGrave(Lot lot, Vector3 point, out float distance)
        {
            distance = float.MaxValue;
            if (lot == null) return null;

            Urnstone bestGrave = null;
            try
            {
                Urnstone[] graves = lot.GetObjects<Urnstone>();
                if (graves == null) return null;

                int i;
                for (i = 0; i < graves.Length; i++)
                {
                    Urnstone grave = graves[i];
                    float dx;
                    float dz;
                    float d;

                    if (grave == null || grave.HasBeenDestroyed) continue;
                    // Тестовые могилы не учитываем.
                    if (sTestBurialGraves != null && sTestBurialGraves.Contains(grave)) continue;

                    dx = grave.Position.x - point.x;
                    dz = grave.Position.z - point.z;
                    // Example: a grave at (10, 5, 4) and a point at (7, 0, 0) give dx 3, dz 4 and
                    // distance 5.
                    d = new Vector3(dx, 0f, dz).Length();
                    // The strict comparison keeps the first of several graves at equal distance.
                    if (d < distance)
                    {
                        distance = d;
                        bestGrave = grave;
                    }
                }
            }
            catch (Exception e) { LogException("CEMETERY_SECTOR REFERENCE_GRAVE_SEARCH_POINT", e); return null; }

            return bestGrave;
        }

        /// <summary>
        /// Maintains the string store of sector entries in the EncodeCemeterySectorEntry format.
        /// Every decodable entry for the sector is removed and, when set is true, one fresh entry
        /// is appended at the end; undecodable pieces are kept unchanged and empty pieces dropped.
        /// Unlike the fixed fields, this store accepts any sector of 1 or more.
        /// </summary>
        static void SetDynamicCemeterySector(int sector, bool set, ulong lotId, Vector3 seed, Vector3 forward)
        {
            if (sector < 1) return;

            List<string> items = new List<string>();
            if (!string.IsNullOrEmpty(sCemeterySectorStore))
            {
                string[] old = sCemeterySectorStore.Split(';');
                int oi;
                for (oi = 0; oi < old.Length; oi++)
                {
                    int tempSector;
                    ulong tempLot;
                    Vector3 tempSeed;
                    Vector3 tempForward;

                    if (string.IsNullOrEmpty(old[oi])) continue;
                    if (!TryDecodeCemeterySectorEntry(old[oi], out tempSector, out tempLot, out tempSeed, out tempForward) || tempSector != sector)
                        items.Add(old[oi]);
                }
            }

            if (set) items.Add(EncodeCemeterySectorEntry(sector, lotId, seed, forward));
            sCemeterySectorStore = string.Join(";", items.ToArray());
        }

        /// <summary>
        /// Returns the first decodable entry for the sector; empty or malformed pieces fail
        /// decoding and are skipped, and outputs keep their defaults when nothing matches.
        /// </summary>
        static bool TryGetDynamicCemeterySector(int wantedSector, out ulong lotId, out Vector3 seed, out Vector3 forward)
        {
            lotId = 0UL;
            seed = Vector3.Zero;
            forward = new Vector3(0f, 0f, 1f);

            if (wantedSector < 1 || string.IsNullOrEmpty(sCemeterySectorStore)) return false;

            string[] items = sCemeterySectorStore.Split(';');
            int i;
            for (i = 0; i < items.Length; i++)
            {
                int sector;
                ulong entryLot;
                Vector3 entrySeed;
                Vector3 entryForward;

                if (!TryDecodeCemeterySectorEntry(items[i], out sector, out entryLot, out entrySeed, out entryForward)) continue;
                if (sector != wantedSector) continue;

                lotId = entryLot;
                seed = entrySeed;
                forward = entryForward;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects every sector that has data: numbers from decodable string-store entries, which
        /// may exceed 8, plus each of sectors 1–8 whose fixed Set flag is true. Duplicates are
        /// skipped and the list is sorted ascending, which FormatCemeterySectorNumberRanges needs
        /// to build ranges.
        /// </summary>
        static List<int> GetSavedCemeterySectorNumbers()
        {
            List<int> result = new List<int>();
            int s;

            if (!string.IsNullOrEmpty(sCemeterySectorStore))
            {
                string[] items = sCemeterySectorStore.Split(';');
                int i;
                for (i = 0; i < items.Length; i++)
                {
                    int sector;
                    ulong lotId;
                    Vector3 seed;
                    Vector3 forward;

                    if (!TryDecodeCemeterySectorEntry(items[i], out sector, out lotId, out seed, out forward)) continue;
                    if (!result.Contains(sector)) result.Add(sector);
                }
            }

            for (s = 1; s <= 8; s++)
            {
                bool set = false;
                switch (s)
                {
                    case 1: set = sCemeterySector1Set; break;
                    case 2: set = sCemeterySector2Set; break;
                    case 3: set = sCemeterySector3Set; break;
                    case 4: set = sCemeterySector4Set; break;
                    case 5: set = sCemeterySector5Set; break;
                    case 6: set = sCemeterySector6Set; break;
                    case 7: set = sCemeterySector7Set; break;
                    case 8: set = sCemeterySector8Set; break;
                }

                if (set && !result.Contains(s)) result.Add(s);
            }

            result.Sort();
            return result;
        }

        /// <summary>
        /// Turns a sorted list into comma-separated runs with an en dash for consecutive numbers.
        /// Example: [1, 2, 3, 5, 7, 8] closes 1–3 when 5 breaks the run, closes 5 when 7 does, and
        /// closes 7–8 at the end, giving "1–3, 5, 7–8".
        /// </summary>
        static string FormatCemeterySectorNumberRanges(List<int> numbers)
        {
            // A null or empty list gets the text returned by AfterlifeText.Detail for the Russian
            // and English words for none.
            if (numbers == null || numbers.Count == 0)
                return AfterlifeText.Detail("нет", "none");

            string result = "";
            int rangeStart = numbers[0];
            int rangeEnd = rangeStart;
            int i;

            // The loop runs one step past the last index; at i == Count the pending range is
            // closed without reading numbers[i].
            for (i = 1; i <= numbers.Count; i++)
            {
                // A run breaks when the next number is not exactly one more; unsorted or repeated
                // input still produces output but in separate pieces, e.g. [2, 2] gives "2, 2".
                bool closeRange = (i == numbers.Count) || (numbers[i] != rangeEnd + 1);

                if (!closeRange)
                {
                    rangeEnd = numbers[i];
                    continue;
                }

                if (result.Length > 0) result += ", ";
                if (rangeStart == rangeEnd)
                    result += rangeStart.ToString(CultureInfo.InvariantCulture);
                else
                    result += rangeStart.ToString(CultureInfo.InvariantCulture) + "–" + rangeEnd.ToString(CultureInfo.InvariantCulture);

                if (i < numbers.Count)
                {
                    rangeStart = numbers[i];
                    rangeEnd = rangeStart;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a sector's data, preferring the string store: a match there returns set true and
        /// room 0, since that store has no room. Otherwise sectors 1–8 come from the fixed fields
        /// and the method returns true even when the Set flag is false, so callers must check set;
        /// any other sector returns false.
        /// </summary>
        static bool TryGetCemeterySectorRaw(int sector, out bool set, out ulong lotId, out int roomId, out Vector3 seed, out Vector3 forward)
        {
            set = false;
            lotId = 0UL;
            roomId = 0;
            seed = Vector3.Zero;
            forward = new Vector3(0f, 0f, 1f);

            {
                ulong dynLot;
                Vector3 dynSeed;
                Vector3 dynForward;
                // The string store wins even when the fixed Set flag of the same sector is false.
                if (TryGetDynamicCemeterySector(sector, out dynLot, out dynSeed, out dynForward))
                {
                    set = true;
                    lotId = dynLot;
                    roomId = 0;
                    seed = dynSeed;
                    forward = dynForward;
                    return true;
                }
            }

            switch (sector)
            {
                case 1: set = sCemeterySector1Set; lotId = sCemeterySector1LotId; roomId = sCemeterySector1RoomId; seed = new Vector3(sCemeterySector1SeedX, sCemeterySector1SeedY, sCemeterySector1SeedZ); forward = new Vector3(sCemeterySector1ForwardX, 0f, sCemeterySector1ForwardZ); break;
                case 2: set = sCemeterySector2Set; lotId = sCemeterySector2LotId; roomId = sCemeterySector2RoomId; seed = new Vector3(sCemeterySector2SeedX, sCemeterySector2SeedY, sCemeterySector2SeedZ); forward = new Vector3(sCemeterySector2ForwardX, 0f, sCemeterySector2ForwardZ); break;
                case 3: set = sCemeterySector3Set; lotId = sCemeterySector3LotId; roomId = sCemeterySector3RoomId; seed = new Vector3(sCemeterySector3SeedX, sCemeterySector3SeedY, sCemeterySector3SeedZ); forward = new Vector3(sCemeterySector3ForwardX, 0f, sCemeterySector3ForwardZ); break;
                case 4: set = sCemeterySector4Set; lotId = sCemeterySector4LotId; roomId = sCemeterySector4RoomId; seed = new Vector3(sCemeterySector4SeedX, sCemeterySector4SeedY, sCemeterySector4SeedZ); forward = new Vector3(sCemeterySector4ForwardX, 0f, sCemeterySector4ForwardZ); break;
                case 5: set = sCemeterySector5Set; lotId = sCemeterySector5LotId; roomId = sCemeterySector5RoomId; seed = new Vector3(sCemeterySector5SeedX, sCemeterySector5SeedY, sCemeterySector5SeedZ); forward = new Vector3(sCemeterySector5ForwardX, 0f, sCemeterySector5ForwardZ); break;
                case 6: set = sCemeterySector6Set; lotId = sCemeterySector6LotId; roomId = sCemeterySector6RoomId; seed = new Vector3(sCemeterySector6SeedX, sCemeterySector6SeedY, sCemeterySector6SeedZ); forward = new Vector3(sCemeterySector6ForwardX, 0f, sCemeterySector6ForwardZ); break;
                case 7: set = sCemeterySector7Set; lotId = sCemeterySector7LotId; roomId = sCemeterySector7RoomId; seed = new Vector3(sCemeterySector7SeedX, sCemeterySector7SeedY, sCemeterySector7SeedZ); forward = new Vector3(sCemeterySector7ForwardX, 0f, sCemeterySector7ForwardZ); break;
                case 8: set = sCemeterySector8Set; lotId = sCemeterySector8LotId; roomId = sCemeterySector8RoomId; seed = new Vector3(sCemeterySector8SeedX, sCemeterySector8SeedY, sCemeterySector8SeedZ); forward = new Vector3(sCemeterySector8ForwardX, 0f, sCemeterySector8ForwardZ); break;
                default: return false;
            }

            // Forward from the fixed fields is normalized here, as the decoded string-store
            // forward already was.
            forward = NormalizeHorizontalForward(forward);
            return true;
        }

        /// <summary>
        /// Returns the corner flag for sectors 1–8 and false for any other number, so sectors held
        /// only in the string store never report a corner.
        /// </summary>
        static bool CemeterySectorCornerASet(int sector)
        {
            switch (sector)
            {
                case 1: return sCemeterySector1CornerASet;
                case 2: return sCemeterySector2CornerASet;
                case 3: return sCemeterySector3CornerASet;
                case 4: return sCemeterySector4CornerASet;
                case 5: return sCemeterySector5CornerASet;
                case 6: return sCemeterySector6CornerASet;
                case 7: return sCemeterySector7CornerASet;
                case 8: return sCemeterySector8CornerASet;
                default: return false;
            }
        }

        /// <summary>
        /// Writes the flag for sectors 1–8; other numbers are ignored without error.
        /// </summary>
        static void SetCemeterySectorCornerAFlag(int sector, bool value)
        {
            switch (sector)
            {
                case 1: sCemeterySector1CornerASet = value; break;
                case 2: sCemeterySector2CornerASet = value; break;
                case 3: sCemeterySector3CornerASet = value; break;
                case 4: sCemeterySector4CornerASet = value; break;
                case 5: sCemeterySector5CornerASet = value; break;
                case 6: sCemeterySector6CornerASet = value; break;
                case 7: sCemeterySector7CornerASet = value; break;
                case 8: sCemeterySector8CornerASet = value; break;
            }
        }

        /// <summary>
        /// Stores the second corner in the fixed fields of sectors 1–8; other numbers are ignored,
        /// and the value is not copied to any string store.
        /// </summary>
        static void SetCemeterySectorCornerB(int sector, Vector3 value)
        {
            switch (sector)
            {
                case 1: sCemeterySector1CornerBX = value.x; sCemeterySector1CornerBY = value.y; sCemeterySector1CornerBZ = value.z; break;
                case 2: sCemeterySector2CornerBX = value.x; sCemeterySector2CornerBY = value.y; sCemeterySector2CornerBZ = value.z; break;
                case 3: sCemeterySector3CornerBX = value.x; sCemeterySector3CornerBY = value.y; sCemeterySector3CornerBZ = value.z; break;
                case 4: sCemeterySector4CornerBX = value.x; sCemeterySector4CornerBY = value.y; sCemeterySector4CornerBZ = value.z; break;
                case 5: sCemeterySector5CornerBX = value.x; sCemeterySector5CornerBY = value.y; sCemeterySector5CornerBZ = value.z; break;
                case 6: sCemeterySector6CornerBX = value.x; sCemeterySector6CornerBY = value.y; sCemeterySector6CornerBZ = value.z; break;
                case 7: sCemeterySector7CornerBX = value.x; sCemeterySector7CornerBY = value.y; sCemeterySector7CornerBZ = value.z; break;
                case 8: sCemeterySector8CornerBX = value.x; sCemeterySector8CornerBY = value.y; sCemeterySector8CornerBZ = value.z; break;
            }
        }

        /// <summary>
        /// Returns the stored second corner, or zero for sectors outside 1–8; unwritten fields in
        /// range also read as zero, so a zero result does not tell whether a corner was ever set.
        /// </summary>
        static Vector3 GetCemeterySectorCornerB(int sector)
        {
            switch (sector)
            {
                case 1: return new Vector3(sCemeterySector1CornerBX, sCemeterySector1CornerBY, sCemeterySector1CornerBZ);
                case 2: return new Vector3(sCemeterySector2CornerBX, sCemeterySector2CornerBY, sCemeterySector2CornerBZ);
                case 3: return new Vector3(sCemeterySector3CornerBX, sCemeterySector3CornerBY, sCemeterySector3CornerBZ);
                case 4: return new Vector3(sCemeterySector4CornerBX, sCemeterySector4CornerBY, sCemeterySector4CornerBZ);
                case 5: return new Vector3(sCemeterySector5CornerBX, sCemeterySector5CornerBY, sCemeterySector5CornerBZ);
                case 6: return new Vector3(sCemeterySector6CornerBX, sCemeterySector6CornerBY, sCemeterySector6CornerBZ);
                case 7: return new Vector3(sCemeterySector7CornerBX, sCemeterySector7CornerBY, sCemeterySector7CornerBZ);
                case 8: return new Vector3(sCemeterySector8CornerBX, sCemeterySector8CornerBY, sCemeterySector8CornerBZ);
                default: return Vector3.Zero;
            }
        }

        /// <summary>
        /// Keeper overload: searches the lot the sim is on around its position and accepts a grave
        /// only within 6 units horizontally. Beyond that it returns null, but distance still
        /// carries the value measured by the lot search, e.g. 7.5, so callers can report how far
        /// the nearest grave was.
        /// </summary>
        static Urnstone FindNearestSectorReferenceGrave(Sim keeper, out float distance)
        {
            distance = float.MaxValue;
            if (keeper == null || keeper.LotCurrent == null) return null;

            Urnstone bestGrave = FindNearestSectorReferenceGrave(keeper.LotCurrent, keeper.Position, out distance);
            if (bestGrave == null || distance > 6f) return null;

            return bestGrave;
        }
    }
}
