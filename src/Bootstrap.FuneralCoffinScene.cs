/*
 * Builds and maintains the funeral scene: coffins and tables, the dead person's body lying in a
 * coffin, and the delivery of those objects to the ceremony. Appearance transfer merges chosen
 * pattern, colour and stencil entries from one object designer preset into a coffin's catalogue
 * default, then applies the result through a design swap. Coffin bodies are mannequins wearing the
 * dead person's outfit, which MaintainCoffinBodies creates, poses and places, with a limit of two
 * failures per binding. A ceremony delivery is a record run by a one-shot simulator task. A
 * generation counter, bumped on every reset, lets stale tasks and waits see that they were
 * superseded, and cleanup destroys only objects that were not adopted into the funeral lists.
 */
namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// The single pending or running delivery, or null when there is none. Its Owner is
        /// compared with sMourningDeceasedSimId to decide whether it still applies.
        /// </summary>
        private static CeremonyDeliveryRecord sCeremonyDelivery;
        /// <summary>
        /// Incremented by ResetCeremonyDelivery. Tasks capture it when queued and stop, or leave
        /// the shared flags alone, once it differs, so one reset outdates every in-flight task at
        /// once.
        /// </summary>
        private static int sCeremonyDeliveryGeneration;
        /// <summary>
        /// Set from queueing until the task of the current generation finishes. While it is set,
        /// QueueCeremonyDelivery reports success without queueing a second task.
        /// </summary>
        private static bool sCeremonyDeliveryWorker;
        /// <summary>
        /// Also makes QueueCeremonyDelivery return true without queueing. ResetCeremonyDelivery
        /// clears it.
        /// </summary>
        private static bool sCeremonyDeliveryBuilding;

        /// <summary>
        /// Returns targetPreset with some complate children added or replaced from sourcePreset,
        /// matched by element name and identity attribute. An entry only qualifies when its name is
        /// tied to something the target already has, so the source restyles existing slots. An
        /// empty source returns the target unchanged. A missing preset root or complate child
        /// throws InvalidOperationException, which TryApplyFuneralObjectAppearance catches and
        /// reports.
        /// </summary>
        private static string MergeFuneralAppearancePreset(string targetPreset,
            string sourcePreset)
        {
            if (string.IsNullOrEmpty(sourcePreset))
            {
                return targetPreset;
            }
            System.Xml.XmlDocument target = new System.Xml.XmlDocument();
            System.Xml.XmlDocument sourceDocument = new System.Xml.XmlDocument();
            // With null resolvers, LoadXml does not resolve external entities or DTD references
            // while it parses the preset strings.
            target.XmlResolver = null;
            sourceDocument.XmlResolver = null;
            target.LoadXml(targetPreset);
            sourceDocument.LoadXml(sourcePreset);

            System.Xml.XmlElement targetRoot = target.DocumentElement;
            System.Xml.XmlElement sourceRoot = sourceDocument.DocumentElement;
            // The root must be named preset. The indexer yields the first child element named
            // complate, or null.
            System.Xml.XmlElement targetComplate = targetRoot != null
                && targetRoot.Name == "preset"
                ? targetRoot["complate"] : null;
            System.Xml.XmlElement sourceComplate = sourceRoot != null
                && sourceRoot.Name == "preset"
                ? sourceRoot["complate"] : null;
            if (targetComplate == null || sourceComplate == null)
            {
                throw new System.InvalidOperationException(
                    "coffin-preset-complate-missing");
            }

            // Non-element children, such as comments or whitespace, fail the cast below and are
            // skipped.
            foreach (System.Xml.XmlNode node in sourceComplate.ChildNodes)
            {
                System.Xml.XmlElement source = node as System.Xml.XmlElement;
                if (source == null)
                {
                    continue;
                }
                string identityName;
                string identity;
                // A pattern is identified by its variable attribute. It is kept only when the
                // target already uses that name as a value key or as a pattern variable. An empty
                // variable is dropped.
                if (source.Name == "pattern")
                {
                    identityName = "variable";
                    identity = source.GetAttribute(identityName);
                    if (string.IsNullOrEmpty(identity)
                        || (FindFuneralPresetElement(targetComplate, "value", "key", identity) == null
                            && FindFuneralPresetElement(targetComplate, "pattern", "variable", identity) == null))
                    {
                        continue;
                    }
                }
                else if (source.Name == "value")
                {
                    identityName = "key";
                    identity = source.GetAttribute(identityName);
                    // Design keys are "Pattern " plus at least one character, and their first nine
                    // characters name the slot. For example, the key "Pattern 2 Scale" is accepted
                    // when the target has "Pattern 2" as a value key or a pattern variable.
                    bool paintDesign = identity.StartsWith("Pattern ", System.StringComparison.Ordinal)
                        && identity.Length >= 9
                        && (FindFuneralPresetElement(targetComplate, "value", "key", identity.Substring(0, 9)) != null
                            || FindFuneralPresetElement(targetComplate, "pattern", "variable", identity.Substring(0, 9)) != null);
                    // The colour prefix matches case-insensitively, but the whole key must already
                    // exist as a value key in the target.
                    bool paintColour = identity.StartsWith("Color",
                        System.StringComparison.OrdinalIgnoreCase)
                        && FindFuneralPresetElement(targetComplate, "value", "key", identity) != null;
                    // Stencil values are copied only for the Enabled, Tiling or Rotation suffixes,
                    // and only when that exact key exists in the target.
                    bool stencil = identity.StartsWith("Stencil ", System.StringComparison.Ordinal)
                        && (identity.EndsWith(" Enabled", System.StringComparison.Ordinal)
                            || identity.EndsWith(" Tiling", System.StringComparison.Ordinal)
                            || identity.EndsWith(" Rotation", System.StringComparison.Ordinal))
                        && FindFuneralPresetElement(targetComplate, "value", "key", identity) != null;
                    // Other values, and elements other than pattern and value, keep whatever the
                    // target has.
                    if (!paintDesign && !paintColour && !stencil)
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }

                // Matching uses both the element name and the identity, so a pattern never
                // replaces a value with the same name. With no match, the copy is appended at the
                // end of complate.
                System.Xml.XmlElement existing = FindFuneralPresetElement(
                    targetComplate, source.Name, identityName, identity);
                // A deep import copies the source element and its subtree into the target
                // document, which is needed before it can be inserted there.
                System.Xml.XmlNode imported = target.ImportNode(source, true);
                if (existing == null)
                {
                    targetComplate.AppendChild(imported);
                }
                else
                {
                    targetComplate.ReplaceChild(imported, existing);
                }
            }
            // Serialises the edited target. The source document is read and never changed.
            return target.OuterXml;
        }

        /// <summary>
        /// Restyles obj from its catalogue baseline merged with sourcePreset and puts a status code
        /// or a user message in detail. Returns true when the merged preset was applied. It also
        /// returns true when there was nothing to transfer (empty sourcePreset) but the object
        /// cannot be designed or has no baseline. The finally block closes the designer session
        /// whenever the success path did not, and it disposes the design swap whenever one was
        /// built.
        /// </summary>
        private static bool TryApplyFuneralObjectAppearance(
            Sims3.Gameplay.Abstracts.GameObject obj, string sourcePreset,
            out string detail)
        {
            detail = "";
            // A destroyed object, a closing world or active compositing stops the transfer before
            // any designer session opens.
            if (obj == null || obj.HasBeenDestroyed || sAfterlifeWorldClosing
                || Sims3.SimIFace.World.sIsCompositing)
            {
                detail = "Предмет недоступен для переноса оформления.";
                return false;
            }
            bool designing = false;
            Sims3.SimIFace.DesignModeSwap swap = null;
            try
            {
                // If SetObject fails, no session was opened, so designing stays false and finally
                // does not call EndDesigning.
                if (!Sims3.SimIFace.ObjectDesigner.SetObject(obj.ObjectId))
                {
                    detail = "object-not-designable";
                    return string.IsNullOrEmpty(sourcePreset);
                }
                designing = true;
                // Starts from the object's current preset, then prefers the catalogue default when
                // the designer lists any presets. An out-of-range default index falls back to 0;
                // for example, 3 presets and index 7 give preset 0.
                string baseline = Sims3.SimIFace.ObjectDesigner
                    .GetObjectDesignPreset(obj.ObjectId);
                uint designPresetCount = Sims3.SimIFace.ObjectDesigner
                    .NumDesignPresets;
                if (designPresetCount > 0)
                {
                    uint defaultPresetIndex = Sims3.SimIFace.ObjectDesigner
                        .GetDesignPresetIndexFromId(Sims3.SimIFace.ObjectDesigner
                            .DefaultPresetId);
                    if (defaultPresetIndex >= designPresetCount)
                    {
                        defaultPresetIndex = 0;
                    }
                    string defaultPreset = Sims3.SimIFace.ObjectDesigner
                        .GetDesignPreset(defaultPresetIndex);
                    if (!string.IsNullOrEmpty(defaultPreset))
                    {
                        baseline = defaultPreset;
                    }
                }
                // An empty baseline could not be parsed by the merge. As above, success is
                // reported only when there was nothing to transfer.
                if (string.IsNullOrEmpty(baseline))
                {
                    detail = "Не найдено оформление открытого гроба.";
                    return string.IsNullOrEmpty(sourcePreset);
                }

                // The merge may throw on malformed XML or a missing complate. The catch below logs
                // that and reports it in detail.
                string merged = MergeFuneralAppearancePreset(baseline, sourcePreset);
                Sims3.SimIFace.ObjectDesigner.SetPresetInfo(obj.ObjectId, merged);
                swap = Sims3.Metadata.Complate.SetupDesignSwap(obj.ObjectId,
                    new System.Collections.Generic.SortedList<string, Sims3.Metadata.Complate>(),
                    false, null);
                // A null swap means the materials could not be built. The finally block then
                // closes the session with false.
                if (swap == null)
                {
                    detail = "Не удалось собрать материалы гроба.";
                    return false;
                }
                // The swap is applied before EndDesigning(true). Clearing designing afterwards
                // keeps finally from ending the session a second time.
                swap.ApplyToObject();
                Sims3.SimIFace.ObjectDesigner.EndDesigning(true);
                designing = false;
                detail = string.IsNullOrEmpty(sourcePreset)
                    ? "catalogue-default"
                    : "home-appearance";
                Log("COFFIN_APPEARANCE APPLY object=" + obj.ObjectId.ToString()
                    + " source=" + detail);
                return true;
            }
            catch (Sims3.SimIFace.ResetException)
            {
                // ResetException is rethrown untouched, so the general handler below does not log
                // it as an appearance failure.
                throw;
            }
            catch (System.Exception ex)
            {
                detail = "Не удалось перенести оформление гроба: "
                    + ex.Message;
                LogException("COFFIN_APPEARANCE APPLY", ex);
                return false;
            }
            finally
            {
                // Reached on every path after a successful SetObject that did not finish,
                // including exceptions. Errors while closing are only logged, so they do not
                // replace the result or the original exception.
                if (designing)
                {
                    try
                    {
                        Sims3.SimIFace.ObjectDesigner.EndDesigning(false);
                    }
                    catch (System.Exception ex)
                    {
                        LogException("COFFIN_APPEARANCE CLOSE", ex);
                    }
                }
                if (swap != null)
                {
                    try
                    {
                        swap.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        LogException("COFFIN_APPEARANCE RELEASE", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether a dead person can be shown in a coffin. It stops at the first unmet
        /// condition and returns false with a user message. In order, the conditions are: the
        /// description passes IsHumanTownieDescription and IsAfterlifeDead, the person is teen or
        /// older, the coffin pose clip exists, and a saved Everyday outfit at index 0 has a valid
        /// key.
        /// </summary>
        private static bool CanDisplayFuneralBody(
            Sims3.Gameplay.CAS.SimDescription dead, out string detail)
        {
            detail = "";
            if (dead == null || !IsHumanTownieDescription(dead)
                || !IsAfterlifeDead(dead))
            {
                detail = "Нужен умерший персонаж-человек.";
                return false;
            }
            if (!dead.TeenOrAbove)
            {
                detail = "Для этого возраста ещё нет подходящей позы в гробу.";
                return false;
            }
            if (!Sims3.SimIFace.Animation.ClipExists(CoffinPoseProfile.PoseInstance, 0))
            {
                detail = "Не найдена встроенная поза в гробу.";
                return false;
            }
            Sims3.SimIFace.CAS.SimOutfit outfit = dead.GetOutfit(
                Sims3.SimIFace.CAS.OutfitCategories.Everyday, 0);
            if (outfit == null || outfit.Key == Sims3.SimIFace.ResourceKey.kInvalidResourceKey)
            {
                detail = "Не найдена сохранённая внешность умершего.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Places the body on the coffin, starts its pose through a solo_generic state machine and
        /// unhides it. A body that already has smc returns at once, so repeated maintenance never
        /// restarts the animation. When no state machine can be acquired it throws, and
        /// EnsureCoffinBody catches that and counts a failed attempt.
        /// </summary>
        private static void StartCoffinBodyPose(CoffinBodyBinding binding)
        {
            Sims3.Gameplay.Objects.Misc.Mannequin body = binding.Body;
            if (body.smc != null)
            {
                return;
            }
            // Placement comes from the coffin and the binding's body profile. EnsureCoffinBody
            // checks this transform again on every later call.
            body.Transform = CoffinCalibrationTransform(
                binding.Coffin, CoffinBodyProfile(binding));
            body.smc = Sims3.SimIFace.StateMachineClient.Acquire(
                body.ObjectId, "solo_generic",
                Sims3.SimIFace.AnimationPriority.kAPDefault,
                false);
            if (body.smc == null)
            {
                throw new System.InvalidOperationException(
                    "coffin-body-driver-unavailable");
            }
            body.smc.SetParameter("AnimationName",
                "a_Unfathomable_vamppack2",
                Sims3.SimIFace.ProductVersion.BaseGame);
            // Only the age bits of the dead person's AgeGenderSpecies are passed, masked with
            // AgeMask.
            body.smc.SetParameter("x:Age",
                binding.Dead.AgeGenderSpecies
                & Sims3.SimIFace.CAS.CASAgeGenderFlags.AgeMask);
            body.smc.SetActor("x", body);
            body.smc.EnterState("x", "Enter");
            body.smc.RequestState(false, "x", "Play Animation");
            // Hidden flags are cleared only after the pose has been requested.
            Sims3.SimIFace.World.ObjectSetHiddenFlags(body.ObjectId, 0);
            Log("COFFIN_BODY POSE dead="
                + binding.Dead.SimDescriptionId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                + " coffin=" + binding.Coffin.ObjectId.ToString()
                + " appearance=original-outfit actor=mannequin");
        }

        /// <summary>
        /// Creates, refreshes and poses the mannequin for one binding, or returns false with a
        /// reason in detail. It runs on every maintenance pass, so when the body already matches,
        /// nothing is recreated or re-posed, and the transform is written only if the calibration
        /// moved. Failures are counted in binding.Attempts and a success resets the count to 0.
        /// Once two failures are reached, the binding stays stopped.
        /// </summary>
        private static bool EnsureCoffinBody(CoffinBodyBinding binding, out string detail)
        {
            detail = "";
            if (binding == null || !IsCalibrationCoffin(binding.Coffin)
                || sAfterlifeWorldClosing || Sims3.SimIFace.World.sIsCompositing)
            {
                detail = "Гроб недоступен.";
                return false;
            }
            if (!CanRenderFuneralBody(binding, out detail))
            {
                return false;
            }
            // Marks a body created in this call, so the catch block destroys only that body and
            // never one that was rendered earlier.
            bool createdByThisCall = false;
            try
            {
                // For example, a first failed creation sets Attempts to 1, a second sets it to 2,
                // and the third call returns here without trying.
                if (binding.Attempts >= 2)
                {
                    detail = "Создание тела остановлено после двух неудачных попыток.";
                    return false;
                }
                Sims3.SimIFace.CAS.SimOutfit outfit = FuneralBodyOutfit(
                    binding, out detail);
                if (outfit == null)
                {
                    return false;
                }
                // When the outfit key differs from the rendered one, the old visual is destroyed
                // so that the block below rebuilds the body with the new outfit.
                if (binding.Body != null && !binding.Body.HasBeenDestroyed
                    && binding.RenderedOutfitKey != outfit.Key)
                {
                    DestroyCoffinBodyVisual(binding);
                }
                if (binding.Body == null || binding.Body.HasBeenDestroyed)
                {
                    binding.Body = Sims3.Gameplay.Objects.Misc.Mannequin
                        .CreateMannequin(binding.Coffin, outfit.Key);
                    binding.RenderedOutfitKey = outfit.Key;
                    createdByThisCall = true;
                    // A null or destroyed mannequin counts as one failed attempt without throwing.
                    if (binding.Body == null || binding.Body.HasBeenDestroyed)
                    {
                        binding.Attempts++;
                        detail = "Не удалось создать модель тела. Проверь дополнение «В будущее».";
                        return false;
                    }
                }
                // Does nothing for a body that already has a driver. A freshly created body is
                // placed and posed here.
                StartCoffinBodyPose(binding);
                Sims3.SimIFace.Matrix44 bodyTransform =
                    CoffinCalibrationTransform(binding.Coffin,
                        CoffinBodyProfile(binding));
                // The transform is written only when it changed, which avoids a redundant write on
                // every maintenance pass.
                if (CoffinCalibrationTransformChanged(
                    binding.Body.Transform, bodyTransform))
                {
                    binding.Body.Transform = bodyTransform;
                }
                binding.Attempts = 0;
                return true;
            }
            catch (Sims3.SimIFace.ResetException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // detail starts with the exception type name. For example, when no state machine
                // was acquired it reads "InvalidOperationException:
                // coffin-body-driver-unavailable".
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("COFFIN_BODY CREATE_OR_POSE", ex);
                binding.Attempts++;
                // The driver is detached before it is disposed. The next call's
                // StartCoffinBodyPose then sees smc as null and acquires a new driver instead of
                // returning early.
                if (binding.Body != null && !binding.Body.HasBeenDestroyed
                    && binding.Body.smc != null)
                {
                    Sims3.SimIFace.StateMachineClient failedDriver = binding.Body.smc;
                    binding.Body.smc = null;
                    try
                    {
                        failedDriver.Dispose();
                    }
                    catch (System.Exception disposeError)
                    {
                        LogException("COFFIN_BODY FAILED_DRIVER", disposeError);
                    }
                }
                if (createdByThisCall)
                {
                    DestroyCoffinBody(binding);
                }
                return false;
            }
        }

        /// <summary>
        /// Destroys the visual first, then releases the body clothing. The other cleanup paths
        /// share this helper.
        /// </summary>
        private static void DestroyCoffinBody(CoffinBodyBinding binding)
        {
            DestroyCoffinBodyVisual(binding);
            ReleaseFuneralBodyClothing(binding);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip the following entry. It drops null
        /// entries and bindings whose Preview equals preview, and leaves the other kind in place.
        /// </summary>
        private static void ClearCoffinBodies(bool preview)
        {
            for (int i = sCoffinBodies.Count - 1; i >= 0; i--)
            {
                CoffinBodyBinding binding = sCoffinBodies[i];
                if (binding == null || binding.Preview == preview)
                {
                    DestroyCoffinBody(binding);
                    sCoffinBodies.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Runs one maintenance pass over every coffin binding inside a timing probe. End sits in
        /// finally, so the early return also closes the measurement.
        /// </summary>
        private static void MaintainCoffinBodies()
        {
            long timing = Talsavel.Performance.AfterlifeCallbackTiming.Begin(
                "MaintainCoffinBodies");
            try
            {
            if (sAfterlifeWorldClosing || Sims3.SimIFace.World.sIsCompositing)
            {
                return;
            }
            for (int i = sCoffinBodies.Count - 1; i >= 0; i--)
            {
                CoffinBodyBinding binding = sCoffinBodies[i];
                // A binding whose coffin no longer passes IsCalibrationCoffin is torn down and
                // removed rather than refreshed.
                if (binding == null || !IsCalibrationCoffin(binding.Coffin))
                {
                    DestroyCoffinBody(binding);
                    sCoffinBodies.RemoveAt(i);
                    continue;
                }
                string detail;
                if (EnsureCoffinBody(binding, out detail))
                {
                    binding.LastFailure = null;
                }
                else if (binding.LastFailure != detail)
                {
                    // LastFailure suppresses repeated log lines. A detail is logged once until it
                    // changes, and a success clears it, so an old failure that comes back is
                    // logged again.
                    binding.LastFailure = detail;
                    Log("COFFIN_BODY REFRESH_FAILED detail=" + detail);
                }
            }
            }
            finally
            {
                Talsavel.Performance.AfterlifeCallbackTiming.End(timing);
            }
        }

        /// <summary>
        /// True only while mourning is active with the coffin at the ceremony lot, and at least one
        /// funeral coffin or the mourning coffin still exists.
        /// </summary>
        private static bool HasActualFuneralInChapel()
        {
            if (!sMourningActive || !sCoffinAtCeremonyLot)
            {
                return false;
            }
            foreach (Sims3.Gameplay.Abstracts.GameObject coffin in sFuneralCoffins)
            {
                if (coffin != null && !coffin.HasBeenDestroyed)
                {
                    return true;
                }
            }
            return sMourningCoffin != null && !sMourningCoffin.HasBeenDestroyed;
        }

        /// <summary>
        /// Matches the three open and three closed chapel coffin instances. The table is recognised
        /// separately through CoffinTable.
        /// </summary>
        private static bool IsChapelCoffinResource(ulong instance)
        {
            return instance == Coffin1Open || instance == Coffin2Open
                || instance == Coffin3Open || instance == Coffin1Closed
                || instance == Coffin2Closed || instance == Coffin3Closed;
        }

        /// <summary>
        /// Destroys chapel coffins and coffin tables on the first keeper's lot that sit almost
        /// exactly on top of a keeper of the same kind. It never touches sims, objects outside the
        /// world or in an inventory, keepers, tracked funeral or mourning objects, or coffins bound
        /// to a body or a calibration hold. Errors are logged and swallowed, except ResetException.
        /// </summary>
        private static void RemoveOverlappingChapelProps(
            System.Collections.Generic.List<Sims3.Gameplay.Abstracts.GameObject> keepers,
            string reason)
        {
            if (keepers == null || keepers.Count == 0 || sAfterlifeWorldClosing)
            {
                return;
            }
            try
            {
                // The lot is taken from the first keeper only. Keepers on any other lot are
                // skipped in the inner loop.
                Sims3.Gameplay.Core.Lot lot =
                    keepers[0] == null ? null : keepers[0].LotCurrent;
                if (lot == null)
                {
                    return;
                }
                Sims3.Gameplay.Abstracts.GameObject[] allObjects =
                    lot.GetObjects<Sims3.Gameplay.Abstracts.GameObject>();
                if (allObjects == null)
                {
                    return;
                }
                foreach (Sims3.Gameplay.Abstracts.GameObject candidate
                    in allObjects)
                {
                    if (candidate == null || candidate.HasBeenDestroyed
                        || candidate is Sims3.Gameplay.Actors.Sim
                        || !candidate.InWorld || candidate.InInventory
                        || candidate.LotCurrent != lot
                        || keepers.Contains(candidate)
                        || sFuneralCoffins.Contains(candidate)
                        || sFuneralTables.Contains(candidate)
                        || candidate == sMourningCoffin
                        || candidate == sMourningTable)
                    {
                        continue;
                    }
                    ulong instance =
                        candidate.GetResourceKey().InstanceId;
                    // Any open or closed coffin variant counts as the same kind as any coffin
                    // keeper, while a table matches only a table.
                    bool table = instance == CoffinTable;
                    if (!table && !IsChapelCoffinResource(instance))
                    {
                        continue;
                    }
                    // A coffin that carries a body or is held for calibration is in use, even when
                    // it is not in the funeral lists.
                    bool boundRenderPart = false;
                    foreach (CoffinBodyBinding binding in sCoffinBodies)
                    {
                        if (binding != null && binding.Coffin == candidate)
                        {
                            boundRenderPart = true;
                            break;
                        }
                    }
                    if (!boundRenderPart)
                    {
                        foreach (CoffinCalibrationHold hold
                            in sCoffinCalibrationHolds.Values)
                        {
                            if (hold != null
                                && hold.CoffinTarget == candidate)
                            {
                                boundRenderPart = true;
                                break;
                            }
                        }
                    }
                    if (boundRenderPart)
                    {
                        continue;
                    }
                    // Nur eine fast exakt überlagerte Kopie desselben Typs löschen:
                    // eine legitime Bibliothek/Möbel in der Nähe bleibt unberührt.
                    foreach (Sims3.Gameplay.Abstracts.GameObject keeper in keepers)
                    {
                        if (keeper == null || keeper.HasBeenDestroyed
                            || keeper.LotCurrent != lot)
                        {
                            continue;
                        }
                        ulong keeperInstance =
                            keeper.GetResourceKey().InstanceId;
                        bool sameKind = table
                            ? keeperInstance == CoffinTable
                            : IsChapelCoffinResource(keeperInstance);
                        if (!sameKind)
                        {
                            continue;
                        }
                        // 0.0225 is 0.15 squared, so only candidates within 0.15 units of the
                        // keeper's position can qualify.
                        if ((candidate.Position - keeper.Position).LengthSqr()
                            > 0.0225f)
                        {
                            continue;
                        }
                        Sims3.SimIFace.Vector3 candidateFront =
                            candidate.ForwardVector;
                        Sims3.SimIFace.Vector3 keeperFront =
                            keeper.ForwardVector;
                        // The product of both forward vectors' horizontal lengths. Its square root
                        // normalises the dot product below while ignoring the vertical component.
                        float horizontalLengths = (float)System.Math.Sqrt(
                            (candidateFront.x * candidateFront.x
                                + candidateFront.z * candidateFront.z)
                            * (keeperFront.x * keeperFront.x
                                + keeperFront.z * keeperFront.z));
                        // A forward vector pointing almost straight up or down has no usable
                        // horizontal facing, so no overlap is assumed.
                        if (horizontalLengths < 0.001f)
                        {
                            continue;
                        }
                        float parallel = (candidateFront.x * keeperFront.x
                            + candidateFront.z * keeperFront.z)
                            / horizontalLengths;
                        // 0.98 is the cosine of about 11.5 degrees. Facings further apart than
                        // that are treated as separate placements.
                        if (parallel < 0.98f)
                        {
                            continue;
                        }
                        // Destroying here does not disturb the loop, which walks the array
                        // returned by GetObjects. The break stops a destroyed candidate from being
                        // compared with further keepers.
                        candidate.Destroy();
                        Log("CHAPEL_SCENE OVERLAP_REMOVED reason="
                            + SafeName(reason) + " object="
                            + candidate.ObjectId.ToString()
                            + " kept=" + keeper.ObjectId.ToString());
                        break;
                    }
                }
            }
            catch (Sims3.SimIFace.ResetException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                LogException("CHAPEL_SCENE OVERLAP", ex);
            }
        }

        /// <summary>
        /// Removes non-preview coffin bodies first, then every tracked coffin and table. Each
        /// Destroy has its own handler, so one failure does not stop the rest, and both lists are
        /// cleared either way.
        /// </summary>
        private static void ClearFuneralSceneObjects()
        {
            ClearCoffinBodies(false);
            foreach (Sims3.Gameplay.Abstracts.GameObject coffin
                in sFuneralCoffins)
            {
                if (coffin != null && !coffin.HasBeenDestroyed)
                {
                    try
                    {
                        coffin.Destroy();
                    }
                    catch (System.Exception ex)
                    {
                        LogException("COFFIN_FUNERAL CLEAR_COFFIN", ex);
                    }
                }
            }
            foreach (Sims3.Gameplay.Abstracts.GameObject table
                in sFuneralTables)
            {
                if (table != null && !table.HasBeenDestroyed)
                {
                    try
                    {
                        table.Destroy();
                    }
                    catch (System.Exception ex)
                    {
                        LogException("COFFIN_FUNERAL CLEAR_TABLE", ex);
                    }
                }
            }
            sFuneralCoffins.Clear();
            sFuneralTables.Clear();
        }

        /// <summary>
        /// Destroys what a delivery record built but did not hand over: bodies not in
        /// sCoffinBodies, and objects not adopted as the mourning coffin or table or as funeral
        /// coffins or tables. Adopted items survive, so after a successful delivery only leftovers
        /// go. Errors are logged per item, and both lists are emptied afterwards.
        /// </summary>
        private static void CleanupCeremonyDelivery(CeremonyDeliveryRecord request)
        {
            if (request == null)
            {
                return;
            }
            if (request.Bodies != null)
            {
                foreach (CoffinBodyBinding binding in request.Bodies)
                {
                    if (binding != null && !sCoffinBodies.Contains(binding))
                    {
                        try
                        {
                            DestroyCoffinBody(binding);
                        }
                        catch (System.Exception ex)
                        {
                            LogException("CEREMONY_DELIVERY CLEAN_BODY", ex);
                        }
                    }
                }
                request.Bodies.Clear();
            }
            if (request.Objects != null)
            {
                foreach (Sims3.Gameplay.Abstracts.GameObject obj in request.Objects)
                {
                    if (obj != null && !obj.HasBeenDestroyed
                        && obj != sMourningCoffin
                        && obj != sMourningTable
                        && !sFuneralCoffins.Contains(obj)
                        && !sFuneralTables.Contains(obj))
                    {
                        try
                        {
                            obj.Destroy();
                        }
                        catch (System.Exception ex)
                        {
                            LogException("CEREMONY_DELIVERY CLEAN_OBJECT", ex);
                        }
                    }
                }
                request.Objects.Clear();
            }
        }

        /// <summary>
        /// Cancels the current delivery. The bumped generation makes any queued task or running
        /// wait stop at its next check, both flags drop so that a new delivery can be queued, and
        /// the old record's unadopted objects are destroyed. With clearRequest false, the owner
        /// carries over so ResumeCeremonyDelivery can queue again.
        /// </summary>
        private static void ResetCeremonyDelivery(bool clearRequest)
        {
            sCeremonyDeliveryGeneration++;
            sCeremonyDeliveryWorker = false;
            sCeremonyDeliveryBuilding = false;
            CeremonyDeliveryRecord old = sCeremonyDelivery;
            sCeremonyDelivery = null;
            CleanupCeremonyDelivery(old);
            if (!clearRequest && old != null)
            {
                // Unvollständige Materialisierung ist wiederholbar und wird leer
                // neu aufgebaut.
                sCeremonyDelivery = new CeremonyDeliveryRecord();
                sCeremonyDelivery.Owner = old.Owner;
            }
        }

        /// <summary>
        /// Polls until the game can build materials: no compositing, no native portrait capture,
        /// and the live state. It returns false with a message when the delivery is superseded or
        /// mourning ends or switches to another person. It also returns false after 30 seconds of
        /// wall time, after 1800 polls, or when CheckYieldingContext fails. Each poll yields
        /// through Simulator.Sleep(5).
        /// </summary>
        private static bool WaitForCeremonyMaterials(int generation,
            ulong owner, out string detail)
        {
            detail = "";
            long startTicks = System.DateTime.UtcNow.Ticks;
            for (int attempt = 0; attempt < 1800; attempt++)
            {
                // Cancellation is checked before readiness, so a superseded delivery never reports
                // ready.
                if (generation != sCeremonyDeliveryGeneration
                    || sAfterlifeWorldClosing || !sMourningActive
                    || sMourningDeceasedSimId != owner)
                {
                    detail = "Доставка отменена при смене состояния прощания.";
                    return false;
                }
                if (!Sims3.SimIFace.World.sIsCompositing
                    && !sPortraitNativeCaptureBusy
                    && Sims3.Gameplay.GameStates.IsLiveState)
                {
                    // The ready line is logged only after at least one wait. Readiness on the
                    // first poll returns silently.
                    if (attempt > 0)
                    {
                        Log("CEREMONY_DELIVERY MATERIALS_READY polls="
                            + attempt.ToString(
                                System.Globalization.CultureInfo
                                    .InvariantCulture));
                    }
                    return true;
                }
                long nowTicks = System.DateTime.UtcNow.Ticks;
                // A clock that moved backwards counts as a timeout. 30000 ms times
                // TicksPerMillisecond is 300,000,000 ticks.
                if (nowTicks < startTicks || nowTicks - startTicks >= 30000
                    * System.TimeSpan.TicksPerMillisecond)
                {
                    detail = "Игра пока занята подготовкой материалов. "
                        + "Доставку можно повторить.";
                    return false;
                }
                // This is checked only after a not-ready poll, so a caller that cannot yield still
                // succeeds when the game is already ready.
                if (!Sims3.SimIFace.Simulator.CheckYieldingContext(false))
                {
                    detail = "Доставку нужно выполнить из отдельной игровой задачи.";
                    return false;
                }
                // The busy reasons are logged once, on the first wait.
                if (attempt == 0)
                {
                    Log("CEREMONY_DELIVERY MATERIALS_WAIT compositing="
                        + (Sims3.SimIFace.World.sIsCompositing ? "1" : "0")
                        + " appearance="
                        + (sPortraitNativeCaptureBusy ? "1" : "0"));
                }
                Sims3.SimIFace.Simulator.Sleep(5);
            }
            detail = "Игра пока занята подготовкой материалов. "
                + "Доставку можно повторить.";
            return false;
        }

        /// <summary>
        /// Schedules CompleteCeremonyDelivery as a one-shot simulator task for the current
        /// mourning. It returns false when delivery does not apply (world closing, no mourning, not
        /// ready, coffin already at the ceremony lot) or when queueing fails. It returns true when
        /// the task is queued or when a worker or build is already running.
        /// </summary>
        private static bool QueueCeremonyDelivery()
        {
            Sims3.Gameplay.Function run = null;
            {
                if (sAfterlifeWorldClosing || !sMourningActive
                    || !sMourningReadyForCeremony || sCoffinAtCeremonyLot)
                {
                    return false;
                }
                if (sCeremonyDeliveryWorker || sCeremonyDeliveryBuilding)
                {
                    return true;
                }
                // A missing record, or one for a different dead person, is cleaned and replaced,
                // so objects built for an earlier person are not reused.
                if (sCeremonyDelivery == null
                    || sCeremonyDelivery.Owner != sMourningDeceasedSimId)
                {
                    CleanupCeremonyDelivery(sCeremonyDelivery);
                    sCeremonyDelivery = new CeremonyDeliveryRecord();
                    sCeremonyDelivery.Owner = sMourningDeceasedSimId;
                }
                CeremonyDeliveryRecord request = sCeremonyDelivery;
                // The task captures this generation and this record. If either is replaced before
                // the task runs, CompleteCeremonyDelivery returns without delivering.
                int generation = sCeremonyDeliveryGeneration;
                // The flag is set before AddObject, so any call made while the task is pending
                // sees the worker and does not queue twice.
                sCeremonyDeliveryWorker = true;
                try
                {
                    if (run == null)
                    {
                        run = delegate
                        {
                            CompleteCeremonyDelivery(generation, request);
                        };
                    }
                    Sims3.SimIFace.Simulator.AddObject(
                        new Sims3.Gameplay.OneShotFunctionTask(run));
                    return true;
                }
                catch (Sims3.SimIFace.ResetException)
                {
                    sCeremonyDeliveryWorker = false;
                    throw;
                }
                catch (System.Exception ex)
                {
                    // When AddObject fails, the flag drops and the record is cleaned and cleared,
                    // so the next call starts with a fresh record.
                    sCeremonyDeliveryWorker = false;
                    CleanupCeremonyDelivery(request);
                    if (sCeremonyDelivery == request)
                    {
                        sCeremonyDelivery = null;
                    }
                    LogException("CEREMONY_DELIVERY QUEUE", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs as the queued task. It delivers only if the generation, record, mourning state and
        /// owner are unchanged since queueing, and it cleans the record in finally. The flag and
        /// the shared record are cleared only while the generation still matches, because after a
        /// reset they may belong to a newer delivery.
        /// </summary>
        private static void CompleteCeremonyDelivery(int generation,
            CeremonyDeliveryRecord request)
        {
            try
            {
                if (generation != sCeremonyDeliveryGeneration
                    || sAfterlifeWorldClosing || request == null
                    || request != sCeremonyDelivery || !sMourningActive
                    || request.Owner != sMourningDeceasedSimId)
                {
                    return;
                }
                FinishCeremonyDeliveryAfterPhone(generation, request.Owner);
            }
            catch (Sims3.SimIFace.ResetException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                LogException("CEREMONY_DELIVERY COMPLETE", ex);
            }
            finally
            {
                // This also runs for stale or failed runs, so unadopted objects from this record
                // never outlive the task.
                CleanupCeremonyDelivery(request);
                if (generation == sCeremonyDeliveryGeneration)
                {
                    sCeremonyDeliveryWorker = false;
                    if (sCeremonyDelivery == request)
                    {
                        sCeremonyDelivery = null;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a pending delivery record again, for example one kept by
        /// ResetCeremonyDelivery(false). A record whose conditions no longer hold (mourning over,
        /// not ready, coffin already at the lot, or another dead person) is discarded through a
        /// full reset.
        /// </summary>
        private static void ResumeCeremonyDelivery()
        {
            if (sCeremonyDelivery == null)
            {
                return;
            }
            if (!sMourningActive || !sMourningReadyForCeremony
                || sCoffinAtCeremonyLot
                || sCeremonyDelivery.Owner != sMourningDeceasedSimId)
            {
                ResetCeremonyDelivery(true);
                return;
            }
            QueueCeremonyDelivery();
        }
    }
}
