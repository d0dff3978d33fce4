/*
 * Bootstrap holds the funeral alignment tools and the nested record types that the rest of
 * Bootstrap shares. ExecuteFuneralAlignment turns a numeric command into one action. Command 28
 * lists saved group profiles. Every other command works on the current preview binding: it
 * reports, captures, reapplies or edits a CoffinPoseProfile, and each edit is written back through
 * ApplyFuneralAlignment, which stores the profile on the binding and moves the mannequin. Saved
 * profiles live as serialized strings in sFuneralGroupPoseProfiles, keyed by calibration group.
 * PortraitPrepareScope must be installed and then disposed, so that its reflected thumbnail
 * callback is removed again.
 */
namespace ZenneLor {
    public partial class Bootstrap {
        // Most family members seated at the funeral (two per bench).
        private const int kCeremonyFamilyCapacity = 16;

        /// <summary>
        /// Returns without any effect unless the binding, a valid profile, a living body and a
        /// calibration coffin are all present. Otherwise it stores profile.Copy() on the binding,
        /// not the caller's instance, and computes the mannequin transform from that stored copy. A
        /// caller can therefore keep editing its own profile object after this call.
        /// </summary>
        private static void ApplyFuneralAlignment(
            Bootstrap.CoffinBodyBinding binding,
            CoffinPoseProfile profile)
        {
            if (binding == null ||
                profile == null ||
                !profile.IsValid() ||
                binding.Body == null ||
                binding.Body.HasBeenDestroyed ||
                !IsCalibrationCoffin(binding.Coffin)) {
                return;
            }
            binding.CalibrationProfile = profile.Copy();
            binding.Body.Transform = CoffinCalibrationTransform(
                binding.Coffin, binding.CalibrationProfile);
        }
        /// <summary>
        /// Builds one dialog and one bracketed log block for all eight calibration groups. Each
        /// group reports a saved profile, an embedded authored profile, or neither, in that order
        /// of precedence. Only groups with a profile get a COFFIN_GROUP_PROFILE line, so the number
        /// of those lines always equals the ready count written in the END line.
        /// </summary>
        private static void ShowSavedFuneralAlignments()
        {
            string message = "Подгонки относительно гроба:\n";
            Log("COFFIN_GROUP_PROFILES BEGIN version=0.1.93");
            int saved = 0;
            int embedded = 0;
            // The fixed bound of 8 matches the "из 8" total in the dialog; KeyAt maps indices 0
            // through 7 to group keys.
            for (int i = 0; i < 8; ++i) {
                string key = CoffinPoseGroups.KeyAt(i);
                string saved_text = null;
                CoffinPoseProfile saved_profile;
                // has_saved needs both a stored entry and a successful TryRead. A stored string
                // that fails to parse counts as absent and falls through to the embedded profile.
                // saved_profile is only used to prove that the string parses.
                bool has_saved = sFuneralGroupPoseProfiles != null &&
                    sFuneralGroupPoseProfiles.TryGetValue(key, out saved_text) &&
                    CoffinPoseProfile.TryRead(saved_text, out saved_profile);
                // The authored profile is looked up only when no valid saved one exists, so a
                // saved profile always overrides the embedded one for the same group.
                CoffinPoseProfile embedded_profile = has_saved
                    ? null : CoffinPoseGroups.Author(key);
                message += "\n" + CoffinPoseGroups.Label(key) + ": " +
                    (has_saved ? "сохранена" :
                     embedded_profile != null ? "встроена" : "общий эталон");
                if (has_saved) {
                    ++saved;
                } else if (embedded_profile != null) {
                    ++embedded;
                    // saved_text is replaced by the serialized embedded profile, so the single log
                    // line below prints whichever source won. For a saved group it stays the raw
                    // stored string.
                    saved_text = embedded_profile.Serialize();
                }
                if (has_saved || embedded_profile != null) {
                    Log("COFFIN_GROUP_PROFILE group=" + key +
                        " profile=" + saved_text);
                }
            }
            // Counts use InvariantCulture so the log format does not depend on the player's
            // locale. For example, 3 saved and 2 embedded groups log saved=3 embedded=2 ready=5.
            Log("COFFIN_GROUP_PROFILES END saved=" + saved.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                " embedded=" + embedded.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                " ready=" + (saved + embedded).ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            // With the same numbers the dialog ends with "Настроено: 5 из 8".
            message += "\n\nНастроено: " + (saved + embedded).ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                " из 8. Подгонки записаны в журнал.";
            ShowAfterlifeDiagnosticDialog(
                "Сохранённые подгонки", message);
        }
        /// <summary>
        /// Returns true when the command was carried out. It returns false when the keeper or
        /// command is not allowed, there is no preview binding, input is cancelled or out of range,
        /// a save or nudge fails, or the command number is unknown. Command 28 is handled before
        /// the preview lookup, so it works with no preview present.
        /// </summary>
        internal static bool ExecuteFuneralAlignment(
            Sims3.Gameplay.Actors.Sim keeper, int command)
        {
            if (!CanAlignFuneralClothing(keeper, command)) {
                return false;
            }
            if (command == 28) {
                ShowSavedFuneralAlignments();
                return true;
            }
            // Every command below 28 needs the body currently previewed in a coffin; without one
            // nothing is changed.
            Bootstrap.CoffinBodyBinding binding =
                FuneralAlignmentPreview();
            if (binding == null) {
                return false;
            }

            // Edits below go to the Copy() result, not to the object CoffinBodyProfile returns.
            // They reach the body only through ApplyFuneralAlignment at the end. The report and
            // the capture also read this copy.
            CoffinPoseProfile profile =
                CoffinBodyProfile(binding).Copy();
            string group = binding.CalibrationGroup;
            // Command 3 only reports and changes nothing. Values[0..2] are shown as metre offsets
            // to four decimals. MoveStep is shown in centimetres, so 0.05 appears as 5. TurnStep
            // is shown in degrees as stored.
            if (command == 3) {
                string fitReport = CoffinPoseGroups.Label(group) +
                    "\n\nСмещение относительно гроба, м:\nX: " +
                    profile.Values[0].ToString(
                        "0.0000",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    "\nY: " + profile.Values[1].ToString(
                        "0.0000",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    "\nZ: " + profile.Values[2].ToString(
                        "0.0000",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    "\n\nШаг перемещения: " + (profile.MoveStep * 100.0)
                        .ToString("0.####",
                            System.Globalization.CultureInfo.InvariantCulture) +
                    " см\nШаг поворота: " + profile.TurnStep.ToString(
                        "0.####",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    "°";
                ShowAfterlifeDiagnosticDialog(
                    "Подгонка текущей группы", fitReport);
                return true;
            }
            // Command 4 records where the body now sits relative to the coffin. It saves the
            // result under the binding's group and, only if Save succeeds, applies it and logs the
            // serialized text read back from the dictionary.
            if (command == 4) {
                CoffinPoseProfile saved =
                    CaptureCoffinCalibration(
                        binding.Body, binding.Coffin, profile);
                // The dictionary is created lazily here, so the first capture works even when no
                // profiles were ever loaded.
                if (sFuneralGroupPoseProfiles == null) {
                    sFuneralGroupPoseProfiles =
                        new System.Collections.Generic.Dictionary<
                            string, string>();
                }
                if (!CoffinPoseGroups.Save(
                        sFuneralGroupPoseProfiles, group, saved)) {
                    return false;
                }
                // Applying the captured profile right away makes the body match what was just
                // saved, and it replaces the in-progress copy on the binding.
                ApplyFuneralAlignment(binding, saved);
                Log("COFFIN_GROUP_PROFILE group=" + group +
                    " profile=" + sFuneralGroupPoseProfiles[group]);
                ShowAfterlifeDiagnosticDialog(
                    "Подгонка сохранена",
                    CoffinPoseGroups.Label(group) +
                        ": положение и повороты сохранены относительно гроба.");
                return true;
            }
            // Commands 5 and 7 discard the in-progress edits. Command 5 reapplies the profile
            // SavedCoffinProfile returns for this dead sim, and command 7 uses its overload with
            // no argument. Both return true even when ApplyFuneralAlignment skips a null or
            // invalid profile.
            if (command == 5) {
                ApplyFuneralAlignment(
                    binding, SavedCoffinProfile(binding.Dead));
                return true;
            }
            if (command == 7) {
                ApplyFuneralAlignment(binding, SavedCoffinProfile());
                return true;
            }
            // Commands 8 and 9 let the player type a new move step in centimetres or a turn step
            // in degrees. The current value is prefilled in the same unit.
            if (command == 8 || command == 9) {
                bool move = command == 8;
                double current = move
                    ? profile.MoveStep * 100.0
                    : profile.TurnStep;
                string text = Sims3.UI.StringInputDialog.Show(
                    "Шаг подгонки",
                    move
                        ? "Шаг перемещения в сантиметрах (0,01–100):"
                        : "Шаг поворота в градусах (0,01–180):",
                    current.ToString("0.####",
                        System.Globalization.CultureInfo.InvariantCulture));
                // A null result leaves both steps unchanged and reports failure.
                if (text == null) {
                    return false;
                }
                double value;
                // Commas become dots, so both "2,5" and "2.5" parse as 2.5 under InvariantCulture.
                // NaN, infinities and values outside 0.01–100 cm for moves or 0.01–180° for turns
                // are rejected without any change.
                if (!double.TryParse(text.Trim().Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out value) ||
                    double.IsNaN(value) || double.IsInfinity(value) ||
                    value < 0.01 || value > (move ? 100.0 : 180.0)) {
                    return false;
                }
                // The move step is stored in metres, so an entry of 2.5 cm becomes MoveStep 0.025.
                // Turn steps are stored as typed.
                if (move) { profile.MoveStep = value / 100.0; }
                else { profile.TurnStep = value; }
            } else if (command >= 22 && command <= 24) {
                // Turn step presets: 22 gives 1°, 23 gives 5° and 24 gives 90°.
                profile.TurnStep = command == 22 ? 1.0 :
                    command == 23 ? 5.0 : 90.0;
            } else if (command >= 25 && command <= 27) {
                // Move step presets in metres: 25 gives 1 cm, 26 gives 5 cm and 27 gives 90 cm.
                profile.MoveStep = command == 25 ? 0.01 :
                    command == 26 ? 0.05 : 0.9;
            } else if (command >= 10 && command <= 21) {
                // Commands 10–15 move and 16–21 rotate. The offset 0–5 encodes the axis as
                // offset/2 and the direction as even positive, odd negative. For example, command
                // 13 gives offset 3, which moves along axis 1 in the negative direction. Command
                // 20 gives offset 4, which rotates positively about axis 2.
                int commandOffset = command < 16
                    ? command - 10 : command - 16;
                bool adjusted = command < 16
                    ? profile.Move(commandOffset / 2, commandOffset % 2 == 0 ? 1 : -1)
                    : profile.Rotate(commandOffset / 2, commandOffset % 2 == 0 ? 1 : -1);
                // A rejected move or rotation leaves the body where it was.
                if (!adjusted) {
                    return false;
                }
            } else {
                return false;
            }
            // Step changes also pass through here. That is how a new step is stored on
            // binding.CalibrationProfile, even though the body's position does not change.
            ApplyFuneralAlignment(binding, profile);
            return true;
        }
        public Bootstrap() {
        }
        /// <summary>
        /// Persistable state for one living and dead sim pair, keyed by their ids. The class has
        /// only fields and a parameterless constructor, so the save system can create it and code
        /// elsewhere fills every value.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class SpiritBondRecord {
            public ulong LivingId;
            public ulong DeadId;
            public int Score;
            public long GainDay;
            public int GainToday;
            public long LastCareDay;
            public long LastDecayDay;
            public bool FirstFarewellGiftGiven;
            public SpiritBondRecord() {
            }
        }
        /// <summary>
        /// Persistable state for one spirit visit, keyed by the living and dead ids, with tick
        /// deadlines and stage counters. The Hug* fields pair an override flag with original
        /// relationship values. Each optional value has a Had flag that records whether it existed.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class SpiritVisitRecord {
            public ulong LivingId;
            public ulong DeadId;
            public long EndsAtTicks;
            public bool ExtendedHomeVisit;
            public int GreetingStage;
            public int FarewellStage;
            public long FarewellDeadlineTicks;
            public long NextScriptedSocialAttemptTicks;
            public bool GroupStarted;
            public bool GroupAttempted;
            public int GroupAttemptCount;
            public long NextGroupAttemptTicks;
            public bool HugAcceptanceOverrideActive;
            public float HugOriginalLiking;
            public bool HugHadLtrState;
            public int HugOriginalLtrState;
            public bool HugHadStcState;
            public int HugOriginalStcState;
            public bool HugHadStcCommodity;
            public long HugOriginalStcCommodity;
            public float HugOriginalStcCommodityValue;
            public float HugOriginalStcAsymmetric;
            public float HugOriginalStcSymmetric;
            public SpiritVisitRecord() {
            }
        }
        /// <summary>
        /// Not persistable: it holds live references to a grave and two weed objects, labelled
        /// front and under.
        /// </summary>
        private sealed class GraveWeedPairState {
            internal Sims3.Gameplay.Objects.Urnstone Grave;
            internal Sims3.Gameplay.Objects.Gardening.Weeds Front;
            internal Sims3.Gameplay.Objects.Gardening.Weeds Under;
            public GraveWeedPairState() {
            }
        }
        /// <summary>
        /// Persistable link between a sim, a grave and a photograph frame. It keeps both the saved
        /// ids and the live references, plus the expected image resource key split into type, group
        /// and instance parts, and a separate set of archive key parts.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class PortraitPersistenceRecord : Sims3.SimIFace.IPersistPreSave {
            public ulong SimId;
            public ulong SavedGraveId;
            public ulong SavedFrameId;
            public Sims3.Gameplay.Objects.Urnstone Grave;
            public Sims3.Gameplay.Objects.HobbiesSkills.Photograph Frame;
            public uint ExpectedTypeId;
            public uint ExpectedGroupId;
            public ulong ExpectedInstanceId;
            public uint ExpectedStage;
            public bool CapturedAtCreation;
            public ulong ImageArchiveId;
            public uint ImageArchiveSchema;
            public uint ImageArchiveTypeId;
            public uint ImageArchiveGroupId;
            public ulong ImageArchiveInstanceId;
            /// <summary>
            /// Rebuilds the key from its stored parts. The ResourceKey constructor takes instance
            /// first, then type, then group.
            /// </summary>
            public Sims3.SimIFace.ResourceKey ExpectedKey {
                get {
                    return new Sims3.SimIFace.ResourceKey(
                        ExpectedInstanceId, ExpectedTypeId, ExpectedGroupId);
                }
            }
            /// <summary>
            /// Logs the record just before the save. Any exception from the logging is swallowed so
            /// it cannot interrupt saving.
            /// </summary>
            public void PersistPreSave() {
                try { Bootstrap.LogPortraitBeforeSave(this); }
                catch { }
            }
            public PortraitPersistenceRecord() {
            }
        }
        /// <summary>
        /// Membership snapshot with subject, family and home ids, a frozen flag, and a member id
        /// list that always starts as a non-null empty list.
        /// </summary>
        private sealed class ActualHouseholdMembership {
            internal ulong Subject;
            internal ulong Family;
            internal ulong Home;
            internal bool Frozen;
            internal System.Collections.Generic.List<ulong> Members =
                new System.Collections.Generic.List<ulong>();
            public ActualHouseholdMembership() {
            }
        }
        /// <summary>
        /// Tracks one living sim and one ghost watching a television together. It keeps both
        /// interaction instances, whether the living one is owned by this session, tick timestamps
        /// for start, startup end and finish, and per-side entered and finished flags.
        /// </summary>
        private sealed class SpiritTvSession {
            internal ulong LivingId;
            internal ulong DeadId;
            internal Sims3.Gameplay.Actors.Sim Living;
            internal Sims3.Gameplay.Actors.Sim Ghost;
            internal Sims3.Gameplay.Objects.Electronics.TV Television;
            internal Sims3.Gameplay.Interactions.InteractionInstance LivingInteraction;
            internal Sims3.Gameplay.Interactions.InteractionInstance GhostInteraction;
            internal bool OwnsLivingInteraction;
            internal long StartedAt;
            internal long StartupUntil;
            internal long EndsAt;
            internal bool LivingRunEntered;
            internal bool GhostRunEntered;
            internal bool LivingFinished;
            internal bool GhostFinished;
            internal bool WatchedTogether;
            internal bool EarlyLogged;
            internal bool LateLogged;
            public SpiritTvSession() {
            }
        }
        /// <summary>
        /// Tracks one shared activity of the given kind between a living sim and a ghost. It holds
        /// the target object, each side's action with an ownership flag, tick timestamps, optional
        /// per-kind state objects, and the last observed pool values.
        /// </summary>
        private sealed class SpiritSharedSession {
            internal SpiritSharedKind Kind;
            internal Sims3.Gameplay.Actors.Sim Living;
            internal Sims3.Gameplay.Actors.Sim Ghost;
            internal Sims3.Gameplay.Abstracts.GameObject Target;
            internal Sims3.Gameplay.Interactions.InteractionInstance LivingAction;
            internal Sims3.Gameplay.Interactions.InteractionInstance GhostAction;
            internal SpiritVisitDanceMusic Preparation;
            internal bool OwnsLiving;
            internal bool OwnsGhost;
            internal bool PreparingMusic;
            internal bool Together;
            internal bool EarlyLogged;
            internal long StartedAt;
            internal long StartupUntil;
            internal long EndsAt;
            internal ulong DeadId;
            internal ulong LivingId;
            internal SpiritVisitEnergyHold EnergyHold;
            internal SpiritSharedGameState Game;
            internal SpiritSharedLeisureState Leisure;
            internal SpiritSharedWeatherState Weather;
            internal ulong LastPoolShooter;
            internal bool LastPoolRacked;
            internal bool LastPoolReady;
            internal string LastPoolAnimation;
            /// <summary>
            /// These pool fields start at -1, which differs from any zero count or state they might
            /// later hold.
            /// </summary>
            internal int LastPoolState = -1;
            internal int LastPoolShot = -1;
            internal int LastPoolCues = -1;
            internal int LastPoolFailedShots = -1;
            public SpiritSharedSession() {
            }
        }
        /// <summary>
        /// A slow-dance interaction bound to a stereo that is offered from the menu. It shows the
        /// spirit icon for both the trait and the menu path, and reports itself as a non-social
        /// visual type.
        /// </summary>
        private sealed class SpiritSlowDanceDefinition :
            Sims3.Gameplay.Objects.Electronics.Stereo.DanceTogetherA.Definition,
            Sims3.Gameplay.Interactions.IHasTraitIcon,
            Sims3.Gameplay.Interactions.IHasMenuPathIcon,
            Sims3.Gameplay.Interactions.IOverridesVisualType
        {
            Sims3.SimIFace.ResourceKey
            Sims3.Gameplay.Interactions.IHasTraitIcon.GetTraitIcon(
                Sims3.Gameplay.Actors.Sim actor,
                Sims3.Gameplay.Abstracts.GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            Sims3.SimIFace.ResourceKey
            Sims3.Gameplay.Interactions.IHasMenuPathIcon.GetPathIcon(
                Sims3.Gameplay.Actors.Sim actor,
                Sims3.Gameplay.Abstracts.GameObject target)
            {
                return AfterlifeMenuIcons.Spirit;
            }

            Sims3.Gameplay.Interactions.InteractionVisualTypes
            Sims3.Gameplay.Interactions.IOverridesVisualType.GetVisualType
            {
                get {
                    return Sims3.Gameplay.Interactions.InteractionVisualTypes.NonSocial;
                }
            }

            /// <summary>
            /// The label comes from AfterlifeText.Player with Russian and English text. It passes
            /// an empty menu path, fixes the dance type to Slow, and ties the definition to the
            /// given stereo.
            /// </summary>
            internal SpiritSlowDanceDefinition(
                Sims3.Gameplay.Objects.Electronics.Stereo stereo)
                : base(AfterlifeText.Player(
                    "Медленный танец вместе",
                    "Slow Dance Together"), new string[0],
                    Sims3.Gameplay.Objects.Electronics.Stereo
                        .DanceTogetherA.DanceType.Slow,
                    stereo) {
            }

            public override bool Test(
                Sims3.Gameplay.Actors.Sim actor,
                Sims3.Gameplay.Actors.Sim target,
                bool autonomous,
                ref Sims3.SimIFace.GreyedOutTooltipCallback tooltip)
            {
                // An autonomous request is always refused, so only the player can start this
                // dance. A definition without a dance object is refused as well.
                if (autonomous || actor == null || target == null ||
                    mTargetDanceObject == null) {
                    return false;
                }
                if (actor == target) {
                    return false;
                }
                // The partner must be free: not leaving the lot, not on a service, not dying, and
                // in a posture that allows normal socials.
                if (target.IsLeavingLot || target.Service != null ||
                    target.IsDying()) {
                    return false;
                }
                if (target.Posture != null &&
                    !target.Posture.AllowsNormalSocials()) {
                    return false;
                }
                if (actor.SimDescription == null || target.SimDescription == null) {
                    return false;
                }
                // Both dancers must be teens or older. The actor cannot hold a guitar in the right
                // hand, and the partner cannot be in the middle of playing an instrument.
                if (!actor.SimDescription.TeenOrAbove ||
                    !target.SimDescription.TeenOrAbove) {
                    return false;
                }
                if (actor.GetObjectInRightHand() as
                    Sims3.Gameplay.Interfaces.IGuitar != null) {
                    return false;
                }
                if (target.CurrentInteraction as
                    Sims3.Gameplay.Interfaces.IPlayInstrumentInteraction != null) {
                    return false;
                }
                // The celebrity check runs in both directions because either sim's status can
                // block the pair.
                if (!Sims3.Gameplay.CelebritySystem.CelebrityManager.CanSocialize(
                        actor, target)) {
                    return false;
                }
                if (!Sims3.Gameplay.CelebritySystem.CelebrityManager.CanSocialize(
                        target, actor)) {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Sets up the thumbnail manager for a photo-booth-style portrait of one sim wearing a
        /// given outfit rather than the sim's current one.
        /// </summary>
        private sealed class SavedOutfitPortraitSubject {
            private readonly Sims3.Gameplay.CAS.SimDescription mDescription;
            private readonly Sims3.SimIFace.CAS.SimOutfit mOutfit;
            internal SavedOutfitPortraitSubject(
                Sims3.Gameplay.CAS.SimDescription description,
                Sims3.SimIFace.CAS.SimOutfit outfit)
            {
                mDescription = description;
                mOutfit = outfit;
            }
            /// <summary>
            /// Returns false when the world is closing, no pose is found, no model is built or an
            /// error is logged. A ResetException is rethrown. Registration order follows the steps
            /// below: model, rig, pose, displacement, rotation, namespace, occult state and
            /// builder, then the backdrop and the camera.
            /// </summary>
            internal bool Prepare()
            {
                if (sAfterlifeWorldClosing) { return false; }
                try
                {
                    var thumbnails =
                        new global::System.Collections.Generic.List<
                            Sims3.Gameplay.CAS.SimDescription>();
                    thumbnails.Add(mDescription);
                    // The photo booth pose helper is asked about a one-sim list. A missing entry
                    // for this description means no pose, and the method returns false.
                    global::System.Collections.Hashtable poses =
                        Sims3.Gameplay.Core.ThumbnailHelper
                            .GetSimPosesForPhotoBoothThumbnnail(thumbnails);
                    if (poses == null || !poses.ContainsKey(mDescription)) {
                        return false;
                    }
                    Sims3.Gameplay.Core.ThumbnailHelper.PoseInfo pose =
                        (Sims3.Gameplay.Core.ThumbnailHelper.PoseInfo)poses[
                            mDescription];
                    // The first shared thumbnail builder is reused, and it is created only if the
                    // list is empty.
                    if (Sims3.Gameplay.Core.ThumbnailHelper.sBuilders.Count == 0) {
                        Sims3.Gameplay.Core.ThumbnailHelper.sBuilders.Add(
                            new Sims3.SimIFace.CAS.SimBuilder());
                    }
                    var builder =
                        Sims3.Gameplay.Core.ThumbnailHelper.sBuilders[0] as
                            Sims3.SimIFace.CAS.SimBuilder;
                    if (builder == null) { return false; }
                    // The builder is shared, so it is cleared before its settings and the outfit
                    // are applied.
                    builder.Clear();
                    builder.UseCompression = true;
                    builder.TextureSize = 512;
                    builder.WaitForTextures = true;
                    // The outfit is applied with a null SimDescriptionCore argument, which builds
                    // the model from mOutfit alone.
                    Sims3.Gameplay.CAS.OutfitUtils.SetOutfit(builder, mOutfit,
                        (Sims3.Gameplay.CAS.SimDescriptionCore)null);
                    builder.BuildModel(0, 200);
                    // A model handle of zero means no model was built, so nothing is registered.
                    if (builder.ModelHandle == 0) { return false; }
                    Sims3.SimIFace.ThumbnailManager.AddModel(
                        builder.ModelHandle);
                    Sims3.SimIFace.ThumbnailManager.AddRig(mOutfit.RigKey);
                    Sims3.SimIFace.ThumbnailManager.AddPose(
                        pose.mPose, pose.mProductVersion);
                    // The pose's two-dimensional displacement is mapped to the x and z axes, with
                    // y fixed at zero.
                    Sims3.SimIFace.ThumbnailManager.AddDisplacement(
                        pose.mDisplacement.x, 0f, pose.mDisplacement.y);
                    Sims3.SimIFace.ThumbnailManager.AddRotation(
                        pose.mRotation);
                    Sims3.SimIFace.ThumbnailManager.AddNameSpace(
                        pose.mNameSpace);
                    // Only the first matching check in the order vampire, genie, werewolf, alien
                    // sets a flag. A sim matching none passes 0.
                    uint occultFlags = mDescription.IsVampire ? 131072u :
                        mDescription.IsGenie ? 524288u :
                        mDescription.IsWerewolf ? 1048576u :
                        mDescription.IsAlien ? 262144u : 0u;
                    Sims3.SimIFace.ThumbnailManager.AddOccultState(occultFlags);
                    Sims3.SimIFace.ThumbnailManager.AddSimBuilder(
                        builder.SimBuilderHandle);
                    Sims3.Gameplay.Objects.Entertainment.PhotoBooth
                        .SetBackdrop();
                    Sims3.SimIFace.ThumbnailManager.SetHouseholdCamera(
                        Sims3.SimIFace.ResourceUtils.HashString32(
                            "photoboothPicture"));
                    return true;
                }
                catch (Sims3.SimIFace.ResetException) { throw; }
                catch (System.Exception error) {
                    // All other errors are logged under one tag and reported as a failed
                    // preparation.
                    LogException("GRAVE_PORTRAIT OUTFIT_PREPARE", error);
                    return false;
                }
            }
        }
        /// <summary>
        /// Adds this scope's handler to the front of a manager's OnPrepareObject delegate field
        /// through reflection. Dispose removes every delegate bound to this instance. Call Install,
        /// run the thumbnail work, then Dispose; a using block fits this order.
        /// </summary>
        internal sealed class PortraitPrepareScope : System.IDisposable {
            private readonly object mManager;
            private readonly ulong mSubject;
            private readonly Sims3.SimIFace.PrepareThumbnailObject mReplacement;
            private readonly PortraitSubjectPreparer mSubjectPreparer;
            /// <summary>
            /// Found by Install and reused by Dispose. It is null unless an install got past the
            /// field lookup.
            /// </summary>
            private System.Reflection.FieldInfo mField;
            /// <summary>
            /// Gates Prepare apart from the installed state. Dispose clears it first, so a handler
            /// still left in the chain does nothing.
            /// </summary>
            private bool mEnabled;
            private bool mInstalled;
            private int mPrepareCount;
            private bool mApplied;
            /// <summary>
            /// With no custom preparer, Prepare falls back to the photo booth helper for the
            /// subject.
            /// </summary>
            internal PortraitPrepareScope(ulong subject, object manager) : this(subject, manager, null) { }
            private string mInstallReason = "not-installed";
            private string mRestoreReason = "not-installed";
            internal PortraitPrepareScope(
                ulong subject, object manager,
                PortraitSubjectPreparer subjectPreparer)
            {
                mSubject = subject;
                mManager = manager;
                mSubjectPreparer = subjectPreparer;
                // The delegate is built once so that its Target is this instance, which is how
                // Dispose finds it again.
                mReplacement = Prepare;
            }
            internal bool Applied { get { return mApplied; } }
            internal int PrepareCount { get { return mPrepareCount; } }
            internal string InstallReason { get { return mInstallReason; } }
            internal string RestoreReason { get { return mRestoreReason; } }
            internal bool Install()
            {
                // Refuses a second install, a missing manager or a zero subject id, and records
                // why.
                if (mInstalled || mManager == null || mSubject == 0ul) {
                    mInstallReason = "invalid-or-already-installed";
                    return false;
                }
                try
                {
                    // The field is searched in both public and non-public instance members. Its
                    // type must be exactly PrepareThumbnailObject, or nothing is changed.
                    mField = mManager.GetType().GetField(
                        "OnPrepareObject",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                    if (mField == null || mField.FieldType !=
                        typeof(Sims3.SimIFace.PrepareThumbnailObject)) {
                        mInstallReason = "callback-field-unavailable";
                        return false;
                    }
                    var previous =
                        mField.GetValue(mManager) as
                            Sims3.SimIFace.PrepareThumbnailObject;
                    // The scope only prepends to an existing chain. An empty field is left
                    // untouched and reported.
                    if (previous == null) {
                        mInstallReason = "callback-chain-empty";
                        return false;
                    }
                    // Delegate.Combine puts mReplacement first, so for a matching request it runs
                    // before the previous handlers.
                    System.Delegate combined =
                        System.Delegate.Combine(mReplacement, previous);
                    // The handler is enabled before the field is written, so it is active as soon
                    // as it becomes reachable.
                    mEnabled = true;
                    mField.SetValue(mManager, combined);
                    mInstalled = true;
                    mInstallReason = "portrait-handler-prepended";
                    LogPortraitPersistence(
                        "PORTRAIT_PREPARE_HOOK installed=1 strategy=prepend-first-match previousHandlers=" +
                        previous.GetInvocationList().Length.ToString(
                            System.Globalization.CultureInfo.InvariantCulture) +
                        " managerType=" + mManager.GetType().FullName);
                    return true;
                }
                catch (Sims3.SimIFace.ResetException)
                {
                    // A reset disables the handler before rethrowing. Other errors also disable it
                    // and record the exception type.
                    mEnabled = false;
                    throw;
                }
                catch (System.Exception error)
                {
                    mEnabled = false;
                    mInstallReason = "install-error-" + error.GetType().Name;
                    return false;
                }
            }
            /// <summary>
            /// Handles only a request with prepareType 5, a template id equal to the subject and a
            /// zero target id. Anything else returns false so the request is left to the other
            /// handlers.
            /// </summary>
            private bool Prepare(
                Sims3.SimIFace.ObjectGuid templateId,
                Sims3.SimIFace.ObjectGuid targetId, int index,
                uint uintVal1, uint uintVal2,
                Sims3.SimIFace.ThumbnailSize size, uint prepareType,
                uint uintVal3)
            {
                if (!mEnabled || sAfterlifeWorldClosing ||
                    prepareType != 5u ||
                    templateId.Value != mSubject ||
                    targetId.Value != 0ul)
                {
                    return false;
                }
                // mPrepareCount counts every matching request, and mApplied keeps the outcome of
                // the latest one.
                ++mPrepareCount;
                bool prepared = mSubjectPreparer == null
                    ? Sims3.Gameplay.Core.ThumbnailHelper
                        .PreparePhotoBoothSimsForThumbnail(mSubject, 0ul)
                    : mSubjectPreparer();
                mApplied = prepared;
                LogPortraitPersistence(
                    "PORTRAIT_NATIVE_FRAMING subjectObject=" +
                    mSubject.ToString("X16",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    " prepareType=Prom partner=0 framing=PhotoBoothPortrait camera=photoboothPicture prepared=" +
                    (prepared ? "1" : "0"));
                // With a custom preparer the handler reports true even when preparation failed,
                // although mApplied records the real result. On the default path it returns the
                // helper's result.
                return mSubjectPreparer == null ? prepared : true;
            }
            public void Dispose()
            {
                // Disabling runs even when Install never succeeded, which makes Dispose safe to
                // call unconditionally.
                mEnabled = false;
                if (!mInstalled) { return; }
                // mInstalled is cleared in finally, so a restore is attempted at most once per
                // install, even when it throws.
                try
                {
                    var current =
                        mField.GetValue(mManager) as
                            Sims3.SimIFace.PrepareThumbnailObject;
                    System.Delegate retained = null;
                    int removed = 0;
                    if (current != null) {
                        // The chain is rebuilt without every delegate whose Target is this
                        // instance, and the other handlers keep their order. For example, a chain
                        // of mine, A and B becomes A and B with removed set to 1.
                        foreach (System.Delegate candidate in
                                 current.GetInvocationList()) {
                            bool owned = object.ReferenceEquals(
                                candidate.Target, this);
                            if (owned) { ++removed; }
                            else {
                                retained = System.Delegate.Combine(retained,
                                    candidate);
                            }
                        }
                    }
                    // The field is written only when something was removed. If every delegate was
                    // ours, retained stays null and the field is set to null.
                    if (removed > 0) {
                        mField.SetValue(mManager, retained);
                    }
                    mRestoreReason = removed > 0
                        ? "portrait-handler-removed"
                        : "own-slot-already-removed";
                }
                catch (Sims3.SimIFace.ResetException) { throw; }
                catch (System.Exception error)
                {
                    mRestoreReason =
                        "restore-error-" + error.GetType().Name;
                }
                finally { mInstalled = false; }
            }
        }
        /// <summary>
        /// Persistable state for one mourning outfit swap. It keeps the original key and category,
        /// the temporary and fallback keys, build retry counters and the next attempt tick, and a
        /// per-category copy of original keeper wardrobe entries.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class CeremonyMourningOutfitRecord {
            public Sims3.SimIFace.ResourceKey OriginalKey;
            public Sims3.SimIFace.CAS.OutfitCategories OriginalCategory;
            public Sims3.SimIFace.ResourceKey TemporaryKey;
            public bool Maternity;
            public bool Restoring;
            public int Revision;
            public int BuildAttempts;
            public int TintedParts;
            public long NextAttemptTicks;
            public bool Ready;
            public Sims3.SimIFace.ResourceKey FallbackKey;
            public string UniformProfile;
            public long KeeperUntilTicks;
            public System.Collections.Generic.Dictionary<
                Sims3.SimIFace.CAS.OutfitCategories,
                System.Collections.ArrayList> KeeperWardrobeOriginals;
            public Sims3.SimIFace.ResourceKey KeeperWardrobeKey;
            public CeremonyMourningOutfitRecord() {
            }
        }
        private sealed class CeremonyUniformPart {
            public readonly Sims3.SimIFace.ResourceKey Key;
            public readonly Sims3.SimIFace.CAS.BodyTypes Type;
            public readonly string AssetName;
            public readonly string Preset;
            /// <summary>
            /// Every part key uses the same fixed resource type id, with the instance and group
            /// supplied by the caller.
            /// </summary>
            public CeremonyUniformPart(ulong instance, uint group,
                Sims3.SimIFace.CAS.BodyTypes type, string name, string preset) {
                Key = new Sims3.SimIFace.ResourceKey(instance, 0x034AEECBu, group);
                Type = type; AssetName = name; Preset = preset;
            }
        }
        /// <summary>
        /// Retry bookkeeping for returning a ghost to the cemetery. It records both game and
        /// real-time tick stamps, a failure count and an in-progress flag.
        /// </summary>
        private sealed class CemeteryReturnRetryState {
            internal Sims3.Gameplay.Actors.Sim Ghost;
            internal long LastGameTicks;
            internal long LastRealTicks;
            internal long NextRealTicks;
            internal int Failures;
            internal bool InProgress;
            public CemeteryReturnRetryState() {
            }
        }
        /// <summary>
        /// Persistable description of one dead sim at a funeral, with a household id, a tier
        /// number, and coffin and table preset names.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class FuneralMember {
            public Sims3.Gameplay.CAS.SimDescription Dead;
            public ulong HouseholdId;
            public int Tier;
            public string CoffinPreset;
            public string TablePreset;
            public FuneralMember() {
            }
        }
        /// <summary>
        /// Persistable link between a dead sim, a coffin and the mannequin that shows the body,
        /// along with clothing keys, counters and failure text. Fields marked Persistable(false),
        /// namely the calibration profile, the calibration group, Attempts and LastFailure, are not
        /// saved.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class CoffinBodyBinding {
            public Sims3.Gameplay.CAS.SimDescription Dead;
            public Sims3.Gameplay.Abstracts.GameObject Coffin;
            public Sims3.Gameplay.Objects.Misc.Mannequin Body;
            public bool Preview;
            public bool ClothingPreview;
            [Sims3.SimIFace.PersistableAttribute(false)]
            public CoffinPoseProfile CalibrationProfile;
            [Sims3.SimIFace.PersistableAttribute(false)]
            public string CalibrationGroup;
            public Sims3.SimIFace.ResourceKey ClothingKey;
            public Sims3.SimIFace.ResourceKey ClothingSourceKey;
            public Sims3.SimIFace.ResourceKey RenderedOutfitKey;
            public string ClothingName;
            public string ClothingProfile;
            public string ClothingFailure;
            public int ClothingRevision;
            public int ClothingAttempts;
            public int ClothingAttemptRevision;
            [Sims3.SimIFace.PersistableAttribute(false)]
            public int Attempts;
            [Sims3.SimIFace.PersistableAttribute(false)]
            public string LastFailure;
            public CoffinBodyBinding() {
            }
        }
        /// <summary>
        /// Persistable record of the objects and body bindings delivered for one owner id. Both
        /// lists start empty and non-null.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class CeremonyDeliveryRecord {
            public ulong Owner;
            public System.Collections.Generic.List<
                Sims3.Gameplay.Abstracts.GameObject> Objects =
                new System.Collections.Generic.List<
                    Sims3.Gameplay.Abstracts.GameObject>();
            public System.Collections.Generic.List<CoffinBodyBinding> Bodies =
                new System.Collections.Generic.List<CoffinBodyBinding>();
            public CeremonyDeliveryRecord() {
            }
        }
        /// <summary>
        /// Room summary used to rank home mourning spots. It holds a count with the first and
        /// summed positions, so an average position can be derived as Sum divided by Count.
        /// </summary>
        private sealed class HomeMourningRoom {
            internal int Id;
            internal int Count;
            internal Sims3.SimIFace.Vector3 First;
            internal Sims3.SimIFace.Vector3 Sum;
            internal bool Shared;
            internal bool Bed;
            internal bool Bath;
            internal double Area;
            /// <summary>
            /// A bath outranks every other flag, then a bed, then shared. The area is added last.
            /// For example, a shared room of area 20 scores 1,000,020, and a room with both a bed
            /// and a bath scores -2,000,000 plus its area. Area decides only within the same class,
            /// as long as it stays below one million.
            /// </summary>
            internal double Score {
                get {
                    return (Bath ? -2000000.0 :
                            Bed ? -1000000.0 :
                            Shared ? 1000000.0 : 0.0) + Area;
                }
            }
            public HomeMourningRoom() {
            }
        }
        /// <summary>
        /// Persistable link between a grave and a decoration object placed for it, with a winter
        /// flag.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class FuneralDecorationRecord {
            public Sims3.Gameplay.Objects.Urnstone Grave;
            public Sims3.Gameplay.Abstracts.GameObject Object;
            public bool WinterArmed;
            public FuneralDecorationRecord() {
            }
        }
        /// <summary>
        /// Persistable list of motive holds for one sim during a ceremony. The list starts empty.
        /// </summary>
        [Sims3.SimIFace.PersistableAttribute]
        private sealed class CeremonyNeedsRecord {
            public Sims3.Gameplay.Actors.Sim Actor;
            public System.Collections.Generic.List<
                SpiritVisitMotiveHold> Motives =
                new System.Collections.Generic.List<SpiritVisitMotiveHold>();
            public CeremonyNeedsRecord() {
            }
        }
        /// <summary>
        /// The signature PortraitPrepareScope calls in place of the photo booth helper when a
        /// custom preparer is supplied.
        /// </summary>
        internal delegate bool PortraitSubjectPreparer();
        /// <summary>
        /// Each kind has an explicit number, so reordering the members does not change the value
        /// stored for a kind.
        /// </summary>
        private enum SpiritSharedKind {
            Chess = 0,
            Dance = 1,
            SlowDance = 2,
            Darts = 3,
            Pool = 4,
            PingPong = 5,
            Frisbee = 6,
            Catch = 7,
            PillowFight = 8,
            Meal = 9,
            SeatChat = 10,
            Picnic = 11,
            FirePit = 12,
            Stars = 13,
            Swim = 14,
            RainWalk = 15,
            Puddles = 16,
            Snowman = 17,
            Igloo = 18,
            Snowballs = 19,
            IceSkate = 20,
            SnowAngels = 21,
        }
    }
}
