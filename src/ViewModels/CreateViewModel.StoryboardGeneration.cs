/*
 * Drives the storyboard stage of the creation flow: it resets everything back to the first step,
 * polls script status until storyboards appear or fail, regenerates storyboards, submits
 * shot-video generation for one or many storyboards, previews videos, and links picked assets into
 * the selected storyboard's prompt. The generation methods share one pattern. They check IsBusy
 * and the selection, reload the list through LoadStoryboardListAsync, validate relation assets and
 * ask ConfirmPointCostAsync. Only then do they set IsBusy and the waiting flags, call
 * AiComicDramaApiClient, mark history refreshes pending, reload and restart storyboardPollTimer.
 * ApiBusinessException errors go to the sensitive-content, not-found or rights handlers before
 * falling back to a message box, and IsBusy is always cleared in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;

namespace CyteVel.ViewModels;
public sealed partial class CreateViewModel : ViewModelBase
{
    private void ResetToCreateHome()
    {
        // Both poll timers are stopped before any state is cleared, so no further tick runs
        // against a half-reset view model.
        storyboardPollTimer.Stop();
        mergePollTimer.Stop();
        SetStoryboardWaiting(false);
        IsStoryboardVideoWaiting = false;
        IsMergeWaiting = false;
        FinalVideoStatus = CreationStep.NotSubmitted;
        FinalVideoFailureReason = string.Empty;
        FinalMergedVideoUrl = string.Empty;
        FinalWorkName = string.Empty;
        ScriptId = string.Empty;
        ScriptContent = string.Empty;
        CurrentAssetTab = AssetCategory.Character;
        CurrentStep = CreationStep.Script;
        CharacterItems.Clear();
        SceneItems.Clear();
        PropItems.Clear();
        StoryboardItems.Clear();
        StoryboardHistoryItems.Clear();
        // The pending-refresh tracking is cleared together with the history items, so a later
        // script does not inherit refreshes queued for this one.
        storyboardHistoryRefreshPendingIds.Clear();
        storyboardHistoryRefreshObservedGeneratingIds.Clear();
        storyboardHistoryRefreshPendingPollAttempts.Clear();
        SelectedStoryboardRoleAssets.Clear();
        SelectedStoryboardSceneAssets.Clear();
        SelectedStoryboardPropAssets.Clear();
        SelectedStoryboard = null;
        SelectedAsset = null;
        SelectedStoryboardPrompt = string.Empty;
        AssetName = string.Empty;
        AssetAlias = string.Empty;
        AssetDescription = string.Empty;
        VoiceName = string.Empty;
        // Binding and collection notifications are raised once, only after every field has been
        // reset.
        RefreshSelectedAssetBindings();
        NotifySelectedStoryboardAssetNamesChanged();
        OnAssetCollectionChanged();
        AppLogger.Info("CreatePage.ResetToCreateHome completed.");
    }

    private async Task PollStoryboardListAsync()
    {
        // A tick that finds the user has left the storyboard step, or has no script, shuts the
        // timer down itself instead of polling a stale script.
        if (CurrentStep != CreationStep.Storyboard || string.IsNullOrWhiteSpace(ScriptId))
        {
            storyboardPollTimer.Stop();
            return;
        }

        try
        {
            // The list and pending history are reloaded before the status request, so the
            // StoryboardItems.Count checks below see the latest server list.
            await LoadStoryboardListAsync();
            await RefreshSelectedStoryboardHistoryIfPendingAsync();
            var scriptStatus = await AiComicDramaApiClient.GetScriptStatusAsync(ScriptId, CancellationToken.None);
            AppLogger.Info($"CreatePage.GetScriptStatus success. scriptId={ScriptId}, status={scriptStatus.Status}, statusDesc={scriptStatus.StatusDescription}");
            // While the server is still generating and nothing is listed yet, the timer keeps
            // running and the waiting text shows the server's own status description when it has
            // one.
            if (scriptStatus.Status == ScriptGenerationStage.StoryboardGenerating && StoryboardItems.Count == 0)
            {
                SetStoryboardWaiting(
                    true,
                    string.IsNullOrWhiteSpace(scriptStatus.StatusDescription) ? "正在生成分镜，请稍候..." : scriptStatus.StatusDescription + "，请稍候...");
                return;
            }

            if (scriptStatus.Status == ScriptGenerationStage.StoryboardGenerated
                && StoryboardItems.Count == 0)
            {
                // The server reports storyboards done but the list is still empty, so up to 24
                // ticks are allowed for the list to catch up. For example, attempt 24 still waits,
                // while attempt 25 stops the timer and shows the timeout prompt.
                storyboardEmptyPollAttempts++;
                if (storyboardEmptyPollAttempts <= 24)
                {
                    AppLogger.Info($"CreatePage.StoryboardList sync pending. scriptId={ScriptId}, attempt={storyboardEmptyPollAttempts}/{24}");
                    SetStoryboardWaiting(true, "正在同步分镜列表，请稍候...");
                    return;
                }

                storyboardPollTimer.Stop();
                SetStoryboardWaiting(false);
                MessageBox.Show("分镜已生成，但列表同步超时。请点击刷新，或从我的作品重新进入查看。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reaching here with Generated means the list has items. Generated or Failed both end
            // polling, and any other status falls through with the timer left running.
            if (scriptStatus.Status == ScriptGenerationStage.StoryboardGenerated
                || scriptStatus.Status == ScriptGenerationStage.StoryboardFailed)
            {
                storyboardPollTimer.Stop();
                SetStoryboardWaiting(false);
                if (scriptStatus.Status == ScriptGenerationStage.StoryboardFailed)
                {
                    MessageBox.Show(string.IsNullOrWhiteSpace(scriptStatus.StatusDescription) ? "分镜生成失败，请稍后重试" : scriptStatus.StatusDescription + "，请稍后重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the timer is not stopped, so the next tick tries again.
            AppLogger.Error("CreateViewModel.PollStoryboardListAsync failed.", ex);
            // Ignore polling errors and retry on next tick.
        }
    }

    private void StartStoryboardPolling()
    {
        // The IsEnabled check lets callers ask for polling from many places without caring whether
        // it is already on.
        if (!storyboardPollTimer.IsEnabled)
        {
            storyboardPollTimer.Start();
        }
    }

    private void SetStoryboardWaiting(bool isWaiting, string? message = null)
    {
        IsStoryboardWaiting = isWaiting;
        // A blank or null message keeps the previous text, so SetStoryboardWaiting(false) hides
        // the indicator without wiping the message.
        if (!string.IsNullOrWhiteSpace(message))
        {
            StoryboardWaitingMessage = message;
        }
    }

    private void SelectStoryboard(object? parameter)
    {
        // Command parameters of any other type are ignored and leave the selection unchanged.
        if (parameter is StoryboardSceneItem item)
        {
            SelectedStoryboard = item;
        }
    }

    private void ToggleStoryboardPromptEdit()
    {
        if (SelectedStoryboard == null)
        {
            MessageBox.Show("请先选择一个分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The edit state is saved only when leaving edit mode. Entering edit mode just flips the
        // flag.
        if (IsEditingStoryboardPrompt)
        {
            SaveSelectedStoryboardEditState();
            IsEditingStoryboardPrompt = false;
            return;
        }

        IsEditingStoryboardPrompt = true;
    }

    private void OpenSelectedStoryboardVideo()
    {
        if (HasSelectedStoryboardVideo)
        {
            // The cover and URL are reassigned only when the popup is closed or is showing a
            // different URL, so clicking the same video again leaves the open preview untouched.
            if (!ShowVideoPreviewPopup || !string.Equals(PreviewVideoUrl, SelectedStoryboardVideoUrl, StringComparison.Ordinal))
            {
                PreviewVideoCover = SelectedStoryboardCover;
                PreviewVideoUrl = SelectedStoryboardVideoUrl;
                ShowVideoPreviewPopup = true;
            }
        }
    }

    private void OpenFinalPreviewVideo()
    {
        if (HasFinalPreviewVideo)
        {
            // Uses the same guard as the storyboard preview, but with the final merged video's
            // cover and URL.
            if (!ShowVideoPreviewPopup || !string.Equals(PreviewVideoUrl, FinalPreviewVideoUrl, StringComparison.Ordinal))
            {
                PreviewVideoCover = FinalPreviewCover;
                PreviewVideoUrl = FinalPreviewVideoUrl;
                ShowVideoPreviewPopup = true;
            }
        }
    }

    private void CloseVideoPreview()
    {
        // Clearing the URL as well as hiding the popup makes the next open assign it again,
        // because the comparison in the open methods then fails.
        ShowVideoPreviewPopup = false;
        PreviewVideoCover = string.Empty;
        PreviewVideoUrl = string.Empty;
    }

    /// <summary>
    /// Regenerates all storyboards for the script after a status check and a point-cost
    /// confirmation of type 1, which is charged on the storyboard word count.
    /// </summary>
    private async Task RegenerateStoryboardAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(ScriptId))
        {
            return;
        }

        if (HasStoryboardGenerating)
        {
            MessageBox.Show("当前仍有分镜在生成中，请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!await EnsureCanRegenerateStoryboardAsync())
        {
            return;
        }

        var pointWordCount = GetStoryboardPointWordCount();
        if (!await ConfirmPointCostAsync(1, pointWordCount, "是否重新分镜？"))
        {
            return;
        }

        // The current list and selection are snapshotted before clearing, so either catch block
        // can put them back if the request fails.
        var previousStoryboards = StoryboardItems.ToArray();
        var previousSelectedStoryboard = SelectedStoryboard;

        try
        {
            IsBusy = true;
            BusyMessage = "正在重新生成分镜，请稍候...";
            SetStoryboardWaiting(true, "正在重新生成分镜，请稍候...");
            // The list is emptied before the request so the page shows the waiting state rather
            // than the old storyboards.
            StoryboardItems.Clear();
            NotifyStoryboardStateChanged();
            AppLogger.Info($"CreatePage.RegenerateStoryboard request. scriptId={ScriptId}, type=normal");
            await AiComicDramaApiClient.GenerateStoryboardAsync(ScriptId, "normal");
            AppLogger.Info($"CreatePage.RegenerateStoryboard success. scriptId={ScriptId}, type=normal");
            await LoadStoryboardListAsync();
            // Polling takes over from here and reports when the new storyboards are generated or
            // failed.
            StartStoryboardPolling();
        }
        catch (ApiBusinessException ex)
        {
            SetStoryboardWaiting(false);
            RestoreStoryboardItems(previousStoryboards, previousSelectedStoryboard);
            AppLogger.Error($"CreateViewModel.RegenerateStoryboardAsync business error. code={ex.Code}", ex);
            if (await TryHandleRightsErrorAsync(ex))
            {
                return;
            }

            // The server's in-progress rejection is recognised by message text and gets a softer
            // prompt than the generic failure box.
            if (IsStoryboardInProgressMessage(ex.Message))
            {
                MessageBox.Show("当前剧本正在分镜中，请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBox.Show(ex.Message, "重新分镜失败", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStoryboardWaiting(false);
            RestoreStoryboardItems(previousStoryboards, previousSelectedStoryboard);
            AppLogger.Error("CreateViewModel.RegenerateStoryboardAsync failed.", ex);
            MessageBox.Show(ex.Message, "重新分镜失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns false only when the server reports storyboarding in progress. If the status call
    /// itself fails, it logs and returns true, leaving the regenerate request to be accepted or
    /// rejected by the server.
    /// </summary>
    private async Task<bool> EnsureCanRegenerateStoryboardAsync()
    {
        try
        {
            var scriptStatus = await AiComicDramaApiClient.GetScriptStatusAsync(ScriptId);
            AppLogger.Info($"CreatePage.RegenerateStoryboard status check. scriptId={ScriptId}, status={scriptStatus.Status}, statusDesc={scriptStatus.StatusDescription}");
            if (IsStoryboardInProgressStatus(scriptStatus))
            {
                MessageBox.Show("当前剧本正在分镜中，请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                // Polling is started so the page follows the generation that is already running.
                StartStoryboardPolling();
                return false;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.EnsureCanRegenerateStoryboardAsync failed.", ex);
        }

        return true;
    }

    private static bool IsStoryboardInProgressStatus(ScriptStatusResult status)
    {
        // The status counts as in progress either by stage or by substring matches on its
        // description through IsStoryboardInProgressMessage.
        return status.Status == ScriptGenerationStage.StoryboardGenerating
            || IsStoryboardInProgressMessage(status.StatusDescription);
    }

    private static bool IsStoryboardInProgressMessage(string? message)
    {
        return ContainsMessage(message, "正在分镜")
            || ContainsMessage(message, "不可重复分镜")
            || ContainsMessage(message, "重复分镜");
    }

    /// <summary>
    /// An empty snapshot means there was nothing to restore, so only notifications are raised and
    /// the list stays empty.
    /// </summary>
    private void RestoreStoryboardItems(IReadOnlyList<StoryboardSceneItem> storyboards, StoryboardSceneItem? selectedStoryboard)
    {
        if (storyboards.Count == 0)
        {
            NotifyStoryboardStateChanged();
            return;
        }

        StoryboardItems.Clear();
        foreach (var item in storyboards)
        {
            StoryboardItems.Add(item);
        }

        // The selection is matched again by StoryboardId with an ordinal comparison, and a
        // previous selection without an id restores as null before EnsureSelectedStoryboard runs.
        SelectedStoryboard = string.IsNullOrWhiteSpace(selectedStoryboard?.StoryboardId)
            ? null
            : StoryboardItems.FirstOrDefault(item => string.Equals(item.StoryboardId, selectedStoryboard.StoryboardId, StringComparison.Ordinal));
        EnsureSelectedStoryboard();
        NotifyStoryboardStateChanged();
    }

    /// <summary>
    /// Submits video generation for every storyboard that is neither ready nor generating and has
    /// an id, after a refresh, an asset check and a point-cost confirmation of type 3.
    /// </summary>
    private async Task BatchGenerateStoryboardVideosAsync()
    {
        if (IsBusy)
        {
            MessageBox.Show("当前正在处理上一个操作，请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (StoryboardItems.Count == 0)
        {
            MessageBox.Show("暂无分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Bails out before any network refresh when something is generating and no other
        // storyboard is eligible to submit.
        if (HasStoryboardGenerating && !StoryboardItems.Any(item =>
            !item.IsReady
            && !item.IsGenerating
            && !string.IsNullOrWhiteSpace(item.StoryboardId)))
        {
            MessageBox.Show("当前没有可刷新的分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The asset store and list are refreshed first, so eligibility and asset images come from
        // current server data rather than the cached list.
        await RefreshAssetStoreForStoryboardAsync();
        await LoadStoryboardListAsync();

        var pendingIds = StoryboardItems
            .Where(item => !item.IsReady
                && !item.IsGenerating
                && !string.IsNullOrWhiteSpace(item.StoryboardId))
            .Select(item => item.StoryboardId)
            .ToArray();
        // The same filter as pendingIds, but each item is passed through
        // ApplyLatestRelationAssetImages for validation and cost confirmation, while pendingIds is
        // what gets submitted.
        var readyPendingStoryboards = StoryboardItems
            .Where(item => !item.IsReady
                && !item.IsGenerating
                && !string.IsNullOrWhiteSpace(item.StoryboardId))
            .Select(ApplyLatestRelationAssetImages)
            .ToArray();

        if (pendingIds.Length == 0)
        {
            MessageBox.Show("没有待处理的分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!EnsureStoryboardsHaveReadyRelationAssets(readyPendingStoryboards, "批量生成失败"))
        {
            return;
        }

        // The cost count is the number of eligible storyboards. For example, four pending
        // storyboards confirm a type-3 cost for 4.
        if (!await ConfirmPointCostAsync(3, pendingIds.Length, "是否批量生成分镜视频？", readyPendingStoryboards))
        {
            return;
        }

        try
        {
            // The timer is paused during submission. The finally block restarts it if anything is
            // left generating.
            storyboardPollTimer.Stop();
            IsBusy = true;
            BusyMessage = "正在批量生成分镜视频，请稍候...";
            IsStoryboardVideoWaiting = true;
            StoryboardVideoWaitingMessage = "正在批量生成分镜视频，请稍候...";
            AppLogger.Info($"CreatePage.BatchSubmitVideoGen request. scriptId={ScriptId}, storyboardIds={string.Join(",", pendingIds)}");
            var result = await AiComicDramaApiClient.BatchSubmitVideoGenerationAsync(pendingIds);
            AppLogger.Info($"CreatePage.BatchSubmitVideoGen success. scriptId={ScriptId}, totalCount={result.TotalCount}");
            // A TotalCount of zero or less is treated as nothing submitted, and the membership
            // purchase window is opened instead of refreshing.
            if (result.TotalCount <= 0)
            {
                var isMember = await IsCurrentUserMemberAsync();
                OpenMembershipPurchaseWindow(isMember, isMember);
                return;
            }

            // Each submitted id is marked so that later history refreshes fetch its new video.
            foreach (var storyboardId in pendingIds)
            {
                MarkStoryboardHistoryRefreshPending(storyboardId);
            }

            await LoadStoryboardListAsync();
            await RefreshSelectedStoryboardHistoryIfPendingAsync();
            StartStoryboardPolling();
        }
        catch (ApiBusinessException ex)
        {
            AppLogger.Error($"CreateViewModel.BatchGenerateStoryboardVideosAsync business error. code={ex.Code}", ex);
            if (TryHandleSensitiveContentError(ex, "批量生成失败"))
            {
                return;
            }

            if (await TryHandleRightsErrorAsync(ex))
            {
                return;
            }

            MessageBox.Show(ex.Message, "批量生成失败", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.BatchGenerateStoryboardVideosAsync failed.", ex);
            MessageBox.Show(ex.Message, "批量生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            IsStoryboardVideoWaiting = false;
            // Runs on success, early return and error alike, restoring polling that was stopped at
            // the start of the try block whenever storyboards are still generating on this step.
            if (CurrentStep == CreationStep.Storyboard && StoryboardItems.Any(item => item.IsGenerating))
            {
                StartStoryboardPolling();
            }
        }
    }

    /// <summary>
    /// Regenerates the video for the selected storyboard using the edited prompt and relation
    /// assets, charged as one type-3 unit.
    /// </summary>
    private async Task GenerateSelectedStoryboardVideoAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (SelectedStoryboard == null)
        {
            MessageBox.Show("请先选择一个分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SelectedStoryboard.IsGenerating)
        {
            MessageBox.Show("该分镜正在生成中，请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedStoryboardPrompt))
        {
            MessageBox.Show("请输入分镜描述。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This rebinds SelectedStoryboard to the fresh instance from a reloaded list, or rejects
        // the generation if the storyboard can no longer be found.
        if (!await EnsureSelectedStoryboardCanGenerateAsync())
        {
            return;
        }

        await RefreshAssetStoreForStoryboardAsync();
        await LoadStoryboardListAsync();
        // The refresh and reload above can replace or clear the selection, so it is checked again
        // before use.
        if (SelectedStoryboard == null)
        {
            return;
        }

        // Relation assets come from the three edit collections, not the server item, so unsaved
        // picks are included.
        var editedRelationAssets = BuildSelectedStoryboardRelationAssets();
        if (!EnsureRelationAssetsReady(editedRelationAssets, "生成分镜失败", BuildStoryboardContextText(SelectedStoryboard)))
        {
            return;
        }

        if (!await ConfirmPointCostAsync(3, 1, "是否生成当前分镜视频？", new[] { SelectedStoryboard }))
        {
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = "正在生成分镜视频，请稍候...";
            IsStoryboardVideoWaiting = true;
            StoryboardVideoWaitingMessage = "正在生成分镜视频，请稍候...";
            // The id is captured before any awaits so the pending mark below uses the storyboard
            // that was actually submitted.
            var selectedStoryboardId = SelectedStoryboard.StoryboardId;
            if (!string.IsNullOrWhiteSpace(SelectedStoryboard.StoryboardId))
            {
                // Dropping the media override for this storyboard lets the history show the newly
                // generated result instead of the old override.
                storyboardHistoryMediaOverrides.Remove(SelectedStoryboard.StoryboardId);
            }

            AppLogger.Info($"CreatePage.RegenerateStoryboardVideo request. scriptId={ScriptId}, storyboardId={SelectedStoryboard.StoryboardId}, prompt={SelectedStoryboardPrompt}, description={SelectedStoryboard.Description}, relationAssets={editedRelationAssets.Count}");
            // The edit box holds the prompt with asset references stripped out, and
            // RestoreStoryboardAssetReferences puts them back for the request.
            var result = await AiComicDramaApiClient.RegenerateStoryboardVideoAsync(SelectedStoryboard.StoryboardId, RestoreStoryboardAssetReferences(SelectedStoryboardPrompt, editedRelationAssets), SelectedStoryboard.Description, editedRelationAssets);
            AppLogger.Info($"CreatePage.RegenerateStoryboardVideo success. scriptId={ScriptId}, storyboardId={SelectedStoryboard.StoryboardId}, resultScriptId={result.ScriptId}");
            MarkStoryboardHistoryRefreshPending(selectedStoryboardId);
            await LoadStoryboardListAsync();
            await RefreshSelectedStoryboardHistoryIfPendingAsync();
            StartStoryboardPolling();
        }
        catch (ApiBusinessException ex)
        {
            AppLogger.Error($"CreateViewModel.GenerateSelectedStoryboardVideoAsync business error. code={ex.Code}", ex);
            if (TryHandleSensitiveContentError(ex, "生成分镜失败"))
            {
                return;
            }

            // A not-found error reloads the list so the stale entry is replaced before the user is
            // told to reselect.
            if (IsStoryboardNotFoundMessage(ex.Message))
            {
                await LoadStoryboardListAsync();
                MessageBox.Show("分镜不存在或已被删除，请刷新分镜列表后重试。", "分镜生成失败", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (await TryHandleRightsErrorAsync(ex))
            {
                return;
            }

            MessageBox.Show(ex.Message, "生成分镜失败", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.GenerateSelectedStoryboardVideoAsync failed.", ex);
            MessageBox.Show(ex.Message, "生成分镜失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            IsStoryboardVideoWaiting = false;
        }
    }

    /// <summary>
    /// Returns true only after SelectedStoryboard has been swapped for the matching item in a
    /// freshly loaded list. The match is by id first, then by Index, and an item without an id is
    /// rejected.
    /// </summary>
    private async Task<bool> EnsureSelectedStoryboardCanGenerateAsync()
    {
        if (SelectedStoryboard == null)
        {
            return false;
        }

        var selectedStoryboardId = SelectedStoryboard.StoryboardId;
        var selectedStoryboardIndex = SelectedStoryboard.Index;
        if (string.IsNullOrWhiteSpace(selectedStoryboardId))
        {
            // The list is reloaded even on failure so the user has fresh items to reselect from.
            await LoadStoryboardListAsync();
            MessageBox.Show("分镜 ID 已失效，请刷新分镜列表后重新选择。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        await LoadStoryboardListAsync();
        var freshStoryboard = StoryboardItems.FirstOrDefault(item =>
            string.Equals(item.StoryboardId, selectedStoryboardId, StringComparison.Ordinal));

        if (freshStoryboard == null)
        {
            // Falls back to the same Index when the id changed, for example after the storyboards
            // were regenerated on the server.
            freshStoryboard = StoryboardItems.FirstOrDefault(item => item.Index == selectedStoryboardIndex);
        }

        if (freshStoryboard == null || string.IsNullOrWhiteSpace(freshStoryboard.StoryboardId))
        {
            MessageBox.Show("分镜信息已变化，请刷新分镜列表后重新选择。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        SelectedStoryboard = freshStoryboard;
        return true;
    }

    /// <summary>
    /// Rebuilds the edit state from SelectedStoryboard merged with any saved edits, and is the
    /// counterpart of SaveSelectedStoryboardEditState.
    /// </summary>
    private void LoadSelectedStoryboardEditState()
    {
        SelectedStoryboardRoleAssets.Clear();
        SelectedStoryboardSceneAssets.Clear();
        SelectedStoryboardPropAssets.Clear();

        if (SelectedStoryboard == null)
        {
            SelectedStoryboardPrompt = string.Empty;
            NotifySelectedStoryboardAssetNamesChanged();
            return;
        }

        var mergedStoryboard = ApplyStoryboardEditState(SelectedStoryboard);
        foreach (var relationAsset in mergedStoryboard.RelationAssets)
        {
            // Each relation asset is sorted into the role, scene or prop collection that matches
            // its AssetType.
            GetStoryboardAssetCollection(relationAsset.AssetType).Add(relationAsset);
        }

        // The Description is used when the Prompt is blank. Asset references are stripped for
        // display and restored when the video is submitted.
        var source = string.IsNullOrWhiteSpace(mergedStoryboard.Prompt) ? mergedStoryboard.Description : mergedStoryboard.Prompt;
        SelectedStoryboardPrompt = StripStoryboardAssetReferences(source, BuildSelectedStoryboardRelationAssets());
        NotifySelectedStoryboardAssetNamesChanged();
    }

    /// <summary>
    /// Opens the asset picker, links the picked asset to the selected storyboard and inserts its
    /// reference at the caret. It returns the new caret position, or null when nothing was
    /// inserted.
    /// </summary>
    public async Task<int?> InsertStoryboardAssetMentionAsync(int caretIndex)
    {
        if (SelectedStoryboard == null)
        {
            MessageBox.Show("请先选择一个分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        // The picker is owned by whichever window is active, or by none if no window is active.
        var picker = new AssetPickerWindow(0, ScriptId, currentWorkOnly: true) { Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) };
        var pickerResult = picker.ShowDialog();
        if (!pickerResult.GetValueOrDefault() || string.IsNullOrWhiteSpace(picker.SelectedImageUrl))
        {
            return null;
        }

        var assetType = picker.SelectedAssetType;
        // Asset types outside the range from Character to Scene in AssetCategory are rejected.
        if (assetType is < AssetCategory.Character or > AssetCategory.Scene)
        {
            return null;
        }

        var selectedAssetName = string.IsNullOrWhiteSpace(picker.SelectedAssetName) ? "未命名" : picker.SelectedAssetName;
        // A non-numeric id becomes 0. Duplicates are then detected only by a case-insensitive
        // image URL match, because the id match requires an id greater than zero.
        var assetId = long.TryParse(picker.SelectedAssetId, out var parsedId) ? parsedId : 0;

        var collection = GetStoryboardAssetCollection(assetType);
        var duplicate = collection.Any(item => item.Id == assetId && assetId > 0 || string.Equals(item.AffirmAssetImg, picker.SelectedImageUrl, StringComparison.OrdinalIgnoreCase));
        // The 5-asset cap counts all three collections together. A duplicate pick skips the cap,
        // since it does not add a new entry.
        if (!duplicate && BuildSelectedStoryboardRelationAssets().Count >= 5)
        {
            MessageBox.Show("最多只能关联 5 个素材。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        AddStoryboardRelationAssetIfMissing(new StoryboardRelationAsset
        {
            Id = assetId,
            AssetName = selectedAssetName,
            AffirmAssetImg = picker.SelectedImageUrl,
            AssetType = assetType
        });
        var inserted = InsertStoryboardAssetReferenceAtCaret(selectedAssetName, caretIndex);
        // The edit state is saved right away so the new link survives a selection change before
        // generation.
        SaveSelectedStoryboardEditState();
        NotifySelectedStoryboardAssetNamesChanged();
        // For example, caretIndex 10 and an inserted length of 6 give 15, while caretIndex 0 gives
        // 6 because of Math.Max.
        return inserted.HasValue ? Math.Max(0, caretIndex - 1) + inserted.Value : null;
    }
}
