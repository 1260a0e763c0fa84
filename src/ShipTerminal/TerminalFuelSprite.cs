/*
 * Builds a three-icon TextMesh Pro sprite asset for fuel, oil rig and lucky8 from a 48x16 atlas,
 * attaches it to the terminal's text component, and lets callers insert sprite markup or a text
 * fallback. TryInstall builds, validates and test-renders the asset on its first call only; after
 * a success it only reattaches the cached asset to whatever terminal it is given. The icon helpers
 * read the shared _markupEnabled flag, so they return fallbacks until an install succeeds.
 * PadRightVisible, VisibleLength and TrimVisible count each recognised sprite tag as one column,
 * so padded columns line up whether icons or text are shown.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.ShipTerminal;

internal static class TerminalFuelSprite
{
    private const int TextureSize = 16;
    private const string SpriteName = "mitezo_fuel";
    /// <summary>
    /// SpriteMarkupLengthAt matches these strings ordinally, character for character, so a tag
    /// written with different spacing or attribute order elsewhere counts as many columns instead
    /// of one.
    /// </summary>
    private const string SpriteMarkup = "<sprite name=\"mitezo_fuel\" tint=1>";
    private const string OilRigSpriteName = "mitezo_oilrig";
    private const string OilRigSpriteMarkup = "<sprite name=\"mitezo_oilrig\" tint=1>";
    private const string Lucky8SpriteName = "mitezo_lucky8";
    private const string Lucky8SpriteMarkup = "<sprite name=\"mitezo_lucky8\" tint=1>";

    private static TMP_SpriteAsset _spriteAsset;
    private static Texture2D _texture;
    private static Material _material;
    /// <summary>
    /// Set before the first attempt and never cleared, so a failed install is not retried. This
    /// includes the early return when the terminal has no text component yet.
    /// </summary>
    private static bool _attemptedInstall;
    private static bool _markupEnabled;

    internal static bool MarkupEnabled => _markupEnabled;

    internal static bool TryInstall(Terminal terminal)
    {
        // After one success, each later call only attaches the cached asset, for example to a
        // newly created terminal.
        if (_markupEnabled)
        {
            return AssignSpriteAsset(terminal);
        }

        if (_attemptedInstall)
        {
            return false;
        }

        _attemptedInstall = true;

        try
        {
            TMP_Text textComponent = GetTerminalText(terminal);
            if (textComponent == null)
            {
                return false;
            }

            // A first run builds the asset here. The build throws when no sprite shader exists,
            // and the catch turns that into the text fallback.
            TMP_SpriteAsset asset = _spriteAsset ?? BuildFuelSpriteAsset();
            if (!ValidateSpriteAsset(asset))
            {
                return false;
            }

            if (!ProbeSpriteMarkup(textComponent, asset))
            {
                return false;
            }

            _spriteAsset = asset;
            // The flag takes the result of attaching, so it stays false if the text component is
            // gone by this point.
            _markupEnabled = AssignSpriteAsset(terminal);
            return _markupEnabled;
        }
        catch (Exception e)
        {
            TerminalBootstrap.Log?.LogWarning("[TerminalFuelSprite] Fuel sprite install failed; using text fallback. " + e);
            _markupEnabled = false;
            return false;
        }
    }

    private static TMP_Text GetTerminalText(Terminal terminal)
    {
        // The object cast tests for a plain null reference and bypasses Unity's overloaded
        // equality for destroyed objects.
        if ((object)terminal == null)
        {
            return null;
        }

        return terminal.screenText?.textComponent;
    }

    private static bool AssignSpriteAsset(Terminal terminal)
    {
        TMP_Text textComponent = GetTerminalText(terminal);
        if (textComponent == null || _spriteAsset == null)
        {
            return false;
        }

        textComponent.spriteAsset = _spriteAsset;
        // Sprite tags are rich-text markup; with rich text off they would print literally.
        textComponent.richText = true;
        return true;
    }

    internal static string FuelIconMarkupOrFallback(string fallback)
    {
        // A null fallback becomes an empty string, so callers can concatenate the result without
        // checks.
        return _markupEnabled ? SpriteMarkup : fallback ?? string.Empty;
    }

    internal static string OilRigIconMarkupOrFallback(string fallback)
    {
        return _markupEnabled ? OilRigSpriteMarkup : fallback ?? string.Empty;
    }

    internal static string Lucky8IconMarkupOrFallback(string fallback)
    {
        return _markupEnabled ? Lucky8SpriteMarkup : fallback ?? string.Empty;
    }

    /// <summary>
    /// Example: PadRightVisible(fuel tag + "12", 5) sees 3 visible columns and appends 2 spaces. A
    /// width of 0 or less returns an empty string.
    /// </summary>
    internal static string PadRightVisible(string value, int width)
    {
        int target = Math.Max(0, width);
        string clipped = TrimVisible(value ?? string.Empty, target);
        int pad = Math.Max(0, target - VisibleLength(clipped));
        return clipped + new string(' ', pad);
    }

    /// <summary>
    /// A recognised sprite tag that starts at the current index counts as one column and is skipped
    /// whole. Any other character, including one from an unrecognised or partial tag, counts as one
    /// column each.
    /// </summary>
    internal static int VisibleLength(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        int visible = 0;
        int i = 0;
        while (i < value.Length)
        {
            int markupLength = SpriteMarkupLengthAt(value, i);
            visible++;
            i += markupLength > 0 ? markupLength : 1;
        }

        return visible;
    }

    private static string TrimVisible(string value, int width)
    {
        if (string.IsNullOrEmpty(value) || width <= 0)
        {
            return string.Empty;
        }

        int visible = 0;
        int end = 0;
        int i = 0;
        while (i < value.Length)
        {
            int markupLength = SpriteMarkupLengthAt(value, i);
            int consumed = markupLength > 0 ? markupLength : 1;
            // Stops before the unit that would exceed the width, so a sprite tag is kept whole or
            // dropped, never cut mid-tag. Example: width 1 on "ab" keeps "a".
            if (visible + 1 > width)
            {
                break;
            }

            visible++;
            end = i + consumed;
            i += consumed;
        }

        return value.Substring(0, end);
    }

    private static int SpriteMarkupLengthAt(string value, int index)
    {
        if (IsMarkupAt(value, index, SpriteMarkup))
        {
            return SpriteMarkup.Length;
        }

        // This name is recognised only for width counting; the built asset holds no sprite with
        // this name.
        const string legacyShipMarkup = "<sprite name=\"ship_fuel\" tint=1>";
        if (IsMarkupAt(value, index, legacyShipMarkup))
        {
            return legacyShipMarkup.Length;
        }

        if (IsMarkupAt(value, index, OilRigSpriteMarkup))
        {
            return OilRigSpriteMarkup.Length;
        }

        if (IsMarkupAt(value, index, Lucky8SpriteMarkup))
        {
            return Lucky8SpriteMarkup.Length;
        }

        return 0;
    }

    private static bool IsMarkupAt(string value, int index, string markup)
    {
        // The bounds checks run first, so CompareOrdinal never reads past the end. The match is
        // exact and case-sensitive.
        return index >= 0
               && index + markup.Length <= value.Length
               && string.CompareOrdinal(value, index, markup, 0, markup.Length) == 0;
    }

    private static bool ValidateSpriteAsset(TMP_SpriteAsset asset)
    {
        return asset != null
               && asset.spriteSheet != null
               && asset.material != null
               && asset.spriteGlyphTable != null
               && asset.spriteGlyphTable.Count > 0
               && asset.spriteCharacterTable != null
               && asset.spriteCharacterTable.Count > 0;
    }

    /// <summary>
    /// Lays out all three tags in a hidden, disabled throwaway text object that uses the terminal's
    /// font. The result is true whenever the mesh update finishes without throwing; the output
    /// itself is not inspected. The finally block destroys the object on both paths.
    /// </summary>
    private static bool ProbeSpriteMarkup(TMP_Text source, TMP_SpriteAsset asset)
    {
        GameObject probeObject = null;
        try
        {
            probeObject = new GameObject("MITEZO_TerminalFuelSpriteProbe");
            // Keeps the probe object out of the hierarchy and out of scene saves.
            probeObject.hideFlags = HideFlags.HideAndDontSave;
            TextMeshProUGUI probe = probeObject.AddComponent<TextMeshProUGUI>();
            probe.enabled = false;
            probe.font = source.font;
            probe.spriteAsset = asset;
            probe.richText = true;
            probe.text = SpriteMarkup + OilRigSpriteMarkup + Lucky8SpriteMarkup;
            probe.ForceMeshUpdate(ignoreActiveState: true, forceTextReparsing: true);
            return true;
        }
        catch (Exception e)
        {
            TerminalBootstrap.Log?.LogWarning("[TerminalFuelSprite] Sprite markup probe failed; using text fallback. " + e.Message);
            return false;
        }
        finally
        {
            if (probeObject != null)
            {
                UnityEngine.Object.Destroy(probeObject);
            }
        }
    }

    private static TMP_SpriteAsset BuildFuelSpriteAsset()
    {
        Texture2D texture = BuildAtlasTexture();
        // Shaders are tried in this order and the first one found is used. If none is found, the
        // method throws, and TryInstall falls back to text.
        Shader shader = Shader.Find("TextMeshPro/Sprite")
                        ?? Shader.Find("Sprites/Default")
                        ?? Shader.Find("UI/Default");
        if (shader == null)
        {
            throw new InvalidOperationException("No compatible sprite shader found.");
        }

        Material material = new Material(shader)
        {
            name = "MITEZO_TerminalFuelSpriteMaterial",
            mainTexture = texture
        };

        // Glyph index 0 covers the atlas's first 16x16 cell at x=0. The oil rig and lucky8 glyphs
        // below use indexes 1 and 2 at x=16 and x=32.
        TMP_SpriteGlyph glyph = new TMP_SpriteGlyph(
            0,
            new GlyphMetrics(16, 16, 0, 16, 16),
            new GlyphRect(0, 0, TextureSize, TextureSize),
            1f,
            0);

        // Each sprite gets a private-use code point (E001 to E003). The markup finds the sprite by
        // name, not by code point.
        TMP_SpriteCharacter character = new TMP_SpriteCharacter(0xE001, glyph)
        {
            name = SpriteName,
            scale = 1f
        };

        TMP_SpriteGlyph oilRigGlyph = new TMP_SpriteGlyph(
            1,
            new GlyphMetrics(16, 16, 0, 16, 16),
            new GlyphRect(TextureSize, 0, TextureSize, TextureSize),
            1f,
            0);

        TMP_SpriteCharacter oilRigCharacter = new TMP_SpriteCharacter(0xE002, oilRigGlyph)
        {
            name = OilRigSpriteName,
            scale = 1f
        };

        TMP_SpriteGlyph lucky8Glyph = new TMP_SpriteGlyph(
            2,
            new GlyphMetrics(16, 16, 0, 16, 16),
            new GlyphRect(TextureSize * 2, 0, TextureSize, TextureSize),
            1f,
            0);

        TMP_SpriteCharacter lucky8Character = new TMP_SpriteCharacter(0xE003, lucky8Glyph)
        {
            name = Lucky8SpriteName,
            scale = 1f
        };

        TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        asset.version = "1.1.0";
        asset.spriteInfoList = new List<TMP_Sprite>();
        asset.name = "MITEZO Terminal Fuel Sprite";
        asset.spriteSheet = texture;
        asset.material = material;
        asset.spriteGlyphTable = new List<TMP_SpriteGlyph> { glyph, oilRigGlyph, lucky8Glyph };
        asset.spriteCharacterTable = new List<TMP_SpriteCharacter> { character, oilRigCharacter, lucky8Character };
        // Rebuilds the asset's lookups from the tables just assigned; without this, name-based
        // tags cannot resolve a sprite.
        asset.UpdateLookupTables();

        _texture = texture;
        _material = material;

        // The asset, texture and material are kept across scene loads because the cached asset is
        // reused for the rest of the session.
        UnityEngine.Object.DontDestroyOnLoad(asset);
        UnityEngine.Object.DontDestroyOnLoad(texture);
        UnityEngine.Object.DontDestroyOnLoad(material);
        return asset;
    }

    private static Texture2D BuildAtlasTexture()
    {
        // The atlas is 48x16, holding three 16-pixel cells side by side. Point filtering keeps the
        // pixel art sharp, and clamping stops neighbouring cells bleeding at the edges.
        Texture2D atlas = new Texture2D(TextureSize * 3, TextureSize, TextureFormat.RGBA32, mipChain: false)
        {
            name = "MITEZO_TerminalFuelSpriteAtlas",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        Texture2D fuel = TerminalSpriteArt.BuildFuelTexture();
        Texture2D oilRig = TerminalSpriteArt.BuildOilRigTexture();
        Texture2D lucky8 = TerminalSpriteArt.BuildLucky8Texture();
        // Each block copy writes a 16x16 region, so it expects 256 pixels from a source texture of
        // exactly that size.
        atlas.SetPixels(0, 0, TextureSize, TextureSize, fuel.GetPixels());
        atlas.SetPixels(TextureSize, 0, TextureSize, TextureSize, oilRig.GetPixels());
        atlas.SetPixels(TextureSize * 2, 0, TextureSize, TextureSize, lucky8.GetPixels());
        // Uploads the copied pixels, leaves mipmaps out and keeps the texture readable.
        atlas.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        // The source textures are destroyed once copied; only the atlas is kept.
        UnityEngine.Object.Destroy(fuel);
        UnityEngine.Object.Destroy(oilRig);
        UnityEngine.Object.Destroy(lucky8);
        return atlas;
    }
}
