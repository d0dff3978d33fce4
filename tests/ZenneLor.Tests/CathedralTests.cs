/*
 * Checks a codec that turns a cathedral profile into a text tag, the frames that map saved points
 * into the world, and a cemetery index of taken grave places. The codec tests build one profile
 * and encode it, then check a round trip through a lot description, refused damaged or foreign
 * tags, refused invalid profiles and replacing the tag in a description. The frame tests check
 * local and world conversion, placing a saved anchor and choosing a frame by majority vote. The
 * capacity tests check how near a point must lie to a grave to count as taken.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Codec = ZenneLor.PortableCathedralCodec;
using static ZenneLor.Tests.Geometry;

namespace ZenneLor.Tests;

internal static class Geometry { internal static CathedralPoint P(float x, float y, float z) => new CathedralPoint(x, y, z); }

public class CathedralCodecTests
{
    /// <summary>
    /// Builds the same profile on every call, so each test gets its own copy to damage. A non-main
    /// profile has an empty pose and no scenes.
    /// </summary>
    private static PortableCathedralProfile Profile(bool main = true)
    {
        var p = new PortableCathedralProfile { Token = "tok-Я7", Main = main, Pose = main ? "CPC1|pose" : "", Chapel = P(1, 2, 3) };
        // Every anchor gets its own instance and class name, so no two anchors are of the same
        // kind.
        for (int i = 0; i < 3; i++)
            p.Anchors.Add(new CathedralAnchor { Instance = 100UL + (ulong)i, Type = 7, Group = 2, ClassName = "Anchor" + i,
                Position = P(i, 0.5f, -i), Forward = i == 1 ? P(0.6f, 0, 0.8f) : P(0, 0, 1) });
        // Scene s gets s points, so a main profile has 1 + 2 + 3 = 6 scenes, the count the
        // round-trip test expects.
        for (int s = 1; main && s <= 3; s++)
            for (int k = 0; k < s; k++)
                p.Scenes.Add(new CathedralScenePoint { Scene = s, Index = k, Model = k + 1, Table = P(s, 0, k),
                    TableForward = P(1, 0, 0), Coffin = P(s, 1, k), CoffinForward = P(0, 0, -1) });
        var sec = new CathedralSector { Number = 3, Seed = P(4, 0, 4), Forward = P(0, 0, 1), HasCorner = true,
            Corner = P(9, 0, 9), Cell = 1.5f, LayoutForward = P(1, 0, 0) };
        // The fixed seed makes the random points the same on every run.
        var rnd = new Random(3); // random points give long literal runs, equal ones long matches
        for (int i = 0; i < 200; i++) sec.Points.Add(i < 100 ? P(rnd.Next(-9999, 9999) / 7f, rnd.Next(1, 999) / 3f, rnd.Next(-9999, 9999) / 9f) : P(2, 0, 2.5f));
        p.Sectors.Add(sec);
        return p;
    }

    /// <summary>
    /// Strips the prefix and the closing bracket, leaving the Base64 body as bytes.
    /// </summary>
    private static byte[] Covered(string tag) => Convert.FromBase64String(tag.Substring(7, tag.Length - 8));
    private static string Tag(byte[] covered) => Codec.Prefix + Convert.ToBase64String(covered) + "]";

    [Fact]
    public void EncodeThenDecodeGivesBackTheProfile()
    {
        var p = Profile();
        string tag = Codec.Encode(p);
        // In the covered bytes, byte 0 marks the packing: 1 for packed, 0 for unpacked.
        Assert.Equal(1, Covered(tag)[0]); // packed, as it is smaller
        // The tag sits inside other text, so decoding must find it there.
        var back = Codec.Decode("My lot\n" + tag + " tail");
        // Re-encoding the decoded profile must give the very same tag.
        Assert.Equal(tag, Codec.Encode(back));
        Assert.Equal((p.Token, p.Pose, 6), (back.Token, back.Pose, back.Scenes.Count));
        // Point 99 is the last random one, so its Y checks that float values come back unchanged.
        Assert.Equal(p.Sectors[0].Points[99].Y, back.Sectors[0].Points[99].Y);
    }

    [Theory]
    [InlineData(0)] // checksum does not match the content
    [InlineData(1)] // a character outside Base64
    [InlineData(2)] // a character lost
    [InlineData(3)] // closing bracket lost
    [InlineData(4)] // two tags in one description
    public void DamagedTagIsRefused(int damage)
    {
        string tag = Codec.Encode(Profile()), body = tag.Substring(7, tag.Length - 8);
        int mid = body.Length / 2;
        var covered = Covered(tag);
        // The covered bytes are laid out as the flag byte, four length bytes and four checksum
        // bytes. Byte 5 is therefore the first checksum byte, and flipping it leaves a checksum
        // that does not match the content.
        covered[5] ^= 1;
        string bad = damage == 0 ? Tag(covered) : damage == 1 ? Codec.Prefix + body.Remove(mid, 1).Insert(mid, "*") + "]"
            : damage == 2 ? Codec.Prefix + body.Remove(mid, 1) + "]" : damage == 3 ? tag.TrimEnd(']') : tag + tag;
        Assert.Throws<FormatException>(() => Codec.Decode(bad));
    }

    [Fact]
    public void ForeignTagIsRefused()
    {
        // The bytes are stored unpacked behind a correct checksum, so only the unknown magic can
        // cause the refusal.
        var raw = BitConverter.GetBytes(0x32484341u); // another magic, stored unpacked with a valid FNV-1a checksum
        uint h = 2166136261u;
        foreach (byte b in raw) h = (h ^ b) * 16777619u;
        var covered = new List<byte> { 0 };
        covered.AddRange(BitConverter.GetBytes(raw.Length)); covered.AddRange(BitConverter.GetBytes(h)); covered.AddRange(raw);
        Assert.Contains("Unsupported", Assert.Throws<FormatException>(() => Codec.Decode(Tag(covered.ToArray()))).Message);
        // A tag under another prefix is refused as well.
        Assert.Throws<FormatException>(() => Codec.Decode("[ALCH2:QUJD]"));
    }

    [Theory]
    [InlineData(0)] // main chapel without the coffin pose
    [InlineData(1)] // additional cemetery carrying chapel scenes
    [InlineData(2)] // two anchors of the same kind
    [InlineData(3)] // two sectors with one number
    [InlineData(4)] // grave cell below 0.2 m
    [InlineData(5)] // comma in the token
    public void InvalidProfileIsNotEncoded(int fault)
    {
        var p = Profile();
        switch (fault)
        {
            case 0: p.Pose = ""; break;
            case 1: p.Main = false; break;
            // Copying both the instance and the class name makes anchor 2 the same kind as anchor
            // 0.
            case 2: p.Anchors[2].Instance = p.Anchors[0].Instance; p.Anchors[2].ClassName = p.Anchors[0].ClassName; break;
            // Adding the same sector object twice gives two sectors with number 3.
            case 3: p.Sectors.Add(p.Sectors[0]); break;
            case 4: p.Sectors[0].Cell = 0.1f; break;
            default: p.Token = "a,b"; break;
        }
        Assert.Throws<FormatException>(() => Codec.Encode(p));
    }

    [Fact]
    public void WithProfileReplacesTheOneTagAndRefusesADamagedOne()
    {
        string tag = Codec.Encode(Profile(false));
        // Trailing spaces are trimmed, and the tag goes on a new line at the end.
        Assert.Equal("My lot\n" + tag, Codec.WithProfile("My lot  ", tag));
        // An existing tag is cut out and the new tag is appended.
        Assert.Equal("A\n tail\n" + tag, Codec.WithProfile("A\n[ALCH1:xyz] tail", tag));
        Assert.Throws<FormatException>(() => Codec.WithProfile("A [ALCH1:xyz", tag));
        Assert.Throws<FormatException>(() => Codec.WithProfile("[ALCH1:a] [ALCH1:b]", tag));
    }
}

public class CathedralFrameTests
{
    private static CathedralFrame F(float x, float fx = 0, float fz = 1) => new CathedralFrame(P(x, 0, 0), fx, fz);
    private static void Near(CathedralPoint e, CathedralPoint a)
    {
        Assert.True(Math.Abs(e.X - a.X) + Math.Abs(e.Y - a.Y) + Math.Abs(e.Z - a.Z) < 1e-4, $"expected ({e.X},{e.Y},{e.Z}) got ({a.X},{a.Y},{a.Z})");
    }

    [Fact]
    public void LocalAndWorldPointsAreInverse()
    {
        // Local Z runs along the forward direction. With forward (0, 1), world (11, 0, 23) lies 1
        // across and 3 ahead of the origin (10, 0, 20).
        Near(P(1, 0, 3), new CathedralFrame(P(10, 0, 20), 0, 1).LocalPoint(P(11, 0, 23)));
        Near(P(0, 0, 1), new CathedralFrame(P(10, 0, 20), 1, 0).LocalPoint(P(11, 0, 20)));
        var g = new CathedralFrame(P(10, 1, 20), 3, 4); // forward gets normalised
        Near(P(-4, 2.5f, 7), g.WorldPoint(g.LocalPoint(P(-4, 2.5f, 7))));
        Assert.Throws<FormatException>(() => new CathedralFrame(P(0, 0, 0), 0, 0));
    }

    [Fact]
    public void FromAnchorPutsTheSavedAnchorOnItsWorldPlace()
    {
        var a = new CathedralAnchor { Position = P(2, 0.5f, -1), Forward = P(0.6f, 0, 0.8f) };
        // The frame is chosen so that the saved anchor position lands on (30, 1, 40), and its
        // saved forward turns to face the given world forward.
        var f = CathedralFrame.FromAnchor(a, P(30, 1, 40), P(0.6f, 0, -0.8f));
        Near(P(30, 1, 40), f.WorldPoint(a.Position));
        Near(P(0.6f, 0, -0.8f), f.WorldDirection(a.Forward));
    }

    [Fact]
    public void TryChoosePicksTheMajorityCluster()
    {
        // Two of the three votes agree in place and direction, and two of three anchors is a
        // majority.
        var votes = new List<CathedralFrame> { F(0, 1, 0), F(0), F(0.01f) }; // first: same place, other direction
        Assert.True(CathedralFrame.TryChoose(votes, 3, out CathedralFrame chosen));
        Assert.True(chosen.Origin.X < 0.02f && chosen.FZ > 0.99f);
    }

    [Theory]
    [InlineData(false)] // two separate clusters of equal size
    [InlineData(true)]  // the largest cluster is no majority of the anchors
    public void TryChooseRefusesWithoutAClearMajority(bool few)
    {
        // With few set, 2 votes out of 4 anchors are not a majority. Otherwise the votes form two
        // clusters of two each, and neither cluster wins.
        var votes = few ? new List<CathedralFrame> { F(0), F(0.01f) } : new List<CathedralFrame> { F(0), F(0.01f), F(5), F(5.01f) };
        Assert.False(CathedralFrame.TryChoose(votes, few ? 4 : 3, out CathedralFrame _));
    }
}

public class CemeteryCapacityTests
{

    [Fact]
    public void PlaceIsTakenWithinFourFifthsOfACellInXZ()
    {
        // With a 1 m cell, a place counts as taken within 0.8 m of a grave.
        var index = new CemeteryCapacityIndex(new List<CathedralPoint> { P(0, 0, 0), P(10, 0, -10) }, 1f);
        Assert.True(index.Occupied(P(0.5f, 9, 0.5f)));  // Y ignored
        Assert.False(index.Occupied(P(0.6f, 0, 0.6f))); // 0.85 m away
        // The point is about 0.76 m from the origin grave, inside the 0.8 m limit.
        Assert.True(index.Occupied(P(-0.7f, 0, 0.3f))); // neighbouring grid bucket
        Assert.True(index.Occupied(P(10.3f, 0, -10.6f)) && !index.Occupied(P(5, 0, -5)));
    }

    [Fact]
    public void SmallCellsStillKeep35Centimetres()
    {
        // A 0.2 m cell would give a limit of only 0.16 m, but the test expects 0.35 m to hold: 0.3
        // m is taken and 0.36 m is free.
        var index = new CemeteryCapacityIndex(new List<CathedralPoint> { P(0, 0, 0) }, 0.2f);
        Assert.True(index.Occupied(P(0.3f, 0, 0)) && !index.Occupied(P(0.36f, 0, 0)));
    }
}
