/*
 * Lets the player inspect and edit one networked object's ZDO as two tables of text rows. ReadKeys
 * lists the object's stored typed keys, its position and rotation, keys the catalog expects for
 * its components, and keys seen earlier on the same prefab. ReadFields lists the public component
 * fields and shows any override stored under a "Type.Field" hash. Every apply, remove or reset
 * path parses the UI text first, then takes ownership, writes the ZDO, pushes the value onto the
 * loaded object and updates the row's text in place. The bulk variants repeat the ZDO write for
 * every candidate found by radius or sector. The only state that outlives a call is the per-prefab
 * map of keys seen this session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Tractor;
/// <summary>
/// Static, so every method works only on the ZDO, view and row it is given, apart from the shared
/// per-prefab observed-key map.
/// </summary>
public static class ZdoEditor
{
    /// <summary>
    /// Rows with these names are built by AddNativeRows from the ZDO's own transform and carry hash
    /// 0 rather than a key hash.
    /// </summary>
    public const string PositionName = "Position";
    public const string RotationName = "Rotation";
    /// <summary>
    /// Rows are collected in a fixed order and sorted by name only at the end. Catalog keys are
    /// added before observed keys so that HasKeyRow can skip keys already listed, and recording
    /// comes after both so rows invented as placeholders are never saved as observed. A null
    /// hiddenHashes is allowed and hides nothing.
    /// </summary>
    public static List<ZdoKeyRow> ReadKeys(ZDO zdo, ZNetView netView, HashSet<int> hiddenHashes)
    {
        ZdoData data = ZdoData.Read(zdo);
        var rows = new List<ZdoKeyRow>();
        AddNativeRows(rows, zdo);
        // Each typed collection comes from the single ZdoData snapshot, so all rows reflect the
        // ZDO at the same moment.
        AddRows(rows, ZdoKeyType.Float,  data.Floats,  FormatFloat);
        AddRows(rows, ZdoKeyType.Vector3, data.Vec3s, FormatVector3);
        AddRows(rows, ZdoKeyType.Quaternion, data.Quaternions, FormatQuaternion);
        AddIntRows(rows, data.Ints);
        AddRows(rows, ZdoKeyType.Long, data.Longs, FormatLong);
        // Strings are escaped so multi-line values fit a single-line field, and Unescape reverses
        // this when the text is applied.
        AddRows(rows, ZdoKeyType.String, data.Strings, Escape);
        AddRows(rows, ZdoKeyType.Bytes, data.ByteArrays, FormatBytes);

        ZDOConnection connection = data.Connection;
        // A connection is shown as read-only text with hash 0. TryParseKeyValue rejects edits to
        // it, and it is never recorded as observed.
        if (connection != null && connection.m_type != ZDOExtraData.ConnectionType.None)
        {
            rows.Add(new ZdoKeyRow(
                ZdoKeyType.Connection, 0, "connection",
                $"{connection.m_type} -> {connection.m_target}", false));
        }

        AddKnownKeyRows(rows, data, netView);
        // The stored hashes are gathered again here so that observed keys the object actually
        // holds are not added a second time as placeholders.
        AddObservedKeyRows(zdo, rows, data.GetHashes());
        RecordObservedKeys(zdo, rows, hiddenHashes);
        RemoveHiddenRows(rows, hiddenHashes);
        rows.Sort(CompareKeyRows);
        return rows;
    }

    // Separate so it only runs once.
    private static readonly int HasFieldsHashCode = HasFieldsKey.GetStableHashCode();
    /// <summary>
    /// Joined with a component type name to build a per-component flag key, for example "HasFields"
    /// + "Foo" gives "HasFieldsFoo". TryApplyField and BulkApplyField set that flag along with the
    /// global one.
    /// </summary>
    private const string HasFieldsKey = "HasFields";

    /// <summary>
    /// Position and rotation are not extra-data keys, so they are read through the ZDO accessors
    /// and marked native. Removal and bulk copy refuse native rows.
    /// </summary>
    private static void AddNativeRows(List<ZdoKeyRow> rows, ZDO zdo)
    {
        rows.Add(new ZdoKeyRow(ZdoKeyType.Vector3, 0, PositionName,
            FormatVector3(zdo.GetPosition()), false, false, isNative: true));
        rows.Add(new ZdoKeyRow(ZdoKeyType.Quaternion, 0, RotationName,
            FormatQuaternion(zdo.GetRotation()), false, false, isNative: true));
    }

    // Every key seen on a prefab stays in `_observedKeys` for the whole session. That finds rarely-touched keys,
    // but it can't list keys that never have been seen.
    private static readonly Dictionary<int, Dictionary<int, ZdoKnownKey>> _observedKeys = new();

    // Shows rows that were seen on this prefab before but the target doesn't store, so they're still fixable here.
    // Every client is doing the same bookkeeping for itself so none of this syncs.
    private static void AddObservedKeyRows(ZDO zdo, List<ZdoKeyRow> rows, HashSet<int> storedHashes)
    {
        int prefab = zdo.GetPrefab();
        if (!_observedKeys.TryGetValue(prefab, out Dictionary<int, ZdoKnownKey> keys)) return;
        foreach (KeyValuePair<int, ZdoKnownKey> pair in keys)
        {
            // Skips keys the object stores, which are already listed with real values, and keys
            // AddKnownKeyRows has already added as placeholders, so each hash shows at most once.
            if (storedHashes.Contains(pair.Key) || HasKeyRow(rows, pair.Key)) continue;
            ZdoKnownKey known = pair.Value;
            // The placeholder shows the type's default text, for example "0, 0, 0, 1" for a
            // quaternion, and is marked missing until a value is written.
            rows.Add(new ZdoKeyRow(known.Type, known.Hash, known.Name,
                GetDefaultKeyText(known.Type, known.IsBool), known.IsBool,
                isMissing: true));
        }
    }
    /// <summary>
    /// Only rows backed by a stored value are recorded. The first sighting of a hash wins, so its
    /// name, type and bool flag never change later in the session.
    /// </summary>
    private static void RecordObservedKeys(ZDO zdo, List<ZdoKeyRow> rows, HashSet<int> hiddenHashes)
    {
        int prefab = zdo.GetPrefab();
        // The map for a prefab is created on its first read even when nothing gets recorded, so
        // later reads always find an entry.
        if (!_observedKeys.TryGetValue(prefab, out Dictionary<int, ZdoKnownKey> keys))
        {
            keys = new Dictionary<int, ZdoKnownKey>();
            _observedKeys[prefab] = keys;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            ZdoKeyRow row = rows[i];
            // Native rows and the connection share hash 0, and missing rows are guesses, so
            // none of them may enter the map.
            if (row.IsNative || row.Type == ZdoKeyType.Connection || row.IsMissing || keys.ContainsKey(row.Hash)) continue;
            // A hidden key must stay gone, not come back the next time around.
            if (hiddenHashes != null && hiddenHashes.Contains(row.Hash)) continue;
            keys.Add(row.Hash, new ZdoKnownKey(row.Name, row.Hash, row.Type, row.IsBool));
        }
    }

    /// <summary>
    /// A linear scan over the current rows, called once per observed key, so the cost grows with
    /// rows times observed keys.
    /// </summary>
    private static bool HasKeyRow(List<ZdoKeyRow> rows, int hash)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Hash == hash) return true;
        }
        return false;
    }
    private static void RemoveHiddenRows(List<ZdoKeyRow> rows, HashSet<int> hiddenHashes)
    {
        // A null or empty set leaves the list unchanged, which also covers callers that hide
        // nothing.
        if (hiddenHashes == null || hiddenHashes.Count == 0) return;
        // Walks backwards so that RemoveAt does not shift rows the loop has not checked yet.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            if (hiddenHashes.Contains(rows[i].Hash)) rows.RemoveAt(i);
        }
    }
    private static void AddKnownKeyRows(List<ZdoKeyRow> rows, ZdoData data, ZNetView netView)
    {
        // Without a live instance there are no components to ask the catalog about, so only stored
        // and observed keys are listed.
        if (!netView || !netView.IsValid()) return;

        HashSet<int> storedHashes = data.GetHashes();
        var known = new Dictionary<int, ZdoKnownKey>();
        // Includes child objects, so keys expected by any component under the view are offered.
        MonoBehaviour[] components = netView.GetComponentsInChildren<MonoBehaviour>();
        for (int i = 0; i < components.Length; i++)
        {
            if (!components[i]) continue;
            // Lookup is by type name, so different components on one object merge into the same
            // known dictionary, keyed by hash, without duplicates.
            ZdoCatalog.CollectKnownKeys(components[i].GetType().Name, known);
        }

        foreach (KeyValuePair<int, ZdoKnownKey> pair in known)
        {
            ZdoKnownKey key = pair.Value;
            // A stored key already has a row with its real value from AddRows or AddIntRows.
            if (storedHashes.Contains(key.Hash)) continue;
            rows.Add(new ZdoKeyRow(key.Type, key.Hash, key.Name,
                GetDefaultKeyText(key.Type, key.IsBool), key.IsBool,
                isMissing: true));
        }
    }

    /// <summary>
    /// Requires a live netView, because field values and types come from the loaded components
    /// rather than from the ZDO.
    /// </summary>
    public static List<ZdoFieldRow> ReadFields(ZDO zdo, ZNetView netView)
    {
        var stored = ZdoData.Read(zdo);
        HashSet<int> storedHashes = stored.GetHashes();
        var rows = new List<ZdoFieldRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        MonoBehaviour[] components = netView.GetComponentsInChildren<MonoBehaviour>();
        for (int c = 0; c < components.Length; c++)
        {
            MonoBehaviour component = components[c];
            if (!component) continue;
            Type type = component.GetType();
            // Only public instance fields are read, and IsLoadableField then narrows them to the
            // seven types the parse, write and read helpers support.
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            ZdoCatalog.Register(HasFieldsKey + type.Name);
            for (int f = 0; f < fields.Length; f++)
            {
                FieldInfo field = fields[f];
                if (!IsLoadableField(field.FieldType)) continue;

                // The override key is the component type name, a dot and the field name, hashed
                // with GetStableHashCode. Two components of the same type on one object therefore
                // share a key.
                string fieldName = type.Name + "." + field.Name;
                var hashCode = fieldName.GetStableHashCode();
                bool hasOverride = storedHashes.Contains(hashCode);
                // When two components of the same type are present, only the first one met gets a
                // row, and its live value is the fallback shown.
                if (!seen.Add(fieldName)) continue;
                rows.Add(new ZdoFieldRow(component, field,
                    ReadFieldText(zdo, field, component, hashCode, hasOverride),
                    hasOverride));
            }
        }

        rows.Sort(CompareFieldRows);
        return rows;
    }

    /// <summary>
    /// The text is parsed before ownership is claimed, so invalid input never changes the owner. On
    /// success the row shows the reformatted value, for example "1.50" on a float row becomes
    /// "1.5".
    /// </summary>
    public static bool TryApplyKey(ZdoTarget target, ZdoKeyRow row, string text, out string error)
    {
        if (!TryParseKeyValue(row, text, out object value, out error)) return false;
        if (row.IsNative) return TryApplyNative(target, row, value, out error);
        if (!TryClaimOwnership(target, out ZDO zdo, out ZNetView netView, out error)) return false;

        SetKeyValue(zdo, row, value);
        // This runs after the ZDO write, so a component setter that reads the ZDO back sees the
        // new value.
        ApplyLiveSetters(netView, row, value);
        row.IsMissing = false;
        row.ValueText = FormatKeyValue(row, value);
        return true;
    }
    
    private static bool TryApplyNative(ZdoTarget target, ZdoKeyRow row, object value, out string error)
    {
        if (!TryClaimOwnership(target, out ZDO zdo, out ZNetView netView, out error)) return false;

        // Native rows are only position, a Vector3, or rotation, a Quaternion, so the row type
        // alone picks the branch.
        if (row.Type == ZdoKeyType.Vector3)
        {
            var vector = (Vector3)value;
            zdo.SetPosition(vector);
            // Moves the loaded object as well as its ZDO. Without a valid view only the ZDO
            // changes.
            if (netView && netView.IsValid()) netView.transform.position = vector;
            // The text is read back from the ZDO instead of the parsed value, so the row shows
            // exactly what was stored.
            row.ValueText = FormatVector3(zdo.GetPosition());
        }
        else
        {
            var rotation = (Quaternion)value;
            zdo.SetRotation(rotation);
            if (netView && netView.IsValid()) netView.transform.rotation = rotation;
            row.ValueText = FormatQuaternion(zdo.GetRotation());
        }
        return true;
    }

    public static bool TryApplyField(ZdoTarget target, ZdoFieldRow row, string text, out string error)
    {
        // A prefab-typed field gives two values: the prefab name to store in the ZDO and the
        // object or ItemDrop to assign to the live field.
        if (!TryParseFieldValue(row.Field.FieldType, text, out object zdoValue, out object liveValue, out error)) return false;
        // This check runs before ownership is claimed, so rejecting a reference to the object's
        // own part leaves the ZDO untouched.
        if (ZdoFieldRow.IsPartOfSelf(row.Component, liveValue))
        {
            error = "That is a part of this object. Enter a prefab name such as 'fx_crit'.";
            return false;
        }

        if (!TryClaimOwnership(target, out ZDO zdo, out ZNetView netView, out error)) return false;

        string componentName = row.ComponentType.Name;
        // The global flag and the per-component flag are set before the value, so both are in
        // place when LoadFields runs on the view.
        zdo.Set(HasFieldsHashCode, true);
        zdo.Set(HasFieldsKey + componentName, true);
        SetFieldValue(zdo, row, zdoValue);
        if (netView && netView.IsValid()) netView.LoadFields();
        // Assigns the live value directly as well, which is the only way a prefab reference
        // reaches this client's component as an object rather than a name.
        if (row.Component) row.Field.SetValue(row.Component, liveValue);

        row.HasOverride = true;
        // The row shows the ZDO form, which for prefab fields is the stored prefab name.
        row.ValueText = FormatFieldValue(zdoValue);
        return true;
    }

    public static bool TryResetField(ZdoTarget target, ZdoFieldRow row, out string error)
    {
        if (!TryClaimOwnership(target, out ZDO zdo, out ZNetView netView, out error)) return false;

        // Only the override key is removed. The HasFields flags stay set on the ZDO.
        zdo.Remove(row.Hash);
        // The prefab's value is copied back first, so the live field does not keep the overridden
        // value after the key is gone.
        RestorePrefabField(zdo, row);
        if (netView && netView.IsValid()) netView.LoadFields();

        row.HasOverride = false;
        // When the component no longer exists the old text remains, though HasOverride is cleared.
        if (row.Component) row.ValueText = FormatFieldValue(row.Field.GetValue(row.Component));
        return true;
    }
    /// <summary>
    /// Looks up the prefab by the ZDO's prefab hash and takes the first component of exactly the
    /// row's type, inactive children included, as the template. Nothing happens if the scene,
    /// prefab, template or live component is missing.
    /// </summary>
    private static void RestorePrefabField(ZDO zdo, ZdoFieldRow row)
    {
        if (!ZNetScene.instance) return;
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        if (!prefab) return;

        Component template = null;
        Component[] components = prefab.GetComponentsInChildren(row.ComponentType, true);
        for (int i = 0; i < components.Length; i++)
        {
            // GetComponentsInChildren also returns subclasses, so an exact type match keeps a
            // derived component from serving as the template.
            if (components[i].GetType() != row.ComponentType) continue;
            template = components[i];
            break;
        }
        if (!template || !row.Component) return;
        row.Field.SetValue(row.Component, row.Field.GetValue(template));
    }
    public static bool TryRemoveKey(ZdoTarget target, ZdoKeyRow row, out string error)
    {
        if (row.IsNative)
        {
            // Position and rotation are always present on a ZDO, so they cannot be removed.
            error = "'" + row.Name + "' is always set.";
            return false;
        }

        if (!TryClaimOwnership(target, out ZDO zdo, out _, out error)) return false;
        zdo.Remove(row.Hash);

        // A `_u` (user ID) or `_i` (instance ID) key is half of a ZDOID, so its partner is dropped with it.
        if (row.Name.EndsWith("_u", StringComparison.Ordinal)
            || row.Name.EndsWith("_i", StringComparison.Ordinal))
        {
            // The two-character suffix is cut off and the rest is passed on, for example "foo_u"
            // gives RemoveZDOID("foo").
            zdo.RemoveZDOID(row.Name.Substring(0, row.Name.Length - 2));
        }
        // The row stays in the table with empty text, and its IsMissing flag is left unchanged.
        row.ValueText = string.Empty;
        return true;
    }

    /// <summary>
    /// Writes the parsed key to every candidate ZDO of the target's prefab and returns how many
    /// were written. candidateCount is set even when parsing fails. Only ZDOs are written here, and
    /// no live setters run.
    /// </summary>
    public static int BulkApplyKey(ZdoTarget target, ZdoKeyRow row, string text, bool zoneOnly,
        out int candidateCount, out string error)
    {
        candidateCount = 0;
        if (row.IsNative)
        {
            error = "'" + row.Name + "' cannot be copied in bulk.";
            return 0;
        }
        if (!TryParseKeyValue(row, text, out object value, out error)) return 0;

        ZDO targetZdo = target.Zdo;
        if (targetZdo == null)
        {
            error = "Target ZDO is gone.";
            return 0;
        }

        // The radius comes from configuration and is ignored when zoneOnly is set. The target
        // always qualifies, since its distance is zero and its sector is its own.
        List<ZDO> candidates = GetCandidates(targetZdo, zoneOnly, PluginConfig.BulkRadius.Value);
        int applied = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            ZDO zdo = candidates[i];
            if (zdo.GetPrefab() != targetZdo.GetPrefab()) continue;
            candidateCount++;
            // Ownership is taken on each ZDO directly through Claim, since the candidates have no
            // views in hand.
            Claim(zdo);
            SetKeyValue(zdo, row, value);

            // `target.NetView` is only a lookup for the clicked object, not permission to
            // edit another object that happens to be loaded.
            if (zdo.m_uid == targetZdo.m_uid)
            {
                row.IsMissing = false;
                row.ValueText = FormatKeyValue(row, value);
            }
            applied++;
        }
        error = null;
        return applied;
    }

    /// <summary>
    /// With matchComponent set, any ZDO whose prefab has a component of exactly the row's type
    /// qualifies, even when its prefab differs from the target's. Otherwise only the target's own
    /// prefab qualifies.
    /// </summary>
    public static int BulkApplyField(ZdoTarget target, ZdoFieldRow row, string text, bool zoneOnly,
        bool matchComponent, out int candidateCount, out string error)
    {
        candidateCount = 0;
        if (!TryParseFieldValue(row.Field.FieldType, text, out object zdoValue, out object liveValue, out error)) return 0;
        if (ZdoFieldRow.IsPartOfSelf(row.Component, liveValue))
        {
            error = "That is a part of this object. Enter a prefab name such as 'fx_crit'.";
            return 0;
        }

        ZDO targetZdo = target.Zdo;
        if (targetZdo == null)
        {
            error = "Target ZDO is gone.";
            return 0;
        }
        if (!ZNetScene.instance)
        {
            error = "ZNetScene is not loaded.";
            return 0;
        }

        List<ZDO> candidates = GetCandidates(targetZdo, zoneOnly, PluginConfig.BulkRadius.Value);
        int applied = 0;
        string componentName = row.ComponentType.Name;
        // The per-component flag hash is computed once here, where TryApplyField sets the flag by
        // name for its single object.
        int componentHash = (HasFieldsKey + componentName).GetStableHashCode();

        for (int i = 0; i < candidates.Count; i++)
        {
            ZDO zdo = candidates[i];
            if (matchComponent)
            {
                // Each candidate's prefab is looked up by its prefab hash, and a ZDO whose prefab
                // is unknown in the scene is skipped.
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (!prefab || !FindComponent(prefab, row.ComponentType)) continue;
            }
            else if (zdo.GetPrefab() != targetZdo.GetPrefab()) continue;

            candidateCount++;
            Claim(zdo);
            zdo.Set(HasFieldsHashCode, true);
            zdo.Set(componentHash, true);
            SetFieldValue(zdo, row, zdoValue);

            // Only candidates with a loaded instance get LoadFields. The rest keep the value in
            // their ZDO alone.
            ZNetView instance = ZNetScene.instance.FindInstance(zdo);
            if (instance && instance.IsValid()) instance.LoadFields();

            // Only the target's row is updated, identified by uid, because the table shows just
            // that object.
            if (zdo.m_uid == targetZdo.m_uid)
            {
                row.HasOverride = true;
                row.ValueText = FormatFieldValue(zdoValue);
            }
            applied++;
        }
        error = null;
        return applied;
    }
    /// <summary>
    /// Returns the first component of exactly the given type, inactive children included, or null.
    /// A subclass alone does not count as a match.
    /// </summary>
    private static Component FindComponent(GameObject gameObject, Type componentType)
    {
        Component[] components = gameObject.GetComponentsInChildren(componentType, true);
        for (int i = 0; i < components.Length; i++)
        {
            if (components[i].GetType() == componentType) return components[i];
        }
        return null;
    }
    /// <summary>
    /// Scans every ZDO the manager tracks, taken from its ID map, and keeps those in the target's
    /// sector or within the radius. Returns an empty list if the manager or the map is missing.
    /// </summary>
    private static List<ZDO> GetCandidates(ZDO target, bool zoneOnly, float radius)
    {
        var candidates = new List<ZDO>();
        ZDOMan man = ZDOMan.instance;
        if (man == null) return candidates;
        Dictionary<ZDOID, ZDO> objects = Access.ZdosById(man);
        if (objects == null) return candidates;

        Vector3 position = target.GetPosition();
        Vector2s sector = target.GetSector();
        // Squared distances are compared to avoid a square root. With radius 10 the limit is 100,
        // so an object at offset (6, 0, 8) has exactly 100 and is kept, since only values greater
        // than the limit are skipped.
        float radiusSq = radius * radius;
        foreach (KeyValuePair<ZDOID, ZDO> pair in objects)
        {
            ZDO zdo = pair.Value;
            if (zdo == null) continue;
            if (zoneOnly)
            {
                if (zdo.GetSector() != sector) continue;
            }
            else if ((zdo.GetPosition() - position).sqrMagnitude > radiusSq) continue;
            candidates.Add(zdo);
        }
        return candidates;
    }

    /// <summary>
    /// Takes ownership through the live view when it is valid, and otherwise sets the owner on the
    /// bare ZDO. Fails only when the target's ZDO is gone, and then leaves netView null.
    /// </summary>
    private static bool TryClaimOwnership(ZdoTarget target, out ZDO zdo, out ZNetView netView, out string error)
    {
        error = null;
        zdo = target.Zdo;
        netView = null;
        if (zdo == null)
        {
            error = "Target ZDO is gone.";
            return false;
        }
        netView = target.NetView;
        if (netView && netView.IsValid()) netView.ClaimOwnership();
        else Claim(zdo);
        return true;
    }

    private static void Claim(ZDO zdo)
    {
        // Ownership is only changed when this session does not already own the ZDO, so repeated
        // claims do nothing.
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // Alongside the ZDO write, so the component's setters run and objects that don't read this ZDO key back get the value too.
    private static void ApplyLiveSetters(ZNetView netView, ZdoKeyRow row, object value)
    {
        // Connections have no setter, and without a valid view there are no components to call.
        if (!netView || !netView.IsValid() || row.Type == ZdoKeyType.Connection) return;

        // A key such as "flying_above" leads to a search for SetFlyingAbove on every component
        // under the view. Every matching component is called, and a failing setter is logged
        // without stopping the rest.
        string methodName = "Set" + ToPascalCase(row.Name);
        MonoBehaviour[] components = netView.GetComponentsInChildren<MonoBehaviour>();
        for (int i = 0; i < components.Length; i++)
        {
            MonoBehaviour component = components[i];
            if (!component) continue;
            MethodInfo method = FindSetter(component.GetType(), methodName, value, row.IsBool);
            if (method == null) continue;
            try
            {
                // Invocation exceptions are caught per component, so one failure does not stop the
                // remaining setters or undo the ZDO write.
                method.Invoke(component, new[]{ ConvertSetterArgument(method.GetParameters()[0].ParameterType, value) });
            }
            catch (Exception error)
            {
                Tractor.LogWarning($"{component.GetType().Name}.{methodName} failed: {error.Message}");
            }
        }
    }

    /// <summary>
    /// Matches by name, a single parameter, and either the exact runtime type of the value or a
    /// bool parameter for an int value on a boolean key. For example, value 1 on a boolean row
    /// matches SetX(bool), not SetX(int) alone.
    /// </summary>
    private static MethodInfo FindSetter(Type type, string methodName, object value, bool isBooleanKey)
    {
        Type valueType = value.GetType();
        MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
        for (int i = 0; i < methods.Length; i++)
        {
            MethodInfo method = methods[i];
            if (method.Name != methodName) continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 1) continue;
            Type parameter = parameters[0].ParameterType;
            if (parameter == valueType) return method;
            if (isBooleanKey && parameter == typeof(bool) && valueType == typeof(int)) return method;
        }
        return null;
    }

    // Only `bool` differs, boolean ZDO keys hold 0/1.
    private static object ConvertSetterArgument(Type parameterType, object value)
    {
        // For example, an int value of 1 becomes true and 0 becomes false.
        if (parameterType == typeof(bool) && value is int intValue) return intValue != 0;
        return value;
    }

    // `flying_above` -> `FlyingAbove`.
    private static string ToPascalCase(string name)
    {
        // Underscores are dropped and the next character is upper-cased. The first character is
        // always upper-cased, and other characters keep their case.
        var builder = new StringBuilder(name.Length);
        bool upper = true;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_')
            {
                upper = true;
                continue;
            }
            builder.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = false;
        }
        return builder.ToString();
    }
    /// <summary>
    /// Gives the placeholder text shown for a key the object does not store. Quaternion defaults to
    /// identity (w = 1), strings and bytes default to empty, and the connection has no default.
    /// </summary>
    private static string GetDefaultKeyText(ZdoKeyType type, bool isBool)
    {
        switch (type)
        {
            case ZdoKeyType.Float:
            case ZdoKeyType.Long: return "0";
            case ZdoKeyType.Int: return isBool ? "false" : "0";
            case ZdoKeyType.Vector3: return "0, 0, 0";
            case ZdoKeyType.Quaternion: return "0, 0, 0, 1";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// A connection row matches no case, so nothing is written. The casts rely on TryParseKeyValue
    /// having produced the matching CLR type.
    /// </summary>
    private static void SetKeyValue(ZDO zdo, ZdoKeyRow row, object value)
    {
        switch (row.Type)
        {
            case ZdoKeyType.Float: zdo.Set(row.Hash, (float)value); break;
            case ZdoKeyType.Vector3: zdo.Set(row.Hash, (Vector3)value); break;
            case ZdoKeyType.Quaternion: zdo.Set(row.Hash, (Quaternion)value); break;
            case ZdoKeyType.Int: zdo.Set(row.Hash, (int)value); break;
            case ZdoKeyType.Long: zdo.Set(row.Hash, (long)value); break;
            case ZdoKeyType.String: zdo.Set(row.Hash, (string)value); break;
            case ZdoKeyType.Bytes: zdo.Set(row.Hash, (byte[])value); break;
        }
    }
    /// <summary>
    /// The chain of types must match IsLoadableField and TryParseFieldValue. A field type outside
    /// it is ignored without any error.
    /// </summary>
    private static void SetFieldValue(ZDO zdo, ZdoFieldRow row, object value)
    {
        Type fieldType = row.Field.FieldType;
        if (fieldType == typeof(int)) zdo.Set(row.Hash, (int)value);
        else if (fieldType == typeof(float)) zdo.Set(row.Hash, (float)value);
        else if (fieldType == typeof(bool)) zdo.Set(row.Hash, (bool)value);
        else if (fieldType == typeof(Vector3)) zdo.Set(row.Hash, (Vector3)value);
        else if (fieldType == typeof(string)) zdo.Set(row.Hash, (string)value);

        // The ZDO keeps the prefab's name.
        else if (fieldType == typeof(GameObject) || fieldType == typeof(ItemDrop)) zdo.Set(row.Hash, (string)value);
    }

    // --- Parsing ------------------------------------------------------------

    private static bool TryParseKeyValue(ZdoKeyRow row, string text, out object value, out string error)
    {
        value = null;
        switch (row.Type)
        {
            case ZdoKeyType.Float:
                if (!TryParseFloat(text, out float floatValue, out error)) return false;
                value = floatValue;
                return true;
            case ZdoKeyType.Vector3:
                if (!TryParseVector3(text, out Vector3 vector, out error)) return false;
                value = vector;
                return true;
            case ZdoKeyType.Quaternion:
                if (!TryParseQuaternion(text, out Quaternion quaternion, out error)) return false;
                value = quaternion;
                return true;
            case ZdoKeyType.Int:
                // Checked first, so `phantom: false` never becomes a prefab name hash.
                if (row.IsBool)
                {
                    if (!TryParseBool(text, out bool asBool, out error)) return false;
                    // Boolean keys are stored as ints, so "true" or "1" gives 1 and "false" or "0"
                    // gives 0.
                    value = asBool ? 1 : 0;
                    return true;
                }
                if (!TryParseInt(text, out int intValue, out error))
                {
                    // A typed prefab name is stored as its hash.
                    string typed = text.Trim();
                    if (typed.Length == 0)
                    {
                        error = "Enter a whole number or a prefab name.";
                        return false;
                    }
                    error = null;
                    value = typed.GetStableHashCode();
                    return true;
                }
                value = intValue;
                return true;
            case ZdoKeyType.Long:
                if (!TryParseLong(text, out long longValue, out error)) return false;
                value = longValue;
                return true;
            case ZdoKeyType.String:
                // Any text is valid for a string key. An empty field stores the empty string.
                value = Unescape(text);
                error = null;
                return true;
            case ZdoKeyType.Bytes:
                try
                {
                    // The text is trimmed first, so surrounding whitespace is not counted as
                    // invalid Base64.
                    value = Convert.FromBase64String(text.Trim());
                    error = null;
                    return true;
                }
                catch (FormatException)
                {
                    error = "Expected a Base64 string.";
                    return false;
                }
            default:
                error = "Connections are read-only.";
                return false;
        }
    }

    // The prefab name the ZDO stores is what other clients restore; the object itself is what this client reads back.
    private static bool TryParseFieldValue(Type fieldType, string text, out object zdoValue, out object liveValue, out string error)
    {
        zdoValue = null;
        liveValue = null;
        error = null;

        if (fieldType == typeof(int))
        {
            if (!TryParseInt(text, out int value, out error)) return false;
            zdoValue = value;
            liveValue = value;
            return true;
        }
        if (fieldType == typeof(float))
        {
            if (!TryParseFloat(text, out float value, out error)) return false;
            zdoValue = value;
            liveValue = value;
            return true;
        }
        if (fieldType == typeof(bool))
        {
            if (!TryParseBool(text, out bool value, out error)) return false;
            zdoValue = value;
            liveValue = value;
            return true;
        }
        if (fieldType == typeof(Vector3))
        {
            if (!TryParseVector3(text, out Vector3 value, out error)) return false;
            zdoValue = value;
            liveValue = value;
            return true;
        }
        if (fieldType == typeof(string))
        {
            string value = Unescape(text);
            zdoValue = value;
            liveValue = value;
            return true;
        }
        if (fieldType == typeof(GameObject))
        {
            if (!TryGetPrefab(text, out GameObject prefab, out error)) return false;
            // The ZDO stores the prefab's name as given by prefab.name, which is what
            // SetFieldValue writes as a string.
            zdoValue = prefab.name;
            liveValue = prefab;
            return true;
        }
        if (fieldType == typeof(ItemDrop))
        {
            if (!TryGetPrefab(text, out GameObject prefab, out error)) return false;
            // The prefab's own object must carry an ItemDrop. Components on its children are not
            // searched.
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (!item)
            {
                error = "Prefab '" + prefab.name + "' has no ItemDrop component.";
                return false;
            }
            zdoValue = prefab.name;
            liveValue = item;
            return true;
        }
        error = "Unsupported field type: " + fieldType.Name + ".";
        return false;
    }

    /// <summary>
    /// Looks up a prefab by trimmed name through the scene. It fails with a message when the text
    /// is blank, the scene is not loaded, or no prefab of that name exists.
    /// </summary>
    private static bool TryGetPrefab(string text, out GameObject prefab, out string error)
    {
        prefab = null;
        error = null;
        string name = text.Trim();
        if (name.Length == 0)
        {
            error = "Enter a prefab name.";
            return false;
        }
        if (!ZNetScene.instance)
        {
            error = "ZNetScene is not loaded.";
            return false;
        }
        prefab = ZNetScene.instance.GetPrefab(name);
        if (!prefab)
        {
            error = "No prefab named '" + name + "'.";
            return false;
        }
        return true;
    }

    private static bool TryParseFloat(string text, out float value, out string error)
    {
        error = null;
        // The invariant culture accepts "1.5". NaN and infinities are rejected, so every stored
        // float is finite.
        if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || float.IsNaN(value) || float.IsInfinity(value))
        {
            error = "'" + text + "' is not a valid number.";
            return false;
        }
        return true;
    }

    private static bool TryParseInt(string text, out int value, out string error)
    {
        error = null;
        // Integer style allows surrounding whitespace and a leading sign but no decimal point, so
        // "2.0" fails here.
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = "'" + text + "' is not a whole number.";
            return false;
        }
        return true;
    }

    private static bool TryParseLong(string text, out long value, out string error)
    {
        error = null;
        if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = "'" + text + "' is not a whole number.";
            return false;
        }
        return true;
    }

    private static bool TryParseBool(string text, out bool value, out string error)
    {
        error = null;
        string trimmed = text.Trim();
        // Accepts "true" or "false" in any case, plus "1" and "0". Text such as "yes" or "2" is
        // rejected.
        if (bool.TryParse(trimmed, out value)) return true;
        if (trimmed == "1") { value = true; return true; }
        if (trimmed == "0") { value = false; return true; }
        error = "'" + text + "' is not true or false.";
        return false;
    }

    private static bool TryParseVector3(string text, out Vector3 value, out string error)
    {
        value = Vector3.zero;
        // Commas, spaces and semicolons all separate values, and repeated separators collapse, so
        // "1, 2; 3" gives three parts. For the same reason a decimal comma cannot be used.
        string[] parts = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            error = "Expected three numbers: x, y, z.";
            return false;
        }
        if (!TryParseFloat(parts[0], out float x, out error)) return false;
        if (!TryParseFloat(parts[1], out float y, out error)) return false;
        if (!TryParseFloat(parts[2], out float z, out error)) return false;
        value = new Vector3(x, y, z);
        return true;
    }

    private static bool TryParseQuaternion(string text, out Quaternion value, out string error)
    {
        value = Quaternion.identity;
        // The four parts are taken as raw x, y, z and w with no normalisation, so the text shown
        // by FormatQuaternion parses back to the same value.
        string[] parts = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            error = "Expected four numbers: x, y, z, w.";
            return false;
        }
        if (!TryParseFloat(parts[0], out float x, out error)) return false;
        if (!TryParseFloat(parts[1], out float y, out error)) return false;
        if (!TryParseFloat(parts[2], out float z, out error)) return false;
        if (!TryParseFloat(parts[3], out float w, out error)) return false;
        value = new Quaternion(x, y, z, w);
        return true;
    }
    private static bool IsLoadableField(Type fieldType)
    {
        // The same seven types are handled by TryParseFieldValue, SetFieldValue and
        // TryReadZdoValue, so a type added here needs a branch in each of them.
        return fieldType == typeof(int)
            || fieldType == typeof(float)
            || fieldType == typeof(bool)
            || fieldType == typeof(Vector3)
            || fieldType == typeof(string)
            || fieldType == typeof(GameObject)
            || fieldType == typeof(ItemDrop);
    }
    private static string ReadFieldText(ZDO zdo, FieldInfo field, MonoBehaviour component, int hash, bool hasOverride)
    {
        // The stored override is used only when it can be read as the field's type. Otherwise the
        // live component value is shown.
        if (hasOverride && TryReadZdoValue(zdo, field.FieldType, hash, out object value))
            return FormatFieldValue(value);
        return FormatFieldValue(field.GetValue(component));
    }

    private static bool TryReadZdoValue(ZDO zdo, Type fieldType, int hash, out object value)
    {
        value = null;
        if (fieldType == typeof(int))
        {
            if (!zdo.GetInt(hash, out int v)) return false;
            value = v;
            return true;
        }
        if (fieldType == typeof(float))
        {
            if (!zdo.GetFloat(hash, out float v)) return false;
            value = v;
            return true;
        }
        if (fieldType == typeof(bool))
        {
            if (!zdo.GetBool(hash, out bool v)) return false;
            value = v;
            return true;
        }
        if (fieldType == typeof(Vector3))
        {
            if (!zdo.GetVec3(hash, out Vector3 v)) return false;
            value = v;
            return true;
        }
        // All three are stored as strings, so a prefab-typed override reads back as the saved
        // prefab name.
        if (fieldType == typeof(string) || fieldType == typeof(GameObject) || fieldType == typeof(ItemDrop))
        {
            if (!zdo.GetString(hash, out string v)) return false;
            value = v;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Int keys the catalog marks as boolean are shown as true or false, and any nonzero value
    /// counts as true, so a stored 2 shows "true".
    /// </summary>
    private static void AddIntRows(List<ZdoKeyRow> rows, FastIterableKeyValues<int, int> values)
    {
        for (int i = 0; i < values.Count; i++)
        {
            KeyValuePair<int, int> pair = values[i];
            bool asBool = ZdoCatalog.IsBool(pair.Key);
            string text = asBool ? FormatBool(pair.Value != 0) : FormatInt(pair.Value);
            rows.Add(new ZdoKeyRow(ZdoKeyType.Int, pair.Key, ZdoCatalog.GetName(pair.Key), text, asBool));
        }
    }

    /// <summary>
    /// Shared by every typed collection except ints. The row's name and bool flag come from the
    /// catalog by hash.
    /// </summary>
    private static void AddRows<T>(List<ZdoKeyRow> rows, ZdoKeyType type, FastIterableKeyValues<int, T> values, Func<T, string> format)
    {
        for (int i = 0; i < values.Count; i++)
        {
            KeyValuePair<int, T> pair = values[i];
            string name = ZdoCatalog.GetName(pair.Key);
            rows.Add(new ZdoKeyRow(type, pair.Key, name, format(pair.Value), ZdoCatalog.IsBool(pair.Key)));
        }
    }
    private static int CompareKeyRows(ZdoKeyRow a, ZdoKeyRow b)
    {
        // Sorting ignores case, so "Position" and "position_x" sort next to each other.
        return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareFieldRows(ZdoFieldRow a, ZdoFieldRow b)
    {
        return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The "R" format round-trips, so a float shown here parses back to the same bits when applied
    /// unchanged.
    /// </summary>
    private static string FormatFloat(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static string FormatBool(bool value) => value ? "true" : "false";
    private static string FormatInt(int value) => value.ToString(CultureInfo.InvariantCulture);
    private static string FormatLong(long value) => value.ToString(CultureInfo.InvariantCulture);
    private static string FormatVector3(Vector3 value) => FormatFloat(value.x) + ", " + FormatFloat(value.y) + ", " + FormatFloat(value.z);
    private static string FormatQuaternion(Quaternion value) => FormatFloat(value.x) + ", " + FormatFloat(value.y) + ", " + FormatFloat(value.z) + ", " + FormatFloat(value.w);
    /// <summary>
    /// A null array shows as empty, and Base64 is the form the Bytes case of TryParseKeyValue
    /// expects.
    /// </summary>
    private static string FormatBytes(byte[] value) => value != null ? Convert.ToBase64String(value) : string.Empty;

    /// <summary>
    /// Mirrors TryParseKeyValue, so the text shown after an apply is in the same form the user
    /// would type.
    /// </summary>
    private static string FormatKeyValue(ZdoKeyRow row, object value)
    {
        switch (row.Type)
        {
            case ZdoKeyType.Float: return FormatFloat((float)value);
            case ZdoKeyType.Vector3: return FormatVector3((Vector3)value);
            case ZdoKeyType.Quaternion: return FormatQuaternion((Quaternion)value);
            case ZdoKeyType.Int: return row.IsBool ? FormatBool((int)value != 0) : FormatInt((int)value);
            case ZdoKeyType.Long: return FormatLong((long)value);
            case ZdoKeyType.String: return Escape((string)value);
            case ZdoKeyType.Bytes: return FormatBytes((byte[])value);
            default: return string.Empty;
        }
    }
    private static string FormatFieldValue(object value)
    {
        if (value is int intValue) return FormatInt(intValue);
        if (value is float floatValue) return FormatFloat(floatValue);
        if (value is bool boolValue) return FormatBool(boolValue);
        if (value is Vector3 vector) return FormatVector3(vector);
        if (value is string stringValue) return Escape(stringValue);
        // Unity's null check also catches destroyed objects, which show as empty. Otherwise the
        // prefab name comes from Utils.GetPrefabName.
        if (value is GameObject prefab) return prefab ? Utils.GetPrefabName(prefab) : string.Empty;
        if (value is ItemDrop item) return item ? Utils.GetPrefabName(item.gameObject) : string.Empty;
        // Covers the case where a stored override string is read for a prefab field, and a null
        // value shows as empty.
        return value?.ToString() ?? string.Empty;
    }

    // A UI field is single-line, so `\n` need to become escapes. `\\` first so a typed `\n` survives.
    private static string Escape(string value)
    {
        // A null string shows as empty, the same as an empty one.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    private static string Unescape(string value)
    {
        // Reverses Escape: "\\n" becomes a newline and "\\\\" a single backslash. An unknown pair
        // such as "\\x" is kept as both characters, and a trailing lone backslash is kept as is.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c != '\\' || i + 1 >= value.Length)
            {
                builder.Append(c);
                continue;
            }
            i++;
            switch (value[i])
            {
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case '\\': builder.Append('\\'); break;
                default: builder.Append('\\').Append(value[i]); break;
            }
        }
        return builder.ToString();
    }
    /// <summary>
    /// A snapshot of one ZDO's extra data, split by value type and taken by uid.
    /// </summary>
    private sealed class ZdoData
    {
        public FastIterableKeyValues<int, float> Floats;
        public FastIterableKeyValues<int, Vector3> Vec3s;
        public FastIterableKeyValues<int, Quaternion> Quaternions;
        public FastIterableKeyValues<int, int> Ints;
        public FastIterableKeyValues<int, long> Longs;
        public FastIterableKeyValues<int, string> Strings;
        public FastIterableKeyValues<int, byte[]> ByteArrays;
        public ZDOConnection Connection;

        /// <summary>
        /// Each collection is filled by reference through ZDOExtraData.GetData, so the snapshot is
        /// taken in one call.
        /// </summary>
        public static ZdoData Read(ZDO zdo)
        {
            var data = new ZdoData();
            ZDOExtraData.GetData(zdo.m_uid, ref data.Floats, ref data.Vec3s, ref data.Quaternions,
                ref data.Ints, ref data.Longs, ref data.Strings, ref data.ByteArrays, ref data.Connection);
            return data;
        }

        /// <summary>
        /// Collects the key hashes from every typed collection into one set. The connection has no
        /// key hash and is not included.
        /// </summary>
        public HashSet<int> GetHashes()
        {
            var hashes = new HashSet<int>();
            AddHashes(hashes, Floats);
            AddHashes(hashes, Vec3s);
            AddHashes(hashes, Quaternions);
            AddHashes(hashes, Ints);
            AddHashes(hashes, Longs);
            AddHashes(hashes, Strings);
            AddHashes(hashes, ByteArrays);
            return hashes;
        }

        private static void AddHashes<T>(HashSet<int> hashes, FastIterableKeyValues<int, T> values)
        {
            for (int i = 0; i < values.Count; i++) hashes.Add(values[i].Key);
        }
    }
}
