/*
 * Holds the state of the four-step comic creation page and sets it up. The constructor fills the
 * step, asset-tab, style, clarity and ratio option lists with defaults and binds each command to
 * its handler. It also creates two five-second dispatcher timers without starting them, and starts
 * a background load of subtitle options. Style templates and subtitle options are later replaced
 * from the remote API, and the previous selection is read first so it can be matched against the
 * new list. The interaction commands share one gate, CanInteractWithCreatePage, and
 * RaiseCreateInteractionCanExecuteChanged re-queries them together, while
 * ConfirmLeaveDuringActiveWork decides whether navigation away may proceed and can cancel the
 * active request's token.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;
using System.Windows.Threading;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel : ViewModelBase
{
    /// <summary>
    /// Starts at 1 to match Steps, whose first entry is built with IsActive; currentAssetTab
    /// likewise matches the first asset tab, built with Index 1 and IsSelected.
    /// </summary>
    private int currentStep = CreationStep.Script;
    private int currentAssetTab = 1;
    private bool isAiAssetGenerationMode = true;
    private bool subtitleEnabled = true;
    private double subtitleFontSize = 32;
    private double subtitlePosition = 20;
    private string subtitlePreviewImageUrl = string.Empty;
    private string scriptId = string.Empty;
    private string scriptContent = string.Empty;
    private string assetName = string.Empty;
    private string assetAlias = string.Empty;
    private string assetDescription = string.Empty;
    private string voiceName = string.Empty;
    private string busyMessage = "处理中...";
    private string storyboardWaitingMessage = "正在生成分镜，请稍候...";
    private string storyboardVideoWaitingMessage = "正在生成分镜视频，请稍候...";
    private string previewVideoUrl = string.Empty;
    private string previewVideoCover = string.Empty;
    private string mergeWaitingMessage = "正在合成视频，请稍候...";
    private string stepOneProgressTitle = "正在提取剧本信息...";
    private string selectedStoryboardPrompt = string.Empty;
    private string finalWorkName = string.Empty;
    private string finalMergedVideoUrl = string.Empty;
    private int finalVideoStatus = 7;
    private string finalVideoFailureReason = string.Empty;
    private string originalAssetName = string.Empty;
    private string originalAssetAlias = string.Empty;
    private string originalAssetDescription = string.Empty;
    private string originalAssetImageUrl = string.Empty;
    private string originalAssetStatus = string.Empty;
    private string originalVoiceName = string.Empty;
    private IReadOnlyList<string> originalAssetReferenceImages = Array.Empty<string>();
    private readonly ObservableCollection<string> emptyReferenceImages = [];
    /// <summary>
    /// These storyboard bookkeeping collections all compare keys ordinally, so keys that differ
    /// only in letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, StoryboardEditState> storyboardEditStates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StoryboardHistoryMediaOverride> storyboardHistoryMediaOverrides = new(StringComparer.Ordinal);
    private readonly HashSet<string> storyboardHistoryRefreshPendingIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> storyboardHistoryRefreshObservedGeneratingIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> storyboardHistoryRefreshPendingPollAttempts = new(StringComparer.Ordinal);

    /// <summary>
    /// The callback is optional and is stored even when null, so it may be absent wherever it is
    /// later used.
    /// </summary>
    public CreateViewModel(Func<ComicCreationMode, Task>? finalVideoSubmittedAsync = null)
    {
        this.finalVideoSubmittedAsync = finalVideoSubmittedAsync;
        Steps =
        [
            new AiCreationStepOption { Number = 1, Title = "创作脚本", Description = "输入脚本内容并生成角色、场景与道具", IsActive = true },
            new AiCreationStepOption { Number = 2, Title = "角色场景道具", Description = "编辑角色、场景和道具素材" },
            new AiCreationStepOption { Number = 3, Title = "分镜视频", Description = "分镜脚本与镜头设计" },
            new AiCreationStepOption { Number = 4, Title = "合成视频", Description = "提交并生成最终视频" }
        ];

        AssetTabs =
        [
            new CreateAssetTabOption { Index = 1, Title = "角色", Description = string.Empty, IsSelected = true },
            new CreateAssetTabOption { Index = 2, Title = "场景", Description = string.Empty },
            new CreateAssetTabOption { Index = 3, Title = "道具", Description = string.Empty }
        ];

        // Built-in styles shown until LoadStyleOptionsCoreAsync replaces them with server
        // templates; if the server returns no templates, these stay.
        StyleOptions = new ObservableCollection<VideoScriptStyleOption>(CreateDefaultStyles());

        ClarityOptions =
        [
            new VideoClarityOption { Title = "标清", Subtitle = "720P", IsSelected = true },
            new VideoClarityOption { Title = "高清", Subtitle = "1080P" }
        ];

        // PreviewWidth and PreviewHeight are small whole numbers approximating each ratio for a
        // thumbnail shape, for example 9:16 becomes 12 by 21 (about 0.571 against 0.5625); the two
        // resolution strings give the pixel size for each clarity option.
        RatioOptions =
        [
            new VideoRatioOption { Label = "9:16", Resolution720P = "720 x 1280", Resolution1080P = "1080 x 1920", PreviewWidth = 12, PreviewHeight = 21, IsSelected = true },
            new VideoRatioOption { Label = "16:9", Resolution720P = "1280 x 720", Resolution1080P = "1920 x 1080", PreviewWidth = 21, PreviewHeight = 12 },
            new VideoRatioOption { Label = "3:4", Resolution720P = "768 x 1024", Resolution1080P = "1248 x 1664", PreviewWidth = 15, PreviewHeight = 20 },
            new VideoRatioOption { Label = "4:3", Resolution720P = "1024 x 768", Resolution1080P = "1664 x 1248", PreviewWidth = 20, PreviewHeight = 15 },
            new VideoRatioOption { Label = "1:1", Resolution720P = "960 x 960", Resolution1080P = "1440 x 1440", PreviewWidth = 16, PreviewHeight = 16 }
        ];

        CharacterItems = [];
        SceneItems = [];
        PropItems = [];
        StoryboardItems = [];
        SelectedStoryboardRoleAssets = [];
        SelectedStoryboardSceneAssets = [];
        SelectedStoryboardPropAssets = [];
        StoryboardHistoryItems = [];
        SubtitleAnimationOptions = CreateSubtitleAnimationOptions();
        SubtitleStyleOptions = CreateSubtitleStyleOptions();
        SubtitleFontOptions = CreateSubtitleFontOptions();
        // Marks the first default style as selected; indexing at 0 requires CreateDefaultStyles to
        // return at least one item.
        StyleOptions[0].IsSelected = true;
        SelectStyleCommand = new RelayCommand(SelectStyle);
        SelectClarityCommand = new RelayCommand(SelectClarity);
        SelectRatioCommand = new RelayCommand(SelectRatio);
        ImportDocumentCommand = new RelayCommand(_ => ImportDocument());
        CreateCommand = new RelayCommand(_ => OpenAiCreationDialog());
        ClearScriptContentCommand = new RelayCommand(_ => ClearScriptContent());
        SelectAssetTabCommand = new RelayCommand(SelectAssetTab);
        // The primary, secondary, tertiary and next-step commands all use the same
        // page-interaction gate, while the previous-step command also requires CanMovePrevious.
        PrimaryActionCommand = new AsyncRelayCommand(
            async _ => await HandlePrimaryActionAsync(),
            CanExecuteCreateInteraction);
        SecondaryActionCommand = new AsyncRelayCommand(
            async _ => await HandleSecondaryActionAsync(),
            CanExecuteCreateInteraction);
        TertiaryActionCommand = new RelayCommand(_ => HandleTertiaryAction(), CanExecuteCreateInteraction);
        OpenAssetCommand = new RelayCommand(OpenAsset);
        DeleteAssetCommand = new AsyncRelayCommand(async parameter => await DeleteAssetAsync(parameter));
        SaveAssetCommand = new AsyncRelayCommand(_ => SaveSelectedAssetAsync(showMessage: true));
        GenerateSelectedAssetCommand = new AsyncRelayCommand(_ => GenerateSelectedAssetAsync());
        ExpandAssetPromptCommand = new AsyncRelayCommand(_ => ExpandAssetPromptAsync());
        ClearAssetDescriptionCommand = new RelayCommand(_ => ClearAssetDescription());
        CustomGenerateCommand = new RelayCommand(_ => IsAiAssetGenerationMode = false);
        SelectAiAssetGenerationModeCommand = new RelayCommand(_ => IsAiAssetGenerationMode = true);
        SelectReferenceImageCommand = new AsyncRelayCommand(_ => SelectReferenceImageAsync());
        DeleteReferenceImageCommand = new RelayCommand(DeleteReferenceImage);
        AssociateAliasCommand = new RelayCommand(_ => OpenRoleAliasWindow());
        CancelAssetEditCommand = new RelayCommand(_ => HandleCancelAssetEdit());
        NextStepCommand = new AsyncRelayCommand(
            _ => MoveNextAsync(),
            CanExecuteCreateInteraction);
        PreviousStepCommand = new RelayCommand(
            _ => MovePrevious(),
            _ => CanInteractWithCreatePage && CanMovePrevious);
        SelectStoryboardCommand = new RelayCommand(SelectStoryboard);
        // These two commands are enabled only while a selected storyboard video or a final preview
        // video exists.
        OpenSelectedStoryboardVideoCommand = new RelayCommand(_ => OpenSelectedStoryboardVideo(), _ => HasSelectedStoryboardVideo);
        OpenFinalPreviewVideoCommand = new RelayCommand(_ => OpenFinalPreviewVideo(), _ => HasFinalPreviewVideo);
        CloseVideoPreviewCommand = new RelayCommand(_ => CloseVideoPreview());
        RefreshStoryboardCommand = new AsyncRelayCommand(_ => LoadStoryboardListAsync());
        RegenerateStoryboardCommand = new AsyncRelayCommand(_ => RegenerateStoryboardAsync());
        BatchGenerateVideoCommand = new AsyncRelayCommand(_ => BatchGenerateStoryboardVideosAsync());
        GenerateSelectedStoryboardCommand = new AsyncRelayCommand(_ => GenerateSelectedStoryboardVideoAsync());
        ToggleStoryboardPromptEditCommand = new RelayCommand(_ => ToggleStoryboardPromptEdit());
        AddStoryboardAssetCommand = new AsyncRelayCommand(async parameter => await AddStoryboardAssetAsync(parameter));
        DeleteStoryboardAssetCommand = new RelayCommand(DeleteStoryboardAsset);
        UseStoryboardHistoryCommand = new AsyncRelayCommand(async parameter => await UseStoryboardHistoryAsync(parameter));
        SelectSubtitleAnimationCommand = new RelayCommand(parameter => SelectSubtitleOption(SubtitleAnimationOptions, parameter));
        SelectSubtitleStyleCommand = new RelayCommand(parameter => SelectSubtitleOption(SubtitleStyleOptions, parameter));
        SelectSubtitleFontCommand = new RelayCommand(parameter => SelectSubtitleOption(SubtitleFontOptions, parameter));

        // Created here but not started; each tick awaits a poll of the storyboard list, and
        // because a DispatcherTimer raises Tick on its dispatcher's thread, the poll runs on the
        // thread that built this view model.
        storyboardPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        storyboardPollTimer.Tick += async (_, _) => await PollStoryboardListAsync();

        // A separate timer with the same five-second interval for merge status, so the two polls
        // can be started and stopped independently.
        mergePollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        mergePollTimer.Tick += async (_, _) => await PollMergeStatusAsync();

        // Fire-and-forget: the task is discarded, and both option loaders catch and log their own
        // exceptions.
        _ = LoadSubtitleOptionsAsync();
    }

    private bool CanExecuteCreateInteraction(object? _)
    {
        return CanInteractWithCreatePage;
    }

    /// <summary>
    /// Call this after anything that feeds CanInteractWithCreatePage or CanMovePrevious changes, so
    /// bound buttons re-query their enabled state; the type checks also skip a command that is null
    /// or not an AsyncRelayCommand.
    /// </summary>
    private void RaiseCreateInteractionCanExecuteChanged()
    {
        if (PrimaryActionCommand is AsyncRelayCommand primaryCommand)
        {
            primaryCommand.RaiseCanExecuteChanged();
        }

        if (SecondaryActionCommand is AsyncRelayCommand secondaryCommand)
        {
            secondaryCommand.RaiseCanExecuteChanged();
        }

        TertiaryActionCommand.RaiseCanExecuteChanged();
        if (NextStepCommand is AsyncRelayCommand nextStepCommand)
        {
            nextStepCommand.RaiseCanExecuteChanged();
        }

        PreviousStepCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Turns a color string into the #AARRGGBB or #RRGGBB form that WPF brushes accept; null or
    /// blank input returns fallback, and any other unrecognized text, such as a named color, is
    /// returned trimmed but otherwise unchanged.
    /// </summary>
    private static string ToWpfBrushColor(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = value.Trim();
        // Nine characters with a leading '#' are read as #RRGGBBAA, and the last pair moves to the
        // front, so "#11223344" becomes "#44112233"; go by the slice positions, not the local
        // variable names.
        if (normalized.Length == 9 && normalized[0] == '#' && IsHexColor(normalized.AsSpan(1)))
        {
            var argb = normalized[7..];
            var r = normalized[1..3];
            var g = normalized[3..5];
            var b = normalized[5..7];
            return $"#{argb}{r}{g}{b}";
        }

        // Eight hex digits without '#' get the same rotation plus a '#', so "11223344" becomes
        // "#44112233".
        if (normalized.Length == 8 && IsHexColor(normalized.AsSpan()))
        {
            var r = normalized[6..];
            var g = normalized[..2];
            var b = normalized[2..4];
            var a = normalized[4..6];
            return $"#{r}{g}{b}{a}";
        }

        // Six-digit forms carry no alpha, so they pass through, gaining a leading '#' only when it
        // is missing.
        if (normalized.Length == 7 && normalized[0] == '#' && IsHexColor(normalized.AsSpan(1)))
        {
            return normalized;
        }

        if (normalized.Length == 6 && IsHexColor(normalized.AsSpan()))
        {
            return "#" + normalized;
        }

        return normalized;
    }

    /// <summary>
    /// Accepts 0-9, a-f and A-F; an empty span yields true, but the callers only pass six or eight
    /// characters after their length checks.
    /// </summary>
    private static bool IsHexColor(ReadOnlySpan<char> value)
    {
        foreach (var ch in value)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Concurrent callers share the load already in flight and get the same task, so a later
    /// caller's token is ignored; the core method clears the field in its finally block so that the
    /// next call after completion loads again. A load that finished before returning here is not
    /// kept, since its finally block has already run.
    /// </summary>
    public Task LoadStyleOptionsAsync(CancellationToken cancellationToken = default)
    {
        if (loadStyleOptionsTask is not null)
        {
            return loadStyleOptionsTask;
        }

        var task = LoadStyleOptionsCoreAsync(cancellationToken);
        loadStyleOptionsTask = task.IsCompleted ? null : task;
        return task;
    }

    /// <summary>
    /// Shows a confirmation dialog when the user has an in-progress request.
    /// Returns true if the user confirmed leaving (or no in-progress request exists).
    /// </summary>
    public bool ConfirmLeaveDuringActiveWork()
    {
        // Image generation is checked first, and if the user confirms, leaving proceeds without
        // cancelling anything, unlike the request branch below.
        if (IsImageGenerationBusy)
        {
            var imageResult = MessageBox.Show(
                "当前正在生图中，积分可能已消耗。离开创作页可能导致图片结果未及时回填，建议等待生图完成后再切换。是否仍要离开？",
                "提示",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            return imageResult == MessageBoxResult.OK;
        }

        if (!HasActiveRequest)
        {
            return true;
        }

        var result = MessageBox.Show(
            "当前有未完成请求，继续离开会取消当前任务，是否确认离开？",
            "提示",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK)
        {
            return false;
        }

        AppLogger.Info("CreatePage active request canceled by navigation.");
        // With no cancellation source this does nothing, yet the user is still told the operation
        // was canceled.
        activeRequestCancellation?.Cancel();
        MessageBox.Show("操作已取消。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    private async Task LoadStyleOptionsCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            IsLoadingStyles = true;
            // Captured before the reload so the same style can be reselected after StyleOptions is
            // rebuilt.
            var selectedName = StyleOptions.FirstOrDefault(item => item.IsSelected)?.Name;
            AppLogger.Info($"CreatePage.LoadStyleOptions start. selectedName={selectedName ?? "<none>"}");
            var templates = await AiComicDramaApiClient.GetAiComicStyleTemplatesAsync(cancellationToken);
            // An empty template list leaves the current options untouched; the finally block still
            // clears the loading flag and the cached task.
            if (templates.Count == 0)
            {
                AppLogger.Info("CreatePage.LoadStyleOptions completed. templateCount=0");
                return;
            }

            // Templates whose names are equal ignoring case collapse into one option, built from
            // the first template in each group; the two colors are fixed for every server style.
            var options = templates
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => CreateStyle(
                    group.First().Name,
                    "#355C7D",
                    "#0F1C2F",
                    group.First().ImageUrl,
                    group.First().StyleId,
                    group.First().Description))
                .ToArray();

            StyleOptions.Clear();
            foreach (var option in options)
            {
                StyleOptions.Add(option);
            }

            // Reselection compares names ordinally even though grouping ignored case, so a
            // remembered "Anime" against a server name "anime" falls back to StyleOptions[0]; an
            // empty list leaves nothing selected.
            var selectedOption = StyleOptions.FirstOrDefault(item => string.Equals(item.Name, selectedName, StringComparison.Ordinal))
                                 ?? StyleOptions.FirstOrDefault();
            if (selectedOption is not null)
            {
                // SelectStyle is the same handler the style command uses, so selection flags
                // change through the same path as a user click.
                SelectStyle(selectedOption);
            }

            AppLogger.Info($"CreatePage.LoadStyleOptions completed. templateCount={templates.Count}, styleCount={StyleOptions.Count}, selectedStyle={selectedOption?.Name ?? "<none>"}");
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so awaiting the shared task does not throw.
            AppLogger.Error("CreateViewModel.LoadStyleOptionsAsync failed.", ex);
        }
        finally
        {
            IsLoadingStyles = false;
            loadStyleOptionsTask = null;
        }
    }

    /// <summary>
    /// Loads styles, then fonts, in sequence, then rebuilds the preview image once from both
    /// selections; a failure in either loader is logged inside it and does not stop the next step.
    /// </summary>
    private async Task LoadSubtitleOptionsAsync(CancellationToken cancellationToken = default)
    {
        await LoadSubtitleStyleOptionsAsync(cancellationToken);
        await LoadSubtitleFontOptionsAsync(cancellationToken);
        RefreshSubtitlePreviewImage();
    }

    private async Task LoadSubtitleStyleOptionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Read before the await, so the value passed along is the selection as it stood when
            // the request began.
            var selectedValue = SelectedSubtitleStyle?.Value;
            var options = await AiComicDramaApiClient.GetSubtitleStyleOptionsAsync(cancellationToken);
            // A response with no items keeps the existing options, which is the same outcome as a
            // failed request.
            if (options.Count > 0)
            {
                ReplaceSubtitleOptions(SubtitleStyleOptions, options, selectedValue);
                AppLogger.Info($"CreatePage.LoadSubtitleStyleOptions completed. count={SubtitleStyleOptions.Count}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.LoadSubtitleStyleOptionsAsync failed.", ex);
        }
    }

    private async Task LoadSubtitleFontOptionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Same pattern as the style loader, applied to the font list.
            var selectedValue = SelectedSubtitleFont?.Value;
            var options = await AiComicDramaApiClient.GetSubtitleFontOptionsAsync(cancellationToken);
            if (options.Count > 0)
            {
                ReplaceSubtitleOptions(SubtitleFontOptions, options, selectedValue);
                AppLogger.Info($"CreatePage.LoadSubtitleFontOptions completed. count={SubtitleFontOptions.Count}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.LoadSubtitleFontOptionsAsync failed.", ex);
        }
    }
}
