/*
 * Runs AI image generation for the selected story asset, either delegating to the custom flow or
 * running the standard one. The standard flow validates the description, asks the user to confirm
 * the point cost, and saves a new or draft asset first. It then calls one of three API methods,
 * depending on whether the asset was new and whether it has reference images, and applies the
 * returned image. A delayed busy indicator runs alongside the request under a shared cancellation
 * token. Every exit path clears the generating flags, and failures restore the asset's earlier
 * status.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel : ViewModelBase
{
    /// <summary>
    /// The guard below blocks re-entry while any busy flag is set, and it also returns when no
    /// asset is selected.
    /// </summary>
    private async Task GenerateSelectedAssetAsync()
    {
        if (IsBusy || isGeneratingSelectedAssetImage || SelectedAsset is null)
        {
            return;
        }

        // Custom mode hands off fully to its own handler, so none of the steps below run for it.
        if (IsCustomAssetGenerationMode)
        {
            await HandleCustomGenerateAsync();
            return;
        }

        // These are declared outside the try so the catch and finally blocks can use them. The
        // asset stays null if a failure happens before generation starts, which is why the logging
        // in the catch blocks uses null-conditional access.
        CreateAssetItem? generatingSelectedAsset = null;
        string? originalAssetStatus = string.Empty;
        var generationCancellationTokenSource = new CancellationTokenSource();
        var showGenerateAssetBusyTask = Task.CompletedTask;

        try
        {
            if (IsCustomAssetGenerationMode && SelectedAsset.ReferenceImages.Count == 0)
            {
                MessageBox.Show($"请先为{CurrentAssetTitle}选择参考图片后再保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (IsMissingAssetDescriptionForGeneration(AssetDescription, CurrentAssetTab))
            {
                MessageBox.Show($"请先填写{AssetDescriptionLabel}后再生成。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This is captured before any save, because saving can give the asset an id and clear
            // its draft flag. The later branch choice needs the state from before the save.
            var isNewAsset = SelectedAsset.Id <= 0 || SelectedAsset.IsDraft;
            var willConsumePoints = SelectedAsset.ReferenceImages.Count > 0;
            var confirmed = await ConfirmPointCostAsync(2, 1, "是否开始AI生图？", refImageCount: willConsumePoints ? SelectedAsset.ReferenceImages.Count : 0);
            if (!confirmed) return;

            // Unsaved or draft assets must be persisted before generation. If the save fails, the
            // method returns, and the finally block still clears the busy state.
            if (SelectedAsset.Id <= 0 || SelectedAsset.IsDraft)
            {
                var saved = await SaveSelectedAssetAsync(showMessage: false, requireImage: false);
                if (!saved)
                {
                    return;
                }
            }

            // The current text is synced only for assets that already exist on the server as
            // non-drafts.
            if (SelectedAsset.Id > 0 && !SelectedAsset.IsDraft)
            {
                await SyncSelectedAssetTextForGenerationAsync();
            }

            if (SelectedAsset.Id <= 0)
            {
                MessageBox.Show("自定义生成需要先保存当前素材后再继续。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BusyMessage = "AI生图中，请稍候...";
            isGeneratingSelectedAssetImage = true;
            OnPropertyChanged(nameof(IsImageGenerationBusy));
            // Holding this reference keeps every later update on the asset that started
            // generating, even if the selection changes during an await.
            generatingSelectedAsset = SelectedAsset;
            originalAssetStatus = generatingSelectedAsset.Status;
            generatingSelectedAsset.Status = "Generating";

            // The reference list is copied so that later edits cannot change what is sent.
            var referenceImageUrls = generatingSelectedAsset.ReferenceImages.ToArray();
            // The busy indicator is delayed and shares the token that every exit path cancels. The
            // finally block awaits this task before disposing the token source.
            showGenerateAssetBusyTask = ShowGenerateAssetBusyAfterDelayAsync(generationCancellationTokenSource.Token);
            AppLogger.Info($"CreatePage.DrawSelectedAsset request. assetId={generatingSelectedAsset.Id}, assetTab={CurrentAssetTab}, referenceCount={referenceImageUrls.Length}, isNewAsset={isNewAsset}");
            // Only an asset that was new before the save and has reference images takes this path.
            // For example, a draft with two references comes here, while a saved asset with two
            // references uses the reference overload below.
            if (isNewAsset && referenceImageUrls.Length > 0)
            {
                var onlyDrawImageUrl = await AiComicDramaApiClient.OnlyDrawAssetImageAsync(
                    ScriptId,
                    CurrentAssetTab,
                    AssetDescription,
                    referenceImageUrls);
                if (string.IsNullOrWhiteSpace(onlyDrawImageUrl))
                {
                    // On an empty result, the busy UI is cleared and the status restored before
                    // the rights check, so any rights prompt runs with the busy state already
                    // cleared.
                    generationCancellationTokenSource.Cancel();
                    isGeneratingSelectedAssetImage = false;
                    OnPropertyChanged(nameof(IsImageGenerationBusy));
                    IsBusy = false;
                    RestoreAssetStatus(generatingSelectedAsset, originalAssetStatus, true);
                    RefreshSelectedAssetBindings();
                    if (await TryHandleOnlyDrawMissingImageRightsAsync())
                    {
                        return;
                    }

                    // If the rights handler declines, this exception falls to the general catch,
                    // which restores the status again and shows the message as an error.
                    throw new InvalidOperationException("AI生图失败，服务端未返回图片，请稍后重试。");
                }

                generatingSelectedAsset.ImageUrl = onlyDrawImageUrl;
                generatingSelectedAsset.Status = "Pending";
                generatingSelectedAsset.IsDraft = false;
            }
            else
            {
                CreateAssetItem returnedAsset =
                    referenceImageUrls.Length == 0
                        ? await AiComicDramaApiClient.DrawAssetImageAsync(generatingSelectedAsset.Id, AssetDescription)
                        : await AiComicDramaApiClient.DrawAssetImageWithReferencesAsync(
                            generatingSelectedAsset.Id,
                            AssetDescription,
                            referenceImageUrls);
                // The server can return an asset that reports failure, and a rights handler gets a
                // chance to deal with it before it becomes an exception.
                if (IsAssetImageGenerationFailed(returnedAsset))
                {
                    if (await TryHandleAssetImageFailureRightsAsync(new[] { returnedAsset }))
                    {
                        RestoreAssetStatus(generatingSelectedAsset, originalAssetStatus, true);
                        RefreshSelectedAssetBindings();
                        return;
                    }

                    throw new InvalidOperationException(BuildAssetImageGenerationFailureMessage(returnedAsset));
                }

                ApplyServerAsset(generatingSelectedAsset, returnedAsset);
                // The server may report success yet return no image URL, so this case is treated
                // as a failure as well.
                if (string.IsNullOrWhiteSpace(generatingSelectedAsset.ImageUrl))
                {
                    if (await TryHandleAssetImageFailureRightsAsync(new[] { generatingSelectedAsset }))
                    {
                        RestoreAssetStatus(generatingSelectedAsset, originalAssetStatus, true);
                        RefreshSelectedAssetBindings();
                        return;
                    }

                    throw new InvalidOperationException(BuildAssetImageGenerationFailureMessage(generatingSelectedAsset));
                }
            }

            // The snapshot is captured only after the image is finalized and the store is
            // refreshed.
            await FinalizeAssetImageAsync(generatingSelectedAsset, "drawSelectedAsset");
            await RefreshGeneratedAssetFromStoreAsync(generatingSelectedAsset, CurrentAssetTab);
            generationCancellationTokenSource.Cancel();
            RefreshSelectedAssetBindings();
            AppLogger.Info($"CreatePage.DrawSelectedAsset success. assetId={generatingSelectedAsset.Id}, status={generatingSelectedAsset.Status}, imageUrl={generatingSelectedAsset.ImageUrl}");
            CaptureSelectedAssetSnapshot();
        }
        catch (ApiBusinessException apiEx)
        {
            // Business errors first restore the status and stop the busy UI. A message box appears
            // only when the rights handler does not consume the error.
            RestoreAssetStatus(generatingSelectedAsset, originalAssetStatus, false);
            AppLogger.Error($"CreateViewModel.GenerateSelectedAssetAsync business error. code={apiEx.Code}, assetId={generatingSelectedAsset?.Id ?? 0}, assetTab={CurrentAssetTab}, referenceCount={generatingSelectedAsset?.ReferenceImages.Count ?? 0}, promptLength={AssetDescription?.Length ?? 0}", apiEx);
            generationCancellationTokenSource.Cancel();
            IsBusy = false;
            if (!await TryHandleRightsErrorAsync(apiEx))
            {
                MessageBox.Show(apiEx.Message, "AI生图失败", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            RestoreAssetStatus(generatingSelectedAsset, originalAssetStatus, false);
            generationCancellationTokenSource.Cancel();
            IsBusy = false;
            AppLogger.Error("CreateViewModel.GenerateSelectedAssetAsync failed.", ex);
            MessageBox.Show(ex.Message, "AI生图失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The token is cancelled again, which has no further effect if it was already
            // cancelled. Awaiting the indicator task before disposing keeps the token source alive
            // until that task ends.
            generationCancellationTokenSource.Cancel();
            try
            {
                await showGenerateAssetBusyTask;
            }
            catch (TaskCanceledException)
            {
            }
            finally
            {
                generationCancellationTokenSource.Dispose();
            }

            // These flags are cleared on every path, including the early returns inside the try.
            isGeneratingSelectedAssetImage = false;
            OnPropertyChanged(nameof(IsImageGenerationBusy));
            IsBusy = false;
        }
    }
}
