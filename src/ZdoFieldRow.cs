/*
 * Row models for inspecting ZDO data. ZdoKnownKey is an immutable record of a key's name, hash and
 * storage type. ZdoFieldRow wraps one reflected field of a live component and derives its display
 * name, hash and type label from that field. IsPartOfSelf checks whether a referenced GameObject
 * or ItemDrop sits inside the component's own hierarchy.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Tractor
{
    public sealed class ZdoKnownKey
    {
        public string Name { get; }
        public int Hash { get; }
        public ZdoKeyType Type { get; }
        public bool IsBool { get; }

        public ZdoKnownKey(string name, int hash, ZdoKeyType type, bool isBool)
        {
            Name = name;
            Hash = hash;
            Type = type;
            IsBool = isBool;
        }
    }

    public sealed class ZdoFieldRow
    {
        public MonoBehaviour Component { get; }
        public FieldInfo Field { get; }
        public Type ComponentType { get; }
        public string Name { get; }
        public int Hash { get; }
        public bool HasOverride { get; set; }
        public string ValueText { get; set; }
        public string TypeText
        {
            get
            {
                Type t = Field.FieldType;
                if (t == typeof(int)) return "int";
                if (t == typeof(float)) return "float";
                if (t == typeof(bool)) return "bool";
                if (t == typeof(string)) return "string";
                if (t == typeof(Vector3)) return "vec3";
                // Other types fall back to the bare type name, e.g. "List`1" for a generic list.
                return t.Name;
            }
        }

        public ZdoFieldRow(MonoBehaviour component, FieldInfo field, string valueText, bool hasOverride)
        {
            Component = component;
            Field = field;
            ComponentType = component.GetType();
            // A field health on Character gives "Character.health", so every component of one type
            // yields the same name and hash for a given field.
            Name = ComponentType.Name + "." + field.Name;
            Hash = Name.GetStableHashCode();
            ValueText = valueText;
            HasOverride = hasOverride;
        }

        public static bool IsPartOfSelf(MonoBehaviour component, object value)
        {
            GameObject go = null;
            // Only GameObject and ItemDrop values are resolved; any other value leaves go null.
            if (value is GameObject asGo)
            {
                go = asGo;
            }
            else if (value is ItemDrop item && item)
            {
                go = item.gameObject;
            }

            // Unity's bool conversion treats destroyed objects as false, so a null or destroyed
            // object or component gives false.
            if (!go || !component) return false;
            Transform compTf = component.transform;
            Transform goTf = go.transform;
            // True for the component's own GameObject or any descendant of its transform.
            return goTf == compTf || goTf.IsChildOf(compTf);
        }
    }
}
