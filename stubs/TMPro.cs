// Stand-in for TextMeshPro (TMPro): text labels that hold their text properties, font assets that
// answer from their own character set, and an input field with focus and its edit events.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : Object
    {
        private readonly HashSet<uint> _characters = new HashSet<uint>();

        public Material material { get; set; }

        /// <summary>
        /// Every code point is added and true is returned; TextMeshPro instead adds only characters
        /// its source font file holds and returns false when any are missing.
        /// </summary>
        public bool TryAddCharacters(string characters)
        {
            for (int i = 0; i < characters.Length; i += char.IsSurrogatePair(characters, i) ? 2 : 1)
                _characters.Add((uint)char.ConvertToUtf32(characters, i));
            return true;
        }

        /// <summary>
        /// The fallback and add flags are ignored here; TextMeshPro can search fallback fonts and
        /// add the character from the source font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            _characters.Contains(character);

        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            var missing = new List<uint>();
            for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                uint code = (uint)char.ConvertToUtf32(text, i);
                if (!_characters.Contains(code)) missing.Add(code);
            }
            missingCharacters = missing.ToArray();
            return missing.Count == 0;
        }
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }

        // Measured at half an em a character and one em a line.
        public Vector2 GetPreferredValues(string value) => new Vector2(value.Length * fontSize * 0.5f, fontSize);
    }

    // One field at a time has focus; losing it sends onEndEdit.
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        private static TMP_InputField _focused;
        private string _text = string.Empty;

        public RectTransform textViewport { get; set; }
        public TextMeshProUGUI textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public int caretWidth { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public LineType lineType { get; set; }
        public bool onFocusSelectAll { get; set; }
        public bool richText { get; set; }
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSubmit { get; } = new UnityEvent<string>();

        public bool isFocused => _focused == this && interactable && gameObject.activeInHierarchy;

        public string text
        {
            get => _text;
            set
            {
                string changed = value ?? string.Empty;
                if (changed == _text) return;
                SetTextWithoutNotify(changed);
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? string.Empty;
            if (textComponent) textComponent.text = _text;
        }

        public void ActivateInputField()
        {
            if (_focused == this) return;
            if (_focused) _focused.DeactivateInputField();
            _focused = this;
        }

        public void DeactivateInputField()
        {
            if (_focused != this) return;
            _focused = null;
            if (gameObject.activeInHierarchy) onEndEdit.Invoke(_text);
        }

        // A field that is hidden loses its focus and ends its edit.
        internal override void OnDisabled()
        {
            if (_focused != this) return;
            _focused = null;
            onEndEdit.Invoke(_text);
        }

        /// <summary>
        /// Empty here, so the caret and selection never move; TextMeshPro moves the caret to the
        /// start or end and extends the selection when shift is true.
        /// </summary>
        public void MoveTextStart(bool shift) { }
        public void MoveTextEnd(bool shift) { }
    }
}
