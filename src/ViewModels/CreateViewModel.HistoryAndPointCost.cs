/*
 * Loads a storyboard scene's earlier video versions and regenerates that scene from one of them.
 * It prices generation work and asks the user to confirm the cost, and converts asset references
 * in prompts between their name form and their id form. It also re-extracts assets, saves drafts
 * and finalizes asset images. IsBusy keeps the async actions from overlapping, and
 * SelectedStoryboard ties history loading and regeneration to the scene chosen at the moment they
 * start. Regeneration turns "@name#" references into "@id#" before calling the API, then reloads
 * the list, refreshes the history and starts polling, in that order.
 */
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel : ViewModelBase
{
    /// <summary>
    /// Fills StoryboardHistoryItems for one storyboard. It raises the HasStoryboardHistoryItems and
    /// ShowStoryboardHistoryEmpty notifications whenever the list is emptied or finished, so the
    /// view can switch between the list and the empty state.
    /// </summary>
    private async Task LoadStoryboardHistoryAsync(string storyboardId)
    {
        // A blank id clears the list and never calls the API.
        if (string.IsNullOrWhiteSpace(storyboardId))
        {
            StoryboardHistoryItems.Clear();
            OnPropertyChanged("HasStoryboardHistoryItems");
            OnPropertyChanged("ShowStoryboardHistoryEmpty");
            return;
        }
        try
        {
            IsLoadingStoryboardHistory = true;
            // The list is emptied before the await so the previous scene's versions are not shown
            // while the new ones load.
            StoryboardHistoryItems.Clear();
            OnPropertyChanged("HasStoryboardHistoryItems");
            OnPropertyChanged("ShowStoryboardHistoryEmpty");
            AppLogger.Info("CreatePage.GetStoryboardHisData request. storyboardId=" + storyboardId);
            IReadOnlyList<StoryboardHistoryVideoItem> historyItems = await AiComicDramaApiClient.GetStoryboardHistoryVideoListAsync(storyboardId);
            // The user may select another storyboard while the request is pending, so a late
            // result for a scene that is no longer selected is dropped. A null selection also
            // fails this check and drops the result; the finally block still resets the loading
            // flag.
            if (SelectedStoryboard?.StoryboardId != storyboardId)
            {
                return;
            }
            StoryboardHistoryItems.Clear();
            // The counter is 1-based and advances for every item, titled or not. With items
            // [titled, untitled], the untitled one is numbered 2, not 1.
            int historyIndex = 1;
            foreach (StoryboardHistoryVideoItem item in historyItems)
            {
                // Builds a new item with the same field values. Only Title can differ from the
                // server item.
                StoryboardHistoryItems.Add(new StoryboardHistoryVideoItem
                {
                    Title = string.IsNullOrWhiteSpace(item.Title) ? $"历史分镜{historyIndex}" : item.Title,
                    CoverImage = item.CoverImage,
                    VideoUrl = item.VideoUrl,
                    AffirmVideo = item.AffirmVideo,
                    OriginalVideo = item.OriginalVideo,
                    Prompt = item.Prompt,
                    ModelName = item.ModelName,
                    BackgroundMusicUrl = item.BackgroundMusicUrl,
                    BackgroundMusicName = item.BackgroundMusicName,
                    BackgroundMusicVolume = item.BackgroundMusicVolume,
                    BackgroundMusicCoordinate = item.BackgroundMusicCoordinate,
                    RelationAssets = item.RelationAssets
                });
                historyIndex++;
            }
            AppLogger.Info($"CreatePage.GetStoryboardHisData success. storyboardId={storyboardId}, count={StoryboardHistoryItems.Count}");
        }
        catch (Exception ex)
        {
            // Failures are only logged. The list stays empty, so the view falls back to the empty
            // state.
            AppLogger.Error("CreateViewModel.LoadStoryboardHistoryAsync failed.", ex);
        }
        finally
        {
            // The finally block also runs after the early return above, so the loading flag and
            // the notifications are reset on every path.
            IsLoadingStoryboardHistory = false;
            OnPropertyChanged("HasStoryboardHistoryItems");
            OnPropertyChanged("ShowStoryboardHistoryEmpty");
        }
    }
    /// <summary>
    /// Regenerates the selected scene's video from a history entry after readiness checks and a
    /// user confirmation. It then records the entry's cover and video as a local media override for
    /// that scene.
    /// </summary>
    private async Task UseStoryboardHistoryAsync(object parameter)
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
        StoryboardHistoryVideoItem historyItem = parameter as StoryboardHistoryVideoItem;
        if (historyItem == null)
        {
            return;
        }
        if (SelectedStoryboard.IsGenerating)
        {
            MessageBox.Show("该分镜正在生成中，请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The history entry's own relation assets are used when it has any; otherwise the assets
        // of the currently selected storyboard are used.
        IReadOnlyList<StoryboardRelationAsset> relationAssets = historyItem.RelationAssets.Count > 0 ? historyItem.RelationAssets : BuildSelectedStoryboardRelationAssets();
        // The || short-circuits, so the confirmation dialog appears only after the assets pass the
        // readiness check.
        if (!EnsureRelationAssetsReady(relationAssets, "重新生成分镜失败", BuildStoryboardContextText(SelectedStoryboard)) || MessageBox.Show("是否使用该历史分镜重新生成？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        try
        {
            IsBusy = true;
            IsStoryboardVideoWaiting = true;
            BusyMessage = "正在使用历史分镜重新生成，请稍候...";
            StoryboardVideoWaitingMessage = "正在使用历史分镜重新生成，请稍候...";
            // The id is captured before any await because SelectedStoryboard can change while
            // requests are pending; every later step uses this captured id.
            string selectedStoryboardId = SelectedStoryboard.StoryboardId;
            string prompt = SelectedStoryboard.Description;
            // The anonymous object's member names become the JSON property names exactly as
            // written, such as affirmVideo.
            JsonElement history = JsonSerializer.SerializeToElement(new
            {
                affirmVideo = historyItem.AffirmVideo,
                originalVideo = historyItem.OriginalVideo,
                coverImage = historyItem.CoverImage,
                modelName = historyItem.ModelName
            });
            // The history entry's prompt takes precedence; the current editor prompt is used only
            // when the entry has none.
            string storyboardPrompt = (string.IsNullOrWhiteSpace(historyItem.Prompt) ? SelectedStoryboardPrompt : historyItem.Prompt);
            // The server receives id-form references, so "@Ann#" becomes "@12#" for an asset with
            // Id 12 and AssetName Ann.
            storyboardPrompt = RestoreStoryboardAssetReferences(storyboardPrompt, relationAssets);
            AppLogger.Info($"CreatePage.UseStoryboardHistory request. scriptId={ScriptId}, storyboardId={selectedStoryboardId}, historyVideo={historyItem.VideoUrl}, relationAssets={relationAssets.Count}");
            await AiComicDramaApiClient.RegenerateStoryboardVideoAsync(selectedStoryboardId, storyboardPrompt, prompt, relationAssets, history, historyItem.BackgroundMusicUrl, historyItem.BackgroundMusicName, historyItem.BackgroundMusicVolume, historyItem.BackgroundMusicCoordinate);
            AppLogger.Info("CreatePage.UseStoryboardHistory success. scriptId=" + ScriptId + ", storyboardId=" + selectedStoryboardId);
            if (!string.IsNullOrWhiteSpace(selectedStoryboardId))
            {
                // The override is keyed by storyboard id, so regenerating the same scene again
                // replaces the earlier override.
                storyboardHistoryMediaOverrides[selectedStoryboardId] = new StoryboardHistoryMediaOverride(historyItem.CoverImage, historyItem.VideoUrl);
            }
            // The list is reloaded before the history refresh is marked and run, then polling
            // starts to track the new generation.
            await LoadStoryboardListAsync();
            MarkStoryboardHistoryRefreshPending(selectedStoryboardId);
            await RefreshSelectedStoryboardHistoryIfPendingAsync();
            StartStoryboardPolling();
        }
        catch (ApiBusinessException ex)
        {
            AppLogger.Error("CreateViewModel.UseStoryboardHistoryAsync business error. code=" + ex.Code, ex);
            // Sensitive-content handling is tried first, then rights handling; a generic message
            // appears only when neither takes the error.
            if (TryHandleSensitiveContentError(ex, "重新生成分镜失败"))
            {
                return;
            }
            if (await TryHandleRightsErrorAsync(ex))
            {
                return;
            }
            MessageBox.Show(ex.Message, "重新生成分镜失败", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.UseStoryboardHistoryAsync failed.", ex);
            MessageBox.Show(ex.Message, "重新生成分镜失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the two flags are reset; BusyMessage and StoryboardVideoWaitingMessage keep
            // their last text.
            IsBusy = false;
            IsStoryboardVideoWaiting = false;
        }
    }
    /// <summary>
    /// Returns the character count used to price re-splitting into storyboards. The trimmed script
    /// length is used when it is positive; otherwise the storyboard text is counted.
    /// </summary>
    private int GetStoryboardPointWordCount()
    {
        int contentLength = ScriptContent.Trim().Length;
        if (contentLength > 0)
        {
            return contentLength;
        }
        // For each item, Prompt and Description are joined, trimmed and counted, and empty results
        // are dropped. Items "ab" plus "c " and "" plus "" give 3 + 0 = 3.
        int storyboardTextLength = StoryboardItems.Select(item => (item.Prompt + item.Description).Trim()).Where(text => !string.IsNullOrWhiteSpace(text)).Sum(text => text.Length);
        if (storyboardTextLength > 0)
        {
            AppLogger.Info($"CreatePage.RegenerateStoryboard point word count fallback. scriptId={ScriptId}, storyboardTextLength={storyboardTextLength}, storyboardCount={StoryboardItems.Count}");
        }
        return storyboardTextLength;
    }
    /// <summary>
    /// Asks the server for the point cost of a job and returns true only when that cost is positive
    /// and the user clicks OK. Every error path shows a message and returns false.
    /// </summary>
    private async Task<bool> ConfirmPointCostAsync(int type, int size, string message, IEnumerable<StoryboardSceneItem> storyboardVideoItems = null, int refImageCount = 0)
    {
        try
        {
            // Only type 3 uses a duration: the larger of size and the summed DurationSeconds. With
            // size 5 and items lasting 4 and 6 seconds, it is max(5, 10) = 10; with no items it is
            // just size.
            int videoDurationCount = type == 3 ? Math.Max(size, (storyboardVideoItems ?? Array.Empty<StoryboardSceneItem>()).Select(item => item.DurationSeconds).DefaultIfEmpty(0).Sum()) : 0;
            AppLogger.Info($"CreatePage.ConfirmPointCost request. type={type}, size={size}, videoDurationCount={videoDurationCount}, scriptId={ScriptId}");
            // Each type fills a different argument slot: type 1 sends size first, type 2 sends
            // size second or the reference image count third, and type 3 sends the duration fifth
            // along with ScriptId. An unknown type yields 0.
            int cost = type switch
            {
                1 => await AiComicDramaApiClient.CalculatePointsAsync(size, 0, 0, 0, 0, ""),
                2 => refImageCount <= 0 ? await AiComicDramaApiClient.CalculatePointsAsync(0, size, 0, 0, 0, "") : await AiComicDramaApiClient.CalculatePointsAsync(0, 0, refImageCount, 0, 0, ""),
                3 => await AiComicDramaApiClient.CalculatePointsAsync(0, 0, 0, 0, videoDurationCount, ScriptId),
                _ => 0,
            };
            AppLogger.Info($"CreatePage.ConfirmPointCost response. type={type}, size={size}, refImageCount={refImageCount}, videoDurationCount={videoDurationCount}, scriptId={ScriptId}, points={cost}");
            // A zero or negative cost, which includes every unknown type, is treated as missing
            // pricing and cancels the action.
            if (cost <= 0)
            {
                AppLogger.Info($"CreatePage.ConfirmPointCost returned non-positive points. type={type}, size={size}, videoDurationCount={videoDurationCount}, scriptId={ScriptId}, points={cost}");
                MessageBox.Show("未获取到有效的积分消耗信息。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // The caller's text is replaced by a default for its type when it is blank or contains
            // a marker character.
            string confirmMessage = NormalizePointCostConfirmMessage(type, size, message, storyboardVideoItems);
            return MessageBox.Show($"{confirmMessage}预计消耗 {cost} 积分，是否继续？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }
        catch (ApiBusinessException ex)
        {
            AppLogger.Error($"CreateViewModel.ConfirmPointCostAsync business error. type={type}, size={size}, scriptId={ScriptId}, code={ex.Code}", ex);
            // This order of handlers matches UseStoryboardHistoryAsync, but here every branch also
            // returns false so the calling action does not proceed.
            if (TryHandleSensitiveContentError(ex, "提示"))
            {
                return false;
            }
            if (await TryHandleRightsErrorAsync(ex))
            {
                return false;
            }
            MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"CreateViewModel.ConfirmPointCostAsync failed. type={type}, size={size}, scriptId={ScriptId}", ex);
            MessageBox.Show("积分消耗确认失败。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }

    /// <summary>
    /// Returns the caller's message when it is usable. Otherwise it builds a default question from type
    /// and size, and type 2 batch text includes the count and CurrentAssetTitle.
    /// </summary>
    private string NormalizePointCostConfirmMessage(int type, int size, string message, IEnumerable<StoryboardSceneItem> storyboardVideoItems)
    {
        if (!string.IsNullOrWhiteSpace(message) && !ContainsMojibakeMarker(message))
        {
            return message;
        }
        string confirmMessage;
        switch (type)
        {
            case 1:
                confirmMessage = "是否重新分镜？";
                break;
            case 2:
                confirmMessage = size > 1 ? $"是否批量生成{size}个{CurrentAssetTitle}图片？" : "是否开始AI生图？";
                break;
            case 3:
                // Skip(1).Any() is true when there are at least two items, without counting the
                // whole sequence. So two scenes of size 1 still get the batch wording.
                confirmMessage = size > 1 || (storyboardVideoItems != null && storyboardVideoItems.Skip(1).Any()) ? "是否批量生成分镜视频？" : "是否生成当前分镜视频？";
                break;
            default:
                confirmMessage = "是否继续？";
                break;
        }
        return confirmMessage;
    }

    /// <summary>
    /// True when any character of value has a code that appears in markers. Each character is
    /// compared against the whole array.
    /// </summary>
    private static bool ContainsMojibakeMarker(string value)
    {
        int[] markers = new int[]
        {
            65533, 38330, 38329, 38328, 38337, 28654, 23075, 37928, 37922, 32497,
            37833, 37415, 38171, 37510, 28003, 32459, 29831, 37733, 29785, 38316,
            22959, 28729, 23114, 23143, 24936, 38095, 20634, 27942, 23104, 31241,
            38322, 21211, 21345, 37385, 24896, 36495, 38315, 20349, 38175
        };
        return value.Any(c => markers.Contains(c));
    }
    private void AppendStoryboardAssetReference(string assetName)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            return;
        }
        string reference = "@" + assetName + "#";
        if (!SelectedStoryboardPrompt.Contains(reference, StringComparison.OrdinalIgnoreCase))
        {
            SelectedStoryboardPrompt = string.IsNullOrWhiteSpace(SelectedStoryboardPrompt) ? reference : SelectedStoryboardPrompt.TrimEnd() + " " + reference;
        }
    }
    private int? InsertStoryboardAssetReferenceAtCaret(string assetName, int caretIndex)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            return null;
        }
        string reference = "@" + assetName + "#";
        string prompt = SelectedStoryboardPrompt ?? string.Empty;
        // The index is clamped to the prompt, so a caret at 0 or past the end stays in range; past
        // the end, the reference is appended.
        int removeStart = Math.Clamp(caretIndex - 1, 0, prompt.Length);
        // When the character just before the caret is the '@' the user typed, it is replaced.
        // Prompt "ab@" with caret 3 becomes "ab@Ann#", and 5 is returned.
        int removeLength = removeStart < prompt.Length && prompt[removeStart] == '@' ? 1 : 0;
        SelectedStoryboardPrompt = prompt.Remove(removeStart, removeLength).Insert(removeStart, reference);
        return reference.Length;
    }

    private static string StripStoryboardAssetReferences(string prompt, IReadOnlyList<StoryboardRelationAsset> relationAssets)
    {
        string normalizedPrompt = prompt;
        foreach (StoryboardRelationAsset asset in relationAssets.Where(item => item.Id > 0 && !string.IsNullOrWhiteSpace(item.AssetName)).OrderByDescending(item => item.Id.ToString().Length))
        {
            normalizedPrompt = normalizedPrompt.Replace($"@{asset.Id}#", "@" + asset.AssetName + "#", StringComparison.OrdinalIgnoreCase);
        }
        return normalizedPrompt;
    }

    private static string RestoreStoryboardAssetReferences(string prompt, IReadOnlyList<StoryboardRelationAsset> relationAssets)
    {
        string normalizedPrompt = prompt;
        foreach (StoryboardRelationAsset asset in relationAssets.Where(item => item.Id > 0 && !string.IsNullOrWhiteSpace(item.AssetName)).OrderByDescending(item => item.AssetName.Length))
        {
            normalizedPrompt = normalizedPrompt.Replace("@" + asset.AssetName + "#", $"@{asset.Id}#", StringComparison.OrdinalIgnoreCase);
        }
        return normalizedPrompt;
    }
    /// <summary>
    /// Keeps the selection pointing at an item in the current StoryboardItems, for example after it is
    /// reloaded. It matches by id first, then by a positive Index, and otherwise falls back to the
    /// first item, or null when the list is empty.
    /// </summary>
    private void EnsureSelectedStoryboard()
    {
        string selectedStoryboardId = SelectedStoryboard?.StoryboardId ?? string.Empty;
        int selectedStoryboardIndex = SelectedStoryboard?.Index ?? 0;
        // An empty id makes the predicate false for every item, so the search moves on to the
        // Index match.
        StoryboardSceneItem selected = StoryboardItems.FirstOrDefault(item => !string.IsNullOrWhiteSpace(selectedStoryboardId) && string.Equals(item.StoryboardId, selectedStoryboardId, StringComparison.Ordinal));
        if (selected == null)
        {
            selected = StoryboardItems.FirstOrDefault(item => selectedStoryboardIndex > 0 && item.Index == selectedStoryboardIndex);
        }
        if (selected != null)
        {
            SelectedStoryboard = selected;
        }
        else
        {
            SelectedStoryboard = StoryboardItems.FirstOrDefault();
        }
    }

    /// <summary>
    /// Raises notifications for the summary and preview properties and asks both preview commands
    /// to re-check CanExecute. Call it after StoryboardItems or their states change.
    /// </summary>
    private void NotifyStoryboardStateChanged()
    {
        OnPropertyChanged("StoryboardSummary");
        OnPropertyChanged("HasStoryboardItems");
        OnPropertyChanged("HasStoryboardGenerating");
        OnPropertyChanged("HasUnfinishedStoryboard");
        OpenSelectedStoryboardVideoCommand.RaiseCanExecuteChanged();
        OnPropertyChanged("FinalPreviewVideoUrl");
        OnPropertyChanged("FinalPreviewCover");
        OnPropertyChanged("HasFinalPreviewVideo");
        OpenFinalPreviewVideoCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-extracts the assets of the current tab and merges them into the local lists. It does
    /// nothing while busy or when there is no ScriptId.
    /// </summary>
    private async Task HandlePrimaryActionAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(ScriptId))
        {
            return;
        }
        try
        {
            IsBusy = true;
            BusyMessage = "正在重新提取素材，请稍候...";
            AppLogger.Info($"CreatePage.ReExtractAssets request. scriptId={ScriptId}, assetTab={CurrentAssetTab}");
            ComicAssetBundle bundle = await AiComicDramaApiClient.ReExtractAssetsAsync(ScriptId, CurrentAssetTab);
            MergeAssets(CurrentAssetTab, bundle);
            AppLogger.Info($"CreatePage.ReExtractAssets success. scriptId={ScriptId}, assetTab={CurrentAssetTab}, characterCount={bundle.Characters.Count}, sceneCount={bundle.Scenes.Count}, propCount={bundle.Props.Count}");
        }
        catch (ApiBusinessException ex)
        {
            AppLogger.Error("CreateViewModel.HandlePrimaryActionAsync business error. code=" + ex.Code, ex);
            // Unlike the storyboard actions, only rights errors get special handling here; other
            // business errors show their message.
            if (await TryHandleRightsErrorAsync(ex))
            {
                return;
            }
            MessageBox.Show(ex.Message, "重新提取失败", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.HandlePrimaryActionAsync failed.", ex);
            MessageBox.Show(ex.Message, "重新提取失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Finalizes every asset on the current tab that has a positive id and an image but is not
    /// ready yet. Returns false when there is nothing to do, and true otherwise, even if every item
    /// failed.
    /// </summary>
    private async Task<bool> FinalizeCurrentAssetsAsync()
    {
        CreateAssetItem[] items = (from createAssetItem in CurrentAssetItems
            where !IsAssetReady(createAssetItem) && createAssetItem.Id > 0 && !string.IsNullOrWhiteSpace(createAssetItem.ImageUrl)
            select createAssetItem).ToArray();
        if (items.Length == 0)
        {
            return false;
        }
        BusyMessage = "正在整理" + CurrentAssetTitle + "素材，请稍候...";
        AppLogger.Info($"CreatePage.FinalizeAssets start. assetTab={CurrentAssetTab}, count={items.Length}, assets={string.Join("|", items.Select(createAssetItem => $"id={createAssetItem.Id},name={createAssetItem.Name},status={createAssetItem.Status},imageUrl={createAssetItem.ImageUrl}"))}");
        // Items are processed one at a time, and a failure is only logged, so the remaining items
        // still run.
        foreach (CreateAssetItem item in items)
        {
            try
            {
                await FinalizeAssetImageAsync(item, "nextStep");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"CreateViewModel.FinalizeCurrentAssetsAsync failed. assetId={item.Id}, name={item.Name}", ex);
            }
        }
        return true;
    }
    /// <summary>
    /// Saves each draft that already has an image, either unsaved (Id 0 or less) or marked IsDraft.
    /// Returns true only when all of them save, and true at once when there are none.
    /// </summary>
    private async Task<bool> SaveReadyDraftAssetsBeforeMoveNextAsync()
    {
        CreateAssetItem[] draftReadyItems = CurrentAssetItems.Where(item => (item.Id <= 0 || item.IsDraft) && !string.IsNullOrWhiteSpace(item.ImageUrl)).ToArray();
        if (draftReadyItems.Length == 0)
        {
            return true;
        }
        CreateAssetItem originalSelectedAsset = SelectedAsset;
        foreach (CreateAssetItem item in draftReadyItems)
        {
            // SaveSelectedAssetAsync works on the selected asset, so each draft is selected before
            // it is saved. After the first failure, that draft stays selected and the loop stops.
            SelectAsset(item);
            try
            {
                if (!await SaveSelectedAssetAsync(showMessage: false))
                {
                    MessageBox.Show("请先保存当前" + CurrentAssetTitle + "，保存成功后再进入下一步。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            catch (ApiBusinessException ex)
            {
                AppLogger.Error("CreateViewModel.SaveReadyDraftAssetsBeforeMoveNextAsync business error. code=" + ex.Code, ex);
                if (await TryHandleRightsErrorAsync(ex))
                {
                    return false;
                }
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateViewModel.SaveReadyDraftAssetsBeforeMoveNextAsync failed.", ex);
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        // The earlier selection is restored only if that item is still in the current list;
        // otherwise the last saved draft stays selected.
        if (originalSelectedAsset != null && CurrentAssetItems.Contains(originalSelectedAsset))
        {
            SelectAsset(originalSelectedAsset);
        }
        return true;
    }

    /// <summary>
    /// Uploads an asset's image so the server can finalize it, then applies the server's result. Assets
    /// without a positive id or an image are skipped; source appears only in the logs.
    /// </summary>
    private async Task FinalizeAssetImageAsync(CreateAssetItem item, string source)
    {
        if (item.Id > 0 && !string.IsNullOrWhiteSpace(item.ImageUrl))
        {
            AppLogger.Info($"CreatePage.FinalizeAsset request. source={source}, assetId={item.Id}, name={item.Name}, status={item.Status}, imageUrl={item.ImageUrl}");
            CreateAssetItem serverItem = await AiComicDramaApiClient.UploadAssetImageAsync(item.Id, item.ImageUrl);
            ApplyServerImageFinalize(item, serverItem);
            // This check reads item after the server result has been applied. Ready is set locally
            // only when the asset still is not ready, still has an image, and shows no generation
            // error from the server.
            if (!IsAssetReady(item) && !string.IsNullOrWhiteSpace(item.ImageUrl) && !HasAssetImageGenerationServerError(item))
            {
                item.Status = "Ready";
            }
            AppLogger.Info($"CreatePage.FinalizeAsset completed. source={source}, assetId={item.Id}, name={item.Name}, status={item.Status}, imageUrl={item.ImageUrl}");
        }
    }
}
