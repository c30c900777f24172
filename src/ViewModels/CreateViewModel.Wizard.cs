/*
 * Runs the step-by-step creation wizard: script (step 1), assets across three tabs (step 2),
 * storyboard clips (step 3), and final merge and submit (step 4), plus a one-request automatic
 * mode chosen on the first move. MoveNextAsync dispatches on CurrentStep and CurrentAssetTab, and
 * MovePrevious walks the same states backwards while stopping the poll timers of the step being
 * left. Each request publishes its own CancellationTokenSource in activeRequestCancellation and
 * owns IsBusy until its finally block runs. Merge progress is read through GetScriptStatusAsync:
 * status 8 is handled as finished with a merged URL, 12 as failed with a description, and any
 * other value puts the view into merge waiting with mergePollTimer running.
 */
using CyteVel.Commands;
using CyteVel.Converters;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CyteVel.ViewModels
{
    public sealed partial class CreateViewModel : ViewModelBase
    {
        /// <summary>
        /// Advances the wizard by one unit per call. Inside step 2 that unit is one asset tab (1 →
        /// 2 → 3); the step changes only after tab 3. Each early exit that shows a MessageBox first
        /// calls ClearBusyStateBeforePrompt, so the busy and waiting overlays are gone while the
        /// modal dialog is open.
        /// </summary>
        private async Task MoveNextAsync()
        {
            // Ignores re-entry while a request is running, so a double click cannot start a second
            // request.
            if (IsBusy) { return; }

            var session = AuthSessionService.Current;
            if (session == null || !session.IsLoggedIn)
            {
                // The awaited login prompt runs before any step logic, which needs a signed-in
                // session.
                await AuthSessionService.EnsureLoggedInAsync();
                if (AuthSessionService.Current?.IsLoggedIn != true) { return; }
            }

            // The mode choice is offered only on step 1 and only before any characters exist. A
            // dismissed dialog (None) stops here. AutoAgent leaves the step machine entirely, and
            // any other mode falls through to the professional flow below.
            if (CurrentStep == CreationStep.Script && CharacterItems.Count == 0)
            {
                var mode = ShowCreateModeSelection();
                if (mode == ComicCreationMode.None) { return; }
                if (mode == ComicCreationMode.AutoAgent)
                {
                    await StartAutoComicCreationAsync();
                    return;
                }
            }

            // On the asset step, ready drafts are saved first; a false result cancels the move
            // before the busy state is entered.
            if (CurrentStep == CreationStep.Assets && !await SaveReadyDraftAssetsBeforeMoveNextAsync())
            {
                return;
            }

            // Each call gets its own token source and stores it in activeRequestCancellation so
            // HasActiveRequest and cancellation can reach it. The using declaration disposes it
            // when the method exits.
            using var requestCancellation = new CancellationTokenSource();
            try
            {
                activeRequestCancellation = requestCancellation;
                OnPropertyChanged(nameof(HasActiveRequest));
                IsBusy = true;
                // Tab 3 or higher gets the storyboard message, tab 1 the character message, and
                // any other tab (tab 2) the scene message.
                BusyMessage = CurrentStep switch
                {
                    1 => "正在处理脚本，请稍候...",
                    2 => CurrentAssetTab >= 3 ? "正在处理分镜，请稍候..." : $"正在处理{(CurrentAssetTab == 1 ? "角色" : "场景")}，请稍候...",
                    _ => "正在处理中..."
                };
                AppLogger.Info($"CreatePage.MoveNext start. step={CurrentStep}, assetTab={CurrentAssetTab}, scriptLength={ScriptContent.Length}, scriptId={ScriptId}, characterCount={CharacterItems.Count}, sceneCount={SceneItems.Count}, propCount={PropItems.Count}");

                if (CurrentStep == CreationStep.Script)
                {
                    // If characters already exist, for example after the user stepped back to the
                    // script, they are kept and the wizard jumps to tab 1 without regenerating.
                    // This return still runs the finally block, so IsBusy is cleared.
                    if (CharacterItems.Count > 0)
                    {
                        CurrentStep = CreationStep.Assets;
                        CurrentAssetTab = 1;
                        return;
                    }

                    await GenerateAssetsFromCurrentScriptAsync(false, requestCancellation.Token);
                    return;
                }

                if (CurrentStep == CreationStep.Assets)
                {
                    // After a successful finalize, only the current tab's asset list is refetched
                    // and merged, so the readiness check below sees the server's latest statuses.
                    if (await FinalizeCurrentAssetsAsync())
                    {
                        var latestAssetBundle = await AiComicDramaApiClient.GetAssetStoreListAsync(ScriptId, CurrentAssetTab, requestCancellation.Token);
                        MergeAssets(CurrentAssetTab, latestAssetBundle);
                    }

                    // On tab 3 the readiness of all assets is checked before the current tab's own
                    // items.
                    if (CurrentAssetTab == 3 && !EnsureAllAssetsReadyBeforeStoryboard()) { return; }
                    // Any item of the current tab that is not ready blocks the move. Every
                    // blocking item is logged with its id, status and image URL to show why it
                    // counts as unfinished.
                    var unfinished = CurrentAssetItems.Where(item => !IsAssetReady(item)).ToArray();
                    if (unfinished.Length > 0)
                    {
                        AppLogger.Info($"CreatePage.MoveNext blocked unfinished assets. assetTab={CurrentAssetTab}, assetTitle={CurrentAssetTitle}, totalCount={CurrentAssetItems.Count}, unfinishedCount={unfinished.Length}, unfinished={string.Join("|", unfinished.Select(item => $"id={item.Id},name={item.Name},status={item.Status},imageUrl={item.ImageUrl},alias={item.Alias}"))}");
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show(BuildUnfinishedAssetMessage(unfinished), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Tabs 1 and 2 only advance the tab; for example, tab 2 with every scene ready
                    // moves to tab 3 and stays on step 2.
                    if (CurrentAssetTab < 3)
                    {
                        CurrentAssetTab++;
                        AppLogger.Info($"CreatePage.MoveNext switched asset tab. assetTab={CurrentAssetTab}");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(ScriptId))
                    {
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show("脚本 ID 不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (!EnsureAllAssetsReadyBeforeStoryboard()) { return; }
                    await StartStoryboardGenerationAsync();
                    return;
                }

                // The step 3 guards run in order: no clips, clips still generating, then clips
                // unfinished. The merge starts only when all three pass.
                if (CurrentStep == CreationStep.Storyboard)
                {
                    if (StoryboardItems.Count == 0)
                    {
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show("没有可生成的分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    if (HasStoryboardGenerating)
                    {
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show("分镜仍在生成中。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    if (HasUnfinishedStoryboard)
                    {
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show("分镜还未完成。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    await StartFinalVideoMergeAsync();
                    return;
                }

                if (CurrentStep == CreationStep.FinalVideo)
                {
                    // A merge still in progress gets one status refresh here. A false result
                    // leaves the view in its current state without a dialog, and the method stops.
                    if (IsMergeWaiting || IsFinalVideoPending)
                    {
                        if (!await RefreshFinalVideoMergeStatusForSubmitAsync()) { return; }
                    }

                    if (IsFinalVideoFailed)
                    {
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show("最终视频生成失败。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(FinalWorkName))
                    {
                        ClearBusyStateBeforePrompt();
                        MessageBox.Show("请输入最终视频名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The readiness check can itself complete or redirect the flow, so a false
                    // result means submission must not run in this call.
                    if (!await EnsureFinalVideoReadyForSubmitAsync()) { return; }
                    await SubmitFinalVideoAsync();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent: only the busy and waiting flags are cleared, with no
                // dialog.
                AppLogger.Info("CreateViewModel.MoveNextAsync canceled.");
                ClearBusyStateBeforePrompt();
            }
            catch (ApiBusinessException error)
            {
                AppLogger.Error($"CreateViewModel.MoveNextAsync business error. code={error.Code}", error);
                ClearBusyStateBeforePrompt();
                // Rights errors get their own handler first. If that handler takes the error while
                // step 3 has no clips, the wizard returns to step 2 on tab 3 instead of staying on
                // an empty storyboard page.
                if (await TryHandleRightsErrorAsync(error))
                {
                    if (CurrentStep == CreationStep.Storyboard && StoryboardItems.Count == 0)
                    {
                        CurrentStep = CreationStep.Assets;
                        CurrentAssetTab = 3;
                    }
                }
                else
                {
                    MessageBox.Show(error.Message, "下一步失败", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception error)
            {
                AppLogger.Error("CreateViewModel.MoveNextAsync failed.", error);
                ClearBusyStateBeforePrompt();
                MessageBox.Show(error.Message, "下一步失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The shared field is cleared only while it still holds this call's source. If
                // another request has installed its own source since then, that one is left
                // intact.
                if (activeRequestCancellation == requestCancellation)
                {
                    activeRequestCancellation = null;
                    OnPropertyChanged(nameof(HasActiveRequest));
                }

                // Runs on every exit, including the early returns inside the try block.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Drops the busy flag and all three waiting overlays (storyboard, storyboard video, merge)
        /// so a following dialog is not shown behind them. It does not stop either poll timer.
        /// </summary>
        private void ClearBusyStateBeforePrompt()
        {
            IsBusy = false;
            SetStoryboardWaiting(false);
            IsStoryboardVideoWaiting = false;
            IsMergeWaiting = false;
        }

        /// <summary>
        /// One-shot status check used when the user presses Next on step 4 while a merge is
        /// pending. Only status 8 returns true, after the timer is stopped, the merged URL is
        /// filled and a blank work name is defaulted to the script name. Status 12 records the
        /// failure and returns false. Any other status re-enters merge waiting.
        /// </summary>
        private async Task<bool> RefreshFinalVideoMergeStatusForSubmitAsync()
        {
            if (string.IsNullOrWhiteSpace(ScriptId)) { return false; }
            var status = await AiComicDramaApiClient.GetScriptStatusAsync(ScriptId);
            AppLogger.Info($"CreatePage.RefreshFinalVideoMergeStatusForSubmit success. scriptId={ScriptId}, status={status.Status}, mergedUrl={status.MergedUrl}");
            if (status.Status == 8)
            {
                mergePollTimer.Stop();
                IsMergeWaiting = false;
                if (string.IsNullOrWhiteSpace(status.MergedUrl))
                {
                    // Completion without a URL falls back to the script detail. If that call
                    // fails, the same status object comes back, so FinalMergedVideoUrl can still
                    // be empty.
                    status = await TryGetScriptDetailOrCurrentStatusAsync(status);
                }
                FinalVideoStatus = 8;
                FinalMergedVideoUrl = status.MergedUrl;
                if (string.IsNullOrWhiteSpace(FinalWorkName))
                {
                    FinalWorkName = status.ScriptName;
                }
                return true;
            }

            if (status.Status == 12)
            {
                mergePollTimer.Stop();
                IsMergeWaiting = false;
                FinalVideoStatus = 12;
                FinalVideoFailureReason = status.StatusDescription;
                return false;
            }

            EnterMergeWaitingState();
            return false;
        }

        /// <summary>
        /// Returns true without any network call when there is no ScriptId or when
        /// IsFinalVideoReady is false; the server is consulted only when the view already believes
        /// the video is ready.
        /// </summary>
        private async Task<bool> EnsureFinalVideoReadyForSubmitAsync()
        {
            if (string.IsNullOrWhiteSpace(ScriptId) || !IsFinalVideoReady)
            {
                return true;
            }

            var status = await AiComicDramaApiClient.GetScriptStatusAsync(ScriptId);
            AppLogger.Info($"CreatePage.EnsureFinalVideoReadyForSubmit success. scriptId={ScriptId}, status={status.Status}, statusDesc={status.StatusDescription}, mergedUrl={status.MergedUrl}");
            if (status.Status == 8)
            {
                IsMergeWaiting = false;
                // An existing URL is kept; the server value only fills an empty one.
                if (string.IsNullOrWhiteSpace(FinalMergedVideoUrl) && !string.IsNullOrWhiteSpace(status.MergedUrl))
                {
                    FinalMergedVideoUrl = status.MergedUrl;
                }
                return true;
            }

            if (status.Status == 12)
            {
                IsMergeWaiting = false;
                FinalVideoStatus = 12;
                FinalVideoFailureReason = status.StatusDescription;
                ClearBusyStateBeforePrompt();
                MessageBox.Show("最终视频生成失败。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // If the status is neither 8 nor 12 but a merged URL is already known, the work is
            // handled as already submitted: the wizard resets, a toast is shown and the callback
            // fires. The method still returns false so the caller does not submit a second time.
            if (!string.IsNullOrWhiteSpace(FinalMergedVideoUrl))
            {
                AppLogger.Info($"CreatePage.EnsureFinalVideoReadyForSubmit treated as already submitted. scriptId={ScriptId}, status={status.Status}, mergedUrl={FinalMergedVideoUrl}");
                await CompleteFinalVideoSubmitAsync();
                return false;
            }

            EnterMergeWaitingState();
            return false;
        }

        /// <summary>
        /// Stops the poll timer that belongs to the step being left, so no polling keeps updating a
        /// page the user has moved away from.
        /// </summary>
        private void MovePrevious()
        {
            if (CurrentStep == CreationStep.Storyboard)
            {
                storyboardPollTimer.Stop();
                SetStoryboardWaiting(false);
            }

            if (CurrentStep == CreationStep.FinalVideo)
            {
                mergePollTimer.Stop();
                IsMergeWaiting = false;
            }

            // Within step 2, Back first walks the tabs down to tab 1. Otherwise the step
            // decrements and never goes below 1. Going from step 3 to step 2 keeps the current
            // asset tab.
            if (CurrentStep == CreationStep.Assets && CurrentAssetTab > 1)
            {
                CurrentAssetTab--;
            }
            else if (CurrentStep > CreationStep.Script)
            {
                CurrentStep--;
            }
        }

        private static void ShowLoginOverlay()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // The login task is started and discarded; nothing waits for it, and nothing
                // happens unless the main window is a MainWindow.
                _ = mainWindow.EnsureFeatureLoginAsync(null);
            }
        }

        /// <summary>
        /// Moves to step 3 and resets the empty-poll counter, then refreshes assets and loads the
        /// existing clips. Generation is requested only when the server returns no clips; for
        /// example, reopening a script that already has clips only selects one and clears the
        /// waiting overlay.
        /// </summary>
        private async Task StartStoryboardGenerationAsync()
        {
            CurrentStep = CreationStep.Storyboard;
            storyboardEmptyPollAttempts = 0;
            SetStoryboardWaiting(true, "正在加载分镜，请稍候...");
            await RefreshAssetStoreForStoryboardAsync();
            await LoadStoryboardListAsync();

            if (StoryboardItems.Count > 0)
            {
                EnsureSelectedStoryboard();
                SetStoryboardWaiting(false);
                return;
            }

            SetStoryboardWaiting(true, "正在生成分镜，请稍候...");
            BusyMessage = "正在生成分镜，请稍候...";
            AppLogger.Info("CreatePage.GenerateStoryboard request. scriptId=" + ScriptId + ", type=normal");
            // Requests generation of type "normal", then reloads the list. If the list is still
            // empty, the overlay text changes to the syncing message while polling continues.
            await AiComicDramaApiClient.GenerateStoryboardAsync(ScriptId, "normal");
            AppLogger.Info("CreatePage.GenerateStoryboard success. scriptId=" + ScriptId + ", type=normal");
            await LoadStoryboardListAsync();
            if (StoryboardItems.Count == 0)
            {
                SetStoryboardWaiting(true, "正在同步分镜列表，请稍候...");
            }

            StartStoryboardPolling();
        }

        /// <summary>
        /// Best effort: errors are logged and swallowed so storyboard loading proceeds with the
        /// assets already held. Unlike the per-tab merge in MoveNextAsync, this fetch has no tab
        /// argument and its result replaces all asset collections.
        /// </summary>
        private async Task RefreshAssetStoreForStoryboardAsync()
        {
            if (string.IsNullOrWhiteSpace(ScriptId)) { return; }
            try
            {
                AppLogger.Info("CreatePage.RefreshAssetStoreForStoryboard request. scriptId=" + ScriptId);
                var bundle = await AiComicDramaApiClient.GetAssetStoreListAsync(ScriptId);
                ReplaceAssets(bundle);
                AppLogger.Info($"CreatePage.RefreshAssetStoreForStoryboard success. scriptId={ScriptId}, characters={CharacterItems.Count}, scenes={SceneItems.Count}, props={PropItems.Count}");
            }
            catch (Exception error)
            {
                AppLogger.Error("CreatePage.RefreshAssetStoreForStoryboard failed. scriptId=" + ScriptId, error);
            }
        }

        private async Task LoadStoryboardListAsync()
        {
            if (string.IsNullOrWhiteSpace(ScriptId)) { return; }

            // The selected clip's edit state is saved before the list is cleared, so the
            // ApplyStoryboardEditState call below can reapply it to the freshly loaded item.
            SaveSelectedStoryboardEditState();
            AppLogger.Info("CreatePage.GetStoryboardVideoList request. scriptId=" + ScriptId);
            var storyboardItems = await AiComicDramaApiClient.GetStoryboardVideoListAsync(ScriptId);
            StoryboardItems.Clear();
            // Clips are shown in ascending Index order. Each clip passes through three steps,
            // innermost first: saved edit state, history media override, then current relation
            // asset images.
            foreach (var storyboardSceneItem in storyboardItems.OrderBy(storyboardSceneItem => storyboardSceneItem.Index))
            {
                StoryboardItems.Add(ApplyLatestRelationAssetImages(ApplyStoryboardHistoryMediaOverride(ApplyStoryboardEditState(storyboardSceneItem))));
            }
            AppLogger.Info($"CreatePage.GetStoryboardVideoList success. scriptId={ScriptId}, count={StoryboardItems.Count}, items={string.Join("|", StoryboardItems.Select(storyboardSceneItem => $"id={storyboardSceneItem.StoryboardId},index={storyboardSceneItem.Index},status={storyboardSceneItem.Status},cover={storyboardSceneItem.CoverImage}"))}");

            var failedItems = StoryboardItems.Where(storyboardSceneItem => storyboardSceneItem.IsFailed).ToArray();
            if (failedItems.Length > 0)
            {
                AppLogger.Info("CreatePage.GetStoryboardVideoList failed items. scriptId=" + ScriptId + ", items=" + string.Join("|", failedItems.Select(storyboardSceneItem => $"id={storyboardSceneItem.StoryboardId},index={storyboardSceneItem.Index},status={storyboardSceneItem.Status},message={storyboardSceneItem.FailureMessage},relations={BuildRelationAssetLogText(storyboardSceneItem.RelationAssets)}")));
            }
            // Selection and the final-preview properties are refreshed because the clip objects
            // were replaced.
            EnsureSelectedStoryboard();
            OnPropertyChanged(nameof(FinalPreviewVideoUrl));
            OnPropertyChanged(nameof(FinalPreviewCover));
            OnPropertyChanged(nameof(HasFinalPreviewVideo));
            NotifyStoryboardStateChanged();

            // A non-empty list ends the waiting overlay and resets the empty-poll counter. An
            // empty list leaves the overlay as the caller set it.
            if (StoryboardItems.Count > 0)
            {
                storyboardEmptyPollAttempts = 0;
                SetStoryboardWaiting(false);
            }

            // Polling continues while at least one clip reports that it is generating.
            if (StoryboardItems.Any(storyboardSceneItem => storyboardSceneItem.IsGenerating))
            {
                StartStoryboardPolling();
            }
        }

        /// <summary>
        /// Enters merge waiting on step 4 before any network call and clears the previous URL and
        /// failure reason. If the server already reports status 8, no new merge is requested.
        /// </summary>
        private async Task StartFinalVideoMergeAsync()
        {
            SetStoryboardWaiting(false);
            EnterMergeWaitingState();
            FinalVideoFailureReason = string.Empty;
            FinalMergedVideoUrl = string.Empty;
            // A blank name defaults to ScriptId: with ScriptId "abc" the name becomes "abc", and
            // with ScriptId null it becomes "". Only the second case lets the script name be
            // applied further down.
            FinalWorkName = string.IsNullOrWhiteSpace(FinalWorkName) ? ScriptId ?? string.Empty : FinalWorkName;
            var currentStatus = await AiComicDramaApiClient.GetScriptStatusAsync(ScriptId);
            if (currentStatus.Status == 8)
            {
                var completedStatus = string.IsNullOrWhiteSpace(currentStatus.MergedUrl)
                    ? await TryGetScriptDetailOrCurrentStatusAsync(currentStatus)
                    : currentStatus;
                IsMergeWaiting = false;
                FinalVideoStatus = 8;
                FinalMergedVideoUrl = completedStatus.MergedUrl;
                if (string.IsNullOrWhiteSpace(FinalWorkName))
                {
                    FinalWorkName = completedStatus.ScriptName;
                }
                return;
            }

            AppLogger.Info("CreatePage.MergeStoryboardVideo request. scriptId=" + ScriptId);
            await AiComicDramaApiClient.MergeStoryboardVideoAsync(ScriptId);
            AppLogger.Info("CreatePage.MergeStoryboardVideo success. scriptId=" + ScriptId);
            // One immediate poll follows the merge request, so a fast merge finishes without
            // waiting for the timer.
            await PollMergeStatusAsync();
            if (IsMergeWaiting)
            {
                mergePollTimer.Start();
            }
        }

        /// <summary>
        /// Puts the view on step 4 with FinalVideoStatus 7 as the waiting value. The timer starts
        /// only when a ScriptId exists and the timer is not already enabled, so repeated calls do
        /// not restart it.
        /// </summary>
        private void EnterMergeWaitingState()
        {
            SetStoryboardWaiting(false);
            CurrentStep = CreationStep.FinalVideo;
            FinalVideoStatus = 7;
            IsMergeWaiting = true;
            MergeWaitingMessage = "正在合成视频，请稍候...";
            if (!string.IsNullOrWhiteSpace(ScriptId) && !mergePollTimer.IsEnabled)
            {
                mergePollTimer.Start();
            }
        }

        /// <summary>
        /// Checks the status once. Errors are logged and swallowed, so a transient failure leaves
        /// the view waiting and the timer running for the next attempt. Statuses other than 8 and
        /// 12 change nothing.
        /// </summary>
        private async Task PollMergeStatusAsync()
        {
            if (string.IsNullOrWhiteSpace(ScriptId))
            {
                // With no ScriptId there is nothing to poll, so waiting ends.
                mergePollTimer.Stop();
                IsMergeWaiting = false;
                return;
            }

            try
            {
                var status = await AiComicDramaApiClient.GetScriptStatusAsync(ScriptId);
                AppLogger.Info($"CreatePage.GetMergeStatus success. scriptId={ScriptId}, status={status.Status}, mergedUrl={status.MergedUrl}");
                if (status.Status == 8)
                {
                    mergePollTimer.Stop();
                    IsMergeWaiting = false;
                    if (string.IsNullOrWhiteSpace(status.MergedUrl))
                    {
                        status = await TryGetScriptDetailOrCurrentStatusAsync(status);
                    }
                    FinalVideoStatus = 8;
                    FinalMergedVideoUrl = status.MergedUrl;
                    if (string.IsNullOrWhiteSpace(FinalWorkName))
                    {
                        FinalWorkName = status.ScriptName;
                    }
                }
                else if (status.Status == 12)
                {
                    mergePollTimer.Stop();
                    IsMergeWaiting = false;
                    FinalVideoStatus = 12;
                    FinalVideoFailureReason = status.StatusDescription;
                }
            }
            catch (Exception error)
            {
                AppLogger.Error("CreateViewModel.PollMergeStatusAsync failed.", error);
            }
        }

        /// <summary>
        /// Returns the script detail, or the status it was given if the detail call throws, so
        /// callers always get a result to read MergedUrl and ScriptName from.
        /// </summary>
        private async Task<ScriptStatusResult> TryGetScriptDetailOrCurrentStatusAsync(ScriptStatusResult currentStatus)
        {
            try
            {
                return await AiComicDramaApiClient.GetScriptDetailAsync(ScriptId);
            }
            catch (Exception error)
            {
                AppLogger.Error($"CreateViewModel.GetScriptDetail fallback to current status. scriptId={ScriptId}, status={currentStatus.Status}", error);
                return currentStatus;
            }
        }

        /// <summary>
        /// Submits the final video under the entered name, with the subtitle settings when
        /// subtitles are on. A reply saying the export has already started counts as submitted; a
        /// reply saying the merge is not complete shows that subtitles must wait.
        /// </summary>
        private async Task SubmitFinalVideoAsync()
        {
            try
            {
                var result = await AiComicDramaApiClient.SubmitFinalVideoAsync(ScriptId, FinalWorkName.Trim(), SubtitleEnabled, SubtitleEnabled ? BuildSubtitleFontParam() : null);
                AppLogger.Info($"CreatePage.SubmitFinalVideo success. scriptId={result.ScriptId}, name={FinalWorkName}, subtitle={SubtitleEnabled}");
            }
            catch (ApiBusinessException ex) when (IsFinalVideoExportStartedMessage(ex.Message))
            {
                AppLogger.Info($"CreatePage.SubmitFinalVideo treated as submitted. scriptId={ScriptId}, message={ex.Message}");
            }
            catch (ApiBusinessException ex) when (IsFinalVideoNotMergeCompleteMessage(ex.Message))
            {
                ClearBusyStateBeforePrompt();
                MessageBox.Show("视频还在合成中，合成完成后才能添加字幕，请稍后再提交。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await CompleteFinalVideoSubmitAsync();
        }

        /// <summary>
        /// Resets the wizard, clears busy, shows a toast that does not block, then notifies the
        /// callback in Professional mode.
        /// </summary>
        private async Task CompleteFinalVideoSubmitAsync()
        {
            ResetToCreateHome();
            IsBusy = false;
            new ToastWindow("作品生成中，可在作品页查看。", Application.Current.MainWindow, false).Show();
            if (finalVideoSubmittedAsync != null)
            {
                await finalVideoSubmittedAsync(ComicCreationMode.Professional);
            }
        }

        /// <summary>
        /// Ordinal substring test on server text: true for the full export-started phrase, or when
        /// both fragments appear anywhere in the message, in either order.
        /// </summary>
        private static bool IsFinalVideoExportStartedMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) { return false; }
            return message.Contains("已开始导出", StringComparison.Ordinal)
                || (message.Contains("已开始", StringComparison.Ordinal) && message.Contains("导出", StringComparison.Ordinal));
        }

        /// <summary>
        /// Both phrases must be present; one alone returns false.
        /// </summary>
        private static bool IsFinalVideoNotMergeCompleteMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) { return false; }
            return message.Contains("剧本状态不是合并完成", StringComparison.Ordinal)
                && message.Contains("无法添加字幕", StringComparison.Ordinal);
        }

        /// <summary>
        /// Null or whitespace returns false; otherwise an ordinal substring match on the not-found
        /// phrase.
        /// </summary>
        private static bool IsStoryboardNotFoundMessage(string message)
        {
            return !string.IsNullOrWhiteSpace(message)
                && message.Contains("分镜不存在", StringComparison.Ordinal);
        }

        /// <summary>
        /// Modal dialog owned by the main window. Callers treat None as dismissal.
        /// </summary>
        public static ComicCreationMode ShowCreateModeSelection()
        {
            return CreateModeSelectionWindow.ShowDialog(Application.Current.MainWindow);
        }

        private async Task StartAutoComicCreationAsync()
        {
            // Uses the current script text and the current video settings.
            await StartAutoComicCreationAsync(ScriptContent, BuildVideoSettingsOptions());
        }

        private async Task<bool> StartAutoComicCreationAsync(string content, VideoSettingsOptions settings)
        {
            // Rejects empty or whitespace-only content before any busy state is entered.
            if (string.IsNullOrWhiteSpace(content))
            {
                MessageBox.Show("剧本内容不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var script = content.Trim();
            // The limit applies to the trimmed text: 801 characters after trimming are rejected,
            // while surrounding spaces do not count.
            if (script.Length > 800)
            {
                MessageBox.Show("AI 自动模式当前最多支持 800 字剧本。请缩短剧本，或选择专业模式继续一步步制作。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            using var requestCancellation = new CancellationTokenSource();
            try
            {
                activeRequestCancellation = requestCancellation;
                OnPropertyChanged(nameof(HasActiveRequest));
                IsBusy = true;
                BusyMessage = "正在提交 AI 自动制作任务，请稍候...";
                // The wizard is reset first, then the trimmed script and the given settings are
                // applied. The settings are read back so the request carries the values the view
                // model actually holds.
                ResetToCreateHome();
                ScriptContent = script;
                ApplyVideoSettings(settings);
                var selectedSettings = BuildVideoSettingsOptions();
                var apiRatio = MapRatioToApiValue(selectedSettings.Ratio);
                // "1080P" maps to quality 2; any other clarity maps to 1.
                var videoQuality = selectedSettings.Clarity == "1080P" ? 2 : 1;
                AppLogger.Info($"CreatePage.ScriptFlash request. scriptLength={script.Length}, style={selectedSettings.ScriptStyle}, stylePrompt={selectedSettings.ScriptStylePrompt}, ratio={selectedSettings.Ratio}, apiRatio={apiRatio}, clarity={selectedSettings.Clarity}, videoQuality={videoQuality}");
                var result = await AiComicDramaApiClient.SubmitAutoComicCreationAsync(script, selectedSettings.ScriptStyle, selectedSettings.ScriptStylePrompt, apiRatio, videoQuality, cancellationToken: requestCancellation.Token);
                AppLogger.Info($"CreatePage.ScriptFlash success. scriptId={result.ScriptId}, taskId={result.TaskId}, status={result.Status}, workName={result.WorkName}");
                // Resets again after acceptance so the page returns to the empty creation home
                // before the AutoAgent callback runs.
                ResetToCreateHome();
                IsBusy = false;
                if (finalVideoSubmittedAsync != null)
                {
                    await finalVideoSubmittedAsync(ComicCreationMode.AutoAgent);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns false with no dialog; the finally block clears the request
                // state.
                AppLogger.Info("CreateViewModel.StartAutoComicCreationAsync canceled.");
                return false;
            }
            catch (ApiBusinessException error)
            {
                AppLogger.Error($"CreateViewModel.StartAutoComicCreationAsync business error. code={error.Code}", error);
                // A business error whose text reports submission or generation in progress is
                // treated as success and follows the same path as a normal response.
                if (IsAutoCreationSubmittedMessage(error.Message))
                {
                    ResetToCreateHome();
                    IsBusy = false;
                    if (finalVideoSubmittedAsync != null)
                    {
                        await finalVideoSubmittedAsync(ComicCreationMode.AutoAgent);
                    }
                    return true;
                }
                IsBusy = false;
                // A rights error taken by its handler returns false without a second dialog.
                if (await TryHandleRightsErrorAsync(error))
                {
                    return false;
                }
                MessageBox.Show(error.Message, "AI 自动制作提交失败", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            catch (Exception error)
            {
                AppLogger.Error("CreateViewModel.StartAutoComicCreationAsync failed.", error);
                IsBusy = false;
                MessageBox.Show(error.Message, "AI 自动制作提交失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Same ownership rule as in MoveNextAsync: only this call's own token source is
                // cleared.
                if (activeRequestCancellation == requestCancellation)
                {
                    activeRequestCancellation = null;
                    OnPropertyChanged(nameof(HasActiveRequest));
                }

                IsBusy = false;
            }
        }

        /// <summary>
        /// True when either phrase appears in the message, compared ordinally; null or whitespace
        /// gives false.
        /// </summary>
        private static bool IsAutoCreationSubmittedMessage(string message)
        {
            return !string.IsNullOrWhiteSpace(message)
                && (message.Contains("提交成功", StringComparison.Ordinal)
                    || message.Contains("正在生成中", StringComparison.Ordinal));
        }
    }
}
