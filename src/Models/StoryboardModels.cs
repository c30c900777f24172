/*
 * Storyboard models: one scene of a script with its prompt, status and video, the assets it
 * refers to, and an earlier video of a scene kept in its history.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

/// <summary>
/// These are plain settable properties with no change notification, so edits after binding are not
/// seen by a view.
/// </summary>
public sealed class StoryboardRelationAsset
{
    public long Id { get; set; }
    public string AssetName { get; set; } = string.Empty;
    public string AffirmAssetImg { get; set; } = string.Empty;
    public int AssetType { get; set; }
}

/// <summary>
/// Only CoverImage, VideoUrl and Status notify; changes to the other properties after binding are
/// not shown.
/// </summary>
public sealed class StoryboardSceneItem : SelectableItem
{
    private int status;
    private string coverImage = string.Empty;
    private string videoUrl = string.Empty;

    public string StoryboardId { get; set; } = string.Empty;
    public int Index { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string FailureMessage { get; set; } = string.Empty;
    public string RoleNames { get; set; } = string.Empty;
    public string SceneNames { get; set; } = string.Empty;
    public string PropNames { get; set; } = string.Empty;
    public int DurationSeconds { get; set; }
    public IReadOnlyList<StoryboardRelationAsset> RelationAssets { get; set; } = Array.Empty<StoryboardRelationAsset>();
    public string CoverImage { get => coverImage; set => SetProperty(ref coverImage, value); }
    public string VideoUrl { get => videoUrl; set => SetProperty(ref videoUrl, value); }

    /// <summary>
    /// Scene status as for assets: 3 video ready, 2 generating, 4 failed, anything else waiting; a
    /// waiting scene that already carries a video counts as ready.
    /// </summary>
    public int Status
    {
        get => status;
        set
        {
            // SetProperty returns false when the value is unchanged, so the three derived flags
            // are announced only on a real change of status.
            if (SetProperty(ref status, value))
            {
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsGenerating));
                OnPropertyChanged(nameof(IsFailed));
            }
        }
    }

    /// <summary>
    /// For example, status 3 gives true. Status 0 or 1 with a VideoUrl also gives true, but status
    /// 2 or 4 gives false even with a video. IsReady is re-announced only from the Status setter,
    /// not when VideoUrl changes.
    /// </summary>
    public bool IsReady => Status == 3 || (Status is not (2 or 4) && !string.IsNullOrWhiteSpace(VideoUrl));
    public bool IsGenerating => Status == 2;
    public bool IsFailed => Status == 4;
}

/// <summary>
/// A history entry keeps separate affirmed and original video URLs. Its background music volume
/// starts at 50 and its coordinate at 0.
/// </summary>
public sealed class StoryboardHistoryVideoItem
{
    public string Title { get; set; } = string.Empty;
    public string CoverImage { get; set; } = string.Empty;
    public string VideoUrl { get; set; } = string.Empty;
    public string AffirmVideo { get; set; } = string.Empty;
    public string OriginalVideo { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public string BackgroundMusicUrl { get; set; } = string.Empty;
    public string BackgroundMusicName { get; set; } = string.Empty;
    public int BackgroundMusicVolume { get; set; } = 50;
    public decimal BackgroundMusicCoordinate { get; set; }
    public IReadOnlyList<StoryboardRelationAsset> RelationAssets { get; set; } = Array.Empty<StoryboardRelationAsset>();
}
