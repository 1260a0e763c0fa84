// through which the console describes its screen to them.
using System;
using System.Globalization;
using System.Text;

namespace TelviVia.ShipSystems.Turret;

internal static class TurretViewDiagnostics
{
    // Below this mean luma the feed counts as black: a failed render, not a dark scene.
    private const float BlackLuma = 0.01f;
    // Dark to bright; one character per cell of the luma map.
    private const string LumaRamp = " .:-=+*#%@";

    private static Func<string> _screenDescriber;

    /// <summary>
    /// The console that shows the feed registers here while it is bound, so a view check can say
    /// what the screen showed at the same moment.
    /// </summary>
    internal static void SetScreenDescriber(Func<string> describer)
    {
        _screenDescriber = describer;
    }

    /// <summary>
    /// Clears only when the caller is the one registered, so a console unbinding late does not
    /// remove another console's describer.
    /// </summary>
    internal static void ClearScreenDescriber(Func<string> describer)
    {
        if (describer != null && _screenDescriber == describer) _screenDescriber = null;
    }

    internal static string DescribeScreen()
    {
        Func<string> describer = _screenDescriber;
        if (describer == null) return "no screen bound";
        try
        {
            return describer() ?? "screen: n/a";
        }
        catch (Exception ex)
        {
            // A diagnostic must never break the feed it describes.
            return "screen describer failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Mean red, green and blue in 0..1 over RGBA32 pixels (4 bytes each). A buffer shorter than
    /// the count is averaged over the pixels it holds.
    /// </summary>
    internal static (float, float, float) MeanRgb(byte[] raw, int pixelCount)
    {
        if (raw == null || pixelCount <= 0) return (0f, 0f, 0f);
        int count = Math.Min(pixelCount, raw.Length / 4);
        if (count <= 0) return (0f, 0f, 0f);
        long r = 0, g = 0, b = 0;
        for (int i = 0; i < count; i++)
        {
            int o = i * 4;
            r += raw[o];
            g += raw[o + 1];
            b += raw[o + 2];
        }
        float scale = 1f / (255f * count);
        return (r * scale, g * scale, b * scale);
    }

    /// <summary>
    /// A columns x rows character map of the RGBA32 image's luma, top row first (texture rows
    /// start at the bottom), rows separated by '/'.
    /// </summary>
    internal static string FormatLumaMap(byte[] raw, int width, int height, int columns, int rows)
    {
        if (raw == null || width <= 0 || height <= 0 || columns <= 0 || rows <= 0 || raw.Length < width * height * 4)
            return "n/a";
        StringBuilder text = new StringBuilder((columns + 1) * rows);
        for (int row = rows - 1; row >= 0; row--)
        {
            int y0 = row * height / rows;
            int y1 = Math.Max(y0 + 1, (row + 1) * height / rows);
            for (int column = 0; column < columns; column++)
            {
                int x0 = column * width / columns;
                int x1 = Math.Max(x0 + 1, (column + 1) * width / columns);
                float sum = 0f;
                int n = 0;
                for (int y = y0; y < y1 && y < height; y++)
                {
                    for (int x = x0; x < x1 && x < width; x++)
                    {
                        int o = (y * width + x) * 4;
                        sum += Luma(raw[o] / 255f, raw[o + 1] / 255f, raw[o + 2] / 255f);
                        n++;
                    }
                }
                float luma = n > 0 ? sum / n : 0f;
                int index = (int)(luma * (LumaRamp.Length - 1) + 0.5f);
                text.Append(LumaRamp[Math.Max(0, Math.Min(LumaRamp.Length - 1, index))]);
            }
            if (row > 0) text.Append('/');
        }
        return text.ToString();
    }

    /// <summary>
    /// One line: the verdict first (black or not, and whether the outline pass changed the
    /// image), then the camera and HDRP facts that usually explain a black feed.
    /// </summary>
    internal static string FormatViewCheck(
        (float, float, float) preOutline,
        (float, float, float) postOutline,
        bool cameraEnabled,
        int cullingMask,
        float farClip,
        bool targetIsView,
        bool hasHdData,
        string role,
        bool exposureControl,
        bool customPass,
        bool postprocess,
        int volumeLayerMask,
        string volumeExposure,
        string screen)
    {
        float preLuma = Luma(preOutline.Item1, preOutline.Item2, preOutline.Item3);
        float postLuma = Luma(postOutline.Item1, postOutline.Item2, postOutline.Item3);
        StringBuilder text = new StringBuilder(256);
        text.Append("View check: ").Append(preLuma < BlackLuma ? "BLACK" : "ok")
            .Append(" pre=").Append(FormatRgb(preOutline))
            .Append(" post=").Append(FormatRgb(postOutline))
            .Append(" outline=").Append(Math.Abs(postLuma - preLuma) > 0.0005f ? "changed" : "unchanged")
            .Append(" camera=").Append(cameraEnabled ? "enabled" : "manual")
            .Append(" mask=0x").Append(cullingMask.ToString("X8", CultureInfo.InvariantCulture))
            .Append(" far=").Append(Number(farClip))
            .Append(" target=").Append(targetIsView ? "view" : "other")
            .Append(" hd=").Append(hasHdData)
            .Append(" role=").Append(role ?? "n/a")
            .Append(" exposure=").Append(exposureControl)
            .Append(" customPass=").Append(customPass)
            .Append(" postprocess=").Append(postprocess)
            .Append(" volumeMask=").Append(volumeLayerMask < 0 ? "n/a" : "0x" + volumeLayerMask.ToString("X8", CultureInfo.InvariantCulture))
            .Append(" volumeExposure=").Append(volumeExposure ?? "n/a")
            .Append(" screen=").Append(screen ?? "n/a");
        return text.ToString();
    }

    /// <summary>
    /// One line on the sky path of the feed: which volumes the camera resolves and what they give,
    /// the viewport sizes, and the luma map taken before the outline pass.
    /// </summary>
    internal static string FormatSkyCheck(
        int volumeLayerMask,
        string volumeAnchor,
        string gameplayVolumes,
        string skyType,
        string clouds,
        string fog,
        string blackSkyWeight,
        string rect,
        string pixelRect,
        string viewSize,
        string hdCameraSize,
        string rtHandles,
        string viewMap)
    {
        StringBuilder text = new StringBuilder(320);
        text.Append("Sky check: volumeMask=").Append(volumeLayerMask < 0 ? "n/a" : "0x" + volumeLayerMask.ToString("X8", CultureInfo.InvariantCulture))
            .Append(" anchor=").Append(volumeAnchor ?? "n/a")
            .Append(" gameplay=").Append(gameplayVolumes ?? "n/a")
            .Append(" sky=").Append(skyType ?? "n/a")
            .Append(" clouds=").Append(clouds ?? "n/a")
            .Append(" fog=").Append(fog ?? "n/a")
            .Append(" blackSky=").Append(blackSkyWeight ?? "n/a")
            .Append(" rect=").Append(rect ?? "n/a")
            .Append(" pixelRect=").Append(pixelRect ?? "n/a")
            .Append(" view=").Append(viewSize ?? "n/a")
            .Append(" hdCamera=").Append(hdCameraSize ?? "n/a")
            .Append(" rtHandles=").Append(rtHandles ?? "n/a")
            .Append(" map=").Append(viewMap ?? "n/a");
        return text.ToString();
    }

    internal static string FormatGameplayVolumes(bool hasCamera, bool hasHdData, int volumeLayerMask)
    {
        if (!hasCamera) return "no gameplay camera";
        if (!hasHdData) return "gameplay camera without HD data";
        return "0x" + volumeLayerMask.ToString("X8", CultureInfo.InvariantCulture);
    }

    internal static string FormatRect(float x, float y, float width, float height)
    {
        return "(" + Number(x) + ", " + Number(y) + ", " + Number(width) + "x" + Number(height) + ")";
    }

    // Sizes are taken as float so integer and vector-backed sizes both fit.
    internal static string FormatRtHandles(float renderTargetWidth, float renderTargetHeight, float viewportWidth, float viewportHeight, float scaleX, float scaleY)
    {
        return "rt=" + Number(renderTargetWidth) + "x" + Number(renderTargetHeight)
            + " viewport=" + Number(viewportWidth) + "x" + Number(viewportHeight)
            + " scale=(" + Number(scaleX) + ", " + Number(scaleY) + ")";
    }

    internal static string FormatVolumeExposure(string mode, float fixedExposure)
    {
        return (mode ?? "n/a") + " fixed=" + Number(fixedExposure);
    }

    /// <summary>
    /// HDRP's built-in sky ids; any other id is a custom sky.
    /// </summary>
    internal static string SkyTypeName(int skyType)
    {
        switch (skyType)
        {
            case 0:
                return "none";
            case 1:
                return "HDRI";
            case 2:
                return "procedural";
            case 3:
                return "gradient";
            case 4:
                return "physically based";
            default:
                return "custom " + skyType.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static float Luma(float r, float g, float b)
    {
        return 0.2126f * r + 0.7152f * g + 0.0722f * b;
    }

    private static string FormatRgb((float, float, float) rgb)
    {
        return "(" + rgb.Item1.ToString("0.###", CultureInfo.InvariantCulture) + ", "
            + rgb.Item2.ToString("0.###", CultureInfo.InvariantCulture) + ", "
            + rgb.Item3.ToString("0.###", CultureInfo.InvariantCulture) + ")";
    }

    private static string Number(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
