/*
 * Picks the font family text a subtitle preview is drawn with: the subtitle font's own name
 * (or its code when the name is blank), followed by the fallback family, so a font missing on
 * this machine falls back instead of showing the system default.
 */
namespace CyteVel.Services;

public static class SubtitleFontPreviewResolver
{
    public static string Resolve(string? fontName, string fallbackFamily, string? fontCode)
    {
        var family = string.IsNullOrWhiteSpace(fontName) ? fontCode?.Trim() : fontName.Trim();
        return string.IsNullOrWhiteSpace(family) || string.Equals(family, fallbackFamily, StringComparison.OrdinalIgnoreCase)
            ? fallbackFamily
            : $"{family}, {fallbackFamily}";
    }
}
