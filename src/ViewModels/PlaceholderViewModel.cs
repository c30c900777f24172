/*
 * Holds a title and description that are set only at creation.
 */
namespace CyteVel.ViewModels;

public sealed class PlaceholderViewModel : ViewModelBase
{
    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;
}
