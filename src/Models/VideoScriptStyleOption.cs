/*
 * Describes one script style card: identifier, name, description, cover URL and a WPF Brush
 * preview that falls back to dim gray. IsSelected is the only mutable, notifying member.
 */
using System.ComponentModel;
using System.Windows.Media;
using CyteVel.ViewModels;

namespace CyteVel.Models;

public sealed class VideoScriptStyleOption : ViewModelBase
{
    private bool isSelected;

    public string StyleId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string CoverUrl { get; init; } = string.Empty;
    public Brush PreviewBrush { get; init; } = Brushes.DimGray;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
