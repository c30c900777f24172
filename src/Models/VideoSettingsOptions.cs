/*
 * Immutable bundle of the chosen script style, its prompt, clarity, ratio and resolution; every
 * value defaults to empty.
 */
namespace CyteVel.Models;

public sealed class VideoSettingsOptions
{
    public string ScriptStyle { get; init; } = string.Empty;
    public string ScriptStylePrompt { get; init; } = string.Empty;
    public string Clarity { get; init; } = string.Empty;
    public string Ratio { get; init; } = string.Empty;
    public string Resolution { get; init; } = string.Empty;
}
