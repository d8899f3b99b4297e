using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Tractor
{
    // Values are applied to ZDO first and mirrored to a loaded instance through available component setters.
    public static class ZdoEditor
    {
        private const string HasFieldsKey = "HasFields";
        private static readonly int HasFieldsHashCode = HasFieldsKey.GetStableHashCode();
        /// <summary>
        /// Maps a prefab hash to the keys seen on any instance of that prefab, keyed by key hash.
        /// Another instance that lacks a key can then still list it as a placeholder row. Entries
        /// are only ever added, never removed, for the life of the process.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, ZdoKnownKey>> _observedKeys = new Dictionary<int, Dictionary<int, ZdoKnownKey>>();

        /// <summary>
        /// Snapshot of the ZDO's typed value lists and its connection, read in one call.
        /// </summary>
        private sealed class ZdoData
        {
            public List<KeyValuePair<int, float>> Floats;
            public List<KeyValuePair<int, Vector3>> Vec3s;
            public List<KeyValuePair<int, Quaternion>> Quaternions;
            public List<KeyValuePair<int, int>> Ints;
            public List<KeyValuePair<int, long>> Longs;
            public List<KeyValuePair<int, string>> Strings;
            public List<KeyValuePair<int, byte[]>> ByteArrays;
            public ZDOConnection Connection;

            public static ZdoData Read(ZDO zdo)
            {
                ZdoData data = new ZdoData();
                ZDOExtraData.GetData(zdo.m_uid, out data.Floats, out data.Vec3s, out data.Quaternions,
                    out data.Ints, out data.Longs, out data.Strings, out data.ByteArrays, out data.Connection);
                return data;
            }

            /// <summary>
            /// A hash present under two value types is counted once.
            /// </summary>
            public HashSet<int> GetHashes()
            {
                HashSet<int> hashes = new HashSet<int>();
                AddHashes(hashes, Floats);
                AddHashes(hashes, Vec3s);
                AddHashes(hashes, Quaternions);
                AddHashes(hashes, Ints);
                AddHashes(hashes, Longs);
                AddHashes(hashes, Strings);
                AddHashes(hashes, ByteArrays);
                return hashes;
            }

            private static void AddHashes<T>(HashSet<int> hashes, List<KeyValuePair<int, T>> values)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    hashes.Add(values[i].Key);
                }
            }
        }

        /// <summary>
        /// Step order matters. Known-key rows go in before observed-key rows so HasKeyRow can skip
        /// hashes already present. Keys are recorded before hidden rows are removed, and
        /// RecordObservedKeys skips hidden hashes itself. The sort runs last so placeholder rows
        /// fall into name order with the stored ones.
        /// </summary>
        public static List<ZdoKeyRow> ReadKeys(ZDO zdo, ZNetView netView, HashSet<int> hiddenHashes)
        {
            ZdoData data = ZdoData.Read(zdo);
            List<ZdoKeyRow> rows = new List<ZdoKeyRow>();

            AddRows(rows, ZdoKeyType.Float, data.Floats, FormatFloat);
            AddRows(rows, ZdoKeyType.Vector3, data.Vec3s, FormatVector3);
            AddRows(rows, ZdoKeyType.Quaternion, data.Quaternions, FormatQuaternion);
            AddIntRows(rows, data.Ints);
            AddRows(rows, ZdoKeyType.Long, data.Longs, FormatLong);
            AddRows(rows, ZdoKeyType.String, data.Strings, value => Escape(value));
            AddRows(rows, ZdoKeyType.Bytes, data.ByteArrays, FormatBytes);

            ZDOConnection connection = data.Connection;
            if (connection != null && connection.m_type != ZDOExtraData.ConnectionType.None)
            {
                // Connection rows use hash 0 and cannot be edited; TryParseKeyValue rejects them.
                rows.Add(new ZdoKeyRow(ZdoKeyType.Connection, 0, "connection",
                    $"{connection.m_type} -> {connection.m_target}", false));
            }

            AddKnownKeyRows(rows, data, netView);
            AddObservedKeyRows(zdo, rows, data.GetHashes());
            // Recording runs after the placeholder rows are added, but rows flagged IsUnresolved
            // are skipped, so only keys that came from stored data are remembered.
            RecordObservedKeys(zdo, rows, hiddenHashes);
            RemoveHiddenRows(rows, hiddenHashes);
            rows.Sort(CompareKeyRows);
            return rows;
        }

        private static void AddObservedKeyRows(ZDO zdo, List<ZdoKeyRow> rows, HashSet<int> storedHashes)
        {
            int prefab = zdo.GetPrefab();
            if (!_observedKeys.TryGetValue(prefab, out Dictionary<int, ZdoKnownKey> observed))
            {
                return;
            }

            foreach (KeyValuePair<int, ZdoKnownKey> pair in observed)
            {
                // Skips hashes that are stored on this object or already listed, for example by
                // AddKnownKeyRows.
                if (storedHashes.Contains(pair.Key) || HasKeyRow(rows, pair.Key))
                {
                    continue;
                }

                ZdoKnownKey known = pair.Value;
                rows.Add(new ZdoKeyRow(known.Type, known.Hash, known.Name,
                    GetDefaultKeyText(known.Type, known.IsBool), known.IsBool, true));
            }
        }

        private static void RecordObservedKeys(ZDO zdo, List<ZdoKeyRow> rows, HashSet<int> hiddenHashes)
        {
            int prefab = zdo.GetPrefab();
            if (!_observedKeys.TryGetValue(prefab, out Dictionary<int, ZdoKnownKey> observed))
            {
                observed = new Dictionary<int, ZdoKnownKey>();
                _observedKeys[prefab] = observed;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                ZdoKeyRow row = rows[i];
                // Only the first sighting of a hash is kept, so the name and type recorded then
                // win for that prefab. Connection rows are not recorded because their hash is
                // always 0.
                if (row.Type == ZdoKeyType.Connection || row.IsUnresolved || observed.ContainsKey(row.Hash))
                {
                    continue;
                }
                if (hiddenHashes != null && hiddenHashes.Contains(row.Hash))
                {
                    continue;
                }

                observed.Add(row.Hash, new ZdoKnownKey(row.Name, row.Hash, row.Type, row.IsBool));
            }
        }

        private static bool HasKeyRow(List<ZdoKeyRow> rows, int hash)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Hash == hash)
                {
                    return true;
                }
            }
            return false;
        }

        private static void RemoveHiddenRows(List<ZdoKeyRow> rows, HashSet<int> hiddenHashes)
        {
            if (hiddenHashes == null || hiddenHashes.Count == 0)
            {
                return;
            }

            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (hiddenHashes.Contains(rows[i].Hash))
                {
                    rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds placeholder rows for catalog keys of each child component type that this object has
        /// not stored yet. Merging in one dictionary keyed by hash lists a key shared by several
        /// components once.
        /// </summary>
        private static void AddKnownKeyRows(List<ZdoKeyRow> rows, ZdoData data, ZNetView netView)
        {
            if (!netView || !netView.IsValid())
            {
                return;
            }

            HashSet<int> storedHashes = data.GetHashes();
            Dictionary<int, ZdoKnownKey> known = new Dictionary<int, ZdoKnownKey>();
            MonoBehaviour[] behaviours = netView.GetComponentsInChildren<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i])
                {
                    ZdoCatalog.CollectKnownKeys(behaviours[i].GetType().Name, known);
                }
            }

            foreach (KeyValuePair<int, ZdoKnownKey> pair in known)
            {
                ZdoKnownKey k = pair.Value;
                if (storedHashes.Contains(k.Hash))
                {
                    continue;
                }
                rows.Add(new ZdoKeyRow(k.Type, k.Hash, k.Name, GetDefaultKeyText(k.Type, k.IsBool), k.IsBool, true));
            }
        }

        /// <summary>
        /// Lists public instance fields of the types IsLoadableField accepts on every child
        /// component. Each row shows the stored override when one exists and the live value
        /// otherwise.
        /// </summary>
        public static List<ZdoFieldRow> ReadFields(ZDO zdo, ZNetView netView)
        {
            HashSet<int> storedHashes = ZdoData.Read(zdo).GetHashes();
            List<ZdoFieldRow> rows = new List<ZdoFieldRow>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            MonoBehaviour[] behaviours = netView.GetComponentsInChildren<MonoBehaviour>();
            for (int b = 0; b < behaviours.Length; b++)
            {
                MonoBehaviour component = behaviours[b];
                if (!component)
                {
                    continue;
                }

                Type componentType = component.GetType();
                FieldInfo[] fields = componentType.GetFields(BindingFlags.Public | BindingFlags.Instance);
                // Registers the same per-type flag name that TryApplyField sets with ZdoCatalog.
                ZdoCatalog.Register(HasFieldsKey + componentType.Name);

                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (!IsLoadableField(field.FieldType))
                    {
                        continue;
                    }

                    // The override key is the stable hash of "Type.Field", for example
                    // "Fireplace.m_maxFuel". Every object with that component type shares the same
                    // key.
                    string name = componentType.Name + "." + field.Name;
                    int hash = name.GetStableHashCode();
                    bool hasOverride = storedHashes.Contains(hash);
                    // When several child components share one type, only the first one found gets
                    // a row, because the name ignores which child it is on.
                    if (!seen.Add(name))
                    {
                        continue;
                    }
                    string value = ReadFieldText(zdo, field, component, hash, hasOverride);
                    rows.Add(new ZdoFieldRow(component, field, value, hasOverride));
                }
            }

            rows.Sort(CompareFieldRows);
            return rows;
        }

        /// <summary>
        /// Writes the ZDO first, then calls matching live setters. The row text is then rebuilt
        /// from the parsed value, so "1.50" is shown as "1.5".
        /// </summary>
        public static bool TryApplyKey(ZdoTarget target, ZdoKeyRow row, string text, out string error)
        {
            object value;
            if (!TryParseKeyValue(row, text, out value, out error))
            {
                return false;
            }

            ZDO zdo;
            ZNetView netView;
            if (!TryClaimOwnership(target, out zdo, out netView, out error))
            {
                return false;
            }

            SetKeyValue(zdo, row, value);
            ApplyLiveSetters(netView, row, value);
            row.IsMissing = false;
            row.ValueText = FormatKeyValue(row, value);
            return true;
        }

        public static bool TryApplyField(ZdoTarget target, ZdoFieldRow row, string text, out string error)
        {
            object zdoValue;
            object liveValue;
            if (!TryParseFieldValue(row.Field.FieldType, text, out zdoValue, out liveValue, out error))
            {
                return false;
            }

            // This check runs before ownership is claimed, so rejected input never changes the
            // owner.
            if (ZdoFieldRow.IsPartOfSelf(row.Component, liveValue))
            {
                error = "That is a part of this object. Enter a prefab name such as 'fx_crit'.";
                return false;
            }

            ZDO zdo;
            ZNetView netView;
            if (!TryClaimOwnership(target, out zdo, out netView, out error))
            {
                return false;
            }

            string typeName = row.ComponentType.Name;
            // Both the general flag and the per-type flag ("HasFields" plus the component type
            // name) are set before the value itself.
            zdo.Set(HasFieldsHashCode, true);
            zdo.Set(HasFieldsKey + typeName, true);
            SetFieldValue(zdo, row, zdoValue);
            // ZNetView.LoadFields writes stored values directly into the live instance, including
            // prefab components and read-only components whose properties are not exposed.
            if (netView && netView.IsValid())
            {
                netView.LoadFields();
            }
            if (row.Component)
            {
                // LoadFields is followed by a direct write of liveValue. For GameObject and
                // ItemDrop fields the ZDO holds only the prefab name, while this writes the
                // resolved reference.
                row.Field.SetValue(row.Component, liveValue);
            }
            row.HasOverride = true;
            row.ValueText = FormatFieldValue(zdoValue);
            return true;
        }

        public static bool TryResetField(ZdoTarget target, ZdoFieldRow row, out string error)
        {
            ZDO zdo;
            ZNetView netView;
            if (!TryClaimOwnership(target, out zdo, out netView, out error))
            {
                return false;
            }

            // Only the override value is removed; the general and per-type HasFields flags stay
            // set.
            zdo.Remove(row.Hash);
            // Removing the stored value leaves the live field unchanged, so the prefab's value is
            // copied back before LoadFields reapplies the remaining overrides.
            RestorePrefabField(zdo, row);
            if (netView && netView.IsValid())
            {
                netView.LoadFields();
            }
            row.HasOverride = false;
            if (row.Component)
            {
                row.ValueText = FormatFieldValue(row.Field.GetValue(row.Component));
            }
            return true;
        }

        private static void RestorePrefabField(ZDO zdo, ZdoFieldRow row)
        {
            if (!ZNetScene.instance)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (!prefab)
            {
                return;
            }

            Component original = FindComponent(prefab, row.ComponentType);
            if (!original || !row.Component)
            {
                return;
            }

            // Reference fields copy the prefab's own reference, such as the same GameObject the
            // prefab points to.
            row.Field.SetValue(row.Component, row.Field.GetValue(original));
        }

        public static bool TryRemoveKey(ZdoTarget target, ZdoKeyRow row, out string error)
        {
            ZDO zdo;
            ZNetView netView;
            if (!TryClaimOwnership(target, out zdo, out netView, out error))
            {
                return false;
            }

            zdo.Remove(row.Hash);
            // A key ending in "_u" or "_i" also has the ZDOID under its base name removed. For
            // example, "target_u" removes the ZDOID "target".
            if (row.Name.EndsWith("_u", StringComparison.Ordinal)
                || row.Name.EndsWith("_i", StringComparison.Ordinal))
            {
                zdo.RemoveZDOID(row.Name.Substring(0, row.Name.Length - 2));
            }
            row.ValueText = string.Empty;
            return true;
        }

        /// <summary>
        /// Sets the key on every candidate with the source's prefab hash, the source included. Each
        /// is claimed first. Only the ZDO is written; no component setter runs for any candidate.
        /// </summary>
        public static int BulkApplyKey(ZdoTarget target, ZdoKeyRow row, string text,
            bool zoneOnly, out int candidateCount, out string error)
        {
            candidateCount = 0;
            object value;
            if (!TryParseKeyValue(row, text, out value, out error))
            {
                return 0;
            }

            ZDO source = target.Zdo;
            if (source == null)
            {
                error = "Target ZDO is gone.";
                return 0;
            }

            List<ZDO> candidates = GetCandidates(source, zoneOnly, PluginConfig.BulkRadius.Value);
            int applied = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                ZDO zdo = candidates[i];
                if (zdo.GetPrefab() != source.GetPrefab())
                {
                    continue;
                }

                candidateCount++;
                Claim(zdo);
                SetKeyValue(zdo, row, value);
                // Only the source object's row is refreshed; other candidates change in the ZDO
                // alone.
                if (zdo.m_uid == source.m_uid)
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
        /// With matchComponent, any candidate whose prefab holds the exact component type
        /// qualifies, whatever its prefab. Otherwise only the source's prefab qualifies.
        /// </summary>
        public static int BulkApplyField(ZdoTarget target, ZdoFieldRow row, string text,
            bool zoneOnly, bool matchComponent, out int candidateCount, out string error)
        {
            candidateCount = 0;
            object zdoValue;
            object liveValue;
            if (!TryParseFieldValue(row.Field.FieldType, text, out zdoValue, out liveValue, out error))
            {
                return 0;
            }

            if (ZdoFieldRow.IsPartOfSelf(row.Component, liveValue))
            {
                error = "That is a part of this object. Enter a prefab name such as 'fx_crit'.";
                return 0;
            }

            ZDO source = target.Zdo;
            if (source == null)
            {
                error = "Target ZDO is gone.";
                return 0;
            }

            // The prefab lookup and FindInstance in the loop both need the scene, so this is
            // checked up front.
            if (!ZNetScene.instance)
            {
                error = "ZNetScene is not loaded.";
                return 0;
            }

            List<ZDO> candidates = GetCandidates(source, zoneOnly, PluginConfig.BulkRadius.Value);
            int applied = 0;
            string typeName = row.ComponentType.Name;
            // The stable hash of "HasFields" plus the type name, computed once for the loop.
            int typeKey = (HasFieldsKey + typeName).GetStableHashCode();
            for (int i = 0; i < candidates.Count; i++)
            {
                ZDO zdo = candidates[i];
                if (matchComponent)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (!prefab || !FindComponent(prefab, row.ComponentType))
                    {
                        continue;
                    }
                }
                else if (zdo.GetPrefab() != source.GetPrefab())
                {
                    continue;
                }

                candidateCount++;
                Claim(zdo);
                zdo.Set(HasFieldsHashCode, true);
                zdo.Set(typeKey, true);
                SetFieldValue(zdo, row, zdoValue);
                // Objects that are not loaded only get the ZDO write; LoadFields runs only on
                // loaded instances.
                ZNetView loaded = ZNetScene.instance.FindInstance(zdo);
                if (loaded && loaded.IsValid())
                {
                    loaded.LoadFields();
                }
                if (zdo.m_uid == source.m_uid)
                {
                    row.HasOverride = true;
                    row.ValueText = FormatFieldValue(zdoValue);
                }
                applied++;
            }

            error = null;
            return applied;
        }

        private static Component FindComponent(GameObject gameObject, Type componentType)
        {
            Component[] components = gameObject.GetComponentsInChildren(componentType, true);
            for (int i = 0; i < components.Length; i++)
            {
                // GetComponentsInChildren(type, includeInactive) also returns component-derived types.
                // Match the exact type so a derived component is not picked instead.
                if (components[i].GetType() == componentType)
                {
                    return components[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Scans every known ZDO each call, and the result includes the target itself. In zone mode
        /// only the sector counts and the radius is ignored.
        /// </summary>
        private static List<ZDO> GetCandidates(ZDO target, bool zoneOnly, float radius)
        {
            List<ZDO> result = new List<ZDO>();
            ZDOMan manager = ZDOMan.instance;
            if (manager == null)
            {
                return result;
            }

            Dictionary<ZDOID, ZDO> objectsById = Access.ZdosById(manager);
            if (objectsById == null)
            {
                return result;
            }

            Vector3 position = target.GetPosition();
            Vector2s sector = target.GetSector();
            // Compares squared distances. A radius of 10 gives 100, so an object at offset (6, 0,
            // 8) has distance squared 100 and is still included, since only larger values are
            // dropped.
            float maxDistance = radius * radius;
            foreach (KeyValuePair<ZDOID, ZDO> pair in objectsById)
            {
                ZDO zdo = pair.Value;
                if (zdo == null)
                {
                    continue;
                }
                if (zoneOnly)
                {
                    if (zdo.GetSector() != sector)
                    {
                        continue;
                    }
                }
                else if ((zdo.GetPosition() - position).sqrMagnitude > maxDistance)
                {
                    continue;
                }
                result.Add(zdo);
            }
            return result;
        }

        /// <summary>
        /// Parsing is always done by the caller before this, so bad input never claims ownership. A
        /// live, valid view claims through ZNetView; otherwise the ZDO owner is set directly.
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
            if (netView && netView.IsValid())
            {
                netView.ClaimOwnership();
            }
            else
            {
                Claim(zdo);
            }
            return true;
        }

        /// <summary>
        /// Does nothing when this session already owns the ZDO.
        /// </summary>
        private static void Claim(ZDO zdo)
        {
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
        }

        private static void ApplyLiveSetters(ZNetView netView, ZdoKeyRow row, object value)
        {
            if (!netView || !netView.IsValid() || row.Type == ZdoKeyType.Connection)
            {
                return;
            }

            // Setter name comes from the key name, for example "fuel_level" gives "SetFuelLevel".
            // Every child component with a matching method gets called.
            string methodName = "Set" + ToPascalCase(row.Name);
            MonoBehaviour[] components = netView.GetComponentsInChildren<MonoBehaviour>();
            for (int i = 0; i < components.Length; i++)
            {
                MonoBehaviour component = components[i];
                if (!component)
                {
                    continue;
                }

                MethodInfo setter = FindSetter(component.GetType(), methodName, value, row.IsBool);
                if (setter == null)
                {
                    continue;
                }

                // A throwing setter is logged and skipped so the remaining components still get
                // theirs.
                try
                {
                    object argument = ConvertSetterArgument(setter.GetParameters()[0].ParameterType, value);
                    setter.Invoke(component, new object[] { argument });
                }
                catch (Exception ex)
                {
                    Tractor.LogWarning(component.GetType().Name + "." + methodName + " failed: " + ex.Message);
                }
            }
        }

        private static MethodInfo FindSetter(Type type, string methodName, object value, bool isBooleanKey)
        {
            Type valueType = value.GetType();
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != methodName)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }

                Type parameterType = parameters[0].ParameterType;
                // The parameter type must equal the parsed value's type exactly, so a Long key
                // only matches a long parameter. The one exception is a bool key stored as an int,
                // which may match a bool parameter. The first match in reflection order is used.
                if (parameterType == valueType
                    || (isBooleanKey && parameterType == typeof(bool) && valueType == typeof(int)))
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Any nonzero int becomes true, so 2 maps to true.
        /// </summary>
        private static object ConvertSetterArgument(Type parameterType, object value)
        {
            if (parameterType == typeof(bool) && value is int)
            {
                return (int)value != 0;
            }
            return value;
        }

        /// <summary>
        /// Underscores are dropped and the next character is upper-cased; other characters are
        /// kept. For example, "m_health" gives "MHealth", and "a__b" gives "AB".
        /// </summary>
        private static string ToPascalCase(string name)
        {
            StringBuilder builder = new StringBuilder(name.Length);
            bool startWord = true;
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (ch == '_')
                {
                    startWord = true;
                    continue;
                }
                builder.Append(startWord ? char.ToUpperInvariant(ch) : ch);
                startWord = false;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Placeholder text for keys not stored on this object. The Quaternion default is the
        /// identity, and strings and bytes start empty.
        /// </summary>
        private static string GetDefaultKeyText(ZdoKeyType type, bool isBool)
        {
            switch (type)
            {
                case ZdoKeyType.Float:
                case ZdoKeyType.Long:
                    return "0";
                case ZdoKeyType.Int:
                    return isBool ? "false" : "0";
                case ZdoKeyType.Vector3:
                    return "0, 0, 0";
                case ZdoKeyType.Quaternion:
                    return "0, 0, 0, 1";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The value's boxed type must match row.Type, as TryParseKeyValue produces it, or the cast
        /// throws. Connection rows fall through and write nothing.
        /// </summary>
        private static void SetKeyValue(ZDO zdo, ZdoKeyRow row, object value)
        {
            switch (row.Type)
            {
                case ZdoKeyType.Float:
                    zdo.Set(row.Hash, (float)value);
                    break;
                case ZdoKeyType.Vector3:
                    zdo.Set(row.Hash, (Vector3)value);
                    break;
                case ZdoKeyType.Quaternion:
                    zdo.Set(row.Hash, (Quaternion)value);
                    break;
                case ZdoKeyType.Int:
                    zdo.Set(row.Hash, (int)value, false);
                    break;
                case ZdoKeyType.Long:
                    zdo.Set(row.Hash, (long)value);
                    break;
                case ZdoKeyType.String:
                    zdo.Set(row.Hash, (string)value);
                    break;
                case ZdoKeyType.Bytes:
                    zdo.Set(row.Hash, (byte[])value);
                    break;
            }
        }

        /// <summary>
        /// GameObject and ItemDrop values arrive here as prefab-name strings. A field type outside
        /// the list writes nothing.
        /// </summary>
        private static void SetFieldValue(ZDO zdo, ZdoFieldRow row, object value)
        {
            Type type = row.Field.FieldType;
            if (type == typeof(int))
            {
                zdo.Set(row.Hash, (int)value, false);
            }
            else if (type == typeof(float))
            {
                zdo.Set(row.Hash, (float)value);
            }
            else if (type == typeof(bool))
            {
                zdo.Set(row.Hash, (bool)value);
            }
            else if (type == typeof(Vector3))
            {
                zdo.Set(row.Hash, (Vector3)value);
            }
            else if (type == typeof(string) || type == typeof(GameObject) || type == typeof(ItemDrop))
            {
                zdo.Set(row.Hash, (string)value);
            }
        }

        private static bool TryParseKeyValue(ZdoKeyRow row, string text, out object value, out string error)
        {
            value = null;
            switch (row.Type)
            {
                case ZdoKeyType.Float:
                    float floatValue;
                    if (!TryParseFloat(text, out floatValue, out error))
                    {
                        return false;
                    }
                    value = floatValue;
                    return true;
                case ZdoKeyType.Vector3:
                    Vector3 vector;
                    if (!TryParseVector3(text, out vector, out error))
                    {
                        return false;
                    }
                    value = vector;
                    return true;
                case ZdoKeyType.Quaternion:
                    Quaternion rotation;
                    if (!TryParseQuaternion(text, out rotation, out error))
                    {
                        return false;
                    }
                    value = rotation;
                    return true;
                case ZdoKeyType.Int:
                    // Bool keys are stored as ints: true or "1" becomes 1, false or "0" becomes 0.
                    if (row.IsBool)
                    {
                        bool boolValue;
                        if (!TryParseBool(text, out boolValue, out error))
                        {
                            return false;
                        }
                        value = boolValue ? 1 : 0;
                        return true;
                    }
                    // Text that does not parse as an int is taken as a name and stored as its
                    // stable hash, so "42" stores 42, while a prefab name stores that name's hash.
                    // Empty or whitespace-only text is rejected.
                    int intValue;
                    if (!TryParseInt(text, out intValue, out error))
                    {
                        string name = text.Trim();
                        if (name.Length == 0)
                        {
                            error = "Enter a whole number or a prefab name.";
                            return false;
                        }
                        value = name.GetStableHashCode();
                        error = null;
                    }
                    else
                    {
                        value = intValue;
                    }
                    return true;
                case ZdoKeyType.Long:
                    long longValue;
                    if (!TryParseLong(text, out longValue, out error))
                    {
                        return false;
                    }
                    value = longValue;
                    return true;
                case ZdoKeyType.String:
                    // String input never fails; escapes such as \n are turned back into control
                    // characters.
                    value = Unescape(text);
                    error = null;
                    return true;
                case ZdoKeyType.Bytes:
                    try
                    {
                        // Surrounding whitespace is trimmed before Base64 decoding.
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

        private static bool TryParseFieldValue(Type fieldType, string text, out object zdoValue,
            out object liveValue, out string error)
        {
            zdoValue = null;
            liveValue = null;
            error = null;

            if (fieldType == typeof(int))
            {
                int value;
                if (!TryParseInt(text, out value, out error))
                {
                    return false;
                }
                zdoValue = value;
                liveValue = value;
                return true;
            }
            if (fieldType == typeof(float))
            {
                float value;
                if (!TryParseFloat(text, out value, out error))
                {
                    return false;
                }
                zdoValue = value;
                liveValue = value;
                return true;
            }
            if (fieldType == typeof(bool))
            {
                bool value;
                if (!TryParseBool(text, out value, out error))
                {
                    return false;
                }
                zdoValue = value;
                liveValue = value;
                return true;
            }
            if (fieldType == typeof(Vector3))
            {
                Vector3 value;
                if (!TryParseVector3(text, out value, out error))
                {
                    return false;
                }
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
            // GameObject and ItemDrop fields differ in what is stored. The ZDO gets the prefab
            // name as a string, while the live field gets the prefab or its ItemDrop.
            if (fieldType == typeof(GameObject))
            {
                GameObject prefab;
                if (!TryGetPrefab(text, out prefab, out error))
                {
                    return false;
                }
                zdoValue = prefab.name;
                liveValue = prefab;
                return true;
            }
            if (fieldType == typeof(ItemDrop))
            {
                GameObject prefab;
                if (!TryGetPrefab(text, out prefab, out error))
                {
                    return false;
                }
                // The ItemDrop must sit on the prefab root; GetComponent does not search children.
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
                // The name is trimmed before the lookup.
                error = "No prefab named '" + name + "'.";
                return false;
            }
            return true;
        }

        private static bool TryParseFloat(string text, out float value, out string error)
        {
            error = null;
            // Invariant culture means only '.' is a decimal point, so "1,5" is rejected. NaN and
            // infinity are rejected even though they parse.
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

        /// <summary>
        /// bool.TryParse ignores case, so "True" and "FALSE" both work; "1" and "0" are accepted as
        /// well.
        /// </summary>
        private static bool TryParseBool(string text, out bool value, out string error)
        {
            error = null;
            string trimmed = text.Trim();
            if (bool.TryParse(trimmed, out value))
            {
                return true;
            }
            if (trimmed == "1")
            {
                value = true;
                return true;
            }
            if (trimmed == "0")
            {
                value = false;
                return true;
            }
            error = "'" + text + "' is not true or false.";
            return false;
        }

        private static bool TryParseVector3(string text, out Vector3 value, out string error)
        {
            value = Vector3.zero;
            // Commas, spaces and semicolons all separate values, and empty pieces are dropped. "1,
            // 2, 3", "1;2;3" and "1,,2 3" each give three parts.
            string[] parts = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
            {
                error = "Expected three numbers: x, y, z.";
                return false;
            }

            float x, y, z;
            if (!TryParseFloat(parts[0], out x, out error)
                || !TryParseFloat(parts[1], out y, out error)
                || !TryParseFloat(parts[2], out z, out error))
            {
                return false;
            }
            value = new Vector3(x, y, z);
            return true;
        }

        private static bool TryParseQuaternion(string text, out Quaternion value, out string error)
        {
            value = Quaternion.identity;
            string[] parts = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
            {
                error = "Expected four numbers: x, y, z, w.";
                return false;
            }

            float x, y, z, w;
            if (!TryParseFloat(parts[0], out x, out error)
                || !TryParseFloat(parts[1], out y, out error)
                || !TryParseFloat(parts[2], out z, out error)
                || !TryParseFloat(parts[3], out w, out error))
            {
                return false;
            }
            // The quaternion is not normalized, so "0 0 0 0" is stored as entered.
            value = new Quaternion(x, y, z, w);
            return true;
        }

        /// <summary>
        /// This type list must match TryParseFieldValue, SetFieldValue and TryReadZdoValue. A type
        /// added here but not there parses or stores nothing.
        /// </summary>
        private static bool IsLoadableField(Type fieldType)
        {
            return fieldType == typeof(int)
                || fieldType == typeof(float)
                || fieldType == typeof(bool)
                || fieldType == typeof(Vector3)
                || fieldType == typeof(string)
                || fieldType == typeof(GameObject)
                || fieldType == typeof(ItemDrop);
        }

        private static string ReadFieldText(ZDO zdo, FieldInfo field, MonoBehaviour component,
            int hash, bool hasOverride)
        {
            // If the override hash exists but under a different value type, the read fails and the
            // live value is shown instead.
            if (hasOverride && TryReadZdoValue(zdo, field.FieldType, hash, out object zdoValue))
            {
                return FormatFieldValue(zdoValue);
            }
            return FormatFieldValue(field.GetValue(component));
        }

        private static bool TryReadZdoValue(ZDO zdo, Type fieldType, int hash, out object value)
        {
            value = null;
            if (fieldType == typeof(int))
            {
                if (!zdo.GetInt(hash, out int number))
                {
                    return false;
                }
                value = number;
                return true;
            }
            if (fieldType == typeof(float))
            {
                if (!zdo.GetFloat(hash, out float number))
                {
                    return false;
                }
                value = number;
                return true;
            }
            if (fieldType == typeof(bool))
            {
                if (!zdo.GetBool(hash, out bool flag))
                {
                    return false;
                }
                value = flag;
                return true;
            }
            if (fieldType == typeof(Vector3))
            {
                if (!zdo.GetVec3(hash, out Vector3 vector))
                {
                    return false;
                }
                value = vector;
                return true;
            }
            // GameObject and ItemDrop fields are stored and read back as prefab-name strings.
            if (fieldType == typeof(string) || fieldType == typeof(GameObject) || fieldType == typeof(ItemDrop))
            {
                if (!zdo.GetString(hash, out string text))
                {
                    return false;
                }
                value = text;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether an int key is shown as a bool comes from ZdoCatalog. Any nonzero value is shown
        /// as "true".
        /// </summary>
        private static void AddIntRows(List<ZdoKeyRow> rows, List<KeyValuePair<int, int>> values)
        {
            for (int i = 0; i < values.Count; i++)
            {
                KeyValuePair<int, int> pair = values[i];
                bool isBool = ZdoCatalog.IsBool(pair.Key);
                string text = isBool ? FormatBool(pair.Value != 0) : FormatInt(pair.Value);
                rows.Add(new ZdoKeyRow(ZdoKeyType.Int, pair.Key, ZdoCatalog.GetName(pair.Key), text, isBool));
            }
        }

        private static void AddRows<T>(List<ZdoKeyRow> rows, ZdoKeyType type,
            List<KeyValuePair<int, T>> values, Func<T, string> format)
        {
            for (int i = 0; i < values.Count; i++)
            {
                KeyValuePair<int, T> pair = values[i];
                string name = ZdoCatalog.GetName(pair.Key);
                rows.Add(new ZdoKeyRow(type, pair.Key, name, format(pair.Value), ZdoCatalog.IsBool(pair.Key)));
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive name order. List.Sort is unstable, so rows with equal names
        /// may swap between reads.
        /// </summary>
        private static int CompareKeyRows(ZdoKeyRow a, ZdoKeyRow b)
        {
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static int CompareFieldRows(ZdoFieldRow a, ZdoFieldRow b)
        {
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "R" format round-trips, so parsing the text back gives the same float.
        /// </summary>
        private static string FormatFloat(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string FormatBool(bool value)
        {
            return value ? "true" : "false";
        }

        private static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatLong(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatVector3(Vector3 value)
        {
            return string.Join(", ", new[] { FormatFloat(value.x), FormatFloat(value.y), FormatFloat(value.z) });
        }

        private static string FormatQuaternion(Quaternion value)
        {
            return string.Join(", ", new[]
            {
                FormatFloat(value.x), FormatFloat(value.y), FormatFloat(value.z), FormatFloat(value.w)
            });
        }

        private static string FormatBytes(byte[] value)
        {
            return value == null ? string.Empty : Convert.ToBase64String(value);
        }

        private static string FormatKeyValue(ZdoKeyRow row, object value)
        {
            switch (row.Type)
            {
                case ZdoKeyType.Float:
                    return FormatFloat((float)value);
                case ZdoKeyType.Vector3:
                    return FormatVector3((Vector3)value);
                case ZdoKeyType.Quaternion:
                    return FormatQuaternion((Quaternion)value);
                case ZdoKeyType.Int:
                    return row.IsBool ? FormatBool((int)value != 0) : FormatInt((int)value);
                case ZdoKeyType.Long:
                    return FormatLong((long)value);
                case ZdoKeyType.String:
                    return Escape((string)value);
                case ZdoKeyType.Bytes:
                    return FormatBytes((byte[])value);
                default:
                    return string.Empty;
            }
        }

        private static string FormatFieldValue(object value)
        {
            if (value is int)
            {
                return FormatInt((int)value);
            }
            if (value is float)
            {
                return FormatFloat((float)value);
            }
            if (value is bool)
            {
                return FormatBool((bool)value);
            }
            if (value is Vector3)
            {
                return FormatVector3((Vector3)value);
            }
            if (value is string)
            {
                return Escape((string)value);
            }
            GameObject gameObject = value as GameObject;
            // The cast to object separates a null reference from a destroyed Unity object. A
            // destroyed one is shown as an empty string.
            if ((object)gameObject != null)
            {
                return gameObject ? Utils.GetPrefabName(gameObject) : string.Empty;
            }
            ItemDrop item = value as ItemDrop;
            if ((object)item != null)
            {
                return item ? Utils.GetPrefabName(item.gameObject) : string.Empty;
            }
            return (value == null ? null : value.ToString()) ?? string.Empty;
        }

        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Backslashes are doubled first. Otherwise the backslashes added for newline, return
            // and tab would be doubled again. A tab between "a" and "b" becomes the text a\tb.
            return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // A lone trailing backslash is kept as it is.
                if (ch != '\\' || i + 1 >= value.Length)
                {
                    builder.Append(ch);
                    continue;
                }

                i++;
                char escaped = value[i];
                switch (escaped)
                {
                    case 'n':
                        builder.Append('\n');
                        break;
                    case 'r':
                        builder.Append('\r');
                        break;
                    case 't':
                        builder.Append('\t');
                        break;
                    case '\\':
                        builder.Append('\\');
                        break;
                    // Unknown escapes are kept verbatim, so "\x" stays "\x".
                    default:
                        builder.Append('\\').Append(escaped);
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
