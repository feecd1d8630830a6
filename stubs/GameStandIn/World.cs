// Stand-in for the game's world and network types (ZDO, ZDOMan, ZPackage, ZNet, ZNetView, ZNetScene), its pieces
// (WearNTear, PrivateArea), the player and camera, and the HUD and crafting GUI. Plain state; not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { Open(); }
    public ZPackage(byte[] data) { m_stream = new MemoryStream(); m_stream.Write(data, 0, data.Length); m_stream.Position = 0; Open(); }
    private void Open() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public int Size() { return (int)m_stream.Length; }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public void Write(int value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    private Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private Vector3 m_position;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;

    internal ZDO(ZDOID uid, Vector3 position, int prefab, long owner) { m_uid = uid; m_position = position; m_prefab = prefab; m_owner = owner; }
    public ZDO Clone() { var copy = (ZDO)MemberwiseClone(); copy.m_bools = new Dictionary<int, bool>(m_bools); return copy; }

    public bool GetBool(int hash, bool defaultValue) { return m_bools.TryGetValue(hash, out bool value) ? value : defaultValue; }
    internal bool TryGetBool(int hash, out bool value) { return m_bools.TryGetValue(hash, out value); }
    public bool GetBool(string name, bool defaultValue) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public void Set(int hash, bool value) { m_bools[hash] = value; }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public Vector3 GetPosition() { return m_position; }
    public int GetPrefab() { return m_prefab; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long owner) { m_owner = owner; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public bool IsValid() { return m_valid; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_position.x); pkg.Write(m_position.y); pkg.Write(m_position.z); pkg.Write(m_prefab);
        pkg.Write(m_bools.Count);
        foreach (var pair in m_bools) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        m_prefab = pkg.ReadInt();
        m_bools.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_bools[pkg.ReadInt()] = pkg.ReadBool();
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// Fixed at 1 in this stub, so every ZDO made here belongs to the local session; in the game,
    /// each session gets its own ID.
    /// </summary>
    private static long s_sessionID = 1;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();

    public ZDOMan() { instance = this; }
    public static long GetSessionID() { return s_sessionID; }
    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null; }
    public IEnumerable<ZDO> Objects { get { return m_objectsByID.Values; } }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefabHash, s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Only the owner destroys; the id is handled in the next Update.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>
    /// Only records the id in this stub; the game queues the ZDO to be sent to connected peers.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { m_forceSent.Add(id); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        // Only destroyed ids are handled here; the game's ZDOMan update also exchanges ZDOs with
        // peers.
        foreach (ZDOID id in m_destroySendList.ToArray()) HandleDestroyedZDO(id);
        m_destroySendList.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (m_objectsByID.TryGetValue(uid, out ZDO zdo)) { zdo.m_valid = false; m_objectsByID.Remove(uid); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetBeforeLoad() { m_objectsByID.Clear(); m_destroySendList.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown() { ResetBeforeLoad(); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() { instance = this; }
    /// <summary>
    /// Always true in this stub; in the game, ZNet answers true only where this instance hosts the
    /// world.
    /// </summary>
    public bool IsServer() { return true; }
    private void Update() { ZDOMan.instance?.Update(Time.deltaTime); }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    internal void Bind(ZDO zdo) { m_zdo = zdo; LoadFields(); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    /// <summary>Applies a ZDO's saved bool fields ("HasFields", "HasFields&lt;Type&gt;", "&lt;Type&gt;.&lt;field&gt;") to this object's components.</summary>
    private void LoadFields()
    {
        // Only public bool fields are applied in this stub; the game's ZNetView also loads fields
        // of other types, such as int, float and string.
        if (!m_zdo.GetBool("HasFields", false)) return;
        foreach (MonoBehaviour component in GetComponents())
        {
            string type = component.GetType().Name;
            if (!m_zdo.GetBool("HasFields" + type, false)) continue;
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.FieldType != typeof(bool)) continue;
                if (m_zdo.TryGetBool((type + "." + field.Name).GetStableHashCode(), out bool value)) field.SetValue(component, value);
            }
        }
    }
    private IEnumerable<MonoBehaviour> GetComponents() { return gameObject.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == gameObject); }
}

/// <summary>Prefabs by name hash; makes the instance of each ZDO that has none and removes the instance of a destroyed ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) { return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null; }
    public IEnumerable<ZNetView> Instances { get { return m_instances.Values.Where(v => v); } }

    private void Update() { CreateDestroyObjects(); }

    public void CreateDestroyObjects()
    {
        foreach (var pair in m_instances.ToArray())
            if (!pair.Key.IsValid() || ZDOMan.instance.GetZDO(pair.Key.m_uid) != pair.Key)
            {
                m_instances.Remove(pair.Key);
                if (pair.Value) Destroy(pair.Value.gameObject);
            }
        // Every registered ZDO with a known prefab gets an instance here, whatever its distance;
        // the game only instantiates objects in zones near the player.
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToArray())
        {
            if (m_instances.ContainsKey(zdo) || !m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) continue;
            GameObject go = Instantiate(prefab, null, false);
            go.name = prefab.name;
            go.transform.position = zdo.GetPosition();
            ZNetView view = go.GetComponent<ZNetView>();
            view.Bind(zdo);
            m_instances[zdo] = view;
        }
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public long m_creator;

    /// <summary>Access is refused inside a ward that another player made.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        // The flash and wardCheck arguments are ignored, and any ward made by another creator
        // refuses access. The game's check skips disabled wards and players the ward permits, and
        // it flashes the ward's shield when flash is set.
        Player player = Player.m_localPlayer;
        if (!player) return true;
        foreach (PrivateArea area in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            if (area.m_creator != player.GetPlayerID() && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius) return false;
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone }
    public MaterialType m_materialType;
    public bool m_noRoofWear = true;
    public float m_health = 100f;
    public float m_rainWearPerSecond = 1f;
    public bool m_highlighted, m_wet;
    private float m_highlightUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }

    private void Update()
    {
        if (m_highlighted && Time.time >= m_highlightUntil) ResetHighlight();
        UpdateWear(Time.deltaTime);
    }

    /// <summary>Rain wears a piece without a roof; the wet look follows the same flag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        bool raining = EnvMan.IsWet();
        if (raining && m_noRoofWear) m_health = Math.Max(0f, m_health - m_rainWearPerSecond * time);
        m_wet = raining && m_noRoofWear;
    }

    public float GetHealthPercentage() { return m_health / 100f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight()
    {
        m_highlighted = true;
        m_highlightUntil = Time.time + 0.2f;
        if (MaterialMan.instance) MaterialMan.instance.SetValue(gameObject, ShaderProps._EmissionColor, new Color(0.2f, 0.2f, 0.2f), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetHighlight()
    {
        m_highlighted = false;
        if (MaterialMan.instance) MaterialMan.instance.ResetValue(gameObject, ShaderProps._EmissionColor);
    }
}
