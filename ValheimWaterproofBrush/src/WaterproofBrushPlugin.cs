/*
 * Sets up the brush mod at start-up. The coating protections go in first. Then private game
 * members are found by reflection and the Harmony patches are installed: only the item-database
 * and prefab-scene hooks on a dedicated server, and every patch class in the assembly on a client.
 * Ready is set only after each declared patch is confirmed to belong to this plug-in. Update then
 * runs a half-second maintenance pass that registers the brush, reruns an inventory save/load
 * self-test for each new ObjectDB, and teaches the recipe at a workbench. CompleteCraft refuses to
 * craft until that self-test has passed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed partial class WaterproofBrushPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "valheim.waterproofbrush";
    public const string PluginName = "Waterproofing Brush";
    public const string PluginVersion = "1.0.25";
    internal const string BrushPrefabName = "WaterproofingBrush";
    // Legacy hash alias that keeps pointing at the same prefab so old
    // inventory/network references keep resolving.
    internal const int LegacyBrushHash = -673997157;
    internal const int WaterproofHash = -166505142;

    internal static WaterproofBrushPlugin Instance;
    internal static GameObject BrushPrefab;
    internal static Recipe BrushRecipe;
    /// <summary>
    /// True only after Awake has installed and verified the patches. Update and CompleteCraft do
    /// nothing while it is false, and a failed start-up or OnDestroy sets it back to false.
    /// </summary>
    internal static bool Ready;

    private Harmony _harmony;
    /// <summary>
    /// Uses unscaled time, so pausing or a changed time scale does not stall the maintenance pass.
    /// </summary>
    private float _nextMaintenance;
    private float _nextUse;
    /// <summary>
    /// Recipe last seen selected in the crafting panel. A change to a brush recipe triggers one
    /// status dump, not one per frame.
    /// </summary>
    private Recipe _lastSelected;
    /// <summary>
    /// ObjectDB the self-test last ran against. When ObjectDB.instance is a different object, the
    /// test runs again.
    /// </summary>
    private ObjectDB _selfTestDb;
    private bool _selfTestPassed;
    private ConfigEntry<KeyboardShortcut> _diagnosticKey;
    private ConfigEntry<bool> _useResin;
    /// <summary>
    /// Created only on clients; on a dedicated server it stays null.
    /// </summary>
    private WaterproofBrushLogic.CraftCompatibility _craftCompatibility;
    /// <summary>
    /// Frame of the last CompleteCraft call. Only the first call in a frame does anything.
    /// </summary>
    private int _lastCraftFrame = -1;
    /// <summary>
    /// Holds keys of the form context:exception type:message. An identical error is logged once for
    /// the lifetime of the plug-in.
    /// </summary>
    private readonly HashSet<string> _reportedErrors = new HashSet<string>();

    /// <summary>
    /// m_selectedRecipe holds a selection value. Its Recipe and ItemData properties are read
    /// through the two PropertyInfos below.
    /// </summary>
    internal static FieldInfo SelectedRecipeField;
    internal static PropertyInfo SelectedRecipeProperty;
    internal static PropertyInfo SelectedItemProperty;
    internal static MethodInfo NativeCraftComplete;
    internal static MethodInfo RefreshPanel;
    internal static MethodInfo NotifyInventory;
    private static MethodInfo AddKnownRecipe;
    private static FieldInfo DbByHash;
    private static FieldInfo DbByData;
    private static FieldInfo SceneByHash;
    private static FieldInfo RemoveRayMask;
    private static FieldInfo SnappingIcon;
    internal static bool Headless => Application.isBatchMode;

    private void Awake()
    {
        Instance = this;
        // Bound before anything that can fail, so the entry reaches the config file even when
        // start-up aborts.
        _useResin = Config.Bind("General", "UseResin", false,
            "Consume 1 Resin per newly waterproofed piece: player inventory first, then eligible chests within 200m when Easy Craft & Build from own chests is installed and enabled. False keeps coating free. Set on each brush user client; this setting is not server-synchronized.");
        // The protections have their own try. If they fail, Awake returns before any patching and
        // Ready stays false.
        try
        {
            BrushServerProtection.Install(message => Logger.LogInfo(message));
            BrushWeatherProtection.Install();
            Logger.LogInfo("[weather.ready] Native server/vanilla-client coating protection installed; runtime=" + (Headless ? "dedicated server" : "client") + ". Server installation protects coated pieces for unmodded clients.");
        }
        catch (Exception ex)
        {
            Logger.LogError("[weather.failed] Protection could not be installed; brush disabled. " + ex);
            return;
        }
        try
        {
            // A missing field throws here. The outer catch then disables the tools, and _harmony
            // is still null because it has not been created yet.
            ResolveRegistrationApis();
            _harmony = new Harmony(PluginGuid);
            // Dedicated servers register the tool prefab without resolving
            // client UI/camera/audio fields.
            if (Headless)
            {
                // Only these three postfixes are applied on a server. VerifyPatches therefore
                // checks only the patch classes that target ObjectDB or ZNetScene there.
                _harmony.Patch(Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(BrushDbAwakePatch), nameof(BrushDbAwakePatch.Postfix)));
                _harmony.Patch(Method(typeof(ObjectDB), "CopyOtherDB", typeof(ObjectDB)), postfix: new HarmonyMethod(typeof(BrushDbCopyPatch), nameof(BrushDbCopyPatch.Postfix)));
                _harmony.Patch(Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(BrushScenePatch), nameof(BrushScenePatch.Postfix)));
            }
            else
            {
                _diagnosticKey = Config.Bind("Diagnostics", "DumpStatus", new KeyboardShortcut(KeyCode.F10),
                    "Write brush registration, selected recipe, UI state and patch owners to BepInEx/LogOutput.log.");
                BindFeedbackConfig();
                BindCameraConfig();
                BrushCameraCompatibility.StickInput.Initialize(
                    typeof(ZInput),
                    message => Logger.LogWarning(message));
                ResolveApis();
                Assembly game = typeof(PlayerProfile).Assembly;
                _craftCompatibility = new WaterproofBrushLogic.CraftCompatibility(
                    typeof(ItemDrop.ItemData),
                    typeof(PlayerProfile),
                    game.GetType("PlayerStatType"),
                    game.GetType("ZDOVars"),
                    ReportOnce);
                Logger.LogInfo("[compat.craft] " + _craftCompatibility.Description);
                // Applies every [HarmonyPatch] class in this assembly, including the client UI
                // patches that the server branch leaves out.
                _harmony.PatchAll(typeof(WaterproofBrushPlugin).Assembly);
            }
            // Throws if a declared patch is not owned by PluginGuid. The catch below then removes
            // all of this plug-in's patches and leaves Ready false.
            VerifyPatches();
            Ready = true;
            Logger.LogInfo("[startup.ok] " + PluginName + " " + PluginVersion + "; game=" + Application.version + "; unity=" + Application.unityVersion + "; plugin=" + Info.Location);
        }
        catch (Exception ex)
        {
            Ready = false;
            // UnpatchAll with this ID removes only this plug-in's patches. The protections from
            // the first try stay in place.
            if (_harmony != null) _harmony.UnpatchAll(PluginGuid);
            Logger.LogError("[startup.failed] Brush tools disabled; saved-coating weather protection remains active. " + ex);
        }
    }

    private static void ResolveRegistrationApis()
    {
        DbByHash = Field(typeof(ObjectDB), "m_itemByHash");
        DbByData = Field(typeof(ObjectDB), "m_itemByData");
        SceneByHash = Field(typeof(ZNetScene), "m_namedPrefabs");
    }

    private static FieldInfo Field(Type type, string name)
    {
        // Turns a renamed or removed game member into an exception at start-up rather than a null
        // reference later.
        return AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
    }

    private static MethodInfo Method(Type type, string name, params Type[] arguments)
    {
        return AccessTools.Method(type, name, arguments) ?? throw new MissingMethodException(type.FullName, name);
    }

    private static void ResolveApis()
    {
        SelectedRecipeField = Field(typeof(InventoryGui), "m_selectedRecipe");
        // The selection type comes from the field's declared type, so the properties are looked up
        // on whatever type the game stores there.
        Type selection = SelectedRecipeField.FieldType;
        SelectedRecipeProperty = selection.GetProperty("Recipe") ?? throw new MissingMemberException(selection.FullName, "Recipe");
        SelectedItemProperty = selection.GetProperty("ItemData") ?? throw new MissingMemberException(selection.FullName, "ItemData");
        NativeCraftComplete = Method(typeof(InventoryGui), "DoCrafting", typeof(Player));
        RefreshPanel = Method(typeof(InventoryGui), "UpdateCraftingPanel", typeof(bool));
        NotifyInventory = Method(typeof(Inventory), "Changed", typeof(bool), typeof(bool));
        AddKnownRecipe = Method(typeof(Player), "AddKnownRecipe", typeof(Recipe));
        RemoveRayMask = Field(typeof(Player), "m_removeRayMask");
        SnappingIcon = Field(typeof(Hud), "m_snappingIcon");
    }

    /// <summary>
    /// Checks only the first HarmonyPatch attribute of each type in the assembly. It looks up the
    /// target method by name and asks Harmony whether PluginGuid owns a patch on it. The first
    /// failure, or finding no patch classes at all, throws.
    /// </summary>
    private void VerifyPatches()
    {
        int count = 0;
        foreach (Type type in typeof(WaterproofBrushPlugin).Assembly.GetTypes())
        {
            object[] attributes = type.GetCustomAttributes(typeof(HarmonyPatch), false);
            if (attributes.Length == 0) continue;
            HarmonyPatch attribute = (HarmonyPatch)attributes[0];
            // On a server, patch classes aimed at other game types were never applied, so they are
            // skipped rather than reported as missing.
            if (Headless && attribute.info.declaringType != typeof(ObjectDB) && attribute.info.declaringType != typeof(ZNetScene)) continue;
            MethodInfo original = AccessTools.Method(attribute.info.declaringType, attribute.info.methodName);
            // A target method that cannot be found gives null here, which leads to the same
            // exception as a missing patch.
            Patches patches = original == null ? null : Harmony.GetPatchInfo(original);
            if (patches == null || !patches.Owners.Contains(PluginGuid)) throw new InvalidOperationException("Patch not installed: " + type.Name);
            count++;
            Logger.LogInfo("[patch.ok] " + original.DeclaringType.Name + "." + original.Name);
        }
        if (count == 0) throw new InvalidOperationException("No declared patches were found.");
        Logger.LogInfo("[patches.verified] " + count);
    }

    private void Update()
    {
        if (!Ready) return;
        if (!Headless)
        {
            TickBrushCamera();
            ValheimBuildCamera.ClearBuildingView.Tick(WaterproofCameraActive, CameraModal());
            if (_diagnosticKey != null && _diagnosticKey.Value.IsDown()) DumpStatus();
        }
        // Camera and diagnostics run every frame, but the work below runs at most every 0.5 s. For
        // example, a pass at 10.2 s schedules the next one for 10.7 s.
        if (Time.unscaledTime < _nextMaintenance) return;
        _nextMaintenance = Time.unscaledTime + 0.5f;

        // Registration runs on servers too, which is why it comes before the headless return.
        SafeRegister(ObjectDB.instance);
        if (Headless) return;
        try
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // The self-test runs once per ObjectDB instance, not on every pass.
            if (player && BrushRecipe && ObjectDB.instance != _selfTestDb) RunInventorySelfTest();
            // Teaches the recipe only at a plain workbench, only if it is not already known, and
            // only when the player meets its requirements.
            if (player && BrushRecipe && AtWorkbench(player) && !player.IsRecipeKnown("Waterproof Brush") && player.HaveRequirements(BrushRecipe, true, 1, 1))
                AddKnownRecipe.Invoke(player, new object[] { BrushRecipe });
            if (gui && InventoryGui.IsVisible())
            {
                Recipe selected = Selected(gui);
                if (selected != _lastSelected)
                {
                    _lastSelected = selected;
                    if (IsBrushRecipe(selected)) DumpStatus();
                }
            }
        }
        catch (Exception ex) { ReportOnce("maintenance", ex); }
    }

    /// <summary>
    /// False for a null item or one without a drop prefab. Otherwise only the prefab's name
    /// decides.
    /// </summary>
    internal static bool IsBrush(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == BrushPrefabName;
    }

    internal static bool IsBrushRecipe(Recipe recipe)
    {
        return recipe && recipe.m_item && recipe.m_item.gameObject.name == BrushPrefabName;
    }

    internal static Recipe Selected(InventoryGui gui)
    {
        // Two reflection steps: read the selection object from the GUI, then read its Recipe
        // property. This requires ResolveApis to have run.
        return (Recipe)SelectedRecipeProperty.GetValue(SelectedRecipeField.GetValue(gui), null);
    }

    internal static bool AtWorkbench(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        // Only the base workbench counts. An upgrader extension whose m_name matches is rejected.
        return station && station.m_name == "$piece_workbench" && !station.m_upgrader;
    }

    /// <summary>
    /// Checks run in this order: the frame guard, brush recipe, self-test, no upgrade, workbench,
    /// then station level and usability. Only then does the craft go through
    /// WaterproofBrushLogic.Transactions. The panel is refreshed whether the craft succeeded or
    /// failed.
    /// </summary>
    internal void CompleteCraft(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData upgrade, bool multi, int batchAmount)
    {
        // The frame is recorded before the try, so even a call that throws blocks any further call
        // in the same frame.
        if (!Ready || _lastCraftFrame == Time.frameCount) return;
        _lastCraftFrame = Time.frameCount;
        try
        {
            if (!player || !IsBrushRecipe(recipe)) return;
            Logger.LogInfo("[craft.complete] recipe=" + recipe.name);
            if (ObjectDB.instance != _selfTestDb) RunInventorySelfTest();
            if (!_selfTestPassed)
            {
                Tell(player, "Brush inventory self-test failed. Please send BepInEx/LogOutput.log.");
                return;
            }
            if (upgrade != null) { Tell(player, "The Waterproof Brush has no upgrades."); return; }
            if (!AtWorkbench(player))
            {
                Tell(player, "Use a workbench to craft the Waterproof Brush.");
                return;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station.GetLevel(true) < 1 || !station.CheckUsable(player, true))
            {
                Logger.LogWarning("[craft.blocked] Workbench is not usable.");
                return;
            }

            // The batch size is clamped to 1..100 for multi-crafts. For example, 250 becomes 100
            // and 0 becomes 1. A single craft is always 1.
            int count = multi ? Math.Max(1, Math.Min(100, batchAmount)) : 1;
            // The craft costs nothing under the player's no-cost cheat or when global key 25 is
            // set in the zone system.
            bool free = player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey((GlobalKeys)25));
            GameInventory inventory = new GameInventory(player);
            // Read only so the log can show wood before and after.
            int beforeWood = inventory.Count("Wood");
            Exception error;
            WaterproofBrushLogic.Outcome outcome = WaterproofBrushLogic.Transactions.Craft(inventory, count, free, out error);
            if (outcome == WaterproofBrushLogic.Outcome.Success)
            {
                Logger.LogInfo("[craft.ok] brushes=" + count + "; wood=" + beforeWood + "->" + inventory.Count("Wood"));
                // Effect and statistics failures are reported once. They do not undo a craft that
                // has already succeeded.
                try
                {
                    station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
                    _craftCompatibility.RecordCraft(Game.instance.GetPlayerProfile(), recipe.m_item.m_itemData.m_shared.m_name, count, inventory.LastCreatedCheated);
                }
                catch (Exception ex) { ReportOnce("craft.feedback", ex); }
            }
            else
            {
                Logger.LogWarning("[craft.blocked] result=" + outcome + "; wood=" + beforeWood + "; slots=" + inventory.FreeSlots + "; amount=" + count);
                if (error != null) Logger.LogError(error);
                // A full inventory gets a message naming the slots needed. Every other failure is
                // reported as restored, and the details go to the log.
                Tell(player, outcome == WaterproofBrushLogic.Outcome.FullInventory ? "You need " + count + " empty inventory slot(s)." : "Craft failed; inventory restored. See BepInEx/LogOutput.log.");
            }
            try { RefreshPanel.Invoke(gui, new object[] { false }); }
            catch (Exception ex) { ReportOnce("ui.refresh", ex); }
        }
        catch (Exception ex) { Logger.LogError("[craft.error] " + ex); Tell(Player.m_localPlayer, "Brush crafting error. See BepInEx/LogOutput.log."); }
    }

    internal void ReportOnce(string context, Exception ex)
    {
        // HashSet.Add returns false for a key already seen, which suppresses repeats.
        if (_reportedErrors.Add(context + ":" + ex.GetType().FullName + ":" + ex.Message))
            Logger.LogError("[" + context + ".error] " + ex);
    }

    internal static void Tell(Player player, string message)
    {
        // A null or destroyed player gets no message and causes no error.
        if (player) player.Message(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// Creates a brush with the same factory the craft uses and adds it to a throwaway 2x1
    /// inventory. It saves that inventory to a ZPackage and loads it into a second one. The test
    /// passes only if the result is exactly one brush with stack 1, an icon, no build pieces and no
    /// attacks.
    /// </summary>
    private void RunInventorySelfTest()
    {
        // Recorded before running, so a failing test is not retried every pass against the same
        // ObjectDB. The result is cleared until the test succeeds.
        _selfTestDb = ObjectDB.instance;
        _selfTestPassed = false;
        // Saved here and restored in finally, so any change the test makes to this static is
        // undone whether it passes or fails.
        bool oldForceDisable = ZNetView.m_forceDisableInit;
        try
        {
            Inventory inventory = new Inventory("WaterproofBrush self-test", null, 2, 1);
            ItemDrop.ItemData test = new GameInventory(Player.m_localPlayer).CreateBrushItem();
            if (!inventory.AddItem(test) || !inventory.ContainsItem(test)) throw new InvalidOperationException("Native AddItem rejected the test brush");
            ZPackage package = new ZPackage();
            inventory.Save(package);
            Inventory restored = new Inventory("WaterproofBrush restore self-test", null, 2, 1);
            // A new package over the saved bytes is read from its start, the way a stored
            // inventory would be loaded.
            restored.Load(new ZPackage(package.GetArray()));
            var items = restored.GetAllItems();
            if (items.Count != 1 || !IsBrush(items[0]) || items[0].m_stack != 1 || items[0].m_shared.m_buildPieces != null || !items[0].GetIcon() || items[0].HavePrimaryAttack() || items[0].HaveSecondaryAttack())
                throw new InvalidOperationException("Native save/load did not restore a valid brush tool");
            _selfTestPassed = true;
            Logger.LogInfo("[selftest.ok] Craft item factory + metadata + native Inventory.AddItem + Save + Load passed in throwaway inventories; player inventory untouched.");
        }
        catch (Exception ex) { Logger.LogError("[selftest.failed] " + ex); }
        finally { ZNetView.m_forceDisableInit = oldForceDisable; }
    }

    private void DumpStatus()
    {
        try
        {
            InventoryGui gui = InventoryGui.instance;
            Recipe selected = gui ? Selected(gui) : null;
            Player player = Player.m_localPlayer;
            // Wood shows -1 when there is no local player.
            Logger.LogInfo("[status] version=" + PluginVersion + "; ready=" + Ready + "; prefab=" + (BrushPrefab != null) + "; recipe=" + (BrushRecipe != null) + "; selected=" + (selected ? selected.name : "none") + "; selectedIsBrush=" + IsBrushRecipe(selected) + "; buttonActive=" + (gui && gui.m_craftButton && gui.m_craftButton.gameObject.activeInHierarchy) + "; buttonInteractable=" + (gui && gui.m_craftButton && gui.m_craftButton.interactable) + "; nativeCraftProgress=true; inventorySelfTest=" + _selfTestPassed + "; workbench=" + (player && AtWorkbench(player)) + "; wood=" + (player ? new GameInventory(player).Count("Wood") : -1));
            Patches doCraft = Harmony.GetPatchInfo(NativeCraftComplete);
            Logger.LogInfo("[status.patches] DoCrafting owners=" + (doCraft == null ? "NONE" : string.Join(",", doCraft.Owners.ToArray())));
            if (gui && gui.m_craftButton && InventoryGui.IsVisible() && EventSystem.current)
            {
                RectTransform rect = gui.m_craftButton.transform as RectTransform;
                Canvas canvas = gui.m_craftButton.GetComponentInParent<Canvas>();
                // Overlay canvases use a null camera, which WorldToScreenPoint treats as plain
                // screen space.
                Camera eventCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                PointerEventData centre = new PointerEventData(EventSystem.current) { position = RectTransformUtility.WorldToScreenPoint(eventCamera, rect.TransformPoint(rect.rect.center)) };
                List<RaycastResult> hits = new List<RaycastResult>();
                EventSystem.current.RaycastAll(centre, hits);
                // Lists up to five raycast hits at the craft button's centre. routesToCraft is
                // false when the hit object is not under the craft button itself.
                Logger.LogInfo("[status.raycast] Craft button centre hits=" + string.Join(" | ", hits.Take(5).Select(hit => hit.gameObject.name + " (routesToCraft=" + (hit.gameObject.GetComponentInParent<Button>() == gui.m_craftButton) + ")").ToArray()));
            }
        }
        catch (Exception ex) { Logger.LogError("[status.error] " + ex); }
    }

    private void OnDestroy()
    {
        // The camera stops while Ready is still true. Patches, protections and assets are removed
        // only after Ready is cleared.
        if (!Headless) StopBrushCamera("Plugin destroyed");
        Ready = false;
        if (!Headless) ReleaseFeedback();
        ValheimBuildCamera.ClearBuildingView.Shutdown();
        if (_harmony != null) _harmony.UnpatchAll(PluginGuid);
        BrushWeatherProtection.Uninstall();
        BrushServerProtection.Uninstall();
        ReleaseAssets();
        Instance = null;
    }
}
