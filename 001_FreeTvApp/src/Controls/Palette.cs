using System.Collections.Generic;
using System.Windows.Media;

namespace FreeTv.App.Controls;

/// <summary>Frozen, shared brushes derived from a channel's name, so the same channel
/// has the same colour everywhere. Each brush is made once per name and reused.</summary>
internal static class Palette
{
    /// <summary>
    /// Ordinal keys: names differing only in case get separate, possibly different, tints.
    /// </summary>
    private static readonly Dictionary<string, Brush> Tints = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Brush> Gradients = new(StringComparer.Ordinal);

    /// <summary>The flat identity tint, muted and dark enough to carry white text.</summary>
    public static Brush Tint(string name) =>
        Tints.TryGetValue(name, out Brush? brush)
            ? brush
            : Tints[name] = Freeze(new SolidColorBrush(Hsl(Hue(name), saturation: 0.45, lightness: 0.30)));

    /// <summary>A diagonal two-stop gradient, the second stop a fixed 40 degrees around
    /// the wheel and darker.</summary>
    public static Brush Gradient(string name) =>
        Gradients.TryGetValue(name, out Brush? brush)
            ? brush
            : Gradients[name] = Freeze(new LinearGradientBrush(
                Hsl(Hue(name), saturation: 0.55, lightness: 0.42),
                Hsl((Hue(name) + 40) % 360, saturation: 0.55, lightness: 0.22),
                45));

    public static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>0..359, from the name's FNV-1a hash.</summary>
    private static double Hue(string text)
    {
        // FNV-1a 32-bit offset basis and prime; unchecked uint multiplication wraps by design, so
        // long names never overflow into an exception.
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        // The hash alone decides the hue, so a name keeps its colour across runs.
        return hash % 360;
    }

    private static Color Hsl(double hue, double saturation, double lightness)
    {
        double chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        // Standard HSL to RGB; x is the second-largest component within the current 60-degree
        // sector.
        double x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
        double offset = lightness - chroma / 2;
        var (r, g, b) = hue switch
        {
            < 60 => (chroma, x, 0.0),
            < 120 => (x, chroma, 0.0),
            < 180 => (0.0, chroma, x),
            < 240 => (0.0, x, chroma),
            < 300 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x),
        };
        // Truncation, not rounding: lightness 0.30 with saturation 0.45 gives components no higher
        // than 111.
        return Color.FromRgb((byte)((r + offset) * 255), (byte)((g + offset) * 255), (byte)((b + offset) * 255));
    }
}
