/*
 * Stateless rules for a shared leisure activity between two participants. Callers collect every
 * flag and time fresh and pass them in, and nothing is stored between calls. Decide returns the
 * next step. The other methods are gates built from substring tests or plain conjunctions.
 */
using System;

namespace ZenneLor
{
    internal static class SpiritLeisurePolicy
    {
        /// <summary>
        /// Checks run in a fixed order: hard stops first, then the startup window, then the
        /// finished case, and finally the waiting case. For example, with together false, now 100
        /// and startupUntil 100, the result is Stop even if both are outstanding. When both have
        /// finished and succeeded, the result is Advance if preparation is set and Completed if it
        /// is not.
        /// </summary>
        internal static SpiritLeisureDecision Decide(long now, long startupUntil, long endsAt,
            bool valid, bool normalVisit, bool playerCancelled, bool preparation,
            bool bothFinished, bool bothSucceeded, bool eitherFailed,
            bool bothOutstanding, bool together, bool oneFinishedSuccessfully)
        {
            if (!valid || !normalVisit || playerCancelled || now >= endsAt || eitherFailed)
            {
                return SpiritLeisureDecision.Stop;
            }
            if (!together && now >= startupUntil)
            {
                return SpiritLeisureDecision.Stop;
            }
            if (bothFinished)
            {
                if (!bothSucceeded)
                {
                    return SpiritLeisureDecision.Stop;
                }
                return preparation
                    ? SpiritLeisureDecision.Advance
                    : SpiritLeisureDecision.Completed;
            }
            return bothOutstanding || oneFinishedSuccessfully
                ? SpiritLeisureDecision.Protect
                : SpiritLeisureDecision.Stop;
        }

        /// <summary>
        /// Null keys count as empty. If both keys are blank, the trimmed text is empty and the
        /// result is false. Otherwise the joined text is rejected when it contains any of the three
        /// words, ignoring case.
        /// </summary>
        internal static bool SafeRecipe(string key, string recipeKey)
        {
            string value = (key ?? "") + " " + (recipeKey ?? "");
            return value.Trim().Length > 0
                && value.IndexOf("Ambrosia", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Birthday", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Wedding", StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal static bool ExactReceiver(bool active, bool receiverOnGhost,
            bool reverseLinked, bool distinctActors)
        {
            return active && receiverOnGhost && reverseLinked && distinctActors;
        }

        internal static bool RestoreAllowed(bool active, bool exactBodies, bool sameIds,
            bool validTarget, bool normalVisit, bool ownedActionRemains,
            long now, long endsAt)
        {
            return active && exactBodies && sameIds && validTarget &&
                normalVisit && ownedActionRemains && now < endsAt;
        }
    }
}
