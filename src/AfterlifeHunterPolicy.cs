/*
 * Tracks one hunter case per dead id through a numbered stage sequence. A case starts with a call
 * against a visiting forgotten grave, searches rooms while Ready, and settles as won or lost in
 * Commit. A loss can lead to a winter follow-up that sends the grave back to waiting. Call seeds
 * the case from the grave, RecordScan advances the search, and Commit only works from Hunting.
 * StartWinter needs a pending winter, which a lost Commit or MarkUnresolvedExpiry sets. Save and
 * Load turn the case dictionary into versioned semicolon-and-comma text and back, checking each
 * row as it loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenneLor
{
    internal static class AfterlifeHunterPolicy
    {
        /// <summary>
        /// Stage values are ordered: Active treats the contiguous range Called through Leaving as
        /// in progress, so any stage numbered between them counts as active, and Load rejects
        /// values outside Idle..Done.
        /// </summary>
        internal const int Idle = 0;
        internal const int Called = 1;
        internal const int Travelling = 2;
        internal const int Ready = 3;
        internal const int Hunting = 4;
        internal const int Resolved = 5;
        internal const int Leaving = 6;
        internal const int Done = 7;
        /// <summary>
        /// Outcome codes; Load rejects anything outside Undetermined..Lost for both Outcome and
        /// ForcedOutcome.
        /// </summary>
        internal const int Undetermined = 0;
        internal const int Won = 1;
        internal const int Lost = 2;

        /// <summary>
        /// Idle, Done and a null case are inactive; every stage from Called to Leaving is active.
        /// </summary>
        internal static bool Active(AfterlifeHunterCase c)
        { return c != null && c.Stage >= Called && c.Stage <= Leaving; }

        /// <summary>
        /// The case drives the ghost only while it still matches this grave's dead, family, home
        /// and scheduled cycle and the grave is visiting; a Ready case qualifies only once its
        /// search is complete.
        /// </summary>
        internal static bool ControlsGhost(AfterlifeHunterCase c, ForgottenGraveState grave)
        {
            return c != null && grave != null && c.DeadId == grave.DeadId &&
                c.FamilyId == grave.FamilyId && c.HomeLotId == grave.HomeLotId &&
                c.Cycle == grave.ScheduledCycle && grave.Phase == ForgottenGravePolicy.Visiting &&
                (c.Stage == Hunting || c.Stage == Resolved ||
                    (c.Stage == Ready && c.SearchComplete));
        }

        /// <summary>
        /// A call needs the grave to protect this family and home, to be in its visiting phase, and
        /// the visit to still be running (now strictly before Ends).
        /// </summary>
        internal static bool CanCall(ForgottenGraveState grave, ulong family, ulong home, long now)
        {
            return ForgottenGravePolicy.Protects(grave, family, home) &&
                grave.Phase == ForgottenGravePolicy.Visiting && now < grave.Ends;
        }

        /// <summary>
        /// Overwrites the case for a fresh call without checking CanCall itself; Called and
        /// NextAttempt both start at now, and assignment, vehicle, lease and search progress are
        /// cleared even on a repeat call in the same cycle.
        /// </summary>
        internal static void Call(AfterlifeHunterCase c, ForgottenGraveState grave,
            ulong caller, long token, long now, int forced)
        {
            // Winter flags carry over when the case is re-called within the same scheduled cycle,
            // so a pending or started winter survives; a different cycle starts them clean.
            if (c.Cycle != grave.ScheduledCycle)
            {
                c.WinterPending = false;
                c.WinterStarted = false;
                c.IsWinter = false;
                c.WinterDue = 0;
            }
            c.DeadId = grave.DeadId;
            c.FamilyId = grave.FamilyId;
            c.HomeLotId = grave.HomeLotId;
            c.Cycle = grave.ScheduledCycle;
            c.Token = token;
            c.CallerId = caller;
            c.HunterId = c.VehicleId = 0;
            c.VehicleArrived = false;
            c.VehicleDeparted = false;
            c.Called = c.NextAttempt = now;
            c.LeaseUntil = c.LeavingAt = 0;
            c.Stage = Called;
            c.Outcome = Undetermined;
            c.ForcedOutcome = forced;
            c.Attempts = c.UniformProfile = c.SearchScans = 0;
            c.SearchComplete = false;
            c.SearchedRooms = "";
            // The test flag follows the grave, not the caller.
            c.Test = grave.Test;
        }

        /// <summary>
        /// Matches whole entries of the colon-separated list by wrapping both sides in colons: with
        /// rooms "12:3", a lookup for 2 searches ":12:3:" for ":2:" and fails instead of matching
        /// inside 12.
        /// </summary>
        internal static bool RoomSearched(AfterlifeHunterCase c, int room)
        {
            return c != null && (":" + c.SearchedRooms + ":").IndexOf(":" +
                room.ToString(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Scans count only while Ready and undecided; the counter stops at 64, the most Load
        /// accepts.
        /// </summary>
        internal static void RecordScan(AfterlifeHunterCase c, int room, bool found)
        {
            if (c == null || c.Stage != Ready || c.Outcome != Undetermined) return;
            if (c.SearchScans < 64) c.SearchScans++;
            // Each room is stored once and the list stops at 64 entries, the count ValidRooms
            // allows: with 63 entries Split gives 63 and one more is added, with 64 nothing is.
            if (!RoomSearched(c, room) &&
                (c.SearchedRooms.Length == 0 || c.SearchedRooms.Split(':').Length < 64))
                c.SearchedRooms += (c.SearchedRooms.Length == 0 ? "" : ":") +
                    room.ToString(CultureInfo.InvariantCulture);
            // A find completes the search only from the third scan on; found on scan 1 or 2 leaves
            // SearchComplete false until a later scan reports found again.
            if (found && c.SearchScans >= 3) c.SearchComplete = true;
        }

        /// <summary>
        /// Accepts at most 768 characters and 64 entries, each an integer; an empty list is valid,
        /// but an empty entry as in "1::2" fails to parse and rejects the row.
        /// </summary>
        private static bool ValidRooms(string rooms)
        {
            if (rooms.Length > 8 * 96) return false;
            if (rooms.Length == 0) return true;
            string[] parts = rooms.Split(':');
            if (parts.Length > 64) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                int r;
                if (!int.TryParse(parts[i], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out r)) return false;
            }
            return true;
        }

        /// <summary>
        /// Settles the outcome once, only from Hunting; any other stage or a second call returns
        /// false and changes nothing. A loss schedules winter unless this case already has one
        /// under way.
        /// </summary>
        internal static bool Commit(AfterlifeHunterCase c, bool won)
        {
            if (c == null || c.Stage != Hunting || c.Outcome != Undetermined) return false;
            c.Outcome = won ? Won : Lost;
            c.Stage = Resolved;
            c.WinterPending = !won && !c.IsWinter && !c.WinterStarted;
            c.WinterDue = 0;
            return true;
        }

        /// <summary>
        /// Needs a nonzero family and home matching the case, the same cycle, winter pending but
        /// not started, and a case that is not Active (Idle or Done).
        /// </summary>
        internal static bool WinterEligible(AfterlifeHunterCase c, ulong family,
            ulong home, long cycle)
        {
            return c != null && c.FamilyId == family && family != 0 &&
                c.HomeLotId == home && home != 0 && c.Cycle == cycle &&
                c.WinterPending && !c.WinterStarted && !Active(c);
        }

        /// <summary>
        /// Refuses while the case or the grave is active and never runs twice, since WinterStarted
        /// is set here. On success the grave goes back to Waiting, due now, with its visit
        /// timestamps zeroed.
        /// </summary>
        internal static bool StartWinter(AfterlifeHunterCase c, ForgottenGraveState grave,
            long now, bool test)
        {
            if (c == null || grave == null || c.DeadId != grave.DeadId ||
                c.FamilyId != grave.FamilyId || c.HomeLotId != grave.HomeLotId ||
                c.Cycle != grave.ScheduledCycle ||
                !c.WinterPending || c.WinterStarted || Active(c) ||
                ForgottenGravePolicy.Active(grave))
                return false;
            c.WinterStarted = true;
            c.IsWinter = true;
            c.WinterPending = false;
            c.WinterDue = now;
            c.Test = test;
            grave.Phase = ForgottenGravePolicy.Waiting;
            grave.Due = now;
            grave.Test = test;
            grave.Started = grave.Ends = grave.NextAction = grave.ReturnStarted = 0;
            return true;
        }

        /// <summary>
        /// Drops a pending winter that has not started; IsWinter and WinterStarted are left as they
        /// are, and the result is true only if something was cleared.
        /// </summary>
        internal static bool ClearWarmSeason(AfterlifeHunterCase c)
        {
            if (c == null) return false;
            bool changed = c.WinterPending || c.WinterDue != 0;
            c.WinterPending = false;
            c.WinterDue = 0;
            return changed;
        }

        /// <summary>
        /// Marks winter pending for a lost or still undetermined case of this grave's cycle that
        /// has no winter yet; returns true only on the first marking, and a repeat leaves WinterDue
        /// untouched.
        /// </summary>
        internal static bool MarkUnresolvedExpiry(AfterlifeHunterCase c, ForgottenGraveState grave)
        {
            if (c == null || grave == null || c.Cycle != grave.ScheduledCycle ||
                c.DeadId != grave.DeadId || c.FamilyId != grave.FamilyId ||
                c.HomeLotId != grave.HomeLotId ||
                c.Outcome == Won || c.IsWinter || c.WinterStarted)
                return false;
            bool changed = !c.WinterPending;
            c.WinterPending = true;
            if (changed) c.WinterDue = 0;
            return changed;
        }

        /// <summary>
        /// Writes the version header, then one comma-joined row per case, each ending in a
        /// semicolon, in ascending id order so output is stable; null entries or ones filed under a
        /// key other than their DeadId are dropped.
        /// </summary>
        internal static string Save(Dictionary<ulong, AfterlifeHunterCase> records)
        {
            StringBuilder b = new StringBuilder("HC1;");
            List<ulong> ids = new List<ulong>(records.Keys);
            ids.Sort();
            for (int i = 0; i < ids.Count; i++)
            {
                AfterlifeHunterCase c = records[ids[i]];
                if (c == null || c.DeadId != ids[i]) continue;
                // Field order is the load order: 21 core fields, then vehicle id, two vehicle
                // flags and four search fields, giving the 28-field row; the room list uses
                // colons, not the row delimiters.
                string[] f = {
                    c.DeadId.ToString(CultureInfo.InvariantCulture),
                    c.FamilyId.ToString(CultureInfo.InvariantCulture),
                    c.HomeLotId.ToString(CultureInfo.InvariantCulture),
                    c.HunterId.ToString(CultureInfo.InvariantCulture),
                    c.CallerId.ToString(CultureInfo.InvariantCulture),
                    c.ReturnLotId.ToString(CultureInfo.InvariantCulture),
                    c.Cycle.ToString(CultureInfo.InvariantCulture),
                    c.Token.ToString(CultureInfo.InvariantCulture),
                    c.Called.ToString(CultureInfo.InvariantCulture),
                    c.NextAttempt.ToString(CultureInfo.InvariantCulture),
                    c.LeaseUntil.ToString(CultureInfo.InvariantCulture),
                    c.LeavingAt.ToString(CultureInfo.InvariantCulture),
                    c.WinterDue.ToString(CultureInfo.InvariantCulture),
                    c.Stage.ToString(CultureInfo.InvariantCulture),
                    c.Outcome.ToString(CultureInfo.InvariantCulture),
                    c.ForcedOutcome.ToString(CultureInfo.InvariantCulture),
                    c.Attempts.ToString(CultureInfo.InvariantCulture),
                    c.WinterPending ? "1" : "0", c.WinterStarted ? "1" : "0",
                    c.IsWinter ? "1" : "0", c.Test ? "1" : "0",
                    // Shorter rows from older saves are still accepted on load.
                    c.VehicleId.ToString(CultureInfo.InvariantCulture),
                    c.VehicleArrived ? "1" : "0", c.VehicleDeparted ? "1" : "0",
                    c.UniformProfile.ToString(CultureInfo.InvariantCulture),
                    c.SearchComplete ? "1" : "0",
                    c.SearchScans.ToString(CultureInfo.InvariantCulture),
                    c.SearchedRooms };
                b.Append(string.Join(",", f)).Append(';');
            }
            return b.ToString();
        }

        internal static Dictionary<ulong, AfterlifeHunterCase> Load(string store)
        {
            Dictionary<ulong, AfterlifeHunterCase> result = new Dictionary<ulong, AfterlifeHunterCase>();
            // A null store or unknown header yields an empty dictionary rather than an error.
            if (store == null || !store.StartsWith("HC1;", StringComparison.Ordinal)) return result;
            // The trailing semicolon leaves an empty last piece, which splits into one field and
            // is skipped by the width check.
            string[] lines = store.Substring(4).Split(';');
            for (int l = 0; l < lines.Length; l++)
            {
                string[] f = lines[l].Split(',');
                // Only four row widths are accepted: 21 core fields, 22 with a vehicle id, 24 with
                // vehicle flags, 28 with search state; any other count drops the row.
                if (f.Length != 21 && f.Length != 22 && f.Length != 24 && f.Length != 28) continue;
                AfterlifeHunterCase c = new AfterlifeHunterCase();
                if (!ulong.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.DeadId) ||
                    !ulong.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.FamilyId) ||
                    !ulong.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.HomeLotId) ||
                    !ulong.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.HunterId) ||
                    !ulong.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.CallerId) ||
                    !ulong.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.ReturnLotId) ||
                    !long.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Cycle) ||
                    !long.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Token) ||
                    !long.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Called) ||
                    !long.TryParse(f[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.NextAttempt) ||
                    !long.TryParse(f[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.LeaseUntil) ||
                    !long.TryParse(f[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.LeavingAt) ||
                    !long.TryParse(f[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.WinterDue) ||
                    !int.TryParse(f[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Stage) ||
                    !int.TryParse(f[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Outcome) ||
                    !int.TryParse(f[15], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.ForcedOutcome) ||
                    !int.TryParse(f[16], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Attempts))
                    continue;
                bool booleansValid = true;
                for (int i = 17; i < 21; i++)
                    if (f[i] != "0" && f[i] != "1") booleansValid = false;
                // Rows are dropped, not repaired: dead, family and home must be nonzero, cycle and
                // token positive, the hunter cannot be the dead itself, and codes must be in
                // range.
                if (!booleansValid || c.DeadId == 0 || c.FamilyId == 0 ||
                    c.HomeLotId == 0 || c.Cycle <= 0 || c.Token <= 0 ||
                    c.HunterId == c.DeadId || c.Stage < Idle || c.Stage > Done ||
                    c.Outcome < Undetermined || c.Outcome > Lost ||
                    c.ForcedOutcome < Undetermined || c.ForcedOutcome > Lost ||
                    c.Attempts < 0 || c.WinterDue < 0) continue;
                // Commit always pairs Resolved with a decided outcome, so a Resolved row without
                // one is skipped.
                if (c.Stage == Resolved && c.Outcome == Undetermined) continue;
                if (f.Length >= 22 && !ulong.TryParse(f[21], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out c.VehicleId)) continue;
                if (f.Length >= 24)
                {
                    if ((f[22] != "0" && f[22] != "1") || (f[23] != "0" && f[23] != "1")) continue;
                    c.VehicleArrived = f[22] == "1";
                    c.VehicleDeparted = f[23] == "1";
                }
                c.WinterPending = f[17] == "1";
                c.WinterStarted = f[18] == "1";
                c.IsWinter = f[19] == "1";
                c.Test = f[20] == "1";
                // Full rows restore search state after range checks: uniform profile 0 or 1, at
                // most 64 scans, and a room list ValidRooms accepts.
                if (f.Length == 28)
                {
                    if (!int.TryParse(f[24], out c.UniformProfile) || c.UniformProfile < 0 ||
                        c.UniformProfile > 1 || (f[25] != "0" && f[25] != "1") ||
                        !int.TryParse(f[26], out c.SearchScans) || c.SearchScans < 0 ||
                        c.SearchScans > 64 || !ValidRooms(f[27])) continue;
                    c.SearchComplete = f[25] == "1";
                    c.SearchedRooms = f[27];
                }
                else
                {
                    // Shorter rows count the search as complete from Hunting onward, and as
                    // incomplete for Ready and earlier stages.
                    c.SearchComplete = c.Stage == Hunting || c.Stage == Resolved ||
                        c.Stage == Leaving || c.Stage == Done;
                }
                // With duplicate dead ids the first valid row wins.
                if (!result.ContainsKey(c.DeadId)) result.Add(c.DeadId, c);
            }
            return result;
        }
    }
}
