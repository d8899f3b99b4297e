/*
 * Describes one ZDO value row for display and editing: its storage type, key hash, name and
 * current text. Flags mark Int values shown as bools, keys absent from the ZDO, and native
 * position or rotation rows. Derived properties decide whether the row can be edited or removed,
 * which type label it shows, and whether its name is an unresolved placeholder.
 */
namespace Tractor
{
    public enum ZdoKeyType
    {
        Float,
        Vector3,
        Quaternion,
        Int,
        Long,
        String,
        Bytes,
        Connection
    }

    public sealed class ZdoKeyRow
    {
        public ZdoKeyType Type { get; }
        public int Hash { get; }
        public string Name { get; }
        public bool IsBool { get; }
        public string ValueText { get; set; }
        public bool IsMissing { get; set; }
        /// <summary>
        /// Position and rotation rows, read from the ZDO itself rather than from a stored key.
        /// </summary>
        public bool IsNative { get; }
        public bool CanEdit => Type != ZdoKeyType.Connection;
        /// <summary>
        /// A missing row has nothing stored to remove, and connection rows allow neither editing
        /// nor removal.
        /// </summary>
        public bool CanRemove => Type != ZdoKeyType.Connection && !IsMissing;
        public string TypeText
        {
            get
            {
                switch (Type)
                {
                    // IsBool changes only the label, and only for Int storage.
                    case ZdoKeyType.Int: return IsBool ? "bool" : "int";
                    case ZdoKeyType.Float: return "float";
                    case ZdoKeyType.Vector3: return "vec3";
                    case ZdoKeyType.Quaternion: return "quat";
                    case ZdoKeyType.Long: return "long";
                    case ZdoKeyType.String: return "string";
                    case ZdoKeyType.Bytes: return "bytes";
                    // Connection, and any value not listed above, is labelled connection.
                    default: return "connection";
                }
            }
        }
        /// <summary>
        /// A name wrapped in angle brackets, such as "&lt;12345&gt;", counts as unresolved;
        /// requiring length above 2 excludes a bare "&lt;&gt;".
        /// </summary>
        public bool IsUnresolved => Name.Length > 2 && Name[0] == '<' && Name[Name.Length - 1] == '>';

        /// <summary>
        /// Builds a row that is present and not native.
        /// </summary>
        public ZdoKeyRow(ZdoKeyType type, int hash, string name, string valueText, bool isBool)
            : this(type, hash, name, valueText, isBool, false)
        {
        }

        public ZdoKeyRow(ZdoKeyType type, int hash, string name, string valueText, bool isBool, bool isMissing, bool isNative = false)
        {
            Type = type;
            Hash = hash;
            Name = name;
            ValueText = valueText;
            IsBool = isBool;
            IsMissing = isMissing;
            IsNative = isNative;
        }
    }
}
