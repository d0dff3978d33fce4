/*
 * Places paid or automatic funeral decorations at a gravestone, registers the mod's Sim
 * interactions, writes the mod's log file and keeps the afterlife hunter case table. A decoration
 * request goes through these checks in order: funds, model resolution, a base anchor point,
 * per-grave-model offsets, creation and lot binding, and then charging the household. When
 * charging fails, the new object is destroyed. Logging opens its export file lazily on the first
 * message, and CloseLog resets it so a later message reopens a file. Hunter cases are loaded from
 * a serialised store on first access and given increasing tokens. ResetAfterlifeHunterRuntime
 * drops the table so the next access reloads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Native handle of the export file that log lines are appended to; 0 means no file is
        /// open.
        /// </summary>
        private static uint sLogHandle;
        /// <summary>
        /// Set together with a non-zero handle once the header line has been written; InitializeLog
        /// needs both to skip reopening.
        /// </summary>
        private static bool sLogInitialized;
        // Resource instance of the tall human gravestone model ("UrnstoneHumanWealthy", the rebuild's second
        // variant). No file records the real instance: this is the 64-bit hash of that catalogue name.
        internal const ulong TallHumanGraveInstance = 0xD1D813426A7CAA88UL;
        // Resource instance of the medium human gravestone model ("UrnstoneHuman"): the hash of its name, as above.
        internal const ulong MediumHumanGraveInstance = 0x9FBC1595D0497128UL;
        // Funeral decorations: the instances the Place Wreath / Vase / Vase №1 interactions use.
        internal const ulong FuneralWreath = 5950588210745140310UL;
        internal const ulong FuneralVase1 = 9184971745209832003UL;
        internal const ulong FuneralVase2 = 4906622784259806755UL;
        // The pearlescent candle: the instance Bootstrap.HouseholdMembership.cs falls back to when none was resolved.
        internal const ulong PearlescentCandleInstance = 1002433UL;
        // Placement offsets (metres) of decorations at the medium and tall graves. Their tuned values are
        // recorded nowhere in src/: 0 (no extra offset) until they are tuned again.
        internal const float GraveDecorMediumCandleSideAdjust = 0f;
        internal const float GraveDecorMediumVase2ForwardAdjust = 0f;
        internal const float GraveDecorTallCandleSideAdjust = 0f;
        internal const float GraveDecorTallSingleVaseExtraSideAdjust = 0f;
        internal const float GraveDecorTallSingleVaseExtraForwardAdjust = 0f;
        internal const float GraveDecorTallSingleVaseExtraLeftAdjust = 0f;
        internal const float GraveDecorTallVase1SideAdjust = 0f;
        internal const float GraveDecorTallWreathForwardAdjust = 0f;
        /// <summary>
        /// Hunter cases keyed by the dead Sim's id; null until EnsureAfterlifeHunterCases loads
        /// them from the store.
        /// </summary>
        private static Dictionary<ulong, AfterlifeHunterCase> sAfterlifeHunterCases;
        /// <summary>
        /// True once sAfterlifeHunterNextToken has been raised above every loaded token; cleared on
        /// each reload so the check runs again.
        /// </summary>
        private static bool sAfterlifeHunterTokenValidated;

        /// <summary>
        /// Returns true when the decoration exists at the grave, or with detail "already-present"
        /// when an automatic funeral finds one there. On false, detail holds a bilingual reason.
        /// With automaticFuneral no actor or household is needed and nothing is charged. The object
        /// is built first and paid for afterwards, so a failed creation costs nothing and a failed
        /// payment destroys the object. presetIndex below 0 keeps the default colour.
        /// </summary>
        private static bool TryPlaceGraveDecorationCore(Sim actor, Urnstone grave, ulong objectInstance, bool resolvePearlescentCandle, int cost, string label, int presetIndex, int replaceGroup, bool automaticFuneral, out string detail)
        {
            detail = "";
            // A missing actor only matters for manual placement, because an automatic funeral has
            // no payer.
            if (grave == null || (!automaticFuneral && (actor == null || actor.SimDescription == null)))
            {
                detail = AfterlifeText.Detail("Сим или могила недоступны.", "The Sim or grave is unavailable.");
                return false;
            }

            Household household = null;
            if (!automaticFuneral)
            {
                // Property failures are swallowed here and treated like a missing household.
                try { household = actor.SimDescription.Household; }
                catch { }
                if (household == null)
                {
                    detail = AfterlifeText.Detail("У сима нет семьи, с которой можно списать оплату.", "The Sim has no household to pay for this.");
                    return false;
                }
            }

            // Stays 0 for an automatic funeral, so in that mode the funds check below passes only
            // when cost is 0 or less.
            int funds = 0;
            try
            {
                if (!automaticFuneral)
                {
                    funds = household.FamilyFunds;
                }
            }
            catch
            {
                detail = AfterlifeText.Detail("Не удалось проверить средства семьи.", "Could not check the household funds.");
                return false;
            }
            if (funds < cost)
            {
                detail = AfterlifeText.Detail("Недостаточно средств. Нужно ", "Insufficient funds. You need ") + cost.ToString(CultureInfo.InvariantCulture) + " §.";
                return false;
            }

            // key is the model actually created; it differs from objectInstance only when the
            // pearlescent candle is resolved.
            ulong key = objectInstance;
            string candleDetail;
            if (resolvePearlescentCandle && !TryResolvePearlescentCandleInstance(out key, out candleDetail))
            {
                detail = candleDetail;
                Log("GRAVE_DECOR FAIL label=" + SafeName(label) + " reason=candle-unresolved detail=" + SafeName(candleDetail));
                return false;
            }

            // pos and forward start at the gravestone's anchor and then take the model-specific
            // offsets below, in the order written.
            Vector3 pos;
            Vector3 forward;
            string anchorDetail;
            if (!TryGetGraveDecorationAnchor(grave, out pos, out forward, out anchorDetail))
            {
                detail = AfterlifeText.Detail("Не удалось получить точку памятника: ", "Could not find the gravestone's position: ") + anchorDetail;
                return false;
            }

            ulong graveInstance;
            string graveDetail;
            // Candle offsets apply only when the candle is being resolved and the grave's own
            // model instance can be read; other grave models keep the plain anchor point.
            if (resolvePearlescentCandle && TryGetObjectResourceInstance(grave, out graveInstance, out graveDetail))
            {
                if (graveInstance == TallHumanGraveInstance)
                {
                    // (forward.z, 0, -forward.x) lies in the horizontal plane at right angles to
                    // forward; for forward (0,0,1) it is (1,0,0).
                    Vector3 side = NormalizeHorizontalForward(new Vector3(forward.z, 0f, -forward.x));
                    pos += side * GraveDecorTallVase1SideAdjust;
                    // Together with the next two lines this moves the candle 0.2 back along
                    // forward and 0.1 down. For forward (0,0,1) the shift is (0,-0.1,-0.2),
                    // because the side adjust is 0.
                    pos += forward * -0.1f;
                    pos += forward * -0.1f;
                    pos += new Vector3(0f, -0.1f, 0f);
                    Log("GRAVE_DECOR TALL_CANDLE_FROM_VASE1_PLUS_DOWN_BACK sideAdjust=" + GraveDecorTallVase1SideAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                        + " forwardAdjust=" + (-0.1f).ToString("0.000", CultureInfo.InvariantCulture)
                        + " extraBack=" + (-0.1f).ToString("0.000", CultureInfo.InvariantCulture)
                        + " extraDown=" + (-0.1f).ToString("0.000", CultureInfo.InvariantCulture)
                        + " pos=" + FormatVector(pos));
                }
                else if (graveInstance == MediumHumanGraveInstance)
                {
                    Vector3 side = NormalizeHorizontalForward(new Vector3(forward.z, 0f, -forward.x));
                    pos += side * GraveDecorMediumCandleSideAdjust;
                    // For forward (0,0,1) the medium candle ends 0.95 back and 0.1 down: a shift
                    // of (0,-0.1,-0.95).
                    pos += forward * -0.95f;
                    pos += new Vector3(0f, -0.1f, 0f);
                    Log("GRAVE_DECOR MEDIUM_CANDLE_ADJUST sideAdjust=" + GraveDecorMediumCandleSideAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                        + " forwardAdjust=" + (-0.95f).ToString("0.000", CultureInfo.InvariantCulture)
                        + " downAdjust=" + (-0.1f).ToString("0.000", CultureInfo.InvariantCulture)
                        + " pos=" + FormatVector(pos));
                }
            }

            // Each vase and wreath check reads the grave's model instance again; if that read
            // fails, no offset is applied for that object.
            if (objectInstance == FuneralVase2 && TryGetObjectResourceInstance(grave, out graveInstance, out graveDetail) && graveInstance == TallHumanGraveInstance)
            {
                Vector3 side = NormalizeHorizontalForward(new Vector3(forward.z, 0f, -forward.x));
                pos += side * GraveDecorTallCandleSideAdjust;
                // The fixed terms here add up to 0.5 back and 0.2 up (down 0.1, then up 0.3),
                // while every named adjust is currently 0. For forward (0,0,1) the vase moves by
                // (0,0.2,-0.5).
                pos += forward * -0.5f;
                pos += new Vector3(0f, -0.1f, 0f);
                pos += side * GraveDecorTallSingleVaseExtraSideAdjust;
                pos += forward * GraveDecorTallSingleVaseExtraForwardAdjust;
                pos += side * GraveDecorTallSingleVaseExtraLeftAdjust;
                pos += new Vector3(0f, 0.3f, 0f);
                Log("GRAVE_DECOR TALL_SINGLE_VASE_AT_ADJUSTED_POINT sideAdjust=" + GraveDecorTallCandleSideAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " forwardAdjust=" + (-0.5f).ToString("0.000", CultureInfo.InvariantCulture)
                    + " downAdjust=" + (-0.1f).ToString("0.000", CultureInfo.InvariantCulture)
                    + " extraSideAdjust=" + GraveDecorTallSingleVaseExtraSideAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " extraForwardAdjust=" + GraveDecorTallSingleVaseExtraForwardAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " extraLeftAdjust=" + GraveDecorTallSingleVaseExtraLeftAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " extraUpAdjust=" + 0.3f.ToString("0.000", CultureInfo.InvariantCulture)
                    + " pos=" + FormatVector(pos));
            }

            if (objectInstance == FuneralVase2 && TryGetObjectResourceInstance(grave, out graveInstance, out graveDetail) && graveInstance == MediumHumanGraveInstance)
            {
                Vector3 side = NormalizeHorizontalForward(new Vector3(forward.z, 0f, -forward.x));
                pos += side * GraveDecorMediumVase2SideAdjust;
                pos += forward * GraveDecorMediumVase2ForwardAdjust;
                pos += new Vector3(0f, GraveDecorMediumVase2UpAdjust, 0f);
                Log("GRAVE_DECOR MEDIUM_VASE2_ADJUST sideAdjust=" + GraveDecorMediumVase2SideAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " forwardAdjust=" + GraveDecorMediumVase2ForwardAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " upAdjust=" + GraveDecorMediumVase2UpAdjust.ToString("0.000", CultureInfo.InvariantCulture)
                    + " pos=" + FormatVector(pos));
            }

            if (objectInstance == FuneralVase1 && TryGetObjectResourceInstance(grave, out graveInstance, out graveDetail) && graveInstance == TallHumanGraveInstance)
            {
                Vector3 side = NormalizeHorizontalForward(new Vector3(forward.z, 0f, -forward.x));
                pos += side * GraveDecorTallVase1SideAdjust;
                // The tall grave's first vase moves 0.1 back along forward; the side term adds
                // nothing while its constant is 0.
                pos += forward * -0.1f;
                Log("GRAVE_DECOR TALL_VASE1_ADJUST sideAdjust=" + GraveDecorTallVase1SideAdjust.ToString("0.000", CultureInfo.InvariantCulture) + " pos=" + FormatVector(pos));
            }

            if (objectInstance == FuneralWreath && TryGetObjectResourceInstance(grave, out graveInstance, out graveDetail) && graveInstance == TallHumanGraveInstance)
            {
                pos += forward * GraveDecorTallWreathForwardAdjust;
                Log("GRAVE_DECOR TALL_WREATH_ADJUST forwardAdjust=" + GraveDecorTallWreathForwardAdjust.ToString("0.000", CultureInfo.InvariantCulture) + " pos=" + FormatVector(pos));
            }

            if (objectInstance == FuneralWreath && TryGetObjectResourceInstance(grave, out graveInstance, out graveDetail) && graveInstance == MediumHumanGraveInstance)
            {
                // On a medium grave the wreath moves 0.95 back, the same forward offset the medium
                // candle uses.
                pos += forward * -0.95f;
                Log("GRAVE_DECOR MEDIUM_WREATH_ADJUST forwardAdjust=" + (-0.95f).ToString("0.000", CultureInfo.InvariantCulture) + " pos=" + FormatVector(pos));
            }

            // The lookup uses the final offset position, so repeated automatic runs for one grave
            // find their earlier object and create no duplicate.
            if (automaticFuneral && FindFuneralDecorationAt(grave, pos, replaceGroup, key) != null)
            {
                detail = "already-present";
                return true;
            }

            GameObject decoration = null;
            try
            {
                // The object is created outside the world so that its position and facing are set
                // before AddToWorld shows it.
                decoration = GlobalFunctions.CreateObjectOutOfWorld(FuneralKey(key)) as GameObject;
                if (decoration == null)
                {
                    detail = AfterlifeText.Detail("Не удалось создать «", "Could not create «") + label + "».";
                    Log("GRAVE_DECOR FAIL label=" + SafeName(label) + " key=0x" + key.ToString("X16") + " reason=create-null");
                    return false;
                }

                decoration.SetPosition(pos);
                decoration.SetForward(forward);
                decoration.AddToWorld();

                string presetDetail;
                // A preset that cannot be applied destroys the new object rather than leaving it
                // in the default colour.
                if (presetIndex >= 0 && !TryApplyBuiltInObjectPreset(decoration, presetIndex, out presetDetail))
                {
                    try { decoration.Destroy(); }
                    catch { }
                    decoration = null;
                    detail = AfterlifeText.Detail("Этот цвет предмета недоступен: ", "This object color is unavailable: ") + presetDetail;
                    Log("GRAVE_DECOR FAIL label=" + SafeName(label) + " reason=preset detail=" + SafeName(presetDetail));
                    return false;
                }

                // Hidden flags are cleared and opacity is forced to full so the object is visible
                // even if it was created hidden or faded.
                try { Sims3.SimIFace.World.ObjectSetHiddenFlags(decoration.ObjectId, 0u); }
                catch { }
                try { decoration.SetOpacity(1f, 0f); }
                catch { }

                Lot graveLot = null;
                try { graveLot = grave.LotCurrent; }
                catch { }
                if (graveLot != null)
                {
                    try
                    {
                        // The lot is bound only when the object did not land on a lot by itself.
                        if (decoration.LotCurrent == null)
                        {
                            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                            foreach (MethodInfo method in graveLot.GetType().GetMethods(flags))
                            {
                                // Any single-argument AddObjectToLot overload, public or not, that
                                // accepts the decoration or a GameObject is tried. The first call
                                // that does not throw ends the search; a throwing overload is
                                // skipped and the next one is tried.
                                if (method == null || method.Name != "AddObjectToLot") { continue; }
                                ParameterInfo[] parameters = method.GetParameters();
                                if (parameters.Length != 1) { continue; }
                                System.Type parameterType = parameters[0].ParameterType;
                                if (!parameterType.IsAssignableFrom(decoration.GetType()) && !parameterType.IsAssignableFrom(typeof(GameObject))) { continue; }
                                try
                                {
                                    method.Invoke(graveLot, new object[] { decoration });
                                    break;
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                // Position and facing are set again after the lot binding, which runs after the
                // first placement.
                decoration.SetPosition(pos);
                decoration.SetForward(forward);
                if (automaticFuneral)
                {
                    // Only automatic funeral objects are tracked, so a later
                    // FindFuneralDecorationAt call can find them.
                    TrackFuneralDecoration(grave, decoration);
                }

                // After a one-step Simulator.Sleep, visibility, opacity, position and facing are
                // all applied a third time.
                try { Simulator.Sleep(1u); }
                catch { }
                try { Sims3.SimIFace.World.ObjectSetHiddenFlags(decoration.ObjectId, 0u); }
                catch { }
                try { decoration.SetOpacity(1f, 0f); }
                catch { }
                decoration.SetPosition(pos);
                decoration.SetForward(forward);

                // These diagnostic values default to placeholders, and each read is guarded so a
                // failing property cannot stop the placement.
                string typeName = "";
                string catalogName = "";
                string lotText = "null";
                string inWorldText = "?";
                try { typeName = decoration.GetType().FullName; }
                catch { }
                try { catalogName = GetObjectCatalogName(decoration); }
                catch { }
                try
                {
                    Lot decorationLot = decoration.LotCurrent;
                    if (decorationLot != null)
                    {
                        lotText = decorationLot.LotId.ToString(CultureInfo.InvariantCulture);
                    }
                }
                catch { }
                try { inWorldText = decoration.InWorld ? "1" : "0"; }
                catch { }
                Log("GRAVE_DECOR OBJECT_STATE label=" + SafeName(label)
                    + " objectId=" + decoration.ObjectId.ToString()
                    + " type=" + SafeName(typeName)
                    + " name=" + SafeName(catalogName)
                    + " inWorld=" + inWorldText
                    + " lot=" + lotText
                    + " pos=" + FormatVector(decoration.Position));

                string fundsDetail;
                // Payment is the last failable step before success; the new balance is funds minus
                // cost, e.g. 1000 and 75 give 925.
                if (!automaticFuneral && !TrySetHouseholdFunds(household, funds - cost, out fundsDetail))
                {
                    try { decoration.Destroy(); }
                    catch { }
                    decoration = null;
                    detail = AfterlifeText.Detail("Предмет создан, но не удалось списать оплату; ", "The object was created, but payment failed; ") + AfterlifeText.Detail("предмет отменён. ", "the object was removed. ") + fundsDetail;
                    Log("GRAVE_DECOR FAIL label=" + SafeName(label) + " reason=funds detail=" + SafeName(fundsDetail));
                    return false;
                }

                if (!automaticFuneral)
                {
                    // The earlier decoration of the same replaceGroup is removed only after
                    // payment succeeds, so a failed attempt leaves it in place.
                    RemovePreviousGraveDecoration(grave, decoration, replaceGroup, key);
                }

                // actual starts at the requested point and takes the engine's reported position
                // when that read succeeds, so the log shows both.
                Vector3 actual = pos;
                try { actual = decoration.Position; }
                catch { }
                Log("GRAVE_DECOR PASS label=" + SafeName(label)
                    + " cost=" + cost.ToString(CultureInfo.InvariantCulture)
                    + " key=0x" + key.ToString("X16")
                    + " requested=" + FormatVector(pos)
                    + " actual=" + FormatVector(actual)
                    + " fundsBefore=" + funds.ToString(CultureInfo.InvariantCulture)
                    + " fundsAfter=" + (funds - cost).ToString(CultureInfo.InvariantCulture));

                if (!automaticFuneral)
                {
                    // The grave's memory gets a "decoration:" entry for manually placed objects
                    // only.
                    MarkGraveMemoryDecoration(grave, replaceGroup, "decoration:" + label);
                }
                detail = "OK";
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception after creation destroys the partly placed object, so no
                // unpaid decoration stays behind.
                if (decoration != null)
                {
                    try { decoration.Destroy(); }
                    catch { }
                }
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("GRAVE_DECOR " + SafeName(label), ex);
                return false;
            }
        }

        /// <summary>
        /// Coffin calibration is recovered before its interactions are added. Each later
        /// AddInteraction call skips definitions already present, so calling this again on the same
        /// Sim adds nothing twice. Destroyed or null Sims are ignored.
        /// </summary>
        private static void AddSimInteractions(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed) { return; }
            RecoverLoadedCoffinCalibration(sim);
            AddCoffinCalibrationInteractions(sim);
            foreach (InteractionDefinition definition in FuneralClothingAlignment.Definitions)
            {
                AddInteraction(sim, definition);
            }
            AddInteraction(sim, AfterlifeInfo.Singleton);
            AddInteraction(sim, TestCoffinTier.Singleton);
            foreach (InteractionDefinition definition in FuneralClothingPreview.Definitions)
            {
                AddInteraction(sim, definition);
            }
            AddInteraction(sim, TestRequiredCc.Singleton);
            AddInteraction(sim, TestSpawnSelectedCoffin.Singleton);
            AddInteraction(sim, TestOpenSelectedCoffin.Singleton);
            AddInteraction(sim, TestRemoveSelectedCoffin.Singleton);
            AddInteraction(sim, TestFinishMourningNow.Singleton);
            AddInteraction(sim, TestMourningStatus.Singleton);
            AddInteraction(sim, TestStartCeremonyNow.Singleton);
            AddInteraction(sim, TestReleaseCeremonyFamily.Singleton);
            AddInteraction(sim, TestStartDeath.Singleton);
            AddInteraction(sim, TestKillTownieRealBurialInteraction.Singleton);
            AddInteraction(sim, RecoverDeadTownieRealBurialInteraction.Singleton);
            AddInteraction(sim, DeleteSmallHumanGravesInteraction.Singleton);
            AddInteraction(sim, RebuildHumanGraves5050Interaction.Singleton);
            AddInteraction(sim, TestNearestGravePortraitInteraction.Singleton);
            AddInteraction(sim, AddPortraitsToAllGravesOnLotInteraction.Singleton);
            AddInteraction(sim, CaptureGravePortraitFramePresetInteraction.Singleton);
            AddInteraction(sim, MarkCemeteryLotInteraction.Singleton);
            AddInteraction(sim, ResetCemeteryForNewCityInteraction.Singleton);
            AddInteraction(sim, DeleteOldGravesOnCurrentLotInteraction.Singleton);
            AddInteraction(sim, MarkChapelRoomInteraction.Singleton);
            AddInteraction(sim, SavePortableCathedralSettingsInteraction.Singleton);
            AddInteraction(sim, RestorePortableCathedralSettingsInteraction.Singleton);
            AddInteraction(sim, SaveChapelSceneOneFromRoom.Singleton);
            AddInteraction(sim, SaveChapelSceneTwoFromRoom.Singleton);
            AddInteraction(sim, SaveChapelSceneThreeFromRoom.Singleton);
            AddInteraction(sim, SaveChapelScene1Point1.Singleton);
            AddInteraction(sim, SaveChapelScene2Point1.Singleton);
            AddInteraction(sim, SaveChapelScene2Point2.Singleton);
            AddInteraction(sim, SaveChapelScene3Point1.Singleton);
            AddInteraction(sim, SaveChapelScene3Point2.Singleton);
            AddInteraction(sim, SaveChapelScene3Point3.Singleton);
            AddInteraction(sim, ShowChapelSceneStatus.Singleton);
            AddInteraction(sim, TestSetChapelMarker.Singleton);
            AddInteraction(sim, ShowCemeterySetupStatus.Singleton);
            AddInteraction(sim, ResetChapelScenesInteraction.Singleton);
            AddInteraction(sim, AssignCemeteryKeeperInteraction.Singleton);
            AddInteraction(sim, ClearCemeteryKeeperInteraction.Singleton);
            AddInteraction(sim, SaveFencedCemeterySectorInteraction.Singleton);
            AddInteraction(sim, TestBurialGridInteraction.Singleton);
            AddInteraction(sim, ClearTestBurialGravesInteraction.Singleton);
            AddInteraction(sim, TestChapelLayoutOne.Singleton);
            AddInteraction(sim, TestChapelLayoutTwo.Singleton);
            AddInteraction(sim, TestChapelLayoutThree.Singleton);
            AddInteraction(sim, TestClearChapelLayout.Singleton);
            AddInteraction(sim, TestSummonGhostOnKeeperInteraction.Singleton);
            AddInteraction(sim, TestAddGhostToFamilyOnKeeperInteraction.Singleton);
            AddInteraction(sim, TestGhostPerceptionInteraction.Singleton);
            AddInteraction(sim, TestGhostNightActivityInteraction.Singleton);
            AddInteraction(sim, TestResurrectGhostInteraction.Singleton);
            AddInteraction(sim, TestAmbrosiaGhostInteraction.Singleton);
            AddInteraction(sim, AskSpiritStayLongerInteraction.Singleton);
            AddInteraction(sim, SpiritWatchTvTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritChessTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritDanceTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritSlowDanceTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritDartsTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritPoolTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritPingPongTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritFrisbeeTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritCatchTogetherInteraction.Singleton);
            AddInteraction(sim, SpiritPillowFightTogetherInteraction.Singleton);
            AddSpiritLeisureInteractions(sim);
            AddSpiritWeatherInteractions(sim);
            AddInteraction(sim, AfterlifeApiDiagnostics.Singleton);
            AddInteraction(sim, ForgottenFamilyTestInteraction.StatusSingleton);
            AddInteraction(sim, ForgottenFamilyTestInteraction.StopSingleton);
            // Hunter test interactions add their own check and attach only to members of the
            // active household.
            AddAfterlifeHunterTestInteractions(sim);
        }

        /// <summary>
        /// Duplicates are matched by the definition's runtime type, not by instance, so two
        /// singletons of the same type count as one. Errors are logged, not thrown.
        /// </summary>
        private static void AddInteraction(GameObject obj, InteractionDefinition definition)
        {
            if (obj == null || definition == null) { return; }
            try
            {
                foreach (InteractionObjectPair pair in obj.Interactions)
                {
                    if (pair != null && pair.InteractionDefinition != null &&
                        pair.InteractionDefinition.GetType() == definition.GetType())
                    {
                        return;
                    }
                }
                obj.AddInteraction(new InteractionObjectPair(definition, obj));
            }
            catch (Exception ex)
            {
                LogException("ADD_INTERACTION " + definition.GetType().FullName, ex);
            }
        }

        /// <summary>
        /// Returns true when a file is open. While the export file cannot be created the handle
        /// stays 0, so each Log call tries again and its message is dropped.
        /// </summary>
        private static bool InitializeLog()
        {
            if (sLogInitialized && sLogHandle != 0)
            {
                return true;
            }

            try
            {
                uint handle = 0;
                // The engine creates the file from the given prefix and returns its path; a zero
                // handle means no file was made.
                string path = Simulator.CreateExportFile(ref handle, "Afterlife__");
                if (handle == 0)
                {
                    return false;
                }

                sLogHandle = handle;
                // A null path is stored as empty so the header concatenation stays valid.
                sLogPath = path ?? "";
                sLogInitialized = true;
                string header = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  AFTERLIFE LOG READY version=0.1.93 path=" + sLogPath + "\r\n";
                Simulator.AppendToScriptErrorFile(sLogHandle, AfterlifeRuntimeHelpers.NativeTextBuffer(header));
                return true;
            }
            catch
            {
                // A failure part-way resets both fields, so the next call starts over.
                sLogHandle = 0;
                sLogInitialized = false;
                return false;
            }
        }

        /// <summary>
        /// Never throws, so logging can be called from catch blocks and from code that must not be
        /// interrupted.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                if (!InitializeLog())
                {
                    return;
                }

                // Carriage returns, line feeds and NULs become spaces so each message takes
                // exactly one line in the file.
                string clean = (message ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\0", " ");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + clean + "\r\n";
                Simulator.AppendToScriptErrorFile(sLogHandle, AfterlifeRuntimeHelpers.NativeTextBuffer(line));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the exception and at most three nested inner exceptions; for a chain of five the
        /// outer and the next three are written and the last is dropped.
        /// </summary>
        internal static void LogException(string stage, Exception ex)
        {
            if (ex == null)
            {
                Log(stage + " ERROR unknown");
                return;
            }

            Log(stage + " ERROR type=" + ex.GetType().FullName + " message=" + ex.Message + " stack=" + ex.StackTrace);
            Exception inner = ex.InnerException;
            int depth = 0;
            while (inner != null && depth < 3)
            {
                Log(stage + " INNER type=" + inner.GetType().FullName + " message=" + inner.Message + " stack=" + inner.StackTrace);
                inner = inner.InnerException;
                depth++;
            }
        }

        /// <summary>
        /// Appends a footer and closes the file when one is open, then always clears both fields,
        /// even after a failed close, so the next Log opens a new file.
        /// </summary>
        private static void CloseLog()
        {
            try
            {
                if (sLogHandle != 0)
                {
                    string footer = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  AFTERLIFE LOG CLOSED version=0.1.93\r\n";
                    Simulator.AppendToScriptErrorFile(sLogHandle, AfterlifeRuntimeHelpers.NativeTextBuffer(footer));
                    Simulator.CloseScriptErrorFile(sLogHandle);
                }
            }
            catch
            {
            }

            sLogHandle = 0;
            sLogInitialized = false;
        }

        /// <summary>
        /// Refuses while the dead Sim's case is active. Otherwise it removes any entry and saves
        /// only when one was removed; it returns true in both cases.
        /// </summary>
        private static bool ResetHunterHistoryForTest(ulong deadId)
        {
            AfterlifeHunterCase current = HunterCaseFor(deadId);
            if (AfterlifeHunterPolicy.Active(current)) { return false; }
            if (sAfterlifeHunterCases.Remove(deadId)) { SaveAfterlifeHunterCases(); }
            return true;
        }

        private static void AddAfterlifeHunterTestInteractions(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.Household == null ||
                sim.Household != Household.ActiveHousehold) { return; }
            AddInteraction(sim, AfterlifeHunterTestInteraction.StatusSingleton);
            AddInteraction(sim, AfterlifeHunterTestInteraction.CallSingleton);
            AddInteraction(sim, AfterlifeHunterTestInteraction.WinSingleton);
            AddInteraction(sim, AfterlifeHunterTestInteraction.LoseSingleton);
            AddInteraction(sim, AfterlifeHunterTestInteraction.StopSingleton);
            AddInteraction(sim, AfterlifeHunterTestInteraction.WinterSingleton);
            AddInteraction(sim, AfterlifeHunterTestInteraction.SpringSingleton);
        }

        /// <summary>
        /// Loads the table from sAfterlifeHunterStore on first use, then raises the next token
        /// above every stored token once per load. Stored tokens 3 and 7 with a next token of 1
        /// leave it at 8. A token equal to long.MaxValue is ignored, because adding 1 to it would
        /// overflow.
        /// </summary>
        private static void EnsureAfterlifeHunterCases()
        {
            if (sAfterlifeHunterCases == null)
            {
                sAfterlifeHunterCases = AfterlifeHunterPolicy.Load(sAfterlifeHunterStore);
                sAfterlifeHunterTokenValidated = false;
            }
            if (sAfterlifeHunterTokenValidated) { return; }
            if (sAfterlifeHunterNextToken < 1) { sAfterlifeHunterNextToken = 1; }
            foreach (AfterlifeHunterCase value in sAfterlifeHunterCases.Values)
            {
                if (value.Token >= sAfterlifeHunterNextToken && value.Token < long.MaxValue)
                {
                    sAfterlifeHunterNextToken = value.Token + 1;
                }
            }
            sAfterlifeHunterTokenValidated = true;
        }

        /// <summary>
        /// Serialises the table back into sAfterlifeHunterStore; does nothing before the table has
        /// been loaded.
        /// </summary>
        private static void SaveAfterlifeHunterCases()
        {
            if (sAfterlifeHunterCases != null)
            {
                sAfterlifeHunterStore = AfterlifeHunterPolicy.Save(sAfterlifeHunterCases);
            }
        }

        /// <summary>
        /// Hands out strictly increasing tokens, starting at 1. It throws instead of wrapping once
        /// the counter reaches long.MaxValue.
        /// </summary>
        private static long NewAfterlifeHunterToken()
        {
            EnsureAfterlifeHunterCases();
            if (sAfterlifeHunterNextToken >= long.MaxValue)
            {
                throw new InvalidOperationException("Hunter request token exhausted");
            }
            long token = sAfterlifeHunterNextToken;
            sAfterlifeHunterNextToken = token + 1;
            return token;
        }

        /// <summary>
        /// Drops the loaded table without saving it, so the next access reloads it from
        /// sAfterlifeHunterStore and validates tokens again. All other hunter runtime state is
        /// zeroed or cleared too.
        /// </summary>
        private static void ResetAfterlifeHunterRuntime()
        {
            sAfterlifeHunterTokenValidated = false;
            sAfterlifeHunterCases = null;
            sAfterlifeHunterNextPhoneScanTicks = 0;
            sAfterlifeHunterRunningToken = 0;
            sAfterlifeHunterUniforms.Clear();
            sAfterlifeHunterEctoPresets.Clear();
            sGraveSyncLogAt = sKeeperProtectLogAt = 0;
            sAfterlifeHunterSkippedRooms.Clear();
            sAfterlifeHunterNativeAction = null;
            sAfterlifeHunterNativeActor = null;
            sAfterlifeHunterNativeToken = sAfterlifeHunterNativeDeadline = 0;
            sAfterlifeHunterAddedCancel = false;
        }

        /// <summary>
        /// Returns null when the dead Sim has no case.
        /// </summary>
        private static AfterlifeHunterCase HunterCaseFor(ulong deadId)
        {
            EnsureAfterlifeHunterCases();
            AfterlifeHunterCase found;
            return sAfterlifeHunterCases.TryGetValue(deadId, out found) ? found : null;
        }

        /// <summary>
        /// An active case is always kept. An inactive or missing one is replaced when the scheduled
        /// cycle, family or home lot of the grave differs. The replacement starts in the Done stage
        /// with a new token and is stored in the table, but not saved here.
        /// </summary>
        private static AfterlifeHunterCase EnsureHunterHistory(ForgottenGraveState grave)
        {
            AfterlifeHunterCase current = HunterCaseFor(grave.DeadId);
            if (current == null || (!AfterlifeHunterPolicy.Active(current) &&
                (current.Cycle != grave.ScheduledCycle ||
                 current.FamilyId != grave.FamilyId || current.HomeLotId != grave.HomeLotId)))
            {
                current = new AfterlifeHunterCase();
                current.DeadId = grave.DeadId;
                current.FamilyId = grave.FamilyId;
                current.HomeLotId = grave.HomeLotId;
                current.Cycle = grave.ScheduledCycle;
                current.Token = NewAfterlifeHunterToken();
                current.Stage = AfterlifeHunterPolicy.Done;
                current.Test = grave.Test;
                sAfterlifeHunterCases[grave.DeadId] = current;
            }
            return current;
        }

        /// <summary>
        /// Returns the first active case in the dictionary's enumeration order, or null if none is
        /// active.
        /// </summary>
        private static AfterlifeHunterCase ActiveAfterlifeHunterCase()
        {
            EnsureAfterlifeHunterCases();
            foreach (AfterlifeHunterCase value in sAfterlifeHunterCases.Values)
            {
                if (AfterlifeHunterPolicy.Active(value)) { return value; }
            }
            return null;
        }

        /// <summary>
        /// Accepts only a live, non-dead Sim of the NPC household whose spirit-visit id equals id,
        /// and never while the world is closing. Some active case must name it as hunter, and a
        /// case whose hunter is the dead Sim itself does not count.
        /// </summary>
        internal static bool IsOwnedAfterlifeHunter(Sim sim, ulong id)
        {
            if (sAfterlifeWorldClosing || sim == null || sim.HasBeenDestroyed ||
                id == 0 || SpiritVisitSimId(sim) != id || sim.SimDescription == null ||
                IsAfterlifeDead(sim.SimDescription) || sim.Household != Household.NpcHousehold)
            { return false; }
            EnsureAfterlifeHunterCases();
            foreach (AfterlifeHunterCase value in sAfterlifeHunterCases.Values)
            {
                if (AfterlifeHunterPolicy.Active(value) && value.HunterId == id &&
                    value.HunterId != value.DeadId)
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// Finds the hunter's Sim through its description and returns it only if
        /// IsOwnedAfterlifeHunter accepts it. A null case, a zero hunter id or a Sim not in the
        /// world all give null.
        /// </summary>
        private static Sim HunterActor(AfterlifeHunterCase value)
        {
            SimDescription description = value == null || value.HunterId == 0 ?
                null : SimDescription.Find(value.HunterId);
            Sim sim = description == null ? null : description.CreatedSim;
            return IsOwnedAfterlifeHunter(sim, value == null ? 0 : value.HunterId) ? sim : null;
        }
    }
}
