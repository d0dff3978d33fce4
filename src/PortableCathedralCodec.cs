/*
 * Turns a PortableCathedralProfile into a "[ALCH1:...]" text tag that can sit inside a description
 * string, and parses it back. Encode validates the profile and writes its fields in a fixed binary
 * order. It then compresses the bytes with a small LZ scheme when that is shorter, adds a 9-byte
 * header (method, raw length, FNV-1a checksum), and base64-encodes the result. Decode reverses
 * each step with bounds checks and throws FormatException on any inconsistency. WithProfile swaps
 * an existing tag for a new one or appends it. Encode and Decode must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenneLor
{
    internal static class PortableCathedralCodec
    {
        internal const string Prefix = "[ALCH1:";
        /// <summary>
        /// MaxRaw limits the uncompressed binary size in both directions. MaxTag limits only the
        /// base64 text accepted by UnB64.
        /// </summary>
        internal const int MaxRaw = 2 * 1024 * 1024;
        internal const int MaxTag = 3 * 1024 * 1024;
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        /// <summary>
        /// Written as the first value of the raw payload. Decode rejects any payload that starts
        /// with a different value.
        /// </summary>
        private const uint Magic = 0x31484341u;

        /// <summary>
        /// Checks only that the prefix is present, not that a closing bracket follows or that the
        /// data inside is valid.
        /// </summary>
        internal static bool HasTag(string s)
        {
            return s != null && s.IndexOf(Prefix, StringComparison.Ordinal) >= 0;
        }

        private static string B64(byte[] data)
        {
            // Each group of 3 bytes becomes 4 characters, rounded up. For example, 10 bytes give
            // 16 characters.
            StringBuilder b = new StringBuilder((data.Length + 2) / 3 * 4);
            for (int i = 0; i < data.Length; i += 3)
            {
                // Missing trailing bytes are treated as zero, and their output characters are
                // replaced by '='. For example, the single byte 0x4D encodes as "TQ==".
                int n = data.Length - i;
                int a = data[i];
                int c = n > 1 ? data[i + 1] : 0;
                int d = n > 2 ? data[i + 2] : 0;
                b.Append(Alphabet[a >> 2]).Append(Alphabet[((a & 3) << 4) | (c >> 4)])
                    .Append(n > 1 ? Alphabet[((c & 15) << 2) | (d >> 6)] : '=')
                    .Append(n > 2 ? Alphabet[d & 63] : '=');
            }
            return b.ToString();
        }

        private static byte[] UnB64(string text)
        {
            if (text.Length < 4 || text.Length > MaxTag || text.Length % 4 != 0)
                throw new FormatException("Invalid cathedral tag length");
            // Counts the trailing '=' characters (0 to 2) to size the output exactly. For example,
            // "TQ==" gives 4/4*3-2 = 1 byte.
            int pad = text[text.Length - 1] == '=' ? 1 : 0;
            if (text[text.Length - 2] == '=') pad++;
            byte[] bytes = new byte[text.Length / 4 * 3 - pad];
            int o = 0;
            for (int i = 0; i < text.Length; i += 4)
            {
                int a = Alphabet.IndexOf(text[i]);
                int bcode = Alphabet.IndexOf(text[i + 1]);
                bool c3 = text[i + 2] == '=';
                bool c4 = text[i + 3] == '=';
                int c = c3 ? 0 : Alphabet.IndexOf(text[i + 2]);
                int d = c4 ? 0 : Alphabet.IndexOf(text[i + 3]);
                // Rejects characters outside the alphabet, a third '=' without a fourth, padding
                // anywhere but the last quad, and nonzero leftover bits in a padded quad, so
                // non-canonical text fails.
                if (a < 0 || bcode < 0 || c < 0 || d < 0 || (c3 && !c4) || ((c3 || c4) && i + 4 != text.Length) ||
                    (c3 && (bcode & 15) != 0) || (c4 && !c3 && (c & 3) != 0))
                    throw new FormatException("Invalid cathedral tag data");
                bytes[o++] = (byte)((a << 2) | (bcode >> 4));
                if (!c3) bytes[o++] = (byte)((bcode << 4) | (c >> 2));
                if (!c4) bytes[o++] = (byte)((c << 6) | d);
            }
            return bytes;
        }

        private static uint Checksum(byte[] data)
        {
            // 32-bit FNV-1a, computed over the uncompressed bytes.
            uint h = 2166136261u;
            foreach (byte b in data) h = (h ^ b) * 16777619u;
            return h;
        }

        private static int Hash(byte[] data, int i)
        {
            // Folds the 3 bytes at i into 16 bits for the match table. The caller must ensure i+2
            // is within the data.
            return (((data[i] * 251) + data[i + 1]) * 251 + data[i + 2]) & 65535;
        }

        /// <summary>
        /// Output format: a control byte below 128 is followed by code+1 literal bytes (1 to 128).
        /// A control byte of 128 or more means copy (code&amp;127)+3 bytes from a 16-bit
        /// little-endian offset back. The table holds the last position seen for each 3-byte hash,
        /// so a candidate is only a guess and is checked byte by byte.
        /// </summary>
        private static byte[] Pack(byte[] data)
        {
            int[] table = new int[65536];
            for (int i = 0; i < table.Length; i++) table[i] = -1;
            MemoryStream o = new MemoryStream();
            int pos = 0, lit = 0;
            while (pos < data.Length)
            {
                int prev = -1;
                int length = 0;
                if (pos + 2 < data.Length)
                {
                    prev = table[Hash(data, pos)];
                    // The offset must fit the 2-byte field, so matches reach at most 65535 bytes
                    // back.
                    if (prev >= 0 && pos - prev <= 65535)
                    {
                        // 130 is 127+3, the longest match one control byte can encode. The match
                        // may run past pos, overlapping itself.
                        int max = Math.Min(130, data.Length - pos);
                        while (length < max && data[prev + length] == data[pos + length]) length++;
                    }
                }
                // A match costs 3 bytes, so lengths below 4 are cheaper as literals.
                if (length >= 4)
                {
                    // Pending literals are written before the match. The count byte stores
                    // length-1, and the flush at 128 keeps the run within range.
                    if (pos > lit) { o.WriteByte((byte)(pos - lit - 1)); o.Write(data, lit, pos - lit); }
                    o.WriteByte((byte)(0x80 | (length - 3)));
                    int offset = pos - prev;
                    o.WriteByte((byte)offset); o.WriteByte((byte)(offset >> 8));
                    // Indexes every position the match covers so later data can refer back into
                    // it. It stops where fewer than 3 bytes remain to hash.
                    for (int i = 0; i < length && pos + i + 2 < data.Length; i++) table[Hash(data, pos + i)] = pos + i;
                    pos += length; lit = pos;
                }
                else
                {
                    if (pos + 2 < data.Length) table[Hash(data, pos)] = pos;
                    pos++;
                    // Flushes a literal run at 128 bytes, the most one control byte can describe.
                    if (pos - lit == 128) { o.WriteByte(127); o.Write(data, lit, 128); lit = pos; }
                }
            }
            // Writes any literals left after the last match.
            if (pos > lit) { o.WriteByte((byte)(pos - lit - 1)); o.Write(data, lit, pos - lit); }
            byte[] result = o.ToArray(); o.Dispose(); return result;
        }

        /// <summary>
        /// size comes from the envelope header. Every step checks its bounds before writing, so
        /// malformed input throws rather than overrunning the output.
        /// </summary>
        private static byte[] Unpack(byte[] data, int size)
        {
            if (size < 1 || size > MaxRaw) throw new FormatException("Invalid unpacked size");
            byte[] o = new byte[size];
            int pos = 0, len = 0;
            while (pos < data.Length)
            {
                int code = data[pos++];
                if (code < 128)
                {
                    int n = code + 1;
                    if (pos + n > data.Length || len + n > size) throw new FormatException("Truncated literals");
                    Array.Copy(data, pos, o, len, n); pos += n; len += n;
                }
                else
                {
                    if (pos + 2 > data.Length) throw new FormatException("Truncated match");
                    int offset = data[pos] | (data[pos + 1] << 8);
                    int n = (code & 127) + 3; pos += 2;
                    // The offset must point inside bytes already produced.
                    if (offset < 1 || offset > len || len + n > size) throw new FormatException("Invalid match");
                    // Copying one byte at a time lets an offset smaller than n repeat recent
                    // output. For example, offset 1 with n 5 writes the last byte five times.
                    for (int i = 0; i < n; i++) { o[len] = o[len - offset]; len++; }
                }
            }
            // The stream must fill the output exactly, so short data also fails.
            if (len != size) throw new FormatException("Unpacked size mismatch");
            return o;
        }

        /// <summary>
        /// Writes a ushort byte count and then the UTF-8 bytes. The limit counts bytes, not
        /// characters, and a null string is written as empty, so it reads back as "".
        /// </summary>
        private static void Text(BinaryWriter w, string s, int max)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            if (b.Length > max) throw new FormatException("String too long");
            w.Write((ushort)b.Length); w.Write(b);
        }
        private static string Text(BinaryReader r, int max)
        {
            int n = r.ReadUInt16();
            if (n > max) throw new FormatException("String too long");
            byte[] b = r.ReadBytes(n);
            // ReadBytes returns fewer bytes at the end of the stream, so a short read counts as
            // truncation.
            if (b.Length != n) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(b);
        }
        private static void Point(BinaryWriter w, CathedralPoint p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
        private static CathedralPoint Point(BinaryReader r) { return new CathedralPoint(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static int Count(BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n > max) throw new FormatException("Invalid record count"); return n; }

        /// <summary>
        /// The write order here must match the read order in Decode. Decode caps anchors at 3,
        /// scenes at 6, sectors at 1024, and points at 16K per sector and 128K overall.
        /// </summary>
        internal static string Encode(PortableCathedralProfile p)
        {
            p.Validate();
            MemoryStream m = new MemoryStream(); BinaryWriter w = new BinaryWriter(m);
            w.Write(Magic); Text(w, p.Token, 200); w.Write(p.Main); Text(w, p.Pose, 8192); Point(w, p.Chapel);
            w.Write(p.Anchors.Count);
            foreach (CathedralAnchor a in p.Anchors) { w.Write(a.Instance); w.Write(a.Type); w.Write(a.Group); Text(w, a.ClassName, 1024); Point(w, a.Position); Point(w, a.Forward); }
            w.Write(p.Scenes.Count);
            foreach (CathedralScenePoint s in p.Scenes) { w.Write(s.Scene); w.Write(s.Index); w.Write(s.Model); Point(w, s.Table); Point(w, s.TableForward); Point(w, s.Coffin); Point(w, s.CoffinForward); }
            w.Write(p.Sectors.Count);
            foreach (CathedralSector s in p.Sectors)
            {
                w.Write(s.Number); Point(w, s.Seed); Point(w, s.Forward); w.Write(s.HasReference); Point(w, s.Reference); w.Write(s.HasCorner); Point(w, s.Corner);
                w.Write(s.Cell); Point(w, s.LayoutForward);
                w.Write(s.Points.Count);
                foreach (CathedralPoint q in s.Points) Point(w, q);
            }
            w.Flush(); byte[] raw = m.ToArray(); w.Close();
            // Checked on the raw size so that Decode's size limit accepts whatever Encode
            // produces.
            if (raw.Length > MaxRaw) throw new FormatException("Cathedral profile too large");
            // The packed form is used only when it is strictly smaller, and the method byte
            // records the choice.
            byte[] packed = Pack(raw); bool compress = packed.Length < raw.Length;
            MemoryStream h = new MemoryStream(); w = new BinaryWriter(h);
            // The header is the method byte, the raw length as an int32, and the checksum of the
            // uncompressed bytes, 9 bytes in all, followed by the payload. Because the checksum
            // covers the raw bytes, it also verifies decompression.
            w.Write((byte)(compress ? 1 : 0)); w.Write(raw.Length); w.Write(Checksum(raw)); w.Write(compress ? packed : raw);
            w.Flush(); byte[] envelope = h.ToArray(); w.Close();
            // The base64 alphabet contains no ']', so the first ']' after the prefix ends the tag.
            return Prefix + B64(envelope) + "]";
        }

        internal static PortableCathedralProfile Decode(string description)
        {
            if (description == null) throw new FormatException("No cathedral profile");
            int start = description.IndexOf(Prefix, StringComparison.Ordinal);
            if (start < 0) throw new FormatException("No cathedral profile");
            int end = description.IndexOf(']', start + Prefix.Length);
            // A second prefix anywhere after the first makes the text ambiguous, and it is
            // rejected instead of picking one.
            if (end < 0 || description.IndexOf(Prefix, start + Prefix.Length, StringComparison.Ordinal) >= 0)
                throw new FormatException("Ambiguous or truncated cathedral profile");
            byte[] envelope = UnB64(description.Substring(start + Prefix.Length, end - start - Prefix.Length));
            if (envelope.Length < 9) throw new FormatException("Truncated cathedral header");
            BinaryReader h = new BinaryReader(new MemoryStream(envelope));
            int method = h.ReadByte(); int size = h.ReadInt32(); uint checksum = h.ReadUInt32();
            // Only method 0 (stored) and method 1 (packed) exist.
            if (size < 1 || size > MaxRaw || method > 1) throw new FormatException("Invalid cathedral header");
            byte[] payload = h.ReadBytes(envelope.Length - 9); h.Close();
            byte[] raw = method == 1 ? Unpack(payload, size) : payload;
            // For method 0 this also checks that the payload length matches the header size.
            if (raw.Length != size || Checksum(raw) != checksum) throw new FormatException("Cathedral checksum mismatch");
            BinaryReader r = new BinaryReader(new MemoryStream(raw));
            if (r.ReadUInt32() != Magic) throw new FormatException("Unsupported cathedral profile");
            PortableCathedralProfile p = new PortableCathedralProfile();
            p.Token = Text(r, 200); p.Main = r.ReadBoolean(); p.Pose = Text(r, 8192); p.Chapel = Point(r);
            // This cap is enforced before any anchor is read.
            int n = Count(r, 3);
            for (int i = 0; i < n; i++)
            {
                CathedralAnchor a = new CathedralAnchor();
                a.Instance = r.ReadUInt64(); a.Type = r.ReadUInt32(); a.Group = r.ReadUInt32(); a.ClassName = Text(r, 1024);
                a.Position = Point(r); a.Forward = Point(r); p.Anchors.Add(a);
            }
            n = Count(r, 6);
            for (int i = 0; i < n; i++)
            {
                CathedralScenePoint s = new CathedralScenePoint();
                s.Scene = r.ReadInt32(); s.Index = r.ReadInt32(); s.Model = r.ReadInt32();
                s.Table = Point(r); s.TableForward = Point(r); s.Coffin = Point(r); s.CoffinForward = Point(r);
                p.Scenes.Add(s);
            }
            n = Count(r, 1024);
            int total = 0;
            for (int i = 0; i < n; i++)
            {
                CathedralSector s = new CathedralSector();
                s.Number = r.ReadInt32(); s.Seed = Point(r); s.Forward = Point(r); s.HasReference = r.ReadBoolean(); s.Reference = Point(r);
                s.HasCorner = r.ReadBoolean(); s.Corner = Point(r); s.Cell = r.ReadSingle(); s.LayoutForward = Point(r);
                // The running total is checked before the points are read, so a large count throws
                // early.
                int count = Count(r, 16 * 1024); total += count; if (total > 128 * 1024) throw new FormatException("Too many burial positions");
                for (int j = 0; j < count; j++) s.Points.Add(Point(r));
                p.Sectors.Add(s);
            }
            // Extra bytes after the last sector are rejected.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new FormatException("Trailing cathedral data");
            // Validate runs again, so a decoded profile passes the same check as one being
            // encoded.
            r.Close(); p.Validate(); return p;
        }

        /// <summary>
        /// Removes an existing tag (the prefix through the first ']'), trims trailing whitespace,
        /// and appends a newline and the new tag. For example, "Notes [ALCH1:xx]" becomes "Notes\n"
        /// + tag. A damaged tag or more than one tag throws, rather than leaving two tags behind.
        /// </summary>
        internal static string WithProfile(string description, string tag)
        {
            string text = description ?? "";
            int s = text.IndexOf(Prefix, StringComparison.Ordinal);
            if (s >= 0)
            {
                int e = text.IndexOf(']', s + Prefix.Length);
                if (e < 0 || text.IndexOf(Prefix, s + Prefix.Length, StringComparison.Ordinal) >= 0)
                    throw new FormatException("Damaged existing cathedral profile");
                text = text.Remove(s, e - s + 1);
            }
            return text.TrimEnd() + "\n" + tag;
        }
    }
}
