/*
 * Extracts characters, scenes and props from the script through the API client, shows simulated
 * progress overlays while that runs, and routes service errors to message boxes or the membership
 * purchase dialog. GenerateAssetsFromCurrentScriptAsync starts the step-one overlay, sends the
 * current video settings and then moves the page to step 2. A generic failure is replaced by a
 * locally built asset bundle. A business error sends the page back to step 1 and goes through the
 * rights and points classifiers, which check membership before choosing the dialog tab. Two
 * dispatcher timers step the progress fields and raise change notifications so bindings redraw.
 */
using CyteVel.Models;
using CyteVel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel : ViewModelBase
{
    /// <summary>
    /// Matches one of three field labels in ASCII or full-width square brackets, then optional
    /// whitespace, and captures the label as "field" and the rest of the line as "value". The dot
    /// does not match a newline, so the value stops at the line end.
    /// </summary>
    private static readonly Regex BracketFieldRegex = new(
        @"[\[\【](?<field>角色|场景|道具)[\]\】]\s*(?<value>.+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Separators for splitting a field value into names, covering full-width and ASCII commas and
    /// semicolons plus the enumeration comma.
    /// </summary>
    private static readonly char[] AssetSeparators = ['、', '，', ',', '；', ';'];

    /// <summary>
    /// Moves the global overlay by one point per tick. When the overlay is hidden, it refreshes
    /// state and returns without changing progress.
    /// </summary>
    private void GlobalOverlayProgressTimerOnTick(object? sender, EventArgs e)
    {
        if (!ShowGlobalOverlay)
        {
            RefreshGlobalOverlayProgressState();
            return;
        }

        if (globalOverlayProgressTimer is not null)
        {
            // The interval is reset on every tick, so a change in merge waiting takes effect from
            // the next tick: 500 ms while merging, 200 ms otherwise.
            globalOverlayProgressTimer.Interval = TimeSpan.FromMilliseconds(IsMergeWaiting ? 500 : 200);
        }

        const double maxPreviewProgress = 98;
        // Progress is capped at 98, so the timer alone never shows completion. From 0 the cap
        // takes 98 ticks, about 20 s normally or 49 s while merging.
        globalOverlayProgress = Math.Min(maxPreviewProgress, globalOverlayProgress + 1);
        var steps = GlobalOverlayProgressSteps;
        if (steps.Count > 0)
        {
            // Each step covers 10 points, or 20 while merging. For example, progress 45 gives
            // index 4 normally and index 2 while merging. The index is clamped to the last step.
            var interval = IsMergeWaiting ? 20d : 10d;
            globalOverlayProgressStepIndex = Math.Min(
                steps.Count - 1,
                (int)(globalOverlayProgress / interval));
        }
        else
        {
            globalOverlayProgressStepIndex = 0;
        }

        // The title and the step list do not change per tick, so only the progress properties are
        // raised.
        NotifyGlobalOverlayProgressChanged(includeConfig: false);
    }

    /// <summary>
    /// Raises the progress properties. With includeConfig it also raises the title and the step
    /// list, which only a reset changes.
    /// </summary>
    private void NotifyGlobalOverlayProgressChanged(bool includeConfig)
    {
        OnPropertyChanged(nameof(GlobalOverlayProgress));
        OnPropertyChanged(nameof(GlobalOverlayProgressText));
        OnPropertyChanged(nameof(GlobalOverlayProgressStepIndex));
        OnPropertyChanged(nameof(GlobalOverlayVisibleProgressSteps));
        if (includeConfig)
        {
            OnPropertyChanged(nameof(GlobalOverlayProgressTitle));
            OnPropertyChanged(nameof(GlobalOverlayProgressSteps));
        }
    }

    private void StartStepOneWaitingOverlay(string title)
    {
        // A blank title falls back to the default extraction title. Progress starts at 8, so the
        // bar is visibly non-empty at once.
        stepOneProgressTitle = string.IsNullOrWhiteSpace(title) ? "正在提取剧本信息..." : title;
        stepOneProgress = 8;
        stepOneProgressStepIndex = 0;
        isStepOneWaiting = true;

        // The timer is created once at Background priority and reused on later runs.
        stepOneProgressTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
        stepOneProgressTimer.Stop();
        stepOneProgressTimer.Interval = TimeSpan.FromMilliseconds(120);
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // the overlay is started.
        stepOneProgressTimer.Tick -= StepOneProgressTimerOnTick;
        stepOneProgressTimer.Tick += StepOneProgressTimerOnTick;
        stepOneProgressTimer.Start();

        // The busy and global overlay flags are raised too, so bindings re-read them after
        // isStepOneWaiting changes.
        OnPropertyChanged(nameof(ShowStepOneWaitingOverlay));
        OnPropertyChanged(nameof(ShowBusyOverlay));
        OnPropertyChanged(nameof(ShowGlobalOverlay));
        OnPropertyChanged(nameof(StepOneProgress));
        OnPropertyChanged(nameof(StepOneProgressText));
        OnPropertyChanged(nameof(StepOneProgressStepIndex));
        OnPropertyChanged(nameof(StepOneVisibleProgressSteps));
        OnPropertyChanged(nameof(StepOneProgressTitle));
    }

    /// <summary>
    /// Stops the timer and zeroes progress and step index. The title is left as it was and is
    /// replaced on the next start.
    /// </summary>
    private void StopStepOneWaitingOverlay()
    {
        stepOneProgressTimer?.Stop();
        isStepOneWaiting = false;
        stepOneProgress = 0;
        stepOneProgressStepIndex = 0;
        OnPropertyChanged(nameof(ShowStepOneWaitingOverlay));
        OnPropertyChanged(nameof(ShowBusyOverlay));
        OnPropertyChanged(nameof(ShowGlobalOverlay));
        OnPropertyChanged(nameof(StepOneProgress));
        OnPropertyChanged(nameof(StepOneProgressText));
        OnPropertyChanged(nameof(StepOneProgressStepIndex));
        OnPropertyChanged(nameof(StepOneVisibleProgressSteps));
        OnPropertyChanged(nameof(StepOneProgressTitle));
    }

    /// <summary>
    /// Stops the global timer, zeroes progress and raises all properties including title and steps.
    /// A later tick then counts up from 0.
    /// </summary>
    private void ResetGlobalOverlayProgress()
    {
        globalOverlayProgressTimer?.Stop();
        globalOverlayProgress = 0;
        globalOverlayProgressStepIndex = 0;
        NotifyGlobalOverlayProgressChanged(includeConfig: true);
    }

    private void StepOneProgressTimerOnTick(object? sender, EventArgs e)
    {
        // A tick queued before Stop can still run, so this guard keeps it from moving progress
        // after the overlay has closed.
        if (!isStepOneWaiting)
        {
            return;
        }

        const double maxWaitingProgress = 96;
        const double waitingProgressStep = 1;
        // Starting from 8, the bar rises one point every 120 ms and reaches the cap of 96 after 88
        // ticks, about 10.6 s.
        stepOneProgress = Math.Min(maxWaitingProgress, stepOneProgress + waitingProgressStep);
        // Every 20 points is one step. For example, 8 gives step 0, 45 gives step 2, and 96 gives
        // step 4 before clamping to the last index.
        stepOneProgressStepIndex = Math.Min(
            StepOneProgressSteps.Count - 1,
            (int)(stepOneProgress / 20));
        OnPropertyChanged(nameof(StepOneProgress));
        OnPropertyChanged(nameof(StepOneProgressText));
        OnPropertyChanged(nameof(StepOneProgressStepIndex));
        OnPropertyChanged(nameof(StepOneVisibleProgressSteps));
    }

    private async Task GenerateAssetsFromCurrentScriptAsync(bool suppressBusinessErrorPrompt = false, CancellationToken cancellationToken = default)
    {
        // An empty script only shows a notice. No overlay is started and the step is not changed.
        if (string.IsNullOrWhiteSpace(ScriptContent))
        {
            System.Windows.MessageBox.Show("脚本内容不能为空。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        StartStepOneWaitingOverlay("正在提取剧本信息...");
        var videoSettings = BuildVideoSettingsOptions();
        var apiRatio = MapRatioToApiValue(videoSettings.Ratio);
        AppLogger.Info($"CreatePage.ExtractAssets request. style={videoSettings.ScriptStyle}, stylePrompt={videoSettings.ScriptStylePrompt}, ratio={videoSettings.Ratio}, apiRatio={apiRatio}, clarity={videoSettings.Clarity}");
        ComicAssetBundle bundle;
        try
        {
            // The clarity label "1080P" is sent as 2 and every other clarity is sent as 1.
            bundle = await AiComicDramaApiClient.ExtractScriptAssetsAsync(
                ScriptContent,
                videoSettings.ScriptStyle,
                videoSettings.ScriptStylePrompt,
                apiRatio,
                videoSettings.Clarity == "1080P" ? 2 : 1,
                "fvid1201",
                cancellationToken);
            AppLogger.Info($"CreatePage.ExtractAssets success. scriptId={bundle.ScriptId}, characterCount={bundle.Characters.Count}, sceneCount={bundle.Scenes.Count}, propCount={bundle.Props.Count}");
        }
        catch (ApiBusinessException exception)
        {
            StopStepOneWaitingOverlay();
            AppLogger.Error($"CreateViewModel.GenerateAssetsFromCurrentScriptAsync business error. code={exception.Code}", exception);
            CurrentStep = CreationStep.Script;
            CurrentAssetTab = 1;
            ScriptId = string.Empty;
            // With suppression on, the page state is already reset, and the exception is rethrown
            // for the caller to report.
            if (suppressBusinessErrorPrompt)
            {
                throw;
            }
            // Rights errors open the purchase dialog. Any other business error shows its server
            // message.
            if (!await TryHandleRightsErrorAsync(exception))
            {
                System.Windows.MessageBox.Show(exception.Message, "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            return;
        }
        catch (OperationCanceledException)
        {
            StopStepOneWaitingOverlay();
            throw;
        }
        catch (Exception exception)
        {
            StopStepOneWaitingOverlay();
            AppLogger.Error("CreateViewModel.GenerateAssetsFromCurrentScriptAsync extractScriptAssets failed, using local fallback.", exception);
            // Any other failure builds placeholder assets from the script text and carries on to
            // step 2 as if extraction had succeeded.
            bundle = BuildLocalAssetFallback(ScriptContent);
            AppLogger.Info($"CreatePage.ExtractAssets fallback. scriptId={bundle.ScriptId}, characterCount={bundle.Characters.Count}, sceneCount={bundle.Scenes.Count}, propCount={bundle.Props.Count}");
            System.Windows.MessageBox.Show("当前素材接口暂不可用，已根据剧本内容生成本地占位素材。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        // ScriptId is set before the assets are replaced. On the fallback path the overlay was
        // already stopped, and stopping it again only re-raises the notifications.
        ScriptId = bundle.ScriptId;
        StopStepOneWaitingOverlay();
        ReplaceAssets(bundle);
        CurrentStep = CreationStep.Assets;
        CurrentAssetTab = 1;
        AppLogger.Info($"CreatePage.MoveNext completed. nextStep={CurrentStep}, assetTab={CurrentAssetTab}, scriptId={ScriptId}");
    }
    /// <summary>
    /// A null settings object changes nothing. The ratio is matched by label, the clarity by
    /// subtitle and the style by name or StyleId, all ignoring case.
    /// </summary>
    private void ApplyVideoSettings(VideoSettingsOptions? settings)
    {
        if (settings is null)
        {
            return;
        }

        SelectRatio(RatioOptions.FirstOrDefault(item => string.Equals(item.Label, settings.Ratio, StringComparison.OrdinalIgnoreCase)));
        foreach (var item in ClarityOptions)
        {
            item.IsSelected = string.Equals(item.Subtitle, settings.Clarity, StringComparison.OrdinalIgnoreCase);
        }

        // When no clarity subtitle matches, the first option is selected, so a non-empty list
        // always has a selection.
        var selectedClarity = ClarityOptions.FirstOrDefault(item => item.IsSelected) ?? ClarityOptions.FirstOrDefault();
        if (selectedClarity is not null && !selectedClarity.IsSelected)
        {
            selectedClarity.IsSelected = true;
        }

        var style = StyleOptions.FirstOrDefault(item =>
            string.Equals(item.Name, settings.ScriptStyle, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(item.StyleId)
                && string.Equals(item.StyleId, settings.ScriptStyle, StringComparison.OrdinalIgnoreCase)));
        // An unmatched style leaves the current style selection untouched.
        if (style is not null)
        {
            SelectStyle(style);
        }
    }

    /// <summary>
    /// Returns false for non-rights errors so the caller shows its own message. The fuel tab is
    /// used only for a member whose error also matches a points rule.
    /// </summary>
    private static async Task<bool> TryHandleRightsErrorAsync(ApiBusinessException exception)
    {
        if (!IsRightsError(exception))
        {
            return false;
        }

        var isMemberUser = await IsCurrentUserMemberAsync();
        OpenMembershipPurchaseWindow(isMemberUser, isMemberUser && IsPointsInsufficientError(exception));
        return true;
    }

    /// <summary>
    /// Members get false and the caller carries on. Non-members get the purchase dialog on its
    /// default tab, and the method returns true.
    /// </summary>
    private static async Task<bool> TryHandleOnlyDrawMissingImageRightsAsync()
    {
        var isMemberUser = await IsCurrentUserMemberAsync();
        if (isMemberUser)
        {
            return false;
        }

        OpenMembershipPurchaseWindow(isMemberUser, false);
        return true;
    }

    /// <summary>
    /// Checks server codes first, then server messages, then the case of failures with no message
    /// at all. A null or empty item list returns false.
    /// </summary>
    private static async Task<bool> TryHandleAssetImageFailureRightsAsync(IEnumerable<CreateAssetItem>? failedItems)
    {
        if (failedItems is null)
        {
            return false;
        }

        // The items are materialized once because they are enumerated again for codes and for
        // messages.
        var items = failedItems as CreateAssetItem[] ?? failedItems.ToArray();
        var codes = items
            .Select(item => item.ServerCode)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code!.Trim())
            .ToArray();
        if (codes.Any(IsRightsErrorCode))
        {
            var isMemberUser = await IsCurrentUserMemberAsync();
            OpenMembershipPurchaseWindow(isMemberUser, isMemberUser && codes.Any(IsPointsInsufficientCode));
            return true;
        }

        var messages = items
            .Select(item => item.ServerMessage)
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Select(message => message!.Trim())
            .ToArray();
        if (messages.Any(IsRightsErrorMessage))
        {
            var isMemberUser = await IsCurrentUserMemberAsync();
            OpenMembershipPurchaseWindow(isMemberUser, isMemberUser && messages.Any(IsPointsInsufficientMessage));
            return true;
        }

        // Failed items that carry no non-blank message still open the dialog, with members on the
        // fuel tab. For example, two items with blank messages and no matching code take this
        // branch.
        if (items.Length > 0 && messages.Length == 0)
        {
            var isCurrentMemberUser = await IsCurrentUserMemberAsync();
            OpenMembershipPurchaseWindow(isCurrentMemberUser, isCurrentMemberUser);
            return true;
        }

        return false;
    }

    private static bool IsRightsError(ApiBusinessException exception)
    {
        return IsRightsErrorCode(exception.Code) || IsRightsErrorMessage(exception.Message);
    }

    /// <summary>
    /// Shows the trimmed server message under the given title. A blank message is replaced by the
    /// default sensitive-words notice.
    /// </summary>
    private static bool TryHandleSensitiveContentError(ApiBusinessException exception, string title)
    {
        if (!IsSensitiveContentError(exception))
        {
            return false;
        }

        System.Windows.MessageBox.Show(
            string.IsNullOrWhiteSpace(exception.Message) ? "分镜描述包含敏感词，请修改后再生成。" : exception.Message.Trim(),
            title,
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Matches the code exactly, or matches the code or either keyword inside the message.
    /// </summary>
    private static bool IsSensitiveContentError(ApiBusinessException exception)
    {
        return string.Equals(exception.Code, "TW-200604", StringComparison.OrdinalIgnoreCase)
            || ContainsMessage(exception.Message, "TW-200604")
            || ContainsMessage(exception.Message, "敏感词")
            || ContainsMessage(exception.Message, "敏感内容");
    }

    private static bool IsRightsErrorCode(string? code)
    {
        // Every points code is also in this set. "200303" and "200305" count only as rights
        // errors, so a member who gets them lands on the default tab.
        return code is "200302" or "200303" or "200305" or "200306" or "200307" or "200308" or "TW-200603";
    }

    private static bool IsPointsInsufficientError(ApiBusinessException exception)
    {
        return IsPointsInsufficientCode(exception.Code) || IsPointsInsufficientMessage(exception.Message);
    }

    private static bool IsPointsInsufficientCode(string? code)
    {
        return code is "200302" or "200306" or "200307" or "200308" or "TW-200603";
    }

    /// <summary>
    /// Every message that passes the points check also counts as a rights message.
    /// </summary>
    private static bool IsRightsErrorMessage(string? message)
    {
        return IsPointsInsufficientMessage(message)
            || ContainsMessage(message, "次数已用完")
            || ContainsMessage(message, "开通会员")
            || ContainsMessage(message, "试用次数")
            || ContainsMessage(message, "会员权益")
            || ContainsMessage(message, "仅会员可使用")
            || ContainsMessage(message, "会员可使用")
            || ContainsMessage(message, "试用支持范围");
    }

    private static bool IsPointsInsufficientMessage(string? message)
    {
        return ContainsMessage(message, "积分不足")
            || ContainsMessage(message, "积分已用完")
            || ContainsMessage(message, "可用积分不足")
            || ContainsMessage(message, "余额不足")
            || ContainsMessage(message, "资源不足")
            || ContainsMessage(message, "生成次数不足")
            || ContainsMessage(message, "图片资源不足")
            || ContainsMessage(message, "购买加油包")
            || ContainsMessage(message, "加油包");
    }

    /// <summary>
    /// Null or whitespace never matches. The match is ordinal and ignores case.
    /// </summary>
    private static bool ContainsMessage(string? message, string value)
    {
        return !string.IsNullOrWhiteSpace(message) && message.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A user who is not logged in is treated as a non-member without calling the service. A failed
    /// status check is logged and also counts as non-member.
    /// </summary>
    private static async Task<bool> IsCurrentUserMemberAsync()
    {
        if (AuthSessionService.Current is not { IsLoggedIn: true })
        {
            return false;
        }

        try
        {
            return await MembershipStatusService.IsCurrentUserMemberAsync();
        }
        catch (Exception exception)
        {
            AppLogger.Error("CreateViewModel check member status failed.", exception);
            return false;
        }
    }

    /// <summary>
    /// BeginInvoke queues the points notice on the dialog's dispatcher. It runs once ShowDialog
    /// pumps messages, so it appears owned by the open dialog. ShowDialog blocks until the dialog
    /// closes.
    /// </summary>
    private static void OpenMembershipPurchaseWindow(bool isMemberUser = false, bool startOnFuelTab = false)
    {
        var owner = System.Windows.Application.Current.MainWindow;

        var dialog = new CyteVel.Views.MembershipPurchaseWindow(isMemberUser, startOnFuelTab)
        {
            Owner = owner
        };
        if (startOnFuelTab)
        {
            dialog.Dispatcher.BeginInvoke(new Func<System.Windows.MessageBoxResult>(() => System.Windows.MessageBox.Show(
                dialog,
                "积分不足购买加油包",
                "积分不足",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning)));
        }
        dialog.ShowDialog();
    }
    /// <summary>
    /// Record equality compares RelationAssets by list reference, so comparing contents needs
    /// StoryboardRelationAssetComparer applied per element.
    /// </summary>
    private sealed record StoryboardEditState(
        string Prompt,
        IReadOnlyList<StoryboardRelationAsset> RelationAssets);

    /// <summary>
    /// Stateless comparer shared through Instance. Two assets are equal when Id, AssetType,
    /// AssetName and AffirmAssetImg all match, with names and images compared case-sensitively.
    /// </summary>
    private sealed class StoryboardRelationAssetComparer : IEqualityComparer<StoryboardRelationAsset>
    {
        public static StoryboardRelationAssetComparer Instance { get; } = new();

        public bool Equals(StoryboardRelationAsset? x, StoryboardRelationAsset? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            return x.Id == y.Id
                && x.AssetType == y.AssetType
                && string.Equals(x.AssetName, y.AssetName, StringComparison.Ordinal)
                && string.Equals(x.AffirmAssetImg, y.AffirmAssetImg, StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal assets always hash alike.
        /// </summary>
        public int GetHashCode(StoryboardRelationAsset obj)
        {
            return HashCode.Combine(obj.Id, obj.AssetType, obj.AssetName, obj.AffirmAssetImg);
        }
    }

    /// <summary>
    /// Pairs a cover image with a video URL for one storyboard history entry.
    /// </summary>
    private sealed record StoryboardHistoryMediaOverride(
        string CoverImage,
        string VideoUrl);
}
