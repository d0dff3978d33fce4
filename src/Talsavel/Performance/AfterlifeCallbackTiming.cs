/*
 * Measures the wall-clock time of named callback phases and reports per-phase totals through a
 * caller-supplied writer. Begin claims one of 64 active slots and returns a token that encodes a
 * serial number and the slot. End uses that token to free the slot and adds the elapsed ticks to
 * the phase's call count, total and maximum. Drain is meant to be polled: it reports one phase per
 * line, at most one line per second. All state is static, and nothing is recorded until Reset runs
 * with enabled true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.SimIFace;

namespace Talsavel.Performance
{
    internal static class AfterlifeCallbackTiming
    {
        private const int MaxPhases=64;
        private const int MaxActive=64;

        internal delegate void Writer(string line);

        /// <summary>
        /// Accumulated statistics for one name; MaxAt is the UTC tick at which the longest span
        /// ended, and it stays 0 until a span is recorded.
        /// </summary>
        private sealed class Phase
        {
            internal string Name;
            internal long Calls;
            internal long WallTicks;
            internal long MaxTicks;
            internal long MaxAt;
        }

        private struct Active
        {
            internal long Token;
            internal long Started;
            internal Phase Phase;
        }

        [Persistable(false)] private static readonly Dictionary<string,Phase> sByName=new Dictionary<string,Phase>();
        [Persistable(false)] private static readonly Phase[] sPhases=new Phase[MaxPhases];
        [Persistable(false)] private static readonly Active[] sActive=new Active[MaxActive];
        [Persistable(false)] private static readonly int[] sFree=new int[MaxActive];
        [Persistable(false)] private static int sPhaseCount;
        [Persistable(false)] private static int sFreeCount;
        [Persistable(false)] private static int sReportCursor;
        [Persistable(false)] private static int sReportCount;
        [Persistable(false)] private static long sSerial;
        [Persistable(false)] private static long sNextReport;
        [Persistable(false)] private static long sNextLine;
        [Persistable(false)] private static long sInvalid;
        [Persistable(false)] private static bool sEnabled;

        /// <summary>
        /// Disabling first keeps the other methods idle while the tables are cleared. sSerial is
        /// not reset, so new tokens never equal old ones.
        /// </summary>
        internal static void Reset(bool enabled)
        {
            sEnabled=false;
            sByName.Clear();
            Array.Clear(sPhases,0,MaxPhases);
            Array.Clear(sActive,0,MaxActive);
            for (int index=0;index<MaxActive;index++) sFree[index]=index;
            sFreeCount=MaxActive;
            sReportCount=sReportCursor=sPhaseCount=0;
            sNextLine=sNextReport=sInvalid=0L;
            sEnabled=enabled;
        }

        internal static long Begin(string name)
        {
            // A 0 token means the span is not timed. It is returned when timing is disabled, for a
            // null name, when all 64 slots are busy, once 64 names exist, or on any exception.
            if (!sEnabled || name==null || sFreeCount==0) return 0L;
            try
            {
                Phase phase;
                if (!sByName.TryGetValue(name,out phase))
                {
                    if (sPhaseCount==MaxPhases) return 0L;
                    phase=new Phase { Name=name };
                    sByName.Add(name,phase);
                    sPhases[sPhaseCount++]=phase;
                }
                // Bounding the serial keeps serial<<7 inside a positive long, so a token is never
                // 0 or negative.
                if (sSerial>=0xFFFFFFFFFFFFFEL) return 0L;
                long now=DateTime.UtcNow.Ticks;
                int slot=sFree[--sFreeCount];
                // The low 7 bits hold slot+1, from 1 to 64. Example: serial 5 in slot 2 gives
                // (5<<7)|3 = 643, and End reads 643&0x7F = 3, which is slot 2.
                long token=((++sSerial)<<7)|(uint)(slot+1);
                sActive[slot]=new Active{ Token=token, Started=now, Phase=phase };
                return token;
            }
            catch
            {
                return 0L;
            }
        }

        internal static void End(long token)
        {
            if (!sEnabled || token==0L) return;
            int slot=(int)(token&0x7FL)-1;
            // A stale, repeated or unknown token fails this match and is dropped without touching
            // the statistics.
            if (slot<0 || slot>=MaxActive || sActive[slot].Token!=token) return;
            Active active=sActive[slot];
            // The slot is released before any arithmetic, so it returns to the pool even if the
            // timing step fails.
            sActive[slot]=default(Active);
            sFree[sFreeCount++]=slot;
            try
            {
                long ended=DateTime.UtcNow.Ticks;
                if (ended<active.Started){ sInvalid++; return; }
                long elapsed=ended-active.Started;
                active.Phase.Calls++;
                active.Phase.WallTicks+=elapsed;
                if (elapsed>active.Phase.MaxTicks)
                {
                    active.Phase.MaxTicks=elapsed;
                    active.Phase.MaxAt=ended;
                }
            }
            catch
            {
                sInvalid++;
            }
        }

        internal static void Drain(Writer writer)
        {
            if (!sEnabled || writer==null || sPhaseCount==0) return;
            try
            {
                long now=DateTime.UtcNow.Ticks;
                // Ticks are 100 ns, so 600000000 is 60 s. The schedule restarts on the first call,
                // or when a backward clock jump leaves now more than 2 min before the due time.
                if (sNextReport==0L || now<sNextReport-1200000000L)
                {
                    sNextReport=now+600000000L;
                    sReportCount=sReportCursor=0;
                    sNextLine=0L;
                }
                // A new pass starts only after the last one has written every phase and its due
                // time has passed. It snapshots sPhaseCount, so names added mid-pass wait for the
                // next pass.
                if (sReportCursor>=sReportCount)
                {
                    if (now<sNextReport) return;
                    sReportCount=sPhaseCount;
                    sReportCursor=0;
                    sNextReport=now+600000000L;
                }
                if (now<sNextLine) return;
                Phase phase=sPhases[sReportCursor];
                CultureInfo culture=CultureInfo.InvariantCulture;
                // The one-second gap is booked before writing; if the writer throws, the cursor
                // stays put and the same phase is retried a second later.
                sNextLine=now+10000000L;
                writer("PERF CALLBACK version=0.1.93 phase="+phase.Name
                    +" calls="+phase.Calls.ToString(culture)
                    +" totalElapsedMs="+(phase.WallTicks/10000.0).ToString("F3",culture)
                    +" maxElapsedMs="+(phase.MaxTicks/10000.0).ToString("F3",culture)
                    +" maxEndUtc="+(phase.MaxAt==0L?"none":new DateTime(phase.MaxAt,DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ",culture))
                    +" invalidClock="+sInvalid.ToString(culture)
                    +" elapsedIsNotCpu=1 nestedOrYieldedSpansMayOverlap=1");
                sReportCursor++;
            }
            catch
            {
            }
        }
    }
}
