/*
 * Create-flow models: the character/scene/prop asset being edited, tab and step options, the
 * progress steps shown during long jobs, and the int constants the create page compares its
 * step, asset tab and script status with.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CyteVel.ViewModels;

namespace CyteVel.Models;

/// <summary>Cancel is what the mode dialog returns when closed; it is None, the value callers stop on.</summary>
public enum ComicCreationMode
{
    None,
    AutoAgent,
    Professional,
    Cancel = None
}

/// <summary>Create page steps: 1 script, 2 assets, 3 storyboard, 4 final video; 0 before anything is submitted.</summary>
public static class CreationStep
{
    public const int NotSubmitted = 0;
    public const int Script = 1;
    public const int Assets = 2;
    public const int Storyboard = 3;
    public const int FinalVideo = 4;
}

/// <summary>
/// Script status codes the server reports while storyboards are made. They differ from the
/// final-video merge codes the create page reads as literals (7 merging, 8 merged, 12 failed).
/// </summary>
public static class ScriptGenerationStage
{
    public const int StoryboardGenerating = 5;
    public const int StoryboardGenerated = 6;
    public const int StoryboardFailed = 9;
}

/// <summary>Asset tabs and asset types: 1 character, 2 scene (3 is prop).</summary>
public static class AssetCategory
{
    public const int Character = 1;
    public const int Scene = 2;
}

public static class AssetType
{
    public const int Unknown = 0;
}

public sealed class CreateAssetItem : SelectableItem
{
    private long id;
    private string name = string.Empty;
    private string alias = string.Empty;
    private string description = string.Empty;
    private string imageUrl = string.Empty;
    private string status = "Pending";
    private bool isDraft;
    private bool isUserAdded;
    private string serverCode = string.Empty;
    private string serverMessage = string.Empty;

    public long Id { get => id; set => SetProperty(ref id, value); }
    public string Name { get => name; set => SetProperty(ref name, value); }
    public string Alias { get => alias; set => SetProperty(ref alias, value); }
    public string Description { get => description; set => SetProperty(ref description, value); }
    public string ImageUrl { get => imageUrl; set => SetProperty(ref imageUrl, value); }
    public string Status { get => status; set => SetProperty(ref status, value); }
    public bool IsDraft { get => isDraft; set => SetProperty(ref isDraft, value); }
    public bool IsUserAdded { get => isUserAdded; set => SetProperty(ref isUserAdded, value); }
    public string ServerCode { get => serverCode; set => SetProperty(ref serverCode, value); }
    public string ServerMessage { get => serverMessage; set => SetProperty(ref serverMessage, value); }
    public Brush? AccentBrush { get; set; }
    public ObservableCollection<string> ReferenceImages { get; } = new();
}

public sealed class CreateAssetTabOption : SelectableItem
{
    public int Index { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class AiCreationStepOption : ViewModelBase
{
    private bool isActive;

    public int Number { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }
}

public sealed record CreationProgressStepItem(string Title, bool IsDone, bool IsCurrent);
