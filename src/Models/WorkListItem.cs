/*
 * Models the works gallery. WorkFilterOption is a filter tab that shows its title with a live
 * count, and WorkPageResult carries one page of items plus a total. In WorkListItem, the status
 * code, progress fields and URLs drive many computed display properties, and each setter
 * re-announces the computed properties that depend on it, so bindings stay current when UpdateFrom
 * copies in fresh data. Renaming goes through BeginRename, then CancelRename or ApplyRename, with
 * EditableName kept as an edit buffer separate from TaskName.
 */
using CyteVel.ViewModels;

namespace CyteVel.Models;

public sealed class WorkFilterOption : ViewModelBase
{
    private int count;
    private bool isSelected;

    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;

    public int Count
    {
        get => count;
        set
        {
            // DisplayText is re-announced only when SetProperty reports a real change; e.g. Title
            // "All" with Count 3 shows "All (3)".
            if (SetProperty(ref count, value))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public string DisplayText => $"{Title} ({Count})";
}

public sealed class WorkListItem : ViewModelBase
{
    private string taskName = string.Empty;
    private string editableName = string.Empty;
    private string coverUrl = string.Empty;
    private string resultUrl = string.Empty;
    private string createTime = string.Empty;
    private string message = string.Empty;
    private string taskProgress = string.Empty;
    private string queueNum = string.Empty;
    private string estimatedDuration = string.Empty;
    private string videoSize = string.Empty;
    private int status;
    private bool isRenaming;

    /// <summary>
    /// Id and FCode are init-only, so an item's identity and work type stay fixed; UpdateFrom does
    /// not copy them.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string ScriptId { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string ScriptContent { get; set; } = string.Empty;
    public string FCode { get; init; } = string.Empty;
    /// <summary>
    /// SourceStatus has no notifying setter and feeds only CanContinueEdit, which is why UpdateFrom
    /// raises those notifications by hand.
    /// </summary>
    public int SourceStatus { get; set; }

    public string TaskName
    {
        get => taskName;
        set
        {
            // EditableName is seeded from TaskName only while the buffer is blank, so text already
            // typed into a rename is not overwritten.
            if (SetProperty(ref taskName, value) && string.IsNullOrWhiteSpace(EditableName))
            {
                EditableName = value;
            }
        }
    }

    public string EditableName
    {
        get => editableName;
        set => SetProperty(ref editableName, value);
    }

    public string CoverUrl
    {
        get => coverUrl;
        set
        {
            // DisplayImageUrl reads both CoverUrl and ResultUrl, so both setters re-announce it.
            if (SetProperty(ref coverUrl, value))
            {
                OnPropertyChanged(nameof(DisplayImageUrl));
            }
        }
    }

    public string ResultUrl
    {
        get => resultUrl;
        set
        {
            // ResultUrl also gates CanOpen and CanDownload, which need status 1 and a non-blank
            // URL.
            if (SetProperty(ref resultUrl, value))
            {
                OnPropertyChanged(nameof(DisplayImageUrl));
                OnPropertyChanged(nameof(CanOpen));
                OnPropertyChanged(nameof(CanDownload));
            }
        }
    }

    public string CreateTime
    {
        get => createTime;
        set => SetProperty(ref createTime, value);
    }

    public string Message
    {
        get => message;
        set
        {
            if (SetProperty(ref message, value))
            {
                OnPropertyChanged(nameof(FailureText));
            }
        }
    }

    /// <summary>
    /// TaskProgress, QueueNum and EstimatedDuration all feed ProgressText, so each setter
    /// re-announces it; TaskProgress also feeds OverlayText.
    /// </summary>
    public string TaskProgress
    {
        get => taskProgress;
        set
        {
            if (SetProperty(ref taskProgress, value))
            {
                OnPropertyChanged(nameof(ProgressText));
                OnPropertyChanged(nameof(OverlayText));
            }
        }
    }

    public string QueueNum
    {
        get => queueNum;
        set
        {
            if (SetProperty(ref queueNum, value))
            {
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    public string EstimatedDuration
    {
        get => estimatedDuration;
        set
        {
            if (SetProperty(ref estimatedDuration, value))
            {
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    public string VideoSize
    {
        get => videoSize;
        set => SetProperty(ref videoSize, value);
    }

    public int Status
    {
        get => status;
        set
        {
            // This is the list of computed properties that read Status; a new one must be added
            // here, or its bindings will keep stale values.
            if (SetProperty(ref status, value))
            {
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsInProgress));
                OnPropertyChanged(nameof(IsFailed));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusBadgeText));
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(ProgressText));
                OnPropertyChanged(nameof(CanOpen));
                OnPropertyChanged(nameof(CanDownload));
                OnPropertyChanged(nameof(OverlayText));
                OnPropertyChanged(nameof(ShowPlayIcon));
                OnPropertyChanged(nameof(ShowFailureReason));
                OnPropertyChanged(nameof(ShowAiComicContinueHint));
                OnPropertyChanged(nameof(CanContinueEdit));
            }
        }
    }

    public bool IsRenaming
    {
        get => isRenaming;
        set => SetProperty(ref isRenaming, value);
    }

    /// <summary>
    /// The cover wins; e.g. a blank CoverUrl with ResultUrl "r.mp4" gives "r.mp4".
    /// </summary>
    public string DisplayImageUrl => string.IsNullOrWhiteSpace(CoverUrl) ? ResultUrl : CoverUrl;
    /// <summary>
    /// The work type comes from FCode: a case-insensitive "fimg" prefix means image and anything
    /// else counts as video. One exact code sets IsAiComic, which TypeLabel checks first.
    /// </summary>
    public bool IsImage => FCode.StartsWith("fimg", StringComparison.OrdinalIgnoreCase);
    public bool IsVideo => !IsImage;
    public bool IsAiComic => string.Equals(FCode, "fvid1201", StringComparison.OrdinalIgnoreCase);
    public string TypeLabel => IsAiComic ? "漫剧作品" : IsImage ? "图片作品" : "视频作品";
    /// <summary>
    /// Status codes split into 1 ready, 2, 3 and 5 in progress, and 0 and 4 failed. Any other value
    /// matches none of these and gets the fallback label and badge color.
    /// </summary>
    public bool IsReady => Status == 1;
    public bool IsInProgress => Status is 2 or 3 or 5;
    public bool IsFailed => Status is 0 or 4;
    public bool CanContinueEdit => IsAiComic && SourceStatus == 5;
    public bool CanOpen => IsReady && !string.IsNullOrWhiteSpace(ResultUrl);
    public bool CanDownload => IsReady && !string.IsNullOrWhiteSpace(ResultUrl);
    public bool ShowPlayIcon => IsReady && IsVideo;
    public bool ShowFailureReason => IsFailed && !string.IsNullOrWhiteSpace(FailureText);
    public bool ShowAiComicContinueHint => CanContinueEdit;
    public string StatusText => Status switch
    {
        1 => "制作完成",
        2 or 3 or 5 => "制作中",
        0 or 4 => "制作失败",
        _ => "处理中"
    };
    public string StatusBadgeText => StatusText;
    public string StatusBadgeBackground => Status switch
    {
        1 => "#1F8B4C",
        2 or 3 or 5 => "#2563EB",
        0 or 4 => "#C0392B",
        _ => "#4B5E86"
    };
    /// <summary>
    /// Each in-progress and failed code gets its own overlay. Status 2 shows TaskProgress when
    /// present, e.g. "45%", and otherwise a generic generating label.
    /// </summary>
    public string OverlayText => Status switch
    {
        2 => string.IsNullOrWhiteSpace(TaskProgress) ? "生成中" : TaskProgress,
        3 => "排队中",
        5 => "创作中",
        4 => "任务已取消",
        0 => "制作失败",
        _ => string.Empty
    };
    /// <summary>
    /// Arms are tried in order. Status 3 needs both a queue number and a wait time, or it gives
    /// empty. Status 2 prefers the wait time: EstimatedDuration "3 min" with TaskProgress "40%"
    /// shows the wait, not the progress.
    /// </summary>
    public string ProgressText => Status switch
    {
        3 when !string.IsNullOrWhiteSpace(QueueNum) && !string.IsNullOrWhiteSpace(EstimatedDuration) => "当前排第 " + QueueNum + " 位，预计等待 " + EstimatedDuration,
        2 when !string.IsNullOrWhiteSpace(EstimatedDuration) => "预计等待 " + EstimatedDuration,
        2 when !string.IsNullOrWhiteSpace(TaskProgress) => "生成进度 " + TaskProgress,
        5 => "正在创作中，请稍候",
        4 => "任务已取消",
        _ => string.Empty
    };
    /// <summary>
    /// A blank Message falls back to a fixed failure label, so FailureText is never blank and
    /// ShowFailureReason equals IsFailed.
    /// </summary>
    public string FailureText => string.IsNullOrWhiteSpace(Message) ? "制作失败" : Message;

    /// <summary>
    /// Resets the buffer to the current name before the editor opens, dropping any text left from
    /// an earlier edit.
    /// </summary>
    public void BeginRename()
    {
        EditableName = TaskName;
        IsRenaming = true;
    }

    /// <summary>
    /// Restores the buffer to TaskName, so a cancelled edit leaves no trace.
    /// </summary>
    public void CancelRename()
    {
        EditableName = TaskName;
        IsRenaming = false;
    }

    /// <summary>
    /// Stores newName in both TaskName and the buffer exactly as given, with no trimming or blank
    /// check.
    /// </summary>
    public void ApplyRename(string newName)
    {
        TaskName = newName;
        EditableName = newName;
        IsRenaming = false;
    }

    /// <summary>
    /// Copies every mutable field from a freshly loaded item and leaves Id, FCode and IsRenaming
    /// alone. The TaskName setter only reseeds a blank buffer, so a rename in progress keeps its
    /// text. The two notifications at the end cover SourceStatus, which does not notify.
    /// </summary>
    public void UpdateFrom(WorkListItem source)
    {
        ScriptId = source.ScriptId;
        TaskId = source.TaskId;
        ScriptContent = source.ScriptContent;
        SourceStatus = source.SourceStatus;
        TaskName = source.TaskName;
        CoverUrl = source.CoverUrl;
        ResultUrl = source.ResultUrl;
        CreateTime = source.CreateTime;
        Message = source.Message;
        TaskProgress = source.TaskProgress;
        QueueNum = source.QueueNum;
        EstimatedDuration = source.EstimatedDuration;
        VideoSize = source.VideoSize;
        // Status is set after the fields its computed properties read, so its burst of
        // notifications reports final values.
        Status = source.Status;
        OnPropertyChanged(nameof(CanContinueEdit));
        OnPropertyChanged(nameof(ShowAiComicContinueHint));
    }
}

/// <summary>
/// Total counts works across all pages, while Items holds only this page; Items defaults to an
/// empty array.
/// </summary>
public sealed class WorkPageResult
{
    public int Total { get; init; }
    public IReadOnlyList<WorkListItem> Items { get; init; } = Array.Empty<WorkListItem>();
}
