/*
 * Shows the signed-in user's point balance and this month's spending, and lists earned or spent
 * point records under two tabs. On load, and again each time the window is activated, it fetches
 * rights from LegacyLoginApiClient to total the balance, pages through spend records to sum the
 * current month, then fills CurrentRecords for the selected tab. Filtered records are kept per API
 * flag ("add" or "expend") in recordCache; the monthly scan also fills the "expend" entry, and
 * activation clears the cache. The window is its own DataContext, so every derived property is
 * refreshed by raising PropertyChanged by hand from setters and loaders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.Views
{
    public partial class PointsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Filtered view items keyed by API flag, "add" or "expend"; a hit lets
        /// LoadCurrentTabRecordsAsync skip the network call entirely.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<PointRecordViewItem>> recordCache = new();
        /// <summary>
        /// Starts true, so the earned tab is the one shown first.
        /// </summary>
        private bool isAcquisitionTabSelected = true;
        private bool isLoadingRecords;
        private string statusMessage = string.Empty;
        /// <summary>
        /// Backing values for the two header texts; they change only in LoadRightsAsync, which
        /// raises the text notifications itself.
        /// </summary>
        private int monthlyConsumedPoints;
        private int totalRemainingPoints;

        public PointsWindow()
        {
            InitializeComponent();
            // Binding to the window itself is why each derived property needs an explicit
            // OnPropertyChanged call.
            DataContext = this;
            CurrentRecords = new ObservableCollection<PointRecordViewItem>();
            // Loaded does the first fetch; Activated refetches every time the window regains
            // activation.
            Loaded += PointsWindow_OnLoaded;
            Activated += PointsWindow_OnActivated;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<PointRecordViewItem> CurrentRecords { get; }

        public string TotalRemainingPointsText => totalRemainingPoints.ToString(CultureInfo.InvariantCulture);

        public string MonthlyConsumedPointsText => monthlyConsumedPoints.ToString(CultureInfo.InvariantCulture);

        public bool IsAcquisitionTabSelected
        {
            get => isAcquisitionTabSelected;
            private set
            {
                if (isAcquisitionTabSelected == value)
                {
                    return;
                }

                // The other tab flag, both tab brushes and the empty state all derive from this
                // value, so each is notified here.
                isAcquisitionTabSelected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsConsumptionTabSelected));
                OnPropertyChanged(nameof(AcquisitionTabForeground));
                OnPropertyChanged(nameof(ConsumptionTabForeground));
                OnPropertyChanged(nameof(IsEmptyStateVisible));
            }
        }

        public bool IsConsumptionTabSelected => !IsAcquisitionTabSelected;

        /// <summary>
        /// A new brush is built on every read; the selected tab gets the first color, the other tab
        /// the second.
        /// </summary>
        public Brush AcquisitionTabForeground => IsAcquisitionTabSelected
            ? CreateBrush("#F3F7FF")
            : CreateBrush("#6F89B8");

        public Brush ConsumptionTabForeground => IsConsumptionTabSelected
            ? CreateBrush("#F3F7FF")
            : CreateBrush("#6F89B8");

        public bool IsLoadingRecords
        {
            get => isLoadingRecords;
            private set
            {
                if (isLoadingRecords == value)
                {
                    return;
                }

                isLoadingRecords = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsEmptyStateVisible));
            }
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                if (statusMessage == value)
                {
                    return;
                }

                statusMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        /// <summary>
        /// The empty state shows only once loading has finished and the list has no rows, so it
        /// stays hidden during a fetch.
        /// </summary>
        public bool IsEmptyStateVisible => !IsLoadingRecords && CurrentRecords.Count == 0;

        private async void PointsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no logged-in session nothing is fetched and both header values stay at 0.
            if (AuthSessionService.Current?.IsLoggedIn != true)
            {
                return;
            }

            await LoadRightsAsync();
            await LoadCurrentTabRecordsAsync();
        }

        private async void PointsWindow_OnActivated(object? sender, EventArgs e)
        {
            // Skipped while a tab fetch is in progress.
            if (AuthSessionService.Current?.IsLoggedIn != true || isLoadingRecords)
            {
                return;
            }

            // Clearing the cache forces both tabs to be fetched again, so the lists reflect
            // changes made while the window was inactive.
            recordCache.Clear();
            await LoadRightsAsync();
            await LoadCurrentTabRecordsAsync();
        }

        /// <summary>
        /// Both the balance and the monthly spend are loaded before the two header notifications,
        /// so the texts update together. A failed rights request is logged and leaves both as they
        /// were.
        /// </summary>
        private async Task LoadRightsAsync()
        {
            LegacyLoginApiClient.UserRightsInfo response;
            try
            {
                response = await LegacyLoginApiClient.GetUserRightsAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("PointsWindow load rights failed.", ex);
                return;
            }

            // Only the entry whose SellGroup is "3" counts; if none is present the balance shows
            // 0.
            var numberDetail = response.NumberDetail.FirstOrDefault(item => item.SellGroup == "3");
            if (numberDetail == null)
            {
                totalRemainingPoints = 0;
            }
            else
            {
                var freeBalance = ParseInt(numberDetail.RemainingFree);
                var paidBalance = ParseInt(numberDetail.RemainingQuantity);
                var extraBalance = ParseInt(numberDetail.Oil);
                // The balance is the sum of three parsed fields, e.g. RemainingFree "10",
                // RemainingQuantity "5.4" and Oil "2" give 10 + 5 + 2 = 17.
                totalRemainingPoints = freeBalance + paidBalance + extraBalance;
            }

            monthlyConsumedPoints = await LoadMonthlyConsumedPointsFromRecordsAsync();

            OnPropertyChanged(nameof(TotalRemainingPointsText));
            OnPropertyChanged(nameof(MonthlyConsumedPointsText));
        }

        /// <summary>
        /// Sums the absolute quantity of each spend record dated in the current local month,
        /// reading at most five pages of 100. If a request throws, the error is logged and the sum
        /// gathered so far is returned.
        /// </summary>
        private async Task<int> LoadMonthlyConsumedPointsFromRecordsAsync()
        {
            var currentMonth = DateTime.Now;
            var monthlyConsumed = 0;

            try
            {
                const int pageSize = 100;
                for (var page = 1; page <= 5; page++)
                {
                    var result = await LegacyLoginApiClient.GetUserRightRecordsAsync("expend", page, pageSize);
                    // The first page doubles as the spend tab's cache entry, filtered and
                    // converted the same way the tab loader does it.
                    if (page == 1)
                    {
                        recordCache["expend"] = result.Records
                            .Where(item => ShouldShowRecord(item, false))
                            .Select(item => CreateRecordViewItem(item, false))
                            .ToList();
                    }

                    foreach (var record in result.Records)
                    {
                        if (!IsCurrentMonthRecord(record.TimeFormat, currentMonth))
                        {
                            continue;
                        }

                        // Abs makes the sum ignore sign, so "-30" and "30" both add 30;
                        // unparseable quantities add 0.
                        monthlyConsumed += Math.Abs(ParseInt(record.Quantity));
                    }

                    // Paging stops on a short page or once a page holds any record dated before
                    // the first day of the month; records with unparseable times never trigger the
                    // stop. E.g. a full page of 100 current-month records fetches the next page,
                    // while a page of 37 ends the scan.
                    if (result.Records.Count < pageSize || result.Records.Any(record => TryParseRecordTime(record.TimeFormat, out var recordTime) && recordTime < new DateTime(currentMonth.Year, currentMonth.Month, 1)))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Info($"PointsWindow load monthly consumed records failed. {ex}");
            }

            return monthlyConsumed;
        }

        /// <summary>
        /// Shows the selected tab's records, taken from cache when present, otherwise fetched as
        /// the first 50 from the API and cached after filtering. On failure the list stays empty
        /// and StatusMessage shows the exception text, or a fixed message when that text is blank.
        /// </summary>
        private async Task LoadCurrentTabRecordsAsync()
        {
            var flag = IsAcquisitionTabSelected ? "add" : "expend";
            // Clearing StatusMessage first hides an earlier error whenever the tab is shown again.
            StatusMessage = string.Empty;

            if (recordCache.TryGetValue(flag, out var cachedRecords))
            {
                ApplyRecords(cachedRecords);
                return;
            }

            IsLoadingRecords = true;
            // The list is emptied before the await so the previous tab's rows do not remain under
            // the new tab header.
            CurrentRecords.Clear();
            OnPropertyChanged(nameof(IsEmptyStateVisible));

            try
            {
                var result = await LegacyLoginApiClient.GetUserRightRecordsAsync(flag, 1, 50);
                var records = result.Records
                    .Where(item => ShouldShowRecord(item, IsAcquisitionTabSelected))
                    .Select(item => CreateRecordViewItem(item, IsAcquisitionTabSelected))
                    .ToList();

                recordCache[flag] = records;
                ApplyRecords(records);
            }
            catch (Exception ex)
            {
                AppLogger.Info($"PointsWindow load records failed. flag={flag}. {ex}");
                StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "积分记录加载失败，请稍后重试。" : ex.Message;
            }
            finally
            {
                // finally clears the flag after success and failure alike, which re-enables tab
                // switching and activation refresh.
                IsLoadingRecords = false;
                OnPropertyChanged(nameof(IsEmptyStateVisible));
            }
        }

        /// <summary>
        /// Fills the bound, get-only collection item by item; Count changes do not notify
        /// IsEmptyStateVisible on their own, hence the explicit call.
        /// </summary>
        private void ApplyRecords(IReadOnlyList<PointRecordViewItem> records)
        {
            CurrentRecords.Clear();
            foreach (var record in records)
            {
                CurrentRecords.Add(record);
            }

            OnPropertyChanged(nameof(IsEmptyStateVisible));
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void AcquisitionTabButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clicks on the already selected tab or during a load are ignored, so no redundant or
            // overlapping fetch starts.
            if (IsAcquisitionTabSelected || isLoadingRecords)
            {
                return;
            }

            IsAcquisitionTabSelected = true;
            await LoadCurrentTabRecordsAsync();
        }

        private async void ConsumptionTabButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsConsumptionTabSelected || isLoadingRecords)
            {
                return;
            }

            IsAcquisitionTabSelected = false;
            await LoadCurrentTabRecordsAsync();
        }

        private void RechargeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the purchase window as a modal dialog laid over this window's content area.
            ShowOverlayDialog(new MembershipPurchaseWindow(false, true) { Owner = this }, this);
        }

        /// <summary>
        /// Sign rule: earned positive amounts get "+", zero gets none, and everything else,
        /// including every spend record, gets "-" before the absolute value. E.g. earned 20 →
        /// "+20", earned -5 → "-5", spent 30 or -30 → "-30".
        /// </summary>
        private static PointRecordViewItem CreateRecordViewItem(LegacyLoginApiClient.UserRightRecordItem item, bool isAcquisitionRecord)
        {
            var amountValue = ParseInt(item.Quantity);
            var absoluteAmount = Math.Abs(amountValue);
            var amountPrefix = amountValue == 0 ? string.Empty : isAcquisitionRecord && amountValue > 0 ? "+" : "-";

            return new PointRecordViewItem
            {
                Description = string.IsNullOrWhiteSpace(item.Desc) ? "积分变动" : item.Desc,
                TimeText = string.IsNullOrWhiteSpace(item.TimeFormat) ? "--" : item.TimeFormat,
                AmountText = amountPrefix + absoluteAmount.ToString(CultureInfo.InvariantCulture),
                AmountBrush = isAcquisitionRecord
                    ? CreateBrush("#F3F7FF")
                    : CreateBrush("#FFD69E")
            };
        }

        private static bool ShouldShowRecord(LegacyLoginApiClient.UserRightRecordItem item, bool isAcquisitionRecord)
        {
            // Earned records are all kept; spend records whose quantity parses to 0 are dropped.
            return isAcquisitionRecord || Math.Abs(ParseInt(item.Quantity)) != 0;
        }

        /// <summary>
        /// Parses a decimal with invariant culture and rounds half away from zero; blank or
        /// unparseable text gives 0. E.g. "12.5" → 13, "-2.5" → -3, "abc" → 0.
        /// </summary>
        private static int ParseInt(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                return 0;
            }

            return (int)Math.Round(result, MidpointRounding.AwayFromZero);
        }

        private static bool IsCurrentMonthRecord(string? timeText, DateTime currentMonth)
        {
            return TryParseRecordTime(timeText, out var recordTime)
                && recordTime.Year == currentMonth.Year
                && recordTime.Month == currentMonth.Month;
        }

        private static bool TryParseRecordTime(string? timeText, out DateTime recordTime)
        {
            // The "--" placeholder, which CreateRecordViewItem also uses for missing times, counts
            // as unparseable.
            if (string.IsNullOrWhiteSpace(timeText) || timeText == "--")
            {
                recordTime = default;
                return false;
            }

            // The current culture is tried first, then the invariant culture as a fallback.
            return DateTime.TryParse(timeText, CultureInfo.CurrentCulture, DateTimeStyles.None, out recordTime)
                || DateTime.TryParse(timeText, CultureInfo.InvariantCulture, DateTimeStyles.None, out recordTime);
        }

        private static Brush CreateBrush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sizes the dialog to cover the owner's content element, converting its screen position
        /// from device pixels to device-independent units so it lines up under display scaling;
        /// without a presentation source it falls back to the owner window's own bounds. ShowDialog
        /// blocks until the dialog closes.
        /// </summary>
        private static void ShowOverlayDialog(Window dialog, Window owner)
        {
            if (owner != null)
            {
                var visualRoot = owner.Content as FrameworkElement;
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                var positioned = false;

                if (visualRoot != null)
                {
                    var source = PresentationSource.FromVisual(visualRoot);
                    var compositionTarget = source?.CompositionTarget;
                    if (compositionTarget != null)
                    {
                        var locationFromScreen = visualRoot.PointToScreen(new Point(0, 0));
                        var topLeft = compositionTarget.TransformFromDevice.Transform(locationFromScreen);
                        dialog.Left = topLeft.X;
                        dialog.Top = topLeft.Y;
                        dialog.Width = visualRoot.ActualWidth;
                        dialog.Height = visualRoot.ActualHeight;
                        positioned = true;
                    }
                }

                if (!positioned)
                {
                    dialog.Left = owner.Left;
                    dialog.Top = owner.Top;
                    dialog.Width = owner.ActualWidth;
                    dialog.Height = owner.ActualHeight;
                }
            }

            dialog.ShowDialog();
        }

        /// <summary>
        /// Ready-to-display row for the record list; all formatting is done in
        /// CreateRecordViewItem.
        /// </summary>
        public sealed class PointRecordViewItem
        {
            public string Description { get; init; } = string.Empty;
            public string TimeText { get; init; } = string.Empty;
            public string AmountText { get; init; } = string.Empty;
            public Brush AmountBrush { get; init; } = Brushes.White;
        }
    }
}
