/*
 * Plain mutable record of one afterlife hunter case, kept as ids, times, counters and flags with
 * no behavior of its own, plus a three-value enum of outcome codes zero to two.
 */
namespace ZenneLor
{
    internal sealed class AfterlifeHunterCase
    {
        internal ulong DeadId, FamilyId, HomeLotId, HunterId, CallerId, ReturnLotId, VehicleId;
        internal long Cycle, Token, Called, NextAttempt, LeaseUntil, LeavingAt, WinterDue;
        internal int Stage, Outcome, ForcedOutcome, Attempts, UniformProfile, SearchScans;
        internal bool WinterPending, WinterStarted, IsWinter, Test, VehicleArrived, VehicleDeparted, SearchComplete;
        internal string SearchedRooms = "";
    }

    // AfterlifeHunterCase.Outcome values (AfterlifeHunterPolicy.Undetermined / Won / Lost).
    internal enum AfterlifeHunterOutcome
    {
        None = 0,
        Caught = 1,
        Lost = 2
    }
}
