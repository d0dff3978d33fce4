/*
 * Answers whether a point lies within a fixed radius of any occupied point, measured on the X/Z
 * plane only, with Y ignored. The constructor sorts the occupied points into square buckets whose
 * side equals that radius. Occupied then tests only the nine buckets around the query point.
 */
using System;
using System.Collections.Generic;

namespace ZenneLor
{
    internal sealed class CemeteryCapacityIndex
    {
        private readonly float radius, radiusSquared;
        private readonly Dictionary<long, List<CathedralPoint>> buckets = new Dictionary<long, List<CathedralPoint>>();
        internal CemeteryCapacityIndex(List<CathedralPoint> occupied, float cell)
        {
            // The radius is 0.8 of the cell size, with a minimum of 0.35. For example, cell 1.0
            // gives radius 0.8 and squared 0.64, while cell 0.2 gives 0.35.
            radius = Math.Max(0.35f, cell * 0.8f); radiusSquared = radius * radius;
            foreach (CathedralPoint p in occupied)
            {
                long key = Key((int)Math.Floor(p.X / radius), (int)Math.Floor(p.Z / radius));
                List<CathedralPoint> values; if (!buckets.TryGetValue(key, out values)) { values = new List<CathedralPoint>(); buckets.Add(key, values); } values.Add(p);
            }
        }
        /// <summary>
        /// Puts x in the high 32 bits and z, read as unsigned, in the low 32 bits, so a negative z
        /// cannot sign-extend over x. For example, (1, -1) becomes 0x1_FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return (((long)x) << 32) ^ unchecked((uint)z); }
        internal bool Occupied(CathedralPoint point)
        {
            int bx = (int)Math.Floor(point.X / radius), bz = (int)Math.Floor(point.Z / radius);
            // Because the bucket side equals the radius, any point within range lies in the same
            // bucket or an adjacent one, so a 3x3 scan finds every candidate.
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
            {
                List<CathedralPoint> values; if (!buckets.TryGetValue(Key(bx + x, bz + z), out values)) continue;
                foreach (CathedralPoint p in values)
                {
                    float dx = point.X - p.X, dz = point.Z - p.Z;
                    // The test is inclusive, so a point exactly at the radius counts as occupied.
                    if (dx * dx + dz * dz <= radiusSquared) return true;
                }
            }
            return false;
        }
    }
}
