/*
 * Applies one of two looks to uGUI images, buttons and text, based on the configured theme: the
 * game's own sprites and materials, found by name among all loaded resources, or flat colors on a
 * plain white sprite. Each Apply method first tries the game sprite in the Vanilla theme and falls
 * back to the flat style when that sprite cannot be found, so a missing asset never leaves an
 * image unstyled. Sprite and material lookups are built into dictionaries on first use and kept
 * for the rest of the session. The chosen font asset and the star and key glyph answers are cached
 * separately, and ResetUiFont clears all three together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Tractor
{
    /// <summary>
    /// UI presentation: either the game's own sprites and materials, or a flat dark style.
    /// </summary>
    public static class Style
    {
        // Game sprites and materials, looked up by name.
        private static readonly string[] SpriteNames =
        {
            "woodpanel_trophys", "item_background", "text_field",
            "button", "button_highlight", "button_pressed", "button_disabled",
            "Background", "UISprite"
        };

        /// <summary>
        /// Name filter for EnsureMaterials; only materials listed here can be returned by
        /// GetMaterial.
        /// </summary>
        private static readonly string[] MaterialNames =
        {
            "litpanel"
        };

        // Flat dark style colors.
        private static readonly Color DarkPanelColor = new Color(0.05f, 0.05f, 0.05f, 0.94f);
        private static readonly Color DarkListColor = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color DarkInputColor = new Color(0f, 0f, 0f, 0.55f);

        private static readonly Color FavoriteOnColor = new Color(1f, 0.78f, 0.16f, 1f);
        private static readonly Color FavoriteOffColor = new Color(0.6f, 0.6f, 0.6f, 1f);

        /// <summary>
        /// Tried in order, and the first one the label's font can draw is used; the last entry is
        /// also the final fallback.
        /// </summary>
        private static readonly string[] KeyGlyphCandidates = { "🗝", "🔑", "⚿", "•" };

        /// <summary>
        /// Null until the first GetSprite call; nothing in this class clears it, so sprites loaded
        /// after that first scan are never picked up.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;
        private static Dictionary<string, Material> _materials;
        /// <summary>
        /// Null means the font has not been checked yet; a cached false is kept just like a cached
        /// true.
        /// </summary>
        private static bool? _hasStarGlyph;
        private static TMP_FontAsset _uiFontAsset;
        private static string _keyGlyph;

        // The background theme: anything but Vanilla uses the flat dark style.
        public static bool IsVanilla => PluginConfig.Theme != null && PluginConfig.Theme.Value == UiTheme.Vanilla;

        /// <summary>
        /// Font asset for all Tractor text: the HUD hover name font, or a sans font
        /// asset when the sans font setting is chosen.
        /// </summary>
        public static TMP_FontAsset UiFontAsset
        {
            get
            {
                // Unity's bool check also treats a destroyed asset as missing, and a null result
                // from ResolveUiFont (for example before the HUD exists) is retried on the next
                // read.
                if (!_uiFontAsset)
                {
                    _uiFontAsset = ResolveUiFont();
                }
                return _uiFontAsset;
            }
        }

        /// <summary>
        /// Clears the glyph caches together with the font, because whether the star and key glyphs
        /// exist depends on the font that will be resolved next.
        /// </summary>
        public static void ResetUiFont()
        {
            _uiFontAsset = null;
            _hasStarGlyph = null;
            _keyGlyph = null;
        }

        /// <summary>
        /// Text in the sans font gets a 10% size boost.
        /// </summary>
        public static float FontScale =>
            PluginConfig.FontChoice == null || PluginConfig.FontChoice.Value != UiFont.AveriaSans ? 1f : 1.1f;

        /// <summary>
        /// With the sans choice, a size of 20 becomes 20 × 1.1 = 22; with any other choice it stays
        /// 20.
        /// </summary>
        public static float FontSize(float size)
        {
            return size * FontScale;
        }

        private static TMP_FontAsset ResolveUiFont()
        {
            // Null when the HUD or its hover-name text is missing; this value is still returned as
            // the fallback.
            TMP_FontAsset hoverFont = Hud.instance && Hud.instance.m_hoverName
                ? Hud.instance.m_hoverName.font
                : null;
            if (PluginConfig.FontChoice == null || PluginConfig.FontChoice.Value != UiFont.AveriaSans)
            {
                return hoverFont;
            }

            TMP_FontAsset sans = FindSansFont();
            // A font with no material cannot render, so it counts as not found and the hover font
            // is used.
            if (sans && sans.material)
            {
                Tractor.LogInfo($"Panel font: '{sans.name}'.");
                return sans;
            }

            Tractor.LogWarning("No sans font asset found, keeping the HUD hover name font.");
            return hoverFont;
        }

        private static TMP_FontAsset FindSansFont()
        {
            // The popup body text font first, then the first asset with "sans" in its name.
            try
            {
                // Reads a non-public static field and a non-public instance field by reflection; a
                // missing field yields null through ?. and leads to the name search below.
                object popup = typeof(UnifiedPopup).GetField("instance",
                        BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                TextMeshProUGUI body = popup == null ? null : typeof(UnifiedPopup)
                    .GetField("bodyText", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(popup) as TextMeshProUGUI;
                if (body && body.font)
                {
                    return body.font;
                }
            }
            catch (Exception e)
            {
                Tractor.LogWarning($"Cannot read the popup body font: {e.Message}");
            }

            // Searches every loaded font asset, including ones not used in the scene; with several
            // matches, the first in Unity's returned order wins.
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font.name.IndexOf("sans", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return font;
                }
            }
            return null;
        }

        public static ColorBlock ButtonColors
        {
            get
            {
                // The game sprites carry their own colors, so the tints stay close to white and
                // only brighten or dim them.
                if (IsVanilla)
                {
                    // White tint, brighter on hover.
                    ColorBlock vanilla = ColorBlock.defaultColorBlock;
                    vanilla.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
                    vanilla.highlightedColor = Color.white;
                    vanilla.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                    vanilla.selectedColor = Color.white;
                    vanilla.disabledColor = new Color(1f, 1f, 1f, 0.4f);
                    vanilla.fadeDuration = 0.08f;
                    return vanilla;
                }
                // Flat dark style with a blue highlight.
                ColorBlock colors = ColorBlock.defaultColorBlock;
                // On the flat white sprite these tints are the final colors, so a normal button is
                // white at 12% opacity.
                colors.normalColor = new Color(1f, 1f, 1f, 0.12f);
                colors.highlightedColor = new Color(0.4f, 0.7f, 1f, 0.4f);
                colors.pressedColor = new Color(0.3f, 0.55f, 0.9f, 0.6f);
                colors.selectedColor = new Color(0.4f, 0.7f, 1f, 0.5f);
                colors.disabledColor = new Color(1f, 1f, 1f, 0.05f);
                colors.fadeDuration = 0.1f;
                return colors;
            }
        }

        /// <summary>
        /// Used for both themes; the theme does not change scrollbar colors.
        /// </summary>
        public static ColorBlock ScrollbarColors
        {
            get
            {
                ColorBlock colors = ColorBlock.defaultColorBlock;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 0.75f, 0f);
                colors.selectedColor = new Color(1f, 0.75f, 0f);
                colors.pressedColor = new Color(1f, 0.67f, 0.11f);
                colors.disabledColor = Color.gray;
                colors.fadeDuration = 0.15f;
                return colors;
            }
        }

        public static void ApplyPanel(Image image)
        {
            // If the panel sprite is missing, the image gets the flat style even in the Vanilla
            // theme; the material is replaced only when it is found.
            if (IsVanilla && AssignSprite(image, "woodpanel_trophys"))
            {
                image.color = Color.white;
                Material parchment = GetMaterial("litpanel");
                if (parchment)
                {
                    image.material = parchment;
                }
            }
            else
            {
                ApplyFlat(image, DarkPanelColor);
            }
        }

        public static void ApplyList(Image image)
        {
            if (IsVanilla && AssignSprite(image, "item_background"))
            {
                // The list sprite is drawn at half opacity in black, dimming whatever lies behind
                // it.
                image.color = new Color(0f, 0f, 0f, 0.5f);
            }
            else
            {
                ApplyFlat(image, DarkListColor);
            }
        }

        public static void ApplyInput(Image image)
        {
            // Vanilla text field sprite.
            if (IsVanilla && AssignSprite(image, "text_field"))
            {
                image.color = Color.white;
            }
            else
            {
                ApplyFlat(image, DarkInputColor);
            }
        }

        public static void ApplyButton(Button button)
        {
            var image = button.GetComponent<Image>();
            // Buttons without an Image are left unchanged.
            if (!image)
            {
                return;
            }

            // AssignSprite may already have set the button sprite before the highlight or pressed
            // sprite check fails; the flat branch then overwrites it. A missing disabled sprite
            // does not block sprite swapping.
            if (IsVanilla && AssignSprite(image, "button") &&
                GetSprite("button_highlight") && GetSprite("button_pressed"))
            {
                image.color = Color.white;
                button.targetGraphic = image;
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = CreateButtonSpriteState();
            }
            else
            {
                // The base color is white because ColorTint multiplies the ButtonColors tint onto
                // it.
                ApplyFlat(image, Color.white);
                button.targetGraphic = image;
                button.transition = Selectable.Transition.ColorTint;
                button.colors = ButtonColors;
            }
        }

        public static void ApplyFavorite(TextMeshProUGUI label, bool isFavorite)
        {
            // The answer is cached from the first label checked, so every later label uses that
            // same result, whatever its own font.
            if (HasStarGlyph(label))
            {
                label.text = isFavorite ? "★" : "☆";
            }
            else
            {
                label.text = isFavorite ? "*" : "·";
            }

            label.color = isFavorite ? FavoriteOnColor : FavoriteOffColor;
        }

        /// <summary>
        /// "Parked item" marker glyph: a key, where the font supports one, otherwise a
        /// neutral bullet. Cached until the UI font is reset.
        /// </summary>
        public static string GetKeyGlyph(TextMeshProUGUI label)
        {
            // Shared by all labels until ResetUiFont, so the first caller's font decides the
            // glyph.
            if (_keyGlyph != null)
            {
                return _keyGlyph;
            }

            TMP_FontAsset font = label.font;
            for (int i = 0; i < KeyGlyphCandidates.Length; i++)
            {
                string candidate = KeyGlyphCandidates[i];
                // Both flags set to true make TMP also search fallback fonts and try adding the
                // characters to a dynamic atlas before reporting them missing.
                if (font && font.HasCharacters(candidate, out uint[] _, true, true))
                {
                    _keyGlyph = candidate;
                    break;
                }
            }

            // Reached when the label has no font or no candidate matches.
            if (_keyGlyph == null)
            {
                _keyGlyph = "•";
            }

            return _keyGlyph;
        }

        /// <summary>
        /// Checked against the label's own TMP font asset, so the yellow ★ is only used
        /// where it actually renders.
        /// </summary>
        private static bool HasStarGlyph(TextMeshProUGUI label)
        {
            if (_hasStarGlyph.HasValue)
            {
                return _hasStarGlyph.Value;
            }

            TMP_FontAsset font = label.font;
            // A label without a font caches false.
            _hasStarGlyph = font && font.HasCharacter('★', true, true);
            return _hasStarGlyph.Value;
        }

        public static void ApplyScrollbarTrack(Image image)
        {
            if (IsVanilla && AssignSprite(image, "Background"))
            {
                // The track sprite is tinted fully black.
                image.color = Color.black;
            }
            else
            {
                ApplyFlat(image, new Color(1f, 1f, 1f, 0.08f));
            }
        }

        public static void ApplyScrollbarHandle(Image image)
        {
            if (IsVanilla && AssignSprite(image, "UISprite"))
            {
                image.color = Color.white;
            }
            else
            {
                ApplyFlat(image, new Color(0.85f, 0.85f, 0.85f, 0.95f));
            }
        }

        public static Sprite GetSprite(string name)
        {
            EnsureSprites();
            // Returns null for any name not in SpriteNames or not loaded at scan time.
            return _sprites.TryGetValue(name, out Sprite sprite) ? sprite : null;
        }

        public static Material GetMaterial(string name)
        {
            EnsureMaterials();
            return _materials.TryGetValue(name, out Material material) ? material : null;
        }

        private static SpriteState CreateButtonSpriteState()
        {
            var state = new SpriteState();
            state.highlightedSprite = GetSprite("button_highlight");
            state.pressedSprite = GetSprite("button_pressed");
            // The selected state reuses the highlight sprite.
            state.selectedSprite = state.highlightedSprite;
            state.disabledSprite = GetSprite("button_disabled");
            return state;
        }

        private static void ApplyFlat(Image image, Color color)
        {
            // Resetting to Simple stops the plain white sprite from being sliced using a type left
            // over from an earlier game sprite.
            image.sprite = UI.WhiteSprite;
            image.type = Image.Type.Simple;
            image.color = color;
        }

        private static bool AssignSprite(Image image, string spriteName)
        {
            Sprite sprite = GetSprite(spriteName);
            if (!sprite)
            {
                return false;
            }

            image.sprite = sprite;
            // Any non-zero border makes the sprite nine-sliced so its edges keep their size when
            // the image is stretched; a sprite with no borders is stretched whole.
            image.type = sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
            return true;
        }

        private static void EnsureSprites()
        {
            if (_sprites != null)
            {
                return;
            }

            _sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
            // FindObjectsOfTypeAll includes loaded assets that are not in a scene; when several
            // sprites share a name, the first one found is kept.
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                // Skips objects Unity reports as destroyed.
                if (!sprite)
                {
                    continue;
                }
                string name = sprite.name;
                if (Array.IndexOf(SpriteNames, name) >= 0 && !_sprites.ContainsKey(name))
                {
                    _sprites.Add(name, sprite);
                }
            }
        }

        private static void EnsureMaterials()
        {
            if (_materials != null)
            {
                return;
            }

            // Built the same way as the sprite table, keeping the first material found for each
            // listed name.
            _materials = new Dictionary<string, Material>(StringComparer.Ordinal);
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (!material)
                {
                    continue;
                }
                string name = material.name;
                if (Array.IndexOf(MaterialNames, name) >= 0 && !_materials.ContainsKey(name))
                {
                    _materials.Add(name, material);
                }
            }
        }
    }
}
