/*
 * Builds and manages the brush item and its coating action. The item prefab is cloned from the
 * Hammer at runtime and registered, with a free workbench recipe, in the ObjectDB and ZNetScene
 * lookup tables. UseBrush checks the target, the ward and ownership. CoatWithResin then chooses
 * between free coating, the player's own resin and chest resin. On success, UseBrush notifies
 * BrushServerProtection, tints the piece and plays a rubbing sound. _tinted and _highlighting are
 * shared so the coating colour and the game's hover highlight do not overwrite each other. The
 * nested GameInventory and GameCoating adapt game objects to the transaction interfaces.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public sealed partial class WaterproofBrushPlugin
{
    /// <summary>
    /// An inactive parent. Clones made under it have activeSelf true but stay inactive in the
    /// hierarchy, so the prefab template never runs in the world.
    /// </summary>
    private GameObject _prefabRoot;
    /// <summary>
    /// The database and scene from the last complete registration, compared by Register's early
    /// exit.
    /// </summary>
    private ObjectDB _registeredDb;
    private ZNetScene _registeredScene;
    /// <summary>
    /// Guards against re-entering Register while it is already modifying the tables.
    /// </summary>
    private bool _registering;
    private Sprite _icon;
    private WaterproofBrushLogic.ChestResinCompatibility _chestResin;
    /// <summary>
    /// Set on the first lookup, even a failed one, so the companion is resolved at most once and
    /// _chestResin may stay null.
    /// </summary>
    private bool _chestResinResolved;
    private ConfigEntry<float> _tintStrength;
    private ConfigEntry<float> _soundVolume;
    private BrushTarget _hoverTarget;
    private Hud _brushHud;
    private AudioClip _brushSound;
    private AudioMixerGroup _brushMixer;
    /// <summary>
    /// A round-robin counter over the four pooled audio sources.
    /// </summary>
    private int _nextBrushSource;
    private readonly List<Material> _materials = new List<Material>();
    private readonly HashSet<WearNTear> _tinted = new HashSet<WearNTear>();
    private readonly HashSet<WearNTear> _highlighting = new HashSet<WearNTear>();
    private readonly AudioSource[] _brushSources = new AudioSource[4];

    internal static void SafeRegister(ObjectDB db)
    {
        if (!Ready || !Instance || !db) return;
        try { Instance.Register(db); }
        catch (Exception ex) { Instance.ReportOnce("registration", ex); }
    }

    private void Register(ObjectDB db)
    {
        if (_registering) return;
        // The early exit requires everything to be in place: the same database and scene, the
        // prefab and recipe present, the prefab resolvable by name, the recipe listed and the
        // legacy hash mapped to the prefab. Anything stale triggers a full re-registration.
        if (_registeredDb == db && _registeredScene == ZNetScene.instance && BrushPrefab && BrushRecipe &&
            db.GetItemPrefab(BrushPrefabName) == BrushPrefab && db.m_recipes.Contains(BrushRecipe) &&
            ((Dictionary<int, GameObject>)DbByHash.GetValue(db)).TryGetValue(LegacyBrushHash, out GameObject legacy) && legacy == BrushPrefab) return;
        _registering = true;
        try
        {
            GameObject hammer = db.GetItemPrefab("Hammer");
            // Without a Hammer, the method returns before recording a registration, so a later
            // call tries again.
            if (!hammer) return;
            if (!BrushPrefab) CreatePrefab(hammer);

            // Register every alias needed by ZDO item lookup, serialization and
            // prefab lookup, including the legacy hash.
            int hash = BrushPrefabName.GetStableHashCode();
            var byHash = (Dictionary<int, GameObject>)DbByHash.GetValue(db);
            // A different object already holding the brush hash aborts registration instead of
            // overwriting it.
            if (byHash.TryGetValue(hash, out GameObject existing) && existing && existing != BrushPrefab)
                throw new InvalidOperationException("Brush hash already belongs to " + existing.name + ". Remove duplicate mod copies.");
            if (!db.m_items.Contains(BrushPrefab)) db.m_items.Add(BrushPrefab);
            byHash[hash] = BrushPrefab;
            // Both hashes point at the same prefab, so items saved under either hash resolve to
            // the brush.
            byHash[LegacyBrushHash] = BrushPrefab;
            ItemDrop drop = BrushPrefab.GetComponent<ItemDrop>();
            var byData = (Dictionary<ItemDrop.ItemData.SharedData, GameObject>)DbByData.GetValue(db);
            byData[drop.m_itemData.m_shared] = BrushPrefab;
            ZNetScene scene = ZNetScene.instance;
            // When there is no scene yet, only the database half is registered, and a null scene
            // is recorded so a later scene awake redoes it.
            if (scene)
            {
                var prefabsByHash = (Dictionary<int, GameObject>)SceneByHash.GetValue(scene);
                if (prefabsByHash.TryGetValue(hash, out GameObject scenePrefab) && scenePrefab && scenePrefab != BrushPrefab)
                    throw new InvalidOperationException("Duplicate brush network prefab");
                if (!scene.m_prefabs.Contains(BrushPrefab)) scene.m_prefabs.Add(BrushPrefab);
                prefabsByHash[hash] = BrushPrefab;
                prefabsByHash[LegacyBrushHash] = BrushPrefab;
            }

            CraftingStation workbench = FindWorkbench(db, hammer, scene);
            // A missing workbench returns before the recipe is added and before anything is
            // recorded, so registration is retried later.
            if (!workbench) return;
            if (!BrushRecipe) { BrushRecipe = ScriptableObject.CreateInstance<Recipe>(); BrushRecipe.name = "Recipe_WaterproofingBrush"; }
            BrushRecipe.m_item = drop;
            BrushRecipe.m_amount = 1;
            BrushRecipe.m_enabled = true;
            BrushRecipe.m_noCraftOnlyUpgrade = false; // Do not block normal crafting.
            BrushRecipe.m_minStationLevel = 1;
            BrushRecipe.m_craftingStation = workbench;
            BrushRecipe.m_repairStation = workbench;
            BrushRecipe.m_requireOnlyOneIngredient = false;
            // An empty requirement array makes the recipe cost nothing.
            BrushRecipe.m_resources = new Piece.Requirement[0];

            // Remove stale clones from repeated DB awakenings.
            db.m_recipes.RemoveAll(r => r && r != BrushRecipe && IsBrushRecipe(r));
            if (!db.m_recipes.Contains(BrushRecipe)) db.m_recipes.Add(BrushRecipe);
            _registeredDb = db;
            _registeredScene = scene;
            Logger.LogInfo("[register.ok] prefab=WaterproofingBrush; hash=" + hash + "; activeSelf=" + BrushPrefab.activeSelf + "; activeInHierarchy=" + BrushPrefab.activeInHierarchy + "; station=" + workbench.m_name + "; cost=free; network=" + (scene != null));
        }
        finally { _registering = false; }
    }

    /// <summary>
    /// Looks for the workbench in three places in turn: the scene prefab, the Hammer's build table
    /// and any recipe whose station has that name. It returns null if none of them has it.
    /// </summary>
    private static CraftingStation FindWorkbench(ObjectDB db, GameObject hammer, ZNetScene scene)
    {
        GameObject pieceWorkbench = scene ? scene.GetPrefab("piece_workbench") : null;
        if (pieceWorkbench) return pieceWorkbench.GetComponent<CraftingStation>();
        PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces; // Hammer's own Build menu entry.
        if (table)
            foreach (GameObject piece in table.m_pieces)
                if (piece && piece.name == "piece_workbench") return piece.GetComponent<CraftingStation>();
        foreach (Recipe recipe in db.m_recipes)
            if (recipe && recipe.m_craftingStation && recipe.m_craftingStation.m_name == "$piece_workbench") return recipe.m_craftingStation;
        return null;
    }

    /// <summary>
    /// Clones the Hammer and replaces its item data entirely. BrushPrefab is assigned only at the
    /// end, so an exception destroys the clone and leaves BrushPrefab null for the next Register to
    /// retry.
    /// </summary>
    private void CreatePrefab(GameObject hammer)
    {
        if (!_prefabRoot)
        {
            _prefabRoot = new GameObject("WaterproofBrush_PrefabRoot");
            _prefabRoot.SetActive(false);
            DontDestroyOnLoad(_prefabRoot);
        }
        GameObject clone = Instantiate(hammer, _prefabRoot.transform, false);
        try
        {
            clone.name = BrushPrefabName;
            clone.SetActive(true);
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            if (!drop) throw new InvalidOperationException("Hammer has no ItemDrop");
            drop.m_itemData = new ItemDrop.ItemData();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "Waterproof Brush",
                m_description = "Seal wooden building pieces against rain. Equip, aim at wood and left-click. Resin use is configurable. Sealed wood has a subtle warm finish.",
                m_itemType = ItemDrop.ItemData.ItemType.Tool,
                m_animationState = ItemDrop.ItemData.AnimationState.OneHanded,
                m_maxStackSize = 1,
                m_maxQuality = 1,
                m_weight = 0.5f,
                m_useDurability = false,
                m_maxDurability = 100f,
                m_equipDuration = 0.25f,
                m_buildPieces = null,
                m_dlc = "",
                m_attackForce = 0,
                m_variants = 1,
                m_attack = new Attack(),
                m_secondaryAttack = new Attack(),
                m_icons = Application.isBatchMode
                    ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons
                    : new[] { LoadIcon() }
            };
            drop.m_itemData.m_dropPrefab = clone;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_durability = 100f;
            if (Application.isBatchMode)
            {
                BrushPrefab = clone;
                return;
            }
            Transform attach = clone.transform.Find("attach");
            if (!attach) throw new InvalidOperationException("Hammer attach transform missing");
            Material template = attach.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m && m.shader);
            if (!template) throw new InvalidOperationException("No supported material on Hammer");
            // The Hammer's own renderers are disabled, and cylinder primitives form the brush
            // under the same attach point.
            foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            Material wood = ColoredMaterial(template, new Color(0.6f, 0.4f, 0.2f), "BrushWood");
            Material binding = ColoredMaterial(template, new Color(0.4f, 0.26f, 0.13f), "BrushBinding");
            Material bristle = ColoredMaterial(template, new Color(0.27f, 0.15f, 0.055f), "BrushBristles");
            MakePart(attach, "Handle", new Vector3(0, 0.1f, 0), new Vector3(0.035f, 0.17f, 0.035f), wood);
            MakePart(attach, "Binding", new Vector3(0, 0.285f, 0), new Vector3(0.067f, 0.04f, 0.067f), binding);
            // Seven bristles sit on a 0.023 radius circle, spaced 2π/7 apart (about 51.4°). Their
            // heights cycle through 0.055, 0.058 and 0.061 by i % 3. For example, bristle 4 is at
            // about 3.59 rad with height 0.058.
            for (int i = 0; i < 7; i++)
            {
                float a = i * Mathf.PI * 2 / 7;
                MakePart(attach, "Bristle" + i, new Vector3(Mathf.Cos(a) * 0.023f, 0.355f, Mathf.Sin(a) * 0.023f), new Vector3(0.019f, 0.055f + i % 3 * 0.003f, 0.019f), bristle);
            }
            BrushPrefab = clone;
        }
        catch { Destroy(clone); throw; }
    }

    /// <summary>
    /// Copies the Hammer's material, replaces its main texture with white so the colour alone
    /// shows, and tracks the copy for ReleaseAssets.
    /// </summary>
    private Material ColoredMaterial(Material source, Color color, string name)
    {
        Material material = new Material(source) { name = name };
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        _materials.Add(material);
        return material;
    }

    private static void MakePart(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        Collider collider = part.GetComponent<Collider>();
        // Destroy takes effect at the end of the frame, so the collider is disabled first to keep
        // it from colliding until then.
        collider.enabled = false;
        UnityEngine.Object.Destroy(collider);
        part.GetComponent<Renderer>().sharedMaterial = material;
        part.layer = parent.gameObject.layer;
    }

    /// <summary>
    /// Decodes the embedded PNG once and caches the sprite. If decoding fails, the texture is
    /// destroyed and the method throws.
    /// </summary>
    private Sprite LoadIcon()
    {
        if (_icon) return _icon;
        using (Stream stream = typeof(WaterproofBrushPlugin).Assembly.GetManifestResourceStream("ValheimWaterproofBrush.WaterproofBrushIcon.png"))
        {
            if (stream == null) throw new InvalidOperationException("Embedded brush icon missing");
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(buffer.ToArray(), true))
                {
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidOperationException("Invalid brush PNG");
                }
                texture.name = "WaterproofBrushIcon";
                _icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 128f);
                return _icon;
            }
        }
    }

    /// Re-applies the saved coating tint to a piece.
    internal void SyncVisual(WearNTear wear)
    {
        SyncVisual(wear, IsProtected(wear));
    }

    /// <summary>
    /// Colour is written only when membership in _tinted changes. For example, a second sync of a
    /// coated piece adds nothing and writes nothing. Writes are also skipped while the piece is
    /// highlighted.
    /// </summary>
    private void SyncVisual(WearNTear wear, bool coated)
    {
        if (!wear || Application.isBatchMode || !MaterialMan.instance) return;
        try
        {
            if (!coated)
            {
                if (_tinted.Remove(wear) && !_highlighting.Contains(wear))
                    MaterialMan.instance.ResetValue(wear.gameObject, ShaderProps._Color);
                return;
            }
            if (_tinted.Add(wear) && !_highlighting.Contains(wear))
                ApplyCoatingTint(wear);
        }
        catch (Exception ex) { ReportOnce("visual", ex); }
    }

    /// <summary>
    /// The default strength of 0.18 lerps white toward amber, giving approximately (0.946, 0.896,
    /// 0.834).
    /// </summary>
    private void ApplyCoatingTint(WearNTear wear)
    {
        if (!wear || !MaterialMan.instance || Application.isBatchMode) return;
        MaterialMan.instance.SetValue(wear.gameObject, ShaderProps._Color,
            Color.Lerp(Color.white, new Color(0.70f, 0.42f, 0.08f, 1f), _tintStrength.Value), false);
    }

    internal void HighlightStarted(WearNTear wear)
    {
        if (IsProtected(wear)) _highlighting.Add(wear);
    }

    /// <summary>
    /// Reapplies the tint after the highlight ends and adds the piece to _tinted even if it was not
    /// already there.
    /// </summary>
    internal void HighlightEnded(WearNTear wear)
    {
        _highlighting.Remove(wear);
        if (IsProtected(wear))
        {
            _tinted.Add(wear);
            ApplyCoatingTint(wear);
        }
    }

    internal void Forget(WearNTear wear)
    {
        _tinted.Remove(wear);
        _highlighting.Remove(wear);
    }

    /// <summary>
    /// Colour is reset on tinted pieces except highlighted ones. Then every material, icon, prefab
    /// root and recipe this plugin created is destroyed, and the static references are cleared.
    /// </summary>
    private void ReleaseAssets()
    {
        foreach (WearNTear wear in _tinted)
            if (wear && MaterialMan.instance && !_highlighting.Contains(wear))
                MaterialMan.instance.ResetValue(wear.gameObject, ShaderProps._Color);
        _tinted.Clear();
        _highlighting.Clear();
        foreach (Material material in _materials) if (material) UnityEngine.Object.Destroy(material);
        if (_icon) { UnityEngine.Object.Destroy(_icon.texture); UnityEngine.Object.Destroy(_icon); }
        if (_prefabRoot) UnityEngine.Object.Destroy(_prefabRoot);
        if (BrushRecipe) UnityEngine.Object.Destroy(BrushRecipe);
        BrushRecipe = null;
        BrushPrefab = null;
    }

    internal void UseBrush(Player player)
    {
        if (!Ready || !EnsureBrushSession() || CameraInputSuppressed || CameraModal() || Time.unscaledTime < _nextUse) return;
        // The cooldown is set before the player checks, so even a rejected press uses up the
        // window. After a press at 10.0 s, the next one is accepted at 10.25 s or later.
        _nextUse = Time.unscaledTime + 0.25f;
        if (player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || InventoryGui.IsVisible() || Hud.InRadial()) return;
        try
        {
            BrushTarget target;
            if (!TryGetBrushTarget(player, out target))
            {
                Tell(player, "Aim at a wooden building piece within " + (WaterproofCameraActive ? CameraWaterproofReach : 5f) + " metres.");
                return;
            }
            WearNTear wear = target.Wear;
            Piece piece = target.Piece;
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                Tell(player, "A ward prevents you from coating this piece.");
                return;
            }
            ZNetView view = wear.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) { Tell(player, "This piece is not ready to save yet. Try again."); return; }
            ZDO zdo = view.GetZDO();
            // An already coated piece is re-synced visually so that a missing tint is corrected
            // without spending resin.
            if (zdo.GetBool(WaterproofHash, false)) { SyncVisual(wear); Tell(player, "This piece is already waterproof."); return; }
            // Ownership is requested before coating. GameCoating.CanWrite requires IsOwner, so if
            // ownership has not arrived the result is NotOwner.
            view.ClaimOwnership();
            Exception error;
            WaterproofBrushLogic.Outcome outcome = CoatWithResin(player, new GameCoating(view), out error);
            if (outcome == WaterproofBrushLogic.Outcome.Success)
            {
                // On a client this call returns at once. On a server it queues the object for the
                // field-override refresh.
                BrushServerProtection.CoatingChanged(zdo);
                Logger.LogInfo("[coat.ok] piece=" + piece.gameObject.name + "; zdo=" + zdo.m_uid + "; useResin=" + _useResin.Value);
                SyncVisual(wear);
                PlayBrushSound(target.Point);
            }
            else
            {
                Logger.LogWarning("[coat.blocked] " + outcome);
                if (error != null) Logger.LogError(error);
                Tell(player, outcome == WaterproofBrushLogic.Outcome.NotOwner ? "Could not take ownership of that piece. Try again."
                    : outcome == WaterproofBrushLogic.Outcome.ResourceBusy ? "Another chest operation is busy. Try again in a moment."
                    : outcome == WaterproofBrushLogic.Outcome.Synchronizing ? "Waiting for chest access. Try the brush again in a moment."
                    : outcome == WaterproofBrushLogic.Outcome.AlreadyProtected ? "Already waterproof."
                    : outcome == WaterproofBrushLogic.Outcome.MissingResource ? "You need 1 Resin in your inventory or an accessible Easy Craft chest."
                    : "Coating did not complete. See BepInEx/LogOutput.log.");
            }
        }
        catch (Exception ex) { Logger.LogError("[coat.error] " + ex); Tell(player, "Brush error. See BepInEx/LogOutput.log."); }
    }

    /// <summary>
    /// The ray starts at the camera, with a length derived from the camera-to-eye distance and the
    /// reach. A hit is then rejected if it lies farther than reach from the eye: with a reach of 5,
    /// a hit 6 m away fails. Only a wood piece with a valid network view succeeds.
    /// </summary>
    internal static bool TryGetBrushTarget(Player player, out BrushTarget target)
    {
        target = new BrushTarget();
        GameCamera camera = GameCamera.instance;
        if (!player || !camera) return false;
        float reach = Instance && Instance.WaterproofCameraActive ? Instance.CameraWaterproofReach : Math.Min(5f, player.m_maxPlaceDistance);
        Vector3 eye = player.GetEyePoint();
        float cameraDistance = Vector3.Distance(camera.transform.position, eye);
        float rayDistance = WaterproofCameraLogic.CameraMath.BuildRayDistance(cameraDistance, reach, 0f);
        RaycastHit hit;
        if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, rayDistance, (int)RemoveRayMask.GetValue(player), QueryTriggerInteraction.Ignore)) return false;
        if (Vector3.Distance(eye, hit.point) > reach) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
        if (!piece || !wear || !IsWood(wear)) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        target = new BrushTarget { Piece = piece, Wear = wear, Point = hit.point };
        return true;
    }

    /// <summary>
    /// Accepts the Wood and HardWood material types plus the two values cast from the numbers
    /// shown.
    /// </summary>
    internal static bool IsWood(WearNTear wear)
    {
        switch (wear.m_materialType)
        {
            case WearNTear.MaterialType.Wood:
            case WearNTear.MaterialType.HardWood:
            case (WearNTear.MaterialType)6:
            case (WearNTear.MaterialType)8:
                return true;
            default:
                return false;
        }
    }

    internal static bool IsProtected(WearNTear wear)
    {
        return BrushWeatherProtection.IsCoated(wear);
    }

    private WaterproofBrushLogic.ChestResinCompatibility ChestResin()
    {
        if (!_chestResinResolved)
        {
            _chestResinResolved = true;
            if (Chainloader.PluginInfos.TryGetValue("com.modmaking.easycraftfromownchests", out PluginInfo chestMod) && chestMod.Instance)
            {
                try
                {
                    _chestResin = new WaterproofBrushLogic.ChestResinCompatibility(
                        chestMod.Instance.GetType(),
                        typeof(Player),
                        typeof(Recipe),
                        typeof(Inventory));
                    Logger.LogInfo("[resin.chests] Using Easy Craft & Build's chest permissions and resource transactions.");
                }
                catch (Exception ex) { ReportOnce("resin.chest.compatibility", ex); }
            }
        }
        return _chestResin;
    }

    /// <summary>
    /// The player's own resin is used before chest resin. When the companion plugin is missing or
    /// not running, the last call still goes through the resin path, which returns MissingResource
    /// if there is no resin, after the protection and ownership checks.
    /// </summary>
    private WaterproofBrushLogic.Outcome CoatWithResin(Player player, WaterproofBrushLogic.ICoating coating, out Exception error)
    {
        if (!_useResin.Value)
            return WaterproofBrushLogic.Transactions.Coat(coating, out error);

        GameInventory inventory = new GameInventory(player);
        // The player's own inventory is tried before any chest.
        if (inventory.Count("Resin") > 0)
            return WaterproofBrushLogic.Transactions.Coat(coating, inventory,
                true, out error);

        WaterproofBrushLogic.ChestResinCompatibility chests = ChestResin();
        if (chests != null && chests.Available)
            return chests.Coat(player, player.GetInventory(),
                GameInventory.ResourceName("Resin"),
                coating, out error);

        return WaterproofBrushLogic.Transactions.Coat(coating, inventory,
            true, out error);
    }

    private void BindFeedbackConfig()
    {
        // The tint is limited to 0 to 0.5 and the volume to 0 to 1 by the acceptable-value ranges.
        _tintStrength = Config.Bind("Appearance", "CoatingTintStrength", 0.18f,
            new ConfigDescription(
                "Subtle warm finish on waterproofed wood. Requires reloading the world after changing.",
                new AcceptableValueRange<float>(0f, 0.5f)));
        _soundVolume = Config.Bind("Audio", "BrushVolume", 0.75f,
            new ConfigDescription(
                "Volume of the resin rubbing sound; also follows the game's sound-effects volume.",
                new AcceptableValueRange<float>(0f, 1f)));
    }

    internal static bool BrushSelected(Player player)
    {
        return Ready && player && player == Player.m_localPlayer && IsBrush(player.RightItem);
    }

    private static bool CanShowBrush(Player player)
    {
        return BrushSelected(player) && CanUseTool(player) && !CameraModal();
    }

    /// <summary>
    /// Records the HUD for ReleaseFeedback. When the brush cannot be shown, this also hides the
    /// build HUD and clears the hover.
    /// </summary>
    internal void UpdateBrushHud(Hud hud, Player player)
    {
        try
        {
            _brushHud = hud;
            bool active = CanShowBrush(player);

            hud.m_buildHud.SetActive(active);
            if (!active) { ClearHover(); return; }

            // Keep the build HUD visible, but close its piece-selection panel.
            if (hud.m_buildUi && hud.m_buildUi.gameObject.activeSelf) hud.m_buildUi.Close();
            // Hide the snapping indicator; the brush has no snapping feedback.
            if (hud.m_closePieceSelectionButton)
                hud.m_closePieceSelectionButton.gameObject.SetActive(false);
            Image snappingIcon = SnappingIcon.GetValue(hud) as Image;
            if (snappingIcon)
                snappingIcon.enabled = false;
            hud.m_buildSelection.text = "Waterproof";
            hud.m_buildIcon.enabled = true;
            hud.m_buildIcon.sprite = _icon;

            BrushTarget target;
            if (TryGetBrushTarget(player, out target))
            {
                _hoverTarget = target;
                // The hovered piece is highlighted every frame it is under the aim, and
                // _hoverTarget is stored for UpdateBrushCrosshair.
                target.Wear.Highlight();
                hud.m_pieceDescription.text = IsProtected(target.Wear) ? "<color=#66FF99><b>Already waterproofed</b></color>" : "Waterproof";
            }
            else
            {
                ClearHover();
                hud.m_pieceDescription.text = "Aim at wood";
            }

            hud.m_pieceDescription.text += "\n" + _cameraKey.Value + ": camera · both sticks: toggle" + (WaterproofCameraActive ? " · " + CameraWaterproofReach + "m reach" : "");
            foreach (GameObject requirement in hud.m_requirementItems)
                requirement.SetActive(false);
        }
        catch (Exception ex) { ReportOnce("brush.hud", ex); }
    }

    /// <summary>
    /// Relies on the _hoverTarget written by UpdateBrushHud. A cleared target has null references,
    /// so nothing is drawn.
    /// </summary>
    internal void UpdateBrushCrosshair(Hud hud, Player player)
    {
        if (!CanShowBrush(player)) return;
        WearNTear wear = _hoverTarget.Wear;
        if (!wear || !_hoverTarget.Piece) return;
        bool coated = IsProtected(wear);
        Piece piece = _hoverTarget.Piece;
        hud.m_hoverName.text = Localization.instance.Localize(piece.m_name) + (coated ? "\n<color=#66FF99><b>Waterproofed</b></color>" : (_useResin.Value ? "\n<color=yellow>Waterproof (1 Resin)</color>" : "\n<color=yellow>Waterproof</color>"));
        hud.m_crosshair.color = coated ? new Color(0.4f, 1f, 0.6f) : Color.yellow;
        hud.m_pieceHealthRoot.gameObject.SetActive(true);
        hud.m_pieceHealthBar.SetValue(wear.GetHealthPercentage());
    }

    internal void ClearHover()
    {
        _hoverTarget = new BrushTarget();
    }

    /// <summary>
    /// Loads the embedded WAV once. Frame count is samples divided by channels: 88200 stereo
    /// samples give 44100 frames. The SFX mixer group is preferred, and the GUI mixer is used only
    /// when that group is missing.
    /// </summary>
    internal void PlayBrushSound(Vector3 point)
    {
        if (Application.isBatchMode || _soundVolume.Value <= 0f) return;
        try
        {
            if (!_brushSound)
            {
                using (Stream stream = typeof(WaterproofBrushPlugin).Assembly.GetManifestResourceStream("ValheimWaterproofBrush.BrushRub.wav"))
                {
                    WaterproofBrushLogic.PcmWave wave = WaterproofBrushLogic.PcmWave.Read(stream);
                    _brushSound = AudioClip.Create("WaterproofBrush_ResinRub", wave.Samples.Length / wave.Channels, wave.Channels, wave.SampleRate, false);
                    if (!_brushSound.SetData(wave.Samples, 0))
                    {
                        UnityEngine.Object.Destroy(_brushSound);
                        _brushSound = null;
                        throw new InvalidDataException("AudioClip.SetData failed");
                    }
                }
            }
            if (!_brushMixer && AudioMan.instance)
            {
                AudioMixer mixer = AudioMan.instance.m_masterMixer;
                if (mixer)
                    _brushMixer = mixer.FindMatchingGroups(string.Empty)
                        .FirstOrDefault(group => string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase));
                // Fall back to GUI only for a missing/renamed SFX group.
                if (!_brushMixer)
                    _brushMixer = AudioMan.instance.m_guiMixer;
            }
            // The four sources are reused in turn, so a fifth sound takes slot 0 again.
            int slot = _nextBrushSource++ % _brushSources.Length;
            AudioSource source = _brushSources[slot];
            if (!source)
            {
                GameObject audioObject = new GameObject("WaterproofBrush_RubAudio" + slot);
                audioObject.transform.SetParent(transform, false);
                source = audioObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                source.minDistance = 4f;
                source.maxDistance = 18f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.dopplerLevel = 0f;
                _brushSources[slot] = source;
            }
            source.transform.position = point;
            source.outputAudioMixerGroup = _brushMixer;
            source.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            // When a mixer group is routed, it carries the game's volume. Only without one is the
            // SFX volume multiplied in by hand.
            source.PlayOneShot(_brushSound, _soundVolume.Value * (_brushMixer ? 1f : AudioMan.GetSFXVolume()));
        }
        catch (Exception ex) { ReportOnce("brush.audio", ex); }
    }

    /// <summary>
    /// Hides the build HUD only if the brush is still held, and destroys the pooled sources and the
    /// clip.
    /// </summary>
    private void ReleaseFeedback()
    {
        ClearHover();
        if (_brushHud && Player.m_localPlayer && IsBrush(Player.m_localPlayer.RightItem)) _brushHud.m_buildHud.SetActive(false);
        foreach (AudioSource source in _brushSources)
            if (source) UnityEngine.Object.Destroy(source.gameObject);
        if (_brushSound) UnityEngine.Object.Destroy(_brushSound);
    }

    /// <summary>
    /// Captures item references together with their stack counts. Restore puts those references and
    /// counts back into the live list and then notifies the inventory, and a failed notification is
    /// only reported.
    /// </summary>
    private sealed class GameInventory : WaterproofBrushLogic.IBrushInventory
    {
        private readonly Player _player;
        private readonly Inventory _inventory;
        internal bool LastCreatedCheated;

        internal GameInventory(Player player)
        {
            _player = player;
            _inventory = player.GetInventory();
        }

        /// <summary>
        /// Converts a prefab name into its item's shared display name, which is the key the
        /// inventory uses for counting and removing.
        /// </summary>
        internal static string ResourceName(string prefab)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            if (!item) throw new InvalidOperationException("Missing resource prefab " + prefab);
            return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        public int Count(string resource)
        {
            return _inventory.CountItems(ResourceName(resource), -1, true);
        }

        public int FreeSlots
        {
            get { return _inventory.GetEmptySlots(); }
        }

        public object Capture()
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(_inventory.GetAllItems());
            return new Snapshot { Items = items, Stacks = items.Select(item => item.m_stack).ToArray() };
        }

        public void Restore(object state)
        {
            Snapshot snapshot = (Snapshot)state;
            List<ItemDrop.ItemData> items = _inventory.GetAllItems();
            items.Clear();
            items.AddRange(snapshot.Items);
            for (int i = 0; i < items.Count; i++) items[i].m_stack = snapshot.Stacks[i];
            try { NotifyInventory.Invoke(_inventory, new object[] { false, false }); }
            catch (Exception ex) { Instance.ReportOnce("rollback.notify", ex); }
        }

        /// <summary>
        /// Succeeds only when the item was added and can be found afterwards. The cheated flag
        /// accumulates across adds and is never cleared here.
        /// </summary>
        public bool AddBrush()
        {
            ItemDrop.ItemData item = CreateBrushItem();
            LastCreatedCheated |= Instance._craftCompatibility.IsItemCheated(item);
            return _inventory.AddItem(item) && _inventory.ContainsItem(item);
        }

        internal ItemDrop.ItemData CreateBrushItem()
        {
            ItemDrop.ItemData item = BrushPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = BrushPrefab;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_variant = 0;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_crafterID = _player.GetPlayerID();
            item.m_crafterName = _player.GetPlayerName();
            item.m_gridPos = new Vector2i(-1, -1);
            item.m_equipped = false;
            item.m_durability = 100f;
            WaterproofBrushLogic.CraftCompatibility compatibility = Instance._craftCompatibility;
            // Crafting metadata is set only when the compatibility layer has an item flag. The
            // station's no-cost state is read from its ZDO with the key that layer provides.
            if (compatibility.HasItemFlag)
            {
                int? cheatedKey = compatibility.StationCheatedKey;
                ZDO stationZdo = _player.GetCurrentCraftingStation()?.GetComponent<ZNetView>()?.GetZDO();
                bool stationNoCost = cheatedKey.HasValue && stationZdo != null && stationZdo.GetBool(cheatedKey.Value, false);
                compatibility.SetItemMetadata(item, _player.NoCostCheat(), false, stationNoCost);
            }
            return item;
        }

        public void Spend(string resource, int amount)
        {
            _inventory.RemoveItem(ResourceName(resource), amount, -1, true);
        }

        private sealed class Snapshot
        {
            internal List<ItemDrop.ItemData> Items;
            internal int[] Stacks;
        }
    }

    /// <summary>
    /// Reads and writes the waterproof bool on the piece's ZDO. Writing without ownership throws,
    /// which Transactions.Coat turns into a Failed outcome with a rollback.
    /// </summary>
    private sealed class GameCoating : WaterproofBrushLogic.ICoating
    {
        private readonly ZNetView _view;

        internal GameCoating(ZNetView view)
        {
            _view = view;
        }

        public bool CanWrite
        {
            get { return _view && _view.IsValid() && _view.IsOwner(); }
        }

        public bool Protected
        {
            get { return _view && _view.IsValid() && _view.GetZDO().GetBool(WaterproofHash, false); }
            set
            {
                if (!CanWrite) throw new InvalidOperationException("Cannot save coating without piece ownership");
                _view.GetZDO().Set(WaterproofHash, value);
            }
        }
    }

    /// <summary>
    /// The default value holds null Piece and Wear, and ClearHover uses that to mean nothing is
    /// hovered.
    /// </summary>
    internal struct BrushTarget
    {
        internal Piece Piece;
        internal WearNTear Wear;
        internal Vector3 Point;
    }
}
