// Stand-in for the game's player, camera, equipment visuals, HUD and crafting GUI. Plain state; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Player : Character
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public bool m_autoRun, m_noPlacementCost, m_dead, m_teleporting, m_onGround = true;
    public float m_maxPlaceDistance = 8f, m_health = 100f, m_lookYaw, m_lookPitch;
    public Action<float, Character> m_onDamaged;
    private readonly int m_removeRayMask = 1 << 10;
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private ItemDrop.ItemData m_rightItem, m_hiddenRightItem;
    public GameObject m_visual;
    public VisEquipment m_visEquipment;
    public Vector3 m_moveDir;
    public bool m_attack;
    /// <summary>Swings made, guardian powers started, for the screen.</summary>
    public int m_attacks, m_guardianPowers;

    private void Awake() { m_localPlayer = this; }

    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public IEnumerable<string> KnownRecipes { get { return m_knownRecipes; } }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        m_hiddenRightItem = null;
        if (item != null) item.m_equipped = true;
        m_visEquipment.m_backItem = null;
    }

    private void HideHandItems()
    {
        if (m_rightItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        m_hiddenRightItem.m_equipped = false;
        m_visEquipment.SetBackItem(m_hiddenRightItem.m_dropPrefab.name);
    }

    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }
    private void AddKnownRecipe(Recipe recipe) { m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        if (recipe.m_craftingStation)
        {
            CraftingStation station = GetCurrentCraftingStation();
            if (!station || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel(true) < recipe.m_minStationLevel) return false;
        }
        return recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) >= r.m_amount * amount);
    }

    /// <summary>The nearest crafting station whose use distance reaches the player.</summary>
    public CraftingStation GetCurrentCraftingStation()
    {
        return FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
            .Where(s => Vector3.Distance(s.transform.position, transform.position) <= s.m_useDistance)
            .OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
    }

    public bool NoCostCheat() { return m_noPlacementCost; }
    public void Message(MessageHud.MessageType type, string msg) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
    public Inventory GetInventory() { return m_inventory; }
    public long GetPlayerID() { return 1; }
    public string GetPlayerName() { return "Player"; }
    public bool IsDead() { return m_dead; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InCutscene() { return false; }
    public bool IsAttached() { return false; }
    public bool IsOnGround() { return m_onGround; }
    public bool IsSwimming() { return false; }
    public object GetDoodadController() { return null; }
    public void StopMovement() { m_moveDir = Vector3.zero; }
    public GameObject GetVisual() { return m_visual; }
    public Vector3 GetEyePoint() { return m_eye.position; }

    public void Damage(float amount)
    {
        m_health -= amount;
        m_onDamaged?.Invoke(amount, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_autoRun = autoRun;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (m_attack && m_rightItem != null && m_rightItem.HavePrimaryAttack()) m_attacks++;
        m_attack = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        Look(m_lookYaw, m_lookPitch);
    }

    public void Look(float yaw, float pitch)
    {
        m_lookYaw = yaw;
        m_lookPitch = pitch;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        m_eye.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartGuardianPower() { m_guardianPowers++; }

    /// <summary>Turns this frame's input into controls, as the game's controller does, then moves the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer || m_dead) return;
        if (ZInput.GetButtonDown("Hide")) HideHandItems();
        if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        SetMouseLook(ZInput.GetMouseDelta());
        float right = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        Vector3 move = transform.rotation * new Vector3(right, 0f, forward);
        SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false, false, false,
            ZInput.GetButton("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), m_autoRun, false);
        PlayerAttackInput(Time.deltaTime);
        transform.position = transform.position + m_moveDir * (4f * Time.deltaTime);
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_backTool;
    public GameObject m_backItem;

    internal void SetBackItem(string prefabName)
    {
        if (m_backItem) Destroy(m_backItem);
        m_backItem = AttachBackItem(prefabName.GetStableHashCode(), 0);
    }

    /// <summary>Shows the item whose prefab has this hash on the back; returns the attached object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachBackItem(int hash, int variant)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.ItemByHash(hash) : null;
        if (!prefab) return null;
        var item = new GameObject("back_" + prefab.name);
        item.transform.SetParent(m_backTool, false);
        return item;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public float m_distance = 2f;
    public static bool s_freeFly;
    private void Awake() { instance = this; }
    public static bool InFreeFly() { return s_freeFly; }

    /// <summary>Poses the camera behind the local player's eye, looking where the eye looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player || s_freeFly) return;
        transform.SetPositionAndRotation(player.m_eye.position - player.m_eye.forward * m_distance, player.m_eye.rotation);
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float value) { m_value = value; }
}

public class BuildPanel : MonoBehaviour
{
    public void Close() { gameObject.SetActive(false); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildHud;
    public GameObject[] m_requirementItems = new GameObject[0];
    public BuildPanel m_buildUi;
    public Button m_closePieceSelectionButton;
    public RectTransform m_pieceHealthRoot;
    public GuiBar m_pieceHealthBar;
    public Text m_buildSelection, m_hoverName, m_pieceDescription;
    public Image m_buildIcon, m_crosshair;
    private Image m_snappingIcon;

    private void Awake() { instance = this; }
    public static bool InRadial() { return false; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        UpdateBuild(player, false);
        UpdateCrosshair(player, Time.deltaTime);
    }

    /// <summary>The build HUD shows while a building tool is in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        ItemDrop.ItemData item = player.RightItem;
        bool building = item != null && item.m_shared.m_buildPieces;
        m_buildHud.SetActive(building);
        if (!building) return;
        m_buildSelection.text = item.m_shared.m_name;
        m_buildIcon.sprite = item.GetIcon();
        m_pieceDescription.text = "";
        foreach (GameObject requirement in m_requirementItems) requirement.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_hoverName.text = "";
        m_crosshair.color = new Color(1f, 1f, 1f, 0.5f);
        m_pieceHealthRoot.gameObject.SetActive(false);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_craftButton;
    public bool m_visible;
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item) { Recipe = recipe; ItemData = item; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
    }

    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance && instance.m_visible; }
    public void Show() { m_visible = true; m_craftButton.transform.parent.gameObject.SetActive(true); UpdateCraftingPanel(false); }
    public void Hide() { m_visible = false; m_craftButton.transform.parent.gameObject.SetActive(false); }

    public void SelectRecipe(Recipe recipe) { m_selectedRecipe = new RecipeDataPair(recipe, null); UpdateCraftingPanel(false); }

    /// <summary>The craft button: crafts the selected recipe, amount times.</summary>
    public void OnCraftPressed(int amount)
    {
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = amount > 1;
        m_multiCraftAmount = amount;
        DoCrafting(Player.m_localPlayer);
    }

    private void UpdateCraftingPanel(bool focusView)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        m_craftButton.interactable = recipe && Player.m_localPlayer && Player.m_localPlayer.HaveRequirements(recipe, false, 1, 1);
    }

    /// <summary>Adds the crafted items and takes the resources, when the player has them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (!m_craftRecipe || !player.HaveRequirements(m_craftRecipe, false, 1, m_multiCraftAmount)) return;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        for (int i = 0; i < amount; i++)
        {
            foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
                player.GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount, -1, true);
            ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
            item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            item.m_stack = m_craftRecipe.m_amount;
            player.GetInventory().AddItem(item);
        }
        UpdateCraftingPanel(false);
    }
}
