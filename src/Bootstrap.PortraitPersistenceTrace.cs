/*
 * Places a dead Sim's real urnstone on a burial lot and follows the grave portrait through save
 * and load by writing a separate trace file. Burial uses TryMoveRealUrnstoneToBurialSlot, which
 * pulls the urn out of any inventory, re-adds it to the world at the requested transform and
 * reports success only after checking the final lot and position. TryCreateMissingNativeUrnstone
 * asks the game to build a grave once the death is recorded. TrackPortraitPersistence registers
 * each portrait frame once in the shared sPortraitPersistenceRecords list. LogPortraitBeforeSave
 * and AuditLoadedGravePortraitPersistence then log each record's key, resource and stage, and the
 * audit hands its result to RetryPortraitLoadIfNeeded. The remaining helpers place the portrait
 * overlay and look up colour constructors and design-like member names by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.UI;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Photo, picture key and Sim id for the grave portrait test; ClearGravePortraitTest resets
        /// all three together, with 0 and kInvalidResourceKey meaning no test is active.
        /// </summary>
        private static Photograph sGravePortraitTestPhoto;
        private static ResourceKey sGravePortraitTestPictureKey;
        private static ulong sGravePortraitTestSimId;
        /// <summary>
        /// Counts audit runs that get past the world-closing check; it is only logged and never
        /// reset here.
        /// </summary>
        private static int sPortraitLoadAttempts;
        /// <summary>
        /// Handle of the portrait trace export file; 0 means it is not open yet, so
        /// LogPortraitPersistence opens it on first use.
        /// </summary>
        private static uint sPortraitPersistenceTraceHandle;
        // Grave portrait placement (metres) in front of / above the gravestone's origin. The tuned offsets
        // are recorded nowhere in src/: 0 (no offset) until they are tuned again.
        internal const float GravePortraitStandingForwardOffset = 0f;
        internal const float GravePortraitTallForwardOffset = 0f;
        internal const float GravePortraitTallHeightOffset = 0f;
        // Upward tilt of a medium grave's portrait.
        internal const float GravePortraitTiltUpDegrees = 30f;

        /// <summary>
        /// Looks up a World.AddObjectToScene overload by reflection, because the method may not be
        /// public, and calls the first one whose single parameter accepts the urn's boxed ObjectId.
        /// </summary>
        private static void TryAddRealUrnToScene(Urnstone grave)
        {
            if (grave == null) return;
            try
            {
                MethodInfo[] methods = typeof(Sims3.SimIFace.World).GetMethods(
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    // Overloads with other names or other parameter counts are skipped, so only a
                    // one-argument AddObjectToScene is ever called.
                    if (method == null || method.Name != "AddObjectToScene") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1) continue;
                    object objectId = grave.ObjectId;
                    if (objectId == null) continue;
                    Type valueType = objectId.GetType();
                    // The exact-type test backs up IsAssignableFrom; either one lets the boxed id
                    // pass to Invoke without conversion.
                    if (!parameters[0].ParameterType.IsAssignableFrom(valueType) &&
                        parameters[0].ParameterType != valueType) continue;
                    method.Invoke(null, new object[] { objectId });
                    Log("REAL_BURIAL ADD_TO_SCENE method=" + MethodSignature(method));
                    return;
                }
                // Reached only when no overload matched; reflection or invoke failures go to the
                // catch instead, so the method never throws.
                Log("REAL_BURIAL ADD_TO_SCENE method=missing");
            }
            catch (Exception ex) { LogException("REAL_BURIAL ADD_TO_SCENE", ex); }
        }

        /// <summary>
        /// Returns true only when the urn ends up on the target lot within 0.5 m of the requested
        /// position horizontally. detail then holds a summary for the caller, and on failure it
        /// holds a reason.
        /// </summary>
        private static bool TryMoveRealUrnstoneToBurialSlot(Urnstone grave, Lot lot, Vector3 position, Vector3 forward, out string detail)
        {
            detail = "";
            if (grave == null || lot == null)
            {
                detail = "grave/lot missing";
                return false;
            }
            string before = DescribeRealUrnstone(grave);
            string inventory;
            // Inventory removal runs first, and its log text is kept for every detail message.
            // fromInventory then decides whether the urn needs a scene add and a fade-in.
            bool fromInventory = TryRemoveRealUrnFromInventory(grave, out inventory);
            try
            {
                bool placedOnLot = false;
                ulong currentLotId = 0UL;
                try
                {
                    placedOnLot = grave.LotCurrent != null;
                    if (placedOnLot) currentLotId = grave.LotCurrent.LotId;
                }
                catch { }
                // An urn on a different lot is taken out of the world so the AddToWorld below puts
                // it on the target lot; an urn already on the target lot is only moved.
                if (placedOnLot && currentLotId != lot.LotId)
                {
                    InvokeFirstNoArgMethod(grave, new string[] { "RemoveFromWorld" });
                    placedOnLot = false;
                }
                grave.SetPosition(position);
                grave.SetForward(forward);
                // AddToWorld runs only when the urn is not already on the target lot; an urn that
                // came from an inventory is first added to the scene and then faded in.
                if (!placedOnLot)
                {
                    if (fromInventory) TryAddRealUrnToScene(grave);
                    try { grave.AddToWorld(); }
                    catch (Exception ex) { LogException("REAL_BURIAL ADD_TO_WORLD", ex); }
                    if (fromInventory)
                    {
                        try { grave.FadeIn(); }
                        catch (Exception ex) { LogException("REAL_BURIAL FADE_IN", ex); }
                    }
                }
                // Position and facing are set a second time after the scene and world adds, so the
                // requested transform is the last one applied before the checks below.
                grave.SetPosition(position);
                grave.SetForward(forward);
                // Sets a PlacedInGraveyard flag, or the mPlacedInGraveyard field, wherever it
                // exists in the type hierarchy, then calls the hand-tool movement handler to
                // refresh the urn's visual state.
                WriteHierarchyMember(grave, true, new string[] { "PlacedInGraveyard", "mPlacedInGraveyard" });
                try { grave.OnHandToolMovement(); }
                catch (Exception ex) { LogException("REAL_BURIAL VISUAL_STATE", ex); }
                bool isOutside = false;
                bool hasParent = false;
                // These reads only feed the log line; a throwing getter leaves the value false.
                try { isOutside = grave.IsOutside; } catch { }
                try { hasParent = ReadHierarchyMember(grave, new string[] { "Parent", "mParent" }) != null; } catch { }
                Log("REAL_BURIAL VISUAL isOutside=" + (isOutside ? "1" : "0") + " hasParent=" + (hasParent ? "1" : "0") +
                    " fromInventory=" + (fromInventory ? "1" : "0") + " objectId=" + grave.ObjectId);
                Vector3 actual = grave.Position;
                float dx = actual.x - position.x;
                float dz = actual.z - position.z;
                bool returned = false;
                try { returned = grave.LotCurrent != null && grave.LotCurrent.LotId == lot.LotId; }
                catch { }
                // The squared horizontal distance is compared with 0.25, so the limit is 0.5 m.
                // For example, dx=0.3 and dz=0.4 give 0.09+0.16=0.25, which still passes, while
                // dx=0.4 and dz=0.4 give 0.32 and fail.
                if (!returned || dx * dx + dz * dz > 0.25f)
                {
                    detail = "Перенос не закрепился. actual=" + FormatVector(actual) + "; expectedLot=" + lot.LotId.ToString(CultureInfo.InvariantCulture) +
                        "; state=" + DescribeRealUrnstone(grave) + "; inventory=" + inventory;
                    return false;
                }
                detail = "placed=1; inventory={" + inventory + "}; objectId=" + grave.ObjectId +
                    "; position=" + FormatVector(actual) + "; portrait=after-commit";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message + "; before=" + before + "; inventory=" + inventory;
                LogException("REAL_BURIAL MOVE", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns a game-created urnstone for the Sim, or null with a reason in detail. It needs a
        /// non-zero SimDescriptionId and a recorded death.
        /// </summary>
        private static Urnstone TryCreateMissingNativeUrnstone(SimDescription description, out string detail)
        {
            detail = "";
            if (description == null || description.SimDescriptionId == 0UL)
            {
                detail = "SimDescription потерян.";
                return null;
            }
            bool isDead = false;
            SimDescription.DeathType deathStyle = SimDescription.DeathType.None;
            Sim createdSim = null;
            bool destroyed = false;
            // Every state read is guarded on its own, so a getter that throws only leaves its
            // default in place: false, None or null.
            try { isDead = description.IsDead; } catch { }
            try { deathStyle = description.DeathStyle; } catch { }
            try
            {
                createdSim = description.CreatedSim;
                destroyed = createdSim != null && createdSim.HasBeenDestroyed;
            }
            catch { }
            // A death counts as recorded when IsDead is true or DeathStyle is not None; a Sim that
            // is neither is refused before any grave is created.
            if (!isDead && deathStyle == SimDescription.DeathType.None)
            {
                detail = "смерть EA ещё не зафиксирована: isDead=0; deathStyle=None; createdSim=" +
                    (createdSim == null ? "null" : (destroyed ? "destroyed" : "alive"));
                return null;
            }
            Log("REAL_BURIAL DEATH_COMMIT simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " isDead=" + (isDead ? "1" : "0") + " deathStyle=" + deathStyle.ToString() +
                " createdSim=" + (createdSim == null ? "null" : (destroyed ? "destroyed" : "present")));
            try
            {
                Urnstone urn = Urnstone.CreateGrave(description, false, true);
                if (urn == null)
                {
                    detail = "EA Urnstone.CreateGrave(SimDescription,false,true) returned null";
                    Log("REAL_BURIAL NATIVE_RECOVERY FAIL simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " reason=create returned null");
                    return null;
                }
                // The new urn is accepted only if RealUrnBelongsToSim links it to this
                // SimDescriptionId; otherwise the urn is not returned.
                if (!RealUrnBelongsToSim(urn, description.SimDescriptionId))
                {
                    detail = "EA создала Urnstone, но он не связан с нужным SimDescription";
                    Log("REAL_BURIAL NATIVE_RECOVERY FAIL simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " state=" + SafeName(DescribeRealUrnstone(urn)));
                    return null;
                }
                detail = "EA native CreateGrave(SimDescription,false,true)";
                Log("REAL_BURIAL NATIVE_RECOVERY PASS simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " sim=" + SafeName(description.FullName) + " state=" + SafeName(DescribeRealUrnstone(urn)));
                return urn;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("REAL_BURIAL NATIVE_RECOVERY", ex);
                return null;
            }
        }

        /// <summary>
        /// Appends one sanitised, timestamped row to the trace export file. Any failure is
        /// swallowed so tracing never interrupts gameplay.
        /// </summary>
        private static void LogPortraitPersistence(string message)
        {
            try
            {
                // The file is opened lazily and the header is written once. If CreateExportFile
                // leaves the handle at 0, the call returns and the next call tries again.
                if (sPortraitPersistenceTraceHandle == 0U)
                {
                    const string header = "PORTRAIT_TRACE version=0.1.93 imageSource=native-single q29qArchive=abandoned\r\n";
                    Simulator.CreateExportFile(ref sPortraitPersistenceTraceHandle, "Afterlife__");
                    if (sPortraitPersistenceTraceHandle == 0U) return;
                    // The script-error append takes a char array, and each write here ends with a
                    // '\0' terminator.
                    Simulator.AppendToScriptErrorFile(sPortraitPersistenceTraceHandle, (header + "\0").ToCharArray());
                }
                string row = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + (message ?? "");
                // Rows are cut to 800 characters and each character outside printable ASCII is
                // replaced. Control characters become spaces and anything above '~', such as
                // Cyrillic, becomes '?'.
                if (row.Length > 800) row = row.Substring(0, 800);
                char[] chars = new char[row.Length + 3];
                for (int i = 0; i < row.Length; i++) { char c = row[i]; chars[i] = c < 32 ? ' ' : (c > 126 ? '?' : c); }
                // The three extra slots hold CRLF and the terminator, so each row ends on its own
                // line.
                chars[row.Length] = '\r'; chars[row.Length + 1] = '\n'; chars[row.Length + 2] = '\0';
                Simulator.AppendToScriptErrorFile(sPortraitPersistenceTraceHandle, chars);
            }
            catch { }
        }

        /// <summary>
        /// Formats a key as fixed-width hex, type:group:instance with 8, 8 and 16 digits, so keys
        /// line up and can be compared in the trace.
        /// </summary>
        private static string PortraitKeyText(ResourceKey key)
        {
            return key.TypeId.ToString("X8") + ":" + key.GroupId.ToString("X8") + ":" + key.InstanceId.ToString("X16");
        }

        /// <summary>
        /// Gives a three-way answer as text. An invalid key is "0" without any lookup, and a lookup
        /// that throws is "unknown" instead of an error.
        /// </summary>
        private static string PortraitResourceExists(ResourceKey key)
        {
            if (key == ResourceKey.kInvalidResourceKey) return "0";
            try { return World.ResourceExists(key) ? "1" : "0"; }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Tests whether the key decodes to a UI image and returns its handle, or 0. The image is
        /// always destroyed in finally, so nothing stays loaded and the handle shows only success
        /// or failure.
        /// </summary>
        private static uint ProbePortraitUIImage(ResourceKey key, out string error)
        {
            error = "none";
            if (key == ResourceKey.kInvalidResourceKey) return 0U;
            UIImage image = null;
            try
            {
                image = UIManager.LoadUIImage(key);
                return image == null ? 0U : image.UIImageHandle;
            }
            catch (Exception ex) { error = ex.GetType().Name; return 0U; }
            finally { if (image != null) { try { UIManager.DestroyUIImage(image); } catch { } } }
        }

        /// <summary>
        /// Writes one trace row comparing a record's live frame with what was captured when it was
        /// tracked. A missing or destroyed frame is reported from the stored frame id only.
        /// </summary>
        private static void LogPortraitFrameState(string phase, PortraitPersistenceRecord record)
        {
            if (record == null) return;
            Photograph frame = record.Frame;
            if (frame == null || frame.HasBeenDestroyed)
            {
                LogPortraitPersistence(phase + " simId=" + record.SimId.ToString(CultureInfo.InvariantCulture) +
                    " savedFrameId=" + record.SavedFrameId.ToString("X16") + " frameExists=0 via=stored-reference");
                return;
            }
            ResourceKey key = frame.PictureKey;
            string keyExists = PortraitResourceExists(key);
            // When the live key equals the expected key, the first existence check is reused
            // instead of looking it up again.
            string expectedExists = key == record.ExpectedKey ? keyExists : PortraitResourceExists(record.ExpectedKey);
            string error;
            // The resource check is repeated after the UI probe as resourceExistsAfterUI, so the
            // trace shows whether loading the image changed the result.
            uint handle = ProbePortraitUIImage(key, out error);
            LogPortraitPersistence(phase + " simId=" + record.SimId.ToString(CultureInfo.InvariantCulture) +
                " graveId=" + (record.Grave == null ? "null" : record.Grave.ObjectId.Value.ToString("X16")) +
                " frameId=" + frame.ObjectId.Value.ToString("X16") + " frameExists=1 savedFrameId=" + record.SavedFrameId.ToString("X16") +
                " keyBefore=" + PortraitKeyText(key) + " keyIsZero=" + (key == ResourceKey.kInvalidResourceKey ? "1" : "0") +
                " expectedKey=" + PortraitKeyText(record.ExpectedKey) + " baseline=" + (record.CapturedAtCreation ? "creation" : "loaded_only") +
                " keyMatches=" + (key == record.ExpectedKey ? "1" : "0") + " resourceExists=" + keyExists +
                " expectedResourceExists=" + expectedExists +
                " uiHandle=" + handle.ToString(CultureInfo.InvariantCulture) +
                " resourceExistsAfterUI=" + PortraitResourceExists(key) +
                " stage=" + frame.mPaintingStage.ToString(CultureInfo.InvariantCulture) +
                " expectedStage=" + record.ExpectedStage.ToString(CultureInfo.InvariantCulture) +
                " archiveId=" + record.ImageArchiveId.ToString("X16") +
                " archiveSchema=" + record.ImageArchiveSchema.ToString(CultureInfo.InvariantCulture) +
                " compositing=" + (World.sIsCompositing ? "1" : "0") +
                " uiError=" + error);
        }

        /// <summary>
        /// Reads only the saved grave and frame ids, so the row can still be written when the frame
        /// object is gone. Key and stage become "unavailable" and "unknown" in that case.
        /// </summary>
        private static void LogPortraitBeforeSave(PortraitPersistenceRecord record)
        {
            if (record == null) return;
            Photograph frame = record.Frame;
            bool valid = frame != null && !frame.HasBeenDestroyed;
            string key = valid ? PortraitKeyText(frame.PictureKey) : "unavailable";
            LogPortraitPersistence("PORTRAIT_SAVE phase=persist_presave simId=" + record.SimId.ToString(CultureInfo.InvariantCulture) +
                " graveId=" + record.SavedGraveId.ToString("X16") +
                " frameId=" + record.SavedFrameId.ToString("X16") +
                " frameExists=" + (valid ? "1" : "0") + " key=" + key +
                " expectedKey=" + PortraitKeyText(record.ExpectedKey) +
                " stage=" + (valid ? frame.mPaintingStage.ToString(CultureInfo.InvariantCulture) : "unknown") +
                " baseline=" + (record.CapturedAtCreation ? "creation" : "loaded_only") +
                " archiveId=" + record.ImageArchiveId.ToString("X16") +
                " archiveSchema=" + record.ImageArchiveSchema.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Registers a portrait frame for tracing and keeps the picture key and painting stage as
        /// the expected state. Calls with a null argument or a destroyed photo are ignored.
        /// </summary>
        private static void TrackPortraitPersistence(SimDescription dead, Urnstone grave, Photograph photo, ResourceKey capturedKey, bool capturedAtCreation)
        {
            if (dead == null || grave == null || photo == null || photo.HasBeenDestroyed) return;
            try
            {
                if (sPortraitPersistenceRecords == null) sPortraitPersistenceRecords = new List<PortraitPersistenceRecord>();
                // Records are matched by Frame reference, so tracking the same photo again adds
                // nothing. For example, two calls for one photo still leave a single record.
                for (int i = 0; i < sPortraitPersistenceRecords.Count; i++)
                {
                    if (sPortraitPersistenceRecords[i] != null && object.ReferenceEquals(sPortraitPersistenceRecords[i].Frame, photo)) return;
                }
                PortraitPersistenceRecord record = new PortraitPersistenceRecord();
                record.SimId = dead.SimDescriptionId;
                // The raw ids are stored next to the live references so later rows can name the
                // grave and frame even after those objects are destroyed.
                record.SavedGraveId = grave.ObjectId.Value;
                record.SavedFrameId = photo.ObjectId.Value;
                record.Grave = grave;
                record.Frame = photo;
                record.ExpectedTypeId = capturedKey.TypeId;
                record.ExpectedGroupId = capturedKey.GroupId;
                record.ExpectedInstanceId = capturedKey.InstanceId;
                record.ExpectedStage = photo.mPaintingStage;
                record.CapturedAtCreation = capturedAtCreation;
                sPortraitPersistenceRecords.Add(record);
                LogPortraitFrameState("PORTRAIT_TRACK", record);
            }
            catch (Exception ex) { LogPortraitPersistence("PORTRAIT_TRACK error=" + ex.GetType().Name); }
        }

        /// <summary>
        /// Logs one creation step of a portrait: the photo's current key against the expected key,
        /// whether that resource exists, and the painting stage. A null photo is ignored.
        /// </summary>
        private static void PortraitCreationCheckpoint(string phase, Photograph photo, ResourceKey expected)
        {
            if (photo == null) return;
            try
            {
                ResourceKey actual = photo.PictureKey;
                LogPortraitPersistence("PORTRAIT_CREATE_STAGE phase=" + phase + " frameId=" + photo.ObjectId.Value.ToString("X16") +
                    " key=" + PortraitKeyText(actual) + " expectedKey=" + PortraitKeyText(expected) +
                    " keyMatches=" + (actual == expected ? "1" : "0") +
                    " resourceExists=" + PortraitResourceExists(actual) +
                    " stage=" + photo.mPaintingStage.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { LogPortraitPersistence("PORTRAIT_CREATE_STAGE error=" + ex.GetType().Name); }
        }

        /// <summary>
        /// Runs after a load to log every tracked portrait and try to restore its image. It then
        /// asks RetryPortraitLoadIfNeeded whether to schedule another try.
        /// </summary>
        private static void AuditLoadedGravePortraitPersistence()
        {
            // The timing and profiler begin calls are paired with the end calls in the outer
            // finally, so even the early return on world close is measured.
            long callbackTimerStart = Talsavel.Performance.AfterlifeCallbackTiming.Begin("AuditLoadedGravePortraitPersistence");
            long profilerStart = Talsavel.Performance.ProfileClient.Begin("Afterlife", "AuditLoadedGravePortraitPersistence");
            try
            {
            // When the afterlife world is closing, the audit stops before it counts an attempt or
            // schedules a retry.
            if (sAfterlifeWorldClosing) return;
            sPortraitLoadAttempts++;
            bool restored = false;
            try
            {
                if (sPortraitPersistenceRecords == null) sPortraitPersistenceRecords = new List<PortraitPersistenceRecord>();
                LogPortraitPersistence("PORTRAIT_LOAD_BEGIN records=" + sPortraitPersistenceRecords.Count.ToString(CultureInfo.InvariantCulture));
                if (sPortraitPersistenceRecords.Count == 0)
                {
                    LogPortraitPersistence("PORTRAIT_LOAD no-tracked-frames-new-portrait-required");
                }
                for (int i = 0; i < sPortraitPersistenceRecords.Count; i++)
                {
                    PortraitPersistenceRecord record = sPortraitPersistenceRecords[i];
                    LogPortraitFrameState("PORTRAIT_LOAD", record);
                    // restored becomes true if any record's image comes back; the loop still
                    // visits every record.
                    if (RestoreExistingPortraitImage(record)) restored = true;
                }
                LogPortraitPersistence("PORTRAIT_LOAD_END attempt=" + sPortraitLoadAttempts.ToString(CultureInfo.InvariantCulture));
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { LogPortraitPersistence("PORTRAIT_LOAD error=" + ex.GetType().Name); }
            RetryPortraitLoadIfNeeded(restored);
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profilerStart);
                Talsavel.Performance.AfterlifeCallbackTiming.End(callbackTimerStart);
            }
        }

        /// <summary>
        /// Clears only the three static test fields and logs the old Sim id. The photo object
        /// itself is left as it is.
        /// </summary>
        private static void ClearGravePortraitTest(string reason)
        {
            ulong oldSimId = sGravePortraitTestSimId;
            sGravePortraitTestPhoto = null;
            sGravePortraitTestPictureKey = ResourceKey.kInvalidResourceKey;
            sGravePortraitTestSimId = 0UL;
            Log("GRAVE_PORTRAIT TEST_CLEAR_POINTER_ONLY reason=" + SafeName(reason) + " simId=" +
                oldSimId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Finds the urn nearest the Sim in horizontal distance among urns that have a dead Sim's
        /// description and are on a lot. If the Sim's lot is known, only urns on that same lot
        /// count.
        /// </summary>
        private static Urnstone FindNearestNamedUrnstone(Sim anchor, out float distance)
        {
            distance = 0f;
            if (anchor == null) return null;
            Urnstone[] urns = null;
            try { urns = Queries.GetObjects<Urnstone>(); } catch { urns = null; }
            // Returns null with distance 0 when the query throws or finds no urns.
            if (urns == null || urns.Length == 0) return null;
            Vector3 center = anchor.Position;
            Lot lot = null; try { lot = anchor.LotCurrent; } catch { }
            Urnstone best = null;
            float bestD2 = float.MaxValue;
            for (int i = 0; i < urns.Length; i++)
            {
                Urnstone u = urns[i];
                if (u == null || u.HasBeenDestroyed) continue;
                SimDescription d = null;
                try { d = u.DeadSimsDescription; } catch { }
                if (d == null) continue;
                Lot urnLot = null; try { urnLot = u.LotCurrent; } catch { }
                if (lot != null && urnLot != lot) continue;
                if (urnLot == null) continue;
                Vector3 p = u.Position;
                float dx = p.x - center.x, dz = p.z - center.z;
                float d2 = dx * dx + dz * dz;
                // Squared distances are compared and the square root is taken once at the end. The
                // >= test keeps the first urn found when two are equally close.
                if (d2 >= bestD2) continue;
                bestD2 = d2;
                best = u;
            }
            if (best != null) distance = (float)Math.Sqrt(bestD2);
            return best;
        }

        /// <summary>
        /// Works out where the portrait overlay goes in front of a grave and which way it faces. It
        /// returns false only when grave is null.
        /// </summary>
        private static bool TryGetGravePortraitOverlayPlacement(Urnstone grave, out Vector3 position, out Vector3 forward)
        {
            position = Vector3.Zero;
            forward = Vector3.UnitZ;
            if (grave == null) return false;
            Vector3 facing = NormalizeHorizontalForward(grave.ForwardVector);
            // A facing with no horizontal part is replaced by +Z so the right vector and offsets
            // below are still defined.
            if (Math.Abs(facing.x) < 0.001f && Math.Abs(facing.z) < 0.001f) facing = Vector3.UnitZ;
            // right is the facing turned a quarter turn in the ground plane; for facing (0,0,1) it
            // is (1,0,0).
            Vector3 right = new Vector3(facing.z, 0f, -facing.x);
            Vector3 origin = grave.Position;
            bool tall = false;
            try
            {
                ulong instance = 0UL; string asset;
                // A grave counts as tall only when its resource instance equals
                // TallHumanGraveInstance; if the lookup fails or throws, it is handled as medium.
                if (TryGetObjectResourceInstance(grave, out instance, out asset)) tall = instance == TallHumanGraveInstance;
            }
            catch { }
            float rightOffset = 0f;
            float forwardOffset = tall ? GravePortraitTallForwardOffset : GravePortraitStandingForwardOffset;
            // Medium graves are lowered 0.95 below the grave origin, while tall graves use the
            // tuned height constant.
            float heightOffset = tall ? GravePortraitTallHeightOffset : -0.95f;
            float tilt = tall ? 0f : GravePortraitTiltUpDegrees;
            position = origin + new Vector3(right.x * rightOffset, 0f, right.z * rightOffset) +
                new Vector3(facing.x * forwardOffset, 0f, facing.z * forwardOffset) + new Vector3(0f, heightOffset, 0f);
            // Degrees are converted to radians and the facing is tilted upward. For 30° this gives
            // about 0.524 rad, so cos ≈ 0.866 and sin = 0.5, and a unit facing (0,0,1) becomes (0,
            // 0.5, 0.866), which is still unit length. Tall graves use tilt 0 and keep the flat
            // facing.
            float radians = tilt * 0.017453292f;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            forward = new Vector3(facing.x * cos, sin, facing.z * cos);
            Log("GRAVE_PORTRAIT PLACEMENT grave=" + (tall ? "TALL" : "MEDIUM") +
                " forward=" + forwardOffset.ToString("F3", CultureInfo.InvariantCulture) +
                " height=" + heightOffset.ToString("F3", CultureInfo.InvariantCulture) +
                " right=" + rightOffset.ToString("F3", CultureInfo.InvariantCulture) +
                " tilt=" + tilt.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Builds a Color through the first constructor found that takes three or four bytes,
        /// floats or ints. It returns the boxed value, or null if none matches or every attempt
        /// throws.
        /// </summary>
        private static object CreateDarkBrownColorObject()
        {
            try
            {
                Type colorType = typeof(Sims3.SimIFace.Color);
                ConstructorInfo[] ctors = colorType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < ctors.Length; i++)
                {
                    ConstructorInfo ctor = ctors[i];
                    ParameterInfo[] p = ctor.GetParameters();
                    // A constructor that throws is skipped and the search moves on to the next
                    // one; which match wins depends on the order GetConstructors returns them in.
                    try
                    {
                        if (p.Length == 4)
                        {
                            Type a = p[0].ParameterType;
                            Type b = p[1].ParameterType;
                            Type c = p[2].ParameterType;
                            Type d = p[3].ParameterType;

                            if (a == typeof(byte) && b == typeof(byte) && c == typeof(byte) && d == typeof(byte))
                                return ctor.Invoke(new object[] { (byte)68, (byte)42, (byte)24, (byte)255 });
                            // The float values are the byte values divided by 255: 68/255 ≈ 0.267,
                            // 42/255 ≈ 0.165 and 24/255 ≈ 0.094. The fourth value, 255 or 1.0, is
                            // full alpha.
                            if (a == typeof(float) && b == typeof(float) && c == typeof(float) && d == typeof(float))
                                return ctor.Invoke(new object[] { 0.267f, 0.165f, 0.094f, 1.0f });
                            if (a == typeof(int) && b == typeof(int) && c == typeof(int) && d == typeof(int))
                                return ctor.Invoke(new object[] { 68, 42, 24, 255 });
                        }

                        if (p.Length == 3)
                        {
                            Type a = p[0].ParameterType;
                            Type b = p[1].ParameterType;
                            Type c = p[2].ParameterType;

                            if (a == typeof(byte) && b == typeof(byte) && c == typeof(byte))
                                return ctor.Invoke(new object[] { (byte)68, (byte)42, (byte)24 });
                            if (a == typeof(float) && b == typeof(float) && c == typeof(float))
                                return ctor.Invoke(new object[] { 0.267f, 0.165f, 0.094f });
                            if (a == typeof(int) && b == typeof(int) && c == typeof(int))
                                return ctor.Invoke(new object[] { 68, 42, 24 });
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The same colour as CreateDarkBrownColorObject in several text forms: hex 44,2A,18 is
        /// decimal 68,42,24. Forms with and without '#', with an FF alpha prefix, and as decimal or
        /// float lists are all included.
        /// </summary>
        private static string[] GetDarkBrownColorStrings()
        {
            return new string[]
            {
                "#442A18",
                "442A18",
                "#FF442A18",
                "FF442A18",
                "68,42,24",
                "68,42,24,255",
                "0.267,0.165,0.094,1.0"
            };
        }

        /// <summary>
        /// Case-insensitive substring test against a fixed list of design words. For example,
        /// "mWoodTint" matches and "Position" does not, and a null or empty name is false.
        /// </summary>
        private static bool IsDesignishName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            return name.IndexOf("Color", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Tint", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Pattern", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Preset", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Material", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Design", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Channel", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Style", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Frame", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Border", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
