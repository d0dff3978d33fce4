/*
 * Describes a chapel and cemetery layout in coordinates relative to three anchors, with yaw-only
 * math for moving between local and world positions. FromAnchor derives a CathedralFrame from an
 * anchor's stored pose and its observed world pose. TryChoose then keeps the frame that most
 * candidates agree on. Validate checks a whole profile against fixed limits and throws
 * FormatException at the first problem.
 */
using System;
using System.Collections.Generic;

namespace ZenneLor
{
    internal struct CathedralPoint
    {
        internal float X, Y, Z;
        internal CathedralPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
        internal bool Valid() { return Finite(X) && Finite(Y) && Finite(Z); }
        /// <summary>
        /// Finite here also means within 4096 of zero, so huge but finite values are rejected.
        /// </summary>
        internal static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n) && Math.Abs(n) <= 4096f;
        }
    }

    internal struct CathedralFrame
    {
        internal CathedralPoint Origin;
        internal float FX, FZ;
        /// <summary>
        /// The heading is stored as a unit XZ vector; a zero, NaN or infinite direction throws
        /// FormatException, so the direction needs a horizontal component.
        /// </summary>
        internal CathedralFrame(CathedralPoint origin, float fx, float fz)
        {
            Origin = origin;
            double length = Math.Sqrt((double)fx * fx + (double)fz * fz);
            if (length < 0.0001d || double.IsNaN(length) || double.IsInfinity(length))
                throw new FormatException("Invalid anchor direction");
            FX = (float)(fx / length);
            FZ = (float)(fz / length);
        }

        /// <summary>
        /// Rotates the offset from Origin so the frame's forward becomes local +Z: the point
        /// Origin+(FX,0,FZ) maps to (0,0,1). Y is only shifted, never rotated.
        /// </summary>
        internal CathedralPoint LocalPoint(CathedralPoint p)
        {
            float x = p.X - Origin.X, z = p.Z - Origin.Z;
            return new CathedralPoint(x * FZ - z * FX, p.Y - Origin.Y,
                x * FX + z * FZ);
        }

        /// <summary>
        /// Exact inverse of LocalPoint: local (0,0,1) returns Origin+(FX,0,FZ).
        /// </summary>
        internal CathedralPoint WorldPoint(CathedralPoint p)
        {
            return new CathedralPoint(Origin.X + p.X * FZ + p.Z * FX,
                Origin.Y + p.Y, Origin.Z - p.X * FX + p.Z * FZ);
        }

        /// <summary>
        /// Same rotation as LocalPoint and WorldPoint without the origin shift.
        /// </summary>
        internal CathedralPoint LocalDirection(CathedralPoint p)
        {
            return new CathedralPoint(p.X * FZ - p.Z * FX, p.Y,
                p.X * FX + p.Z * FZ);
        }

        internal CathedralPoint WorldDirection(CathedralPoint p)
        {
            return new CathedralPoint(p.X * FZ + p.Z * FX, p.Y,
                -p.X * FX + p.Z * FZ);
        }

        /// <summary>
        /// Origins must be within 0.05 units (0.0025 is 0.05 squared) and headings within about
        /// 0.02 radians (dot product at least 0.9998).
        /// </summary>
        internal bool CloseTo(CathedralFrame other)
        {
            float dx = Origin.X - other.Origin.X, dy = Origin.Y - other.Origin.Y,
                dz = Origin.Z - other.Origin.Z;
            return dx * dx + dy * dy + dz * dz <= 0.0025f &&
                FX * other.FX + FZ * other.FZ >= 0.9998f;
        }

        // Picks the largest cluster of close candidates; a tie between
        // separate clusters fails.
        internal static bool TryChoose(List<CathedralFrame> candidates, int expected,
            out CathedralFrame result)
        {
            result = new CathedralFrame();
            int best = 0;
            bool tied = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                // Each candidate's count includes itself, so a lone candidate scores 1.
                int count = 0;
                for (int j = 0; j < candidates.Count; j++)
                    if (candidates[i].CloseTo(candidates[j])) count++;
                // A strictly larger cluster replaces the best and clears any tie; an equal count
                // ties only if it is not close to the current best, so members of one cluster
                // don't tie with each other.
                if (count > best)
                {
                    best = count;
                    result = candidates[i];
                    tied = false;
                }
                else if (count == best && !result.CloseTo(candidates[i])) tied = true;
            }
            // A majority of the expected count is needed: with 3 expected, best must reach 2; an
            // empty list scores 0 and fails.
            return !tied && best >= expected / 2 + 1;
        }

        /// <summary>
        /// The heading rotates the anchor's stored forward onto the observed one. The origin is set
        /// so WorldPoint of the stored position lands on worldPosition. This lines up exactly only
        /// when the stored forward is a horizontal unit vector, as Validate requires.
        /// </summary>
        internal static CathedralFrame FromAnchor(CathedralAnchor reference,
            CathedralPoint worldPosition, CathedralPoint worldForward)
        {
            // A zero or vertical observed forward throws here.
            CathedralFrame yawFrame = new CathedralFrame(new CathedralPoint(),
                worldForward.X, worldForward.Z);
            CathedralFrame localYaw = new CathedralFrame(new CathedralPoint(),
                yawFrame.FX * reference.Forward.Z - yawFrame.FZ * reference.Forward.X,
                yawFrame.FX * reference.Forward.X + yawFrame.FZ * reference.Forward.Z);
            CathedralPoint rotated = localYaw.WorldDirection(reference.Position);
            localYaw.Origin = new CathedralPoint(
                worldPosition.X - rotated.X,
                worldPosition.Y - rotated.Y,
                worldPosition.Z - rotated.Z);
            return localYaw;
        }
    }

    internal sealed class CathedralAnchor
    {
        internal ulong Instance;
        internal uint Type, Group;
        internal string ClassName = "";
        internal CathedralPoint Position;
        internal CathedralPoint Forward;
        /// <summary>
        /// Position and forward are ignored, so anchors with the same instance, type, group and
        /// class name count as one.
        /// </summary>
        internal bool SameKind(CathedralAnchor other)
        {
            return other != null && Instance == other.Instance &&
                Type == other.Type && Group == other.Group && ClassName == other.ClassName;
        }
    }

    internal sealed class CathedralScenePoint
    {
        internal int Scene, Index, Model;
        internal CathedralPoint Table, TableForward, Coffin, CoffinForward;
    }

    internal sealed class CathedralSector
    {
        internal int Number;
        internal CathedralPoint Seed, Forward, Reference, Corner;
        internal bool HasReference, HasCorner;
        internal float Cell;
        internal CathedralPoint LayoutForward;
        internal List<CathedralPoint> Points = new List<CathedralPoint>();
    }

    internal sealed class PortableCathedralProfile
    {
        internal string Token = "";
        internal string Pose = "";
        internal List<CathedralAnchor> Anchors = new List<CathedralAnchor>();
        internal List<CathedralScenePoint> Scenes = new List<CathedralScenePoint>();
        internal List<CathedralSector> Sectors = new List<CathedralSector>();
        internal bool Main;
        internal CathedralPoint Chapel;
        internal void Validate()
        {
            if (string.IsNullOrEmpty(Token) || Token.Length > 100 || Token.IndexOf(',') >= 0 ||
                Pose == null || Pose.Length > 4096 || Anchors == null || Anchors.Count != 3 ||
                Scenes == null || Scenes.Count > 6 || Sectors == null ||
                Sectors.Count < 1 || Sectors.Count > 1024 ||
                !Chapel.Valid())
                throw new FormatException("Invalid cathedral profile header");
            // The main profile must carry the pose and all six scene points; any other profile
            // carries none.
            if (Main && (Pose.Length == 0 || Scenes.Count != 6))
                throw new FormatException("Missing chapel scene or pose");
            if (!Main && Scenes.Count != 0)
                throw new FormatException("Additional cemetery cannot replace the main chapel");
            for (int i = 0; i < Anchors.Count; i++)
            {
                CathedralAnchor a = Anchors[i];
                if (a == null || a.Instance == 0 || a.Type == 0 ||
                    string.IsNullOrEmpty(a.ClassName) || a.ClassName.Length > 512 ||
                    !a.Position.Valid() || !Direction(a.Forward))
                    throw new FormatException("Invalid cathedral anchor");
                for (int j = 0; j < i; j++)
                    if (a.SameKind(Anchors[j])) throw new FormatException("Ambiguous cathedral anchor");
            }
            // Arrays are indexed by scene number directly, leaving slot 0 unused; scene n has
            // indexes 0..n-1, each used once, so full scenes give 1+2+3 = 6 points.
            int[] pointsPerScene = new int[4];
            bool[,] used = new bool[4, 3];
            for (int i = 0; i < Scenes.Count; i++)
            {
                CathedralScenePoint s = Scenes[i];
                if (s == null || s.Scene < 1 || s.Scene > 3 || s.Index < 0 ||
                    s.Index >= s.Scene || used[s.Scene, s.Index] ||
                    s.Model < 1 || s.Model > 3 || !s.Table.Valid() || !s.Coffin.Valid() ||
                    !Direction(s.TableForward) || !Direction(s.CoffinForward))
                    throw new FormatException("Invalid chapel scene point");
                used[s.Scene, s.Index] = true;
                pointsPerScene[s.Scene]++;
            }
            // A scene is either absent or complete.
            for (int s = 1; s <= 3; s++)
                if (pointsPerScene[s] != 0 && pointsPerScene[s] != s)
                    throw new FormatException("Incomplete chapel scene");
            // Sector numbers must be positive and unique; the dictionary serves only as a set.
            Dictionary<int, bool> numbers = new Dictionary<int, bool>();
            int points = 0;
            foreach (CathedralSector s in Sectors)
            {
                if (s == null || s.Number < 1 ||
                    numbers.ContainsKey(s.Number) || !s.Seed.Valid() ||
                    !Direction(s.Forward) ||
                    !s.Reference.Valid() ||
                    !s.Corner.Valid() ||
                    !CathedralPoint.Finite(s.Cell) || s.Cell < 0.2f || s.Cell > 3f ||
                    !Direction(s.LayoutForward) ||
                    s.Points == null || s.Points.Count < 1 ||
                    s.Points.Count > 16384)
                    throw new FormatException("Invalid cemetery sector");
                numbers[s.Number] = true;
                // The 131072-point limit is checked as each sector is added, so an oversized
                // layout fails before later sectors' points are checked.
                points += s.Points.Count;
                if (points > 131072)
                    throw new FormatException("Cathedral layout too large");
                foreach (CathedralPoint p in s.Points)
                    if (!p.Valid()) throw new FormatException("Invalid burial position");
            }
        }
        /// <summary>
        /// A direction must be horizontal (|Y| below 0.001) with squared XZ length within 0.002 of
        /// 1.
        /// </summary>
        private static bool Direction(CathedralPoint p)
        {
            return p.Valid() && Math.Abs(p.Y) < 0.001f &&
                Math.Abs(p.X * p.X + p.Z * p.Z - 1f) < 0.002f;
        }
    }
}
