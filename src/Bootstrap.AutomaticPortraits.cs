/*
 * Gives each dead Sim's grave an automatic portrait and keeps ordinary cemetery ghosts on their
 * cemetery lot. A periodic maintenance pass runs a fixed series of afterlife upkeep steps. It then
 * walks a snapshot of cemetery graves, blocks or restores ghost spawn alarms, queues graves it has
 * not seen before, and lets ProcessAutomaticGravePortraits work on one queued grave per call. A
 * portrait comes from a cached pre-death picture or from a saved-outfit capture, tried once per
 * Sim, and is then attached to the grave. The flags sAutomaticPortraitWorkBusy and
 * sPortraitNativeCaptureBusy stop portrait work and native capture from running inside each other,
 * and sAfterlifeWorldClosing halts all of it. A route post-plan callback, registered at most once,
 * turns successful plans that would take an ordinary ghost off its cemetery into failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Sims3.Gameplay;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.Misc;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.RouteComponents;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Situations;
using Talsavel.Performance;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using static Sims3.SimIFace.Route;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Detail code for "no portrait source". ProcessAutomaticGravePortraits compares against it
        /// so such a grave leaves the queue at once instead of using up retries.
        /// </summary>
        private const string AutomaticPortraitMissingSource = "automatic-source-missing";
        /// <summary>
        /// Upper limit for both the path count and the segment count. A longer route is treated as
        /// leaving the lot, which also caps the work done for each plan.
        /// </summary>
        private const int CemeteryMaxRouteSegments = 256;
        /// <summary>
        /// Set while queued or direct portrait work runs. Both entry points refuse to start while
        /// it is set, so the two never nest.
        /// </summary>
        private static bool sAutomaticPortraitWorkBusy;

        /// <summary>
        /// Renders a portrait from a temporary copy of the deceased, built only from the stored
        /// Everyday outfit key. The copy is placed in the NPC household and created as a Sim out of
        /// the world. On success it returns true with pictureKey flagged as an in-use painting
        /// texture and detail holding a summary. On any failure it returns false with a failure
        /// code and an invalid key. The finally block always releases the proxy Sim, the native
        /// object, the household link and the description, whatever path was taken.
        /// </summary>
        private static bool TryCaptureStoredAppearancePortrait(SimDescription dead, out ResourceKey pictureKey, out string detail)
        {
            pictureKey = ResourceKey.kInvalidResourceKey;
            detail = "not-started";
            // A closing world, a null description or a description that fails
            // IsHumanTownieDescription ends the call before anything is created.
            if (sAfterlifeWorldClosing || dead == null || !IsHumanTownieDescription(dead))
            {
                detail = "invalid-deceased";
                return false;
            }
            // Only one native capture may run at a time, and none while the world is compositing.
            if (sPortraitNativeCaptureBusy || World.sIsCompositing)
            {
                detail = "native-capture-busy";
                return false;
            }

            // The portrait uses the character's stored Everyday outfit.
            SimOutfit storedEveryday = dead.GetOutfit(OutfitCategories.Everyday, 0);
            // A missing outfit or an invalid outfit key gives nothing to build the proxy from.
            if (storedEveryday == null || storedEveryday.Key == ResourceKey.kInvalidResourceKey)
            {
                detail = "stored-everyday-outfit-missing";
                return false;
            }

            SimDescription proxyDescription = null;
            Sim proxyActor = null;
            Household npcHousehold = null;
            ObjectGuid proxyGuid = ObjectGuid.InvalidObjectGuid;
            bool success = false;
            try
            {
                // The render description is built from the stored everyday outfit only.
                SimOutfit outfit = new SimOutfit(storedEveryday.Key);
                proxyDescription = new SimDescription(outfit);
                // The proxy must be a separate record: a different id, no household and not dead.
                // Only then is it put into the NPC household and later disposed.
                if (proxyDescription.SimDescriptionId == dead.SimDescriptionId || proxyDescription.Household != null || proxyDescription.IsDead)
                {
                    detail = "unlinked-render-description-rejected";
                    return false;
                }
                proxyDescription.IsNeverSelectable = true;
                proxyDescription.Fixup();
                npcHousehold = Household.NpcHousehold;
                // The proxy is parked in the NPC household, so that household must exist and must
                // not be the player's active household.
                if (npcHousehold == null || npcHousehold == Household.ActiveHousehold)
                {
                    detail = "render-npc-household-unavailable";
                    return false;
                }
                npcHousehold.AddTemporary(proxyDescription);
                // Confirms the temporary add actually linked the proxy and left it a valid
                // description before a Sim object is made from it.
                if (proxyDescription.Household != npcHousehold || !proxyDescription.IsValidDescription)
                {
                    detail = "render-description-not-initialized";
                    return false;
                }

                // Load only the matching age/gender rig and create an out-of-world Sim from the
                // render description.
                Hashtable parameters = new Hashtable(4);
                parameters["simOutfitKey"] = storedEveryday.Key;
                parameters["rigKey"] = CASUtils.GetRigKeyForAgeGenderSpecies(dead.AgeGenderSpecies);
                parameters["enableSimPoseProcessing"] = 1u;
                parameters["animationRunsInRealtime"] = 1u;

                Simulator.ObjectInitParameters initParameters = new SimInitParameters(proxyDescription);
                // The new object is positioned at Vector3.OutOfWorld, facing along UnitZ.
                GlobalFunctions.FillInInitData(Vector3.OutOfWorld, 0, Vector3.UnitZ, ref initParameters);
                ResourceKey productKey = GlobalFunctions.CreateProductKey("GameSim", ProductVersion.BaseGame);
                proxyGuid = GlobalFunctions.CreateFromKeyAndData(productKey, parameters, initParameters);
                // From here on proxyGuid is set. If no script Sim is obtained, the finally block
                // destroys the native object through this guid.
                if (proxyGuid == ObjectGuid.InvalidObjectGuid)
                {
                    detail = "render-native-create-failed";
                    return false;
                }
                proxyActor = GlobalFunctions.GetInitializedScriptObject(proxyGuid, initParameters, productKey) as Sim;
                if (proxyActor == null || proxyActor.HasBeenDestroyed)
                {
                    detail = "render-proxy-create-failed";
                    return false;
                }
                // Any world placement is undone, so the portrait is taken from a Sim that is not
                // in the world.
                if (proxyActor.InWorld)
                {
                    proxyActor.RemoveFromWorld();
                }
                if (proxyActor.InWorld || proxyDescription.Household != npcHousehold)
                {
                    detail = "render-proxy-not-out-of-world";
                    return false;
                }
                Log("GRAVE_PORTRAIT NATURAL_RENDER_READY original=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " proxy=" + proxyDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " npcTemporary=1 outOfWorld=1 validDescription=1 nativeObject=" + proxyGuid);

                // Foreground single-Sim rendering is the normal source path.
                bool captured = TryCaptureNativeSinglePortrait(proxyDescription, proxyActor, out pictureKey);
                // The photo booth fallback runs only for proxies below teen age, and only if no
                // closing, capture or compositing began during the first attempt.
                if (!captured && !proxyDescription.TeenOrAbove && !sAfterlifeWorldClosing && !sPortraitNativeCaptureBusy && !World.sIsCompositing)
                {
                    // A child/toddler falls back to the photo booth capture from a prepared state.
                    ObjectGuid proxyObjectId = proxyActor.ObjectId;
                    // The prepare scope is installed just before the capture and disposed in the
                    // nested finally, even if the capture throws.
                    PortraitPrepareScope prepared = new PortraitPrepareScope(proxyObjectId.Value, ThumbnailManager.sInstance);
                    try
                    {
                        // The busy flag blocks other native captures while this one runs. It is
                        // cleared in an inner finally, so a throwing Dispose still resets it.
                        sPortraitNativeCaptureBusy = true;
                        prepared.Install();
                        captured = ThumbnailManager.GeneratePhotoBoothPicture(proxyActor.ObjectId.Value, 0u, ThumbnailSizeMask.ExtraLarge, out pictureKey);
                    }
                    finally
                    {
                        try { prepared.Dispose(); }
                        finally { sPortraitNativeCaptureBusy = false; }
                    }
                }
                // A capture counts only if it reported success, produced a valid key whose
                // resource exists, and the world did not start closing meanwhile.
                if (!captured || pictureKey == ResourceKey.kInvalidResourceKey || sAfterlifeWorldClosing || !World.ResourceExists(pictureKey))
                {
                    detail = "native-render-portrait-rejected";
                    return false;
                }
                // success is set only after the in-use flag, so the finally block releases that
                // flag for every earlier failure.
                World.SetIsPaintingTextureInUse(pictureKey, true, false);
                success = true;
                detail = "StoredAppearanceSingle; original=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    "; proxy=" + proxyDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    "; outOfWorld=1; npcTemporary=1; deceasedUnchanged=1";
                return true;
            }
            catch (ResetException)
            {
                // ResetException is passed on unlogged; every other exception becomes a false
                // result whose detail is the exception type name.
                throw;
            }
            catch (Exception exception)
            {
                detail = exception.GetType().Name;
                LogException("GRAVE_PORTRAIT NATURAL_RENDER", exception);
                return false;
            }
            finally
            {
                // A picture made during a failed attempt loses its in-use flag and is not returned
                // to the caller.
                if (!success && pictureKey != ResourceKey.kInvalidResourceKey)
                {
                    try { World.SetIsPaintingTextureInUse(pictureKey, false, false); } catch { }
                    pictureKey = ResourceKey.kInvalidResourceKey;
                }
                try
                {
                    Sim actorToDestroy = proxyActor;
                    // When GetInitializedScriptObject gave no Sim, the Sim recorded on the
                    // description, if any, is destroyed instead.
                    if (actorToDestroy == null && proxyDescription != null) actorToDestroy = proxyDescription.CreatedSim;
                    if (actorToDestroy != null && !actorToDestroy.HasBeenDestroyed) actorToDestroy.Destroy();
                }
                finally
                {
                    // The native object is destroyed directly only when no script Sim was
                    // obtained, since destroying the Sim above covers the other case.
                    if (proxyActor == null && proxyGuid != ObjectGuid.InvalidObjectGuid)
                    {
                        try { Simulator.DestroyObject(proxyGuid); }
                        catch (Exception exception) { LogException("GRAVE_PORTRAIT NATURAL_RENDER_NATIVE_CLEANUP", exception); }
                    }
                    // The proxy is removed from the NPC household before its description is
                    // disposed, and only if it is still linked there.
                    if (proxyDescription != null && npcHousehold != null && proxyDescription.Household == npcHousehold)
                    {
                        try { npcHousehold.RemoveTemporary(proxyDescription); }
                        catch (Exception exception) { LogException("GRAVE_PORTRAIT NATURAL_RENDER_UNLINK", exception); }
                    }
                    if (proxyDescription != null)
                    {
                        try { proxyDescription.Dispose(false, false, false, true, false); }
                        catch (Exception exception) { LogException("GRAVE_PORTRAIT NATURAL_RENDER_DISPOSE", exception); }
                    }
                }
            }
        }

        /// <summary>
        /// Direct entry for one grave. It declines with "automatic-portrait-busy" if queued work, a
        /// native capture or compositing is active. Otherwise it holds sAutomaticPortraitWorkBusy
        /// for the duration of the core call and clears it afterwards, even if that call throws.
        /// </summary>
        private static bool TryEnsureAutomaticGravePortrait(Urnstone grave, string reason, out string detail)
        {
            if (sAutomaticPortraitWorkBusy || sPortraitNativeCaptureBusy || World.sIsCompositing)
            {
                detail = "automatic-portrait-busy";
                return false;
            }
            sAutomaticPortraitWorkBusy = true;
            try
            {
                return TryEnsureAutomaticGravePortraitCore(grave, reason, out detail);
            }
            finally
            {
                sAutomaticPortraitWorkBusy = false;
            }
        }

        /// <summary>
        /// True only when a cached key exists, is valid and its resource still exists. If the
        /// cached resource is gone, the stale key is still written to key even though false is
        /// returned.
        /// </summary>
        private static bool TryGetAutomaticPortraitSource(ulong id, out ResourceKey key)
        {
            key = ResourceKey.kInvalidResourceKey;
            return sPreDeathPortraitKeys.TryGetValue(id, out key) && key != ResourceKey.kInvalidResourceKey && World.ResourceExists(key);
        }

        /// <summary>
        /// Ensures the grave has a portrait. A grave that already has one counts as success and its
        /// cached source is released. Otherwise the cached pre-death source is used. With no cache,
        /// one saved-outfit capture is made and stored in the cache. The result is then attached
        /// from the cache and the outcome logged.
        /// </summary>
        private static bool TryEnsureAutomaticGravePortraitCore(Urnstone grave, string reason, out string detail)
        {
            detail = "grave-not-ready";
            if (!IsAutomaticPortraitGraveValid(grave, 0)) return false;
            SimDescription dead = grave.DeadSimsDescription;
            ulong id = dead.SimDescriptionId;
            string existing;
            if (HasExistingGravePortrait(grave, out existing))
            {
                detail = "ALREADY_PRESENT; " + existing;
                ReleaseCachedPreDeathPortrait(id, "automatic-already-present");
                return true;
            }
            ResourceKey source;
            bool hadSource = TryGetAutomaticPortraitSource(id, out source);
            string outfitDetail;
            if (!hadSource)
            {
                // Without a cached source, the saved outfit is tried only once per Sim.
                ReleaseCachedPreDeathPortrait(id, "automatic-cache-unavailable");
                if (sAutomaticPortraitSourceAttempts.ContainsKey(id))
                {
                    detail = AutomaticPortraitMissingSource;
                    return false;
                }
                // The Sim is marked before the capture, so a failed or throwing capture is not
                // repeated for that Sim later.
                sAutomaticPortraitSourceAttempts[id] = true;
                if (!TryCaptureSavedOutfitPortrait(grave, out source, out outfitDetail))
                {
                    Log("GRAVE_PORTRAIT OUTFIT_UNAVAILABLE simId=" + id.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(outfitDetail));
                    detail = AutomaticPortraitMissingSource;
                    return false;
                }
                // The captured key and its detail go into the same cache the attach step reads, so
                // a new capture and an existing cache entry take one path.
                sPreDeathPortraitKeys[id] = source;
                sPreDeathPortraitDetails[id] = outfitDetail;
            }
            bool success = TryAttachCachedPreDeathPortrait(grave, reason, out detail);
            Log("GRAVE_PORTRAIT NATURAL_ATTACH simId=" + id.ToString(CultureInfo.InvariantCulture) +
                " cachedBefore=" + (hadSource ? "1" : "0") + " attached=" + (success ? "1" : "0") +
                " reason=" + SafeName(reason) + " detail=" + SafeName(detail));
            return success;
        }

        /// <summary>
        /// Records the grave as seen and puts it in the retry queue, keyed by the dead Sim's id. A
        /// Sim whose source cache is empty and whose one capture was already used is dropped from
        /// the queue instead. That case is logged only the first time its grave is seen.
        /// </summary>
        private static void QueueAutomaticGravePortrait(Urnstone grave, string reason)
        {
            if (!IsAutomaticPortraitGraveValid(grave, 0)) return;
            ulong id = grave.DeadSimsDescription.SimDescriptionId;
            bool first = !sAutomaticPortraitGravesSeen.ContainsKey(grave.ObjectId);
            sAutomaticPortraitGravesSeen[grave.ObjectId] = true;
            ResourceKey sourceKey;
            if (!TryGetAutomaticPortraitSource(id, out sourceKey) && sAutomaticPortraitSourceAttempts.ContainsKey(id))
            {
                sAutomaticPortraitGraves.Remove(id);
                sAutomaticPortraitAttempts.Remove(id);
                if (first)
                {
                    Log("GRAVE_PORTRAIT NATURAL_DEFER simId=" + id.ToString(CultureInfo.InvariantCulture) +
                        " reason=" + AutomaticPortraitMissingSource + " backgroundSimRendering=0");
                }
                return;
            }
            // Keying by Sim id means a later grave for the same Sim replaces the earlier one,
            // while the existing attempt count is kept.
            sAutomaticPortraitGraves[id] = grave;
            if (!sAutomaticPortraitAttempts.ContainsKey(id))
            {
                sAutomaticPortraitAttempts[id] = 0;
            }
            Log("GRAVE_PORTRAIT NATURAL_QUEUE simId=" + id.ToString(CultureInfo.InvariantCulture) +
                " grave=" + grave.ObjectId.ToString() + " reason=" + SafeName(reason));
        }

        /// <summary>
        /// Works on at most one valid queued grave per call. Invalid graves met before it are
        /// pruned without counting an attempt. A grave leaves the queue on success, on the
        /// missing-source code, or when its attempt count reaches 12. Whole method runs inside a
        /// timing slice that is always closed.
        /// </summary>
        private static void ProcessAutomaticGravePortraits()
        {
            long sliceStart = AfterlifeCallbackTiming.Begin("ProcessAutomaticGravePortraits");
            try {
            if (sAfterlifeWorldClosing || sAutomaticPortraitWorkBusy || sPortraitNativeCaptureBusy || World.sIsCompositing || sAutomaticPortraitGraves.Count == 0) return;
            sAutomaticPortraitWorkBusy = true;
            try
            {
                // The keys are copied because entries are removed from the dictionary inside the
                // loop.
                List<ulong> keys = new List<ulong>(sAutomaticPortraitGraves.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    ulong id = keys[i];
                    Urnstone grave;
                    if (!sAutomaticPortraitGraves.TryGetValue(id, out grave)) continue;
                    if (!IsAutomaticPortraitGraveValid(grave, id))
                    {
                        sAutomaticPortraitGraves.Remove(id);
                        sAutomaticPortraitAttempts.Remove(id);
                        ReleaseCachedPreDeathPortrait(id, "automatic-grave-unavailable");
                        continue;
                    }
                    int attempt;
                    // A missing count reads as 0, so the first retry is recorded as attempt 1. A
                    // grave failing with other codes reaches attempt 12 on its twelfth processed
                    // call and is then dropped.
                    sAutomaticPortraitAttempts.TryGetValue(id, out attempt);
                    sAutomaticPortraitAttempts[id] = ++attempt;
                    string detail;
                    bool success = TryEnsureAutomaticGravePortraitCore(grave, "automatic-retry", out detail);
                    if (success || detail == AutomaticPortraitMissingSource || attempt >= 12)
                    {
                        sAutomaticPortraitGraves.Remove(id);
                        sAutomaticPortraitAttempts.Remove(id);
                        // Only graves that give up release their cached source here; a successful
                        // attach leaves cache handling to the attach path.
                        if (!success)
                        {
                            ReleaseCachedPreDeathPortrait(id, "automatic-retry-limit");
                        }
                    }
                    Log("GRAVE_PORTRAIT NATURAL_RESULT simId=" + id.ToString(CultureInfo.InvariantCulture) +
                        " success=" + (success ? "1" : "0") + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture) +
                        " detail=" + SafeName(detail));
                    // Stops after the first grave actually tried, which spreads captures over
                    // successive calls.
                    break;
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogException("GRAVE_PORTRAIT NATURAL_PROCESS", exception);
            }
            finally
            {
                sAutomaticPortraitWorkBusy = false;
            }
            } finally {
                AfterlifeCallbackTiming.End(sliceStart);
            }
        }

        /// <summary>
        /// Periodic afterlife upkeep. It runs the listed maintenance steps in a fixed order, then
        /// adjusts ghost spawn alarms and portrait queueing for each cemetery grave, and finally
        /// advances the portrait queue. Errors on one grave are logged and the rest continue. The
        /// profile and timing slices always close, and timing data is drained only while the world
        /// is not closing.
        /// </summary>
        private static void MaintainDeathCemeteryGraves()
        {
            long sliceStart = AfterlifeCallbackTiming.Begin("MaintainDeathCemeteryGraves");
            long profileSlice = ProfileClient.Begin("Afterlife", "MaintainDeathCemeteryGraves");
            try
            {
            // Do not traverse retained Urnstones or night ghosts once the world is closing.
            if (sAfterlifeWorldClosing) return;
            try
            {
                MaintainAfterlifePlayerPresentation();
                MaintainAgeMortalityProtection();
                MaintainPortableCathedralSettings();
                MaintainChapelLights();
                MaintainPlayerCemeteryCapacity();
                MaintainCoffinBodies();
                MaintainFuneralDecorations();
                MaintainCeremonyGraveEffects();
                ArmCeremonyEveningFarewell();
                MaintainCeremonyMourningOutfits();
                MaintainHomeMourning();
                // Called on every pass; the install method adds the route callback only when it is
                // not already registered.
                EnsureCemeteryRouteGuardInstalled();
                // Working from a snapshot keeps the loop independent of graves added or removed
                // during it.
                Urnstone[] gravesSnapshot = GetCemeteryGraveSnapshot();
                for (int i = 0; gravesSnapshot != null && i < gravesSnapshot.Length; i++)
                {
                    Urnstone grave = gravesSnapshot[i];
                    if (grave == null || grave.HasBeenDestroyed || grave.DeadSimsDescription == null) continue;
                    try
                    {
                        // Graves that may not spawn ordinary ghosts lose their spawn alarm, which is
                        // restored once spawning is allowed again.
                        bool ordinaryGhostsAllowed = CanOrdinaryGhostSpawnFromGrave(grave);
                        if (!ordinaryGhostsAllowed)
                        {
                            if (grave.mGhostAlarm != AlarmHandle.kInvalidHandle)
                            {
                                grave.RemoveAlarm(grave.mGhostAlarm);
                                grave.mGhostAlarm = AlarmHandle.kInvalidHandle;
                                sBlockedCemeterySpawners[grave.ObjectId] = grave;
                                Log("CEMETERY_GHOST SPAWNER_BLOCK grave=" + grave.ObjectId.ToString() +
                                    " dead=" + grave.DeadSimsDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                            }
                            continue;
                        }
                        // Only graves this code blocked get an alarm back, and only if none was
                        // created in the meantime.
                        if (sBlockedCemeterySpawners.ContainsKey(grave.ObjectId))
                        {
                            if (grave.mGhostAlarm == AlarmHandle.kInvalidHandle) grave.CreateAlarmSpawnGhost();
                            sBlockedCemeterySpawners.Remove(grave.ObjectId);
                            Log("CEMETERY_GHOST SPAWNER_RESTORE grave=" + grave.ObjectId.ToString());
                        }
                        // Each grave is queued once, the first time it is seen valid. Later passes
                        // leave retries to the queue itself.
                        if (!sAutomaticPortraitGravesSeen.ContainsKey(grave.ObjectId) && IsAutomaticPortraitGraveValid(grave, 0))
                        {
                            QueueAutomaticGravePortrait(grave, "cemetery-grave-discovered");
                        }
                    }
                    catch (ResetException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        LogException("DEATH_CEMETERY GRAVE", exception);
                    }
                }
                // Runs after the loop, so a grave queued on this pass can already be processed in
                // the same pass.
                ProcessAutomaticGravePortraits();
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogException("DEATH_CEMETERY MAINTAIN", exception);
            }
            }
            finally { ProfileClient.End(profileSlice); AfterlifeCallbackTiming.End(sliceStart); if (!sAfterlifeWorldClosing) AfterlifeCallbackTiming.Drain(sAfterlifeTimingWriter); }
        }

        /// <summary>
        /// An ordinary ghost is a live, undestroyed, non-dying afterlife-dead Sim. It must not be
        /// the configured keeper, must not be haunt-protected, must not be inside a protected
        /// spirit-visit creation, and must not be part of an active spirit visit.
        /// </summary>
        private static bool IsOrdinaryCemeteryGhost(Sim ghost)
        {
            if (sAfterlifeWorldClosing || ghost == null || ghost.HasBeenDestroyed || ghost.SimDescription == null || !IsAfterlifeDead(ghost.SimDescription) || IsConfiguredCemeteryKeeper(ghost)) return false;
            if (ghost.IsDying()) return false;
            if (IsForgottenHauntProtected(ghost.SimDescription.SimDescriptionId)) return false;
            if (sCemeteryPrivateCreations.ContainsKey(ghost.SimDescription.SimDescriptionId)) return false;
            return FindActiveSpiritVisitForDead(ghost.SimDescription.SimDescriptionId) == null;
        }

        /// <summary>
        /// Creates a spirit-visit ghost while its Sim id is counted in sCemeteryPrivateCreations,
        /// so IsOrdinaryCemeteryGhost excludes it during creation. The count allows nesting: two
        /// nested calls raise it to 1 then 2, the inner finally lowers it to 1, and the outer
        /// finally removes the entry. A null description skips the counting.
        /// </summary>
        private static Sim CreateSpiritVisitGhostCemeteryProtected(Sim living, Urnstone grave, SimDescription dead, out string detail)
        {
            if (dead == null) return CreateSpiritVisitGhostNow(living, grave, dead, out detail);
            ulong id = dead.SimDescriptionId;
            int current;
            sCemeteryPrivateCreations.TryGetValue(id, out current);
            sCemeteryPrivateCreations[id] = current + 1;
            try {
                return CreateSpiritVisitGhostNow(living, grave, dead, out detail);
            } finally {
                if (sCemeteryPrivateCreations.TryGetValue(id, out current) && current > 1) sCemeteryPrivateCreations[id] = current - 1;
                else sCemeteryPrivateCreations.Remove(id);
            }
        }

        /// <summary>
        /// Registers OnCemeteryGhostRoutePlanned as the route post-plan callback unless an equal
        /// delegate is already in the invocation list. Delegates for the same static method compare
        /// equal, so repeated calls add it only once.
        /// </summary>
        private static void EnsureCemeteryRouteGuardInstalled()
        {
            Route.PostPlanDelegate desired = new Route.PostPlanDelegate(OnCemeteryGhostRoutePlanned);
            if (Route.PostPlanCallback != null) {
                foreach (Delegate existing in Route.PostPlanCallback.GetInvocationList()) if (existing.Equals(desired)) return;
            }
            Route.PostPlanCallback += desired;
        }

        /// <summary>
        /// Picks the ghost's cemetery in order. First the lot of its remembered grave, if that
        /// grave is intact and not in an inventory. Then the ghost's current lot. Then the city
        /// graveyard. Each candidate must pass IsAllowedAfterlifeCemeteryLot, and null means none
        /// qualified.
        /// </summary>
        private static Lot FindOrdinaryGhostCemetery(Sim ghost)
        {
            ulong id = ghost.SimDescription.SimDescriptionId;
            Urnstone remembered = FindCemeteryGhostGrave(id);
            if (remembered != null && !remembered.HasBeenDestroyed && !remembered.InInventory && IsAllowedAfterlifeCemeteryLot(remembered.LotCurrent)) return remembered.LotCurrent;
            if (IsAllowedAfterlifeCemeteryLot(ghost.LotCurrent)) return ghost.LotCurrent;
            string detail;
            Lot cityCemetery;
            if (TryFindCityGraveyard(out cityCemetery, out detail) && IsAllowedAfterlifeCemeteryLot(cityCemetery)) return cityCemetery;
            return null;
        }

        /// <summary>
        /// Ghosts that are not ordinary always count as visible. Ordinary ones count only when both
        /// their current lot and their position are on their cemetery.
        /// </summary>
        private static bool IsCemeteryGhostVisibleAtCurrentLot(Sim ghost)
        {
            if (!IsOrdinaryCemeteryGhost(ghost)) return true;
            Lot cemetery = FindOrdinaryGhostCemetery(ghost);
            return cemetery != null && ghost.LotCurrent != null && ghost.LotCurrent.LotId == cemetery.LotId &&
                CemeteryRoutePointOnLot(ghost.Position, cemetery.LotId);
        }

        /// <summary>
        /// Lot id 0 and any NaN or infinite coordinate count as off the lot, before any lot lookup
        /// is made.
        /// </summary>
        private static bool CemeteryRoutePointOnLot(Vector3 point, ulong lotId)
        {
            if (lotId == 0 || float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) ||
                float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z)) return false;
            Lot lot = LotManager.GetLotAtPoint(point);
            return lot != null && lot.LotId == lotId;
        }

        /// <summary>
        /// A route stays on the lot only if its destination, every path's start and end, and every
        /// segment's start and end lie on that lot. A route with more than the capped number of
        /// paths or segments fails outright.
        /// </summary>
        private static bool CemeteryRouteStaysOnLot(Route route, ulong lotId)
        {
            if (!CemeteryRoutePointOnLot(route.PlanResult.mDestination, lotId)) return false;
            uint paths = route.GetNumPaths();
            uint segments = route.GetNumSegments();
            if (paths > CemeteryMaxRouteSegments || segments > CemeteryMaxRouteSegments) return false;
            Vector3 point = Vector3.OutOfWorld;
            for (uint path = 0; path < paths; path++)
            {
                // point is reset before each read, so a read that leaves it untouched tests
                // OutOfWorld instead of the previous point.
                point = Vector3.OutOfWorld; route.GetPathStartPoint(path, ref point); if (!CemeteryRoutePointOnLot(point, lotId)) return false;
                point = Vector3.OutOfWorld; route.GetPathEndPoint(path, ref point); if (!CemeteryRoutePointOnLot(point, lotId)) return false;
            }
            for (uint segment = 0; segment < segments; segment++)
            {
                uint segmentId = route.GetSegmentIdAtIndex(segment);
                // A segment whose endpoint cannot be read fails the whole check.
                if (!route.GetSegmentStartPoint(segmentId, out point) || !CemeteryRoutePointOnLot(point, lotId)) return false;
                if (!route.GetSegmentEndPoint(segmentId, out point) || !CemeteryRoutePointOnLot(point, lotId)) return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the ordinary ghost whose movement this route carries. A Sim follower counts
        /// directly. For a vehicle or boat, the driver is checked first, then any passenger
        /// parented to the vehicle object. Returns null when none is an ordinary ghost.
        /// </summary>
        private static Sim FindConstrainedGhostRouteFollower(Route route)
        {
            Sim direct = route.Follower.Target as Sim;
            if (direct != null) return IsOrdinaryCemeteryGhost(direct) ? direct : null;
            Vehicle vehicle = route.Follower.Target as Vehicle;
            IBoat boat = route.Follower.Target as IBoat;
            if (vehicle == null && boat == null) return null;
            // When vehicle is null, boat was non-null by the check above, so GetDriver is called
            // on a real object.
            Sim driver = vehicle != null ? vehicle.Driver : boat.GetDriver();
            if (IsOrdinaryCemeteryGhost(driver)) return driver;
            GameObject vehicleObject = route.Follower.Target as GameObject;
            if (vehicleObject == null) return null;
            foreach (Sim passenger in vehicleObject.GetReferrersUsersAndContainedActors())
            {
                if (passenger != null && passenger.Parent == vehicleObject && IsOrdinaryCemeteryGhost(passenger)) return passenger;
            }
            return null;
        }

        /// <summary>
        /// Route post-plan hook that confines ordinary ghosts. It checks only successful plans. A
        /// ghost already on its cemetery needs the whole route to stay on that lot. A ghost
        /// elsewhere only needs the destination to be there, so it can still route back. Any other
        /// plan is rewritten as a failure.
        /// </summary>
        private static void OnCemeteryGhostRoutePlanned(Route route, string planType, string resultText)
        {
            if (sAfterlifeWorldClosing || route == null || route.Follower == null || !route.PlanResult.Succeeded()) return;
            Sim ghost = null;
            bool constrained = false;
            try
            {
                ghost = FindConstrainedGhostRouteFollower(route);
                if (ghost == null) return;
                constrained = true;
                Lot cemetery = FindOrdinaryGhostCemetery(ghost);
                bool currentlyOnCemetery = cemetery != null && CemeteryRoutePointOnLot(ghost.Position, cemetery.LotId);
                bool routeStaysOnCemetery = cemetery != null &&
                    (currentlyOnCemetery ? CemeteryRouteStaysOnLot(route, cemetery.LotId) : CemeteryRoutePointOnLot(route.PlanResult.mDestination, cemetery.LotId));
                if (routeStaysOnCemetery) return;
                // The plan result is read, changed and written back as a whole, so the failure
                // type lands on the route.
                RoutePlanResult result = route.PlanResult;
                result.mType = RoutePlanResultType.RoutePlannerResult_Failure;
                route.PlanResult = result;
                ulong id = ghost.SimDescription.SimDescriptionId;
                long now = SimClock.CurrentTicks;
                long logInterval = SimClock.ConvertToTicks(1f, TimeUnit.Minutes);
                long lastLog;
                // Logging is limited to once per game minute for each ghost; blocking itself is
                // not limited.
                if (!sCemeteryGhostRouteLogTicks.TryGetValue(id, out lastLog) || now - lastLog >= logInterval)
                {
                    sCemeteryGhostRouteLogTicks[id] = now;
                    Log("CEMETERY_GHOST ROUTE_BLOCK dead=" + id.ToString(CultureInfo.InvariantCulture) +
                        " cemetery=" + (cemetery == null ? "0" : cemetery.LotId.ToString(CultureInfo.InvariantCulture)) +
                        " plan=" + SafeName(planType) + " destination=" + FormatVector(result.mDestination));
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // An exception after a ghost was identified still fails the plan, so an error
                // never lets a constrained ghost route off its cemetery.
                if (constrained)
                {
                    RoutePlanResult result = route.PlanResult;
                    result.mType = RoutePlanResultType.RoutePlannerResult_Failure;
                    route.PlanResult = result;
                }
                LogException("CEMETERY_GHOST ROUTE_GUARD", exception);
            }
        }

        /// <summary>
        /// True only for ReturnToGrave and Unsummon interactions on an urnstone.
        /// </summary>
        private static bool IsCemeteryReturnAction(InteractionInstance action)
        {
            return action is Urnstone.ReturnToGrave || action is Urnstone.Unsummon;
        }
    }
}
