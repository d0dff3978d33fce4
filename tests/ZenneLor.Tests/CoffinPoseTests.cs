using System;
using System.Collections.Generic;
using Xunit;
using Pose = ZenneLor.CoffinPoseProfile;
using Groups = ZenneLor.CoffinPoseGroups;

namespace ZenneLor.Tests;
public class CoffinPoseProfileTests
{
    private const string Head = "CPC1|32FF681FCE7FAAF9|";

    [Fact]
    public void SerializedProfileReadsBackAfterMovesAndTurns()
    {
        var p = Pose.Default();
        p.TurnStep = 7.5; p.MoveStep = 0.05;
        Assert.True(p.Move(1, 1) && p.Rotate(0, 1) && p.Rotate(2, -1));
        Assert.True(Pose.TryRead(p.Serialize(), out Pose back));
        for (int i = 0; i < 12; i++) Assert.Equal(p.Values[i], back.Values[i], 12);
        Assert.Equal((0.05, 7.5), (back.MoveStep, back.TurnStep));
    }

    [Fact]
    public void AuthorTextReadsAsTheDefaultAndOwnNumberFormsAreAccepted()
    {
        Assert.True(Pose.TryRead(Pose.AuthorProfile, out Pose a));
        Assert.Equal(Pose.Default().Values, a.Values);
        Assert.True(Pose.TryRead(Head + "+1.5|0|-2E-1|1|0|0|0|1|0|0|0|1|5E-2|90", out Pose b));
        Assert.Equal(new[] { 1.5, 0, -0.2 }, new[] { b.Values[0], b.Values[1], b.Values[2] });
        Assert.Equal(0.05, b.MoveStep, 15);
    }

    [Theory]
    [InlineData("CPC2|32FF681FCE7FAAF9|0|0|0|1|0|0|0|1|0|0|0|1|0.01|1")] // another format
    [InlineData(Head + "0|0|0|1|0|0|0|1|0|0|0|1|0.01|1|0")]           // extra field
    [InlineData(Head + "0|0|0|1|0|0|0|1|0|0|0|1|1e|1")]               // malformed number
    [InlineData(Head + "0|0|0|1|0|0|0|1|0|0|0|-1|0.01|1")]            // mirrored axes
    public void TryReadRefuses(string text)
    {
        Assert.False(Pose.TryRead(text, out Pose p));
        Assert.Null(p);
    }

    [Fact]
    public void MoveRefusesBadInputAndLeaving20Metres()
    {
        var p = Pose.Default();
        Assert.False(p.Move(3, 1) || p.Move(0, 2) || p.Rotate(-1, 1));
        Assert.True(p.Move(0, -1));
        Assert.Equal(-0.01, p.Values[0], 12);
        p.Values[2] = 19.995;
        Assert.False(p.Move(2, 1));
        Assert.Equal(19.995, p.Values[2]);
    }

    [Fact]
    public void FourQuarterTurnsAboutAnyAxisReturnToTheStart()
    {
        for (int axis = 0; axis < 3; axis++)
        {
            var p = Pose.Default();
            p.TurnStep = 90;
            double[] start = (double[])p.Values.Clone();
            Assert.True(p.Rotate(axis, 1) && p.IsValid());
            double moved = 0;
            for (int i = 3; i < 12; i++) moved = Math.Max(moved, Math.Abs(start[i] - p.Values[i]));
            Assert.True(moved > 0.5);
            for (int i = 0; i < 3; i++) p.Rotate(axis, 1);
            for (int i = 0; i < 12; i++) Assert.Equal(start[i], p.Values[i], 9);
        }
    }
}

public class CoffinPoseGroupTests
{
    [Fact]
    public void ResolvePrefersTheSavedThenTheAuthorThenTheFallback()
    {
        var records = new Dictionary<string, string>();
        var mine = Pose.Default();
        mine.Move(1, 1);
        Assert.True(Groups.Save(records, "adult-male", mine));
        Assert.Equal(0.01, Groups.Resolve(records, "adult-male", null).Values[1], 12);
        records["adult-female"] = "garbage";
        Assert.Equal(0.09999847412109375, Groups.Resolve(records, "adult-female", null).Values[1]);
        var fallback = Pose.Default();
        fallback.MoveStep = 0.2;
        var r = Groups.Resolve(records, "", fallback);
        Assert.NotSame(fallback, r); // a copy, not the caller's object
        Assert.Equal(0.2, r.MoveStep);
        Assert.Equal(Pose.Default().Values, Groups.Resolve(null, "pet", null).Values);
    }

    [Fact]
    public void SaveRefusesUnknownGroupsAndInvalidProfiles()
    {
        var records = new Dictionary<string, string>();
        var bad = Pose.Default();
        bad.Values[3] = 2;
        Assert.False(Groups.Save(records, "pet", Pose.Default()) || Groups.Save(records, "teen-male", bad)
            || Groups.Save(null, "teen-male", Pose.Default()));
        Assert.Empty(records);
    }
}
