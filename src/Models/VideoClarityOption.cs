/*
 * Describes one clarity choice with a title and subtitle; only IsSelected can change later, and it
 * notifies bindings.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

public sealed class VideoClarityOption : ViewModelBase
{
    private bool isSelected;

    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
