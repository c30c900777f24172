/*
 * Handles the subtitle and asset-editing parts of the create page. Subtitle option lists are
 * filled or re-selected through two helpers, which re-raise the dependent bindings and start a
 * server preview render. That render runs in the background under a cancellation source kept in
 * subtitlePreviewCancellation, so only the newest request may set the preview image. Asset editing
 * streams an AI-expanded description into AssetDescription, capped at 2000 characters, and puts
 * the original text back on failure. Reference images come either from a single-image picker
 * (custom mode) or as up to five uploaded local files (AI mode), after which bindings are
 * refreshed and a snapshot is captured.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel : ViewModelBase
{
    /// <summary>
    /// Applies RestoreAssetStatus to every asset/status pair, passing the same force flag to each.
    /// </summary>
    private static void RestoreAssetStatuses(IReadOnlyDictionary<CreateAssetItem, string> previousStatuses, bool force = false)
    {
        foreach (var (asset, previousStatus) in previousStatuses)
        {
            RestoreAssetStatus(asset, previousStatus, force);
        }
    }

    /// <summary>
    /// A null item or a blank previous status is a no-op. Without force, only an asset still marked
    /// "Generating" (compared case-insensitively) is rolled back, so a status that has already
    /// moved on, such as "Ready", is kept.
    /// </summary>
    private static void RestoreAssetStatus(CreateAssetItem? item, string? previousStatus, bool force = false)
    {
        if (item is null || string.IsNullOrWhiteSpace(previousStatus))
        {
            return;
        }

        if (force || string.Equals(item.Status, "Generating", StringComparison.OrdinalIgnoreCase))
        {
            item.Status = previousStatus;
        }
    }

    /// <summary>
    /// Builds the full subtitle font payload as an anonymous object. When nothing is selected, each
    /// list falls back to its first option, and a null style or font falls back to the literal
    /// defaults below.
    /// </summary>
    private object BuildSubtitleFontParam()
    {
        var style = SelectedSubtitleStyle ?? SubtitleStyleOptions.FirstOrDefault();
        var font = SelectedSubtitleFont ?? SubtitleFontOptions.FirstOrDefault();
        var animation = SelectedSubtitleAnimation ?? SubtitleAnimationOptions.FirstOrDefault();
        // The "#000000" default applies only when there is no style at all. A style with an empty
        // OutlineColor, such as "黑字", keeps the empty value, which forces outlineRatio to 0 in the
        // payload.
        var outlineColor = style?.OutlineColor ?? "#000000";
        // The font code prefers FontCode, then Value, then "10011" when both are blank. For
        // example, an item with no FontCode and Value "simsun" sends "simsun".
        var platformFontCode = string.IsNullOrWhiteSpace(font?.FontCode) ? font?.Value ?? string.Empty : font.FontCode;
        var fontCode = string.IsNullOrWhiteSpace(platformFontCode) ? "10011" : platformFontCode!;
        // Position is rounded and sent as a string, while size is sent as an int. Math.Round uses
        // banker's rounding, so 72.6 gives "73" but 72.5 gives "72". subtitleType is the parsed
        // animation value, or 0 if it is missing or not numeric. highlightColor is filled only for
        // animation "2".
        return new
        {
            fontCode = fontCode,
            fontColor = style?.Foreground ?? "#FFFFFF",
            fontName = string.IsNullOrWhiteSpace(font?.FontName) ? "Source Han Sans CN Regular" : font!.FontName,
            fontPosition = $"{(int)Math.Round(SubtitlePosition)}",
            fontSize = (int)Math.Round(SubtitleFontSize),
            lineHeight = 0,
            outlineColor = outlineColor,
            outlineRatio = string.IsNullOrWhiteSpace(outlineColor) ? 0d : style?.OutlineRatio ?? 0.2d,
            subtitleType = int.TryParse(animation?.Value, out var animatedValue) ? animatedValue : 0,
            highlightColor = string.Equals(animation?.Value, "2", StringComparison.Ordinal)
                ? style?.HighlightColor ?? string.Empty
                : string.Empty,
        };
    }

    /// <summary>
    /// Preview counterpart of BuildSubtitleFontParam. It sends no position, animation or highlight
    /// fields, uses a fixed outline ratio of 0.1, and treats a missing style as having no outline
    /// rather than a black one.
    /// </summary>
    private object BuildSubtitlePreviewFontParam()
    {
        var style = SelectedSubtitleStyle ?? SubtitleStyleOptions.FirstOrDefault();
        var font = SelectedSubtitleFont ?? SubtitleFontOptions.FirstOrDefault();
        var outlineColor = style?.OutlineColor ?? string.Empty;
        var platformFontCode = string.IsNullOrWhiteSpace(font?.FontCode) ? font?.Value ?? string.Empty : font.FontCode;
        var fontCode = string.IsNullOrWhiteSpace(platformFontCode) ? "10011" : platformFontCode!;
        return new
        {
            fontCode = fontCode,
            fontColor = style?.Foreground ?? "#FFFFFF",
            fontName = string.IsNullOrWhiteSpace(font?.FontName) ? "Source Han Sans CN Regular" : font!.FontName,
            fontPosition = string.Empty,
            fontSize = (int)Math.Round(SubtitleFontSize),
            lineHeight = 0,
            outlineColor = outlineColor,
            outlineRatio = string.IsNullOrWhiteSpace(outlineColor) ? 0d : 0.1d,
        };
    }

    /// <summary>
    /// Refills the target list with the source items in place and clears each item's IsSelected
    /// first. It then selects the item whose Value matches selectedValue, ignoring case, or the
    /// first item if none matches. An empty source leaves nothing selected.
    /// </summary>
    private void ReplaceSubtitleOptions(
        ObservableCollection<SubtitleOptionItem> target,
        IReadOnlyList<SubtitleOptionItem> source,
        string? selectedValue)
    {
        target.Clear();
        foreach (var item in source)
        {
            item.IsSelected = false;
            target.Add(item);
        }

        // A blank selectedValue never matches, so the first item is chosen.
        var selected = target.FirstOrDefault(item => !string.IsNullOrWhiteSpace(selectedValue)
            && string.Equals(item.Value, selectedValue, StringComparison.OrdinalIgnoreCase))
            ?? target.FirstOrDefault();
        if (selected is not null)
        {
            selected.IsSelected = true;
        }

        // Every property that depends on which option is selected is re-raised so its bindings
        // read it again. The preview refresh comes last, after the selection is settled.
        OnPropertyChanged(nameof(SubtitleSettingsSummary));
        OnPropertyChanged(nameof(SubtitlePreviewText));
        OnPropertyChanged(nameof(SubtitlePreviewForeground));
        OnPropertyChanged(nameof(SubtitlePreviewOutline));
        OnPropertyChanged(nameof(SubtitlePreviewFontFamily));
        OnPropertyChanged(nameof(SubtitlePreviewFontImage));
        OnPropertyChanged(nameof(SubtitlePreviewFontImageHeight));
        OnPropertyChanged(nameof(HasSubtitlePreviewFontImage));
        OnPropertyChanged(nameof(HasNoSubtitlePreviewFontImage));
        OnPropertyChanged(nameof(SelectedSubtitleStyle));
        OnPropertyChanged(nameof(SelectedSubtitleFont));
        RefreshSubtitlePreviewImage();
    }

    /// <summary>
    /// Command handler for a clicked option; any parameter that is not a SubtitleOptionItem is
    /// ignored.
    /// </summary>
    private void SelectSubtitleOption(ObservableCollection<SubtitleOptionItem> options, object? parameter)
    {
        if (parameter is not SubtitleOptionItem selected)
        {
            return;
        }

        // Reference equality marks exactly one instance as selected, even if another item were to
        // share its Value.
        foreach (var item in options)
        {
            item.IsSelected = ReferenceEquals(item, selected);
        }

        // This set is wider than in ReplaceSubtitleOptions because the list passed in may be the
        // animation list, so the animation properties are raised too.
        OnPropertyChanged(nameof(SubtitleSettingsSummary));
        OnPropertyChanged(nameof(SubtitlePreviewText));
        OnPropertyChanged(nameof(SubtitlePreviewForeground));
        OnPropertyChanged(nameof(SubtitlePreviewOutline));
        OnPropertyChanged(nameof(SubtitlePreviewFontFamily));
        OnPropertyChanged(nameof(SubtitlePreviewFontImage));
        OnPropertyChanged(nameof(SubtitlePreviewFontImageHeight));
        OnPropertyChanged(nameof(HasSubtitlePreviewFontImage));
        OnPropertyChanged(nameof(HasNoSubtitlePreviewFontImage));
        OnPropertyChanged(nameof(SelectedSubtitleAnimationText));
        OnPropertyChanged(nameof(SelectedSubtitleAnimation));
        OnPropertyChanged(nameof(SelectedSubtitleStyle));
        OnPropertyChanged(nameof(SelectedSubtitleFont));
        RefreshSubtitlePreviewImage();
    }

    /// <summary>
    /// Cancels any in-flight preview before anything else, so a slower older response cannot
    /// overwrite a newer choice. With subtitles disabled, or with no style or font available, the
    /// image is cleared and no request is sent.
    /// </summary>
    private void RefreshSubtitlePreviewImage()
    {
        subtitlePreviewCancellation?.Cancel();
        subtitlePreviewCancellation = null;

        if (!SubtitleEnabled)
        {
            SetSubtitlePreviewImageUrl(string.Empty);
            return;
        }

        var style = SelectedSubtitleStyle ?? SubtitleStyleOptions.FirstOrDefault();
        var font = SelectedSubtitleFont ?? SubtitleFontOptions.FirstOrDefault();
        if (style is null || font is null)
        {
            SetSubtitlePreviewImageUrl(string.Empty);
            return;
        }

        // Clears the old image first so a stale preview is not shown while the new one renders.
        SetSubtitlePreviewImageUrl(string.Empty);

        var cancellation = new CancellationTokenSource();
        // The source is stored before the request starts. The async method compares against this
        // stored instance to tell whether it is still the current request.
        subtitlePreviewCancellation = cancellation;
        // Fire-and-forget: the async method catches its own exceptions, so the discarded task
        // never carries an unobserved failure.
        _ = RefreshSubtitlePreviewImageAsync(cancellation);
    }

    /// <summary>
    /// Requests a rendered preview URL for SubtitlePreviewText using the preview payload. It
    /// applies the URL only if this request was neither cancelled nor replaced by a later
    /// RefreshSubtitlePreviewImage call, and it always disposes its own cancellation source.
    /// </summary>
    private async Task RefreshSubtitlePreviewImageAsync(CancellationTokenSource cancellation)
    {
        try
        {
            var fontParam = BuildSubtitlePreviewFontParam();
            AppLogger.Info($"CreatePage.PreviewSubtitle request. fontLabel={SelectedSubtitleFont?.Label}, fontCode={SelectedSubtitleFont?.FontCode}, fontValue={SelectedSubtitleFont?.Value}, fontName={SelectedSubtitleFont?.FontName}, styleLabel={SelectedSubtitleStyle?.Label}, fontSize={SubtitleFontSize:0}, param={System.Text.Json.JsonSerializer.Serialize(fontParam)}");
            var url = await AiComicDramaApiClient.PreviewSubtitleAsync(SubtitlePreviewText, fontParam, cancellation.Token);
            // Both checks are needed. A cancelled token means the request was superseded, and a
            // different stored source means a newer request owns the preview.
            if (!cancellation.IsCancellationRequested && ReferenceEquals(subtitlePreviewCancellation, cancellation))
            {
                SetSubtitlePreviewImageUrl(AddImageCacheBust(url));
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore preview requests superseded by newer style or font selections.
        }
        catch (Exception exception)
        {
            AppLogger.Error("CreateViewModel.RefreshSubtitlePreviewImageAsync failed.", exception);
            // Only the current request may blank the image on error, so a failed stale request
            // cannot wipe a newer preview.
            if (!cancellation.IsCancellationRequested && ReferenceEquals(subtitlePreviewCancellation, cancellation))
            {
                SetSubtitlePreviewImageUrl(string.Empty);
            }
        }
        finally
        {
            // The field is cleared only while it still points at this source. A newer request's
            // source stored there must survive.
            if (ReferenceEquals(subtitlePreviewCancellation, cancellation))
            {
                subtitlePreviewCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Blank URLs and packaged "pack:" resources are returned unchanged. Any other URL gets a
    /// millisecond timestamp appended, for example "a.png" becomes "a.png?_t=&lt;ms&gt;" and
    /// "a.png?w=1" becomes "a.png?w=1&amp;_t=&lt;ms&gt;". This makes each preview URL unique, so an
    /// image cached under the same address is not shown again.
    /// </summary>
    private static string AddImageCacheBust(string imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl) || imageUrl.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
        {
            return imageUrl;
        }

        var separator = imageUrl.Contains('?') ? "&" : "?";
        return imageUrl + separator + "_t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// The derived image properties are re-raised only when SetProperty reports an actual change.
    /// Setting the same URL twice causes no extra notifications.
    /// </summary>
    private void SetSubtitlePreviewImageUrl(string value)
    {
        if (SetProperty(ref subtitlePreviewImageUrl, value, "SubtitlePreviewImageUrl"))
        {
            OnPropertyChanged(nameof(SubtitlePreviewFontImage));
            OnPropertyChanged(nameof(HasSubtitlePreviewFontImage));
            OnPropertyChanged(nameof(HasNoSubtitlePreviewFontImage));
        }
    }

    /// <summary>
    /// Each animation Value is numeric text that BuildSubtitleFontParam parses into subtitleType,
    /// and "2" is the one that carries a highlight colour. The first entry is selected by default.
    /// </summary>
    private static ObservableCollection<SubtitleOptionItem> CreateSubtitleAnimationOptions()
    {
        return
        [
            new SubtitleOptionItem { Label = "无", Value = "0", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/SubtitleAnimation/roll0.png", IsSelected = true },
            new SubtitleOptionItem { Label = "上下滚动1", Value = "1", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/SubtitleAnimation/roll1.gif" },
            new SubtitleOptionItem { Label = "上下滚动2", Value = "2", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/SubtitleAnimation/roll2.gif" },
            new SubtitleOptionItem { Label = "波浪抖动", Value = "3", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/SubtitleAnimation/roll3.gif" },
        ];
    }

    /// <summary>
    /// Foreground and OutlineColor feed the payload builders. The "black" style has no outline
    /// colour and a ratio of 0, so both builders send outlineRatio 0 for it. The first style is
    /// selected by default.
    /// </summary>
    private static ObservableCollection<SubtitleOptionItem> CreateSubtitleStyleOptions()
    {
        return
        [
            new SubtitleOptionItem { Label = "白字黑边", Value = "white-black", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/wordcolor1.png", Foreground = "#FFFFFF", Background = "#1C2B45", OutlineColor = "#000000", IsSelected = true },
            new SubtitleOptionItem { Label = "黄字黑边", Value = "yellow-black", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/wordcolor2.png", Foreground = "#FDFE08", Background = "#383515", OutlineColor = "#000000" },
            new SubtitleOptionItem { Label = "黑字白边", Value = "black-white", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/wordcolor3.png", Foreground = "#000000", Background = "#E8EEF8", OutlineColor = "#FFFFFF" },
            new SubtitleOptionItem { Label = "白字红边", Value = "white-red", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/wordcolor4.png", Foreground = "#FFFFFF", Background = "#4B1925", OutlineColor = "#FF0000" },
            new SubtitleOptionItem { Label = "黑字", Value = "black", ImageUrl = "pack://application:,,,/Assets/Images/VideoSet/wordcolor5.png", Foreground = "#000000", Background = "#D9E3F5", OutlineColor = string.Empty, OutlineRatio = 0 },
        ];
    }

    /// <summary>
    /// Every font except the first shares font code "10011", so their payloads differ only in
    /// fontName. "思源黑体" maps to the same fontName that the builders use as their default.
    /// </summary>
    private static ObservableCollection<SubtitleOptionItem> CreateSubtitleFontOptions()
    {
        return
        [
            CreateSubtitleFontOption("宋体", "simsun", "10001", "宋体", isSelected: true),
            CreateSubtitleFontOption("龙门标题", "longmen-title", "10011", "龙门标题"),
            CreateSubtitleFontOption("龙门粗黑", "longmen-bold", "10011", "龙门粗黑"),
            CreateSubtitleFontOption("站酷高黑", "zcool-gaohei", "10011", "站酷高黑"),
            CreateSubtitleFontOption("站酷文艺", "zcool-wenyi", "10011", "站酷文艺"),
            CreateSubtitleFontOption("站酷小薇", "zcool-xiaowei", "10011", "站酷小薇"),
            CreateSubtitleFontOption("站酷快乐", "zcool-kuaile", "10011", "站酷快乐"),
            CreateSubtitleFontOption("庞门正道标题体", "pangbo-nanshen", "10011", "庞门正道标题体"),
            CreateSubtitleFontOption("庞门正道粗书体", "pangbo-zhenshuai", "10011", "庞门正道粗书体"),
            CreateSubtitleFontOption("思源黑体", "source-han-sans", "10011", "Source Han Sans CN Regular"),
            CreateSubtitleFontOption("思源宋体", "source-han-serif", "10011", "思源宋体"),
            CreateSubtitleFontOption("文泉驿正黑", "wenquan-zhenghei", "10011", "文泉驿正黑"),
            CreateSubtitleFontOption("文泉驿微米黑", "wenquan-microhei", "10011", "文泉驿微米黑"),
            CreateSubtitleFontOption("圆蕴繁体", "yuanyun-fanti", "10011", "圆蕴繁体"),
        ];
    }

    /// <summary>
    /// The preview asset path is built from value, so "simsun" maps to
    /// ".../FontPreview/simsun.png"; each value needs a matching image resource.
    /// </summary>
    private static SubtitleOptionItem CreateSubtitleFontOption(string label, string value, string fontCode, string fontName, bool isSelected = false)
    {
        return new SubtitleOptionItem
        {
            Label = label,
            Value = value,
            FontCode = fontCode,
            FontName = fontName,
            ImageUrl = $"pack://application:,,,/Assets/Images/VideoSet/FontPreview/{value}.png",
            PreviewFontFamily = SubtitleFontPreviewResolver.Resolve(fontName, "Microsoft YaHei UI", value),
            IsSelected = isSelected,
        };
    }

    /// <summary>
    /// Guards against a second concurrent expansion and against having no selected asset; blank
    /// text only triggers a prompt. The trimmed original is kept so it can be put back if expansion
    /// fails.
    /// </summary>
    private async Task ExpandAssetPromptAsync()
    {
        if (IsExpandingAssetPrompt || SelectedAsset is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(AssetDescription))
        {
            MessageBox.Show("请输入角色描述。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var original = AssetDescription.Trim();

        try
        {
            IsExpandingAssetPrompt = true;
            // The box is emptied so streamed chunks build up the new text from nothing.
            AssetDescription = string.Empty;
            AppLogger.Info($"CreatePage.ExpandAssetPrompt request. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, content={original}");
            var expanded = await AiScriptGenerationService.ExpandAssetPromptAsync(original, chunk =>
            {
                // Chunks are appended on the UI thread because AssetDescription is a bound
                // property. Each append is clipped to the 2000-character cap: with 1990 characters
                // present, a 25-character chunk adds only its first 10.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (AssetDescription.Length < 2000)
                    {
                        var remaining = 2000 - AssetDescription.Length;
                        AssetDescription += chunk.Length > remaining ? chunk[..remaining] : chunk;
                    }
                });
            });

            // The returned full text replaces whatever was streamed, clipped to the same 2000
            // characters.
            AssetDescription = expanded.Length > 2000 ? expanded[..2000] : expanded;
            AppLogger.Info($"CreatePage.ExpandAssetPrompt success. assetId={SelectedAsset.Id}, resultLength={AssetDescription.Length}, result={AssetDescription}");
        }
        catch (ApiBusinessException businessException)
        {
            AssetDescription = original;
            AppLogger.Error($"CreateViewModel.ExpandAssetPromptAsync business error. code={businessException.Code}", businessException);
            // If the rights handler deals with the error, its own handling replaces the generic
            // error box.
            if (await TryHandleRightsErrorAsync(businessException))
            {
                return;
            }

            MessageBox.Show(businessException.Message, "AI扩写失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception exception)
        {
            AssetDescription = original;
            AppLogger.Error("CreateViewModel.ExpandAssetPromptAsync failed.", exception);
            MessageBox.Show(exception.Message, "AI扩写失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsExpandingAssetPrompt = false;
        }
    }

    /// <summary>
    /// Uses IsNullOrEmpty, so whitespace-only text still counts as content and gets cleared. Only a
    /// truly empty box shows the "nothing to clear" toast.
    /// </summary>
    private void ClearAssetDescription()
    {
        if (string.IsNullOrEmpty(AssetDescription))
        {
            new ToastWindow("暂无可清空内容", Application.Current.MainWindow, false).Show();
            return;
        }

        AssetDescription = string.Empty;
        new ToastWindow("文本已清空", Application.Current.MainWindow, false).Show();
    }

    /// <summary>
    /// Validates the selected asset, its name, the script id and, in AI mode, the five-image cap.
    /// It then opens the asset picker owned by the active window and applies the chosen image as
    /// the asset's main image, replacing all reference images. Any exception is shown in a message
    /// box.
    /// </summary>
    private async Task HandleCustomGenerateAsync()
    {
        if (IsBusy || SelectedAsset is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(AssetName))
        {
            MessageBox.Show($"请输入{AssetNameLabel}。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(ScriptId))
        {
            MessageBox.Show("脚本 ID 不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (IsAiAssetGenerationMode && SelectedAsset.ReferenceImages.Count >= 5)
        {
            MessageBox.Show("最多只能添加 5 张参考图。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            AppLogger.Info($"CreatePage.CustomReference open asset picker. scriptId={ScriptId}, assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}");
            var picker = new AssetPickerWindow(CurrentAssetTab, ScriptId, currentWorkOnly: false, allowLocalUpload: true)
            {
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive),
            };
            // ShowDialog returns a nullable bool, so closing or cancelling (false or null) and an
            // empty selection all end here.
            if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedImageUrl))
            {
                AppLogger.Info($"CreatePage.CustomReference asset picker cancelled. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}");
                return;
            }

            // An Unknown type is accepted; only a known type that differs from the current tab is
            // rejected.
            if (picker.SelectedAssetType != AssetType.Unknown && picker.SelectedAssetType != CurrentAssetTab)
            {
                MessageBox.Show("请选择与当前素材类型一致的图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var imageUrl = picker.SelectedImageUrl;
            // A path that exists on disk is treated as a local file and replaced by the URL
            // returned from the upload. Anything else is used as an existing URL.
            if (File.Exists(imageUrl))
            {
                AppLogger.Info($"CreatePage.CustomImage local upload start. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, file={imageUrl}");
                imageUrl = await AiComicDramaApiClient.UploadLocalImageAsync(imageUrl!);
                AppLogger.Info($"CreatePage.CustomImage local upload completed. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, imageUrl={imageUrl}");
            }

            SelectedAsset.ImageUrl = imageUrl;
            SelectedAsset.ReferenceImages.Clear();
            // Only a saved asset (positive Id, not a draft) is pushed to the server. Drafts just
            // keep the image locally.
            if (SelectedAsset.Id > 0L && !SelectedAsset.IsDraft)
            {
                // The asset is captured before the await, so the server response is applied to the
                // asset that was uploaded.
                var uploadedAsset = SelectedAsset;
                var responseAsset = await AiComicDramaApiClient.UploadAssetImageAsync(SelectedAsset.Id, imageUrl!);
                ApplyServerImageFinalize(uploadedAsset, responseAsset);
            }

            // The status becomes "Ready" only when the asset ends up with a non-blank image URL.
            if (!string.IsNullOrWhiteSpace(SelectedAsset.ImageUrl))
            {
                SelectedAsset.Status = "Ready";
            }

            // Bindings are refreshed before the snapshot is taken, and the collection-changed step
            // runs after both.
            RefreshSelectedAssetBindings();
            CaptureSelectedAssetSnapshot();
            OnAssetCollectionChanged();
            AppLogger.Info($"CreatePage.CustomImage selected. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, imageUrl={imageUrl}");
        }
        catch (Exception exception)
        {
            AppLogger.Error("CreateViewModel.HandleCustomGenerateAsync failed.", exception);
            MessageBox.Show(exception.Message, "自定义生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Outside AI mode this falls through to the single-image custom flow. In AI mode it lets the
    /// user pick several local files, checks all their sizes first, then uploads them one by one
    /// until the asset holds five reference images.
    /// </summary>
    private async Task SelectReferenceImageAsync()
    {
        if (IsBusy || SelectedAsset is null)
        {
            return;
        }

        if (!IsAiAssetGenerationMode)
        {
            await HandleCustomGenerateAsync();
            return;
        }

        if (SelectedAsset.ReferenceImages.Count >= 5)
        {
            MessageBox.Show("最多只能添加 5 张参考图。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "选择参考图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*",
            Multiselect = true,
        };

        if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        // Every existing file is size-checked before any upload starts. One rejected file aborts
        // the whole selection, so nothing is uploaded.
        foreach (var file in dialog.FileNames)
        {
            if (File.Exists(file))
            {
                try
                {
                    AiComicDramaApiClient.EnsureLocalImageUploadSizeAllowed(file);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    MessageBox.Show(exception.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
        }

        try
        {
            BusyMessage = "正在上传参考图，请稍候...";
            IsBusy = true;
            foreach (var fileName in dialog.FileNames)
            {
                // The cap is checked again before each file. With 3 images already held and 4
                // files chosen, only the first 2 are uploaded.
                if (SelectedAsset is null || SelectedAsset.ReferenceImages.Count >= 5)
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                // A name that is not an existing file is kept as given instead of being uploaded.
                var imageUrl = fileName;
                if (File.Exists(fileName))
                {
                    AppLogger.Info($"CreatePage.LocalReferenceImage upload start. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, file={fileName}");
                    imageUrl = await AiComicDramaApiClient.UploadLocalImageAsync(fileName!);
                    AppLogger.Info($"CreatePage.LocalReferenceImage upload completed. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, file={fileName}, imageUrl={imageUrl}");
                }

                // An image URL the asset already holds is skipped, so picking the same image twice
                // adds it once.
                if (!SelectedAsset.ReferenceImages.Contains(imageUrl))
                {
                    AddReferenceImage(imageUrl);
                }
            }
        }
        catch (Exception exception)
        {
            AppLogger.Error("CreateViewModel.SelectReferenceImageAsync upload failed.", exception);
            MessageBox.Show(exception.Message, "参考图上传失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }

        // Runs whenever the asset holds any reference images, including after a failed upload, so
        // partial results reach the bindings and the snapshot.
        if (SelectedAsset is not null && SelectedAsset.ReferenceImages.Count > 0)
        {
            RefreshSelectedAssetBindings();
            CaptureSelectedAssetSnapshot();
            AppLogger.Info($"CreatePage.LocalReferenceImage selected. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, count={SelectedAsset.ReferenceImages.Count}, files={string.Join("|", SelectedAsset.ReferenceImages)}");
        }
    }
}
