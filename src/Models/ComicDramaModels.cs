/*
 * Home and asset-library models read from the service: sample categories and sample clips, the
 * resource library's types, pages and items, a script's extracted assets, and the results the
 * script, storyboard and final-video commands return.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

/// <summary>
/// Unlike ComicDramaResourceCategory, which has the same TypeId and Name, this category carries
/// selection state for use as a chip.
/// </summary>
public sealed class ComicDramaCategory : SelectableItem
{
    public string TypeId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// ViewCount and VideoRatio are held as text, not numbers. EstimatedCardHeight is a fixed value set
/// when the sample is created.
/// </summary>
public sealed class ComicDramaSample
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string CoverUrl { get; init; } = string.Empty;
    public string VideoUrl { get; init; } = string.Empty;
    public string ViewCount { get; init; } = string.Empty;
    public string VideoRatio { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public string PromptPreview { get; init; } = string.Empty;
    public string StyleId { get; init; } = string.Empty;
    public string BadgeText { get; init; } = string.Empty;
    /// <summary>
    /// True only when BadgeText has a non-blank character, so a badge of spaces is hidden.
    /// </summary>
    public bool ShowBadgeText => !string.IsNullOrWhiteSpace(BadgeText);
    public double EstimatedCardHeight { get; init; }
}

public sealed class ComicDramaResourceCategory
{
    public string TypeId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

public sealed class ComicDramaResourceTypeBundle
{
    public IReadOnlyList<string> Genders { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ComicDramaResourceCategory> Categories { get; init; } = Array.Empty<ComicDramaResourceCategory>();
}

/// <summary>
/// IsCollected is the only settable property and raises no change notification, so changing it
/// after binding does not refresh a view. AssetResourceCard carries a notifying IsCollected
/// instead.
/// </summary>
public sealed class ComicDramaResourceItem
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string CoverUrl { get; init; } = string.Empty;
    public string TypeId { get; init; } = string.Empty;
    public string Gender { get; init; } = string.Empty;
    public bool IsCollected { get; set; }
}

/// <summary>
/// Total is kept apart from Items, so it may exceed Items.Count when a page holds only part of the
/// results.
/// </summary>
public sealed class ComicDramaResourcePage
{
    public int Total { get; init; }
    public IReadOnlyList<ComicDramaResourceItem> Items { get; init; } = Array.Empty<ComicDramaResourceItem>();
}

/// <summary>
/// Groups one script's extracted assets by kind into three lists, along with its storyboard scenes.
/// Every list defaults to an empty array, so readers need no null checks.
/// </summary>
public sealed class ComicAssetBundle
{
    public string ScriptId { get; init; } = string.Empty;
    public IReadOnlyList<CreateAssetItem> Characters { get; init; } = Array.Empty<CreateAssetItem>();
    public IReadOnlyList<CreateAssetItem> Scenes { get; init; } = Array.Empty<CreateAssetItem>();
    public IReadOnlyList<CreateAssetItem> Props { get; init; } = Array.Empty<CreateAssetItem>();
    public IReadOnlyList<StoryboardSceneItem> Storyboards { get; init; } = Array.Empty<StoryboardSceneItem>();
}

/// <summary>
/// Status is a raw int code and CreateTime stays a string; neither is parsed here.
/// </summary>
public sealed class ScriptAssetFolder
{
    public string Id { get; init; } = string.Empty;
    public string ScriptName { get; init; } = string.Empty;
    public string CreateTime { get; init; } = string.Empty;
    public int Status { get; init; }
    public string MergedUrl { get; init; } = string.Empty;
    public string CoverUrl { get; init; } = string.Empty;
    public string FailureReason { get; init; } = string.Empty;
}

public sealed class ScriptAssetFolderPage
{
    public int Total { get; init; }
    public IReadOnlyList<ScriptAssetFolder> Items { get; init; } = Array.Empty<ScriptAssetFolder>();
}

/// <summary>
/// Every string defaults to empty, which matches the API client. That client fills missing reply
/// fields with empty strings or with the id it was given.
/// </summary>
public sealed class ScriptStatusResult
{
    public string Id { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public int Status { get; init; }
    public string StatusDescription { get; init; } = string.Empty;
    public string MergedUrl { get; init; } = string.Empty;
    public string ScriptName { get; init; } = string.Empty;
    public string ScriptContent { get; init; } = string.Empty;
}

/// <summary>
/// Both task results carry only the script id, which the client takes from the reply or else from
/// its input.
/// </summary>
public sealed class StoryboardTaskResult
{
    public string ScriptId { get; init; } = string.Empty;
}

public sealed class FinalVideoSubmitResult
{
    public string ScriptId { get; init; } = string.Empty;
}

/// <summary>
/// Status is the raw code and is not mapped to the constants in CreateModels.
/// </summary>
public sealed class AutoComicCreationResult
{
    public string ScriptId { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string WorkName { get; init; } = string.Empty;
    public int Status { get; init; }
}
