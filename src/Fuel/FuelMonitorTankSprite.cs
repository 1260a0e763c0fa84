/*
 * Builds a TMP sprite asset of 101 tank icons, one per percent, a step at a time across calls to
 * AdvanceBuild, then hands out sprite tags for them. The stages are allocation, painting eight
 * levels per call, texture creation, upload, apply, and asset creation; the pixel buffer, glyph
 * lists and texture live in static fields between calls and are dropped once used. Icon and
 * Readout give no icon tag until the asset exists, and Install attaches it to a text. If the
 * sprite shader is missing, the icons are marked unavailable, so BuildComplete turns true without
 * any asset.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel;

// 101 tank-level sprites (0-100%) for the fuel readout, baked in stages into one white
// TMP sprite sheet so the text's tint colors them.
internal static class FuelMonitorTankSprite
{
    private const int Scale = 4;
    /// <summary>
    /// The icon art is upscaled 4×, so one cell is the art size times 4 on each side.
    /// </summary>
    private const int Cell = FuelIconPixels.Size * Scale;
    private const int Columns = 11;
    private const int Width = Columns * Cell;
    /// <summary>
    /// 11 columns × 10 rows give 110 cells, enough for the 101 levels.
    /// </summary>
    private const int Height = 960; // 10 rows x 96px
    private const int LevelsPerFrame = 8; // levels baked per build step

    private static TMP_SpriteAsset _asset;
    private static Shader _shader;
    private static Color32[] _pixels;
    private static List<TMP_SpriteGlyph> _glyphs;
    private static List<TMP_SpriteCharacter> _characters;
    private static Texture2D _texture;
    /// <summary>
    /// _level is the next level to paint during the pixel stage; _stage selects the case in
    /// AdvanceBuild.
    /// </summary>
    private static int _level;
    private static int _stage;
    private static bool _unavailable;

    // Sprite tag for the nearest whole percent; empty until the asset is built.
    internal static string Icon(float fill)
    {
        // Rounds and clamps, e.g. 0.456 gives 46, 1.2 gives 100 and a negative fill gives 0.
        int percent = Mathf.Clamp(Mathf.RoundToInt(fill * 100f), 0, 100);
        return _asset != null
            ? "<sprite name=\"ship_tank_" + percent.ToString() + "\" tint=1>"
            : string.Empty;
    }

    internal static bool IconsAvailable => _asset != null;

    internal static bool BuildComplete => _asset != null || _unavailable;

    // Large tank glyph above the smaller numeric readout.
    internal static string Readout(float fuel, float capacity) =>
        "<size=230%>" + Icon(fuel / Mathf.Max(1f, capacity)) + "</size>\n<size=85%>" + FuelPresentation.Tank(fuel, capacity) + "</size>";

    // Builds the asset one stage per call, reporting the stage name. Returns false once the
    // asset is built or unavailable.
    internal static bool AdvanceBuild(out string stage)
    {
        stage = null;
        // Returning false once finished lets a caller keep calling until this happens.
        if (_asset != null || _unavailable)
        {
            return false;
        }

        switch (_stage)
        {
            case 0:
                stage = "SpriteAllocate";
                _shader = Shader.Find("TextMeshPro/Sprite");
                if (_shader == null)
                {
                    // No sprite shader: icons stay unavailable.
                    _unavailable = true;
                    // Reports this stage with true; the next call sees _unavailable and returns
                    // false.
                    return true;
                }

                _pixels = new Color32[Width * Height];
                _glyphs = new List<TMP_SpriteGlyph>(101);
                _characters = new List<TMP_SpriteCharacter>(101);
                _stage++;
                break;
            case 1:
                stage = "SpritePixels";
                // Paints at most eight levels per call, e.g. from level 96 only 96 through 100 are
                // painted, and the stage then advances.
                int until = Math.Min(101, _level + LevelsPerFrame);
                while (_level < until)
                {
                    // Level 23 lands in column 1, row 2, so its cell starts at x = Cell and y = 2
                    // × Cell.
                    int column = _level % Columns;
                    int row = _level / Columns;
                    int x = column * Cell;
                    int y = row * Cell;
                    for (int py = 0; py < Cell; py++)
                    {
                        for (int px = 0; px < Cell; px++)
                        {
                            // 24x24 icon art upscaled by Scale, rows flipped.
                            int artX = px / Scale;
                            // Texture rows count upward from the bottom in Unity, so the art row
                            // is flipped to keep the icon upright.
                            int artY = FuelIconPixels.Size - 1 - py / Scale;
                            bool ink = FuelIconPixels.IsInk(artX, artY);
                            // Interior pixels fill from the cell bottom up to a line that rises
                            // with the level, e.g. with a 96-pixel cell, level 50 fills interior
                            // rows where py < 46.
                            bool fill = FuelIconPixels.IsInterior(artX, artY)
                                && py - Cell / 6 < 60 * _level / 100f;
                            if (ink || fill)
                            {
                                // Painted pixels are opaque white so the text tint sets their
                                // color; all other pixels stay fully transparent.
                                _pixels[(y + py) * Width + x + px] = new Color32(255, 255, 255, 255);
                            }
                        }
                    }

                    // The glyph index equals the level, and its rect is the cell painted above.
                    TMP_SpriteGlyph glyph = new(
                        (uint)_level,
                        new UnityEngine.TextCore.GlyphMetrics(Cell, Cell, 0, 84, Cell),
                        new UnityEngine.TextCore.GlyphRect(x, y, Cell, Cell),
                        1f,
                        0);
                    _glyphs.Add(glyph);
                    // The character is named ship_tank_N, which is the name Icon puts in its
                    // sprite tag.
                    _characters.Add(new TMP_SpriteCharacter((uint)(0xE100 + _level), glyph)
                    {
                        name = "ship_tank_" + _level.ToString(),
                        scale = 1f,
                    });
                    _level++;
                }

                // The texture stage starts only after all 101 levels are painted.
                if (_level == 101)
                {
                    _stage++;
                }

                break;
            case 2:
                stage = "SpriteTexture";
                // Point filtering keeps the upscaled pixels sharp, and no mipmaps are made.
                _texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
                {
                    name = "ShipFuelTankLevels",
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _stage++;
                break;
            case 3:
                stage = "SpriteUpload";
                _texture.SetPixels32(_pixels);
                // The CPU pixel buffer is no longer needed once it is copied into the texture.
                _pixels = null;
                _stage++;
                break;
            case 4:
                stage = "SpriteApply";
                // Making the texture unreadable releases its CPU-side copy after upload.
                _texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                _stage++;
                break;
            case 5:
                stage = "SpriteAsset";
                TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                asset.name = "ShipFuelTankLevels";
                asset.hideFlags = HideFlags.HideAndDontSave;
                asset.version = "1.1.0";
                asset.spriteInfoList = new List<TMP_Sprite>();
                asset.spriteSheet = _texture;
                asset.material = new Material(_shader)
                {
                    mainTexture = _texture,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // The glyph and character tables are replaced, and UpdateLookupTables is needed so
                // sprites can be found by name.
                asset.spriteGlyphTable.Clear();
                asset.spriteGlyphTable.AddRange(_glyphs);
                asset.spriteCharacterTable.Clear();
                asset.spriteCharacterTable.AddRange(_characters);
                asset.UpdateLookupTables();
                // Setting _asset marks the build complete; later calls return false and Icon
                // starts returning tags.
                _asset = asset;
                _glyphs = null;
                _characters = null;
                _texture = null;
                break;
        }

        return true;
    }

    // Makes the tank sprites reachable from the text: as its sprite asset, or as a fallback
    // of the one it already has.
    internal static void Install(TMP_Text text)
    {
        if (text == null || _asset == null)
        {
            return;
        }

        // A text with no sprite asset takes this one directly; otherwise this asset is added once
        // as a fallback, since TrySetText installs on every write.
        if (text.spriteAsset == null)
        {
            text.spriteAsset = _asset;
        }
        else if (text.spriteAsset != _asset)
        {
            text.spriteAsset.fallbackSpriteAssets ??= new List<TMP_SpriteAsset>();
            if (!text.spriteAsset.fallbackSpriteAssets.Contains(_asset))
            {
                text.spriteAsset.fallbackSpriteAssets.Add(_asset);
            }
        }

        // Rich text must be on for the sprite tags to be parsed.
        text.richText = true;
    }
}
