/*
 * Tracks, for each dead record, a grave visit that can happen once per cycle, and persists all
 * records as one text string. ForgottenGravePolicy holds the rules: Eligible gates on the cycle
 * stamps, Schedule arms a Waiting record for the current cycle, Arrive switches it to Visiting and
 * marks the cycle as visited, and MustEnd tells the caller when the visit has to stop. Phase codes
 * run from Waiting (0) to Finished (4), with 1 to 3 counted as active. Save and Load convert a
 * dictionary keyed by DeadId to and from an "H2;"-prefixed list of fifteen comma-separated fields
 * per record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenneLor
{
    internal sealed class ForgottenGraveState
    {
        internal ulong DeadId, FamilyId, HomeLotId;
        /// <summary>
        /// Cycle stamps: a record qualifies only in the cycle matching WarmCycle, and not once
        /// CareCycle or VisitedCycle already equals that cycle.
        /// </summary>
        internal long WarmCycle, CareCycle, ScheduledCycle, VisitedCycle;
        internal long Due, Started, Ends, NextAction, ReturnStarted;
        internal int Phase, Actions;
        internal bool Test;
    }

    internal static class ForgottenGravePolicy
    {
        internal const int Waiting = 0;
        internal const int Arriving = 1;
        internal const int Visiting = 2;
        internal const int Returning = 3;
        internal const int Finished = 4;

        /// <summary>
        /// Waiting counts as inactive, so a record that is scheduled but has not yet arrived is not
        /// active.
        /// </summary>
        internal static bool Active(ForgottenGraveState r)
        {
            return r != null && r.Phase >= Arriving && r.Phase <= Returning;
        }

        /// <summary>
        /// A cycle of 0 is refused, so default zero stamps can never make a record eligible, while
        /// a CareCycle or VisitedCycle of 0 never blocks one.
        /// </summary>
        internal static bool Eligible(ForgottenGraveState r, ulong family, long cycle)
        {
            return r != null && r.DeadId != 0 && family != 0 && r.FamilyId == family &&
                   cycle > 0 && r.WarmCycle == cycle && r.CareCycle != cycle &&
                   r.VisitedCycle != cycle && !Active(r);
        }

        /// <summary>
        /// Unlike Active, only Arriving and Visiting count here, so a Returning record no longer
        /// yields true. Both ids must be non-zero and match the record.
        /// </summary>
        internal static bool Protects(ForgottenGraveState r, ulong family, ulong home)
        {
            return r != null && family != 0 && home != 0 && r.FamilyId == family &&
                   r.HomeLotId == home && (r.Phase == Arriving || r.Phase == Visiting);
        }

        /// <summary>
        /// Saturating add: for now = long.MaxValue - 5 and duration 10 the sum would overflow, so
        /// long.MaxValue is returned. Zero or negative durations return now unchanged.
        /// </summary>
        internal static long AddTime(long now, long duration)
        {
            if (duration <= 0)
            {
                return now;
            }
            return now <= long.MaxValue - duration ? now + duration : long.MaxValue;
        }

        /// <summary>
        /// Folds any offset into 0..remaining-1, because C# % keeps the dividend's sign. With
        /// remaining 100, offset 250 gives now + 50, and offset -30 becomes -30 + 100, giving now +
        /// 70. When no time remains, the visit is due immediately.
        /// </summary>
        internal static long AutumnDue(long now, long remaining, long offset)
        {
            if (remaining <= 0)
            {
                return now;
            }
            offset %= remaining;
            if (offset < 0)
            {
                offset += remaining;
            }
            return AddTime(now, offset);
        }

        internal static bool Schedule(ForgottenGraveState r, ulong family, long cycle,
            long due, ulong home)
        {
            // The ScheduledCycle check blocks rescheduling a record still Waiting in this cycle,
            // which Eligible alone would allow.
            if (!Eligible(r, family, cycle) || home == 0 || r.ScheduledCycle == cycle)
            {
                return false;
            }
            r.ScheduledCycle = cycle;
            r.HomeLotId = home;
            r.Due = due;
            r.Phase = Waiting;
            // Clears Test and all timing fields left from any earlier visit; Actions keeps its
            // value.
            r.Test = false;
            r.Started = r.Ends = r.NextAction = r.ReturnStarted = 0;
            return true;
        }

        /// <summary>
        /// Nothing is checked here. Copying ScheduledCycle into VisitedCycle makes Eligible refuse
        /// the record for the rest of that cycle, and setting NextAction to the arrival time makes
        /// the first action due at once.
        /// </summary>
        internal static void Arrive(ForgottenGraveState r, long now, long duration)
        {
            r.Phase = Visiting;
            r.Started = now;
            r.Ends = AddTime(now, duration);
            r.NextAction = now;
            r.VisitedCycle = r.ScheduledCycle;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the time limit applies only while Visiting. A
        /// record whose CareCycle reached the scheduled cycle, or whose family or home no longer
        /// matches, ends in any phase.
        /// </summary>
        internal static bool MustEnd(ForgottenGraveState r, ulong family, ulong home, long now)
        {
            return r == null || family == 0 || home == 0 || r.FamilyId != family ||
                   r.HomeLotId != home || r.CareCycle == r.ScheduledCycle ||
                   r.Phase == Visiting && now >= r.Ends;
        }

        internal static string Save(Dictionary<ulong, ForgottenGraveState> records)
        {
            // Ids are sorted so the same records produce the same text. A null entry, or one
            // stored under a key other than its own DeadId, is left out.
            StringBuilder text = new StringBuilder("H2;");
            List<ulong> ids = new List<ulong>(records.Keys);
            ids.Sort();
            for (int i = 0; i < ids.Count; i++)
            {
                ForgottenGraveState r = records[ids[i]];
                if (r == null || r.DeadId != ids[i])
                {
                    continue;
                }
                text.Append(r.DeadId.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.FamilyId.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.HomeLotId.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.WarmCycle.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.CareCycle.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.ScheduledCycle.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.VisitedCycle.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.Due.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.Started.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.Ends.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.NextAction.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.ReturnStarted.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.Phase.ToString(CultureInfo.InvariantCulture)).Append(',');
                text.Append(r.Actions.ToString(CultureInfo.InvariantCulture)).Append(',');
                // Every record ends with ";", so the text ends in an empty item that Load skips.
                text.Append(r.Test ? '1' : '0').Append(';');
            }
            return text.ToString();
        }

        internal static Dictionary<ulong, ForgottenGraveState> Load(string store)
        {
            Dictionary<ulong, ForgottenGraveState> result = new Dictionary<ulong, ForgottenGraveState>();
            // Text without the "H2;" prefix, including null, yields an empty dictionary rather
            // than an error.
            if (store == null || !store.StartsWith("H2;", StringComparison.Ordinal))
            {
                return result;
            }
            string body = store.Substring(3);
            foreach (string item in body.Split(';'))
            {
                string[] p = item.Split(',');
                // Each record needs exactly fifteen fields; the empty piece after the final ";"
                // and any malformed item are dropped silently.
                if (p.Length != 15)
                {
                    continue;
                }
                ForgottenGraveState r = new ForgottenGraveState();
                // A record is kept only if every field parses and it passes these checks: non-zero
                // DeadId and FamilyId, non-negative cycle stamps and Actions, a known phase, Ends
                // after Started while Visiting, and a home lot and scheduled cycle while active.
                if (ulong.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.DeadId) &&
                    ulong.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.FamilyId) &&
                    ulong.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.HomeLotId) &&
                    long.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.WarmCycle) &&
                    long.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.CareCycle) &&
                    long.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.ScheduledCycle) &&
                    long.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.VisitedCycle) &&
                    long.TryParse(p[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Due) &&
                    long.TryParse(p[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Started) &&
                    long.TryParse(p[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Ends) &&
                    long.TryParse(p[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.NextAction) &&
                    long.TryParse(p[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.ReturnStarted) &&
                    int.TryParse(p[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Phase) &&
                    int.TryParse(p[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Actions) &&
                    r.DeadId != 0 && r.FamilyId != 0 && r.WarmCycle >= 0 && r.CareCycle >= 0 &&
                    r.ScheduledCycle >= 0 && r.VisitedCycle >= 0 && r.Phase >= Waiting &&
                    r.Phase <= Finished && r.Actions >= 0 &&
                    (p[14] == "0" || p[14] == "1") &&
                    (r.Phase != Visiting || r.Ends > r.Started) &&
                    (!Active(r) || r.HomeLotId != 0 && r.ScheduledCycle != 0))
                {
                    r.Test = p[14] == "1";
                    // For duplicate DeadIds, the first record in the text wins.
                    if (!result.ContainsKey(r.DeadId))
                    {
                        result.Add(r.DeadId, r);
                    }
                }
            }
            return result;
        }
    }
}
