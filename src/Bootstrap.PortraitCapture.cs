/*
 * Runs shared activities between a living Sim and a visiting ghost, captures and restores grave
 * portrait images, buys play-catch items, and checks whether a ghost may follow its caller to a
 * lot. Shared games sit in the static sSpiritSharedGames list, apart from sessions, so a session
 * can be rebuilt for the same living and dead pair. Both portrait captures go through
 * ThumbnailManager.GeneratePromPicture inside a PortraitPrepareScope. The static
 * sPortraitNativeCaptureBusy flag lets only one capture run at a time. Purchases are guarded per
 * Sim by sSpiritSupplyPurchases, and any failed purchase is undone in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Objects.Toys;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Writes a log line only when one of eight watched table values differs from the snapshot
        /// kept in the session's LastPool fields. Repeated calls on an unchanged table therefore
        /// log nothing.
        /// </summary>
        private static void LogSpiritPoolPhase(SpiritSharedSession session, SpiritVisitRecord visit)
        {
            // Only pool sessions whose target is a PoolTable go on, and a destroyed table is
            // skipped.
            if (session.Kind != SpiritSharedKind.Pool || !(session.Target is PoolTable)) return;
            PoolTable table = (PoolTable)session.Target;
            if (table == null || table.HasBeenDestroyed) return;
            int state = (int)table.mCurrentGameState;
            int shot = table.mCurrentSequenceIndex;
            // The shooter is reduced to a Sim id, so the comparison below is by value and not by
            // object reference.
            ulong shooter = SpiritVisitSimId(table.mCurrentShooter);
            bool ready = table.AllPlayersReadyToStart();
            bool racked = table.mIsRackingDone;
            int cues = table.mCues == null ? 0 : table.mCues.Count;
            int failed = table.mFailedShots;
            string animation = table.mPreviousShotState;
            // The string == here compares animation names by value. Player counts are logged but
            // not compared, so a change only in those writes no line.
            if (state == session.LastPoolState && shot == session.LastPoolShot && shooter == session.LastPoolShooter &&
                ready == session.LastPoolReady && racked == session.LastPoolRacked && cues == session.LastPoolCues &&
                failed == session.LastPoolFailedShots && animation == session.LastPoolAnimation) return;
            // The snapshot is stored before logging, so the next call compares against these
            // values.
            session.LastPoolState = state;
            session.LastPoolShot = shot;
            session.LastPoolShooter = shooter;
            session.LastPoolReady = ready;
            session.LastPoolRacked = racked;
            session.LastPoolCues = cues;
            session.LastPoolFailedShots = failed;
            session.LastPoolAnimation = animation;
            Log("SPIRIT_SHARED Pool PHASE dead=" + session.DeadId +
                " state=" + table.mCurrentGameState + " sequence=" + shot +
                " shooter=" + shooter + " ready=" + (ready ? "1" : "0") +
                " rackingFlag=" + (racked ? "1" : "0") + " cues=" + cues +
                " failedShots=" + failed + " lastAnimation=" +
                (animation == null ? "none" : animation) + " players=" + table.mPlayers.Count +
                " expected=" + table.mExpectedPlayers.Count + " visit=" +
                SpiritSharedVisitClockText(visit.LivingId, visit.DeadId) +
                " livingPosition=" + session.Living.Position + " ghostPosition=" +
                session.Ghost.Position + " tablePosition=" + table.Position);
        }

        /// <summary>
        /// Marks the session's game inactive and takes it out of the global list. When cancelOwned
        /// is true, it also cancels every action recorded for each side. The game's energy hold is
        /// not released here.
        /// </summary>
        private static void EndSpiritSharedGame(SpiritSharedSession session, bool cancelOwned)
        {
            SpiritSharedGameState game = session.Game;
            // A session without a game returns at once.
            if (game == null) return;
            // ClaimSpiritGameQueue is called for each participant, the ghost with the flag true,
            // unless the world is closing or the participants fail validation.
            if (!sAfterlifeWorldClosing && SpiritSharedGameParticipantsValid(session, session.Living, session.Ghost))
            {
                ClaimSpiritGameQueue(session, session.Living, session.Ghost, false);
                ClaimSpiritGameQueue(session, session.Ghost, session.Living, true);
            }
            // Active is cleared before removal, so any other holder of this game object sees it as
            // ended.
            game.Active = false;
            if (sSpiritSharedGames != null) sSpiritSharedGames.Remove(game);
            if (cancelOwned)
            {
                for (int i = 0; i < game.LivingActions.Count; i++)
                    CancelSpiritSharedOwnedAction(session.Living, game.LivingActions[i], true);
                for (int i = 0; i < game.GhostActions.Count; i++)
                    CancelSpiritSharedOwnedAction(session.Ghost, game.GhostActions[i], true);
            }
        }

        /// <summary>
        /// Releases each game's energy hold with no Sim given, marks the game inactive, then
        /// empties the list. Null entries are skipped.
        /// </summary>
        private static void ClearSpiritSharedGamesOnQuit()
        {
            if (sSpiritSharedGames == null) return;
            for (int i = 0; i < sSpiritSharedGames.Count; i++)
            {
                SpiritSharedGameState game = sSpiritSharedGames[i];
                if (game == null) continue;
                ReleaseSpiritVisitEnergy(game.EnergyHold, null);
                game.Active = false;
            }
            sSpiritSharedGames.Clear();
        }

        /// <summary>
        /// Rebuilds a session from a stored game that matches both the visit's dead id and living
        /// id. It returns true after the first match that is still live.
        /// </summary>
        private static bool RestoreSpiritSharedGame(SpiritVisitRecord visit, Sim living, Sim ghost)
        {
            // The loop walks backward so RemoveAt does not skip entries. A null list starts it at
            // -1, so it never runs.
            for (int g = sSpiritSharedGames == null ? -1 : sSpiritSharedGames.Count - 1; g >= 0; g--)
            {
                SpiritSharedGameState game = sSpiritSharedGames[g];
                if (game == null) { sSpiritSharedGames.RemoveAt(g); continue; }
                if (game.DeadId != visit.DeadId || game.LivingId != visit.LivingId) continue;
                // A game is stale when it is inactive, its target is missing or destroyed, or its
                // end tick has passed. A stale game has its energy released to the ghost and is
                // dropped, and the search goes on.
                if (!game.Active || game.Target == null || game.Target.HasBeenDestroyed ||
                    game.EndsAt <= SimClock.CurrentTicks)
                {
                    ReleaseSpiritVisitEnergy(game.EnergyHold, ghost);
                    sSpiritSharedGames.RemoveAt(g);
                    continue;
                }
                SpiritSharedSession session = NewSpiritSharedSession(visit, living, ghost,
                    game.Target, (SpiritSharedKind)game.Kind);
                session.Game = game;
                session.EnergyHold = game.EnergyHold;
                // The game now points at the ghost passed in, the same one the new session uses.
                game.Ghost = ghost;
                session.StartedAt = game.StartedAt;
                session.StartupUntil = game.StartupUntil;
                // The session ends at the earlier time, for example visit end 5000 and game end
                // 4000 gives 4000.
                session.EndsAt = Math.Min(visit.EndsAtTicks, game.EndsAt);
                session.Together = game.Together;
                // A pool game stays together only if the pair is still playing. Otherwise Together
                // is cleared on both the session and the game.
                if (session.Kind == SpiritSharedKind.Pool && !SpiritGamePairPlaying(session))
                    session.Together = game.Together = false;
                // The game's root action becomes the session's living action, and the session
                // takes ownership of the living Sim.
                session.LivingAction = game.Root;
                session.OwnsLiving = true;
                // The session is registered under the dead id and replaces any session already
                // stored there.
                sSpiritSharedSessions[visit.DeadId] = session;
                CaptureSpiritGameContinuations(game);
                Log("SPIRIT_SHARED " + session.Kind + " SESSION_RESTORED dead=" + game.DeadId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Renders the grave owner's first stored everyday outfit through the prom picture
        /// generator, keyed by the grave's object id. A preparation scope runs subject.Prepare
        /// during the render. On success the key is marked in use and returned with true, and
        /// detail always names the outcome.
        /// </summary>
        private static bool TryCaptureSavedOutfitPortrait(Urnstone grave,
            out ResourceKey pictureKey, out string detail)
        {
            // Both out values are set first, so every early return leaves an invalid key and a
            // default detail.
            pictureKey = ResourceKey.kInvalidResourceKey;
            detail = "outfit-subject-unavailable";
            if (sAfterlifeWorldClosing || grave == null || grave.HasBeenDestroyed ||
                grave.ObjectId == ObjectGuid.InvalidObjectGuid) return false;
            SimDescription description = grave.DeadSimsDescription;
            if (description == null || !IsHumanTownieDescription(description)) return false;
            // Only children and teens or older go on, and other ages get their own detail.
            if (!description.Child && !description.TeenOrAbove)
            {
                detail = "outfit-age-without-solo-pose";
                return false;
            }
            if (!GameUtils.IsInstalled(ProductVersion.EP4))
            {
                detail = "generations-not-installed"; return false;
            }
            // Only one capture may run at a time, and none while the world is compositing.
            if (sPortraitNativeCaptureBusy || World.sIsCompositing)
            {
                detail = "outfit-capture-busy"; return false;
            }

            PortraitPrepareScope scope = null;
            bool captured = false;
            bool result = false;
            // The busy flag is set just before the try block, so the finally block always clears
            // it.
            sPortraitNativeCaptureBusy = true;
            try
            {
                SimOutfit storedOutfit = description.GetOutfit(OutfitCategories.Everyday, 0);
                if (storedOutfit == null || storedOutfit.Key == ResourceKey.kInvalidResourceKey)
                {
                    detail = "stored-everyday-outfit-missing"; return false;
                }
                SavedOutfitPortraitSubject subject = new SavedOutfitPortraitSubject(description,
                    storedOutfit);
                // The scope is keyed to the grave's object id, the same id passed to the generator
                // below.
                scope = new PortraitPrepareScope(grave.ObjectId.Value,
                    ThumbnailManager.sInstance, subject.Prepare);
                if (!scope.Install())
                {
                    detail = scope.InstallReason; return false;
                }
                LogPortraitPersistence("PORTRAIT_OUTFIT_BEGIN simId=" +
                    description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " requestGrave=" + grave.ObjectId.ToString() +
                    " temporaryGameSim=0");
                // The second id is 0, so the generator renders one subject.
                bool returned = ThumbnailManager.GeneratePromPicture(grave.ObjectId.Value, 0UL,
                    ThumbnailSizeMask.ExtraLarge, out pictureKey);
                // Everything is checked again after generation. If the world is closing, the grave
                // is destroyed or changed owner, the generator failed, the hook did not apply, or
                // the key or resource is missing, the result is rejected.
                if (sAfterlifeWorldClosing || grave.HasBeenDestroyed ||
                    grave.DeadSimsDescription != description || !returned || !scope.Applied ||
                    pictureKey == ResourceKey.kInvalidResourceKey ||
                    !World.ResourceExists(pictureKey))
                {
                    detail = "outfit-generator-or-preparation-rejected"; return false;
                }
                // The texture is marked in use before captured is set. If captured stays false,
                // the finally block unmarks any produced key.
                World.SetIsPaintingTextureInUse(pictureKey, true, false);
                captured = true;
                detail = "generator=PromStoredOutfit; framing=PhotoBoothPortrait; temporaryGameSim=0";
                result = true;
            }
            catch (ResetException) { throw; }
            catch (Exception caught)
            {
                detail = caught.GetType().Name;
                LogException("GRAVE_PORTRAIT OUTFIT_CAPTURE", caught);
            }
            finally
            {
                // The nested finally still clears the busy flag and releases the key even if
                // Dispose throws.
                try { if (scope != null) scope.Dispose(); }
                finally
                {
                    sPortraitNativeCaptureBusy = false;
                    // Any key produced without a capture, for example one rejected at the check
                    // above, is unmarked and the out value is reset to invalid.
                    if (!captured && pictureKey != ResourceKey.kInvalidResourceKey)
                    {
                        try { World.SetIsPaintingTextureInUse(pictureKey, false, false); } catch { }
                        pictureKey = ResourceKey.kInvalidResourceKey;
                    }
                }
                // The end log runs on every path through the try block. The description is
                // non-null here because the null checks happen before the try.
                LogPortraitPersistence("PORTRAIT_OUTFIT_END simId=" +
                    description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " retained=" + (captured ? "1" : "0") + " detail=" + SafeName(detail));
            }
            return result;
        }

        /// <summary>
        /// Renders a living human Sim, teen or older, by its own object id. The scope here has no
        /// prepare callback and its Install result is not checked. Success does not need the
        /// framing to apply, because Applied only changes the detail text.
        /// </summary>
        private static bool TryCaptureNativeSinglePortrait(SimDescription description,
            Sim renderSim, out ResourceKey pictureKey)
        {
            pictureKey = ResourceKey.kInvalidResourceKey;
            string detail = "not-started";
            bool returned = false;
            bool applied = false;
            // started records whether this call set the busy flag, so the finally block clears
            // only a flag it owns.
            bool started = false;
            PortraitPrepareScope scope = null;
            try
            {
                if (sAfterlifeWorldClosing || description == null || renderSim == null ||
                    renderSim.HasBeenDestroyed ||
                    renderSim.ObjectId == ObjectGuid.InvalidObjectGuid)
                {
                    detail = "invalid-live-subject"; return false;
                }
                if (description.IsDead || !renderSim.IsHuman || !description.TeenOrAbove)
                {
                    detail = "unsupported-live-subject"; return false;
                }
                if (!GameUtils.IsInstalled(ProductVersion.EP4))
                {
                    detail = "generations-not-installed"; return false;
                }
                if (World.sIsCompositing)
                {
                    detail = "compositing-busy"; return false;
                }
                if (sPortraitNativeCaptureBusy)
                {
                    detail = "portrait-capture-busy"; return false;
                }
                sPortraitNativeCaptureBusy = true;
                started = true;
                scope = new PortraitPrepareScope(renderSim.ObjectId.Value,
                    ThumbnailManager.sInstance);
                // The Install result is ignored, and only its reason goes into the begin log.
                scope.Install();
                LogPortraitPersistence("PORTRAIT_SINGLE_CAPTURE_BEGIN simId=" +
                    description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " generator=PromLivingSingle partner=0 size=ExtraLarge selectable=" +
                    (renderSim.IsSelectable ? "1" : "0") + " framing=PhotoBoothPortrait hook=" +
                    scope.InstallReason);
                returned = ThumbnailManager.GeneratePromPicture(renderSim.ObjectId.Value, 0UL,
                    ThumbnailSizeMask.ExtraLarge, out pictureKey);
                // Failures from here on only reset the out key. The texture is marked in use only
                // after every check passes, so there is nothing to unmark.
                if (sAfterlifeWorldClosing)
                {
                    detail = "world-closing-after-capture";
                    pictureKey = ResourceKey.kInvalidResourceKey;
                    return false;
                }
                if (!returned || pictureKey == ResourceKey.kInvalidResourceKey)
                {
                    detail = "native-generator-rejected";
                    pictureKey = ResourceKey.kInvalidResourceKey;
                    return false;
                }
                if (!World.ResourceExists(pictureKey))
                {
                    detail = "generated-resource-unavailable";
                    pictureKey = ResourceKey.kInvalidResourceKey;
                    return false;
                }
                World.SetIsPaintingTextureInUse(pictureKey, true, false);
                // An unapplied framing still returns true and only changes the reason.
                applied = scope.Applied;
                detail = applied ? "portrait-generated-awaiting-game-test" :
                    "prom-generated-framing-not-applied";
                return true;
            }
            catch (ResetException)
            {
                // The key is cleared before the rethrow, so a reset leaves no key in the out
                // value.
                pictureKey = ResourceKey.kInvalidResourceKey;
                throw;
            }
            catch (Exception caught)
            {
                detail = caught.GetType().Name;
                pictureKey = ResourceKey.kInvalidResourceKey;
                return false;
            }
            finally
            {
                try { if (scope != null) scope.Dispose(); }
                finally
                {
                    if (started) sPortraitNativeCaptureBusy = false;
                }
                // The end log reads the scope's counters and restore reason. A null description is
                // logged as 0, and while the world is closing the resource lookup is skipped.
                LogPortraitPersistence("PORTRAIT_SINGLE_CAPTURE_END simId=" +
                    (description == null ? "0" : description.SimDescriptionId.ToString(
                        CultureInfo.InvariantCulture)) +
                    " generator=PromLivingSingle returned=" + (returned ? "1" : "0") +
                    " key=" + PortraitKeyText(pictureKey) + " resourceExists=" +
                    (sAfterlifeWorldClosing ? "world-closing" :
                        PortraitResourceExists(pictureKey)) +
                    " nativeSaveVerified=0 framingApplied=" +
                    (scope != null && scope.Applied ? "1" : "0") +
                    " prepareCalls=" + (scope == null ? "0" : scope.PrepareCount.ToString(
                        CultureInfo.InvariantCulture)) + " hookRestored=" +
                    (scope == null ? "not-installed" : scope.RestoreReason) +
                    " reason=" + detail);
            }
        }

        /// <summary>
        /// True only when the frame and the grave both exist and the grave's dead Sim has the
        /// record's id. Any exception while reading counts as false.
        /// </summary>
        private static bool PortraitFrameBelongsToRecord(PortraitPersistenceRecord record)
        {
            if (record == null || record.Frame == null || record.Frame.HasBeenDestroyed ||
                record.Grave == null || record.Grave.HasBeenDestroyed) return false;
            try
            {
                return record.Grave.DeadSimsDescription != null &&
                    record.Grave.DeadSimsDescription.SimDescriptionId == record.SimId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebinds the record's expected image key to its frame. It returns true only when the work
        /// is put off because the world is compositing. Every other path returns false, including a
        /// successful rebind.
        /// </summary>
        private static bool RestoreExistingPortraitImage(PortraitPersistenceRecord record)
        {
            if (sAfterlifeWorldClosing || !PortraitFrameBelongsToRecord(record)) return false;
            Photograph frame = record.Frame;
            ResourceKey current = frame.PictureKey;
            // A frame that holds a different non-empty key is left alone. An empty or matching key
            // goes on.
            if (current != record.ExpectedKey && current != ResourceKey.kInvalidResourceKey)
            {
                LogPortraitPersistence("PORTRAIT_SINGLE_LOAD skipped=frame-key-conflict simId=" +
                    record.SimId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            if (World.sIsCompositing) return true;
            // The painting stage must equal the recorded stage and be at most 5.
            if (frame.mPaintingStage != record.ExpectedStage || frame.mPaintingStage > 5U)
            {
                LogPortraitPersistence("PORTRAIT_SINGLE_LOAD skipped=frame-stage-changed simId=" +
                    record.SimId.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            try
            {
                // A missing image is logged together with whether the record holds an image
                // archive id.
                if (record.ExpectedKey == ResourceKey.kInvalidResourceKey ||
                    !World.ResourceExists(record.ExpectedKey))
                {
                    LogPortraitPersistence("PORTRAIT_SINGLE_LOAD image-missing simId=" +
                        record.SimId.ToString(CultureInfo.InvariantCulture) + " key=" +
                        PortraitKeyText(record.ExpectedKey) + " q29qArchiveAbandoned=" +
                        (record.ImageArchiveId != 0UL ? "1" : "0") +
                        " exactOriginalRecovered=0");
                    return false;
                }
                // The texture is marked in use before the key is written straight into the field.
                // UpdatePaintingStage then refreshes the frame.
                World.SetIsPaintingTextureInUse(record.ExpectedKey, true, false);
                frame.mPictureKey = record.ExpectedKey;
                frame.UpdatePaintingStage();
                LogPortraitFrameState("PORTRAIT_LOAD_AFTER_SINGLE_REBIND", record);
            }
            catch (ResetException) { throw; }
            catch (Exception caught)
            {
                LogPortraitPersistence("PORTRAIT_SINGLE_LOAD error=" + caught.GetType().Name +
                    " simId=" + record.SimId.ToString(CultureInfo.InvariantCulture));
            }
            return false;
        }

        /// <summary>
        /// When work was put off, schedules a one-second alarm that runs
        /// AuditLoadedGravePortraitPersistence again. Scheduling stops once sPortraitLoadAttempts
        /// reaches 5, and this method reads that counter but never changes it.
        /// </summary>
        private static void RetryPortraitLoadIfNeeded(bool deferred)
        {
            if (!deferred || sAfterlifeWorldClosing) return;
            if (sPortraitLoadAttempts >= 5)
            {
                LogPortraitPersistence("PORTRAIT_SINGLE_LOAD deferred-retry-limit");
                return;
            }
            try
            {
                // The alarm is NeverPersisted, so a pending retry is not saved with the game.
                AlarmManager.Global.AddAlarm(1f, TimeUnit.Seconds,
                    AuditLoadedGravePortraitPersistence,
                    "Afterlife portrait load audit retry", AlarmType.NeverPersisted, null);
            }
            catch (Exception caught)
            {
                LogPortraitPersistence("PORTRAIT_SINGLE_LOAD retry-schedule-error=" +
                    caught.GetType().Name);
            }
        }

        /// <summary>
        /// Returns the first inventory item that is a FlyingDisc when disc is true, or a baseball
        /// when it is false. Each item is checked against the inventory again, and null comes back
        /// when none match.
        /// </summary>
        private static PlayCatchObject FindSpiritVisitSupply(Sim living, bool disc)
        {
            if (living == null || living.HasBeenDestroyed || living.Inventory == null) return null;
            List<PlayCatchObject> carried = living.Inventory.FindAll<PlayCatchObject>(false);
            for (int i = 0; carried != null && i < carried.Count; i++)
            {
                PlayCatchObject candidate = carried[i];
                if (candidate == null || candidate.HasBeenDestroyed ||
                    !living.Inventory.Contains(candidate)) continue;
                if ((disc && candidate is FlyingDisc) || (!disc && candidate.IsBaseball))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the item is already carried or was bought. A purchase creates the
        /// object out of the world, reads its Value as the price, adds it to the inventory and only
        /// then charges the household. Any exit before purchased is set lets the finally block
        /// refund and destroy the object.
        /// </summary>
        private static bool EnsureSpiritVisitSupply(Sim living, bool disc, out string detail)
        {
            detail = AfterlifeText.Detail("Не удалось приобрести предмет для бросков.",
                "Could not buy an item for playing catch.");
            if (sAfterlifeWorldClosing || living == null || living.HasBeenDestroyed ||
                living.Inventory == null) return false;
            string itemName = disc ? AfterlifeText.Detail("фрисби", "a frisbee") :
                AfterlifeText.Detail("мяч", "a ball");
            // A disc needs the EP9 check to pass.
            if (disc && !GameUtils.IsInstalled(ProductVersion.EP9))
            {
                detail = AfterlifeText.Detail("Для фрисби нужно дополнение «Студенческая жизнь».",
                    "A frisbee requires University Life."); return false;
            }
            if (FindSpiritVisitSupply(living, disc) != null)
            {
                detail = AfterlifeText.Detail("В багаже уже есть ", "The inventory already contains ") + itemName + ".";
                return true;
            }

            ulong livingId = SpiritVisitSimId(living);
            // This return comes before the guard entry is added, so it needs no cleanup.
            if (livingId == 0UL || living.Household == null) return false;
            // Only one purchase may run per Sim at a time.
            if (sSpiritSupplyPurchases.ContainsKey(livingId))
            {
                detail = AfterlifeText.Detail("Подождите: покупка для этого сима уже выполняется.",
                    "Please wait: a purchase for this Sim is already in progress."); return false;
            }
            // The guard is set before the try block, and the finally block removes it on every
            // exit.
            sSpiritSupplyPurchases[livingId] = true;
            Inventory inventory = living.Inventory;
            Household household = living.Household;
            IGameObject created = null;
            bool purchased = false;
            int price = 0;
            // A value of -1 means no charge was made, so no refund is owed.
            int fundsBefore = -1;
            try
            {
                created = GlobalFunctions.CreateObjectOutOfWorld(disc ? "flyingDisc" : "BaseBall",
                    disc ? ProductVersion.EP9 : ProductVersion.BaseGame);
                PlayCatchObject catchItem = created as PlayCatchObject;
                if (catchItem == null || catchItem.HasBeenDestroyed ||
                    (disc ? !(catchItem is FlyingDisc) : !catchItem.IsBaseball))
                {
                    detail = AfterlifeText.Detail("Игра не смогла создать ", "The game could not create ") +
                        itemName + ".";
                    return false;
                }
                price = catchItem.Value;
                // A price of zero or less is rejected before anything is added or charged.
                if (price <= 0)
                {
                    detail = AfterlifeText.Detail("Игра не сообщила цену предмета «", "The game did not provide a price for «") +
                        itemName + "».";
                    return false;
                }
                // The inventory is checked again after creation. If an item is now there, this
                // returns true, and the new object is destroyed in the finally block because
                // purchased stays false.
                if (FindSpiritVisitSupply(living, disc) != null)
                {
                    detail = AfterlifeText.Detail("В багаже уже есть ", "The inventory already contains ") + itemName + ".";
                    return true;
                }
                // Reference checks confirm that the Sim still has the same inventory and household
                // objects captured earlier.
                if (sAfterlifeWorldClosing || living.HasBeenDestroyed ||
                    !ReferenceEquals(living.Inventory, inventory) ||
                    !ReferenceEquals(living.Household, household))
                    return false;
                if (household.FamilyFunds < price)
                {
                    detail = AfterlifeText.Detail("Не хватает денег на ", "Not enough money for ") + itemName +
                        AfterlifeText.Detail(": нужно §", "; required: §") + price + ".";
                    Log("SPIRIT_SUPPLY NO_FUNDS living=" + livingId + " item=" + itemName +
                        " price=" + price);
                    return false;
                }
                // The item is added before any charge, so a failed add costs nothing.
                if (!inventory.TryToAdd(catchItem) || !inventory.Contains(catchItem))
                {
                    detail = AfterlifeText.Detail("Не удалось положить ", "Could not add ") + itemName +
                        AfterlifeText.Detail(" в багаж; деньги не списаны.", " to the inventory; no money was charged.");
                    return false;
                }
                // The same checks run again after the add. Failing them leaves purchased false, so
                // the finally block removes the added item.
                if (sAfterlifeWorldClosing || living.HasBeenDestroyed ||
                    !ReferenceEquals(living.Inventory, inventory) ||
                    !ReferenceEquals(living.Household, household) ||
                    household.FamilyFunds < price) return false;
                // Funds are recorded just before the debit so the finally block can spot an
                // unfinished charge.
                fundsBefore = household.FamilyFunds;
                household.ModifyFamilyFunds(-price);
                purchased = true;
                detail = AfterlifeText.Detail("Куплен ", "Purchased ") + itemName +
                    AfterlifeText.Detail(" за §", " for §") + price +
                    AfterlifeText.Detail("; предмет в багаже вызвавшего сима.", "; the item is in the calling Sim's inventory.");
                Log("SPIRIT_SUPPLY BOUGHT living=" + livingId + " item=" + itemName +
                    " price=" + price + " object=" + catchItem.ObjectId +
                    " inventory=1");
                return true;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception caught)
            {
                LogException("SPIRIT_SUPPLY PURCHASE", caught);
                return false;
            }
            finally
            {
                if (!purchased)
                {
                    // A refund happens only if the funds show exactly this charge. For example,
                    // with 500 before and a price of 20, the funds must read 480.
                    if (fundsBefore >= 0 && household.FamilyFunds == fundsBefore - price)
                    {
                        try { household.ModifyFamilyFunds(price); }
                        catch (Exception caught) { LogException("SPIRIT_SUPPLY REFUND", caught); }
                    }
                    // The created object is forced out of the inventory if it is there, then
                    // destroyed. Each step logs its own failure.
                    if (created != null)
                    {
                        try
                        {
                            if (inventory.Contains(created)) inventory.RemoveByForce(created);
                        }
                        catch (Exception caught)
                        {
                            LogException("SPIRIT_SUPPLY REMOVE_FAILED", caught);
                        }
                        try { created.Destroy(); }
                        catch (Exception caught)
                        {
                            LogException("SPIRIT_SUPPLY DESTROY_FAILED", caught);
                        }
                    }
                }
                sSpiritSupplyPurchases.Remove(livingId);
            }
        }

        /// <summary>
        /// Makes sure the Sim has a baseball, and also a disc when EP9 is installed. Without EP9
        /// the disc counts as satisfied. Any failure shows one debug-alert notification.
        /// </summary>
        private static void EnsureSpiritVisitSupplies(Sim living)
        {
            string baseballDetail;
            bool baseball = EnsureSpiritVisitSupply(living, false, out baseballDetail);
            string discDetail = "";
            bool disc = !GameUtils.IsInstalled(ProductVersion.EP9) ||
                EnsureSpiritVisitSupply(living, true, out discDetail);
            if (baseball && disc) return;
            // The first failing detail is used, and if both fail the disc detail follows on a new
            // line.
            string warning = !baseball ? baseballDetail : discDetail;
            if (!baseball && !disc) warning += "\n" + discDetail;
            try
            {
                StyledNotification.Show(new StyledNotification.Format(warning,
                    StyledNotification.NotificationStyle.kDebugAlert));
            }
            catch (ResetException) { throw; }
            catch { }
        }

        /// <summary>
        /// Finds the lot the caller is heading to or standing on. It first looks at running queue
        /// actions: GoHome gives the home lot, and VisitLot or VisitCommunityLot gives the target
        /// lot. If none gives a lot, it falls back to the physical lot. It returns null when only a
        /// world lot or no lot is found.
        /// </summary>
        private static Lot SpiritVisitCallerDestination(Sim caller)
        {
            if (caller == null || caller.HasBeenDestroyed) return null;
            if (caller.InteractionQueue != null)
            {
                List<InteractionInstance> queue = SpiritTvQueueSnapshot(caller);
                for (int i = 0; i < queue.Count; i++)
                {
                    InteractionInstance action = queue[i];
                    if (action == null || !ReferenceEquals(action.InstanceActor, caller) ||
                        action.Cancelled) continue;
                    // An action counts as running if it is the current interaction, the transition
                    // interaction, or reported running by the queue.
                    bool running = ReferenceEquals(action, caller.CurrentInteraction) ||
                        ReferenceEquals(action, caller.InteractionQueue.TransitionInteraction) ||
                        caller.InteractionQueue.IsRunning(action, false);
                    if (!running) continue;
                    Lot destination = null;
                    if (action is GoHome) destination = caller.LotHome;
                    else if (action is VisitLot || action is VisitCommunityLot)
                        destination = action.Target as Lot;
                    if (destination != null && !destination.IsWorldLot) return destination;
                }
            }
            Lot physical = SpiritSharedPhysicalLot(caller);
            if (physical == null || physical.IsWorldLot) return null;
            return physical;
        }

        /// <summary>
        /// Allows travel only when every object is alive and the destination is not a world lot.
        /// The ghost must carry the dead id, and the caller's visit must exist, have farewell stage
        /// 0 and not be expired. The destination must also match the caller's expected lot, and no
        /// expected lot allows any destination.
        /// </summary>
        internal static bool SpiritVisitTravelAllowed(Sim ghost, Sim caller, ulong deadId,
            Lot destination)
        {
            if (sAfterlifeWorldClosing || ghost == null || caller == null ||
                ghost.HasBeenDestroyed || caller.HasBeenDestroyed || destination == null ||
                destination.HasBeenDestroyed || destination.IsWorldLot ||
                SpiritVisitSimId(ghost) != deadId) return false;
            SpiritVisitRecord visit = FindSpiritVisitRecord(SpiritVisitSimId(caller), deadId);
            if (visit == null || visit.FarewellStage != 0 ||
                visit.EndsAtTicks <= SimClock.CurrentTicks) return false;
            Lot expected = SpiritVisitCallerDestination(caller);
            return expected == destination || expected == null;
        }

        /// <summary>
        /// True only for a SpiritVisitTravelFollow whose Caller is this caller and whose actor,
        /// dead id and target still pass the travel check.
        /// </summary>
        private static bool SpiritVisitOwnsTravel(InteractionInstance action, Sim caller)
        {
            SpiritVisitTravelFollow follow = action as SpiritVisitTravelFollow;
            return follow != null && ReferenceEquals(follow.Caller, caller) &&
                SpiritVisitTravelAllowed(follow.Actor, caller, follow.DeadId, follow.Target);
        }
    }
}
