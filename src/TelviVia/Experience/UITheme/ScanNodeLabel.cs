/*
 * Holds a scan marker's header, subtext and colour as one value, so a caller can compare a new
 * label with the last one it set and skip the write when nothing changed.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// A scan marker's label. Compared by value, so callers can skip re-setting an unchanged label.
/// </summary>
internal readonly struct ScanNodeLabel : IEquatable<ScanNodeLabel>
{
    internal ScanNodeLabel(string header, string subText, Color color)
    {
        // Null text is stored as empty, so a label made with null equals one made with an empty
        // string.
        Header = header ?? string.Empty;
        SubText = subText ?? string.Empty;
        Color = color;
    }

    internal string Header { get; }

    internal string SubText { get; }

    internal Color Color { get; }

    /// <summary>
    /// Text compares ordinally and each colour channel as an exact float, so any channel difference
    /// counts as a change.
    /// </summary>
    public bool Equals(ScanNodeLabel other) =>
        string.Equals(Header, other.Header, StringComparison.Ordinal)
        && string.Equals(SubText, other.SubText, StringComparison.Ordinal)
        && Color.r == other.Color.r && Color.g == other.Color.g
        && Color.b == other.Color.b && Color.a == other.Color.a;

    public override bool Equals(object obj) => obj is ScanNodeLabel other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = (Header ?? string.Empty).GetHashCode();
            // Overflow wraps under unchecked; the hash mixes the same six values Equals compares,
            // so equal labels hash alike.
            hash = hash * 31 + (SubText ?? string.Empty).GetHashCode();
            hash = hash * 31 + Color.r.GetHashCode();
            hash = hash * 31 + Color.g.GetHashCode();
            hash = hash * 31 + Color.b.GetHashCode();
            return hash * 31 + Color.a.GetHashCode();
        }
    }

    public static bool operator ==(ScanNodeLabel left, ScanNodeLabel right) => left.Equals(right);

    public static bool operator !=(ScanNodeLabel left, ScanNodeLabel right) => !left.Equals(right);
}
