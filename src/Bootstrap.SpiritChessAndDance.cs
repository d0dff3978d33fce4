/*
 * Starts chess, dancing or slow dancing as a shared activity between a living Sim and a visiting
 * ghost during an active spirit visit. The three public starters all go through
 * StartSpiritSharedActivity. It checks the visit, any running shared or TV session and the lot,
 * then tries chess tables or stereos nearest-first until both Sims pass the game's own interaction
 * tests. A SpiritSharedSession is stored in sSpiritSharedSessions under the dead Sim's id before
 * anything is queued, and it is ended if queueing fails or throws. SpiritSharedStateMatches and
 * RestoreSpiritSharedTimes match a session to a visit and copy its timing back from an action's
 * shared state.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Returns the first PracticeChess in the actor's queue snapshot that targets this table,
        /// is not cancelled, uses a PracticeChess.Definition and still counts as outstanding for
        /// SpiritSharedActionOutstanding. Returns null if none matches. The caller uses the result
        /// to reuse a game the living Sim already has queued instead of queueing a second one.
        /// </summary>
        private static ChessTable.PracticeChess FindSpiritExistingChess(Sim actor, ChessTable target)
        {
            List<InteractionInstance> queue = SpiritTvQueueSnapshot(actor);
            for (int i = 0; i < queue.Count; i++)
            {
                ChessTable.PracticeChess chess = queue[i] as ChessTable.PracticeChess;
                // The as-cast also accepts PlayChessWithDeath, because it is a PracticeChess
                // subtype, so it is excluded here by name. The definition check uses "is", which
                // also lets subclasses of PracticeChess.Definition through.
                if (chess != null && !(chess is ChessTable.PlayChessWithDeath) &&
                    !chess.Cancelled && ReferenceEquals(chess.Target, target) &&
                    chess.InteractionDefinition is ChessTable.PracticeChess.Definition &&
                    SpiritSharedActionOutstanding(actor, chess))
                {
                    return chess;
                }
            }
            return null;
        }

        /// <summary>
        /// A table playing for chess rank is always refused. Otherwise the table counts only when
        /// every non-null current player is one of the pair. A null or empty player list therefore
        /// passes, and a stranger in either seat fails.
        /// </summary>
        private static bool SpiritChessPlayersBelongToPair(ChessTable table,
                                                           Sim living, Sim ghost)
        {
            if (table.mbPlayingForChessRank)
            {
                return false;
            }
            Sim[] players = table.GetCurrentPlayers();
            for (int i = 0; players != null && i < players.Length; i++)
            {
                if (players[i] != null && players[i] != living && players[i] != ghost)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A chair is usable when it exists, is not destroyed, and is either free or already in use
        /// by the living Sim or the ghost. This lets a game that one of the pair has already
        /// started count as available.
        /// </summary>
        private static bool SpiritChessChairAvailable(IGameObject chair,
                                                      Sim living, Sim ghost)
        {
            return chair != null && !chair.HasBeenDestroyed &&
                   (!chair.InUse || chair.IsActorUsingMe(living) ||
                    chair.IsActorUsingMe(ghost));
        }

        /// <summary>
        /// Returns the nearest usable table on the living Sim's physical lot, or null.
        /// failureDetail starts as a generic message and is overwritten by each rejected table's
        /// reason, so after a full failure it describes the last table tried. existingLiving is set
        /// only on success, and only when the living Sim already has a matching chess interaction
        /// queued.
        /// </summary>
        private static ChessTable FindSpiritSharedChessTable(Sim living, Sim ghost,
                                                             SpiritVisitRecord visit,
                                                             out ChessTable.PracticeChess existingLiving,
                                                             out string failureDetail)
        {
            existingLiving = null;
            failureDetail = AfterlifeText.Detail(
                "Нужен доступный шахматный стол с двумя стульями на этом участке.",
                "An accessible chess table with two chairs is needed on this lot.");
            Lot lot = SpiritSharedPhysicalLot(living);
            ChessTable[] tables = Sims3.Gameplay.Queries.GetObjects<ChessTable>();
            List<ChessTable> candidates = new List<ChessTable>();
            for (int i = 0; tables != null && i < tables.Length; i++)
            {
                if (SpiritSharedPhysicalLot(tables[i]) == lot &&
                    tables[i] != null && !tables[i].InInventory)
                {
                    candidates.Add(tables[i]);
                }
            }
            // Each pass picks the remaining candidate closest to the living Sim and removes it, so
            // tables are tried in order of increasing distance. For example, distances 5, 2 and 8
            // are tried as 2, then 5, then 8. On equal distances the earlier index wins because
            // the comparison is strict.
            while (candidates.Count > 0)
            {
                int nearest = 0;
                for (int i = 1; i < candidates.Count; i++)
                {
                    if ((candidates[i].Position - living.Position).Length() <
                        (candidates[nearest].Position - living.Position).Length())
                    {
                        nearest = i;
                    }
                }
                ChessTable table = candidates[nearest];
                candidates.RemoveAt(nearest);
                // Tables seated by outsiders, or with a missing, destroyed or outsider-occupied
                // white or black chair, are skipped without changing failureDetail.
                if (!SpiritChessPlayersBelongToPair(table, living, ghost) ||
                    !SpiritChessChairAvailable(
                        table.GetContainedObject(ChessTable.sContainmentSlotChairWhite),
                        living, ghost) ||
                    !SpiritChessChairAvailable(
                        table.GetContainedObject(ChessTable.sContainmentSlotChairBlack),
                        living, ghost))
                {
                    continue;
                }
                // The living Sim's existing game is looked up first, but the ghost's is checked
                // next. A ghost already playing at this table blocks the table, because a second
                // ghost game would be queued on top of it.
                ChessTable.PracticeChess candidateChess = FindSpiritExistingChess(living, table);
                if (FindSpiritExistingChess(ghost, table) != null)
                {
                    failureDetail = AfterlifeText.Detail(
                        "Привидение уже играет в шахматы. Сначала завершите эту партию.",
                        "The spirit is already playing chess. Finish that game first.");
                    continue;
                }
                // The verdict is preset because the test is short-circuited when an existing game
                // is found, and then the out value is never assigned. The log then shows
                // "ExistingChess" for the living side.
                string livingVerdict = "ExistingChess";
                bool living_ok = candidateChess != null ||
                    TestSpiritSharedNativeAction(new ChessTable.PracticeChess.Definition(), table,
                                                 living,
                                                 InteractionPriorityLevel.UserDirected,
                                                 out livingVerdict);
                string ghostVerdict;
                bool ghost_ok = TestSpiritGhostChessNativeAction(living, ghost, table,
                                                                visit,
                                                                out ghostVerdict);
                Log("SPIRIT_SHARED Chess DEF_TEST target=" + table.ObjectId +
                    " living=" + livingVerdict + " ghost=" + ghostVerdict);
                if (living_ok && ghost_ok)
                {
                    existingLiving = candidateChess;
                    return table;
                }
                // Only the "Tuning_TooStressed" verdict gets its own message. Any other failure
                // names the side that was refused: if the living side passed, the ghost must have
                // failed.
                if (!living_ok && livingVerdict == "Tuning_TooStressed")
                {
                    failureDetail = AfterlifeText.Detail(
                        "Сим слишком напряжён для шахмат. Сначала помогите ему расслабиться.",
                        "The Sim is too stressed for chess. Help them relax first.");
                }
                else
                {
                    failureDetail = AfterlifeText.Detail(
                        "Стол найден, но игра отклонила шахматы для ",
                        "A table was found, but the game rejected chess for ") +
                        (living_ok
                            ? AfterlifeText.Detail("привидения", "the spirit")
                            : AfterlifeText.Detail("живого сима", "the living Sim")) +
                        AfterlifeText.Detail(". Подробности записаны в лог.",
                                             ". Details have been written to the log.");
                }
            }
            return null;
        }

        /// <summary>
        /// Slow dance is offered only when the EP9 product is installed and the general
        /// shared-activity checks pass. StartSpiritSharedActivity repeats the EP9 check itself.
        /// </summary>
        internal static bool CanOfferSpiritSlowDance(Sim living, Sim ghost)
        {
            return GameUtils.IsInstalled(ProductVersion.EP9) &&
                   CanOfferSpiritSharedActivity(living, ghost);
        }

        /// <summary>
        /// Slow dance uses SpiritSlowDanceDefinition. Every other kind gets a plain DanceTogetherA
        /// definition with a localized "Dance Together" label, an empty path array and 0 for the
        /// next argument.
        /// </summary>
        private static Stereo.DanceTogetherA.Definition CreateSpiritSharedDanceDefinition(
            SpiritSharedKind kind, Stereo stereo)
        {
            if (kind == SpiritSharedKind.SlowDance)
            {
                return new SpiritSlowDanceDefinition(stereo);
            }
            return new Stereo.DanceTogetherA.Definition(AfterlifeText.Detail("Танцевать вместе", "Dance Together"),
                                                        new string[0], 0, stereo);
        }

        /// <summary>
        /// The living Sim is the actor and the ghost is the target in both branches. For plain
        /// dance, rejection stays empty and the shared native test decides. Slow dance calls
        /// definition.Test directly so that the greyed-out tooltip callback can be captured and
        /// shown to the player as the rejection reason.
        /// </summary>
        private static bool TestSpiritSharedDanceDefinition(Stereo.DanceTogetherA.Definition definition,
                                                            SpiritSharedKind kind,
                                                            Sim living, Sim ghost,
                                                            out string verdict,
                                                            out string rejection)
        {
            rejection = string.Empty;
            if (kind != SpiritSharedKind.SlowDance)
            {
                return TestSpiritSharedNativeAction(definition, ghost, living,
                                                    InteractionPriorityLevel.UserDirected,
                                                    out verdict);
            }
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(
                new InteractionObjectPair(definition, ghost), living,
                new InteractionPriority(InteractionPriorityLevel.UserDirected),
                false, true);
            GreyedOutTooltipCallback callback = null;
            InteractionTestResult result = definition.Test(ref parameters, ref callback);
            verdict = result.ToString();
            if (result == InteractionTestResult.Pass)
            {
                Log("SPIRIT_SHARED SlowDance RELATIONSHIP_BYPASS pass=1 living=" +
                    SpiritVisitSimId(living) + " dead=" + SpiritVisitSimId(ghost));
                return true;
            }
            if (callback != null)
            {
                // A ResetException is rethrown so the game's reset is not swallowed. Any other
                // exception from the tooltip callback is logged, and the generic rejection text
                // below is used instead.
                try { rejection = callback(); }
                catch (ResetException) { throw; }
                catch (Exception callbackException)
                {
                    LogException("SPIRIT_SHARED SlowDance TOOLTIP", callbackException);
                }
            }
            if (string.IsNullOrEmpty(rejection))
            {
                rejection = AfterlifeText.Detail(
                    "Игра отклонила медленный танец для этой пары. Подробности записаны в лог.",
                    "The game rejected a slow dance for this pair. Details have been written to the log.");
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest stereo on the living Sim's lot where the dance test passes and, if
        /// the stereo is off, where turning it on also passes. danceDefinition is the definition
        /// that already passed the test. musicDefinition is null when the music is already playing,
        /// which tells the caller to skip the music step. Both stay null when no stereo qualifies.
        /// </summary>
        private static Stereo FindSpiritSharedDanceStereo(Sim living, Sim ghost,
                                                          SpiritSharedKind kind,
                                                          out Stereo.DanceTogetherA.Definition danceDefinition,
                                                          out Stereo.TurnOnInteraction.Definition musicDefinition,
                                                          out string failureDetail)
        {
            danceDefinition = null;
            musicDefinition = null;
            failureDetail = AfterlifeText.Detail(
                "Подойдите вместе к исправному музыкальному центру. Для танца нужен свободный участок пола.",
                "Go together to a working stereo. Dancing requires some free floor space.");
            Lot lot = SpiritSharedPhysicalLot(living);
            Stereo[] stereos = Sims3.Gameplay.Queries.GetObjects<Stereo>();
            List<Stereo> candidates = new List<Stereo>();
            for (int i = 0; stereos != null && i < stereos.Length; i++)
            {
                Stereo stereo = stereos[i];
                if (stereo == null || SpiritSharedPhysicalLot(stereo) != lot ||
                    stereo.InInventory ||
                    (stereo.Repairable != null && stereo.Repairable.Broken))
                {
                    continue;
                }
                // Being close enough counts in either of two ways: both Sims are in the stereo's
                // broadcast set, or both share the stereo's room and level. Failing both ways
                // skips the stereo.
                bool bothInBroadcast = stereo.mSimsWithinStereoBroadcast != null &&
                                    stereo.mSimsWithinStereoBroadcast.Contains(living) &&
                                    stereo.mSimsWithinStereoBroadcast.Contains(ghost);
                bool sameRoomAndLevel = stereo.RoomId == living.RoomId &&
                                      stereo.RoomId == ghost.RoomId &&
                                      stereo.Level == living.Level &&
                                      stereo.Level == ghost.Level;
                if (!bothInBroadcast && !sameRoomAndLevel)
                {
                    continue;
                }
                if (!stereo.AllowsDance ||
                    !Stereo.SimCanBaseDance(living, stereo) ||
                    !Stereo.SimCanBaseDance(ghost, stereo))
                {
                    continue;
                }
                // Only the slow-dance pairing check writes a failureDetail during filtering.
                // Stereos dropped by earlier filters keep whatever message was set before.
                if (kind == SpiritSharedKind.SlowDance &&
                    !Stereo.SimsCanSlowDanceTogether(living, ghost, stereo))
                {
                    failureDetail = AfterlifeText.Detail(
                        "Для медленного танца нужен музыкальный центр вне танцевального клуба.",
                        "A slow dance requires a stereo outside a dance club.");
                    continue;
                }
                candidates.Add(stereo);
            }
            // Candidates are tried nearest-first, in the same selection order as the chess table
            // search.
            while (candidates.Count > 0)
            {
                int nearest = 0;
                for (int i = 1; i < candidates.Count; i++)
                {
                    if ((candidates[i].Position - living.Position).Length() <
                        (candidates[nearest].Position - living.Position).Length())
                    {
                        nearest = i;
                    }
                }
                Stereo stereo = candidates[nearest];
                candidates.RemoveAt(nearest);
                Stereo.DanceTogetherA.Definition testDefinition =
                    CreateSpiritSharedDanceDefinition(kind, stereo);
                string verdict, rejection;
                bool ready = TestSpiritSharedDanceDefinition(testDefinition, kind,
                                                             living, ghost,
                                                             out verdict, out rejection);
                Log("SPIRIT_SHARED " + kind + " DEF_TEST target=" + stereo.ObjectId +
                    " result=" + verdict);
                if (!ready)
                {
                    // Only slow dance reports the game's rejection text. A plain dance failure
                    // leaves failureDetail as it was.
                    if (kind == SpiritSharedKind.SlowDance)
                    {
                        failureDetail = rejection;
                    }
                    continue;
                }
                Stereo.TurnOnInteraction.Definition turnOn = null;
                // The music type comes from the living Sim. A stereo that cannot be turned on is
                // skipped even if the dance itself tested fine.
                if (!stereo.IsTurnedOn())
                {
                    turnOn = new Stereo.TurnOnInteraction.Definition(
                        Stereo.GetMusicType(living), false);
                    ready = TestSpiritSharedNativeAction(turnOn, stereo, living,
                                                         InteractionPriorityLevel.UserDirected,
                                                         out verdict);
                    Log("SPIRIT_SHARED " + kind + " MUSIC_TEST target=" +
                        stereo.ObjectId + " result=" + verdict);
                    if (!ready)
                    {
                        continue;
                    }
                }
                danceDefinition = testDefinition;
                musicDefinition = turnOn;
                return stereo;
            }
            return null;
        }

        /// <summary>
        /// Queues the dance on the living Sim once the target stereo is playing. Returns false
        /// without queueing if the target is not a stereo, is off, or the living Sim has no
        /// interaction queue. The definition is tested again, because the result from the stereo
        /// search may no longer hold.
        /// </summary>
        private static bool QueueSpiritSharedDance(SpiritSharedSession session)
        {
            Stereo stereo = session.Target as Stereo;
            if (stereo == null || !stereo.IsTurnedOn() ||
                session.Living.InteractionQueue == null)
            {
                return false;
            }
            Stereo.DanceTogetherA.Definition definition =
                CreateSpiritSharedDanceDefinition(session.Kind, stereo);
            string verdict, rejection;
            if (!TestSpiritSharedDanceDefinition(definition, session.Kind,
                                                 session.Living, session.Ghost,
                                                 out verdict, out rejection))
            {
                Log("SPIRIT_SHARED " + session.Kind + " RETEST result=" + verdict);
                return false;
            }
            SpiritVisitDanceTogether dance = new SpiritVisitDanceTogether();
            // Startup ends 10 game minutes from now, but never after the session itself ends. For
            // example, if the session ends in 6 minutes, StartupUntil equals EndsAt.
            session.StartupUntil = Math.Min(session.EndsAt, SimClock.CurrentTicks +
                                            SimClock.ConvertToTicks(10f, TimeUnit.Minutes));
            dance.Shared = NewSpiritSharedActionState(session);
            InitSpiritSharedNativeAction(dance, definition, session.Ghost,
                                         session.Living,
                                         InteractionPriorityLevel.UserDirected);
            // Even after the definition passes, the created instance is checked to confirm it
            // really is a slow dance. If not, it is not queued and false is returned.
            if (session.Kind == SpiritSharedKind.SlowDance)
            {
                Log("SPIRIT_SHARED SlowDance NATIVE_TYPE actual=" +
                    dance.mDanceType);
                if (!dance.IsSlowDance)
                {
                    return false;
                }
            }
            // The session is marked as owning the living action, and the music step is cleared,
            // before AddNext. A rejected AddNext still leaves these fields set, and the callers in
            // this method end the session on false.
            session.LivingAction = dance;
            session.OwnsLiving = true;
            session.PreparingMusic = false;
            bool accepted = session.Living.InteractionQueue.AddNext(dance);
            Log("SPIRIT_SHARED " + session.Kind + " QUEUE_A accepted=" +
                (accepted ? "1" : "0") + " target=" + stereo.ObjectId);
            return accepted;
        }

        /// <summary>
        /// StartSpiritChessTogether and the two dance starters below only choose the
        /// SpiritSharedKind. All of their work is in StartSpiritSharedActivity.
        /// </summary>
        internal static bool StartSpiritChessTogether(Sim living, Sim ghost,
                                                      out string detail)
        {
            return StartSpiritSharedActivity(living, ghost, SpiritSharedKind.Chess, out detail);
        }

        internal static bool StartSpiritDanceTogether(Sim living, Sim ghost, out string detail)
        {
            return StartSpiritSharedActivity(living, ghost, SpiritSharedKind.Dance, out detail);
        }

        internal static bool StartSpiritSlowDanceTogether(Sim living, Sim ghost,
                                                          out string detail)
        {
            return StartSpiritSharedActivity(living, ghost, SpiritSharedKind.SlowDance, out detail);
        }

        /// <summary>
        /// Checks run in this order: slow-dance expansion, general eligibility, an unexpired visit
        /// record, any running shared session, any TV session, and then both Sims being on the same
        /// non-null lot. Only after that is a session built. Asking again for the kind that is
        /// already running returns true, while a different kind is refused. detail always carries a
        /// player-facing message, whether the start succeeds or fails.
        /// </summary>
        private static bool StartSpiritSharedActivity(Sim living, Sim ghost,
                                                      SpiritSharedKind kind,
                                                      out string detail)
        {
            detail = AfterlifeText.Detail("Сейчас провести время вместе нельзя.", "You cannot spend time together right now.");
            if (kind == SpiritSharedKind.SlowDance && !GameUtils.IsInstalled(ProductVersion.EP9))
            {
                detail = AfterlifeText.Detail("Для медленного танца нужны «Времена года».", "Slow dancing requires Seasons.");
                return false;
            }
            if (!CanOfferSpiritSharedActivity(living, ghost))
            {
                return false;
            }
            ulong deadId = SpiritVisitSimId(ghost);
            SpiritVisitRecord visit = FindSpiritVisitRecord(SpiritVisitSimId(living), deadId);
            if (visit == null || visit.EndsAtTicks <= SimClock.CurrentTicks)
            {
                detail = AfterlifeText.Detail("Время визита истекло: пора попрощаться.", "The visit has ended. It is time to say goodbye.");
                return false;
            }
            // A true result means a shared session is live for this dead Sim, and it is read
            // straight from sSpiritSharedSessions by deadId.
            if (MaintainSpiritSharedActivitySession(visit, ghost, living))
            {
                SpiritSharedSession active = sSpiritSharedSessions[deadId];
                detail = active.Kind == kind
                    ? AfterlifeText.Detail("Это совместное действие уже начато.", "This shared activity has already started.")
                    : AfterlifeText.Detail("Сначала закончите текущее совместное действие.", "Finish your current shared activity first.");
                return active.Kind == kind;
            }
            if (MaintainSpiritTvSession(visit, ghost, living))
            {
                detail = AfterlifeText.Detail("Сначала закончите совместный просмотр телевизора.", "Finish watching TV together first.");
                return false;
            }
            Lot lot = SpiritSharedPhysicalLot(living);
            if (lot == null || lot != SpiritSharedPhysicalLot(ghost))
            {
                detail = AfterlifeText.Detail("Подождите, пока привидение подойдёт к симу.", "Wait for the spirit to reach the Sim.");
                return false;
            }
            SpiritSharedSession session = null;
            try
            {
                Log("SPIRIT_SHARED " + kind + " START living=" + SpiritVisitSimId(living) + " dead=" + deadId);
                if (living.InteractionQueue == null || ghost.InteractionQueue == null)
                {
                    detail = AfterlifeText.Detail("Игра пока не может принять совместное действие.", "The game cannot start a shared activity yet.");
                    return false;
                }
                if (kind == SpiritSharedKind.Chess)
                {
                    ChessTable.PracticeChess existingLiving;
                    ChessTable table = FindSpiritSharedChessTable(living, ghost, visit,
                                                                  out existingLiving,
                                                                  out detail);
                    if (table == null)
                    {
                        return false;
                    }
                    session = NewSpiritSharedSession(visit, living, ghost, table, kind);
                    // When the living Sim's existing game is reused, the session does not own it
                    // and the living-side AddNext below is skipped. Only a newly built
                    // SpiritVisitPlayChess is owned and queued.
                    session.OwnsLiving = existingLiving == null;
                    if (existingLiving != null)
                    {
                        session.LivingAction = existingLiving;
                    }
                    else
                    {
                        SpiritVisitPlayChess livingChess = new SpiritVisitPlayChess();
                        livingChess.Shared = NewSpiritSharedActionState(session);
                        InitSpiritSharedNativeAction(livingChess, new ChessTable.PracticeChess.Definition(), table, living,
                                                     InteractionPriorityLevel.UserDirected);
                        session.LivingAction = livingChess;
                    }
                    SpiritVisitPlayChess ghostChess = new SpiritVisitPlayChess();
                    ghostChess.Shared = NewSpiritSharedActionState(session);
                    // The ghost's chess ignores stress and gets High priority, while the living
                    // side uses UserDirected.
                    ghostChess.Shared.GhostChessIgnoresStress = true;
                    InitSpiritSharedNativeAction(ghostChess, new ChessTable.PracticeChess.Definition(), table, ghost,
                                                 InteractionPriorityLevel.High);
                    // A failed preparation returns before the session is stored or anything is
                    // queued, so there is nothing to end.
                    if (!PrepareSpiritGhostChessAction(ghostChess))
                    {
                        detail = AfterlifeText.Detail(
                            "Не удалось подготовить шахматы для приглашённого привидения. Подробности записаны в лог.",
                            "Could not prepare chess for the visiting spirit. Details have been written to the log.");
                        return false;
                    }
                    session.GhostAction = ghostChess;
                    session.OwnsGhost = true;
                    // The session is registered before either action is queued. From this point
                    // every failure path ends it through EndSpiritSharedActivitySession by deadId.
                    sSpiritSharedSessions[deadId] = session;
                    bool livingQueued = !session.OwnsLiving ||
                                        living.InteractionQueue.AddNext(session.LivingAction);
                    // The ghost is queued only if the living side succeeded. If the living side
                    // was queued but the ghost was refused, the session is still ended, so no
                    // half-started game is left behind.
                    bool ghostQueued = livingQueued &&
                                       ghost.InteractionQueue.AddNext(session.GhostAction);
                    Log("SPIRIT_SHARED Chess QUEUE living=" + (livingQueued ? "1" : "0") +
                        " ghost=" + (ghostQueued ? "1" : "0") +
                        " ownsLiving=" + (session.OwnsLiving ? "1" : "0"));
                    if (!livingQueued || !ghostQueued)
                    {
                        EndSpiritSharedActivitySession(deadId, "queue-rejected", true);
                        detail = AfterlifeText.Detail("Игра не приняла совместные шахматы.", "The game could not start chess together.");
                        return false;
                    }
                    detail = AfterlifeText.Detail("Игра приняла приглашение играть в шахматы вместе.", "The invitation to play chess together was accepted.");
                }
                else
                {
                    Stereo.DanceTogetherA.Definition danceDefinition;
                    Stereo.TurnOnInteraction.Definition musicDefinition;
                    Stereo stereo = FindSpiritSharedDanceStereo(living, ghost, kind,
                                                                out danceDefinition,
                                                                out musicDefinition,
                                                                out detail);
                    if (stereo == null)
                    {
                        return false;
                    }
                    session = NewSpiritSharedSession(visit, living, ghost, stereo, kind);
                    sSpiritSharedSessions[deadId] = session;
                    // Only slow dance takes an energy hold on the ghost, and it is stored on the
                    // session as EnergyHold.
                    if (kind == SpiritSharedKind.SlowDance)
                    {
                        session.EnergyHold = HoldSpiritVisitEnergy(ghost, session.DeadId);
                    }
                    // When the stereo is off, only the turn-on interaction is queued, as the
                    // session's Preparation with PreparingMusic set. The dance itself is not
                    // queued in this method.
                    if (musicDefinition != null)
                    {
                        SpiritVisitDanceMusic music = new SpiritVisitDanceMusic();
                        music.Shared = NewSpiritSharedActionState(session);
                        InitSpiritSharedNativeAction(music, musicDefinition, stereo, living,
                                                     InteractionPriorityLevel.UserDirected);
                        session.Preparation = music;
                        session.PreparingMusic = true;
                        bool musicQueued = living.InteractionQueue.AddNext(music);
                        Log("SPIRIT_SHARED " + kind + " QUEUE_MUSIC accepted=" +
                            (musicQueued ? "1" : "0") + " target=" + stereo.ObjectId);
                        if (!musicQueued)
                        {
                            EndSpiritSharedActivitySession(deadId, "music-queue-rejected", true);
                            detail = AfterlifeText.Detail("Игра не приняла включение музыки.", "The game could not turn on the music.");
                            return false;
                        }
                        detail = kind == SpiritSharedKind.SlowDance
                            ? AfterlifeText.Detail("Сим включит музыку и пригласит привидение на медленный танец.", "The Sim will turn on the music and invite the spirit to slow dance.")
                            : AfterlifeText.Detail("Сим включит музыку и пригласит привидение танцевать вместе.", "The Sim will turn on the music and invite the spirit to dance.");
                    }
                    else
                    {
                        // The stereo is already playing, so the dance is queued right away through
                        // QueueSpiritSharedDance.
                        if (!QueueSpiritSharedDance(session))
                        {
                            EndSpiritSharedActivitySession(deadId, "dance-queue-rejected", true);
                            detail = AfterlifeText.Detail("Игра не приняла совместный танец.", "The game could not start dancing together.");
                            return false;
                        }
                        detail = kind == SpiritSharedKind.SlowDance
                            ? AfterlifeText.Detail("Игра приняла приглашение на медленный танец вместе.", "The invitation to slow dance together was accepted.")
                            : AfterlifeText.Detail("Игра приняла приглашение танцевать вместе.", "The invitation to dance together was accepted.");
                    }
                }
                return true;
            }
            catch (ResetException)
            {
                // On a reset, any session created so far is ended and the reset is rethrown. Other
                // exceptions also end the session, but they are logged and turned into a false
                // result with a generic message.
                if (session != null)
                {
                    EndSpiritSharedActivitySession(deadId, "reset-during-queue", true);
                }
                throw;
            }
            catch (Exception exception)
            {
                if (session != null)
                {
                    EndSpiritSharedActivitySession(deadId, "exception-during-queue", true);
                }
                LogException("SPIRIT_SHARED " + kind + " START", exception);
                detail = AfterlifeText.Detail("Не удалось начать совместное действие. Подробности записаны в лог.", "Could not start the shared activity. Details have been written to the log.");
                return false;
            }
        }

        /// <summary>
        /// Matches only a non-null state that has the same living and dead ids as the visit and
        /// whose cleanup and run have not finished.
        /// </summary>
        private static bool SpiritSharedStateMatches(SpiritSharedActionState state,
                                                     SpiritVisitRecord visit)
        {
            return state != null && state.LivingId == visit.LivingId &&
                   state.DeadId == visit.DeadId && !state.CleanupFinished &&
                   !state.RunFinished;
        }

        /// <summary>
        /// Start, startup and energy-hold values are copied from the state as they are. EndsAt
        /// takes the earlier of the two times, so restoring can shorten a session but never extend
        /// it. For example, a session ending at 1000 ticks with a state ending at 800 ends at 800.
        /// </summary>
        private static void RestoreSpiritSharedTimes(SpiritSharedSession session,
                                                     SpiritSharedActionState state)
        {
            session.StartedAt = state.StartedAt;
            session.StartupUntil = state.StartupUntil;
            session.EndsAt = Math.Min(session.EndsAt, state.EndsAt);
            session.EnergyHold = state.EnergyHold;
        }
    }
}
