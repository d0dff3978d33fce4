/*
 * Lets the active household phone an NPC ghost hunter about a protected angry spirit haunting
 * their home lot, then builds that hunter and his car. FindHunterTarget picks the haunt, and
 * RequestAfterlifeHunter records and saves a case for it through AfterlifeHunterPolicy.
 * SyncAfterlifeHunterPhones puts the call interaction on home and cell phones. Actor, uniform and
 * vehicle creation each copy sForgottenRuntimeGeneration before slow native work and give up when
 * it no longer matches. The slowest steps run while sPortraitNativeCaptureBusy is set, so none of
 * them start while another is running.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Complate = Sims3.Metadata.Complate;
using StyledNotification = Sims3.UI.StyledNotification;

namespace ZenneLor {
public partial class Bootstrap {
    /// <summary>
    /// Counter that methods snapshot before native calls; a later mismatch means the runtime state
    /// they started from is gone, so they return without finishing.
    /// </summary>
    private static int sForgottenRuntimeGeneration;
    /// <summary>
    /// Held true for the whole of hunter instantiation and vehicle creation or preset repair, and
    /// cleared in finally; each of those paths refuses to start while it is set.
    /// </summary>
    private static bool sPortraitNativeCaptureBusy;
    /// <summary>
    /// Tick before which a non-forced phone scan is skipped.
    /// </summary>
    private static long sAfterlifeHunterNextPhoneScanTicks;

    /// <summary>
    /// Returns null unless the caller is a live, non-toddler, not-dead member of the active
    /// household and EP3 is installed. Among eligible haunts it keeps the one with the earliest
    /// Ends, breaking ties by lowest DeadId. For example, A (Ends 500, DeadId 9) and B (Ends 500,
    /// DeadId 4) yield B.
    /// </summary>
    static ForgottenGraveState FindHunterTarget(Sim caller) {
        if (sAfterlifeWorldClosing || caller == null || caller.HasBeenDestroyed || caller.SimDescription == null || caller.Household == null || caller.Household!=Household.ActiveHousehold || caller.SimDescription.ToddlerOrBelow || IsAfterlifeDead(caller.SimDescription) || !GameUtils.IsInstalled(ProductVersion.EP3)) return null; EnsureForgottenHaunts();
        Lot lot = caller.Household.LotHome; if (lot == null) return null;
        ForgottenGraveState best = null;
        foreach (ForgottenGraveState g in sForgottenHaunts.Values) if (AfterlifeHunterPolicy.CanCall(g, caller.Household.HouseholdId, lot.LotId, SimClock.CurrentTicks) && IsForgottenHauntProtected(g.DeadId)) {
            Urnstone u = FindCemeteryGhostGrave(g.DeadId); Sim ghost = ForgottenGhost(g, u);
            // A haunt qualifies only when its ghost stands on the caller's home lot, its grave can
            // still spawn a ghost, and no spirit visit is already active for that dead sim.
            if (ghost != null && ghost.LotCurrent == lot && CanOrdinaryGhostSpawnFromGrave(u) && FindActiveSpiritVisitForDead(g.DeadId) == null && (best == null || g.Ends < best.Ends || g.Ends == best.Ends && g.DeadId < best.DeadId)) best = g;
        }
        return best;
    }

    static ResourceKey AfterlifeEctoKey() { return new ResourceKey(3875028995892772844UL, ObjdResourceType, 0u); }
    /// <summary>
    /// Availability is just whether the vehicle object resource exists in the world, checked fresh
    /// on every call.
    /// </summary>
    internal static bool AfterlifeEctoInstalled() { return !sAfterlifeWorldClosing && World.ResourceExists(AfterlifeEctoKey()); }
    /// <summary>
    /// Opens the object designer on the car, applies design preset 0 and its pattern swap, then
    /// commits. Success is recorded in sAfterlifeHunterEctoPresets, which
    /// PrepareAfterlifeHunterVehicle reads. On any early return the designing flag makes finally
    /// cancel the session, but only if the generation still matches. ResetException is rethrown so
    /// script resets are not swallowed.
    /// </summary>
    static bool ApplyAfterlifeEctoPreset(CarService car) {
        bool designing = false; int generation = sForgottenRuntimeGeneration;
        try {
            if (!ObjectDesigner.SetObject(car.ObjectId)) return false; designing = true;
            string preset = ObjectDesigner.GetDesignPreset(0u);
            if (string.IsNullOrEmpty(preset)) return false;
            ObjectDesigner.SetPresetInfo(car.ObjectId, preset);
            SortedList<string, Complate> patterns = new SortedList<string, Complate>();
            DesignModeSwap swap = Complate.SetupDesignSwap(car.ObjectId, patterns, false, null);
            if (swap == null) return false; swap.ApplyToObject();
            // After a generation change the method returns false without ending the designer, and
            // finally skips it as well.
            if (!IsHunterGenerationCurrent(generation)) return false;
            ObjectDesigner.EndDesigning(true); designing = false; sAfterlifeHunterEctoPresets[car.ObjectId.mValue] = true;
            Log("HUNTER VEHICLE_PRESET index=0 white-red=1 stencils=all"); return true;
        } catch (ResetException) { throw; } catch (Exception e) { LogException("HUNTER VEHICLE_PRESET", e); return false; }
        finally { if (designing && IsHunterGenerationCurrent(generation)) ObjectDesigner.EndDesigning(false); }
    }

    /// <summary>
    /// Applies the same three checks that RequestAfterlifeHunter refuses on, without changing any
    /// state.
    /// </summary>
    internal static bool CanCallAfterlifeHunter(Sim caller) {
        return AfterlifeEctoInstalled() && ActiveAfterlifeHunterCase() == null && FindHunterTarget(caller) != null;
    }

    static void NotifyAfterlifeHunter(string message, bool positive) {
        // Display failures are ignored.
        try { StyledNotification.Show(new StyledNotification.Format(message, positive ? StyledNotification.NotificationStyle.kGameMessagePositive : StyledNotification.NotificationStyle.kGameMessageNegative)); } catch { }
    }
    /// <summary>
    /// Each refusal returns a two-language message and leaves state untouched. Only the success
    /// path builds the case with a fresh token, passes forcedOutcome to the policy, and saves.
    /// </summary>
    internal static string RequestAfterlifeHunter(Sim caller, int forcedOutcome) {
        if (!AfterlifeEctoInstalled()) return AfterlifeText.Detail("Для машины охотника установите MTSGhostGarage-Ecto1-2011.package отдельно.", "Install MTSGhostGarage-Ecto1-2011.package separately for the ghost hunter's vehicle.");
        if (ActiveAfterlifeHunterCase() != null) return AfterlifeText.Detail("Охотник уже выполняет вызов.", "The ghost hunter is already on a call.");
        ForgottenGraveState haunt = FindHunterTarget(caller);
        if (haunt == null) return AfterlifeText.Detail("Сейчас в доме нет буйного духа, для которого нужен охотник.", "There is no angry spirit at home that requires a ghost hunter right now.");
        AfterlifeHunterCase c = EnsureHunterHistory(haunt);
        AfterlifeHunterPolicy.Call(c, haunt, SpiritVisitSimId(caller), NewAfterlifeHunterToken(), SimClock.CurrentTicks, forcedOutcome);
        // Rooms skipped on an earlier call are forgotten for the new case.
        sAfterlifeHunterSkippedRooms.Clear();
        Urnstone grave = FindCemeteryGhostGrave(haunt.DeadId);
        // Zero when the grave or its lot cannot be found.
        c.ReturnLotId = grave == null || grave.LotCurrent == null ? 0UL : grave.LotCurrent.LotId;
        SaveAfterlifeHunterCases();
        return AfterlifeText.Detail("Вызов принят. Охотник за привидениями направится к вашему дому.", "Your call has been accepted. A ghost hunter will come to your home.");
    }

    /// <summary>
    /// Adds the call interaction to the phone object. It adds the inventory interaction only when
    /// no entry of the same definition type exists, so repeated scans do not stack menu entries.
    /// </summary>
    static void AddAfterlifeHunterPhone(Phone phone) {
        if (phone == null || phone.HasBeenDestroyed || sAfterlifeWorldClosing) return;
        AddInteraction(phone, CallAfterlifeHunter.Singleton);
        try {
            if (phone.ItemComp == null || phone.ItemComp.InteractionsInventory == null) return;
            foreach (InteractionObjectPair pair in phone.ItemComp.InteractionsInventory) if (pair != null && pair.InteractionDefinition != null && pair.InteractionDefinition.GetType() == CallAfterlifeHunter.Singleton.GetType()) return;
            phone.AddGivenInventoryInteraction(CallAfterlifeHunter.Singleton);
            Log("HUNTER PHONE_MENU ready=1 type=" + phone.GetType().FullName + " object=" + phone.ObjectId);
        } catch (ResetException) { throw; } catch (Exception e) { LogException("HUNTER PHONE_MENU", e); }
    }

    static void SyncAfterlifeHunterPhones(bool force) {
        // Example: a scan at tick T sets the next allowed scan to T plus 30 game minutes, and
        // calls without force before then return at once. The window is reserved before the
        // household check, so a missing household still uses it up.
        if (sAfterlifeWorldClosing || (!force && SimClock.CurrentTicks < sAfterlifeHunterNextPhoneScanTicks)) return;
        sAfterlifeHunterNextPhoneScanTicks = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(30f, TimeUnit.Minutes));
        Household household = Household.ActiveHousehold; if (household == null) return;
        if (household.LotHome != null) foreach (Phone phone in household.LotHome.GetObjects<Phone>()) AddAfterlifeHunterPhone(phone);
        // Every instantiated, living member gets the test interactions, plus the call on any cell
        // phone found in their inventory.
        foreach (SimDescription description in household.SimDescriptions) { Sim sim = description == null ? null : description.CreatedSim; if (sim != null && !sim.HasBeenDestroyed && sim.Inventory != null) { AddAfterlifeHunterTestInteractions(sim); PhoneCell cell = sim.Inventory.Find<PhoneCell>(); if (cell != null) AddAfterlifeHunterPhone(cell); } }
    }

    /// <summary>
    /// Reuses the case's hunter when he is still alive and in the NPC household. Otherwise it makes
    /// a young adult, hides and freezes him, and gives him the GhostHunter occupation. It then
    /// instantiates him three units in front of the grave in his career outfit, locks him as a
    /// visit ghost, and maintains his needs.
    /// </summary>
    static Sim CreateAfterlifeHunterActor(AfterlifeHunterCase c, Urnstone grave) {
        if (sPortraitNativeCaptureBusy || World.sIsCompositing || sAfterlifeWorldClosing || grave == null || !CanOrdinaryGhostSpawnFromGrave(grave)) return null;
        int generation = sForgottenRuntimeGeneration; sPortraitNativeCaptureBusy = true;
        try {
            SimDescription description = c.HunterId == 0UL ? null : SimDescription.Find(c.HunterId);
            // A recorded hunter who died or left the NPC household yields null, and no replacement
            // is made.
            if (description != null && (IsAfterlifeDead(description) || description.Household != Household.NpcHousehold)) return null;
            if (description == null) {
                description = Genetics.MakeSim(CASAgeGenderFlags.YoungAdult); if (description == null) return null;
                if (sAfterlifeWorldClosing || generation != sForgottenRuntimeGeneration) return null;
                // The case may have moved to Leaving while MakeSim ran; the new description is
                // disposed rather than kept.
                if (c.Stage == AfterlifeHunterPolicy.Leaving) { description.Dispose(); return null; }
                // HunterId is saved before the occupation is granted, so a failed
                // AcquireOccupation still leaves the id on the case.
                Household.NpcHousehold.Add(description); description.IsNeverSelectable = true; description.AgingEnabled = false; c.HunterId = description.SimDescriptionId; SaveAfterlifeHunterCases();
                AcquireOccupationParameters parameters = new AcquireOccupationParameters(OccupationNames.GhostHunter, false, false); if (!description.AcquireOccupation(parameters)) return null;
                Occupation career = description.CareerManager.Occupation;
                // At most four promotions, stopping at level 5. Starting from level 1, four
                // one-level promotions reach 5.
                for (int guard = 0; guard < 4 && career != null && career.Level < 5; guard++) career.PromoteSim();
            }
            Sim created = description.CreatedSim;
            // The uniform is prepared before instantiation because Instantiate takes the career
            // outfit's key.
            if (created == null || created.HasBeenDestroyed) { if (!PrepareAfterlifeHunterUniform(description, c)) return null; SimOutfit uniform = description.GetOutfit(OutfitCategories.Career, 0); Log("HUNTER INSTANTIATE BEGIN token=" + c.Token); created = description.Instantiate(grave.Position + (grave.ForwardVector * 3f), uniform.Key); Log("HUNTER INSTANTIATE END token=" + c.Token); }
            // Everything is rechecked after Instantiate, which can run long enough for the world,
            // generation or case stage to change.
            if (sAfterlifeWorldClosing || generation != sForgottenRuntimeGeneration || c.Stage == AfterlifeHunterPolicy.Leaving || created == null || created.HasBeenDestroyed || !(created.Occupation is GhostHunter)) return null;
            description.IsNeverSelectable = true; if (!EnsureAfterlifeHunterUniform(created, c)) return null; LockSpiritVisitGhost(created);
            MaintainSpiritVisitNeeds(created, c.HunterId);
            return created;
        } finally { sPortraitNativeCaptureBusy = false; }
    }

    /// <summary>
    /// Works only on the case's own living NPC hunter who has no live sim. It applies the level-5
    /// GhostHunter uniform, then replaces six other outfit categories with that career outfit, so
    /// any category switch still shows the suit. UniformProfile 1 records that this pinning
    /// happened.
    /// </summary>
    static bool PrepareAfterlifeHunterUniform(SimDescription d, AfterlifeHunterCase c) {
        if (d == null || c == null || d.SimDescriptionId != c.HunterId || d.Household != Household.NpcHousehold || IsAfterlifeDead(d) || (d.CreatedSim != null && !d.CreatedSim.HasBeenDestroyed) || d.CareerManager == null) return false;
        GhostHunter hunter = d.CareerManager.Occupation as GhostHunter; if (hunter == null) return false;
        int generation = sForgottenRuntimeGeneration;
        Log("HUNTER UNIFORM_PREPARE BEGIN token=" + c.Token);
        SimOutfit native;
        if (!hunter.TryGetUniformForLevel(out native, 5) || native == null || !native.IsValid) return false;
        hunter.ApplyOccupationUniform(native);
        if (!IsHunterGenerationCurrent(generation)) return false;
        SimOutfit vehicleSuit = d.GetOutfit(OutfitCategories.Career, 0), everydaySuit = d.GetOutfit(OutfitCategories.Everyday, 0);
        // An everyday outfit identical to the career one means the uniform did not take, so the
        // method fails before overwriting anything.
        if (vehicleSuit == null || !vehicleSuit.IsValid || everydaySuit != null && vehicleSuit.Key == everydaySuit.Key) return false;
        d.CareerOutfitIndex = 0;
        OutfitCategories[] replacedCategories = new OutfitCategories[] { OutfitCategories.Everyday, OutfitCategories.Formal, OutfitCategories.Athletic, OutfitCategories.Sleepwear, OutfitCategories.Swimwear, OutfitCategories.Outerwear };
        for (int i = 0; i < replacedCategories.Length; i++) { d.RemoveOutfits(replacedCategories[i], true); d.AddOutfit(vehicleSuit, replacedCategories[i], true); }
        c.UniformProfile = 1; SaveAfterlifeHunterCases();
        Log("HUNTER UNIFORM_PREPARE END nativeLevel=5 pinned=1 hunter=" + c.HunterId);
        return true;
    }

    static bool EnsureAfterlifeHunterUniform(Sim hunter, AfterlifeHunterCase c) {
        if (c == null || !IsOwnedAfterlifeHunter(hunter, c.HunterId) || !(hunter.Occupation is GhostHunter)) return false;
        int generation = sForgottenRuntimeGeneration;
        try {
            SimOutfit vehicleSuit = hunter.SimDescription.GetOutfit(OutfitCategories.Career, 0);
            SimOutfit everydaySuit = hunter.SimDescription.GetOutfit(OutfitCategories.Everyday, 0);
            // The career-equals-everyday test applies only to profile 0, because pinning makes the
            // two equal on purpose.
            if (vehicleSuit == null || !vehicleSuit.IsValid || (c.UniformProfile == 0 && everydaySuit != null && vehicleSuit.Key == everydaySuit.Key)) return false;
            string id = hunter.ObjectId.ToString(); string previous;
            // Keyed by hunter id and storing the object id, so the index reset and log happen once
            // per instantiated sim.
            if (!sAfterlifeHunterUniforms.TryGetValue(c.HunterId, out previous) || previous != id) { hunter.SimDescription.CareerOutfitIndex = 0; sAfterlifeHunterUniforms[c.HunterId] = id; Log("HUNTER UNIFORM ready=1 pinned=" + c.UniformProfile + " hunter=" + c.HunterId); }
            // Switches only when the sim is neither in the Career category nor already wearing the
            // suit's key.
            if (hunter.CurrentOutfitCategory != OutfitCategories.Career && CASUtils.GetOutfitInGameObject(hunter.ObjectId) != vehicleSuit.Key) hunter.SwitchToOutfitWithoutSpin(OutfitCategories.Career, 0);
            // Keeps the suit when the hunter routes off the lot or spins out of outerwear.
            hunter.OutfitCategoryToUseForRoutingOffLot = OutfitCategories.Career; hunter.OutfitCategoryToUseWhenSpinOutOfOuterwear = OutfitCategories.Career;
            return IsHunterGenerationCurrent(generation) && IsOwnedAfterlifeHunter(hunter, c.HunterId);
        } catch (ResetException) { throw; } catch (Exception e) { LogException("HUNTER UNIFORM", e); return false; }
    }

    /// <summary>
    /// Resolves the stored car id. An AfterlifeHunterVehicle must match the case's hunter and
    /// token, or null is returned. Its Arrived and Departed flags are ORed into the case, so once
    /// set they stay set.
    /// </summary>
    static CarService HunterVehicle(AfterlifeHunterCase c) {
        if (c == null || c.VehicleId == 0UL || sAfterlifeWorldClosing) return null;
        CarService car = GameObject.GetObject<CarService>(new ObjectGuid(c.VehicleId));
        if (car == null || car.HasBeenDestroyed) return null;
        AfterlifeHunterVehicle owned = car as AfterlifeHunterVehicle;
        if (owned != null) {
            if (owned.OwnerHunterId != c.HunterId || owned.RequestToken != c.Token) return null;
            c.VehicleArrived |= owned.Arrived; c.VehicleDeparted |= owned.Departed;
        }
        return car;
    }

    /// <summary>
    /// Returns an existing valid car first. It creates the car out of world, applies the preset,
    /// and then records owner, token and id with the arrival flags reset. It destroys the car when
    /// ownership is lost or the preset fails. DestroyOnRelease is cleared so releasing the car does
    /// not remove it.
    /// </summary>
    static CarService CreateAfterlifeHunterVehicle(Sim hunter, AfterlifeHunterCase c) {
        CarService existing = HunterVehicle(c);
        if (existing != null) return existing;
        if (!IsOwnedAfterlifeHunter(hunter, c.HunterId) || CarNpcManager.Singleton == null || sPortraitNativeCaptureBusy || World.sIsCompositing || HasAfterlifeHunterTravel(hunter, c)) return null;
        int generation = sForgottenRuntimeGeneration; sPortraitNativeCaptureBusy = true;
        try {
            Log("HUNTER VEHICLE_CREATE BEGIN token=" + c.Token);
            if (!AfterlifeEctoInstalled()) return null;
            AfterlifeHunterVehicle car = GlobalFunctions.CreateObjectOutOfWorld(AfterlifeEctoKey(), typeof(AfterlifeHunterVehicle).FullName, null) as AfterlifeHunterVehicle;
            if (!IsHunterGenerationCurrent(generation)) return null;
            if (car == null || car.HasBeenDestroyed) return null;
            if (!IsOwnedAfterlifeHunter(hunter, c.HunterId)) { car.Destroy(); return null; }
            bool vehiclePreset = ApplyAfterlifeEctoPreset(car);
            // A generation change here returns null and leaves the car undestroyed.
            if (!IsHunterGenerationCurrent(generation)) return null;
            if (!vehiclePreset) { car.Destroy(); return null; }
            car.DestroyOnRelease = false; car.OwnerHunterId = c.HunterId; car.RequestToken = c.Token; c.VehicleId = car.ObjectId.mValue; c.VehicleArrived = c.VehicleDeparted = false; SaveAfterlifeHunterCases();
            Log("HUNTER VEHICLE created=1 token=" + c.Token + " car=" + car.ObjectId);
            return car;
        } catch (ResetException) { throw; }
        catch (Exception e) { LogException("HUNTER VEHICLE_CREATE", e); return null; }
        finally { sPortraitNativeCaptureBusy = false; }
    }

    /// <summary>
    /// Returns true only once a car exists and its preset is recorded; every other path returns
    /// false, including a successful creation. A car without a preset gets a repair attempt at most
    /// every 10 minutes. Without a car, creation is tried up to three times 10 minutes apart, for
    /// example at t, t+10 and t+20. At t+30, with Attempts at 3, the hunter leaves or, already
    /// leaving, is released.
    /// </summary>
    static bool PrepareAfterlifeHunterVehicle(Sim hunter, AfterlifeHunterCase c, long now) {
        CarService existing = HunterVehicle(c);
        if (existing != null) {
            if (sAfterlifeHunterEctoPresets.ContainsKey(existing.ObjectId.mValue)) return true;
            // Repair also waits while any hunter token is running or the hunter has a travel
            // interaction queued.
            if (now < c.NextAttempt || sPortraitNativeCaptureBusy || World.sIsCompositing || HasAfterlifeHunterTravel(hunter, c) || sAfterlifeHunterRunningToken != 0L) return false;
            int generation = sForgottenRuntimeGeneration; sPortraitNativeCaptureBusy = true;
            try { bool recovered = ApplyAfterlifeEctoPreset(existing); if (!IsHunterGenerationCurrent(generation)) return false; if (!recovered) c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(10f, TimeUnit.Minutes)); }
            finally { sPortraitNativeCaptureBusy = false; }
            return false;
        }
        if (now < c.NextAttempt || sPortraitNativeCaptureBusy || World.sIsCompositing) return false;
        if (c.Attempts >= 3) { if (c.Stage == AfterlifeHunterPolicy.Leaving) ReleaseAfterlifeHunterActor(c); else BeginHunterLeave(c, "native-creation-unavailable"); return false; }
        // The attempt is counted and saved before creation, so a reset during creation still uses
        // it up.
        c.Attempts++; c.NextAttempt = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(10f, TimeUnit.Minutes)); SaveAfterlifeHunterCases();
        CarService car = CreateAfterlifeHunterVehicle(hunter, c);
        // Success clears the counter and lets the next call proceed immediately.
        if (car != null) { c.Attempts = 0; c.NextAttempt = now; SaveAfterlifeHunterCases(); }
        return false;
    }

    /// <summary>
    /// Scans the snapshot returned by CeremonyQueueSnapshot for an AfterlifeHunterTravel that
    /// carries this case's token; travel from other cases does not count.
    /// </summary>
    static bool HasAfterlifeHunterTravel(Sim hunter, AfterlifeHunterCase c) {
        if (hunter == null || hunter.InteractionQueue == null) return false;
        foreach (InteractionInstance interaction in CeremonyQueueSnapshot(hunter)) { AfterlifeHunterTravel travel = interaction as AfterlifeHunterTravel; if (travel != null && travel.RequestToken == c.Token) return true; }
        return false;
    }
}
}
