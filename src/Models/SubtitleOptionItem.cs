/*
 * Describes one subtitle preset in a picker list. The font, color, outline and preview values are
 * fixed at creation. IsSelected is the only state that changes, and it raises change notifications
 * through the ViewModelBase SetProperty helper.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

public sealed class SubtitleOptionItem : ViewModelBase
{
    private bool isSelected;

    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
    public string FontCode { get; init; } = string.Empty;
    public string FontName { get; init; } = string.Empty;
    public string Foreground { get; init; } = "#EAF1FF";
    public string Background { get; init; } = "#132348";
    public string OutlineColor { get; init; } = "#000000";
    public double OutlineRatio { get; init; } = 0.20;
    public string HighlightColor { get; init; } = string.Empty;
    public string PreviewFontFamily { get; init; } = "Microsoft YaHei UI";

    /// <summary>
    /// HasImage and HasNoImage are always opposite, so a binding can show either the image preview
    /// or a text-styled preview.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
    public bool HasNoImage => string.IsNullOrWhiteSpace(ImageUrl);

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
