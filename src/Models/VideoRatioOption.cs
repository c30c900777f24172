/*
 * Describes one aspect-ratio choice: a label, its 720P and 1080P resolution strings, and the
 * preview box size. IsSelected is the only mutable, notifying member.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

public sealed class VideoRatioOption : ViewModelBase
{
    private bool isSelected;

    public string Label { get; init; } = string.Empty;
    public string Resolution720P { get; init; } = string.Empty;
    public string Resolution1080P { get; init; } = string.Empty;
    public double PreviewWidth { get; init; }
    public double PreviewHeight { get; init; }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
