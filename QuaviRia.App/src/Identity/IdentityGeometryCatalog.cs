using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace QuaviRia.App.Identity;

/// <summary>Shared finite-border and portrait-focal geometry from the packaged manifest.</summary>
public static class IdentityGeometryCatalog
{
    private static readonly Catalog Data = Load();

    /// <summary>Geometry and source coordinates for one finite account-border artwork.</summary>
    public sealed class Frame
    {
        /// <summary>
        /// Defaults describe a 400x400 canvas with a 314x322 opening at (44,36), matching the
        /// default rectangle in ClipPath.
        /// </summary>
        public double[] Canvas { get; set; } = new[] { 400.0, 400.0 };
        public double[] Opening { get; set; } = new[] { 44.0, 36.0, 314.0, 322.0 };
        public string ClipPath { get; set; } = "M 44,36 L 358,36 L 358,358 L 44,358 Z";
        /// <summary>
        /// Cached parsed clip filled lazily by Clip; it is not part of the JSON shape because it is
        /// a field, not a property.
        /// </summary>
        internal Geometry? Geometry;
    }

    /// <summary>Focal point used to center the portrait inside its finite opening.</summary>
    public sealed class Portrait { public double[] Focal { get; set; } = new[] { 0.5, 0.5 }; }
    private sealed class Catalog
    {
        public Dictionary<string, Frame> Frames { get; set; } = new();
        public Dictionary<string, Portrait> Portraits { get; set; } = new();
    }
    private static Catalog Load()
    {
        using var stream = typeof(IdentityGeometryCatalog).Assembly.GetManifestResourceStream(
            "QuaviRia.App.Identity.identityGeometry.json");
        // A missing resource or a null JSON result yields an empty catalog, so every lookup falls
        // back to defaults.
        return stream is null
            ? new()
            : JsonSerializer.Deserialize<Catalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
    }

    /// <summary>Derives the stable frame/portrait key from an image source URI or data URI.</summary>
    public static string KeyFromSource(ImageSource? source, string prefix = "")
    {
        var text = source?.ToString() ?? "";
        // Data URIs carry no file name, so they map to the empty key and hit the fallback frame or
        // focal point.
        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return "";
        // Drops the query string, normalizes backslashes and keeps the unescaped last segment;
        // "a/global-level-7.png?v" with prefix "global-level-" gives "7".
        var name = Uri.UnescapeDataString(text.Split('?')[0].Replace('\\', '/').Split('/').LastOrDefault() ?? "");
        return prefix.Length == 0 ? name : name.Replace(prefix, "").Replace(".png", "");
    }

    /// <summary>Resolves a catalog frame, falling back to frame 1 and then the default frame.</summary>
    public static Frame FindFrame(string key)
        => Data.Frames.GetValueOrDefault(key) ?? Data.Frames.GetValueOrDefault("1") ?? new();

    /// <summary>Resolves a portrait focal point, falling back to the artwork center.</summary>
    public static Point FindFocal(string key)
    {
        var focal = Data.Portraits.GetValueOrDefault(key)?.Focal ?? new[] { 0.5, 0.5 };
        // Focal values are clamped into [0,1]; a Focal array shorter than two entries would throw
        // here.
        return new Point(Math.Clamp(focal[0], 0, 1), Math.Clamp(focal[1], 0, 1));
    }

    /// <summary>Caches and freezes a path geometry for repeated clipping without per-frame parsing.</summary>
    public static Geometry Clip(Frame frame)
    {
        // Two threads may both parse before either stores; the result is the same path, so the
        // race only costs work.
        if (frame.Geometry is not null) return frame.Geometry;
        var geometry = Geometry.Parse(frame.ClipPath);
        // Freezing makes the shared geometry immutable and usable from any thread.
        geometry.Freeze();
        return frame.Geometry = geometry;
    }
}
