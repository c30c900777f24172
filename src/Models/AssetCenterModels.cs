/*
 * Asset center and asset picker models: tabs, filter chips, resource cards with their collected
 * state, and picker entries laid out in rows.
 */
using System.Collections.ObjectModel;
using CyteVel.ViewModels;

namespace CyteVel.Models;

/// <summary>
/// Key identifies the tab in code while Title is the text shown; selection state comes from
/// SelectableItem.
/// </summary>
public sealed class AssetCenterTabOption : SelectableItem
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
}

public sealed class AssetManagementDetailTab : SelectableItem
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
}

public sealed class AssetFilterOption : SelectableItem
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

/// <summary>
/// Only IsCollected raises change notification, so toggling it updates a bound card in place; the
/// other values are fixed once the card is initialized.
/// </summary>
public sealed class AssetResourceCard : ViewModelBase
{
    private bool isCollected;

    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
    public string CategoryName { get; init; } = string.Empty;

    public bool IsCollected
    {
        get => isCollected;
        set => SetProperty(ref isCollected, value);
    }
}

public sealed class AssetPickerSourceTab : SelectableItem
{
    public int Index { get; init; }
    public string Title { get; init; } = string.Empty;
}

/// <summary>
/// HasImage is false for an empty or whitespace-only ImageUrl. It raises no notification of its
/// own, but ImageUrl is init-only and so never changes after creation.
/// </summary>
public sealed class AssetPickerItem : SelectableItem
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
    public int AssetType { get; init; }
    public bool IsFolder { get; init; }
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
}

/// <summary>
/// One row holds the picker items laid out together; the collection is created once and filled in
/// place.
/// </summary>
public sealed class AssetPickerItemRow
{
    public ObservableCollection<AssetPickerItem> Items { get; } = new();
}
