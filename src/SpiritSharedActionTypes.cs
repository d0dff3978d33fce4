/*
 * Declares the outcome values that shared, TV, leisure and weather spirit actions can report. It
 * also declares the interfaces through which an action exposes its shared state and its link to a
 * game, leisure or weather owner.
 */
namespace ZenneLor
{
    internal enum SpiritSharedDecision
    {
        Protect, ParticipantsMissing, VisitEnding, Expired, StartupTimedOut,
        LivingEnded, GhostEnded, MusicFailed, MusicReady
    }

    internal enum SpiritTvDecision
    {
        Protect, ParticipantsMissing, VisitEnding, Expired, StartupTimedOut,
        LivingEnded, GhostEnded
    }

    internal enum SpiritLeisureDecision
    {
        Protect, Stop, Advance, Completed
    }

    /// <summary>
    /// Base contract for every tracked action: it only has to expose a read-only shared state.
    /// </summary>
    internal interface ISpiritSharedTrackedAction
    {
        SpiritSharedActionState SharedState { get; }
    }

    internal interface ISpiritSharedGameAction : ISpiritSharedTrackedAction
    {
        SpiritSharedGameState GameState { get; set; }
    }

    internal interface ISpiritLeisureAction : ISpiritSharedTrackedAction
    {
        SpiritSharedLeisureState Owner { get; set; }
        SpiritSharedActionState State { get; set; }
    }

    /// <summary>
    /// Same shape as the leisure contract but typed to a weather owner, so the two kinds of owner
    /// cannot be swapped.
    /// </summary>
    internal interface ISpiritWeatherAction : ISpiritSharedTrackedAction
    {
        SpiritSharedWeatherState Owner { get; set; }
        SpiritSharedActionState State { get; set; }
    }

    internal enum SpiritWeatherDecision
    {
        Protect, Stop, Completed, NextWalk
    }
}
