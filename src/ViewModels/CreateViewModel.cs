/*
 * Holds the state of a four-step creation page as a WPF view model: the current step, the selected
 * asset tab, the asset editor bound to the selected character, scene or prop, and the overlays
 * shown while requests run. Most properties are computed from a few backing fields, so each setter
 * re-announces every property that depends on it and, where commands depend on it, re-evaluates
 * their CanExecute. CurrentAssetTab picks which of the three asset lists feeds CurrentAssetItems
 * and resets the selection; SelectedAsset then loads the editor fields, whose setters write edits
 * back into the selected item. Overlay title and message follow a fixed priority (merge, then
 * storyboard video, then storyboard, then the generic busy state), and step one's waiting overlay
 * suppresses the generic busy overlay.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels
{
    public sealed partial class CreateViewModel : ViewModelBase
    {
        // 内容上限固定为 5000
        private const int ScriptLimit = 5000;
        private bool isLoadingStyles;
        private Task loadStyleOptionsTask;
        private CancellationTokenSource activeRequestCancellation;

        // 统一管理创作页异步请求状态。
        private bool isBusy;

        // 资产卡片状态
        private bool isBatchGeneratingAssetImages;
        /// <summary>
        /// Together with isBatchGeneratingAssetImages this feeds IsImageGenerationBusy, which is
        /// true while either a single-asset generation or a batch generation is running.
        /// </summary>
        private bool isGeneratingSelectedAssetImage;
        private bool isExpandingAssetPrompt;

        private bool isStoryboardVideoWaiting;
        private bool isLoadingStoryboardHistory;
        private bool showVideoPreviewPopup;
        private CancellationTokenSource subtitlePreviewCancellation;
        private CreateAssetItem selectedAsset;

        public ObservableCollection<AiCreationStepOption> Steps { get; }

        public ObservableCollection<CreateAssetTabOption> AssetTabs { get; }

        public ObservableCollection<VideoScriptStyleOption> StyleOptions { get; }

        public ObservableCollection<VideoClarityOption> ClarityOptions { get; }

        public ObservableCollection<VideoRatioOption> RatioOptions { get; }

        /// <summary>
        /// CurrentAssetTab chooses which of these three lists the editor works on: 1 for
        /// characters, 2 for scenes, 3 for props.
        /// </summary>
        public ObservableCollection<CreateAssetItem> CharacterItems { get; }

        public ObservableCollection<CreateAssetItem> SceneItems { get; }

        public ObservableCollection<CreateAssetItem> PropItems { get; }

        public ObservableCollection<StoryboardSceneItem> StoryboardItems { get; }

        public ObservableCollection<StoryboardRelationAsset> SelectedStoryboardRoleAssets { get; }

        public ObservableCollection<StoryboardRelationAsset> SelectedStoryboardSceneAssets { get; }

        public ObservableCollection<StoryboardRelationAsset> SelectedStoryboardPropAssets { get; }

        public ObservableCollection<StoryboardHistoryVideoItem> StoryboardHistoryItems { get; }

        public ObservableCollection<SubtitleOptionItem> SubtitleAnimationOptions { get; }

        public ObservableCollection<SubtitleOptionItem> SubtitleStyleOptions { get; }

        public ObservableCollection<SubtitleOptionItem> SubtitleFontOptions { get; }

        /// <summary>
        /// Scans StyleOptions in order and returns the position of the first option flagged
        /// IsSelected; an empty list or no flagged option gives -1, and if several are flagged only
        /// the first counts. It is computed on every read, so bindings see a new value only when a
        /// change notification for this name is raised.
        /// </summary>
        public int SelectedStyleIndex
        {
            get
            {
                for (var i = 0; i < StyleOptions.Count; i++)
                {
                    if (StyleOptions[i].IsSelected)
                    {
                        return i;
                    }
                }

                return -1;
            }
        }

        // Step1 样式
        public RelayCommand SelectStyleCommand { get; }

        public RelayCommand SelectClarityCommand { get; }

        public RelayCommand SelectRatioCommand { get; }

        public RelayCommand ImportDocumentCommand { get; }

        public RelayCommand CreateCommand { get; }

        public RelayCommand ClearScriptContentCommand { get; }

        public RelayCommand SelectAssetTabCommand { get; }

        public ICommand PrimaryActionCommand { get; }

        public ICommand SecondaryActionCommand { get; }

        public RelayCommand TertiaryActionCommand { get; }

        public RelayCommand OpenAssetCommand { get; }

        public ICommand DeleteAssetCommand { get; }

        public ICommand SaveAssetCommand { get; }

        public ICommand GenerateSelectedAssetCommand { get; }

        public ICommand ExpandAssetPromptCommand { get; }

        public RelayCommand ClearAssetDescriptionCommand { get; }

        public RelayCommand CustomGenerateCommand { get; }

        public RelayCommand SelectAiAssetGenerationModeCommand { get; }

        public ICommand SelectReferenceImageCommand { get; }

        public RelayCommand DeleteReferenceImageCommand { get; }

        public RelayCommand AssociateAliasCommand { get; }

        public RelayCommand CancelAssetEditCommand { get; }

        public ICommand NextStepCommand { get; }

        public RelayCommand PreviousStepCommand { get; }

        public RelayCommand SelectStoryboardCommand { get; }

        public RelayCommand OpenSelectedStoryboardVideoCommand { get; }

        public RelayCommand OpenFinalPreviewVideoCommand { get; }

        public RelayCommand CloseVideoPreviewCommand { get; }

        public ICommand RefreshStoryboardCommand { get; }

        public ICommand RegenerateStoryboardCommand { get; }

        public ICommand BatchGenerateVideoCommand { get; }

        public ICommand GenerateSelectedStoryboardCommand { get; }

        public RelayCommand ToggleStoryboardPromptEditCommand { get; }

        public ICommand AddStoryboardAssetCommand { get; }

        public RelayCommand DeleteStoryboardAssetCommand { get; }

        public ICommand UseStoryboardHistoryCommand { get; }

        public RelayCommand SelectSubtitleAnimationCommand { get; }

        public RelayCommand SelectSubtitleStyleCommand { get; }

        public RelayCommand SelectSubtitleFontCommand { get; }

        /// <summary>
        /// Every assignment passes through LimitScriptContent before it is stored, so the stored
        /// text is whatever that method returns for the incoming value; ScriptLength is
        /// re-announced only when the stored text actually differs from the previous one.
        /// </summary>
        public string ScriptContent
        {
            get => scriptContent;
            set
            {
                if (SetProperty(ref scriptContent, LimitScriptContent(value)))
                {
                    OnPropertyChanged(nameof(ScriptLength));
                }
            }
        }

        public bool IsLoadingStyles
        {
            get => isLoadingStyles;
            private set => SetProperty(ref isLoadingStyles, value);
        }

        /// <summary>
        /// Changing this flag alters the busy overlay, the global overlay, its title and message,
        /// page interactivity and HasActiveRequest, all computed from it, so each is re-announced
        /// here and command availability is re-evaluated; assigning the same value again does
        /// nothing.
        /// </summary>
        public bool IsBusy
        {
            get => isBusy;
            private set
            {
                if (SetProperty(ref isBusy, value))
                {
                    OnPropertyChanged(nameof(ShowBusyOverlay));
                    OnPropertyChanged(nameof(ShowGlobalOverlay));
                    OnPropertyChanged(nameof(GlobalOverlayTitle));
                    OnPropertyChanged(nameof(GlobalOverlayMessage));
                    OnPropertyChanged(nameof(CanInteractWithCreatePage));
                    OnPropertyChanged(nameof(HasActiveRequest));
                    RaiseCreateInteractionCanExecuteChanged();
                    RefreshGlobalOverlayProgressState();
                }
            }
        }

        /// <summary>
        /// The generic busy overlay appears only when no more specific overlay applies: step one's
        /// waiting overlay, storyboard waiting, storyboard video waiting and merge waiting each
        /// take its place. Example: IsBusy true with IsStoryboardWaiting true gives false here,
        /// while ShowGlobalOverlay stays true through the storyboard flag.
        /// </summary>
        public bool ShowBusyOverlay => IsBusy && !ShowStepOneWaitingOverlay && !IsStoryboardWaiting && !IsStoryboardVideoWaiting && !IsMergeWaiting;

        /// <summary>
        /// Step one's waiting overlay is not part of this check, so while it covers a busy request
        /// both this and ShowBusyOverlay are false and CanInteractWithCreatePage stays true.
        /// </summary>
        public bool ShowGlobalOverlay => IsStoryboardWaiting || IsStoryboardVideoWaiting || IsMergeWaiting || ShowBusyOverlay;

        public bool ShowStepOneWaitingOverlay => IsStepOneVisible && isStepOneWaiting;

        // 第 1 步的等待遮罩是独立状态，不能依赖 IsBusy 转折点来判断，否则剧本/资产场景会互相抢占显示。
        private bool isStepOneWaiting;

        private double stepOneProgress;

        public double StepOneProgress => stepOneProgress;

        public int StepOneProgressStepIndex => stepOneProgressStepIndex;

        /// <summary>
        /// Math.Round rounds halves to the nearest even number by default, so 42.5 shows as 42% and
        /// 43.5 as 44%; the value is not clamped here.
        /// </summary>
        public string StepOneProgressText => $"{Math.Round(stepOneProgress):0}%";

        private int stepOneProgressStepIndex;

        public string StepOneProgressTitle => stepOneProgressTitle;

        /// <summary>
        /// A fresh five-entry array is built on every read; StepOneVisibleProgressSteps picks
        /// entries from it by position.
        /// </summary>
        public IReadOnlyList<string> StepOneProgressSteps => new[] { "剧本解析", "角色提取", "场景提取", "道具提取", "细节优化..." };

        /// <summary>
        /// Titles before stepOneProgressStepIndex are marked done, the title at it is marked
        /// current, and only titles up to the current one are kept. Example: with index 2 the first
        /// three titles appear, two done and one current; with index 5 or more all five appear as
        /// done; a negative index yields an empty list.
        /// </summary>
        public IEnumerable<CreationProgressStepItem> StepOneVisibleProgressSteps => StepOneProgressSteps
            .Select((title, index) => new CreationProgressStepItem(
                title,
                index < stepOneProgressStepIndex,
                index == stepOneProgressStepIndex))
            .Take(Math.Min(stepOneProgressStepIndex + 1, StepOneProgressSteps.Count));

        private DispatcherTimer stepOneProgressTimer;

        private double globalOverlayProgress;

        public double GlobalOverlayProgress => globalOverlayProgress;

        public int GlobalOverlayProgressStepIndex => globalOverlayProgressStepIndex;

        public string GlobalOverlayProgressText => $"{Math.Round(globalOverlayProgress):0}%";

        private int globalOverlayProgressStepIndex;

        public string GlobalOverlayProgressTitle => GlobalOverlayMessage;

        /// <summary>
        /// Rebuilt by BuildGlobalOverlayProgressSteps on every read; the BusyMessage setter
        /// re-announces this list and the visible list derived from it.
        /// </summary>
        public IReadOnlyList<string> GlobalOverlayProgressSteps => BuildGlobalOverlayProgressSteps();

        /// <summary>
        /// Same rule as the step one list: titles before globalOverlayProgressStepIndex are done,
        /// the one at it is current, and Take caps the result at the list length, so index 0 shows
        /// only the first title as current.
        /// </summary>
        public IEnumerable<CreationProgressStepItem> GlobalOverlayVisibleProgressSteps => GlobalOverlayProgressSteps
            .Select((title, index) => new CreationProgressStepItem(
                title,
                index < globalOverlayProgressStepIndex,
                index == globalOverlayProgressStepIndex))
            .Take(Math.Min(globalOverlayProgressStepIndex + 1, GlobalOverlayProgressSteps.Count));

        private DispatcherTimer globalOverlayProgressTimer;

        /// <summary>
        /// Checks the waiting flags in a fixed order, merge first, then storyboard video, then
        /// storyboard; when several are set, the first one in that order decides the title, and the
        /// generic title covers a plain busy request or no flag at all.
        /// </summary>
        public string GlobalOverlayTitle
        {
            get
            {
                if (IsMergeWaiting)
                {
                    return "成片合成中";
                }

                if (IsStoryboardVideoWaiting)
                {
                    return "分镜视频生成中";
                }

                if (IsStoryboardWaiting)
                {
                    return "分镜生成中";
                }

                return "处理中";
            }
        }

        /// <summary>
        /// Uses the same priority as GlobalOverlayTitle, so title and message always describe the
        /// same state; for a plain busy request the text comes from BusyMessage.
        /// </summary>
        public string GlobalOverlayMessage
        {
            get
            {
                if (IsMergeWaiting)
                {
                    return MergeWaitingMessageDisplay;
                }

                if (IsStoryboardVideoWaiting)
                {
                    return StoryboardVideoWaitingMessageDisplay;
                }

                if (IsStoryboardWaiting)
                {
                    return StoryboardWaitingMessageDisplay;
                }

                return BusyMessageDisplay;
            }
        }

        /// <summary>
        /// The page accepts input only while no global overlay is shown; the IsBusy,
        /// IsStoryboardWaiting and IsStoryboardVideoWaiting setters re-announce this whenever they
        /// change.
        /// </summary>
        public bool CanInteractWithCreatePage => !ShowGlobalOverlay;

        /// <summary>
        /// True only when a request is running and has a cancellation source: a busy state without
        /// a source, or a source left in place after IsBusy clears, both give false.
        /// </summary>
        public bool HasActiveRequest => IsBusy && activeRequestCancellation != null;

        public bool IsImageGenerationBusy => isGeneratingSelectedAssetImage || isBatchGeneratingAssetImages;

        /// <summary>
        /// The setter also re-announces ExpandAssetPromptButtonText, whose label switches to the
        /// in-progress text while expansion runs.
        /// </summary>
        public bool IsExpandingAssetPrompt
        {
            get => isExpandingAssetPrompt;
            private set
            {
                if (SetProperty(ref isExpandingAssetPrompt, value))
                {
                    OnPropertyChanged(nameof(ExpandAssetPromptButtonText));
                }
            }
        }

        public string ExpandAssetPromptButtonText => IsExpandingAssetPrompt ? "AI扩写中..." : "AI扩写";

        public string ScriptId
        {
            get => scriptId;
            private set => SetProperty(ref scriptId, value);
        }

        /// <summary>
        /// A real step change first runs UpdateStepState, then re-announces the step visibility
        /// flags, step one's waiting overlay, the next-button text and CanMovePrevious; the
        /// previous-step command is refreshed last so its enabled state matches the new step.
        /// </summary>
        public int CurrentStep
        {
            get => currentStep;
            private set
            {
                if (SetProperty(ref currentStep, value))
                {
                    UpdateStepState();
                    OnPropertyChanged(nameof(IsStepOneVisible));
                    OnPropertyChanged(nameof(IsStepTwoVisible));
                    OnPropertyChanged(nameof(IsStepThreeVisible));
                    OnPropertyChanged(nameof(IsStepFourVisible));
                    OnPropertyChanged(nameof(ShowStepOneWaitingOverlay));
                    OnPropertyChanged(nameof(NextButtonText));
                    OnPropertyChanged(nameof(CanMovePrevious));
                    PreviousStepCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Assigning the current tab again returns at once and keeps the selection. Otherwise each
        /// tab option's IsSelected is set to whether its Index equals the new value, every
        /// tab-dependent label and layout value is re-announced, and the selection is cleared
        /// before EnsureSelectedAsset runs against the new tab's list.
        /// </summary>
        public int CurrentAssetTab
        {
            get => currentAssetTab;
            private set
            {
                if (!SetProperty(ref currentAssetTab, value))
                {
                    return;
                }

                foreach (var item in AssetTabs)
                {
                    item.IsSelected = item.Index == value;
                }

                OnPropertyChanged(nameof(CurrentAssetTitle));
                OnPropertyChanged(nameof(CurrentAssetHint));
                OnPropertyChanged(nameof(CurrentAssetEmptyText));
                OnPropertyChanged(nameof(CurrentAssetItems));
                OnPropertyChanged(nameof(CurrentAssetActionLabel));
                OnPropertyChanged(nameof(CurrentAssetSummary));
                OnPropertyChanged(nameof(SaveAssetButtonText));
                OnPropertyChanged(nameof(AssetNameLabel));
                OnPropertyChanged(nameof(AssetAliasLabel));
                OnPropertyChanged(nameof(AssetAliasActionText));
                OnPropertyChanged(nameof(AssetDescriptionPlaceholder));
                OnPropertyChanged(nameof(IsCharacterAssetTab));
                OnPropertyChanged(nameof(AssetAliasTitleRowHeight));
                OnPropertyChanged(nameof(AssetAliasInputRowHeight));
                OnPropertyChanged(nameof(AssetAliasSpacingRowHeight));
                OnPropertyChanged(nameof(AssetGenerationTitle));
                OnPropertyChanged(nameof(AiAssetGenerationDescription));
                OnPropertyChanged(nameof(CustomAssetGenerationDescription));
                OnPropertyChanged(nameof(CustomGenerateButtonText));
                OnPropertyChanged(nameof(ReferenceImageSectionTitle));
                OnPropertyChanged(nameof(ReferenceImageActionText));
                OnPropertyChanged(nameof(AssetDescriptionLabel));
                OnPropertyChanged(nameof(NextButtonText));
                OnPropertyChanged(nameof(PreviewTitle));
                OnPropertyChanged(nameof(PreviewHint));
                OnPropertyChanged(nameof(HasPreviewImage));
                // Clearing first runs the SelectedAsset setter with null whenever an asset was
                // selected, which empties the name, alias and description fields, so none of the
                // previous tab's values linger if the new tab yields no selection.
                SelectedAsset = null;
                EnsureSelectedAsset();
            }
        }

        /// <summary>
        /// On a real change the asset is passed to EnsureReferenceImages, its name, alias and
        /// description are loaded into the editor fields, VoiceName is taken from ExtractVoiceName
        /// of its description, and then the snapshot is captured and the preview and
        /// reference-image properties are re-announced. A null value leaves name, alias and
        /// description as empty strings.
        /// </summary>
        public CreateAssetItem SelectedAsset
        {
            get => selectedAsset;
            private set
            {
                if (SetProperty(ref selectedAsset, value))
                {
                    EnsureReferenceImages(value);
                    // Read before AssetDescription writes the shown text back into the item.
                    var description = value?.Description;
                    AssetName = value?.Name ?? string.Empty;
                    AssetAlias = value?.Alias ?? string.Empty;
                    // Only the character tab shows the description through
                    // StripVoiceNameFromDescription; other tabs show it as stored, with null
                    // turned into an empty string.
                    AssetDescription = CurrentAssetTab == 1
                        ? StripVoiceNameFromDescription(description)
                        : description ?? string.Empty;
                    VoiceName = ExtractVoiceName(description);
                    // Runs after the editor fields already hold the new asset's values.
                    CaptureSelectedAssetSnapshot();
                    OnPropertyChanged(nameof(SelectedAssetDescriptionLength));
                    OnPropertyChanged(nameof(PreviewImage));
                    OnPropertyChanged(nameof(HasPreviewImage));
                    OnPropertyChanged(nameof(SelectedReferenceImages));
                    OnPropertyChanged(nameof(CanAddReferenceImage));
                }
            }
        }

        /// <summary>
        /// An edit is written straight into the selected item; with no selection, or an unchanged
        /// value, only the field itself changes.
        /// </summary>
        public string AssetName
        {
            get => assetName;
            set
            {
                if (SetProperty(ref assetName, value) && SelectedAsset != null)
                {
                    SelectedAsset.Name = value;
                }
            }
        }

        /// <summary>
        /// Besides writing through to the selected item, this re-announces AssetAliasActionText so
        /// the alias count in the label follows the text.
        /// </summary>
        public string AssetAlias
        {
            get => assetAlias;
            set
            {
                if (SetProperty(ref assetAlias, value) && SelectedAsset != null)
                {
                    SelectedAsset.Alias = value;
                    OnPropertyChanged(nameof(AssetAliasActionText));
                }
            }
        }

        /// <summary>
        /// Writes through to the selected item; the length counter is re-announced only when an
        /// asset is selected.
        /// </summary>
        public string AssetDescription
        {
            get => assetDescription;
            set
            {
                if (SetProperty(ref assetDescription, value) && SelectedAsset != null)
                {
                    SelectedAsset.Description = value;
                    OnPropertyChanged(nameof(SelectedAssetDescriptionLength));
                }
            }
        }

        public string VoiceName
        {
            get => voiceName;
            set => SetProperty(ref voiceName, value);
        }

        /// <summary>
        /// Unlike most setters here, these notifications are raised on every assignment, even when
        /// the text is unchanged, so assigning the same message again still refreshes the overlay
        /// message, its step lists and the progress state.
        /// </summary>
        public string BusyMessage
        {
            get => busyMessage;
            private set
            {
                SetProperty(ref busyMessage, value);
                OnPropertyChanged(nameof(GlobalOverlayMessage));
                OnPropertyChanged(nameof(GlobalOverlayProgressTitle));
                OnPropertyChanged(nameof(GlobalOverlayProgressSteps));
                OnPropertyChanged(nameof(GlobalOverlayVisibleProgressSteps));
                RefreshGlobalOverlayProgressState();
            }
        }

        public string BusyMessageDisplay => BusyMessage;

        private bool isStoryboardWaiting;

        /// <summary>
        /// Re-announces the same overlay properties as the IsBusy setter;
        /// ResetGlobalOverlayProgress runs only on the change to false, after the progress state
        /// has been refreshed.
        /// </summary>
        public bool IsStoryboardWaiting
        {
            get => isStoryboardWaiting;
            private set
            {
                if (SetProperty(ref isStoryboardWaiting, value))
                {
                    OnPropertyChanged(nameof(ShowBusyOverlay));
                    OnPropertyChanged(nameof(ShowGlobalOverlay));
                    OnPropertyChanged(nameof(GlobalOverlayTitle));
                    OnPropertyChanged(nameof(GlobalOverlayMessage));
                    OnPropertyChanged(nameof(CanInteractWithCreatePage));
                    RaiseCreateInteractionCanExecuteChanged();
                    RefreshGlobalOverlayProgressState();
                    if (!value)
                    {
                        ResetGlobalOverlayProgress();
                    }
                }
            }
        }

        /// <summary>
        /// Re-announces the overlay message and progress title on every assignment; the text is
        /// shown only while storyboard waiting is the highest-priority active flag.
        /// </summary>
        public string StoryboardWaitingMessage
        {
            get => storyboardWaitingMessage;
            private set
            {
                SetProperty(ref storyboardWaitingMessage, value);
                OnPropertyChanged(nameof(GlobalOverlayMessage));
                OnPropertyChanged(nameof(GlobalOverlayProgressTitle));
            }
        }

        public string StoryboardWaitingMessageDisplay => StoryboardWaitingMessage;

        /// <summary>
        /// Same pattern as IsStoryboardWaiting: overlay properties and command availability are
        /// refreshed on any change, and the global progress is reset only when the flag turns off.
        /// </summary>
        public bool IsStoryboardVideoWaiting
        {
            get => isStoryboardVideoWaiting;
            private set
            {
                if (SetProperty(ref isStoryboardVideoWaiting, value))
                {
                    OnPropertyChanged(nameof(ShowBusyOverlay));
                    OnPropertyChanged(nameof(ShowGlobalOverlay));
                    OnPropertyChanged(nameof(GlobalOverlayTitle));
                    OnPropertyChanged(nameof(GlobalOverlayMessage));
                    OnPropertyChanged(nameof(CanInteractWithCreatePage));
                    RaiseCreateInteractionCanExecuteChanged();
                    RefreshGlobalOverlayProgressState();
                    if (!value)
                    {
                        ResetGlobalOverlayProgress();
                    }
                }
            }
        }

        private bool isMergeWaiting;

        public bool IsStepOneVisible => CurrentStep == CreationStep.Script;

        public bool IsStepTwoVisible => CurrentStep == CreationStep.Assets;

        public bool IsStepThreeVisible => CurrentStep == CreationStep.Storyboard;

        public bool IsStepFourVisible => CurrentStep == CreationStep.FinalVideo;

        /// <summary>
        /// Evaluates to true on every step after the first, whatever the asset tab, and false on
        /// step one.
        /// </summary>
        public bool CanMovePrevious => CurrentStep > CreationStep.Script || (CurrentStep == CreationStep.Assets && CurrentAssetTab > 1);

        public string CurrentAssetTitle => CurrentAssetTab switch
        {
            1 => "角色",
            2 => "场景",
            3 => "道具",
            _ => string.Empty
        };

        public string CurrentAssetHint => CurrentAssetTab switch
        {
            1 => "请先完成角色图片生成，再继续下一步。",
            2 => "请先完成场景图片生成，再继续下一步。",
            3 => "请先完成道具图片生成，再继续下一步。",
            _ => string.Empty
        };

        public string CurrentAssetEmptyText => CurrentAssetTab switch
        {
            1 => "选择角色",
            2 => "选择场景",
            3 => "选择道具",
            _ => "选择素材"
        };

        public string CurrentAssetActionLabel => CurrentAssetTab switch
        {
            1 => "新增角色",
            2 => "新增场景",
            3 => "新增道具",
            _ => "名称"
        };

        /// <summary>
        /// Tab values outside 1 to 3 fall back to the character list, so bindings always receive a
        /// collection; CurrentAssetSummary counts whichever list is returned.
        /// </summary>
        public ObservableCollection<CreateAssetItem> CurrentAssetItems => CurrentAssetTab switch
        {
            1 => CharacterItems,
            2 => SceneItems,
            3 => PropItems,
            _ => CharacterItems
        };

        /// <summary>
        /// Example: on tab 3 with four props the summary joins the prop title with the count 4.
        /// </summary>
        public string CurrentAssetSummary => $"当前{CurrentAssetTitle}{CurrentAssetItems.Count}个";

        public string SaveAssetButtonText => CurrentAssetTab switch
        {
            1 => "保存角色",
            2 => "保存场景",
            3 => "保存道具",
            _ => "保存素材"
        };

        public string AssetNameLabel => CurrentAssetTab switch
        {
            1 => "角色",
            2 => "场景",
            3 => "道具",
            _ => "素材"
        };

        public string AssetAliasLabel => CurrentAssetTab == 1 ? "角色别名" : "素材名称";

        /// <summary>
        /// Outside the character tab the label is fixed; on it, the alias text is split on commas,
        /// entries are trimmed and blanks dropped. Example: "A, ,B" counts two, so the label
        /// carries (2); text made only of commas or spaces counts zero and gets the plain label.
        /// </summary>
        public string AssetAliasActionText
        {
            get
            {
                if (CurrentAssetTab != 1)
                {
                    return "可选填写";
                }

                var aliasCount = AssetAlias.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Length;
                return aliasCount > 0 ? $"关联别名({aliasCount})" : "关联别名";
            }
        }

        public bool IsCharacterAssetTab => CurrentAssetTab == 1;

        /// <summary>
        /// On tabs other than characters the three alias rows collapse to zero height, hiding the
        /// alias title, input and spacing; on the character tab they take automatic height, 42 and
        /// 14.
        /// </summary>
        public GridLength AssetAliasTitleRowHeight => IsCharacterAssetTab ? GridLength.Auto : new GridLength(0);

        public GridLength AssetAliasInputRowHeight => IsCharacterAssetTab ? new GridLength(42) : new GridLength(0);

        public GridLength AssetAliasSpacingRowHeight => IsCharacterAssetTab ? new GridLength(14) : new GridLength(0);

        public string AssetGenerationTitle => CurrentAssetTab == 1 ? "角色形象生成" : "生成方式";

        public string AiAssetGenerationDescription => CurrentAssetTab switch
        {
            2 => "根据文字描述生成场景图片",
            3 => "根据文字描述生成道具图片",
            _ => "根据文字描述生成角色形象"
        };

        public string CustomAssetGenerationDescription => CurrentAssetTab switch
        {
            2 => "上传或选择现有场景图片",
            3 => "上传或选择现有道具图片",
            _ => "上传或选择现有角色形象"
        };

        public string CustomGenerateButtonText => CurrentAssetTab switch
        {
            1 => "选择角色图片",
            2 => "选择场景图片",
            3 => "选择道具图片",
            _ => "选择"
        };

        public bool IsAiAssetGenerationMode
        {
            get => isAiAssetGenerationMode;
            private set
            {
                if (SetProperty(ref isAiAssetGenerationMode, value))
                {
                    OnPropertyChanged(nameof(IsCustomAssetGenerationMode));
                    OnPropertyChanged(nameof(ShowReferenceImageList));
                    OnPropertyChanged(nameof(ReferenceImageSectionTitle));
                    OnPropertyChanged(nameof(ReferenceImageActionText));
                    OnPropertyChanged(nameof(ReferenceImageButtonText));
                    OnPropertyChanged(nameof(CanAddReferenceImage));
                    OnPropertyChanged(nameof(AssetDescriptionTitleRowHeight));
                    OnPropertyChanged(nameof(AssetDescriptionInputRowHeight));
                    OnPropertyChanged(nameof(AssetDescriptionActionsSpacingRowHeight));
                    OnPropertyChanged(nameof(AssetDescriptionActionsRowHeight));
                }
            }
        }

        public bool IsCustomAssetGenerationMode => !IsAiAssetGenerationMode;

        public bool ShowReferenceImageList => IsAiAssetGenerationMode;

        public string ReferenceImageSectionTitle => IsAiAssetGenerationMode ? "参考图（最多5张）" : "选择图片";

        public string ReferenceImageActionText => IsAiAssetGenerationMode ? "本地选择图片" : CustomGenerateButtonText;

        public string ReferenceImageButtonText => IsAiAssetGenerationMode ? "上传图片" : "选择图片";

        public string AssetDescriptionLabel => CurrentAssetTab switch
        {
            1 => "角色描述",
            2 => "场景描述",
            3 => "道具描述",
            _ => "选择"
        };

        /// <summary>
        /// Empty when nothing is selected or the asset has no image URL, which makes
        /// HasPreviewImage false.
        /// </summary>
        public string PreviewImage => SelectedAsset?.ImageUrl ?? string.Empty;

        public bool HasPreviewImage => !string.IsNullOrWhiteSpace(PreviewImage);

        /// <summary>
        /// Falls back to the shared emptyReferenceImages collection when nothing is selected, so
        /// bindings never receive null.
        /// </summary>
        public ObservableCollection<string> SelectedReferenceImages => SelectedAsset?.ReferenceImages ?? emptyReferenceImages;

        /// <summary>
        /// In AI mode an asset may hold at most five reference images, so with five present this is
        /// false; in custom mode the count is not checked and only a selection is needed.
        /// </summary>
        public bool CanAddReferenceImage => SelectedAsset != null
                                            && (IsCustomAssetGenerationMode || SelectedAsset.ReferenceImages.Count < 5);

        public string PreviewTitle => CurrentAssetTab switch
        {
            1 => "角色预览",
            2 => "场景预览",
            _ => "道具预览"
        };

        public string PreviewHint => CurrentAssetTab switch
        {
            1 => "请选择或生成角色图片",
            _ => "请选择或生成素材图片"
        };

        /// <summary>
        /// Counts the text as held in the editor, which on the character tab is the description
        /// after StripVoiceNameFromDescription.
        /// </summary>
        public int SelectedAssetDescriptionLength => AssetDescription.Length;

        public string AssetDescriptionPlaceholder => GetDefaultAssetDescription(CurrentAssetTab);

        /// <summary>
        /// The four description rows collapse to zero in custom mode; in AI mode they take
        /// automatic height, 220, 10 and 28.
        /// </summary>
        public GridLength AssetDescriptionTitleRowHeight => IsAiAssetGenerationMode
            ? GridLength.Auto
            : new GridLength(0);

        public GridLength AssetDescriptionInputRowHeight => IsAiAssetGenerationMode
            ? new GridLength(220)
            : new GridLength(0);

        public GridLength AssetDescriptionActionsSpacingRowHeight => IsAiAssetGenerationMode
            ? new GridLength(10)
            : new GridLength(0);

        public GridLength AssetDescriptionActionsRowHeight => IsAiAssetGenerationMode
            ? new GridLength(28)
            : new GridLength(0);

        private bool isSyncingSelectedStoryboard;
        private bool isEditingStoryboardPrompt;
        private int storyboardEmptyPollAttempts;
        /// <summary>
        /// DispatcherTimer raises its ticks on the dispatcher thread that created it, so tick
        /// handlers run on the UI thread alongside the bound collections.
        /// </summary>
        private readonly DispatcherTimer storyboardPollTimer;
        private readonly DispatcherTimer mergePollTimer;

        private const int MaxStoryboardEmptyPollAttempts = 24; // 空数据最多继续轮询 24 次
        private const int MaxStoryboardHistoryRefreshPendingPollAttempts = 24;
        /// <summary>
        /// Readonly callback taking a ComicCreationMode and returning a Task, so it can be assigned
        /// only during construction.
        /// </summary>
        private readonly Func<ComicCreationMode, Task> finalVideoSubmittedAsync;

        private StoryboardSceneItem selectedStoryboard;
    }
}
