// Stand-in for the game's types that the plug-in uses: items, inventory, crafting, player, HUD, GUI, input,
// environment and the small helpers around them. Plain state the plug-in reads back; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>A stable (process-independent) string hash of the stand-in's own.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Attack { public string m_attackAnimation = ""; }

public class EffectList
{
    public int m_created;
    /// <summary>
    /// Only counts the call and returns an empty array, whereas the game instantiates each effect
    /// prefab at the given position and rotation and returns those objects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) { m_created++; return new GameObject[0]; }
}

public class Character : MonoBehaviour { }

public enum GlobalKeys { PlayerDamage, EnemyDamage, WorldLevel, NoBuildCost, NoCraftCost = 25 }

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Crafts, Builds }

public static class ZDOVars
{
    public static int s_cheated = "cheated".GetStableHashCode();
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public readonly Dictionary<string, float> m_stats = new Dictionary<string, float>();
    public void IncrementStat(PlayerStatType stat, float amount, bool cheated) { Add(stat.ToString(), amount); }
    public void IncrementStatItemCraft(string item, int amount, bool cheated) { Add("Craft " + item, amount); }
    private void Add(string key, float amount) { m_stats.TryGetValue(key, out float value); m_stats[key] = value + amount; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool m_paused;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
    public static bool IsPaused() { return m_paused; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    private void Awake() { instance = this; }
    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key); }
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string Localize(string text)
    {
        return string.Join(" ", text.Split(' ').Select(word => !word.StartsWith("$") ? word
            : m_translations.TryGetValue(word.Substring(1), out string value) ? value : "[" + word.Substring(1) + "]"));
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped, m_cheated;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public Sprite GetIcon() { return m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Max(0, Math.Min(m_variant, m_shared.m_icons.Length - 1))]; }
        public bool HavePrimaryAttack() { return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation); }
        public bool HaveSecondaryAttack() { return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation); }

        public enum ItemType { None, Material, OneHandedWeapon, Tool = 19 }
        public enum AnimationState { Unarmed, OneHanded }

        public class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_variants;
            public float m_weight = 1f, m_maxDurability = 100f, m_equipDuration = 1f, m_attackForce;
            public bool m_useDurability;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_noCraftOnlyUpgrade, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public float m_useDistance = 10f;
    public int m_level = 1;
    public EffectList m_craftItemDoneEffects = new EffectList();
    /// <summary>
    /// checkExtensions is ignored, so the fixed m_level comes back; the game adds the levels of
    /// nearby station extensions when asked to.
    /// </summary>
    public int GetLevel(bool checkExtensions) { return m_level; }
    /// <summary>
    /// Checks distance only and never shows a message, while the game's check also covers other
    /// station conditions such as a required roof.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) { return player && Vector3.Distance(player.transform.position, transform.position) <= m_useDistance; }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public Inventory GetInventory() { return m_inventory; }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_changes;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    /// <summary>Stacks onto items of the same kind, the rest into the first empty slot; false when it doesn't all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).ToList();
        int room = stacks.Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
        Vector2i? slot = EmptySlot();
        if (room < item.m_stack && slot == null) return false;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Math.Min(item.m_stack, Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack));
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = slot.Value;
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    private Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        // matchWorldLevel is ignored, so stacks of every world level count; RemoveItem likewise
        // ignores worldLevelBased. In the game these flags restrict matching to the item's world
        // level.
        return m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    }

    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public void Save(ZPackage pkg)
    {
        // Starts with the item count and no version number, unlike the game's inventory save,
        // which leads with a format version and stores more per-item fields; the layout here only
        // matches Load below.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y); pkg.Write(item.m_durability);
            pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName); pkg.Write(item.m_equipped);
        }
    }

    /// <summary>Rebuilds each saved item from its ObjectDB prefab; unknown prefabs are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            long crafter = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            bool equipped = pkg.ReadBool();
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_quality = quality; item.m_variant = variant; item.m_worldLevel = worldLevel;
            item.m_gridPos = new Vector2i(x, y); item.m_durability = durability; item.m_crafterID = crafter;
            item.m_crafterName = crafterName; item.m_equipped = equipped;
            m_inventory.Add(item);
        }
        Changed(false, false);
    }

    private void Changed(bool equip, bool weight) { m_changes++; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private readonly Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            m_itemByData[item.GetComponent<ItemDrop>().m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name) { return m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null; }
    public GameObject ItemByHash(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null; }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    /// <summary>Messages shown since the screen was last printed.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) { m_shown.Add(type + ": " + text); }
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();
    private void Awake() { instance = this; }
    /// <summary>
    /// Only records the colour per object and property hash and touches no renderer, whereas the
    /// game applies the value to the object's renderers.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value, bool instant)
    {
        if (!m_values.TryGetValue(go, out var values)) m_values[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }
    public void ResetValue(GameObject go, int nameID) { if (m_values.TryGetValue(go, out var values)) values.Remove(nameID); }
    public Color? Get(GameObject go, int nameID) { return m_values.TryGetValue(go, out var values) && values.TryGetValue(nameID, out Color c) ? c : (Color?)null; }
}

public static class ShaderProps
{
    public static int _Color = "_Color".GetStableHashCode();
    public static int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public static float s_sfxVolume = 1f;
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_guiMixer;
    private void Awake() { instance = this; }
    public static float GetSFXVolume() { return s_sfxVolume; }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    private void Awake() { instance = this; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() { return m_focus; }
}

public static class Console { public static bool s_visible; public static bool IsVisible() { return s_visible; } }
public static class Menu { public static bool s_visible; public static bool IsVisible() { return s_visible; } }
public static class Minimap { public static bool s_open; public static bool IsOpen() { return s_open; } }
/// <summary>
/// These four report a fixed false, while the game reports whether each of these windows is
/// actually open.
/// </summary>
public static class StoreGui { public static bool IsVisible() { return false; } }
public static class TextInput { public static bool IsVisible() { return false; } }
public static class UnifiedPopup { public static bool IsVisible() { return false; } }
public static class PlayerCustomizaton { public static bool IsBarberGuiVisible() { return false; } }

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool IsVisible() { return false; }
}

public static class PlayerController
{
    public static float m_mouseSens = 1f, m_switchMouseSens = 1f, m_gamepadSens = 1f;
    public static bool m_invertMouse, m_invertCameraX, m_invertCameraY;
}

public static class Utils
{
    public static Camera GetMainCamera() { return GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null; }
}

/// <summary>Button names read from the one input state; names map to keys and gamepad buttons.</summary>
public class ZInput
{
    public static ZInput instance;
    /// <summary>
    /// A fixed map with no rebinding, unlike the game's configurable bindings; a name that is not
    /// in the map is looked up as a key name itself.
    /// </summary>
    private static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>
    {
        { "Forward", "W" }, { "Backward", "S" }, { "Left", "A" }, { "Right", "D" }, { "Jump", "Space" }, { "Crouch", "LeftControl" },
        { "Run", "LeftShift" }, { "Attack", "Mouse0" }, { "Hide", "R" }, { "GP", "F" }
    };
    private static string Key(string name) { return Buttons.TryGetValue(name, out string key) ? key : name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) { return Input.Held.Contains(Key(name)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) { return Input.Down.Contains(Key(name)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) { return Input.Up.Contains(Key(name)); }
    public static bool GetKey(KeyCode key) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key) { return Input.GetKeyDown(key); }
    public static bool IsGamepadActive() { return Input.GamepadActive; }
    public static bool IsMouseActive() { return !Input.GamepadActive; }
    public static bool IsGamepadMouseActive() { return false; }
    public static Vector2 GetMouseDelta() { return Input.MouseDelta; }
    public static float GetJoyLeftStickX() { return Input.LeftStick.x; }
    public static float GetJoyLeftStickY() { return Input.LeftStick.y; }
    public static float GetJoyRightStickX() { return Input.RightStick.x; }
    public static float GetJoyRightStickY() { return Input.RightStick.y; }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_fogDensityDay, m_fogDensityNight, m_fogDensityMorning, m_fogDensityEvening, m_rainCloudAlpha;
    public GameObject[] m_psystems;
    public GameObject m_envObject;
    public EnvSetup Clone() { return (EnvSetup)MemberwiseClone(); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_currentEnv = "Clear";
    public float m_smoothDayFraction = 0.3f;
    /// <summary>What the last SetEnv applied: environment, fog and sun fraction.</summary>
    public string m_appliedName = "";
    public float m_appliedFog, m_appliedSun;

    private void Awake() { instance = this; }
    /// <summary>
    /// Always weights the day fog fully and night, morning and evening at zero; the game blends
    /// these weights by time of day.
    /// </summary>
    private void Update() { SetEnv(GetCurrentEnvironment(), 1f, 0f, 0f, 0f, Time.deltaTime); }
    public EnvSetup GetCurrentEnvironment() { return m_environments.Find(e => e.m_name == m_currentEnv); }
    public static bool IsWet() { return instance && instance.GetCurrentEnvironment().m_isWet; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_appliedName = env.m_name;
        m_appliedFog = env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt;
        m_appliedSun = m_smoothDayFraction;
    }
}

public class ParticleMist : MonoBehaviour
{
    /// <summary>
    /// This Update does nothing, as do the Updates of MistEmitter and DistantFogEmitter below; in
    /// the game these components drive their particle systems each frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MistEmitter : MonoBehaviour
{
    private ParticleSystem m_psystem;
    private void Awake() { m_psystem = GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class DistantFogEmitter : MonoBehaviour
{
    private ParticleSystem[] m_psystems = new ParticleSystem[0];
    private void Awake() { m_psystems = GetComponentsInChildren<ParticleSystem>(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}
