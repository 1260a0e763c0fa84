/*
 * Creates, on first need, a one-glyph TextMeshPro sprite asset drawn from FuelIconPixels and
 * attaches it to text components so the icon markup renders. Installing on the terminal also
 * remembers its screen text. AlignCatalogue uses that text to measure tokens in the terminal font
 * for MoonCatalogueColumns. Until the asset exists, Icon yields the word FUEL instead of the
 * markup.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using TelviVia.TerminalCompatibility;

namespace TelviVia.ShipSystems.Fuel
{
    // Builds a small TMP sprite asset for the fuel icon and aligns the moon
    // catalogue columns on the terminal.
    internal static class FuelTerminalSprite
    {
        private static TMP_SpriteAsset _asset;
        // Terminal screen text used to measure catalogue columns.
        private static TMP_Text _text;
        // tint=1 lets the sprite take the surrounding text colour.
        internal const string IconMarkup = "<sprite name=\"ship_fuel\" tint=1>";

        internal static string Icon { get { return _asset != null ? IconMarkup : "FUEL"; } }

        internal static void Install(Terminal terminal)
        {
            Install(terminal == null ? null : terminal.screenText?.textComponent);
            // This is remembered even when null, so without a terminal AlignCatalogue passes text
            // through unchanged.
            _text = terminal == null ? null : terminal.screenText?.textComponent;
        }

        internal static void Install(TMP_Text text)
        {
            if (text == null) return;
            // Build leaves _asset null when the shader is missing, so it is retried on each call
            // until it succeeds.
            if (_asset == null) Build();
            if (_asset == null) return;
            // An existing sprite asset is kept, and the fuel asset joins its fallbacks once, so
            // repeated calls add no duplicates.
            if (text.spriteAsset == null) text.spriteAsset = _asset;
            else if (text.spriteAsset != _asset)
            {
                if (text.spriteAsset.fallbackSpriteAssets == null)
                    text.spriteAsset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                if (!text.spriteAsset.fallbackSpriteAssets.Contains(_asset))
                    text.spriteAsset.fallbackSpriteAssets.Add(_asset);
            }
            text.richText = true;
        }

        // Renders fuel costs into the moon catalogue and arranges its columns
        // to the terminal's usable width, measured with the terminal font.
        internal static string AlignCatalogue(string text)
        {
            if (_text == null) return text;
            // Sums the left (x) and right (z) margins, each clamped at zero. Both measurers
            // subtract this sum from the preferred width and clamp the result at zero.
            float margins = Mathf.Max(0f, _text.margin.x) + Mathf.Max(0f, _text.margin.z);
            string rendered = MoonCatalogueColumns.RenderFuel(text, Icon, token =>
                Mathf.Max(0f, _text.GetPreferredValues(token, float.PositiveInfinity, float.PositiveInfinity).x - margins));
            // Usable width subtracts the unclamped margins from the rect; for example, 500 wide
            // with margins 10 and 10 gives 480.
            return MoonCatalogueColumns.Arrange(rendered, _text.rectTransform.rect.width - _text.margin.x - _text.margin.z,
                token => Mathf.Max(0f, _text.GetPreferredValues(token, float.PositiveInfinity,
                    float.PositiveInfinity).x - margins));
        }

        private static void Build()
        {
            Shader shader = Shader.Find("TextMeshPro/Sprite");
            if (shader == null) return;
            Texture2D atlas = new Texture2D(FuelIconPixels.Size, FuelIconPixels.Size, TextureFormat.RGBA32, false) { name = "ShipFuelIcon" };
            atlas.filterMode = FilterMode.Point; atlas.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of the hierarchy, unsaved and exempt from
            // unused-asset unloading.
            atlas.hideFlags = HideFlags.HideAndDontSave;
            Color32[] colors = new Color32[FuelIconPixels.Size * FuelIconPixels.Size];
            // Texture pixel arrays start at the bottom row, so source row y goes to row Size-1-y;
            // y=0 becomes the top row. Ink is opaque white so tint=1 can colour it.
            for (int y = 0; y < FuelIconPixels.Size; y++)
                for (int x = 0; x < FuelIconPixels.Size; x++)
                    colors[(FuelIconPixels.Size - 1 - y) * FuelIconPixels.Size + x] = FuelIconPixels.IsInk(x, y) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            atlas.SetPixels32(colors);
            // Builds no mipmaps, and true discards the CPU-side pixel copy after upload.
            atlas.Apply(false, true);
            Material material = new Material(shader) { name = "ShipFuelIconMaterial", mainTexture = atlas,
                hideFlags = HideFlags.HideAndDontSave };
            // The metrics are width, height, bearing X, bearing Y and advance; the glyph rect
            // covers the whole atlas.
            TMP_SpriteGlyph glyph = new TMP_SpriteGlyph(0, new UnityEngine.TextCore.GlyphMetrics(16f, 16f, 0f, 14f, 14f),
                new UnityEngine.TextCore.GlyphRect(0, 0, FuelIconPixels.Size, FuelIconPixels.Size), 1f, 0);
            _asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            _asset.name = "ShipFuelIcons"; _asset.hideFlags = HideFlags.HideAndDontSave;
            _asset.version = "1.1.0";
            _asset.spriteInfoList = new List<TMP_Sprite>();
            _asset.spriteSheet = atlas; _asset.material = material;
            _asset.spriteGlyphTable.Clear(); _asset.spriteGlyphTable.Add(glyph);
            _asset.spriteCharacterTable.Clear();
            // The icon sits on a private-use code point.
            _asset.spriteCharacterTable.Add(new TMP_SpriteCharacter(0xE081u, glyph)
                { name = "ship_fuel", scale = 1f });
            // The character name ship_fuel matches IconMarkup, and rebuilding the lookup tables
            // makes that name resolvable.
            _asset.UpdateLookupTables();
        }
    }

}
