/*
 * Backs the home screen: it holds the story prompt, runs the quick actions and the create flow,
 * and pages the sample dramas of the selected category into several balanced columns. The
 * constructor starts InitializeAsync without awaiting it; that loads the categories and then the
 * first page of the first category through LoadSamplesForCategoryAsync, which refresh,
 * pull-to-refresh and category clicks also use, while TryLoadMoreSamplesAsync appends later pages.
 * The IsLoading, IsRefreshing, IsLoadingMore and IsCreating flags keep loads from overlapping and
 * re-query the commands when they change. Any change to Samples, the column count or a measured
 * card height ends in RebuildSampleColumns, and the IsCreating setter starts and stops a
 * timer-driven progress overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace CyteVel.ViewModels
{
    public sealed class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Layout constants feed CalculateColumnCount: one column needs the card width plus one
        /// gap, except the last column, which needs no trailing gap.
        /// </summary>
        private const double SampleCardWidth = 248d;
        private const double SampleColumnGap = 12d;
        /// <summary>
        /// Page size for each samples request; a page that returns fewer items than this is taken
        /// as the last page.
        /// </summary>
        private const int SamplePageSize = 10;
        /// <summary>
        /// Cap applied by LimitPromptText whenever PromptText is set, whether the text is typed,
        /// imported or generated.
        /// </summary>
        private const int PromptTextMaxLength = 5000;
        private readonly Func<string, VideoSettingsOptions, ComicCreationMode, Task<bool>> _startHomeCreationAsync;
        private readonly Action<ComicDramaSample> _openSampleDetail;
        private readonly Func<bool> _getIsMember;
        private readonly Action _openMembership;
        private readonly AsyncRelayCommand _openAiCreationCommand;
        private readonly RelayCommand _openSampleDetailCommand;
        private readonly RelayCommand _quickActionCommand;
        private readonly RelayCommand _clearPromptCommand;
        private readonly AsyncRelayCommand _refreshCommand;
        private readonly AsyncRelayCommand _selectCategoryCommand;
        /// <summary>
        /// Rendered card heights reported by the view, keyed by sample Id. They are cleared when a
        /// category's first page is loaded and kept across load-more, so earlier cards keep their
        /// real heights.
        /// </summary>
        private readonly Dictionary<long, double> _measuredCardHeights = new Dictionary<long, double>();
        private ComicDramaCategory _currentCategory;
        private string _promptText = string.Empty;
        private string _selectedCategoryName = "首页";
        private string _statusMessage = "正在加载首页漫剧示例...";
        private bool _isCreating;
        private bool _isLoading;
        private bool _isLoadingMore;
        private bool _isRefreshing;
        /// <summary>
        /// Starts true so the first scroll to the bottom may try a second page before any page has
        /// been checked.
        /// </summary>
        private bool _hasMoreSamples = true;
        /// <summary>
        /// One-based number of the last page loaded without error; load-more requests the page
        /// after it.
        /// </summary>
        private int _currentSamplePage;
        /// <summary>
        /// Starts at 2, the same count CalculateColumnCount returns for a width that is unknown or
        /// not positive, so the columns exist before the view reports a width.
        /// </summary>
        private int _sampleColumnCount = 2;
        private VideoSettingsOptions _videoSettings;
        private double _creationProgress;
        private int _creationProgressStepIndex;
        private string _creationProgressTitle = "正在提取剧本信息...";
        private DispatcherTimer? _creationProgressTimer;

        public HomeViewModel(
            Func<string, VideoSettingsOptions, ComicCreationMode, Task<bool>> startHomeCreationAsync,
            Action<ComicDramaSample> openSampleDetail,
            Func<bool> getIsMember,
            Action openMembership)
        {
            _startHomeCreationAsync = startHomeCreationAsync;
            _openSampleDetail = openSampleDetail;
            _getIsMember = getIsMember;
            _openMembership = openMembership;
            AppLogger.Info($"HomeViewModel init. logFile={AppLogger.CurrentLogFilePath}, appId={AppConfig.AppId}");

            // The user label reads the static session, so each session change re-raises
            // CurrentUserId for the binding.
            AuthSessionService.SessionChanged += AuthSessionService_OnSessionChanged;

            // Each ActionKey must match a case in ExecuteQuickAction; an action whose key has no
            // case does nothing when clicked.
            QuickActions = new ObservableCollection<QuickAction>
            {
                new QuickAction
                {
                    ActionKey = "import_document",
                    Title = "导入文档",
                    IconSource = "/Assets/Images/home/home_export.png"
                },
                new QuickAction
                {
                    ActionKey = "ai_produce",
                    Title = "AI创作",
                    IconSource = "/Assets/Images/home/home_aiwrite.png"
                },
                new QuickAction
                {
                    ActionKey = "video_settings",
                    Title = "视频设置",
                    IconSource = "/Assets/Images/home/home_setting.png"
                }
            };
            Categories = new ObservableCollection<ComicDramaCategory>();
            Samples = new ObservableCollection<ComicDramaSample>();
            SampleColumns = new ObservableCollection<ObservableCollection<ComicDramaSample>>();
            // Creation is blocked while samples load or refresh and while a creation is already
            // running; the matching setters raise CanExecuteChanged so the button state follows.
            _openAiCreationCommand = new AsyncRelayCommand(
                _ => StartHomeCreationAsync(),
                _ => !IsLoading && !IsRefreshing && !IsCreating);
            _openSampleDetailCommand = new RelayCommand(
                parameter => OpenSampleDetail(parameter as ComicDramaSample),
                parameter => parameter is ComicDramaSample);
            _refreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsLoading && !IsRefreshing);
            // Category clicks are ignored during a load or refresh. RefreshSamplesAsync calls
            // LoadSamplesForCategoryAsync directly, so that call does not pass through this check.
            _selectCategoryCommand = new AsyncRelayCommand(
                parameter => LoadSamplesForCategoryAsync(parameter as ComicDramaCategory),
                parameter => parameter is ComicDramaCategory && !IsLoading && !IsRefreshing);
            _quickActionCommand = new RelayCommand(ExecuteQuickAction);
            _clearPromptCommand = new RelayCommand(_ => ClearPromptText());
            // Creates the two initial empty columns so the view has column collections to bind
            // before any width is reported.
            EnsureSampleColumns();

            // Fire-and-forget: InitializeAsync catches its own exceptions and reports them through
            // StatusMessage, so nothing waits on this task.
            _ = InitializeAsync();
        }

        public ObservableCollection<QuickAction> QuickActions { get; }

        public ObservableCollection<ComicDramaCategory> Categories { get; }

        public ObservableCollection<ComicDramaSample> Samples { get; }

        public ObservableCollection<ObservableCollection<ComicDramaSample>> SampleColumns { get; }

        public ICommand QuickActionCommand => _quickActionCommand;

        public ICommand ClearPromptCommand => _clearPromptCommand;

        public ICommand OpenAiCreationCommand => _openAiCreationCommand;

        public ICommand OpenSampleDetailCommand => _openSampleDetailCommand;

        public ICommand RefreshCommand => _refreshCommand;

        public ICommand SelectCategoryCommand => _selectCategoryCommand;

        public string CurrentUserId
        {
            get
            {
                // A missing session and a logged-out session both show the not-logged-in label.
                if (AuthSessionService.Current?.IsLoggedIn != true)
                {
                    return "未登录";
                }

                // Shows the user name and falls back to the user id when the name is blank.
                return string.IsNullOrWhiteSpace(AuthSessionService.Current.UserName)
                    ? AuthSessionService.Current.UserId
                    : AuthSessionService.Current.UserName;
            }
        }

        public string PromptText
        {
            get => _promptText;
            // The setter stores the truncated value, so a value of 6200 characters reads back as
            // its first 5000.
            set => SetProperty(ref _promptText, LimitPromptText(value));
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // Work runs only when the value actually changes, so setting it to its current
                // value neither re-queries the commands nor logs.
                if (SetProperty(ref _isLoading, value))
                {
                    _refreshCommand.RaiseCanExecuteChanged();
                    _selectCategoryCommand.RaiseCanExecuteChanged();
                    _openAiCreationCommand.RaiseCanExecuteChanged();
                    AppLogger.Info($"IsLoading changed. value={value}");
                }
            }
        }

        public bool IsCreating
        {
            get => _isCreating;
            private set
            {
                if (SetProperty(ref _isCreating, value))
                {
                    _openAiCreationCommand.RaiseCanExecuteChanged();
                    AppLogger.Info($"IsCreating changed. value={value}");
                    // The overlay follows this flag alone: setting it true resets and starts the
                    // progress timer, and setting it false stops the timer and resets the display.
                    if (value)
                    {
                        StartCreationOverlay();
                    }
                    else
                    {
                        StopCreationOverlay();
                    }
                }
            }
        }

        public double CreationProgress => _creationProgress;

        /// <summary>
        /// Whole-percent label for the overlay, for example 8 shows as "8%".
        /// </summary>
        public string CreationProgressText => $"{Math.Round(_creationProgress):0}%";

        public string CreationProgressTitle => _creationProgressTitle;

        /// <summary>
        /// The five overlay steps in display order. Each one spans 20% of the progress range in
        /// CreationProgressTimerOnTick.
        /// </summary>
        public IReadOnlyList<string> CreationProgressSteps => new[]
        {
            "剧本解析",
            "角色提取",
            "场景提取",
            "道具提取",
            "细节优化..."
        };

        /// <summary>
        /// Shows the steps up to and including the current one: steps before the index are marked
        /// done and the step at the index is marked current. With index 2, three items are shown:
        /// two done and one current.
        /// </summary>
        public IEnumerable<CreationProgressStepItem> VisibleCreationProgressSteps =>
            CreationProgressSteps
                .Select((title, index) => new CreationProgressStepItem(
                    title,
                    index < _creationProgressStepIndex,
                    index == _creationProgressStepIndex))
                .Take(Math.Min(_creationProgressStepIndex + 1, CreationProgressSteps.Count));

        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            private set
            {
                if (SetProperty(ref _isLoadingMore, value))
                {
                    AppLogger.Info($"IsLoadingMore changed. value={value}");
                }
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set
            {
                if (SetProperty(ref _isRefreshing, value))
                {
                    _refreshCommand.RaiseCanExecuteChanged();
                    _selectCategoryCommand.RaiseCanExecuteChanged();
                    _openAiCreationCommand.RaiseCanExecuteChanged();
                    AppLogger.Info($"IsRefreshing changed. value={value}");
                }
            }
        }

        public bool HasMoreSamples
        {
            get => _hasMoreSamples;
            private set
            {
                if (SetProperty(ref _hasMoreSamples, value))
                {
                    AppLogger.Info($"HasMoreSamples changed. value={value}");
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (SetProperty(ref _statusMessage, value))
                {
                    AppLogger.Info($"StatusMessage changed. value={value}");
                }
            }
        }

        public string SelectedCategoryName
        {
            get => _selectedCategoryName;
            private set
            {
                if (SetProperty(ref _selectedCategoryName, value))
                {
                    AppLogger.Info($"SelectedCategoryName changed. value={value}");
                }
            }
        }

        /// <summary>
        /// Called by the view with its width. Rebuilding happens only when the column count
        /// changes; width changes within the same count leave the columns as they are.
        /// </summary>
        public void UpdateSampleLayout(double availableWidth)
        {
            var columnCount = CalculateColumnCount(availableWidth);
            AppLogger.Info($"UpdateSampleLayout(viewModel). availableWidth={availableWidth:F2}, calculatedColumnCount={columnCount}, currentColumnCount={_sampleColumnCount}, sampleCount={Samples.Count}");
            if (columnCount == _sampleColumnCount)
            {
                return;
            }

            _sampleColumnCount = columnCount;
            RebuildSampleColumns();
        }

        public async Task TryLoadMoreSamplesAsync()
        {
            // Skips when no category has been loaded, when another load or refresh is running, or
            // when the last page was short, so scroll events arriving during a request never start
            // a second request.
            if (_currentCategory == null || IsLoading || IsLoadingMore || IsRefreshing || !HasMoreSamples)
            {
                return;
            }

            try
            {
                IsLoadingMore = true;
                // The page counter advances only after the request succeeds, so after a failure
                // the next scroll asks for the same page again.
                var nextPage = _currentSamplePage + 1;
                var category = _currentCategory;
                var page = await AiComicDramaApiClient.GetSamplesAsync(category.TypeId, nextPage, SamplePageSize);
                // A category switch or refresh started meanwhile owns the list, so this page is
                // dropped.
                if (!ReferenceEquals(category, _currentCategory) || IsLoading)
                {
                    return;
                }

                foreach (var sample in page)
                {
                    Samples.Add(sample);
                }

                _currentSamplePage = nextPage;
                // A full page of 10 keeps paging on; a page of 7 marks the end. If the total is an
                // exact multiple of 10, one more request returns an empty page before paging
                // stops.
                HasMoreSamples = page.Count >= SamplePageSize;
                // All columns are rebuilt rather than only the new cards being added, so new cards
                // go to whichever columns are shortest.
                RebuildSampleColumns();
                StatusMessage = HasMoreSamples ? "已加载更多剧例。" : "已加载全部剧例。";
            }
            catch (Exception ex)
            {
                AppLogger.Error("TryLoadMoreSamplesAsync failed.", ex);
                StatusMessage = "加载更多失败：" + ex.Message;
            }
            finally
            {
                IsLoadingMore = false;
            }
        }

        public async Task TryRefreshFromPullAsync()
        {
            // Unlike the refresh command, this also waits for a running load-more to finish.
            if (_currentCategory == null || IsLoading || IsRefreshing || IsLoadingMore)
            {
                return;
            }

            await RefreshSamplesAsync(_currentCategory);
        }

        public void ReportMeasuredCardHeight(long sampleId, double height)
        {
            // Heights of zero or less, which the view can report before a card is laid out, are
            // ignored.
            if (height <= 0)
            {
                return;
            }

            // Changes under 2 units are ignored, so an existing height of 300 followed by a report
            // of 301.5 causes no rebuild, while 303 is stored and rebuilds the columns.
            if (_measuredCardHeights.TryGetValue(sampleId, out var existingHeight) && Math.Abs(existingHeight - height) < 2d)
            {
                return;
            }

            _measuredCardHeights[sampleId] = height;
            // Each accepted report redistributes every sample, so a card can move to another
            // column once its real height is known.
            RebuildSampleColumns();
        }

        private void ExecuteQuickAction(object? parameter)
        {
            if (parameter is not QuickAction action)
            {
                return;
            }

            // Keys not listed here are ignored.
            switch (action.ActionKey)
            {
                case "import_document":
                    ImportDocument();
                    break;
                case "ai_produce":
                    OpenAiCreationDialog();
                    break;
                case "video_settings":
                    OpenVideoSettingsDialog();
                    break;
            }
        }

        private void OpenSampleDetail(ComicDramaSample? sample)
        {
            if (sample == null)
            {
                return;
            }

            try
            {
                AppLogger.Info($"HomeViewModel.OpenSampleDetail. sampleId={sample.Id}, name={sample.Name}, styleId={sample.StyleId}, ratio={sample.VideoRatio}");
                // The host callback opens the detail view; its exceptions are logged and shown in
                // the status line instead of reaching the command.
                _openSampleDetail(sample);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"HomeViewModel.OpenSampleDetail failed. sampleId={sample.Id}, name={sample.Name}", ex);
                StatusMessage = "打开示例详情失败：" + ex.Message;
            }
        }

        private void ImportDocument()
        {
            // A failed import with a blank message (for example, a cancelled file picker, if the
            // service reports it that way) returns silently; only a non-blank message shows a
            // warning.
            if (!DocumentImportService.TryImport(out var content, out var filePath, out var message))
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    StatusMessage = "导入文档失败：" + message;
                    System.Windows.MessageBox.Show(message, "导入文档失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }

                return;
            }

            // The length is checked before assignment because the PromptText setter truncates
            // silently; a 6200-character document keeps its first 5000 characters and shows the
            // toast.
            var isTruncated = content.Length > PromptTextMaxLength;
            PromptText = content;

            if (isTruncated)
            {
                ShowToast("文档内容超过5000字，已自动截取前5000字。");
            }

            StatusMessage = "已导入文档：" + Path.GetFileName(filePath);
        }

        private void OpenAiCreationDialog()
        {
            try
            {
                AppLogger.Info("OpenAiCreationDialog start.");
                var window = new AiScriptCreationWindow
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                // ShowDialog is modal, so this method waits here until the dialog closes.
                var result = window.ShowDialog();
                AppLogger.Info($"OpenAiCreationDialog finished. dialogResult={result}, hasResult={window.GeneratedResult != null}");
                // The prompt is replaced only when the dialog confirms and returns non-blank
                // script content; otherwise the current prompt stays as it is.
                if (result != true || window.GeneratedResult == null || string.IsNullOrWhiteSpace(window.GeneratedResult.ScriptContent))
                {
                    return;
                }

                PromptText = window.GeneratedResult.ScriptContent;
                StatusMessage = "AI剧本已生成并回填。";
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenAiCreationDialog crashed.", ex);
                StatusMessage = "打开AI创作失败：" + ex.Message;
            }
        }

        private async Task StartHomeCreationAsync()
        {
            if (string.IsNullOrWhiteSpace(PromptText))
            {
                ShowToast("请先输入故事内容。");
                return;
            }

            // The login prompt is awaited first, and the create flow continues only when it leaves
            // a signed-in session.
            if (AuthSessionService.Current?.IsLoggedIn != true)
            {
                await AuthSessionService.EnsureLoggedInAsync();
                if (AuthSessionService.Current?.IsLoggedIn != true)
                {
                    return;
                }
            }

            try
            {
                // The mode-selection dialog comes first; returning None means the user cancelled
                // and nothing is submitted.
                var selectedCreateMode = CreateViewModel.ShowCreateModeSelection();
                if (selectedCreateMode == ComicCreationMode.None)
                {
                    return;
                }

                var script = PromptText.Trim();
                // The auto-agent limit of 800 is checked on the trimmed script, so surrounding
                // whitespace does not count toward it.
                if (selectedCreateMode == ComicCreationMode.AutoAgent && script.Length > 800)
                {
                    System.Windows.MessageBox.Show(
                        "AI 自动模式当前最多支持 800 字剧本。请缩短剧本，或选择专业模式继续一步步制作。",
                        "提示",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    StatusMessage = "AI 自动模式当前最多支持 800 字剧本。请缩短剧本，或选择专业模式继续一步步制作。";
                    return;
                }

                // Setting this starts the progress overlay and disables the create command until
                // the finally block clears it.
                IsCreating = true;
                StatusMessage = selectedCreateMode == ComicCreationMode.AutoAgent
                    ? "正在提交 AI 自动制作任务，请稍候..."
                    : "正在生成角色、场景与道具，请稍候...";

                var success = await _startHomeCreationAsync(script, _videoSettings, selectedCreateMode);
                // When the host reports failure, the status text is cleared but the prompt is kept
                // so the user can retry.
                if (!success)
                {
                    StatusMessage = string.Empty;
                    return;
                }

                PromptText = string.Empty;
            }
            catch (Exception ex)
            {
                AppLogger.Error("HomeViewModel.StartHomeCreationAsync failed.", ex);
                // The membership check runs only after a failure, because both the error text and
                // the membership prompt depend on it.
                var isCurrentMember = await IsCurrentUserMemberAsync();
                ShowToast(MapHomeCreationErrorMessage(ex, isCurrentMember));
                StatusMessage = string.Empty;
                if (ShouldOpenMembershipForHomeCreation(ex, isCurrentMember))
                {
                    _openMembership();
                }
            }
            finally
            {
                // Runs on success, failure and exception alike, so the overlay always stops and
                // the create command is enabled again.
                IsCreating = false;
            }
        }

        private void StartCreationOverlay()
        {
            _creationProgressTitle = "正在提取剧本信息...";
            // The overlay starts at 8% instead of 0.
            _creationProgress = 8d;
            _creationProgressStepIndex = 0;
            // The timer is created once and reused. Background priority lets UI work run ahead of
            // the ticks.
            _creationProgressTimer ??= new DispatcherTimer(DispatcherPriority.Background);
            _creationProgressTimer.Stop();
            _creationProgressTimer.Interval = TimeSpan.FromMilliseconds(120);
            // Detaching before attaching keeps exactly one handler when the same timer is started
            // for another creation.
            _creationProgressTimer.Tick -= CreationProgressTimerOnTick;
            _creationProgressTimer.Tick += CreationProgressTimerOnTick;
            _creationProgressTimer.Start();
            OnPropertyChanged(nameof(CreationProgress));
            OnPropertyChanged(nameof(CreationProgressText));
            OnPropertyChanged(nameof(CreationProgressTitle));
            OnPropertyChanged(nameof(VisibleCreationProgressSteps));
        }

        /// <summary>
        /// The backing fields are reset directly, so the property-changed notifications below are
        /// needed for the overlay bindings to update.
        /// </summary>
        private void StopCreationOverlay()
        {
            _creationProgressTimer?.Stop();
            _creationProgress = 0d;
            _creationProgressStepIndex = 0;
            _creationProgressTitle = "正在提取剧本信息...";
            OnPropertyChanged(nameof(CreationProgress));
            OnPropertyChanged(nameof(CreationProgressText));
            OnPropertyChanged(nameof(CreationProgressTitle));
            OnPropertyChanged(nameof(VisibleCreationProgressSteps));
        }

        private void CreationProgressTimerOnTick(object? sender, EventArgs e)
        {
            // Ticks that still arrive after creation has ended leave the cleared values unchanged.
            if (!IsCreating)
            {
                return;
            }

            // Progress rises by 1 every 120 ms and stops at 96, so the bar never shows completion
            // on its own; going from 8 to 96 takes 88 ticks, about 10.6 seconds.
            _creationProgress = Math.Min(96d, _creationProgress + 1d);
            var stepCount = CreationProgressSteps.Count;
            // With 5 steps each step covers 20 points: 8 gives index 0, 45 gives index 2, and 96
            // gives index 4. The Min keeps the index on the last step.
            _creationProgressStepIndex = Math.Min(stepCount - 1, (int)(_creationProgress / (100d / stepCount)));
            OnPropertyChanged(nameof(CreationProgress));
            OnPropertyChanged(nameof(CreationProgressText));
            OnPropertyChanged(nameof(VisibleCreationProgressSteps));
        }

        private static void ShowLoginOverlay()
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
            {
                _ = mainWindow.EnsureFeatureLoginAsync();
            }
        }

        /// <summary>
        /// Each call opens a new toast window owned by the main window.
        /// </summary>
        private static void ShowToast(string message)
        {
            var owner = System.Windows.Application.Current.MainWindow;
            var toast = new ToastWindow(message, owner);
            toast.Show();
        }

        private void ClearPromptText()
        {
            // Clearing shows a toast in both cases, so an empty prompt also gives feedback.
            if (string.IsNullOrEmpty(PromptText))
            {
                ShowToast("文本为空");
                return;
            }

            PromptText = string.Empty;
            ShowToast("文本已清空");
        }

        private string MapHomeCreationErrorMessage(Exception exception, bool isCurrentMember)
        {
            // Only API business errors carry a code. Other exceptions get their message cleaned
            // up, or a generic fallback.
            if (exception is ApiBusinessException apiEx)
            {
                // A non-member whose error is rights-related gets the membership message, whatever
                // the code.
                if (!isCurrentMember && IsRightsError(apiEx))
                {
                    return "会员已过期或试用次数已用完，请开通/续费会员后继续生成。";
                }

                // The specific daily-limit and points messages apply only to members. For members,
                // codes 200303 and 200305 are not listed here, so they fall through to the cleaned
                // server message.
                return apiEx.Code switch
                {
                    "200302" when isCurrentMember => "今日使用次数已用完，休息一下，明天再继续吧！",
                    "200306" or "200307" or "200308" when isCurrentMember => "积分不足，购买加油包可继续生成",
                    _ => GetFriendlyErrorMessage(apiEx.Message, "立即生成失败，请检查内容后重试。")
                };
            }

            return GetFriendlyErrorMessage(exception.Message, "立即生成失败，请稍后重试。");
        }

        /// <summary>
        /// Must agree with the first branch of MapHomeCreationErrorMessage, so the membership page
        /// opens exactly when the membership message is shown.
        /// </summary>
        private bool ShouldOpenMembershipForHomeCreation(Exception exception, bool isCurrentMember)
        {
            return exception is ApiBusinessException apiEx && !isCurrentMember && IsRightsError(apiEx);
        }

        private async Task<bool> IsCurrentUserMemberAsync()
        {
            if (AuthSessionService.Current?.IsLoggedIn != true)
            {
                return false;
            }

            try
            {
                // The live membership status is preferred; if that call throws, the host-supplied
                // flag is used instead.
                return await MembershipStatusService.IsCurrentUserMemberAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("HomeViewModel check member status failed.", ex);
                return _getIsMember();
            }
        }

        private static bool IsRightsError(ApiBusinessException exception)
        {
            // An error counts as rights-related if its code is in this set or its message contains
            // any of these phrases, so a code outside the set still matches when the message
            // matches.
            return exception.Code is "200302" or "200303" or "200305" or "200306" or "200307" or "200308"
                || ContainsMessage(exception.Message, "积分不足")
                || ContainsMessage(exception.Message, "余额不足")
                || ContainsMessage(exception.Message, "加油包")
                || ContainsMessage(exception.Message, "次数已用完")
                || ContainsMessage(exception.Message, "开通会员")
                || ContainsMessage(exception.Message, "试用次数");
        }

        private static bool ContainsMessage(string? message, string value)
        {
            // Null or blank messages never match. The comparison ignores case, which matters only
            // for letters that have case.
            return !string.IsNullOrWhiteSpace(message)
                && message.Contains(value, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetFriendlyErrorMessage(string? message, string fallback)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return fallback;
            }

            var friendlyMessage = message.Trim();
            // The first pass removes an error-code label at the start, so "errcode: E42 quota
            // exceeded" becomes "quota exceeded". The second pass removes labels that appear
            // anywhere else in the message.
            friendlyMessage = Regex.Replace(friendlyMessage, @"^\s*(错误码|错误代码|code|errcode)\s*[:：-]?\s*[-\w]+\s*", string.Empty, RegexOptions.IgnoreCase);
            friendlyMessage = Regex.Replace(friendlyMessage, @"\s*(错误码|错误代码|code|errcode)\s*[:：-]?\s*[-\w]+\s*", string.Empty, RegexOptions.IgnoreCase);
            // Punctuation left at the ends after a label is removed is trimmed. If nothing
            // remains, the fallback is returned.
            friendlyMessage = friendlyMessage.Trim(' ', '\r', '\n', '\t', ':', '：', '-', '(', ')', '（', '）');

            return string.IsNullOrWhiteSpace(friendlyMessage) ? fallback : friendlyMessage;
        }

        private static string LimitPromptText(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Length counts UTF-16 code units, so the cut can fall inside a surrogate pair.
            return value.Length <= PromptTextMaxLength
                ? value
                : value.Substring(0, PromptTextMaxLength);
        }

        private void OpenVideoSettingsDialog()
        {
            try
            {
                // The dialog receives the current settings, and they are replaced only when it
                // confirms and returns saved settings.
                var window = new VideoSettingsWindow(_videoSettings)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                var result = window.ShowDialog();
                AppLogger.Info($"OpenVideoSettingsDialog finished. dialogResult={result}, hasResult={window.SavedSettings != null}");
                if (result != true || window.SavedSettings == null)
                {
                    return;
                }

                _videoSettings = window.SavedSettings;
                StatusMessage = $"已保存视频设置：{_videoSettings.ScriptStyle} / {_videoSettings.Clarity} / {_videoSettings.Ratio}";
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenVideoSettingsDialog crashed.", ex);
                StatusMessage = "打开视频设置失败：" + ex.Message;
            }
        }

        private async Task InitializeAsync()
        {
            try
            {
                // LoadSamplesForCategoryAsync also sets IsLoading to false in its own finally
                // block, so the flag clears before this method's finally block runs.
                IsLoading = true;
                StatusMessage = "正在加载首页漫剧分类...";
                var categories = await AiComicDramaApiClient.GetCategoriesAsync();
                // Categories are cleared only after the request succeeds, so a failed reload keeps
                // the previous list.
                Categories.Clear();

                foreach (var category in categories)
                {
                    Categories.Add(category);
                }

                var firstCategory = Categories.FirstOrDefault();
                if (firstCategory == null)
                {
                    StatusMessage = "服务端未返回首页分类。";
                    return;
                }

                await LoadSamplesForCategoryAsync(firstCategory);
            }
            catch (Exception ex)
            {
                AppLogger.Error("InitializeAsync failed.", ex);
                StatusMessage = "加载失败：" + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task RefreshAsync()
        {
            // Uses the selected category, or the first one when none is selected. When there are
            // no categories at all, it runs the full initialization again.
            var category = Categories.FirstOrDefault(item => item.IsSelected) ?? Categories.FirstOrDefault();
            if (category == null)
            {
                await InitializeAsync();
                return;
            }

            await RefreshSamplesAsync(category);
        }

        private async Task LoadSamplesForCategoryAsync(ComicDramaCategory? category)
        {
            if (category == null)
            {
                return;
            }

            try
            {
                IsLoading = true;
                // Selection, current category and page number are set before the request, so they
                // already point at the new category even if the request fails.
                UpdateCategorySelection(category);
                _currentCategory = category;
                _currentSamplePage = 1;
                SelectedCategoryName = category.Name;
                StatusMessage = $"正在加载“{category.Name}”的首页漫剧示例...";

                var samples = await AiComicDramaApiClient.GetSamplesAsync(category.TypeId, 1, SamplePageSize);
                // Measured heights and old samples are cleared only after the new page arrives, so
                // the previous cards stay on screen while the request runs.
                _measuredCardHeights.Clear();
                Samples.Clear();
                foreach (var sample in samples)
                {
                    Samples.Add(sample);
                }
                // Uses the same rule as load-more: a full first page means more pages may exist.
                HasMoreSamples = samples.Count >= SamplePageSize;

                RebuildSampleColumns();
                StatusMessage = Samples.Count > 0
                    ? $"已加载 {Samples.Count} 条“{category.Name}”剧例。"
                    : $"“{category.Name}”暂无剧例。";
            }
            catch (Exception ex)
            {
                AppLogger.Error($"LoadSamplesForCategoryAsync failed. typeId={category.TypeId}, name={category.Name}", ex);
                StatusMessage = $"加载“{category.Name}”失败：" + ex.Message;
                // The cards on screen are not this category's first page, so no later page is
                // appended to them.
                HasMoreSamples = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task RefreshSamplesAsync(ComicDramaCategory category)
        {
            try
            {
                IsRefreshing = true;
                StatusMessage = "正在刷新剧例...";
                // LoadSamplesForCategoryAsync catches its own exceptions, so this line runs after
                // a failed load as well.
                await LoadSamplesForCategoryAsync(category);
                StatusMessage = "已刷新最新剧例。";
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        private void UpdateCategorySelection(ComicDramaCategory selectedCategory)
        {
            foreach (var category in Categories)
            {
                // Matching is by reference, so the argument must be an instance from Categories;
                // an equal copy would leave every category unselected.
                category.IsSelected = ReferenceEquals(category, selectedCategory);
            }
        }

        /// <summary>
        /// Greedy placement in Samples order: each card goes to the column with the smallest total
        /// height so far. Three cards of heights 300, 200 and 250 in two columns go to column 0,
        /// column 1 and column 1, giving totals of 300 and 450.
        /// </summary>
        private void RebuildSampleColumns()
        {
            // Column collections are reused and only cleared, so the view keeps its bindings to
            // the outer collection when the count is unchanged.
            EnsureSampleColumns();

            var columnHeights = new double[_sampleColumnCount];
            foreach (var column in SampleColumns)
            {
                column.Clear();
            }

            foreach (var sample in Samples)
            {
                var targetColumn = GetShortestColumnIndex(columnHeights);
                SampleColumns[targetColumn].Add(sample);
                columnHeights[targetColumn] += GetCardHeight(sample);
            }
        }

        private void EnsureSampleColumns()
        {
            while (SampleColumns.Count < _sampleColumnCount)
            {
                SampleColumns.Add(new ObservableCollection<ComicDramaSample>());
            }

            while (SampleColumns.Count > _sampleColumnCount)
            {
                SampleColumns.RemoveAt(SampleColumns.Count - 1);
            }
        }

        /// <summary>
        /// The gap is added to the width because n columns need only n-1 gaps: a width of 800 gives
        /// floor(812/260) = 3 columns, and a width of 200 gives 0, which is raised to 1.
        /// </summary>
        private static int CalculateColumnCount(double availableWidth)
        {
            if (availableWidth <= 0)
            {
                return 2;
            }

            var columns = (int)Math.Floor((availableWidth + SampleColumnGap) / (SampleCardWidth + SampleColumnGap));
            return Math.Max(1, columns);
        }

        private double GetCardHeight(ComicDramaSample sample)
        {
            // A measured height gets 16 added. Without a measurement, the model's estimate is
            // used.
            if (_measuredCardHeights.TryGetValue(sample.Id, out var measuredHeight) && measuredHeight > 0)
            {
                return measuredHeight + 16d;
            }

            return sample.EstimatedCardHeight;
        }

        /// <summary>
        /// Ties go to the lowest index, so with all heights at zero the first cards fill the
        /// columns from left to right. The count is at least 1, so index 0 always exists.
        /// </summary>
        private static int GetShortestColumnIndex(IReadOnlyList<double> columnHeights)
        {
            var shortestIndex = 0;
            var shortestHeight = columnHeights[0];
            for (var index = 1; index < columnHeights.Count; index++)
            {
                if (columnHeights[index] < shortestHeight)
                {
                    shortestHeight = columnHeights[index];
                    shortestIndex = index;
                }
            }

            return shortestIndex;
        }

        private void AuthSessionService_OnSessionChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CurrentUserId));
        }
    }
}
