/*
 * Produces a portrait image resource for a dead Sim's description and mounts it as a photograph on
 * a grave. TryGenerateDeadSimPictureResource first asks
 * TryGenerateCenteredHouseholdPortraitResource for a household thumbnail built from the Everyday
 * outfit. If no loaded image confirms that thumbnail, it temporarily makes the dead Sim a living,
 * selectable member of the acting Sim's household, instantiates it at the grave if needed, and
 * tries photo booth, self photo and prom generators in turn, undoing those changes in a finally
 * block. CreateDeadPortraitProofPhoto takes the resulting key, builds a framed Photograph out of
 * world, places it at the grave overlay position and registers it for persistence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;
using Urnstone = Sims3.Gameplay.Objects.Urnstone;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Returns true only when three things hold: a household thumbnail for the Everyday outfit
        /// was generated, its thumbnail key is in the database, and one of two probe keys loads to
        /// a UI image with a nonzero handle. pictureKey is then that probe key. On every other path
        /// pictureKey stays invalid and detail carries the reason, so callers can log it.
        /// </summary>
        private static bool TryGenerateCenteredHouseholdPortraitResource(SimDescription dead, out ResourceKey pictureKey, out string detail)
        {
            // Out parameters are set first so that the early returns and the outer catch leave a
            // defined invalid key.
            pictureKey = ResourceKey.kInvalidResourceKey;
            detail = "";
            if (dead == null)
            {
                detail = "dead=null";
                return false;
            }
            try
            {
                // Only outfit index 0 of the Everyday category is used; a missing outfit ends the
                // attempt without calling the generator.
                SimOutfit outfit = dead.GetOutfit(OutfitCategories.Everyday, 0);
                if (outfit == null)
                {
                    detail = "Everyday outfit missing";
                    return false;
                }
                ResourceKey outfitKey = outfit.Key;
                // The generator's boolean is kept rather than checked here; it is one of the three
                // conditions the probe loop requires together.
                bool generated = ThumbnailManager.GenerateHouseholdSimThumbnail(
                    outfitKey,
                    outfitKey.InstanceId,
                    0u,
                    ThumbnailSizeMask.Large,
                    ThumbnailTechnique.Default,
                    false,
                    true,
                    dead.AgeGenderSpecies);
                // Describes the same outfit thumbnail as a ThumbnailKey, used both for the
                // database check and, after the loop, to load the image for logging.
                ThumbnailKey thumbKey = new ThumbnailKey(outfit, 0, ThumbnailSize.Large, ThumbnailCamera.Default, ThumbnailTechnique.Default);
                bool inDb = false;
                // A throwing database lookup is treated as not present, which makes every probe
                // below fail its acceptance test.
                try { inDb = ThumbnailManager.KeyExistsInDB(thumbKey); } catch { }

                // Both probe keys reuse the outfit's instance id with group 0; only the type id
                // differs between them.
                ResourceKey pngKey = new ResourceKey(outfitKey.InstanceId, 0x5DE9DBA2u, 0u);
                ResourceKey uiSnapshotKey = new ResourceKey(outfitKey.InstanceId, 0x626F60CEu, 0u);
                ResourceKey[] probeKeys = new ResourceKey[] { pngKey, uiSnapshotKey };
                // Probes run in array order, so the first key wins when both would load.
                for (int i = 0; i < probeKeys.Length; i++)
                {
                    UIImage ui = null;
                    try
                    {
                        ui = UIManager.LoadUIImage(probeKeys[i]);
                        // A null image counts as handle 0, so the log line and the acceptance test
                        // below share one value.
                        uint handle = ui == null ? 0u : ui.UIImageHandle;
                        Log("GRAVE_PORTRAIT HOUSEHOLD_THUMB_PROBE simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                            " generated=" + (generated ? "1" : "0") + " db=" + (inDb ? "1" : "0") +
                            " type=0x" + probeKeys[i].TypeId.ToString("X8") + " group=0x" + probeKeys[i].GroupId.ToString("X8") +
                            " instance=0x" + probeKeys[i].InstanceId.ToString("X16") + " uiHandle=" + handle.ToString(CultureInfo.InvariantCulture));
                        // Example: generated=1 and db=1 but handle 0 for the first key moves on to
                        // the second key; if both fail, control falls through to the logging-only
                        // block.
                        if (generated && inDb && ui != null && handle != 0u)
                        {
                            pictureKey = probeKeys[i];
                            detail = "generator=HouseholdSimThumbnail; type=0x" + probeKeys[i].TypeId.ToString("X8") +
                                "; centered=true; noInstantiate=true";
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogException("GRAVE_PORTRAIT HOUSEHOLD_THUMB_PROBE", ex);
                    }
                    finally
                    {
                        // The image was loaded only to test the key; it is destroyed in finally
                        // whether the probe succeeded, failed or threw, so returning from inside
                        // the try still releases it.
                        if (ui != null)
                        {
                            try { UIManager.DestroyUIImage(ui); } catch { }
                        }
                    }
                }

                // Only logs whether the ThumbnailKey resolves to an image; its result never sets
                // pictureKey.
                UIImage keyUi = null;
                try
                {
                    keyUi = UIManager.GetThumbnailImage(thumbKey);
                    uint keyHandle = keyUi == null ? 0u : keyUi.UIImageHandle;
                    Log("GRAVE_PORTRAIT HOUSEHOLD_THUMB_KEY simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        " generated=" + (generated ? "1" : "0") + " db=" + (inDb ? "1" : "0") +
                        " uiHandle=" + keyHandle.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    LogException("GRAVE_PORTRAIT HOUSEHOLD_THUMB_KEY", ex);
                }
                finally
                {
                    if (keyUi != null)
                    {
                        try { UIManager.DestroyUIImage(keyUi); } catch { }
                    }
                }
                // Reaching here means no probe key passed, even if generation and the database
                // check both succeeded.
                detail = "household thumbnail generated=" + generated.ToString() + ", db=" + inDb.ToString() + ", direct ResourceKey not resolved";
                return false;
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above becomes a false return with the exception
                // type and message in detail.
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("GRAVE_PORTRAIT HOUSEHOLD_THUMB", ex);
                return false;
            }
        }

        /// <summary>
        /// Produces a picture key for the dead Sim by trying, in order, the centered household
        /// thumbnail, a photo booth picture, a self photo and a prom picture, stopping at the first
        /// that yields a valid key. All but the first need a live, selectable Sim in the world. The
        /// description is therefore altered temporarily and restored in finally, whichever path
        /// returns.
        /// </summary>
        private static bool TryGenerateDeadSimPictureResource(Sim actor, Urnstone grave, SimDescription dead, out ResourceKey pictureKey, out string detail)
        {
            pictureKey = ResourceKey.kInvalidResourceKey;
            detail = "";
            if (actor == null || grave == null || dead == null)
            {
                detail = "actor/grave/dead missing";
                return false;
            }

            string householdDetail;
            // On success nothing about the dead description has been changed yet, and the
            // restoring finally block is never entered because this return comes before its try.
            if (TryGenerateCenteredHouseholdPortraitResource(dead, out pictureKey, out householdDetail))
            {
                detail = householdDetail;
                Log("GRAVE_PORTRAIT RESOURCE_OK simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " " + householdDetail);
                return true;
            }
            Log("GRAVE_PORTRAIT HOUSEHOLD_FALLBACK simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " detail=" + householdDetail);

            // Control case: a self photo of the acting Sim. Its result appears only in logs and
            // detail strings, so a failure of the dead Sim's pictures can be compared against a
            // generator run on a living Sim.
            bool actorSelf = false;
            ResourceKey actorSelfKey = ResourceKey.kInvalidResourceKey;
            try
            {
                ulong actorObjectId = actor.ObjectId.Value;
                actorSelf = ThumbnailManager.GenerateSelfPhotoPicture(actorObjectId, 0ul, ThumbnailSizeMask.Large, out actorSelfKey);
                Log("GRAVE_PORTRAIT CONTROL actorSelf=" + (actorSelf ? "1" : "0") +
                    " actorObjectId=" + actorObjectId.ToString(CultureInfo.InvariantCulture) +
                    " keyValid=" + (actorSelfKey != ResourceKey.kInvalidResourceKey ? "1" : "0"));
            }
            catch (Exception ex)
            {
                LogException("GRAVE_PORTRAIT CONTROL", ex);
            }
            finally
            {
                // The control picture is not kept, so once its key is valid its painting texture
                // is marked as not in use, even if the generator threw after setting the key.
                if (actorSelfKey != ResourceKey.kInvalidResourceKey)
                {
                    try { World.SetIsPaintingTextureInUse(actorSelfKey, false, false); } catch { }
                }
            }

            // These locals record every change made below; the finally block reads them to decide
            // what to undo, so each flag is set right after its change succeeds.
            Sim deadSim = null;
            bool instantiated = false;
            Household deadHousehold = null;
            Household activeHousehold = null;
            bool removedFromOwnHousehold = false;
            bool oldNeverSelectable = false;
            bool changedNeverSelectable = false;
            bool oldIsDead = false;
            SimDescription.DeathType oldDeathStyle = SimDescription.DeathType.None;
            bool livingRender = false;
            try
            {
                try { deadHousehold = dead.Household; } catch { deadHousehold = null; }
                try { activeHousehold = actor.Household; } catch { activeHousehold = null; }
                try { oldNeverSelectable = dead.IsNeverSelectable; } catch { oldNeverSelectable = false; }
                // If reading IsDead throws, the saved value defaults to true, so a later restore
                // writes the description back as dead.
                try { oldIsDead = dead.IsDead; } catch { oldIsDead = true; }
                try { oldDeathStyle = dead.DeathStyle; } catch { oldDeathStyle = SimDescription.DeathType.None; }

                // Early return before any change: all change flags are still false and
                // activeHousehold is null, so the finally block undoes nothing.
                if (activeHousehold == null)
                {
                    detail = "active household missing; actorSelf=" + (actorSelf ? "true" : "false");
                    return false;
                }

                // The flag is cleared only when set, and changedNeverSelectable records that so
                // finally restores it.
                if (oldNeverSelectable)
                {
                    dead.IsNeverSelectable = false;
                    changedNeverSelectable = true;
                }

                // WriteHierarchyMember is given candidate member names, and its boolean result
                // tells whether anything was written; the death style is written as 0.
                bool clearedIsDead = WriteHierarchyMember(dead, false, new string[] { "IsDead", "mIsDead" });
                bool clearedDeathStyle = WriteHierarchyMember(dead, 0, new string[] { "DeathStyle", "mDeathStyle", "DeathStyleVal", "mDeathStyleVal" });
                // livingRender is true if either write reported success, and only then does
                // finally write back the saved IsDead and DeathStyle.
                livingRender = clearedIsDead || clearedDeathStyle;
                Log("GRAVE_PORTRAIT LIVING_RENDER simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " oldIsDead=" + (oldIsDead ? "1" : "0") +
                    " oldDeathStyle=" + oldDeathStyle.ToString() +
                    " clearIsDead=" + (clearedIsDead ? "1" : "0") +
                    " clearDeathStyle=" + (clearedDeathStyle ? "1" : "0"));

                // When the dead description already belongs to the active household nothing moves,
                // and finally skips both household steps because they require the households to
                // differ.
                if (deadHousehold != activeHousehold)
                {
                    if (deadHousehold != null)
                    {
                        // removedFromOwnHousehold is set only after RemoveTemporary returns, so if
                        // it throws, finally does not re-add the description to that household.
                        deadHousehold.RemoveTemporary(dead);
                        removedFromOwnHousehold = true;
                    }
                    activeHousehold.AddTemporary(dead);
                }

                // An existing Sim object is reused unless it has been destroyed; only a Sim
                // created here is flagged instantiated and destroyed in finally.
                try { deadSim = dead.CreatedSim; } catch { deadSim = null; }
                if (deadSim != null && deadSim.HasBeenDestroyed)
                {
                    deadSim = null;
                }
                if (deadSim == null)
                {
                    deadSim = dead.Instantiate(grave.Position);
                    if (deadSim == null)
                    {
                        detail = "SimDescription.Instantiate returned null; actorSelf=" + (actorSelf ? "true" : "false");
                        return false;
                    }
                    instantiated = true;
                }

                // Short simulator yield between creating or reusing the Sim and reading
                // IsSelectable; a throwing Sleep is ignored.
                try { Simulator.Sleep(20u); } catch { }

                bool selectable = false;
                try { selectable = deadSim.IsSelectable; } catch { }
                // The photo generators are not tried on a Sim that is not selectable; the method
                // returns false and finally undoes the changes.
                if (!selectable)
                {
                    detail = "temporary dead Sim is not selectable; actorSelf=" + (actorSelf ? "true" : "false");
                    Log("GRAVE_PORTRAIT RESOURCE_FAIL simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        " reason=not-selectable actorSelf=" + (actorSelf ? "1" : "0"));
                    return false;
                }

                ulong deadObjectId = deadSim.ObjectId.Value;

                ResourceKey boothKey = ResourceKey.kInvalidResourceKey;
                // First photo booth attempt with no second Sim; only a true result together with a
                // valid key is accepted.
                bool booth = ThumbnailManager.GeneratePhotoBoothPicture(deadObjectId, 0ul, ThumbnailSizeMask.Large, out boothKey);
                Log("GRAVE_PORTRAIT MATRIX booth_single=" + (booth ? "1" : "0") +
                    " simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " keyValid=" + (boothKey != ResourceKey.kInvalidResourceKey ? "1" : "0") +
                    " livingRender=" + (livingRender ? "1" : "0"));
                // On failure the booth is retried after a short sleep, passing the dead Sim's
                // object id as both subjects; the key is reset first so a value left by the first
                // call cannot pass the check.
                if (!booth || boothKey == ResourceKey.kInvalidResourceKey)
                {
                    try { Simulator.Sleep(15u); } catch { }
                    boothKey = ResourceKey.kInvalidResourceKey;
                    booth = ThumbnailManager.GeneratePhotoBoothPicture(deadObjectId, deadObjectId, ThumbnailSizeMask.Large, out boothKey);
                    Log("GRAVE_PORTRAIT MATRIX booth_pair_fallback=" + (booth ? "1" : "0") +
                        " simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        " keyValid=" + (boothKey != ResourceKey.kInvalidResourceKey ? "1" : "0") +
                        " livingRender=" + (livingRender ? "1" : "0"));
                }
                if (booth && boothKey != ResourceKey.kInvalidResourceKey)
                {
                    pictureKey = boothKey;
                    detail = "generator=PhotoBoothLivingSinglePreferred; actorSelf=" + (actorSelf ? "true" : "false") + "; selectable=true";
                    return true;
                }

                // Reached only when both booth attempts failed; the self photo gets one retry
                // after a short sleep, with identical arguments.
                ResourceKey selfKey;
                bool self = ThumbnailManager.GenerateSelfPhotoPicture(deadObjectId, 0ul, ThumbnailSizeMask.Large, out selfKey);
                Log("GRAVE_PORTRAIT MATRIX self=" + (self ? "1" : "0") +
                    " simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " objectId=" + deadObjectId.ToString(CultureInfo.InvariantCulture) +
                    " keyValid=" + (selfKey != ResourceKey.kInvalidResourceKey ? "1" : "0"));
                if (!self || selfKey == ResourceKey.kInvalidResourceKey)
                {
                    try { Simulator.Sleep(15u); } catch { }
                    selfKey = ResourceKey.kInvalidResourceKey;
                    self = ThumbnailManager.GenerateSelfPhotoPicture(deadObjectId, 0ul, ThumbnailSizeMask.Large, out selfKey);
                    Log("GRAVE_PORTRAIT MATRIX self_retry=" + (self ? "1" : "0") +
                        " simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        " objectId=" + deadObjectId.ToString(CultureInfo.InvariantCulture) +
                        " keyValid=" + (selfKey != ResourceKey.kInvalidResourceKey ? "1" : "0"));
                }
                if (self && selfKey != ResourceKey.kInvalidResourceKey)
                {
                    pictureKey = selfKey;
                    detail = "generator=SelfPhotoFallback; actorSelf=" + (actorSelf ? "true" : "false") + "; selectable=true";
                    return true;
                }

                ResourceKey promKey = ResourceKey.kInvalidResourceKey;
                // Last generator, requested at ExtraLarge size while the others use Large.
                bool prom = ThumbnailManager.GeneratePromPicture(deadObjectId, 0ul, ThumbnailSizeMask.ExtraLarge, out promKey);
                Log("GRAVE_PORTRAIT MATRIX promFallback=" + (prom ? "1" : "0") +
                    " simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " keyValid=" + (promKey != ResourceKey.kInvalidResourceKey ? "1" : "0"));
                if (prom && promKey != ResourceKey.kInvalidResourceKey)
                {
                    pictureKey = promKey;
                    detail = "generator=PromFallback; actorSelf=" + (actorSelf ? "true" : "false") + "; selectable=true";
                    return true;
                }

                // All three generators failed on a selectable Sim; detail reports the control
                // result alongside each dead-Sim generator outcome.
                detail = "Все EA-генераторы вернули false. Контроль активного сима: " + (actorSelf ? "PASS" : "FAIL") +
                    "; dead PhotoBooth=false; SelfPhoto=false; Prom=false; IsSelectable=true";
                Log("GRAVE_PORTRAIT RESOURCE_FAIL simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " reason=all-picture-generators-false actorSelf=" + (actorSelf ? "1" : "0") +
                    " tempSim=" + (instantiated ? "1" : "0") + " selectable=1");
                return false;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message + "; actorSelf=" + (actorSelf ? "true" : "false");
                LogException("GRAVE_PORTRAIT RESOURCE", ex);
                return false;
            }
            finally
            {
                // First cleanup step: if the dead description is still in the active household and
                // that is not its own, it is removed. Remove is tried first; if it throws,
                // RemoveTemporary is tried, and the log records which method was reached.
                if (activeHousehold != null)
                {
                    try
                    {
                        Household currentHousehold = null;
                        try { currentHousehold = dead.Household; } catch { currentHousehold = null; }
                        // Checking the current household rather than a flag also covers a return
                        // or throw before AddTemporary ran, when the description was never moved.
                        if (currentHousehold == activeHousehold && deadHousehold != activeHousehold)
                        {
                            ulong beforeId = 0ul;
                            try { beforeId = currentHousehold.HouseholdId; } catch { }
                            bool removed = false;
                            try
                            {
                                activeHousehold.Remove(dead);
                                removed = true;
                            }
                            catch (Exception removeEx)
                            {
                                LogException("GRAVE_PORTRAIT HOUSEHOLD_CLEANUP Remove", removeEx);
                                try { activeHousehold.RemoveTemporary(dead); } catch { }
                            }
                            Household afterHousehold = null;
                            try { afterHousehold = dead.Household; } catch { afterHousehold = null; }
                            Log("GRAVE_PORTRAIT HOUSEHOLD_CLEANUP simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                                " before=" + beforeId.ToString(CultureInfo.InvariantCulture) +
                                " method=" + (removed ? "Remove" : "RemoveTemporaryFallback") +
                                " after=" + (afterHousehold == null ? "null" : afterHousehold.HouseholdId.ToString(CultureInfo.InvariantCulture)) +
                                " createdSimAlive=" + (deadSim != null && !deadSim.HasBeenDestroyed ? "1" : "0"));
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        LogException("GRAVE_PORTRAIT HOUSEHOLD_CLEANUP", cleanupEx);
                    }
                }

                // Saved death values are written back through the same member-name lists used to
                // clear them.
                if (livingRender)
                {
                    WriteHierarchyMember(dead, oldIsDead, new string[] { "IsDead", "mIsDead" });
                    WriteHierarchyMember(dead, oldDeathStyle, new string[] { "DeathStyle", "mDeathStyle", "DeathStyleVal", "mDeathStyleVal" });
                    Log("GRAVE_PORTRAIT LIVING_RENDER_RESTORE simId=" + dead.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        " isDead=" + (oldIsDead ? "1" : "0") +
                        " deathStyle=" + oldDeathStyle.ToString());
                }

                // The description is re-added to its own household only if it was removed from it
                // and is not already back there.
                if (removedFromOwnHousehold && deadHousehold != null && deadHousehold != activeHousehold)
                {
                    try
                    {
                        Household currentHousehold = null;
                        try { currentHousehold = dead.Household; } catch { currentHousehold = null; }
                        if (currentHousehold != deadHousehold)
                        {
                            deadHousehold.AddTemporary(dead);
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        LogException("GRAVE_PORTRAIT HOUSEHOLD_RESTORE", restoreEx);
                    }
                }

                if (changedNeverSelectable)
                {
                    try { dead.IsNeverSelectable = oldNeverSelectable; } catch { }
                }

                // Only a Sim created by this call is removed from the world and destroyed; a Sim
                // that already existed stays in place. This step runs last, after household
                // membership and flags are restored.
                if (instantiated && deadSim != null)
                {
                    try { deadSim.RemoveFromWorld(); } catch { }
                    try { deadSim.Destroy(); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds a Photograph carrying pictureKey, titled with the dead Sim's full name, and
        /// places it at the grave's overlay position. Returns the photo, or null with a reason in
        /// detail; a photo that was created but could not be placed is destroyed before returning.
        /// </summary>
        private static Photograph CreateDeadPortraitProofPhoto(Sim painter, SimDescription dead, ResourceKey pictureKey, Urnstone grave, out string detail)
        {
            detail = "";
            if (painter == null || dead == null || grave == null)
            {
                detail = "painter/dead/grave missing";
                return null;
            }
            try
            {
                // Sizes are tried in this order, and the loop stops at the first size whose object
                // is created.
                PhotographSize[] sizes = new PhotographSize[]
                {
                    PhotographSize.Medium,
                    PhotographSize.Large,
                    PhotographSize.Small,
                    (PhotographSize)6
                };

                string instanceName = null;
                Photograph photo = null;
                for (int i = 0; i < sizes.Length && photo == null; i++)
                {
                    // pictureKey is passed as given, with no check that it is valid.
                    PhotographInitParameters initParams = new PhotographInitParameters(
                        painter,
                        pictureKey,
                        0,
                        sizes[i],
                        (PaintingStyle)1,
                        dead.FullName,
                        null,
                        GameUtils.GetCurrentWorld(),
                        OccupationNames.Undefined,
                        default(JobId));
                    instanceName = Photograph.GetInstanceNameForPhotographSize(sizes[i]);
                    // For each size, creation is tried first without a product version and then
                    // with the version argument. For example, if Medium yields null both ways,
                    // Large is tried next.
                    photo = GlobalFunctions.CreateObjectOutOfWorld(instanceName, null, initParams) as Photograph;
                    if (photo == null)
                    {
                        photo = GlobalFunctions.CreateObjectOutOfWorld(instanceName, (ProductVersion)0x20000, null, initParams) as Photograph;
                    }
                }

                if (photo == null)
                {
                    detail = "CreateObjectOutOfWorld(Photograph) returned null";
                    return null;
                }

                PortraitCreationCheckpoint("factory-return", photo, pictureKey);
                // A tint is applied right after creation, with checkpoints before and after it
                // recording the photo's state at each stage.
                TryApplyDarkBrownFrameTint(photo);
                PortraitCreationCheckpoint("after-initial-tint", photo, pictureKey);

                Vector3 position;
                Vector3 forward;
                // Placement is resolved before the photo enters the world, so a failure here
                // leaves nothing in the world.
                if (!TryGetGravePortraitOverlayPlacement(grave, out position, out forward))
                {
                    detail = "overlay placement failed";
                    try { photo.Destroy(); } catch { }
                    return null;
                }

                // Position and forward are set right after AddToWorld and set again after a
                // one-tick sleep, before FadeIn.
                photo.AddToWorld();
                photo.SetPosition(position);
                photo.SetForward(forward);
                // When the captured frame preset cannot be applied, the dark brown tint is applied
                // again here and once more after fading in.
                bool presetApplied = TryApplyCapturedGravePortraitFramePreset(photo);
                if (!presetApplied)
                {
                    TryApplyDarkBrownFrameTint(photo);
                }
                PortraitCreationCheckpoint("after-frame-preset", photo, pictureKey);

                try { Simulator.Sleep(1u); } catch { }

                photo.SetPosition(position);
                photo.SetForward(forward);
                try { photo.FadeIn(); } catch { }
                if (!presetApplied)
                {
                    TryApplyDarkBrownFrameTint(photo);
                }
                PortraitCreationCheckpoint("after-final-tint", photo, pictureKey);

                // Registered for persistence with the dead description, grave, photo and key; the
                // trailing true argument is passed through unchanged.
                TrackPortraitPersistence(dead, grave, photo, pictureKey, true);

                Vector3 actualPosition = position;
                // The position the photo actually reports is logged next to the requested one; if
                // reading it throws, the requested position is reported.
                try { actualPosition = photo.Position; } catch { }
                detail = "photo=" + SafeName(instanceName) + "; requestedPos=" + FormatVector(position) +
                    "; actualPos=" + FormatVector(actualPosition) + "; overlay=plaque-force-low";
                return photo;
            }
            catch (Exception ex)
            {
                // An exception anywhere above yields null, with the exception type and message in
                // detail.
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("GRAVE_PORTRAIT PROOF_PHOTO", ex);
                return null;
            }
        }
    }
}
