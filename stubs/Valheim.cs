// Stand-in for the game Valheim (its assembly_valheim classes): networked objects (ZDO, ZDOMan,
// ZDOExtraData, ZNetView, ZNetScene), the local player, the HUD, the game's UIs, the camera,
// the cursor and input. The patched methods are real calls so that Harmony can patch them.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Stands in for Valheim's networked-object, player, HUD, UI, camera, cursor and input classes so
/// that tests can run without the game. Every ZDO keeps its typed values in static per-type stores
/// in ZDOExtraData, keyed by ZDO id and then by a key's stable hash. Constructing a ZDOMan sets the
/// shared instance, which is also the session ID used for ownership, and clears those stores.
/// ZNetScene.CreateObject copies a prefab, binds its ZNetView to the ZDO and then loads field
/// overrides, so it needs the ZDOMan and the prefab to exist first. The host calls ZInput.SetFrame
/// each frame, and each UI's Update toggles its open flag on one key press.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object other) => other is ZDOID id && id == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public override bool Equals(object other) => other is Vector2s v && v == this;
    public override int GetHashCode() => (x, y).GetHashCode();
    public override string ToString() => x + "," + y;
}

public class FastIterableKeyValues<TKey, TValue>
{
    private readonly List<KeyValuePair<TKey, TValue>> _pairs = new List<KeyValuePair<TKey, TValue>>();
    public int Count => _pairs.Count;
    public KeyValuePair<TKey, TValue> this[int index] => _pairs[index];
    internal void Fill(Dictionary<TKey, TValue> values)
    {
        _pairs.Clear();
        if (values != null) _pairs.AddRange(values);
    }
}

public class ZDOConnection
{
    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_type = type; m_target = target; }
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;
}

// The typed values of every ZDO, by ZDO id and key hash.
public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }

    private static class Store<T>
    {
        public static readonly Dictionary<ZDOID, Dictionary<int, T>> Values = new Dictionary<ZDOID, Dictionary<int, T>>();
    }

    private static readonly Dictionary<ZDOID, ZDOConnection> _connections = new Dictionary<ZDOID, ZDOConnection>();

    internal static void Set<T>(ZDOID id, int hash, T value)
    {
        if (!Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values)) Store<T>.Values[id] = values = new Dictionary<int, T>();
        values[hash] = value;
    }

    internal static bool TryGet<T>(ZDOID id, int hash, out T value)
    {
        value = default;
        return Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out value);
    }

    internal static void Remove<T>(ZDOID id, int hash)
    {
        if (Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values)) values.Remove(hash);
    }

    internal static void SetConnection(ZDOID id, ZDOConnection connection) => _connections[id] = connection;

    internal static void Clear()
    {
        Store<float>.Values.Clear(); Store<Vector3>.Values.Clear(); Store<Quaternion>.Values.Clear();
        Store<int>.Values.Clear(); Store<long>.Values.Clear(); Store<string>.Values.Clear();
        Store<byte[]>.Values.Clear(); _connections.Clear();
    }

    internal static void Release(ZDOID id)
    {
        Store<float>.Values.Remove(id); Store<Vector3>.Values.Remove(id); Store<Quaternion>.Values.Remove(id);
        Store<int>.Values.Remove(id); Store<long>.Values.Remove(id); Store<string>.Values.Remove(id);
        Store<byte[]>.Values.Remove(id); _connections.Remove(id);
    }

    private static void Fill<T>(ZDOID id, ref FastIterableKeyValues<int, T> target)
    {
        target ??= new FastIterableKeyValues<int, T>();
        Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values);
        target.Fill(values);
    }

    public static void GetData(ZDOID id, ref FastIterableKeyValues<int, float> floats, ref FastIterableKeyValues<int, Vector3> vecs,
        ref FastIterableKeyValues<int, Quaternion> quats, ref FastIterableKeyValues<int, int> ints, ref FastIterableKeyValues<int, long> longs,
        ref FastIterableKeyValues<int, string> strings, ref FastIterableKeyValues<int, byte[]> byteArrays, ref ZDOConnection connection)
    {
        Fill(id, ref floats); Fill(id, ref vecs); Fill(id, ref quats); Fill(id, ref ints);
        Fill(id, ref longs); Fill(id, ref strings); Fill(id, ref byteArrays);
        _connections.TryGetValue(id, out connection);
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; _position = position; _prefab = prefab; }

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public int GetPrefab() => _prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    // Sectors are 64 m squares centred on the origin.
    public Vector2s GetSector() => new Vector2s(Mathf.FloorToInt((_position.x + 32f) / 64f), Mathf.FloorToInt((_position.z + 32f) / 64f));

    public void Set(int hash, float value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, Vector3 value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, Quaternion value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, int value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, long value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, string value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, byte[] value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    // A ZDOID is kept as two longs, "<name>_u" and "<name>_i".
    public void Set(string name, ZDOID id)
    {
        Set((name + "_u").GetStableHashCode(), id.UserID);
        Set((name + "_i").GetStableHashCode(), (long)id.ID);
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => ZDOExtraData.SetConnection(m_uid, new ZDOConnection(type, target));

    public bool GetFloat(int hash, out float value) => ZDOExtraData.TryGet(m_uid, hash, out value);
    public bool GetVec3(int hash, out Vector3 value) => ZDOExtraData.TryGet(m_uid, hash, out value);
    public bool GetInt(int hash, out int value) => ZDOExtraData.TryGet(m_uid, hash, out value);
    public bool GetString(int hash, out string value) => ZDOExtraData.TryGet(m_uid, hash, out value);

    public bool GetBool(int hash, out bool value)
    {
        bool found = GetInt(hash, out int stored);
        value = stored != 0;
        return found;
    }

    public void Remove(int hash)
    {
        ZDOExtraData.Remove<float>(m_uid, hash); ZDOExtraData.Remove<Vector3>(m_uid, hash); ZDOExtraData.Remove<Quaternion>(m_uid, hash);
        ZDOExtraData.Remove<int>(m_uid, hash); ZDOExtraData.Remove<long>(m_uid, hash); ZDOExtraData.Remove<string>(m_uid, hash);
        ZDOExtraData.Remove<byte[]>(m_uid, hash);
    }

    public void RemoveZDOID(string name)
    {
        Remove((name + "_u").GetStableHashCode());
        Remove((name + "_i").GetStableHashCode());
    }
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
        ZDOExtraData.Clear();
    }

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    internal void SetZDO(ZDO zdo) => m_zdo = zdo;

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;

    public void ClaimOwnership()
    {
        if (!m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // Copies the ZDO's "<Type>.<field>" overrides into the components' public fields.
    public void LoadFields()
    {
        if (!m_zdo.GetBool("HasFields".GetStableHashCode(), out bool hasFields) || !hasFields) return;
        foreach (MonoBehaviour component in GetComponentsInChildren<MonoBehaviour>())
        {
            string type = component.GetType().Name;
            if (!m_zdo.GetBool(("HasFields" + type).GetStableHashCode(), out bool hasType) || !hasType) continue;
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                int hash = (type + "." + field.Name).GetStableHashCode();
                if (TryReadField(field.FieldType, hash, out object value)) field.SetValue(component, value);
            }
        }
    }

    private bool TryReadField(System.Type type, int hash, out object value)
    {
        value = null;
        bool found = false;
        if (type == typeof(int)) { found = m_zdo.GetInt(hash, out int v); value = v; }
        else if (type == typeof(float)) { found = m_zdo.GetFloat(hash, out float v); value = v; }
        else if (type == typeof(bool)) { found = m_zdo.GetBool(hash, out bool v); value = v; }
        else if (type == typeof(Vector3)) { found = m_zdo.GetVec3(hash, out Vector3 v); value = v; }
        else if (type == typeof(string)) { found = m_zdo.GetString(hash, out string v); value = v; }
        else if ((type == typeof(GameObject) || type == typeof(ItemDrop)) && m_zdo.GetString(hash, out string prefabName))
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            value = type == typeof(GameObject) ? prefab : prefab ? prefab.GetComponent<ItemDrop>() : null;
            found = value != null;
        }
        return found;
    }
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    // Loads the ZDO's object: a copy of its prefab, placed where the ZDO is, with its field overrides.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject copy = Instantiate(GetPrefab(zdo.GetPrefab()), null, false);
        copy.transform.position = zdo.GetPosition();
        copy.transform.rotation = zdo.GetRotation();
        ZNetView view = copy.GetComponent<ZNetView>();
        view.SetZDO(zdo);
        m_instances[zdo] = view;
        view.LoadFields();
        return copy;
    }

    public void Destroy(GameObject gameObject)
    {
        ZNetView view = gameObject.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        m_instances.Remove(zdo);
        ZDOMan.instance.DestroyZDO(zdo);
        Object.Destroy(gameObject);
    }
}

public class ItemDrop : MonoBehaviour { }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Transform m_eye;
    // What the host puts under the crosshair and where it makes the player look.
    public GameObject m_crosshairObject;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_tookInput;
    private GameObject m_hovering;

    public Vector3 GetLookDir() => m_lookDir;

    public GameObject GetHoverObject() => m_hovering;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_tookInput = TakeInput();
        UpdateHover();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover() => m_hovering = m_crosshairObject ? m_crosshairObject : null;
}

public class PlayerController : MonoBehaviour
{
    public bool m_tookInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() => m_tookInput = TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;

    private void Awake() => instance = this;
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private TextMeshProUGUI bodyText;

    // The body text is the popup's first label.
    private void Awake()
    {
        instance = this;
        bodyText = GetComponentInChildren<TextMeshProUGUI>(true);
    }
}

public class Chat : MonoBehaviour
{
    private bool m_focused;
    public static Chat instance { get; private set; }
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;

    // Return opens the chat's input line and closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
    }
}

public class Console : MonoBehaviour
{
    private static Console instance;
    private bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }
}

public class Menu : MonoBehaviour
{
    private static Menu instance;
    private bool m_visible;
    private void Awake() => instance = this;
    public static bool IsActive() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui instance;
    private bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Tab)) m_visible = !m_visible;
    }
}

public class Minimap : MonoBehaviour
{
    private static Minimap instance;
    private bool m_largeMap;
    private void Awake() => instance = this;
    public static bool IsOpen() => instance && instance.m_largeMap;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.M)) m_largeMap = !m_largeMap;
    }
}

// A text prompt such as a sign's; nothing in this stand-in opens it.
public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public int m_freeFlyFrame = -1;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Visible = false;
    }

    // Records the frame the free-fly camera last moved with the input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFreeFly() => m_freeFlyFrame = Time.frameCount;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; } = true;
    public static void Show() => Visible = true;
}

// The host sets each frame's keys and wheel.
public static class ZInput
{
    private static HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
    private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
    private static HashSet<int> _buttonsPressed = new HashSet<int>();
    private static float _wheel;

    public static void SetFrame(IEnumerable<KeyCode> pressed, IEnumerable<KeyCode> held, IEnumerable<int> buttonsPressed, float wheel)
    {
        _pressed = new HashSet<KeyCode>(pressed);
        _held = new HashSet<KeyCode>(held);
        _held.UnionWith(_pressed);
        _buttonsPressed = new HashSet<int>(buttonsPressed);
        _wheel = wheel;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => _pressed.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => _held.Contains(key);
    public static bool GetMouseButtonDown(int button) => _buttonsPressed.Contains(button);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => _wheel;
}
