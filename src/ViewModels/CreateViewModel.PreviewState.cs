/*
 * Exposes the creation page's state as bindable properties, most of them computed from a few
 * stored values. The selected storyboard shot drives prompt edit state, list highlighting, detail
 * text, cover and video previews, and history loading. Each setter raises change notifications for
 * the computed properties that read its value, so getters such as FinalPreviewVideoUrl stay in
 * step with the view. The final preview prefers the merged video, then the selected shot, then the
 * first shot with a video. Merge waiting, final video status codes and subtitle settings feed the
 * overlay, status and subtitle preview properties, and NextButtonText picks the wizard label from
 * the current step and asset tab.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels
{
    /// <summary>
    /// 创建页数据与交互状态：负责创建向导、剧本提交、分镜生成、媒体预览和合成任务。
    /// 这个类不直接定义 UI，只把业务状态写成 WPF 可绑定的属性。
    /// </summary>
    public sealed partial class CreateViewModel : ViewModelBase
    {
        /// <summary>
        /// 分镜视频/合成等处使用的等待文案（与内部云文件 Wait 可同步显示）。
        /// </summary>
        public string StoryboardVideoWaitingMessage
        {
            get => storyboardVideoWaitingMessage;
            private set
            {
                // The two overlay notifications are raised on every assignment, not only when
                // SetProperty reports a change, so the overlay text is re-read each time this
                // message is set.
                SetProperty(ref storyboardVideoWaitingMessage, value);
                OnPropertyChanged(nameof(GlobalOverlayMessage));
                OnPropertyChanged(nameof(GlobalOverlayProgressTitle));
            }
        }

        /// <summary>
        /// 显式别名，便于 XAML/文档引用。
        /// </summary>
        public string StoryboardVideoWaitingMessageDisplay => StoryboardVideoWaitingMessage;

        /// <summary>
        /// 当前选中的分镜；修改时会同步更新左侧列表 IsSelected，
        /// 并刷新右侧详情所需的封面、视频、描述和角色信息。
        /// </summary>
        public StoryboardSceneItem? SelectedStoryboard
        {
            get => selectedStoryboard;
            private set
            {
                // While a selection sync is running, the field is replaced directly: prompt edit
                // state is neither saved nor loaded, list IsSelected flags and edit mode stay as
                // they are, history is not reloaded, and only the detail properties listed here
                // are notified.
                if (isSyncingSelectedStoryboard)
                {
                    selectedStoryboard = value;
                    OnPropertyChanged(nameof(SelectedStoryboard));
                    OnPropertyChanged(nameof(SelectedStoryboardCover));
                    OnPropertyChanged(nameof(SelectedStoryboardVideoUrl));
                    OnPropertyChanged(nameof(SelectedStoryboardDescription));
                    OnPropertyChanged(nameof(SelectedStoryboardRoleNames));
                    OnPropertyChanged(nameof(SelectedStoryboardSceneNames));
                    OnPropertyChanged(nameof(SelectedStoryboardPropNames));
                    OnPropertyChanged(nameof(HasSelectedStoryboardVideo));
                    return;
                }

                // The outgoing shot's id, edit-state key and edit mode are captured before the
                // field changes, because they are compared with the new selection below.
                var previousStoryboardId = selectedStoryboard?.StoryboardId ?? string.Empty;
                var previousEditStateKey = selectedStoryboard == null ? string.Empty : BuildStoryboardEditStateKey(selectedStoryboard);
                var wasEditing = IsEditingStoryboardPrompt;
                // Saving must run before reassignment so the pending prompt is stored for the old
                // shot; loading runs after it so the prompt shown belongs to the new shot.
                SaveSelectedStoryboardEditState();
                selectedStoryboard = value;
                UpdateStoryboardSelectionState(selectedStoryboard);
                LoadSelectedStoryboardEditState();
                var selectedEditStateKey = selectedStoryboard == null ? string.Empty : BuildStoryboardEditStateKey(selectedStoryboard);
                // Edit mode survives only when the new selection has the same non-blank edit-state
                // key, ignoring case. Switching from a shot being edited to a different shot turns
                // editing off, and so does any change from a null selection, whose key is empty.
                IsEditingStoryboardPrompt = wasEditing &&
                    !string.IsNullOrWhiteSpace(previousEditStateKey) &&
                    string.Equals(previousEditStateKey, selectedEditStateKey, StringComparison.OrdinalIgnoreCase);
                OnPropertyChanged(nameof(SelectedStoryboard));
                OnPropertyChanged(nameof(SelectedStoryboardCover));
                OnPropertyChanged(nameof(SelectedStoryboardVideoUrl));
                OnPropertyChanged(nameof(SelectedStoryboardDescription));
                OnPropertyChanged(nameof(SelectedStoryboardRoleNames));
                OnPropertyChanged(nameof(SelectedStoryboardSceneNames));
                OnPropertyChanged(nameof(SelectedStoryboardPropNames));
                OnPropertyChanged(nameof(HasSelectedStoryboardCover));
                OnPropertyChanged(nameof(HasSelectedStoryboardVideo));
                OnPropertyChanged(nameof(StoryboardPreviewTitle));
                OnPropertyChanged(nameof(FinalPreviewVideoUrl));
                OnPropertyChanged(nameof(FinalPreviewCover));
                OnPropertyChanged(nameof(HasFinalPreviewVideo));
                // Both commands depend on whether a video URL is available, and the selection
                // change can alter that.
                OpenSelectedStoryboardVideoCommand.RaiseCanExecuteChanged();
                OpenFinalPreviewVideoCommand.RaiseCanExecuteChanged();
                var currentStoryboardId = selectedStoryboard?.StoryboardId ?? string.Empty;
                // History reloads only when the id really changes, ignoring case. Reassigning the
                // same shot, or moving between two shots with empty ids, skips the reload. The
                // task is discarded so the setter returns without waiting.
                if (!string.Equals(previousStoryboardId, currentStoryboardId, StringComparison.OrdinalIgnoreCase))
                    _ = LoadStoryboardHistoryAsync(currentStoryboardId);
            }
        }

        /// <summary>
        /// Flags every list item as selected or not. An item matches by StoryboardId (ignoring
        /// case) when the selection has an id, by Index when it has no id and an Index above zero,
        /// or by reference. A null selection clears all flags. For example, a selection with an
        /// empty id and Index 3 highlights every item whose Index is 3.
        /// </summary>
        private void UpdateStoryboardSelectionState(StoryboardSceneItem? selectedItem)
        {
            var selectedKey = selectedItem?.StoryboardId ?? string.Empty;
            var selectedIndex = selectedItem?.Index ?? 0;
            foreach (var item in StoryboardItems)
            {
                var isSelected = selectedItem != null &&
                                 ((!string.IsNullOrWhiteSpace(selectedKey) && string.Equals(item.StoryboardId, selectedKey, StringComparison.OrdinalIgnoreCase)) ||
                                  (string.IsNullOrWhiteSpace(selectedKey) && selectedIndex > 0 && item.Index == selectedIndex) ||
                                  ReferenceEquals(item, selectedItem));
                item.IsSelected = isSelected;
            }

            // A selection that is not in StoryboardItems is never reached by the loop, so its flag
            // is set here.
            if (selectedItem != null && !StoryboardItems.Contains(selectedItem))
                selectedItem.IsSelected = true;
        }

        /// <summary>
        /// Cover and video URL fall back to an empty string when nothing is selected or the value
        /// is null, so the Has flags below are false in that case.
        /// </summary>
        public string SelectedStoryboardCover => SelectedStoryboard?.CoverImage ?? string.Empty;

        public bool HasSelectedStoryboardCover => !string.IsNullOrWhiteSpace(SelectedStoryboardCover);

        public string SelectedStoryboardVideoUrl => SelectedStoryboard?.VideoUrl ?? string.Empty;

        public bool HasSelectedStoryboardVideo => !string.IsNullOrWhiteSpace(SelectedStoryboardVideoUrl);

        /// <summary>
        /// The popup preview URL, cover and visibility are kept apart from the selected shot and
        /// have private setters, so only this class changes them.
        /// </summary>
        public string PreviewVideoUrl
        {
            get => previewVideoUrl;
            private set => SetProperty(ref previewVideoUrl, value);
        }

        public string PreviewVideoCover
        {
            get => previewVideoCover;
            private set => SetProperty(ref previewVideoCover, value);
        }

        public bool ShowVideoPreviewPopup
        {
            get => showVideoPreviewPopup;
            private set => SetProperty(ref showVideoPreviewPopup, value);
        }

        /// <summary>
        /// Priority is the merged URL, then the selected shot's video, then the first item with a
        /// non-blank video, otherwise empty. For example, with no merged URL, a selected shot
        /// without video, and items 2 and 4 holding videos, item 2's URL is returned.
        /// </summary>
        public string FinalPreviewVideoUrl => string.IsNullOrWhiteSpace(FinalMergedVideoUrl)
            ? !string.IsNullOrWhiteSpace(SelectedStoryboard?.VideoUrl)
                ? SelectedStoryboard!.VideoUrl
                : StoryboardItems.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.VideoUrl))?.VideoUrl ??
                  string.Empty
            : FinalMergedVideoUrl;

        /// <summary>
        /// The cover does not look at the merged video: it takes the selected shot's cover, then
        /// the first non-blank cover in the list, otherwise empty.
        /// </summary>
        public string FinalPreviewCover => !string.IsNullOrWhiteSpace(SelectedStoryboard?.CoverImage)
            ? SelectedStoryboard!.CoverImage
            : StoryboardItems.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.CoverImage))?.CoverImage ??
              string.Empty;

        public bool HasFinalPreviewVideo => !string.IsNullOrWhiteSpace(FinalPreviewVideoUrl);

        /// <summary>
        /// 右侧详情使用的分镜短文（来自后端 prompt）。
        /// </summary>
        public string SelectedStoryboardDescription => !string.IsNullOrWhiteSpace(SelectedStoryboardPrompt)
            ? SelectedStoryboardPrompt
            : "请选择左侧分镜查看详情";

        public string SelectedStoryboardPrompt
        {
            get => selectedStoryboardPrompt;
            set
            {
                // The description and length are notified only when the prompt text actually
                // changes.
                if (SetProperty(ref selectedStoryboardPrompt, value))
                {
                    OnPropertyChanged(nameof(SelectedStoryboardDescription));
                    OnPropertyChanged(nameof(SelectedStoryboardPromptLength));
                }
            }
        }

        /// <summary>
        /// Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        /// counts as two.
        /// </summary>
        public int SelectedStoryboardPromptLength => SelectedStoryboardPrompt.Length;

        public bool IsEditingStoryboardPrompt
        {
            get => isEditingStoryboardPrompt;
            private set
            {
                // Read-only state and the button label both derive from this flag, so both are
                // refreshed when it flips.
                if (SetProperty(ref isEditingStoryboardPrompt, value))
                {
                    OnPropertyChanged(nameof(IsStoryboardPromptReadOnly));
                    OnPropertyChanged(nameof(StoryboardPromptEditButtonText));
                }
            }
        }

        public bool IsStoryboardPromptReadOnly => !IsEditingStoryboardPrompt;

        public string StoryboardPromptEditButtonText => IsEditingStoryboardPrompt ? "保存" : "编辑";

        /// <summary>
        /// 当前分镜绑定的角色名称列表（逗号拼接文案）。
        /// </summary>
        public string SelectedStoryboardRoleNames => BuildStoryboardAssetNames(SelectedStoryboardRoleAssets);

        public string SelectedStoryboardSceneNames => BuildStoryboardAssetNames(SelectedStoryboardSceneAssets);

        public string SelectedStoryboardPropNames => BuildStoryboardAssetNames(SelectedStoryboardPropAssets);

        /// <summary>
        /// 预览区标题：跟随当前分镜标题变化。
        /// </summary>
        public string StoryboardPreviewTitle => SelectedStoryboard == null
            ? "分镜预览"
            : $"{SelectedStoryboard.Title}预览";

        public string StoryboardSummary => $"分镜列表（{StoryboardItems.Count}）";

        public bool HasStoryboardItems => StoryboardItems.Count > 0;

        public bool HasStoryboardGenerating => StoryboardItems.Any(item => item.IsGenerating);

        /// <summary>
        /// True when any item is not ready, which includes items still generating. An empty list
        /// gives false for this and HasStoryboardGenerating.
        /// </summary>
        public bool HasUnfinishedStoryboard => StoryboardItems.Any(item => !item.IsReady);

        public bool HasStoryboardHistoryItems => StoryboardHistoryItems.Count > 0;

        /// <summary>
        /// The empty-history placeholder stays hidden while a load is running, even if the list is
        /// empty at that moment.
        /// </summary>
        public bool ShowStoryboardHistoryEmpty => !IsLoadingStoryboardHistory && !HasStoryboardHistoryItems;

        public bool IsLoadingStoryboardHistory
        {
            get => isLoadingStoryboardHistory;
            private set
            {
                if (SetProperty(ref isLoadingStoryboardHistory, value))
                    OnPropertyChanged(nameof(ShowStoryboardHistoryEmpty));
            }
        }

        public bool IsMergeWaiting
        {
            get => isMergeWaiting;
            private set
            {
                // Entering or leaving the merge wait changes overlay visibility, page
                // interactivity and command availability. The progress state is refreshed first,
                // and when the wait ends the progress is then reset.
                if (SetProperty(ref isMergeWaiting, value))
                {
                    OnPropertyChanged(nameof(ShowBusyOverlay));
                    OnPropertyChanged(nameof(ShowGlobalOverlay));
                    OnPropertyChanged(nameof(GlobalOverlayTitle));
                    OnPropertyChanged(nameof(GlobalOverlayMessage));
                    OnPropertyChanged(nameof(CanInteractWithCreatePage));
                    RaiseCreateInteractionCanExecuteChanged();
                    RefreshGlobalOverlayProgressState();
                    if (!value)
                        ResetGlobalOverlayProgress();
                }
            }
        }

        public string MergeWaitingMessage
        {
            get => mergeWaitingMessage;
            private set
            {
                // As with the storyboard waiting message, the overlay properties are notified on
                // every assignment.
                SetProperty(ref mergeWaitingMessage, value);
                OnPropertyChanged(nameof(GlobalOverlayMessage));
                OnPropertyChanged(nameof(GlobalOverlayProgressTitle));
            }
        }

        /// <summary>
        /// 显式别名，便于 XAML/文档引用。
        /// </summary>
        public string MergeWaitingMessageDisplay => MergeWaitingMessage;

        /// <summary>
        /// 合成完成后的最终视频 URL。
        /// 创作页和制作页播放它预览最新作品。
        /// </summary>
        public string FinalMergedVideoUrl
        {
            get => finalMergedVideoUrl;
            private set
            {
                // Dependent notifications and the command refresh happen only on a real change;
                // assigning the same URL returns early.
                if (!SetProperty(ref finalMergedVideoUrl, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasFinalMergedVideo));
                OnPropertyChanged(nameof(FinalPreviewVideoUrl));
                OnPropertyChanged(nameof(FinalPreviewCover));
                OnPropertyChanged(nameof(HasFinalPreviewVideo));
                OpenFinalPreviewVideoCommand.RaiseCanExecuteChanged();
            }
        }

        public bool HasFinalMergedVideo => !string.IsNullOrWhiteSpace(FinalMergedVideoUrl);

        /// <summary>
        /// 对应 mergeStatus/final-video 输出（7 生成中 / 8 成功 / 12 失败）。
        /// </summary>
        public int FinalVideoStatus
        {
            get => finalVideoStatus;
            private set
            {
                // Only codes 7, 8 and 12 map to pending, ready and failed. Any other value, such
                // as 0, leaves all three flags false.
                if (!SetProperty(ref finalVideoStatus, value)) return;
                OnPropertyChanged(nameof(IsFinalVideoFailed));
                OnPropertyChanged(nameof(IsFinalVideoReady));
                OnPropertyChanged(nameof(IsFinalVideoPending));
            }
        }

        public bool IsFinalVideoPending => FinalVideoStatus == 7;

        public bool IsFinalVideoReady => FinalVideoStatus == 8;

        public bool IsFinalVideoFailed => FinalVideoStatus == 12;

        public string FinalVideoFailureReason
        {
            get => finalVideoFailureReason;
            private set => SetProperty(ref finalVideoFailureReason, value);
        }

        /// <summary>
        /// 最终作品标题。
        /// </summary>
        public string FinalWorkName
        {
            get => finalWorkName;
            set => SetProperty(ref finalWorkName, value);
        }

        public bool SubtitleEnabled
        {
            get => subtitleEnabled;
            set
            {
                // Turning subtitles on or off changes every preview value that reads
                // SubtitleEnabled and regenerates the preview image.
                if (SetProperty(ref subtitleEnabled, value))
                {
                    OnPropertyChanged(nameof(SubtitleSettingsSummary));
                    OnPropertyChanged(nameof(SubtitlePreviewText));
                    OnPropertyChanged(nameof(SubtitlePreviewFontSize));
                    OnPropertyChanged(nameof(SubtitlePreviewFontImageHeight));
                    OnPropertyChanged(nameof(SubtitlePreviewOpacity));
                    OnPropertyChanged(nameof(SubtitlePreviewFontImage));
                    OnPropertyChanged(nameof(HasSubtitlePreviewFontImage));
                    OnPropertyChanged(nameof(HasNoSubtitlePreviewFontImage));
                    RefreshSubtitlePreviewImage();
                }
            }
        }

        public double SubtitleFontSize
        {
            get => subtitleFontSize;
            set
            {
                // A size change refreshes the summary, preview size and image height, and
                // regenerates the preview image.
                if (SetProperty(ref subtitleFontSize, value))
                {
                    OnPropertyChanged(nameof(SubtitleSettingsSummary));
                    OnPropertyChanged(nameof(SubtitlePreviewFontSize));
                    OnPropertyChanged(nameof(SubtitlePreviewFontImageHeight));
                    RefreshSubtitlePreviewImage();
                }
            }
        }

        public double SubtitlePosition
        {
            get => subtitlePosition;
            set
            {
                // A position change affects only the position text and the small preview offset.
                if (SetProperty(ref subtitlePosition, value))
                {
                    OnPropertyChanged(nameof(SubtitlePositionText));
                    OnPropertyChanged(nameof(SubtitlePositionSmallPreviewTop));
                }
            }
        }

        /// <summary>
        /// The "0" format rounds to a whole number, so 36.6 shows as "37px".
        /// </summary>
        public string SubtitleSettingsSummary => SubtitleEnabled
            ? $"{SubtitleFontSize:0}px"
            : "未开启";

        public string SubtitlePreviewText => SubtitleEnabled
            ? "字幕预览"
            : "字幕已关闭";

        /// <summary>
        /// With subtitles off the preview uses a fixed size of 34, whatever SubtitleFontSize holds.
        /// </summary>
        public double SubtitlePreviewFontSize => SubtitleEnabled ? SubtitleFontSize : 34;

        /// <summary>
        /// Height is the preview size times 2.2, clamped to 34–132. A size of 40 gives 88, a size
        /// of 70 gives 154 clamped to 132, and the disabled size of 34 gives 74.8.
        /// </summary>
        public double SubtitlePreviewFontImageHeight => Math.Max(34, Math.Min(132, SubtitlePreviewFontSize * 2.2));

        public double SubtitlePreviewOpacity => SubtitleEnabled ? 1 : 0.45;

        /// <summary>
        /// When no style option is selected, null is passed together with the default colour given
        /// here.
        /// </summary>
        public string SubtitlePreviewForeground => ToWpfBrushColor(SelectedSubtitleStyle?.Foreground, "#FFFFFF");

        public string SubtitlePreviewOutline => ToWpfBrushColor(SelectedSubtitleStyle?.OutlineColor, "Transparent");

        public string SubtitlePreviewFontFamily => SelectedSubtitleFont?.PreviewFontFamily ?? "Microsoft YaHei UI";

        public string? SubtitlePreviewFontImage => subtitlePreviewImageUrl;

        /// <summary>
        /// The image is shown only when subtitles are enabled and an image URL exists; otherwise
        /// the companion flag below is true.
        /// </summary>
        public bool HasSubtitlePreviewFontImage => SubtitleEnabled && !string.IsNullOrWhiteSpace(SubtitlePreviewFontImage);

        public bool HasNoSubtitlePreviewFontImage => !HasSubtitlePreviewFontImage;

        public string SelectedSubtitleAnimationText => SelectedSubtitleAnimation?.Label ?? "无";

        public string SubtitlePositionText => $"{SubtitlePosition:0}";

        /// <summary>
        /// Maps position 0–100 to a top offset from 126 down to 0, so a higher position moves the
        /// subtitle up. For example, 100 gives 0, 25 gives 94.5 and 0 gives 126.
        /// </summary>
        public double SubtitlePositionSmallPreviewTop => ((100 - SubtitlePosition) / 100) * 126;

        /// <summary>
        /// Each selected option is the first with IsSelected set; when none is set the result is
        /// null and the fallbacks above apply, such as "无" or the default font and colours.
        /// </summary>
        public SubtitleOptionItem? SelectedSubtitleAnimation =>
            SubtitleAnimationOptions.FirstOrDefault(item => item.IsSelected);

        public SubtitleOptionItem? SelectedSubtitleStyle =>
            SubtitleStyleOptions.FirstOrDefault(item => item.IsSelected);

        public SubtitleOptionItem? SelectedSubtitleFont =>
            SubtitleFontOptions.FirstOrDefault(item => item.IsSelected);

        /// <summary>
        /// In step 2 the label follows the asset tab: tab 1 points to scenes and props, tab 2 to
        /// props, and any other tab to storyboard video. Steps outside 1–4 get the generic label.
        /// </summary>
        public string NextButtonText => CurrentStep switch
        {
            1 => "下一步生成角色/场景/道具",
            2 => CurrentAssetTab == 1
                        ? "下一步生成场景/道具"
                        : CurrentAssetTab == 2
                            ? "下一步生成道具"
                            : "下一步生成分镜视频",
            3 => "下一步合成视频",
            4 => "开始制作",
            _ => "下一步"
        };

        public int ScriptLength => ScriptContent.Length;

        /// <summary>
        /// Mirrors ScriptLimit as a property so a binding can show it next to ScriptLength.
        /// </summary>
        public int ScriptLimitValue => ScriptLimit;
    }
}
