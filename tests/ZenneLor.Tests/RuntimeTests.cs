using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Talsavel.Performance;
using Xunit;
using T = Talsavel.Performance.AfterlifeCallbackTiming;
using H = ZenneLor.AfterlifeRuntimeHelpers;

namespace ZenneLor.Tests;
public class RuntimeHelperTests
{
    [Fact]
    public void NativeTextBufferEscapesAllButPrintableAsciiAndEndsWithNul()
    {
        Assert.Equal("ok\r\n\t\0", new string(H.NativeTextBuffer("ok\r\n\t")));
        Assert.Equal("a\\u042F\\u0007\0", new string(H.NativeTextBuffer("aЯ\a")));
        Assert.Equal("\0", new string(H.NativeTextBuffer(null)));
    }

    [Fact]
    public void InteractionSnapshotListsEachInteractionOnceCurrentFirst()
    {
        string a = new string('x', 1), b = new string('x', 1), c = "c", t = "t"; // a and b equal but distinct
        var r = H.InteractionSnapshot(new[] { a, b, null }, new[] { b }, c, t);
        Assert.Equal(new[] { c, t, b, a }, r);
        Assert.Same(b, r[2]);
    }
}

public static class FakeMicrofreezeProfiler
{
    public static string Last; public static long Ended;
    public static long Begin(string owner, string phase) { Last = owner + "/" + phase; return 4242; }
    public static void End(long token) { Ended = token; }
}

public class ProfileClientTests
{
    [Fact]
    public void ProfilerLoadedLaterIsFoundAtTheNextProbeAndCallsAreForwarded()
    {
        Assert.Equal(0L, ProfileClient.Begin("Afterlife", "X")); // no profiler loaded
        EmitProfiler();
        Assert.Equal(0L, ProfileClient.Begin("Afterlife", "X")); // no new probe within 10 s
        typeof(ProfileClient).GetField("sNextProbe", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
        Assert.Equal(4242L, ProfileClient.Begin("Afterlife", "Y"));
        Assert.Equal("Afterlife/Y", FakeMicrofreezeProfiler.Last);
        ProfileClient.End(4242);
        Assert.Equal(4242L, FakeMicrofreezeProfiler.Ended);
    }

    private static void EmitProfiler()
    {
        var tb = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("FakeLagGuardian"), AssemblyBuilderAccess.Run).DefineDynamicModule("m")
            .DefineType("Talsavel.LagGuardian.MicrofreezeProfiler", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        foreach (string name in new[] { "Begin", "End" }) // BeginScope/EndScope forward to FakeMicrofreezeProfiler
        {
            MethodInfo target = typeof(FakeMicrofreezeProfiler).GetMethod(name);
            Type[] args = Array.ConvertAll(target.GetParameters(), a => a.ParameterType);
            var il = tb.DefineMethod(name + "Scope", MethodAttributes.Public | MethodAttributes.Static, target.ReturnType, args).GetILGenerator();
            for (short i = 0; i < args.Length; i++) il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, target);
            il.Emit(OpCodes.Ret);
        }
        tb.CreateType();
    }
}

public class CallbackTimingTests
{
    private static void Set(string field, long value) => typeof(T).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    [Fact]
    public void TokensCarryTheSlotAndAtMost64SpansAreOpen()
    {
        T.Reset(false);
        Assert.Equal(0L, T.Begin("A"));
        T.Reset(true);
        var open = new List<long>();
        for (int i = 0; i < 64; i++) open.Add(T.Begin("A"));
        Assert.Equal((64L, 63L), (open[0] & 0x7F, open[1] & 0x7F)); // slot 63 stored as 64, then slot 62
        Assert.Equal((open[0] >> 7) + 1, open[1] >> 7);
        Assert.Equal(0L, T.Begin("A"));
        T.End(open[5]); T.End(open[5]); // a repeated End is ignored
        long again = T.Begin("A");
        Assert.True((open[5] & 0x7F) == (again & 0x7F) && again != open[5]);
        Assert.Equal(0L, T.Begin("A"));
    }

    [Fact]
    public void AtMost64PhasesAreTracked()
    {
        T.Reset(true);
        for (int i = 0; i < 64; i++) T.End(T.Begin("P" + i));
        Assert.Equal(0L, T.Begin("P64"));
        Assert.NotEqual(0L, T.Begin("P3"));
    }

    [Fact]
    public void DrainReportsOnePhasePerLineThenWaitsForTheNextCycle()
    {
        T.Reset(true);
        T.End(T.Begin("A"));
        long t = T.Begin("A");
        System.Threading.Thread.Sleep(2);
        T.End(t);
        T.Begin("B"); // still open: no call counted
        var lines = new List<string>();
        T.Drain(lines.Add);
        Assert.Empty(lines); // first report one minute after the first Drain
        Set("sNextReport", 1L);
        T.Drain(lines.Add);
        T.Drain(lines.Add); // lines at least 1 s apart
        Assert.Single(lines);
        Assert.Matches(@"^PERF CALLBACK version=0\.1\.93 phase=A calls=2 totalElapsedMs=\d+\.\d{3} maxElapsedMs=\d+\.\d{3} "
            + @"maxEndUtc=\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z invalidClock=0 elapsedIsNotCpu=1 nestedOrYieldedSpansMayOverlap=1$", lines[0]);
        Set("sNextLine", 0L);
        T.Drain(lines.Add);
        Assert.Contains("phase=B calls=0 totalElapsedMs=0.000 maxElapsedMs=0.000 maxEndUtc=none ", lines[1]);
        Set("sNextLine", 0L);
        T.Drain(lines.Add); // cycle done: next one in a minute
        Assert.Equal(2, lines.Count);
    }
}
