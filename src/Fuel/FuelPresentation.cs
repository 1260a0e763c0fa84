using System;
using System.Globalization;
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel;

// Shared colors for the fuel displays.
internal static class FuelPalette
{
    internal const string GoldHex = "EFB939";
    internal static readonly Color Gold = new Color32(0xEF, 0xB9, 0x39, 0xFF);
}

internal static class FuelPresentation
{
    internal static string Amount(float value)
    {
        return float.IsNaN(value) || float.IsInfinity(value)
            ? "--"
            : Math.Max(0f, value).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>"34.21 / 60" for the short displays (readout, boot line, gauging status);
    /// the full ratio sentences stay literal in their commands.</summary>
    internal static string Tank(float amount, float capacity) =>
        Amount(amount) + " / " + Amount(capacity);
}
