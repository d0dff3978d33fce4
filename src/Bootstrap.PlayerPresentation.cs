/*
 * Supports a funeral ceremony and the player's view of it. Ceremony participants have their
 * protected needs pinned at ideal values in sCeremonyNeeds, and the original decay flags are put
 * back when a participant is released. A keeper mourning outfit is copied into several wardrobe
 * categories, and the displaced outfits are kept in the outfit record so they can be restored. The
 * "Afterlife" console command only sets pending flags, which MaintainAfterlifePlayerPresentation
 * later turns into log lines. Player notices, dialogs and status text either filter raw detail
 * into a friendly message or show it in diagnostics mode, and cathedral helpers check stored
 * placement receipts and pick anchor objects on a lot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Socializing;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.SimIFace.Enums;
using Sims3.UI;
using Urnstone=Sims3.Gameplay.Objects.Urnstone;
using Vector3=Sims3.SimIFace.Vector3;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Raw diagnostics switch; callers read it through AfterlifeDiagnosticsEnabled, which also
        /// requires the world to be open.
        /// </summary>
        private static bool sAfterlifeDiagnosticsEnabled;
        /// <summary>
        /// True only once the command is registered in the current session; the command handler and
        /// the maintenance pass do nothing while it is false.
        /// </summary>
        private static bool sAfterlifeDiagnosticSessionReady;
        /// <summary>
        /// Remembers the registration so initialization does not register twice and reset knows to
        /// unregister.
        /// </summary>
        private static bool sAfterlifeDiagnosticCommandRegistered;
        /// <summary>
        /// Set by the command handler and cleared by MaintainAfterlifePlayerPresentation, which
        /// does the logging and stops the clothing preview outside the command callback.
        /// </summary>
        private static bool sAfterlifeDiagnosticChangePending;
        /// <summary>
        /// Set on a malformed command and cleared by the maintenance pass after it logs once.
        /// </summary>
        private static bool sAfterlifeDiagnosticInvalidPending;

        /// <summary>
        /// Null gives false and a sim with no live instance gives true. A native death or a vehicle
        /// blocks the restore, and the keeper may restore anywhere. Any other sim must stand on its
        /// household's home lot, so a sim with no household or home lot gives false.
        /// </summary>
        private static bool CanRestoreCeremonyOutfitAtLocation(SimDescription description)
        {
            if (description == null) return false;
            Sim sim = description.CreatedSim;
            if (sim == null || sim.HasBeenDestroyed) return true;
            if (IsNativeDeathInProgress(sim) || CeremonyWardrobeInVehicle(sim)) return false;
            if (description.SimDescriptionId == sCemeteryKeeperSimId) return true;
            Household household=description.Household;Lot lot=household==null?null:household.LotHome;
            return lot!=null&&sim.LotCurrent==lot;
        }
        /// <summary>
        /// The keeper's lease follows the keeper outfit day. For anyone else the slots stay held
        /// only while a restore is pending and the sim cannot yet restore where it stands.
        /// </summary>
        private static bool IsCeremonyWardrobeSlotLeaseActive(Sim sim,CeremonyMourningOutfitRecord record)
        {
            if (sim==null||sim.SimDescription==null||record==null) return false;
            if (sim.SimDescription.SimDescriptionId==sCemeteryKeeperSimId) return IsCeremonyKeeperOutfitDayActive(sCemeteryKeeperSimId);
            return record.Restoring&&!CanRestoreCeremonyOutfitAtLocation(sim.SimDescription);
        }
        /// <summary>
        /// Acts only when the record is ready, its maternity flag matches the sim's, and the live
        /// mourning special outfit still has the record's temporary key. KeepKeeperWardrobeSlots
        /// then checks the lease itself.
        /// </summary>
        private static void HoldCeremonyOutfitUntilHome(SimDescription description,CeremonyMourningOutfitRecord record)
        {
            if (description==null||record==null||!record.Ready||description.IsUsingMaternityOutfits!=record.Maternity) return;
            Sim sim=description.CreatedSim;if (sim==null||sim.HasBeenDestroyed) return;
            SimOutfit outfit=description.GetSpecialOutfit(CeremonyMourningOutfitName);
            if (outfit==null||!outfit.IsValid||outfit.Key!=record.TemporaryKey) return;
            KeepKeeperWardrobeSlots(sim,record,outfit);
        }
        /// <summary>
        /// Needs are held only after the family gathering starts. They cover the keeper, listed
        /// family members, and press sims standing on the attendance lot.
        /// </summary>
        private static bool IsCeremonyNeedsParticipant(Sim sim)
        {
            if (sAfterlifeWorldClosing||!sMourningActive||!sCeremonyFamilyGatherStarted||sim==null||sim.HasBeenDestroyed||sim.SimDescription==null) return false;
            ulong id=sim.SimDescription.SimDescriptionId;
            return id==sCemeteryKeeperSimId||sCeremonyFamilyIds.Contains(id)||(IsCeremonyPress(sim)&&sim.LotCurrent==CeremonyAttendanceLot());
        }
        /// <summary>
        /// Removes the entry first, then writes back every held motive's decay flag as captured
        /// when the motive was first held. An unknown id does nothing.
        /// </summary>
        private static void ReleaseCeremonyNeeds(ulong id)
        {
            CeremonyNeedsRecord record;if (sCeremonyNeeds==null||!sCeremonyNeeds.TryGetValue(id,out record)) return;
            sCeremonyNeeds.Remove(id);
            if (record==null||record.Motives==null) return;
            foreach (SpiritVisitMotiveHold hold in record.Motives) if (hold!=null&&hold.Motive!=null) hold.Motive.mInstanceHasDecay=hold.OriginalDecay;
            record.Motives.Clear();
        }
        private static void ReleaseAllCeremonyNeeds()
        {
            if (sCeremonyNeeds==null) return;
            // Iterates over a copy of the keys because ReleaseCeremonyNeeds removes entries, which
            // would break enumeration of the live collection.
            foreach (ulong id in new List<ulong>(sCeremonyNeeds.Keys)) ReleaseCeremonyNeeds(id);
        }
        private static void PruneCeremonyNeeds()
        {
            if (sCeremonyNeeds==null) return;
            // Releases null records and records whose actor no longer qualifies as a participant,
            // again over a copied key list.
            foreach (ulong id in new List<ulong>(sCeremonyNeeds.Keys)) { CeremonyNeedsRecord record=sCeremonyNeeds[id]; if (record==null||!IsCeremonyNeedsParticipant(record.Actor)) ReleaseCeremonyNeeds(id); }
        }
        internal static void RefreshHeldCeremonyNeeds(Sim sim)
        {
            // Only sims that already have a needs record are held again, so this never starts
            // holding a new sim.
            if (sim!=null&&sim.SimDescription!=null&&sCeremonyNeeds!=null&&sCeremonyNeeds.ContainsKey(sim.SimDescription.SimDescriptionId)) HoldCeremonyParticipantNeeds(sim);
        }
        private static bool IsCeremonyProtectedNeed(CommodityKind kind)
        {
            // Six fixed commodity values plus whatever IsSpiritVisitPhysicalNeed accepts.
            return kind==(CommodityKind)17774807||kind==(CommodityKind)17774808||kind==(CommodityKind)17774806||kind==(CommodityKind)17774809||kind==(CommodityKind)17774816||kind==(CommodityKind)17774810||IsSpiritVisitPhysicalNeed(kind);
        }
        private static void MaintainCeremonyParticipantNeeds(Sim sim)
        {
            if (!IsCeremonyNeedsParticipant(sim)||sim.Motives==null) return;
            ulong id=sim.SimDescription.SimDescriptionId;
            if (sCeremonyNeeds==null) sCeremonyNeeds=new Dictionary<ulong,CeremonyNeedsRecord>();
            CeremonyNeedsRecord record;
            // A record owned by another Sim instance with the same description id is released
            // first, so its decay flags are restored before the new record takes over.
            if (sCeremonyNeeds.TryGetValue(id,out record)&&record.Actor!=sim) { ReleaseCeremonyNeeds(id); record=null; }
            if (record==null)
            {
                // When a new record is created, any CeremonySeatHold interactions, current or
                // queued, drop their own need holds so this record is the only owner. The current
                // one is skipped in the queue loop so it is not released twice.
                CeremonySeatHold resident=sim.CurrentInteraction as CeremonySeatHold;
                if (resident!=null) resident.ReleaseLegacyProtectedNeeds();
                foreach (InteractionInstance queued in CeremonyQueueSnapshot(sim)) { CeremonySeatHold hold=queued as CeremonySeatHold; if (hold!=null&&!ReferenceEquals(hold,resident)) hold.ReleaseLegacyProtectedNeeds(); }
                record=new CeremonyNeedsRecord();record.Actor=sim;sCeremonyNeeds[id]=record;
            }
            if (record.Motives==null) record.Motives=new List<SpiritVisitMotiveHold>();
            // Iterates a snapshot of the motives so changes made during the loop do not affect
            // enumeration.
            foreach (Motive motive in new List<Motive>(sim.Motives.mMotives.Values))
            {
                if (motive==null||motive.Tuning==null||!IsCeremonyProtectedNeed(motive.Commodity)) continue;
                SpiritVisitMotiveHold owned=null;
                // Reuses the existing hold for this motive, so OriginalDecay is captured only the
                // first time the motive is seen and keeps its pre-hold value.
                foreach (SpiritVisitMotiveHold candidate in record.Motives) if (candidate!=null&&ReferenceEquals(candidate.Motive,motive)) { owned=candidate;break; }
                if (owned==null) { owned=new SpiritVisitMotiveHold();owned.Motive=motive;owned.OriginalDecay=motive.mInstanceHasDecay;record.Motives.Add(owned); }
                float ideal=motive.GetIdealMotiveValue();
                // Buffs are refreshed on first hold and whenever the value has drifted from ideal.
                // A motive already sitting at ideal is not refreshed on every pass.
                if (!owned.BuffsUpdated||motive.Value!=ideal) { motive.UpdateMotiveBuffs(sim,motive.Commodity,(int)ideal);owned.BuffsUpdated=true; }
                CeremonyNeedsRecord current;
                // Checked again after UpdateMotiveBuffs runs game code. If the sim stopped
                // qualifying, or the record was released or replaced, the method returns before
                // writing the value.
                if (!IsCeremonyNeedsParticipant(sim)||!sCeremonyNeeds.TryGetValue(id,out current)||!ReferenceEquals(current,record)) return;
                motive.mValue=ideal;
                motive.FreezeDecay(false);
            }
            // Runs only when the whole loop finishes without an early return.
            RemoveSpiritVisitNeedFailures(sim);
        }
        private static void KeepKeeperWardrobeSlots(Sim sim,
            CeremonyMourningOutfitRecord record,SimOutfit keeperOutfit)
        {
            // Nothing changes unless the lease is active, so a sim that can already restore at its
            // location keeps its normal wardrobe.
            if (sim==null||record==null||keeperOutfit==null||!keeperOutfit.IsValid||
                sim.SimDescription==null||!IsCeremonyWardrobeSlotLeaseActive(sim,record)) return;
            SimDescription description=sim.SimDescription;
            // The maternity flag on the record picks which outfit map is rewritten, and restore
            // uses the same choice.
            OutfitCategoryMap populated=record.Maternity?description.mMaternityOutfits:
                description.mOutfits;
            if (populated==null) return;
            if (record.KeeperWardrobeOriginals==null)
                record.KeeperWardrobeOriginals=new Dictionary<OutfitCategories,ArrayList>();
            // If slots are still held for an older keeper outfit key, they are restored first, so
            // originals from two keys never mix.
            if (record.KeeperWardrobeKey!=ResourceKey.kInvalidResourceKey&&
                record.KeeperWardrobeKey!=keeperOutfit.Key) RestoreKeeperWardrobeSlots(description,record);
            record.KeeperWardrobeKey=keeperOutfit.Key;
            OutfitCategories[] shells=new OutfitCategories[]{OutfitCategories.Formalwear,
                OutfitCategories.Sleepwear,OutfitCategories.Swimwear,OutfitCategories.Athletic,
                OutfitCategories.Career,(OutfitCategories)256,OutfitCategories.Outerwear};
            // Each listed category that has outfits is rewritten; empty or missing categories are
            // skipped.
            for (int s=0;s<shells.Length;s++)
            {
                OutfitCategories category=shells[s];
                ArrayList slots=populated[category] as ArrayList;
                if (slots==null||slots.Count==0) continue;
                ArrayList original;
                // Originals are captured once per category for the lease. Later passes reuse them,
                // so they are never overwritten by keeper copies.
                if (!record.KeeperWardrobeOriginals.TryGetValue(category,out original))
                {
                    original=new ArrayList(slots);
                    record.KeeperWardrobeOriginals[category]=original;
                }
                // Example: slots [A,B] become [K,K] and originals [A,B]. On the next pass both
                // slots already have key K and are skipped, so the originals stay intact.
                for (int i=0;i<slots.Count;i++)
                {
                    SimOutfit saved=slots[i] as SimOutfit;
                    if (saved==null||saved.Key==keeperOutfit.Key) continue;
                    while (original.Count<=i) original.Add(null);
                    original[i]=saved;
                    slots[i]=keeperOutfit;
                }
            }
        }
        private static void RestoreKeeperWardrobeSlots(SimDescription description,
            CeremonyMourningOutfitRecord record)
        {
            // The outfit map is chosen by the maternity flag, matching the choice made when the
            // slots were taken.
            if (description==null||record==null||record.KeeperWardrobeOriginals==null) return;
            OutfitCategoryMap populated=record.Maternity?description.mMaternityOutfits:description.mOutfits;
            if (populated==null) return;
            foreach (KeyValuePair<OutfitCategories,ArrayList> group in record.KeeperWardrobeOriginals)
            {
                ArrayList slots=populated[group.Key] as ArrayList;
                if (slots==null||group.Value==null) continue;
                // Walks backwards so RemoveAt does not shift slots not yet visited. Only slots
                // carrying the held keeper key are touched.
                for (int i=slots.Count-1;i>=0;i--)
                {
                    SimOutfit current=slots[i] as SimOutfit;
                    if (current==null||current.Key!=record.KeeperWardrobeKey) continue;
                    // Each slot gets its original at the same index, or is removed when there is
                    // none. Example: originals [A,null] with slots [K,K] end as [A].
                    if (i<group.Value.Count&&group.Value[i]!=null) slots[i]=group.Value[i];
                    else slots.RemoveAt(i);
                }
            }
            // Clearing the originals and resetting the key lets the next KeepKeeperWardrobeSlots
            // call start a fresh lease.
            record.KeeperWardrobeOriginals.Clear();
            record.KeeperWardrobeKey=ResourceKey.kInvalidResourceKey;
        }
        private static void ReleaseKeeperCeremonyWardrobe(ulong id)
        {
            CeremonyMourningOutfitRecord record;
            // An id of zero or one with no outfit record does nothing.
            if (id==0||sCeremonyMourningOutfits==null||!sCeremonyMourningOutfits.TryGetValue(id,out record)) return;
            // The keeper hold and restoring flag are cleared before RestoreCeremonyMourningOutfit
            // runs.
            record.KeeperUntilTicks=0;record.Restoring=false;RestoreCeremonyMourningOutfit(id);
        }
        internal static bool CanAssignPlayerCemeteryKeeper(Sim sim)
        {
            // A keeper can be assigned only while none is set (id 0), the world is open, and the
            // sim is live and not dead.
            return !sAfterlifeWorldClosing&&sCemeteryKeeperSimId==0UL&&sim!=null&&!sim.HasBeenDestroyed&&sim.SimDescription!=null&&!sim.SimDescription.IsDead;
        }
        internal static bool AfterlifeDiagnosticsEnabled
        {
            get { return sAfterlifeDiagnosticsEnabled&&!sAfterlifeWorldClosing; }
        }
        private static void InitializeAfterlifePlayerPresentation()
        {
            // Every flag is reset before registering, so a failed registration leaves the session
            // not ready.
            sAfterlifeDiagnosticSessionReady=false;sAfterlifeDiagnosticsEnabled=false;sAfterlifeDiagnosticChangePending=sAfterlifeDiagnosticInvalidPending=false;
            try
            {
                // Registers once per process state and only if the command system exists. Reset
                // exceptions pass through, and anything else is logged.
                if (!sAfterlifeDiagnosticCommandRegistered&&CommandSystem.Exists()) sAfterlifeDiagnosticCommandRegistered=CommandSystem.RegisterCommand("Afterlife","Afterlife on / off",sAfterlifeDiagnosticHandler);
                sAfterlifeDiagnosticSessionReady=sAfterlifeDiagnosticCommandRegistered;
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { LogException("DIAGNOSTICS REGISTER",ex); }
        }
        private static void ResetAfterlifePlayerPresentation()
        {
            sAfterlifeDiagnosticSessionReady=false;sAfterlifeDiagnosticsEnabled=false;sAfterlifeDiagnosticChangePending=sAfterlifeDiagnosticInvalidPending=false;
            try { if (sAfterlifeDiagnosticCommandRegistered&&CommandSystem.Exists()) CommandSystem.UnregisterCommand("Afterlife"); }
            catch (ResetException) { throw; }
            catch (Exception ex) { LogException("DIAGNOSTICS UNREGISTER",ex); }
            finally { sAfterlifeDiagnosticCommandRegistered=false; }
        }
        /// <summary>
        /// Returns 0 when inactive, -1 on bad input and 1 on success. Strings are trimmed, bools
        /// map to on/off and ints to digits, while other types are invalid. Empty tokens and the
        /// command name are skipped. Example: "Afterlife 1" enables, and "Afterlife on off" is
        /// invalid because a second token appears. Only flags change here.
        /// </summary>
        private static int OnAfterlifeDiagnosticCommand(object[] arguments)
        {
            if (sAfterlifeWorldClosing||!sAfterlifeDiagnosticSessionReady) return 0;
            string command=""; bool invalid=false;
            if (arguments!=null)
                foreach (object raw in arguments) {
                    if (raw==null) continue;
                    string token=raw as string;
                    if (token==null) { if (raw is bool) token=(bool)raw?"on":"off"; else if (raw is int) token=((int)raw).ToString(CultureInfo.InvariantCulture); else { invalid=true; continue; } }
                    token=token.Trim(); if (token.Length==0||string.Equals(token,"Afterlife",StringComparison.OrdinalIgnoreCase)) continue;
                    if (command.Length!=0) invalid=true; command=token.ToLowerInvariant();
                }
            bool enable=command=="on"||command=="true"||command=="1";
            bool disable=command=="off"||command=="false"||command=="0";
            if (invalid||(!enable&&!disable)) { sAfterlifeDiagnosticInvalidPending=true; return -1; }
            sAfterlifeDiagnosticsEnabled=enable;sAfterlifeDiagnosticChangePending=true;return 1;
        }
        private static void MaintainAfterlifePlayerPresentation()
        {
            // Consumes the pending flags set by the command handler. Turning diagnostics off also
            // stops the funeral clothing preview.
            if (sAfterlifeWorldClosing||!sAfterlifeDiagnosticSessionReady) return;
            if (sAfterlifeDiagnosticChangePending)
            {
                sAfterlifeDiagnosticChangePending=false;
                if (!sAfterlifeDiagnosticsEnabled) StopFuneralClothingPreview("diagnostics-off");
                Log("DIAGNOSTICS MODE enabled="+(sAfterlifeDiagnosticsEnabled?"1":"0")+" callback=managed-only handler=retained noModal=1");
            }
            if (sAfterlifeDiagnosticInvalidPending) { sAfterlifeDiagnosticInvalidPending=false; Log("DIAGNOSTICS COMMAND_INVALID expected=Afterlife-on-or-off"); }
        }
        internal static void ShowAfterlifeDiagnosticDialog(string title,string text)
        {
            // Defaults to pausing the simulator while the dialog is open.
            ShowAfterlifeDiagnosticDialog(title,text,ModalDialog.PauseMode.PauseSimulator);
        }
        internal static void ShowAfterlifeDiagnosticDialog(string title,string text,ModalDialog.PauseMode pause)
        {
            // Always logged; the dialog itself appears only in diagnostics mode.
            Log("DIAGNOSTIC_DIALOG title="+SafeName(title)+" detail="+SafeName(text));
            if (!AfterlifeDiagnosticsEnabled) return;
            SimpleMessageDialog.Show(title,text,pause);
        }
        internal static void ShowAfterlifeDiagnosticNotice(string text,bool positive)
        {
            // Logged every time, but shown to the player only in diagnostics mode.
            Log("DIAGNOSTIC_NOTICE "+SafeName(text));
            if (!AfterlifeDiagnosticsEnabled) return;
            ShowAfterlifePlayerNotice(text,positive);
        }
        internal static void ShowAfterlifePlayerNotice(string text,bool positive)
        {
            // Skipped while the world closes or when there is no text. The style is the positive
            // or negative game message.
            if (sAfterlifeWorldClosing||string.IsNullOrEmpty(text)) return;
            StyledNotification.Show(new StyledNotification.Format(text,positive?StyledNotification.NotificationStyle.kGameMessagePositive:
                StyledNotification.NotificationStyle.kGameMessageNegative));
        }
        /// <summary>
        /// Returns friendly Russian detail when it is fit for players, otherwise the fallback.
        /// Log-pointer phrases are stripped. The result must then contain Cyrillic, be 1 to 700
        /// characters and carry no diagnostic marker. Example: "reason=timeout" has no Cyrillic, so
        /// the fallback is shown.
        /// </summary>
        private static string AfterlifePlayerFailureText(string detail,string fallback)
        {
            if (string.IsNullOrEmpty(fallback)) fallback=AfterlifeText.Detail("Не удалось выполнить действие. Попробуйте ещё раз.","Could not complete this action. Please try again.");
            if (string.IsNullOrEmpty(detail)) return fallback;
            string text=AfterlifeText.ErrorOriginal(detail.Trim());
            string[] hints=new string[]{"Подробности записаны в лог.","Причина записана в лог.","Подробности в логе.","Соберите логи."};
            for (int i=0;i<hints.Length;i++) { text=text.Replace(hints[i],"").Trim(); }
            bool hasCyrillic=false;
            foreach (char c in text) if ((c>='А'&&c<='я')||c=='ё'||c=='Ё') { hasCyrillic=true;break; }
            if (!hasCyrillic||text.Length==0||text.Length>700) return fallback;
            string[] diagnosticMarkers=new string[]{"PASS","FAIL","QUEUED","0x","key:","SimId","LotId","RoomId","ObjectId","SimDescription",
                "Exception","CreateObject","GhostSetup","Urnstone","ResourceKey","object=","actor=","target=","reason=","queue=",
                "queued=","preset=","frame=","x=","y=","z=","Соберите AFTERLIFE","смотри лог","смотрите лог","собери лог","Соберите логи"};
            // Any technical marker, matched case-insensitively, sends the fallback instead of raw
            // detail.
            foreach (string marker in diagnosticMarkers) if (text.IndexOf(marker,StringComparison.OrdinalIgnoreCase)>=0) return fallback;
            return AfterlifeText.ErrorDisplay(text,fallback);
        }
        internal static void ReportAfterlifePlayerAction(string action,bool success,string detail,string failure)
        {
            Log("PLAYER_ACTION action="+SafeName(action)+" ok="+(success?"1":"0")+" detail="+SafeName(detail));
            // Diagnostics mode shows raw action and detail in the success style. Otherwise only
            // failures reach the player, and successes stay silent apart from the log.
            if (AfterlifeDiagnosticsEnabled) { ShowAfterlifeDiagnosticNotice(action+": "+detail,success); return; }
            if (!success) ShowAfterlifePlayerNotice(AfterlifePlayerFailureText(detail,failure),false);
        }
        internal static void ReportAfterlifeSetupResult(string title,bool success,string detail,string confirmation,string failure)
        {
            Log("SETUP_RESULT title="+SafeName(title)+" ok="+(success?"1":"0")+" detail="+SafeName(detail));
            // A dialog is always shown. Success uses the confirmation text, failure uses the
            // filtered text, and diagnostics mode appends the raw detail.
            string text=success?confirmation:AfterlifePlayerFailureText(detail,failure);
            if (AfterlifeDiagnosticsEnabled) text=text+"\n\n"+detail;
            SimpleMessageDialog.Show(title,text,ModalDialog.PauseMode.PauseSimulator);
        }
        internal static string PlayerChapelSceneStatus()
        {
            string text=AfterlifeText.Player("Собор: ", "Cathedral: ")+(sChapelRoomConfigured ? AfterlifeText.Player("назначен", "assigned") : AfterlifeText.Player("не назначен", "not assigned"))+".";
            // One line per layout for one to three coffins, with the singular noun for a count of
            // one.
            for (int count=1; count<=3; count++) text+=AfterlifeText.Player("\nРасстановка для ", "\nLayout for ")+count.ToString(CultureInfo.InvariantCulture)+(count==1?AfterlifeText.Player(" гроба: ", " coffin: "):AfterlifeText.Player(" гробов: ", " coffins: "))+(IsChapelSceneComplete(count)?AfterlifeText.Player("сохранена.", "saved."):AfterlifeText.Player("не сохранена.", "not saved."));
            return text;
        }
        internal static string PlayerCemeterySetupStatus()
        {
            // Joins the cemetery, extra cemetery, keeper and burial section lines with the chapel
            // status.
            return
                AfterlifeText.Player("Кладбище: ", "Cemetery: ")+(sCemeteryLotConfigured ? AfterlifeText.Player("назначено.", "assigned.") : AfterlifeText.Player("не назначено.", "not assigned."))+
                AfterlifeText.Player("\nДополнительных кладбищ: ", "\nAdditional cemeteries: ")+GetAdditionalCemeteryLotIds().Count.ToString(CultureInfo.InvariantCulture)+AfterlifeText.Player(".\nСмотритель: ", ".\nKeeper: ")+
                (sCemeteryKeeperSimId==0UL ? AfterlifeText.Player("не назначен", "not assigned") : SafeName(sCemeteryKeeperName))+
                AfterlifeText.Player(".\nСекторов захоронений: ", ".\nBurial sections: ")+GetSavedCemeterySectorNumbers().Count.ToString(CultureInfo.InvariantCulture)+".\n\n"+PlayerChapelSceneStatus();
        }
        private static CathedralPoint CathedralValue(Vector3 p)
        {
            return new CathedralPoint(p.x,p.y,p.z);
        }
        private static Vector3 CathedralVector(CathedralPoint p)
        {
            return new Vector3(p.X,p.Y,p.Z);
        }
        private static string CathedralDescription(Lot lot)
        {
            // A null lot description becomes an empty string.
            return lot.Description??"";
        }
        private static string CathedralReceipt(PortableCathedralProfile p,CathedralFrame f)
        {
            // Six comma-separated fields: the token, origin x, y and z, then FX and FZ. The "R"
            // invariant format round-trips floats exactly for CathedralHasReceipt.
            return p.Token+","+f.Origin.X.ToString("R",CultureInfo.InvariantCulture)+","+f.Origin.Y.ToString("R",CultureInfo.InvariantCulture)+","+f.Origin.Z.ToString("R",CultureInfo.InvariantCulture)+","+f.FX.ToString("R",CultureInfo.InvariantCulture)+","+f.FZ.ToString("R",CultureInfo.InvariantCulture);
        }
        private static bool CathedralHasReceipt(Lot lot,PortableCathedralProfile p,CathedralFrame frame)
        {
            // Created lazily, so a missing dictionary simply means no receipt.
            if (sPortableCathedralReceipts==null) sPortableCathedralReceipts=new Dictionary<ulong,string>();
            string text; if (!sPortableCathedralReceipts.TryGetValue(lot.LotId,out text)) return false;
            string[] s=text.Split(new char[]{','});float x,y,z,fx,fz;
            // A receipt counts only with exactly six fields, a matching token, parseable numbers,
            // finite FX and FZ, and a frame close to the current one.
            if(s.Length!=6||s[0]!=p.Token||!float.TryParse(s[1],NumberStyles.Float,CultureInfo.InvariantCulture,out x)||!float.TryParse(s[2],NumberStyles.Float,CultureInfo.InvariantCulture,out y)||!float.TryParse(s[3],NumberStyles.Float,CultureInfo.InvariantCulture,out z)||!float.TryParse(s[4],NumberStyles.Float,CultureInfo.InvariantCulture,out fx)||!float.TryParse(s[5],NumberStyles.Float,CultureInfo.InvariantCulture,out fz)||!CathedralPoint.Finite(fx)||!CathedralPoint.Finite(fz)||!frame.CloseTo(new CathedralFrame(new CathedralPoint(x,y,z),fx,fz))) return false;
            // Non-main profiles need a registered cemetery lot. The main profile needs the lot to
            // be both the configured cemetery and the chapel lot.
            if(!p.Main)return IsRegisteredCemeteryLotId(lot.LotId);
            return sCemeteryLotConfigured&&sCemeteryLotId==lot.LotId&&sChapelRoomConfigured&&sChapelRoomLotId==lot.LotId;
        }
        private static bool CathedralCeremonyBusy()
        {
            // Any started, scheduled or evening-pending ceremony counts as busy.
            return sCeremonyStarted||sCeremonyScheduled||sCeremonyEveningPending;
        }
        private static bool CathedralAnchorAllowed(GameObject obj,Lot lot)
        {
            // Sims, urnstones, destroyed or off-world objects, and objects on another lot are
            // never anchors.
            if (obj==null||obj.HasBeenDestroyed||!obj.InWorld||obj is Sim||obj is Urnstone||obj.LotCurrent!=lot) return false;
            string type=obj.GetType().FullName??"";
            // Type names containing any listed word are rejected, case-insensitively.
            if(type.IndexOf("Jig",StringComparison.OrdinalIgnoreCase)>=0||type.IndexOf("Door",StringComparison.OrdinalIgnoreCase)>=0||type.IndexOf("Window",StringComparison.OrdinalIgnoreCase)>=0||type.IndexOf("Plant",StringComparison.OrdinalIgnoreCase)>=0||type.IndexOf("Tree",StringComparison.OrdinalIgnoreCase)>=0||type.IndexOf("Photo",StringComparison.OrdinalIgnoreCase)>=0||type.IndexOf("Light",StringComparison.OrdinalIgnoreCase)>=0)return false;
            ResourceKey key=obj.GetResourceKey();if(key.InstanceId==0||key.TypeId==0)return false;
            // Coffin and coffin table instances are excluded so ceremony props never anchor a
            // layout.
            if(key.InstanceId==Coffin1Closed||key.InstanceId==Coffin1Open||key.InstanceId==Coffin2Closed||key.InstanceId==Coffin2Open||key.InstanceId==Coffin3Closed||key.InstanceId==Coffin3Open||key.InstanceId==CoffinTable)return false;
            // The forward vector must have real horizontal length. Example: (0,1,0) gives 0 and is
            // rejected, while (1,0,0) gives 1 and is accepted.
            Vector3 f=obj.ForwardVector;return f.x*f.x+f.z*f.z>0.1f;
        }
        private static CathedralAnchor CathedralObjectKind(GameObject obj)
        {
            // Records the object's resource key parts and class name as its anchor kind.
            ResourceKey key=obj.GetResourceKey();return new CathedralAnchor(){Instance=key.InstanceId,Type=key.TypeId,Group=key.GroupId,ClassName=obj.GetType().FullName??""};
        }
        private static List<GameObject> CathedralAnchorObjects(Lot lot)
        {
            List<GameObject> anchors=new List<GameObject>();
            GameObject[] objects=lot.GetObjects<GameObject>();
            // Each object is tested on its own. Reset exceptions pass through, and other
            // exceptions just drop that object.
            for(int i=0;objects!=null&&i<objects.Length;i++){try{if(CathedralAnchorAllowed(objects[i],lot))anchors.Add(objects[i]);}catch(ResetException){throw;}catch{}}
            return anchors;
        }
    }
}
