/*
 * Runs the asset panel's actions on the current tab's list: batch image generation, adding a
 * manual draft, opening, deleting and saving an asset, plus the text sync, store refresh and
 * delayed busy overlay used around single-image drawing. The batch, delete and save actions check
 * IsBusy first, then set IsBusy and BusyMessage, and reset IsBusy in finally. Before the server
 * draws or stores an asset, the edited name, alias and normalized description are sent with
 * UpdateAssetAsync, and the selected asset's text snapshot is updated to match. When no script id
 * exists yet, saving first extracts assets from the script text to get one, then puts the user's
 * in-progress edits back onto the matching refreshed asset. API business errors go to the rights
 * handlers first, and when one reports the error handled, the action returns without its own
 * message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels
{
    public sealed partial class CreateViewModel : ViewModelBase
    {
        /// <summary>
        /// Generates images one request at a time for every asset on the current tab that still
        /// needs one, after a point-cost confirmation. Hand-added items needing setup block the
        /// whole batch. Each success is finalized and keeps its new status. An item that returns no
        /// image URL is marked Failed and listed at the end. An exception stops the loop and rolls
        /// back the statuses of items not yet finished.
        /// </summary>
        private async Task HandleSecondaryActionAsync()
        {
            // A click is ignored while another operation holds the busy flag, so two batches
            // cannot overlap.
            if (IsBusy)
            {
                return;
            }

            var manualPendingItems = CurrentAssetItems.Where(NeedsManualAssetImageSetup).ToArray();

            // Only the first such manual item is selected and named in the prompt, even if several
            // are pending.
            if (manualPendingItems.Length > 0)
            {
                CreateAssetItem item = manualPendingItems[0];
                SelectAsset(item);
                MessageBox.Show("请先为手动添加的" + CurrentAssetTitle + "“" + GetAssetDisplayName(item) + "”生成" + GetAssetImageNoun() + "，再使用批量生图。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CreateAssetItem[] pendingItems = CurrentAssetItems.Where(NeedsAssetImageGeneration).ToArray();
            if (pendingItems.Length == 0)
            {
                MessageBox.Show("所有" + CurrentAssetTitle + "都已有图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Declining returns here before any state changes. The item count is passed to
            // ConfirmPointCostAsync together with the fixed first argument.
            if (!await ConfirmPointCostAsync(2, pendingItems.Length, "是否批量生成" + pendingItems.Length + "个" + CurrentAssetTitle + "图片？"))
            {
                return;
            }

            // Created before the try so every catch can pass it to RestoreAssetStatuses, even when
            // the failure comes before the snapshot below is filled.
            Dictionary<CreateAssetItem, string> previousStatuses = new Dictionary<CreateAssetItem, string>();
            // Keep a snapshot of the whole batch, then only remove successful assets as they complete.
            List<CreateAssetItem> failedItems = new List<CreateAssetItem>();
            // Holds the item whose request is in flight, so the business-error handler can log and
            // name it. It stays null if the failure comes before the loop starts.
            CreateAssetItem currentBatchItem = null;
            try
            {
                IsBusy = true;
                isBatchGeneratingAssetImages = true;
                // isBatchGeneratingAssetImages is a plain field, so bindings to
                // IsImageGenerationBusy need this explicit change notification to update.
                OnPropertyChanged(nameof(IsImageGenerationBusy));
                BusyMessage = "正在批量生成图片，请稍候...";
                // Maps each pending item to its status before the Generating marks overwrite it.
                // Entries are removed as items succeed, so at any moment the map holds only items
                // whose old status may need restoring.
                previousStatuses = pendingItems.ToDictionary(item => item, item => item.Status);
                AppLogger.Info("CreatePage.DrawAssetImage batch start. assetTab=" + CurrentAssetTab + ", pendingCount=" + pendingItems.Length);

                // All items are marked Generating up front, so the whole batch shows as in
                // progress while the requests run one after another.
                foreach (CreateAssetItem item in pendingItems)
                {
                    item.Status = "Generating";
                }

                foreach (CreateAssetItem item in pendingItems)
                {
                    currentBatchItem = item;
                    AppLogger.Info("CreatePage.DrawAssetImage request. assetId=" + item.Id + ", alias=" + item.Alias + ", status=" + item.Status);
                    // The current text is pushed before each draw so the image is generated from
                    // it. The helper skips drafts and items without a server id.
                    await SyncAssetTextForGenerationAsync(item, CurrentAssetTab);
                    // Each request is awaited before the next starts. With three items, the third
                    // is requested only after the first two have returned and been handled.
                    CreateAssetItem updatedAsset = await AiComicDramaApiClient.DrawAssetImageAsync(item.Id);
                    ApplyServerAsset(item, updatedAsset);
                    // The editor fields show the selected asset, so they are refreshed only when
                    // the server has just updated that one.
                    if (item == SelectedAsset)
                    {
                        RefreshSelectedAssetBindings();
                    }

                    // A response without an image URL marks this item as failed but does not stop
                    // the batch.
                    if (string.IsNullOrWhiteSpace(item.ImageUrl))
                    {
                        item.Status = "Failed";
                        failedItems.Add(item);
                        AppLogger.Info("CreatePage.DrawAssetImage item failed. assetId=" + item.Id + ", status=" + item.Status + ", code=" + item.ServerCode + ", message=" + item.ServerMessage + ", imageUrl=" + item.ImageUrl + ", alias=" + item.Alias);
                    }
                    else
                    {
                        // Finalizing happens before the item leaves the restore map, so if
                        // finalizing throws, this item's earlier status is restored too.
                        await FinalizeAssetImageAsync(item, "batchDrawAssetImage");
                        previousStatuses.Remove(item);
                        AppLogger.Info("CreatePage.DrawAssetImage success. assetId=" + item.Id + ", status=" + item.Status + ", imageUrl=" + item.ImageUrl + ", alias=" + item.Alias);
                    }
                }

                EnsureSelectedAsset();
                AppLogger.Info("CreatePage.DrawAssetImage batch completed. assetTab=" + CurrentAssetTab + ", pendingCount=" + pendingItems.Length);

                // Failures are reported only after every item has been tried. With 5 pending and 2
                // failing, the 3 successes stay finalized and only the 2 failures reach this
                // point.
                if (failedItems.Count > 0)
                {
                    // If the rights handler takes over, the failed items get their earlier
                    // statuses back with the flag set to true, and no failure list is shown. The
                    // failed items are the only entries left in the map.
                    if (await TryHandleAssetImageFailureRightsAsync(failedItems))
                    {
                        RestoreAssetStatuses(previousStatuses, true);
                        EnsureSelectedAsset();
                        return;
                    }

                    // Each failed asset goes on its own line, as its display name followed by its
                    // id.
                    string failedNames = string.Join(Environment.NewLine, failedItems.Select(createAssetItem => GetAssetDisplayName(createAssetItem) + "（ID：" + createAssetItem.Id + "）"));
                    MessageBox.Show("批量生图失败，共有" + failedItems.Count + "项返回失败：" + Environment.NewLine + failedNames + Environment.NewLine + "接口：13203 drawAssetImg", "批量生成失败", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (TaskCanceledException ex)
            {
                // A timeout arrives as TaskCanceledException. Statuses of unfinished items are
                // reverted, while items already finalized keep their new state.
                RestoreAssetStatuses(previousStatuses, false);
                AppLogger.Error("CreateViewModel.HandleSecondaryActionAsync timed out.", ex);
                MessageBox.Show("批量生图超时，请稍后重试。", "批量生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (ApiBusinessException ex)
            {
                // Statuses are rolled back before the rights check, so they are restored even when
                // that handler takes over and the method returns.
                RestoreAssetStatuses(previousStatuses, false);
                // Asset id 0 and an empty name are logged when the error came before any item was
                // requested.
                AppLogger.Error("CreateViewModel.HandleSecondaryActionAsync business error. code=" + ex.Code + ", c=13203, cmd=drawAssetImg, assetId=" + (currentBatchItem == null ? 0 : currentBatchItem.Id) + ", assetName=" + (currentBatchItem == null ? string.Empty : currentBatchItem.Name) + ", assetTab=" + CurrentAssetTab, ex);
                if (await TryHandleRightsErrorAsync(ex))
                {
                    return;
                }
                string errorExtraInfo = currentBatchItem == null ? string.Empty : Environment.NewLine + "失败素材：" + GetAssetDisplayName(currentBatchItem) + "，ID：" + currentBatchItem.Id + Environment.NewLine + "接口：13203 drawAssetImg";
                MessageBox.Show(ex.Message + errorExtraInfo, "批量生成失败", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RestoreAssetStatuses(previousStatuses, false);
                AppLogger.Error("CreateViewModel.HandleSecondaryActionAsync failed.", ex);
                MessageBox.Show(ex.Message, "批量生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the returns after the rights handlers, so neither
                // the busy flag nor the batch flag stays set.
                isBatchGeneratingAssetImages = false;
                OnPropertyChanged(nameof(IsImageGenerationBusy));
                IsBusy = false;
            }
        }

        /// <summary>
        /// Sends an item's name, alias and normalized description to the server ahead of a draw.
        /// Items with no server id, or still marked as drafts, return at once because they have no
        /// server record to update.
        /// </summary>
        private async Task SyncAssetTextForGenerationAsync(CreateAssetItem item, int assetType)
        {
            if (item.Id <= 0 || item.IsDraft)
            {
                return;
            }

            string description = NormalizeAssetDescriptionForSave(item.Description, assetType);
            // The alias is sent only for asset type 1. Every other type sends an empty alias.
            string alias = assetType == 1 ? item.Alias : string.Empty;
            AppLogger.Info("CreatePage.DrawAssetImage sync asset text. assetId=" + item.Id + ", assetTab=" + assetType + ", name=" + item.Name + ", promptLength=" + description.Length);
            await AiComicDramaApiClient.UpdateAssetAsync(item.Id, item.Name, alias, description);
            // The normalized text is written back only after the update succeeds. If
            // UpdateAssetAsync throws, the item keeps its old description and the exception
            // reaches the caller.
            item.Description = description;
            if (item == SelectedAsset)
            {
                // For the selected asset, the editor field and the text snapshot are updated as
                // well, keeping them in step with the server copy.
                AssetDescription = description;
                CaptureSelectedAssetTextSnapshot();
            }
        }

        /// <summary>
        /// Appends a new hand-added draft to the current tab, numbered by GetNextManualAssetIndex
        /// over the existing items, and selects it. Nothing is sent to the server here. Because
        /// IsDraft is set, the first save goes through AddAssetAsync.
        /// </summary>
        private void HandleTertiaryAction()
        {
            // The collection is read once, so the index is computed from the same list the item is
            // added to.
            ObservableCollection<CreateAssetItem> items = CurrentAssetItems;
            CreateAssetItem item = CreateManualAsset(CurrentAssetTab, GetNextManualAssetIndex(CurrentAssetTab, items));
            item.IsDraft = true;
            item.IsUserAdded = true;
            items.Add(item);
            SelectAsset(item);
            OnAssetCollectionChanged();
        }

        /// <summary>
        /// Command handler. A parameter that is not a CreateAssetItem is ignored.
        /// </summary>
        private void OpenAsset(object parameter)
        {
            CreateAssetItem item = parameter as CreateAssetItem;
            if (item != null)
            {
                SelectAsset(item);
            }
        }

        /// <summary>
        /// Deletes an asset that has no image and is not generating, after the user confirms.
        /// Assets with a server id are deleted on the server first. Local-only ones, with an id of
        /// 0 or below, are only removed from the list.
        /// </summary>
        private async Task DeleteAssetAsync(object parameter)
        {
            CreateAssetItem item = parameter as CreateAssetItem;
            if (item == null || !CurrentAssetItems.Contains(item))
            {
                return;
            }

            // Checks run in this order: ready assets or assets with an image are always refused,
            // then generating ones, and only then the busy flag. This way the first two refusals
            // still show their message while another operation runs.
            if (IsAssetReady(item) || !string.IsNullOrWhiteSpace(item.ImageUrl))
            {
                MessageBox.Show("已生成的" + CurrentAssetTitle + "不能删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (IsAssetGenerating(item))
            {
                MessageBox.Show(CurrentAssetTitle + "正在生成中，暂时不能删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (IsBusy)
            {
                return;
            }

            if (MessageBox.Show("确定要删除这个" + CurrentAssetTitle + "吗？", "确认删除", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "正在删除，请稍候...";
                if (item.Id > 0)
                {
                    AppLogger.Info("CreatePage.DeleteAsset request. assetId=" + item.Id + ", assetTab=" + CurrentAssetTab + ", name=" + item.Name + ", status=" + item.Status);
                    await AiComicDramaApiClient.DeleteAssetAsync(item.Id);
                    AppLogger.Info("CreatePage.DeleteAsset success. assetId=" + item.Id + ", assetTab=" + CurrentAssetTab);
                }

                // The item is removed from the list only after any server delete succeeds.
                // SelectedAsset is cleared before EnsureSelectedAsset runs, so the selection never
                // points at an item that is no longer listed.
                bool wasSelected = item == SelectedAsset;
                CurrentAssetItems.Remove(item);
                if (wasSelected)
                {
                    SelectedAsset = null;
                }
                EnsureSelectedAsset();
                OnAssetCollectionChanged();
                // MessageBox.Show blocks until it is dismissed, and the finally block has not run
                // yet, so the busy state is cleared before each dialog in this method.
                ClearBusyStateBeforePrompt();
                MessageBox.Show("删除成功。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (ApiBusinessException ex)
            {
                AppLogger.Error("CreateViewModel.DeleteAssetAsync business error. code=" + ex.Code, ex);
                if (await TryHandleRightsErrorAsync(ex))
                {
                    return;
                }
                ClearBusyStateBeforePrompt();
                MessageBox.Show(ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateViewModel.DeleteAssetAsync failed.", ex);
                ClearBusyStateBeforePrompt();
                MessageBox.Show(ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                isBatchGeneratingAssetImages = false;
                OnPropertyChanged(nameof(IsImageGenerationBusy));
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves the selected asset from the editor fields. It creates the asset on the server when
        /// it has no id or is a draft; otherwise it finalizes any pending image and updates the
        /// text. Returns true only after a server save. Validation failures, a missing script id
        /// and handled errors return false. With showMessage false, the image-check, local-only and
        /// success dialogs are suppressed and API business errors are rethrown, while other
        /// exceptions are still shown and swallowed.
        /// </summary>
        private async Task<bool> SaveSelectedAssetAsync(bool showMessage = true, bool requireImage = true)
        {
            if (IsBusy || SelectedAsset == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(AssetName))
            {
                MessageBox.Show("请输入" + AssetNameLabel + "名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (!CanSaveSelectedAsset(showMessage, requireImage))
            {
                return false;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "正在保存，请稍候...";
                // Without a script id nothing can be stored on the server, so one is fetched by
                // extracting assets from the script text. That call can replace the lists and
                // select a restored item, so SelectedAsset below may be a different object than on
                // entry.
                if (string.IsNullOrWhiteSpace(ScriptId) && !await EnsureServerScriptContextAsync())
                {
                    // When no id can be obtained, the draft mark is dropped and a snapshot is
                    // taken, so the edit is kept locally. The method still returns false.
                    SelectedAsset.IsDraft = false;
                    CaptureSelectedAssetSnapshot();
                    if (showMessage)
                    {
                        // IsBusy is cleared before the dialog because the finally block runs only
                        // after MessageBox.Show returns.
                        IsBusy = false;
                        MessageBox.Show("当前仅保存到本地，因为剧本ID为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return false;
                }

                // Creation path. The item's current image URL is sent with the new asset, and
                // ApplyServerAsset copies the returned record onto the same item, whose Id is
                // logged afterwards.
                if (SelectedAsset.Id <= 0 || SelectedAsset.IsDraft)
                {
                    string description = NormalizeAssetDescriptionForSave(AssetDescription, CurrentAssetTab);
                    AppLogger.Info("CreatePage.AddAsset request. scriptId=" + ScriptId + ", assetTab=" + CurrentAssetTab + ", name=" + AssetName);
                    CreateAssetItem createdAsset = await AiComicDramaApiClient.AddAssetAsync(ScriptId, CurrentAssetTab, AssetName, CurrentAssetTab == 1 ? AssetAlias : string.Empty, description, SelectedAsset.ImageUrl);
                    ApplyServerAsset(SelectedAsset, createdAsset);
                    AssetDescription = description;
                    SelectedAsset.IsDraft = false;
                    CaptureSelectedAssetSnapshot();
                    AppLogger.Info("CreatePage.AddAsset success. assetId=" + SelectedAsset.Id + ", assetTab=" + CurrentAssetTab + ", status=" + SelectedAsset.Status);
                }
                else
                {
                    // Existing-asset path. A pending image is finalized before the text update, so
                    // a failure there ends the save before any text is sent.
                    if (NeedsAssetImageFinalize(SelectedAsset))
                    {
                        AppLogger.Info("CreatePage.SaveAsset finalize image request. assetId=" + SelectedAsset.Id + ", assetTab=" + CurrentAssetTab + ", imageUrl=" + SelectedAsset.ImageUrl);
                        CreateAssetItem finalizedAsset = await AiComicDramaApiClient.UploadAssetImageAsync(SelectedAsset.Id, SelectedAsset.ImageUrl);
                        ApplyServerImageFinalize(SelectedAsset, finalizedAsset);
                        AppLogger.Info("CreatePage.SaveAsset finalize image completed. assetId=" + SelectedAsset.Id + ", assetTab=" + CurrentAssetTab + ", status=" + SelectedAsset.Status + ", imageUrl=" + SelectedAsset.ImageUrl);
                    }
                    AppLogger.Info("CreatePage.UpdateAsset request. assetId=" + SelectedAsset.Id + ", assetTab=" + CurrentAssetTab + ", name=" + AssetName);
                    // The description is normalized per tab and the alias is sent only for tab 1,
                    // the same rules the generation sync uses.
                    string description = NormalizeAssetDescriptionForSave(AssetDescription, CurrentAssetTab);
                    await AiComicDramaApiClient.UpdateAssetAsync(SelectedAsset.Id, AssetName, CurrentAssetTab == 1 ? AssetAlias : string.Empty, description);
                    AssetDescription = description;
                    SelectedAsset.IsDraft = false;
                    CaptureSelectedAssetSnapshot();
                    AppLogger.Info("CreatePage.UpdateAsset success. assetId=" + SelectedAsset.Id + ", assetTab=" + CurrentAssetTab);
                }

                OnAssetCollectionChanged();
                if (showMessage)
                {
                    IsBusy = false;
                    MessageBox.Show(CurrentAssetTitle + "已保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (ApiBusinessException ex)
            {
                AppLogger.Error("CreateViewModel.SaveSelectedAssetAsync business error. code=" + ex.Code, ex);
                // Callers that pass showMessage false handle business errors themselves. The bare
                // throw rethrows the exception with its stack trace.
                if (!showMessage)
                {
                    throw;
                }
                if (await TryHandleRightsErrorAsync(ex))
                {
                    return false;
                }
                IsBusy = false;
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateViewModel.SaveSelectedAssetAsync failed.", ex);
                IsBusy = false;
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Reached on every path, including the rethrow, so a failed silent save never
                // leaves the busy flag set.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks only the image requirement; the caller validates the name. With requireImage
        /// false, any selected asset passes. With showMessage false, a missing image returns false
        /// without a dialog.
        /// </summary>
        private bool CanSaveSelectedAsset(bool showMessage, bool requireImage)
        {
            if (SelectedAsset == null)
            {
                return false;
            }

            if (requireImage && string.IsNullOrWhiteSpace(SelectedAsset.ImageUrl))
            {
                if (showMessage)
                {
                    MessageBox.Show("请先生成" + CurrentAssetTitle + "图片后再保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a script id when none exists by sending the script text and current video settings
        /// to ExtractScriptAssetsAsync. It then rebuilds the asset lists from the result and puts
        /// the user's unsaved edits back on the matching asset. Returns true once a script id is
        /// set, even when no asset can be matched. Returns false when the script text or selection
        /// is missing, the server returns no id, or a call fails.
        /// </summary>
        private async Task<bool> EnsureServerScriptContextAsync()
        {
            if (!string.IsNullOrWhiteSpace(ScriptId))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(ScriptContent) || SelectedAsset == null)
            {
                return false;
            }

            // The editor values and the selected item's image, status and reference images are
            // captured first, because the list replacement and SelectAsset below can change them.
            // Reference images are copied into an array, so clearing the restored item's list
            // later cannot empty the source.
            int currentAssetTab = CurrentAssetTab;
            string currentAssetName = AssetName;
            string currentAssetAlias = AssetAlias;
            string currentAssetDescription = AssetDescription;
            string currentVoice = VoiceName;
            string currentImageUrl = SelectedAsset.ImageUrl;
            string currentStatus = SelectedAsset.Status;
            string[] currentReferenceImages = SelectedAsset.ReferenceImages.ToArray();
            VideoSettingsOptions videoOptions = BuildVideoSettingsOptions();
            string apiRatio = MapRatioToApiValue(videoOptions.Ratio);
            AppLogger.Info("CreatePage.EnsureServerScriptContext request. assetTab=" + currentAssetTab + ", assetName=" + currentAssetName + ", style=" + videoOptions.ScriptStyle + ", ratio=" + videoOptions.Ratio + ", apiRatio=" + apiRatio + ", clarity=" + videoOptions.Clarity);
            try
            {
                // A clarity of "1080P" maps to 2, and any other value, such as "720P", maps to 1.
                // The ratio is first converted by MapRatioToApiValue.
                ComicAssetBundle bundle = await AiComicDramaApiClient.ExtractScriptAssetsAsync(ScriptContent, videoOptions.ScriptStyle, videoOptions.ScriptStylePrompt, apiRatio, videoOptions.Clarity == "1080P" ? 2 : 1);
                // An empty id returns here before any list is replaced, so the current assets stay
                // as they were.
                if (string.IsNullOrWhiteSpace(bundle.ScriptId))
                {
                    AppLogger.Info("CreatePage.EnsureServerScriptContext completed without scriptId.");
                    return false;
                }

                ScriptId = bundle.ScriptId;
                ReplaceAssets(bundle);
                // The step is set to 2 and the captured tab is put back, so the lookup below
                // searches the tab the user was on.
                CurrentStep = CreationStep.Assets;
                CurrentAssetTab = currentAssetTab;
                // Matching uses the exact ordinal name. If the name was blank or nothing matches,
                // the tab's first item is taken. Editing "Li" picks the refreshed "Li" entry;
                // editing an unnamed item picks the first entry.
                CreateAssetItem restoredAsset = CurrentAssetItems.FirstOrDefault(item => !string.IsNullOrWhiteSpace(currentAssetName) && string.Equals(item.Name, currentAssetName, StringComparison.Ordinal)) ?? CurrentAssetItems.FirstOrDefault();
                if (restoredAsset == null)
                {
                    AppLogger.Info("CreatePage.EnsureServerScriptContext completed. scriptId=" + ScriptId + ", asset not found after refresh.");
                    return true;
                }

                SelectAsset(restoredAsset);
                // The captured edits are written after SelectAsset, so the user's text replaces
                // the freshly extracted values in both the editor and the item.
                AssetName = currentAssetName;
                AssetAlias = currentAssetAlias;
                AssetDescription = currentAssetDescription;
                VoiceName = currentVoice;
                restoredAsset.Name = currentAssetName;
                restoredAsset.Alias = currentAssetAlias;
                restoredAsset.Description = currentAssetDescription;
                // The server's image URL and status are kept only when the captured values were
                // blank.
                restoredAsset.ImageUrl = string.IsNullOrWhiteSpace(currentImageUrl) ? restoredAsset.ImageUrl : currentImageUrl;
                restoredAsset.Status = string.IsNullOrWhiteSpace(currentStatus) ? restoredAsset.Status : currentStatus;
                // The item counts as a draft only if it still has no server id, which decides
                // whether the caller then adds or updates it.
                restoredAsset.IsDraft = restoredAsset.Id <= 0;
                restoredAsset.ReferenceImages.Clear();
                foreach (string referenceImage in currentReferenceImages)
                {
                    restoredAsset.ReferenceImages.Add(referenceImage);
                }
                RefreshSelectedAssetBindings();
                CaptureSelectedAssetSnapshot();
                OnAssetCollectionChanged();
                AppLogger.Info("CreatePage.EnsureServerScriptContext success. scriptId=" + ScriptId + ", restoredAssetId=" + restoredAsset.Id + ", assetTab=" + currentAssetTab);

                return true;
            }
            catch (ApiBusinessException ex)
            {
                AppLogger.Error("CreateViewModel.EnsureServerScriptContextAsync business error. code=" + ex.Code, ex);
                if (await TryHandleRightsErrorAsync(ex))
                {
                    return false;
                }
                MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            catch (Exception ex)
            {
                // Other failures are only logged. The caller then takes its local-only path.
                AppLogger.Error("CreateViewModel.EnsureServerScriptContextAsync failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the editor's text for the selected asset before a single-image draw, but only when
        /// the name, alias or normalized description differs from the stored original. Unsaved and
        /// draft assets are skipped. Changing only the description sends one update carrying the
        /// unchanged name and alias.
        /// </summary>
        private async Task SyncSelectedAssetTextForGenerationAsync()
        {
            if (SelectedAsset == null || SelectedAsset.Id <= 0 || SelectedAsset.IsDraft)
            {
                return;
            }

            string description = NormalizeAssetDescriptionForSave(AssetDescription, CurrentAssetTab);
            string alias = CurrentAssetTab == 1 ? AssetAlias : string.Empty;
            // Comparisons are ordinal and use the normalized description, so an edit that
            // normalizes back to the stored text sends nothing.
            if (string.Equals(AssetName, originalAssetName, StringComparison.Ordinal) && string.Equals(alias, originalAssetAlias, StringComparison.Ordinal) && string.Equals(description, originalAssetDescription, StringComparison.Ordinal))
            {
                return;
            }

            AppLogger.Info("CreatePage.DrawSelectedAsset sync asset text. assetId=" + SelectedAsset.Id + ", assetTab=" + CurrentAssetTab + ", name=" + AssetName + ", promptLength=" + description.Length);
            await AiComicDramaApiClient.UpdateAssetAsync(SelectedAsset.Id, AssetName, alias, description);
            AssetDescription = description;
            // The text snapshot is taken again only after the update succeeds. If the update
            // throws, neither the editor nor the snapshot changes.
            CaptureSelectedAssetTextSnapshot();
        }

        /// <summary>
        /// After a single-image draw, reloads the store list for the given asset type, merges it
        /// into the local lists and reselects the generated asset. Skips the reload when the asset
        /// has no server id or no script id exists. Any failure is logged and swallowed, so a
        /// failed refresh does not undo the draw.
        /// </summary>
        private async Task RefreshGeneratedAssetFromStoreAsync(CreateAssetItem generatedAsset, int assetType)
        {
            if (generatedAsset.Id <= 0 || string.IsNullOrWhiteSpace(ScriptId))
            {
                return;
            }

            try
            {
                AppLogger.Info("CreatePage.DrawSelectedAsset refresh asset store. scriptId=" + ScriptId + ", assetId=" + generatedAsset.Id + ", assetTab=" + assetType);
                ComicAssetBundle bundle = await AiComicDramaApiClient.GetAssetStoreListAsync(ScriptId, assetType);
                MergeAssets(assetType, bundle);
                // Merging can put a different object in place of the generated one, so it is
                // looked up again by id. If no id matches but the original object is still listed,
                // that object is selected; otherwise the selection is left unchanged.
                CreateAssetItem matchedAsset = CurrentAssetItems.FirstOrDefault(item => item.Id == generatedAsset.Id);
                if (matchedAsset != null)
                {
                    SelectAsset(matchedAsset);
                }
                else if (CurrentAssetItems.Contains(generatedAsset))
                {
                    SelectAsset(generatedAsset);
                }
                AppLogger.Info("CreatePage.DrawSelectedAsset refresh asset store completed. scriptId=" + ScriptId + ", assetId=" + generatedAsset.Id + ", assetTab=" + assetType);
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateViewModel.RefreshGeneratedAssetFromStoreAsync failed. scriptId=" + ScriptId + ", assetId=" + generatedAsset.Id + ", assetTab=" + assetType, ex);
            }
        }

        /// <summary>
        /// Shows the generation busy overlay only if a single-image draw is still running after 350
        /// ms, so quick draws do not flash it. Cancelling the token during the wait makes
        /// Task.Delay throw TaskCanceledException, which ends the method without touching the busy
        /// state.
        /// </summary>
        private async Task ShowGenerateAssetBusyAfterDelayAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(350, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // The flag is checked again because the draw can finish just as the delay ends,
            // without the token having been cancelled.
            if (isGeneratingSelectedAssetImage)
            {
                BusyMessage = "AI生图中，请稍候...";
                IsBusy = true;
            }
        }
    }
}
