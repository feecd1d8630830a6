/*
 * Hooks Valheim through Harmony so a runtime brush item can be registered, crafted and wielded,
 * and can mark wooden pieces as coated so they stop taking rain wear. The registration hooks
 * re-run the plugin's registration on ObjectDB awake and copy and on ZNetScene awake. The input,
 * HUD, camera and highlight hooks hand local-player events to the plugin instance, and most of
 * them act only while `Ready` is set. BrushWeatherProtection rewrites WearNTear.UpdateWear so its
 * rain-wear checks consult the saved coating flag. On a server, BrushServerProtection writes
 * per-object field overrides onto coated ZDOs and recreates those objects a few at a time.
 * Transactions and ChestResinCompatibility run crafting and coating as capture, attempt and
 * restore steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WaterproofBrushLogic;

/// <summary>
/// Each registration hook goes through SafeRegister, which reports registration exceptions once
/// instead of letting them escape into the game's database startup.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
static class BrushDbAwakePatch
{
    internal static void Postfix(ObjectDB __instance) => WaterproofBrushPlugin.SafeRegister(__instance);
}

/// <summary>
/// CopyOtherDB refills this database from another one, so the brush item and recipe are registered
/// again afterwards.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
static class BrushDbCopyPatch
{
    internal static void Postfix(ObjectDB __instance) => WaterproofBrushPlugin.SafeRegister(__instance);
}

/// <summary>
/// Register records a finished registration together with the scene it saw and compares that scene
/// in its early exit, so a newly awoken scene triggers the network-prefab part again.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
static class BrushScenePatch
{
    internal static void Postfix() => WaterproofBrushPlugin.SafeRegister(ObjectDB.instance);
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
static class BrushCraftPatch
{
    /// <summary>
    /// Harmony fills the triple-underscore parameters from InventoryGui's private fields of those
    /// names.
    /// </summary>
    static bool Prefix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount)
    {
        // Any recipe other than the brush's, or a plugin that is not ready, falls through to
        // vanilla crafting by returning true.
        if (!WaterproofBrushPlugin.Ready || !WaterproofBrushPlugin.IsBrushRecipe(___m_craftRecipe)) return true;
        // Returning false after this call skips vanilla DoCrafting entirely, so CompleteCraft is
        // the only code that produces the brush.
        WaterproofBrushPlugin.Instance.CompleteCraft(__instance, player, ___m_craftRecipe, ___m_craftUpgradeItem, ___m_multiCrafting, ___m_multiCraftAmount);
        return false;
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
static class BrushControlsPatch
{
    static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        // Only the local player is affected. EnsureBrushSession runs before the held-item check,
        // so the session is evaluated every frame even when the brush is not in hand.
        if (!WaterproofBrushPlugin.Ready || __instance != Player.m_localPlayer) return;
        var brush = WaterproofBrushPlugin.Instance; brush.EnsureBrushSession();
        if (!WaterproofBrushPlugin.IsBrush(__instance.RightItem)) return;
        // While the brush camera owns input, every movement intent is cleared so the body stays
        // put under the free camera.
        if (brush.CameraOwnsControls)
        {
            movedir = Vector3.zero; jump = crouch = run = autoRun = dodge = false;
            __instance.m_autoRun = false; __instance.StopMovement(); // Keep Valheim's stationary idle blend.
        }
        // The attack press is read before the flags are cleared, so it reaches UseBrush, whose
        // 0.25-second unscaled-time gate limits repeats. Clearing every combat flag afterwards
        // stops the tool from swinging, blocking or using its secondary attack.
        if (attack) brush.UseBrush(__instance);
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
    }
}
[HarmonyPatch(typeof(Player), "PlayerAttackInput")]
static class BrushNoAttackPatch
{
    /// <summary>
    /// Returning false skips vanilla attack input for as long as the brush is in the right hand.
    /// When the plugin is not ready, vanilla always runs.
    /// </summary>
    static bool Prefix(Player __instance) => !WaterproofBrushPlugin.Ready || !WaterproofBrushPlugin.IsBrush(__instance.RightItem);
}
[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
static class BrushWeatherVisualPatch
{
    static void Postfix(WearNTear __instance)
    {
        // Re-syncing after every wear update lets a coating set by another client show its tint
        // without a reload.
        if (WaterproofBrushPlugin.Ready && WaterproofBrushPlugin.Instance) WaterproofBrushPlugin.Instance.SyncVisual(__instance);
    }
}
[HarmonyPatch(typeof(WearNTear), "Start")]
static class BrushPieceStartPatch
{
    static void Postfix(WearNTear __instance)
    {
        if (WaterproofBrushPlugin.Ready) WaterproofBrushPlugin.Instance.SyncVisual(__instance);
    }
}
[HarmonyPatch(typeof(WearNTear), "OnDestroy")]
static class BrushPieceDestroyPatch
{
    static void Prefix(WearNTear __instance)
    {
        // Not gated on Ready, so destroyed pieces leave the tint and highlight sets even while the
        // plugin is not ready, and the sets never keep dead entries.
        if (WaterproofBrushPlugin.Instance) WaterproofBrushPlugin.Instance.Forget(__instance);
    }
}
[HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
static class BrushHolsterPatch
{
    static void Postfix(VisEquipment __instance, int hash, GameObject __result)
    {
        // Both the current and the legacy hash are matched, so brushes saved under either hash
        // holster the same way.
        if (__result && (hash == StringExtensionMethods.GetStableHashCode(WaterproofBrushPlugin.BrushPrefabName) || hash == WaterproofBrushPlugin.LegacyBrushHash))
        {
            // Stand the vanilla flat mesh blade-first.
            var owner = __instance.transform;
            // The item keeps the owner's forward direction, but its local up axis is aimed
            // opposite the owner's up. This flips it so the bristles, which are built along +Y,
            // hang downward on the back.
            __result.transform.rotation = Quaternion.LookRotation(owner.forward, -owner.up);
        }
    }
}
// Tick the brush camera before Player.Update lets SetControls consume this frame's input.
[HarmonyPatch(typeof(Player), "Update")]
static class WaterproofCameraEarlyInputPatch
{
    static void Prefix(Player __instance)
    {
        if (WaterproofBrushPlugin.Ready && __instance == Player.m_localPlayer)
            WaterproofBrushPlugin.Instance.TickBrushCamera();
    }
}

// Apply only after Valheim's GameCamera and Build Camera have posed this exact frame.
[HarmonyPatch(typeof(GameCamera), "LateUpdate")]
static class WaterproofCameraFinalPosePatch
{
    /// <summary>
    /// HarmonyAfter puts this postfix after the one registered under the given Harmony id, so the
    /// brush pose is the last camera write of the frame.
    /// </summary>
    [HarmonyAfter("valheim.buildcamera")]
    static void Postfix()
    {
        var brush = WaterproofBrushPlugin.Instance;
        // Short-circuit order matters: EnsureBrushSession is evaluated first, and the pose is
        // applied only when the session holds and the camera is active.
        if (brush && brush.EnsureBrushSession() && brush.WaterproofCameraActive)
            brush.ApplyWaterproofCameraPose();
    }
}

// Prevent the body look write while the brush camera owns this frame.
[HarmonyPatch(typeof(Player), "SetMouseLook")]
static class WaterproofCameraBodyLookPatch
{
    static bool Prefix(Player __instance)
        => !WaterproofBrushPlugin.Ready || __instance != Player.m_localPlayer || !WaterproofBrushPlugin.Instance.CameraOwnsControls;
}

// Block guardian power activation while the brush camera owns controls.
[HarmonyPatch(typeof(Player), "StartGuardianPower")]
static class WaterproofCameraGuardianPatch
{
    static bool Prefix(Player __instance)
        => !WaterproofBrushPlugin.Ready || __instance != Player.m_localPlayer || !WaterproofBrushPlugin.Instance.CameraOwnsControls;
}

/// <summary>
/// Installs the rain-wear transpiler under its own Harmony id, separate from the attribute patches,
/// so it can be verified and removed independently.
/// </summary>
static class BrushWeatherProtection
{
    internal const string HarmonyId = "valheim.waterproofbrush.weather";
    static Harmony _harmony;
    internal static bool Installed { get; private set; }

    internal static void Install()
    {
        // Only the exact UpdateWear(float) overload is accepted. If it is absent, Install throws
        // instead of leaving the protection silently inactive.
        var target = typeof(WearNTear).GetMethod("UpdateWear", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float) }, null);
        if (target == null) throw new MissingMethodException("WearNTear.UpdateWear(float)");
        _harmony = new Harmony(HarmonyId);
        try
        {
            _harmony.Patch(target, null, null, new HarmonyMethod(typeof(BrushWeatherProtection), nameof(Transpiler)), null);
            // The patch info is read back after patching, and a missing transpiler owned by this
            // id is treated as a failure.
            var applied = Harmony.GetPatchInfo(target);
            if (applied?.Transpilers.Any(p => p.owner == HarmonyId) != true)
                throw new InvalidOperationException("Saved-coating weather patch was not installed");
            Installed = true;
        }
        catch
        {
            // On any failure, everything under this id is unpatched and the state is reset before
            // the exception is rethrown, so no half-installed patch remains.
            _harmony.UnpatchAll(HarmonyId);
            _harmony = null;
            Installed = false;
            throw;
        }
    }

    internal static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
        Installed = false;
    }

    /// <summary>
    /// Returns true only for a wood piece that has a valid network view and whose ZDO carries the
    /// waterproof bool. Any missing component yields false, so rain wear proceeds as normal.
    /// </summary>
    internal static bool IsCoated(WearNTear wear)
    {
        if (!wear || !WaterproofBrushPlugin.IsWood(wear)) return false;
        var view = wear.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        return zdo != null && zdo.GetBool(WaterproofBrushPlugin.WaterproofHash, false);
    }

    // Skip vanilla's rain wear for coated pieces.
    internal static bool AllowWeatherWear(WearNTear wear) => wear.m_noRoofWear && !IsCoated(wear);

    /// <summary>
    /// Each `ldfld m_noRoofWear` pops a WearNTear reference and pushes a bool. `call
    /// AllowWeatherWear(WearNTear)` pops the same reference and pushes a bool, so swapping one for
    /// the other leaves the stack shape unchanged. An uncoated piece with m_noRoofWear true still
    /// yields true, and a coated one yields false.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        var instructions = source.Select(i => new CodeInstruction(i)).ToList();
        var noRoof = typeof(WearNTear).GetField("m_noRoofWear");
        var gate = typeof(BrushWeatherProtection).GetMethod(nameof(AllowWeatherWear), BindingFlags.Static | BindingFlags.NonPublic);
        var loads = instructions.Where(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, noRoof)).ToArray();
        // Exactly two loads are required. Any other count throws, and Install then unpatches and
        // reports failure instead of rewriting an unknown method body.
        if (noRoof == null || gate == null || loads.Length != 2)
            throw new InvalidOperationException("Unsupported WearNTear weather layout: expected 2 rain-wear checks, found " + loads.Length);
        foreach (var load in loads)
        {
            load.opcode = OpCodes.Call;
            load.operand = gate;
        }
        return instructions;
    }
}
/// <summary>
/// Server-only bookkeeping. Pending and Queued together form a first-in, first-out queue of ZDO ids
/// in which each id appears once. Retiring holds originals that are being destroyed, so data
/// received for them is ignored. ReportedFailures limits refresh-failure logging to one message per
/// id.
/// </summary>
static class BrushServerProtection
{
    internal const string HarmonyId = "valheim.waterproofbrush.serverweather";
    /// <summary>
    /// These three keys are written onto a coated ZDO: a general fields flag, a WearNTear fields
    /// flag and the WearNTear.m_noRoofWear field itself, which is set to false. They let the game's
    /// own per-object field loading turn rain wear off for the piece.
    /// </summary>
    internal const string FieldsKey = "HasFields";
    internal const string WearFieldsKey = "HasFieldsWearNTear";
    internal const string RainFieldKey = "WearNTear.m_noRoofWear";
    static readonly Queue<ZDOID> Pending = new Queue<ZDOID>();
    static readonly HashSet<ZDOID> Queued = new HashSet<ZDOID>(), Retiring = new HashSet<ZDOID>(), ReportedFailures = new HashSet<ZDOID>();
    static Harmony _harmony;
    static ZDOMan _world;
    /// <summary>
    /// Set while a copy is being deserialized so that the receive hooks ignore the recreated
    /// object.
    /// </summary>
    static bool _recreating;
    static Action<string> _log;
    static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    internal static void Install(Action<string> log)
    {
        _log = log;
        _harmony = new Harmony(HarmonyId);
        try
        {
            // The field keys only take effect through ZNetView.LoadFields, so its absence aborts
            // the install. Any failure uninstalls and rethrows.
            if (typeof(ZNetView).GetMethod("LoadFields", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
                throw new MissingMethodException("ZNetView.LoadFields");
            Patch(typeof(ZDO), "Deserialize", nameof(BeforeReceive), nameof(AfterReceive));
            Patch(typeof(ZDOMan), "Update", nameof(BeforeWorldUpdate), null);
            Patch(typeof(ZDOMan), "ResetBeforeLoad", null, nameof(Reset));
            Patch(typeof(ZDOMan), "ShutDown", null, nameof(Reset));
            Patch(typeof(ZDOMan), "HandleDestroyedZDO", null, nameof(AfterDestroyed));
        }
        catch { Uninstall(); throw; }
    }

    /// <summary>
    /// Patches one method and then confirms through the patch info that this id owns a patch on it.
    /// Otherwise it throws.
    /// </summary>
    static void Patch(Type type, string name, string prefix, string postfix)
    {
        var target = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (target == null) throw new MissingMethodException(type.Name, name);
        _harmony.Patch(target, prefix == null ? null : new HarmonyMethod(typeof(BrushServerProtection), prefix), postfix == null ? null : new HarmonyMethod(typeof(BrushServerProtection), postfix));
        var info = Harmony.GetPatchInfo(target);
        if (info == null || !info.Owners.Contains(HarmonyId)) throw new InvalidOperationException("Server weather patch missing: " + name);
    }
    internal static void Uninstall() { _harmony?.UnpatchAll(HarmonyId); _harmony = null; Reset(); }
    /// <summary>
    /// Clearing _world makes the next server update rescan every object for saved coatings.
    /// </summary>
    internal static void Reset() { _world = null; Pending.Clear(); Queued.Clear(); Retiring.Clear(); ReportedFailures.Clear(); _recreating = false; }

    /// <summary>
    /// Returns true only when it changed the ZDO. A coated ZDO that already has both flags true and
    /// the rain field false is left alone and returns false. A coated ZDO missing the WearNTear
    /// flag gets all three keys and returns true. An uncoated or null ZDO always returns false.
    /// </summary>
    internal static bool ApplyNative(ZDO data)
    {
        if (data == null || !data.GetBool(WaterproofBrushPlugin.WaterproofHash, false)) return false;
        if (data.GetBool(FieldsKey, false) && data.GetBool(WearFieldsKey, false) && !data.GetBool(RainFieldKey, true)) return false;
        data.Set(FieldsKey, true); data.Set(WearFieldsKey, true); data.Set(RainFieldKey, false); return true;
    }
    internal static void CoatingChanged(ZDO data)
    {
        if (!IsServer || data == null || Retiring.Contains(data.m_uid)) return;
        // Queued.Add returns false for an id that is already waiting, so repeated changes enqueue
        // it only once.
        if (ApplyNative(data) && Queued.Add(data.m_uid)) Pending.Enqueue(data.m_uid);
    }
    /// <summary>
    /// The prefix records whether the object was coated before the incoming data overwrote it.
    /// </summary>
    internal static void BeforeReceive(ZDO __instance, out bool __state)
        => __state = IsServer && !_recreating && __instance.GetBool(WaterproofBrushPlugin.WaterproofHash, false);
    internal static void AfterReceive(ZDO __instance, bool __state)
    {
        if (!IsServer || _recreating || Retiring.Contains(__instance.m_uid)) return;
        // If received data cleared the flag on a coated object, the server writes it back, so an
        // update from a client never removes a coating on the server.
        if (__state && !__instance.GetBool(WaterproofBrushPlugin.WaterproofHash, false)) __instance.Set(WaterproofBrushPlugin.WaterproofHash, true);
        CoatingChanged(__instance);
    }
    /// <summary>
    /// Harmony injects ZDOMan's private object table and destroy list through the triple-underscore
    /// parameters.
    /// </summary>
    internal static void BeforeWorldUpdate(ZDOMan __instance, Dictionary<ZDOID, ZDO> ___m_objectsByID, List<ZDOID> ___m_destroySendList)
    {
        if (!IsServer) return;
        // The first update seen for each ZDOMan instance migrates every loaded object once before
        // any queued work runs.
        if (!ReferenceEquals(_world, __instance))
        {
            int migrated = 0;
            foreach (var z in ___m_objectsByID.Values) if (ApplyNative(z)) migrated++;
            _world = __instance; _log?.Invoke("[serverweather.world] Ready for vanilla clients; upgraded saved coatings=" + migrated);
        }
        // At most 32 refreshes run per update. For example, 70 pending ids take three updates: 32,
        // 32 and then 6.
        int work = Math.Min(32, Pending.Count);
        for (int i = 0; i < work; i++)
        {
            var id = Pending.Dequeue(); Queued.Remove(id);
            var z = __instance.GetZDO(id);
            // An id is dropped if its object is gone, invalid, retiring, already queued for
            // destruction or no longer coated.
            if (z == null || !z.IsValid() || Retiring.Contains(id) || ___m_destroySendList.Contains(id) || !z.GetBool(WaterproofBrushPlugin.WaterproofHash, false)) continue;
            try { Refresh(__instance, z); }
            catch (Exception e) { if (Queued.Add(id)) Pending.Enqueue(id); if (ReportedFailures.Add(id)) _log?.Invoke("[serverweather.refresh.failed] Will retry " + id + ": " + e); }
        }
    }
    /// <summary>
    /// Serializes the original, builds a new ZDO at the same position with the same prefab, loads
    /// the data into it and copies the owner. _recreating keeps the receive hooks off during that
    /// load. If building the copy fails, the copy is taken over locally and destroyed, and the
    /// error is rethrown.
    /// </summary>
    static void Refresh(ZDOMan world, ZDO original)
    {
        var package = new ZPackage(); original.Serialize(package); package.Size(); package.SetPos(0);
        ZDO copy = null; _recreating = true;
        try
        {
            copy = world.CreateNewZDO(original.GetPosition(), original.GetPrefab());
            copy.Deserialize(package);
            copy.SetOwner(original.GetOwner());
        }
        catch { if (copy != null) { copy.SetOwner(ZDOMan.GetSessionID()); world.DestroyZDO(copy); } throw; }
        finally { _recreating = false; }
        // The original is marked as retiring before it is destroyed, so late data for its id is
        // ignored until AfterDestroyed removes it.
        Retiring.Add(original.m_uid);
        // Take local ownership so the original can be destroyed.
        original.SetOwner(ZDOMan.GetSessionID());
        world.DestroyZDO(original);
        // Force-sending pushes the replacement to clients now, without waiting for the normal send
        // cycle.
        world.ForceSendZDO(copy.m_uid);
        _log?.Invoke("[serverweather.protected] " + original.m_uid + " -> " + copy.m_uid + "; vanilla rain protection enabled");
    }
    /// <summary>
    /// Harmony's `__0` binds the first argument of HandleDestroyedZDO, which is the id being
    /// destroyed.
    /// </summary>
    internal static void AfterDestroyed(ZDOID __0) { Retiring.Remove(__0); ReportedFailures.Remove(__0); }
}
// Keep the vanilla build HUD unless the brush is selected; then show brush feedback instead.
[HarmonyPatch(typeof(Hud), "UpdateBuild")]
static class BrushHudPatch
{
    /// <summary>
    /// When the brush is not selected, hover state is cleared and vanilla runs. Otherwise the brush
    /// HUD replaces the vanilla build HUD for that frame.
    /// </summary>
    static bool Prefix(Hud __instance, Player player)
    {
        if (!WaterproofBrushPlugin.BrushSelected(player)) { if (WaterproofBrushPlugin.Instance) WaterproofBrushPlugin.Instance.ClearHover(); return true; }
        WaterproofBrushPlugin.Instance.UpdateBrushHud(__instance, player); return false;
    }
}

[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
static class BrushCrosshairPatch
{
    /// <summary>
    /// As a postfix, this overwrites the hover text and crosshair colour after vanilla has set
    /// them.
    /// </summary>
    static void Postfix(Hud __instance, Player player)
    {
        if (WaterproofBrushPlugin.BrushSelected(player)) WaterproofBrushPlugin.Instance.UpdateBrushCrosshair(__instance, player);
    }
}

// Follow Valheim's own highlight lifecycle for the hovered piece.
[HarmonyPatch(typeof(WearNTear), "Highlight")]
static class BrushHighlightPatch
{
    static void Postfix(WearNTear __instance)
    {
        // Protected pieces are recorded as highlighted, so the tint logic stops writing colour
        // while the game's highlight is showing.
        if (WaterproofBrushPlugin.Ready) WaterproofBrushPlugin.Instance.HighlightStarted(__instance);
    }
}

[HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
static class BrushHighlightResetPatch
{
    static void Postfix(WearNTear __instance)
    {
        // When the highlight ends, HighlightEnded writes the coating tint back onto protected
        // pieces.
        if (WaterproofBrushPlugin.Ready) WaterproofBrushPlugin.Instance.HighlightEnded(__instance);
    }
}
namespace WaterproofBrushLogic
{
    static class Transactions
    {
        /// <summary>
        /// Amount must be between 1 and 100, or the method throws. A shortage of free slots returns
        /// FullInventory before anything is added: for example, 3 brushes with 2 free slots. Any
        /// add that fails rolls the inventory back to its captured state, and a failed rollback
        /// throws both exceptions together.
        /// </summary>
        internal static Outcome Craft(IBrushInventory inventory, int amount, bool free, out Exception error)
        {
            error = null;
            if (amount < 1 || amount > 100) throw new ArgumentOutOfRangeException(nameof(amount));
            if (inventory.FreeSlots < amount) return Outcome.FullInventory;
            var before = inventory.Capture();
            try
            {
                for (int i = 0; i < amount; i++)
                    if (!inventory.AddBrush()) throw new InvalidOperationException("Inventory rejected brush " + (i + 1));
                return Outcome.Success;
            }
            catch (Exception e)
            {
                try { inventory.Restore(before); }
                catch (Exception rollback) { throw new AggregateException("Craft rollback failed", e, rollback); }
                error = e; return Outcome.Failed;
            }
        }

        /// <summary>
        /// Without resin this delegates to the plain overload. With resin it checks protection,
        /// ownership and a resin count of at least one before spending anything.
        /// </summary>
        internal static Outcome Coat(ICoating coating, IBrushInventory inventory, bool useResin, out Exception error)
        {
            if (!useResin) return Coat(coating, out error);
            error = null;
            if (coating.Protected) return Outcome.AlreadyProtected;
            if (!coating.CanWrite) return Outcome.NotOwner;
            int before = inventory.Count("Resin");
            if (before < 1) return Outcome.MissingResource;
            var snapshot = inventory.Capture();
            Outcome coated;
            try
            {
                inventory.Spend("Resin", 1);
                // The spend is verified by recount. If there were 5 resin, exactly 4 must remain.
                if (inventory.Count("Resin") != before - 1)
                    throw new InvalidOperationException("Resin consumption could not be verified");
                coated = Coat(coating, out error);
                // Only Success keeps the spent resin. Any other outcome, or an exception, restores
                // the snapshot.
                if (coated == Outcome.Success) return coated;
            }
            catch (Exception e)
            {
                error = e;
                coated = Outcome.Failed;
            }
            try { inventory.Restore(snapshot); }
            catch (Exception rollback) { throw new AggregateException("Resin rollback failed", error ?? new InvalidOperationException(coated.ToString()), rollback); }
            return coated;
        }

        internal static Outcome Coat(ICoating coating, out Exception error)
        {
            error = null;
            if (coating.Protected) return Outcome.AlreadyProtected;
            if (!coating.CanWrite) return Outcome.NotOwner;
            // wroteTrue is set before the assignment, so a setter that throws still triggers the
            // rollback clear.
            bool wroteTrue = false;
            try
            {
                // Ownership is checked again inside the try, so a change since the first check
                // becomes a Failed outcome and not a write.
                if (!coating.CanWrite) throw new InvalidOperationException("Piece ownership changed");
                wroteTrue = true; coating.Protected = true;
                // The flag is read back after writing, so a value that did not stick counts as a
                // failure.
                if (!coating.Protected) throw new InvalidOperationException("The piece did not retain its protected flag");
                return Outcome.Success;
            }
            catch (Exception e)
            {
                try
                {
                    if (wroteTrue) { coating.Protected = false; if (coating.Protected) throw new InvalidOperationException("Could not clear coating during rollback"); }
                }
                catch (Exception rollback) { throw new AggregateException("Coating rollback failed", e, rollback); }
                error = e; return Outcome.Failed;
            }
        }
    }

    /// <summary>
    /// Binds to the chest companion plugin's transaction API through reflection. The constructor
    /// checks every field type and method signature and throws on any mismatch, so an incompatible
    /// companion fails at construction instead of halfway through a coating.
    /// </summary>
    sealed class ChestResinCompatibility
    {
        const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        const BindingFlags Member = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly PropertyInfo running;
        readonly FieldInfo current;
        readonly FieldInfo cache;
        readonly FieldInfo chests;
        readonly FieldInfo pending;
        readonly FieldInfo committed;
        readonly ConstructorInfo transaction;
        readonly ConstructorInfo resourceKey;
        readonly MethodInfo poll;
        readonly MethodInfo count;
        readonly MethodInfo plan;
        readonly MethodInfo acquire;
        readonly MethodInfo remove;
        readonly MethodInfo prepare;
        readonly MethodInfo commit;
        readonly MethodInfo finish;

        internal ChestResinCompatibility(Type plugin, Type player, Type recipe, Type inventory)
        {
            var owner = plugin.Assembly;
            var txType = owner.GetType("EasyCraftAndBuildFromOwnChests.CraftTransaction", true);
            var keyType = owner.GetType("EasyCraftAndBuildFromOwnChests.ResourceKey", true);
            var chestType = owner.GetType("EasyCraftAndBuildFromOwnChests.Chest", true);
            running = plugin.GetProperty("Running", Static);
            if (running == null || running.PropertyType != typeof(bool)) throw new MissingMemberException("Easy Craft Running");
            current = Field(plugin, "Current", txType, Static);
            cache = plugin.GetField("Cache", Static);
            if (cache == null) throw new MissingFieldException("Easy Craft Cache");
            chests = cache.FieldType.GetField("Chests", Member);
            if (chests == null || !typeof(IEnumerable).IsAssignableFrom(chests.FieldType))
                throw new MissingFieldException("Easy Craft Chests");
            pending = Field(chestType, "Pending", typeof(bool), Member);
            committed = Field(txType, "Committed", typeof(bool), Member);
            transaction = Constructor(txType, player, recipe);
            resourceKey = Constructor(keyType, typeof(string), typeof(int), typeof(bool));
            poll = Method(cache.FieldType, "Poll", Member, typeof(void), typeof(bool));
            count = Method(cache.FieldType, "Count", Member, typeof(int), typeof(string), typeof(int), typeof(bool));
            plan = Method(txType, "Plan", Member, typeof(void), keyType, typeof(int));
            acquire = Method(txType, "Acquire", Member, typeof(void));
            remove = Method(txType, "Remove", Member, typeof(void), inventory, typeof(string), typeof(int), typeof(int), typeof(bool));
            prepare = Method(txType, "PrepareCommit", Member, typeof(void));
            commit = Method(txType, "Commit", Member, typeof(void));
            finish = Method(plugin, "Finish", Static, typeof(Exception), typeof(Exception), typeof(bool));
        }

        static FieldInfo Field(Type type, string name, Type expected, BindingFlags flags)
        {
            var result = type.GetField(name, flags);
            if (result == null || result.FieldType != expected) throw new MissingFieldException(type.FullName, name);
            return result;
        }

        static ConstructorInfo Constructor(Type type, params Type[] args)
            => type.GetConstructor(Member, null, args, null) ?? throw new MissingMethodException(type.FullName, ".ctor");

        static MethodInfo Method(Type type, string name, BindingFlags flags, Type result, params Type[] args)
        {
            var method = type.GetMethod(name, flags, null, args, null);
            if (method == null || method.ReturnType != result)
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        /// <summary>
        /// Unwraps TargetInvocationException so that callers' catch filters, such as
        /// InvalidOperationException when chests are waiting, see the real exception.
        /// </summary>
        static object Call(MethodInfo method, object target, params object[] args)
        {
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        internal bool Available => (bool)running.GetValue(null, null);

        /// <summary>
        /// True if any chest in the companion's cache still has its Pending flag set.
        /// </summary>
        bool Waiting(object source)
        {
            foreach (var chest in (IEnumerable)chests.GetValue(source))
                if ((bool)pending.GetValue(chest)) return true;
            return false;
        }

        internal Outcome Coat(object player, object inventory, string resinName, ICoating coating, out Exception error)
        {
            error = null;
            if (coating.Protected) return Outcome.AlreadyProtected;
            if (!coating.CanWrite) return Outcome.NotOwner;
            if (!Available) return Outcome.MissingResource;
            // If another transaction is already current, the method returns ResourceBusy without
            // touching it.
            if (current.GetValue(null) != null) return Outcome.ResourceBusy;

            object tx = null; bool owns = false, operationStarted = false, committedByCompanion = false;
            try
            {
                object source = cache.GetValue(null);
                Call(poll, source, true);
                // With no resin counted, the result is Synchronizing while any chest is still
                // pending, and MissingResource otherwise.
                if ((int)Call(count, source, resinName, -1, true) < 1)
                    return Waiting(source) ? Outcome.Synchronizing : Outcome.MissingResource;

                tx = transaction.Invoke(new[] { player, null });
                var key = resourceKey.Invoke(new object[] { resinName, -1, true });
                try { Call(plan, tx, key, 1); }
                catch (InvalidOperationException) when (Waiting(source)) { return Outcome.Synchronizing; }
                // owns is set only after this transaction becomes Current. From then on, the
                // finally block always calls Finish.
                current.SetValue(null, tx); owns = true;
                Call(acquire, tx);
                Call(remove, tx, inventory, resinName, 1, -1, true);
                Call(prepare, tx);
                // operationStarted marks that resin removal and commit preparation have both
                // happened.
                operationStarted = true;
                var result = Transactions.Coat(coating, out error);
                if (result != Outcome.Success) return result;
                // This is set before Commit, so an exception thrown by Commit is still treated as
                // a possible commit.
                committedByCompanion = true;
                Call(commit, tx);
                return Outcome.Success;
            }
            catch (Exception e)
            {
                error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                // After a failure that came later than preparation, the outcome counts as unknown
                // if a commit was attempted, the piece now reads as protected, ownership was lost,
                // or reading those values throws. The transaction's Committed field is then set
                // before Finish runs.
                if (owns && operationStarted)
                {
                    bool unknown = committedByCompanion;
                    try { unknown |= coating.Protected || !coating.CanWrite; }
                    catch { unknown = true; }
                    if (unknown) committed.SetValue(tx, true);
                }
                return Outcome.Failed;
            }
            finally { if (owns) Call(finish, null, error, true); }
        }
    }
}
