/*
 * Keeps a local copy of the user's works from the service and shows a subset of them, chosen by a
 * status tab and search text. RefreshWorksAsync replaces AllWorks as a whole. A five-second timer
 * runs only while some item is in progress, and it updates the existing items in place. After
 * every change the code recounts the tabs, reapplies the filters and then starts or stops the
 * timer, in that order. Item commands take a WorkListItem as their parameter and report results in
 * message boxes. Downloads of AI comic works first check membership.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Linq;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;
using System.Windows;
using System.Windows.Threading;

namespace CyteVel.ViewModels;

public sealed class WorksViewModel : ViewModelBase
{
    /// <summary>
    /// Static, so every instance and every download share one client instead of creating one per
    /// call.
    /// </summary>
    private static readonly HttpClient DownloadHttpClient = new();
    /// <summary>
    /// Supplied by the host to open an item for further editing; when null, ContinueWorkAsync shows
    /// a notice instead.
    /// </summary>
    private readonly Func<WorkListItem, Task<bool>>? continueComicWorkAsync;
    /// <summary>
    /// Polls only while at least one work is in progress. UpdateRefreshTimer starts and stops it,
    /// and RefreshRunningWorksAsync also stops it when nothing is running or a poll fails.
    /// </summary>
    private readonly DispatcherTimer refreshTimer;

    /// <summary>
    /// Set only after a successful full refresh, so EnsureLoadedAsync tries again if the first load
    /// failed.
    /// </summary>
    private bool hasLoaded;
    private bool isLoading;
    private bool showVideoPreviewPopup;
    private string loadingMessage = "正在加载作品...";
    private string searchText = string.Empty;
    private string emptyMessage = "暂无作品";
    private string previewVideoUrl = string.Empty;
    private string previewVideoCover = string.Empty;

    public WorksViewModel(Func<WorkListItem, Task<bool>>? continueComicWorkAsync = null)
    {
        this.continueComicWorkAsync = continueComicWorkAsync;
        // UpdateFilterCounts and ApplyFilters match these keys as string literals. A new key needs
        // a case in both; otherwise it counts and shows every work, like "all", which starts
        // selected.
        StatusFilters = new ObservableCollection<WorkFilterOption>
        {
            new() { Key = "all", Title = "全部", IsSelected = true },
            new() { Key = "ready", Title = "制作完成" },
            new() { Key = "running", Title = "制作中" },
            new() { Key = "failed", Title = "制作失败" }
        };
        AllWorks = new ObservableCollection<WorkListItem>();
        // Rebuilt from AllWorks by ApplyFilters and never edited on its own, except that a failed
        // refresh empties it.
        FilteredWorks = new ObservableCollection<WorkListItem>();
        RefreshCommand = new AsyncRelayCommand(_ => RefreshWorksAsync());
        SelectStatusCommand = new RelayCommand(SelectStatusFilter);
        OpenWorkCommand = new AsyncRelayCommand(OpenWorkAsync);
        ContinueWorkCommand = new AsyncRelayCommand(async item => await ContinueWorkAsync(item));
        DownloadWorkCommand = new AsyncRelayCommand(DownloadWorkAsync);
        CopyLinkCommand = new AsyncRelayCommand(CopyLinkAsync);
        BeginRenameCommand = new AsyncRelayCommand(BeginRenameAsync);
        ConfirmRenameCommand = new AsyncRelayCommand(async item => await ConfirmRenameAsync(item));
        CancelRenameCommand = new RelayCommand(CancelRename);
        DeleteWorkCommand = new AsyncRelayCommand(async item => await DeleteWorkAsync(item));
        CloseVideoPreviewCommand = new RelayCommand(_ => CloseVideoPreview());
        refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // DispatcherTimer ticks on the UI thread, so the collections are changed on the thread
        // that owns them. RefreshRunningWorksAsync catches its own exceptions, so nothing escapes
        // this async handler.
        refreshTimer.Tick += async (_, _) => await RefreshRunningWorksAsync();
    }

    public ObservableCollection<WorkFilterOption> StatusFilters { get; }

    public ObservableCollection<WorkListItem> AllWorks { get; }

    public ObservableCollection<WorkListItem> FilteredWorks { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand SelectStatusCommand { get; }

    public AsyncRelayCommand OpenWorkCommand { get; }

    public AsyncRelayCommand ContinueWorkCommand { get; }

    public AsyncRelayCommand DownloadWorkCommand { get; }

    public AsyncRelayCommand CopyLinkCommand { get; }

    public AsyncRelayCommand BeginRenameCommand { get; }

    public AsyncRelayCommand ConfirmRenameCommand { get; }

    public RelayCommand CancelRenameCommand { get; }

    public AsyncRelayCommand DeleteWorkCommand { get; }

    public RelayCommand CloseVideoPreviewCommand { get; }

    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }

    public string LoadingMessage
    {
        get => loadingMessage;
        private set => SetProperty(ref loadingMessage, value);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Only an actual change reruns the filter, so each keystroke that alters the text
            // rebuilds FilteredWorks.
            if (SetProperty(ref searchText, value))
            {
                ApplyFilters();
            }
        }
    }

    public string EmptyMessage
    {
        get => emptyMessage;
        private set => SetProperty(ref emptyMessage, value);
    }

    public bool ShowVideoPreviewPopup
    {
        get => showVideoPreviewPopup;
        private set => SetProperty(ref showVideoPreviewPopup, value);
    }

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

    /// <summary>
    /// Does nothing once a full refresh has succeeded; until then each call attempts a load.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (hasLoaded)
        {
            return;
        }

        await RefreshWorksAsync();
    }

    public async Task RefreshWorksAsync()
    {
        // IsLoading is also set during a download, so a refresh requested while a file downloads
        // is skipped, not queued.
        if (IsLoading)
        {
            AppLogger.Info("WORKS_VIEW_REFRESH_SKIPPED. reason=IsLoading");
            return;
        }

        try
        {
            AppLogger.Info("WORKS_VIEW_REFRESH_BEGIN. page=1, pageSize=80, fcodes=fvid1201");
            IsLoading = true;
            LoadingMessage = "正在同步漫剧作品...";
            EmptyMessage = "正在加载作品...";
            // Requests page 1 with up to 80 items, so the list holds only what this single page
            // returns.
            var result = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201", false);
            // Newest first by parsed CreateTime. OrderByDescending is stable, so works with equal
            // or unparsable times keep the server's order among themselves.
            var mergedItems = result.Items
                .OrderByDescending(GetSortTicks)
                .ToList();
            AppLogger.Info($"WORKS_VIEW_REFRESH_SUCCESS. total={result.Total}, fetchedCount={result.Items.Count}, mergedCount={mergedItems.Count}, firstId={mergedItems.FirstOrDefault()?.Id ?? string.Empty}, firstTitle={mergedItems.FirstOrDefault()?.TaskName ?? string.Empty}, firstStatus={mergedItems.FirstOrDefault()?.Status.ToString() ?? string.Empty}");

            // The old item objects are dropped and the new ones added, so the view receives a
            // reset followed by one add per item.
            AllWorks.Clear();
            foreach (var item in mergedItems)
            {
                AllWorks.Add(item);
            }

            // Counts come before filtering so the tabs and the list agree, and the timer comes
            // last because it depends on the new in-progress states.
            hasLoaded = true;
            UpdateFilterCounts();
            ApplyFilters();
            UpdateRefreshTimer();
        }
        catch (Exception ex)
        {
            // AllWorks keeps its previous items, but the visible list is emptied and the exception
            // text takes the place of the empty-list message; hasLoaded is left unchanged.
            AppLogger.Error("WorksViewModel.RefreshWorksAsync failed.", ex);
            EmptyMessage = ex.Message;
            FilteredWorks.Clear();
        }
        finally
        {
            // Runs on failure too, so a failed refresh doesn't leave every later refresh skipped.
            IsLoading = false;
            AppLogger.Info($"WORKS_VIEW_REFRESH_END. allCount={AllWorks.Count}, filteredCount={FilteredWorks.Count}, isLoading={IsLoading}");
        }
    }

    /// <summary>
    /// Collects the ids of in-progress items and stops polling if there are none. Otherwise it
    /// fetches the same first page and copies the data for matching ids into the existing objects
    /// through UpdateFrom, so their identity is kept. Items missing from the response stay as they
    /// are, and works that are new on the server are not added here.
    /// </summary>
    private async Task RefreshRunningWorksAsync()
    {
        var runningIds = AllWorks
            .Where(item => item.IsInProgress)
            .Select(item => item.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (runningIds.Length == 0)
        {
            AppLogger.Info("WORKS_RUNNING_REFRESH_SKIPPED. reason=NoRunningWorks");
            refreshTimer.Stop();
            return;
        }

        try
        {
            AppLogger.Info($"WORKS_RUNNING_REFRESH_BEGIN. runningCount={runningIds.Length}, ids={string.Join(",", runningIds)}");
            var result = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201", false);
            // ToDictionary throws on duplicate ids in the response. That exception lands in the
            // catch below, which stops polling.
            var itemById = result.Items.ToDictionary(item => item.Id, StringComparer.Ordinal);
            foreach (var item in AllWorks.ToArray())
            {
                if (itemById.TryGetValue(item.Id, out var updatedItem))
                {
                    item.UpdateFrom(updatedItem);
                }
            }

            // UpdateFrom may change CreateTime, so the order is recomputed before the counts and
            // filters.
            SortAllWorks();
            UpdateFilterCounts();
            ApplyFilters();
            UpdateRefreshTimer();
            AppLogger.Info($"WORKS_RUNNING_REFRESH_SUCCESS. responseTotal={result.Total}, responseCount={result.Items.Count}, allCount={AllWorks.Count}, stillRunningCount={AllWorks.Count(item => item.IsInProgress)}");
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel.RefreshRunningWorksAsync failed.", ex);
            // Once stopped after a failure, polling resumes only when a later refresh, delete or
            // rename calls UpdateRefreshTimer.
            refreshTimer.Stop();
        }
    }

    private void SelectStatusFilter(object? parameter)
    {
        if (parameter is not WorkFilterOption selected)
        {
            return;
        }

        foreach (var item in StatusFilters)
        {
            // The match is by reference, so the parameter must be an instance from StatusFilters.
            // Any other instance deselects every option, and ApplyFilters then falls back to
            // "all".
            item.IsSelected = ReferenceEquals(item, selected);
        }

        ApplyFilters();
    }

    private async Task OpenWorkAsync(object? parameter)
    {
        if (parameter is not WorkListItem item)
        {
            return;
        }

        // The order of checks matters: editable works go to the editor first. Works that can't be
        // opened show a notice only while in progress. Videos use the in-app preview, and
        // everything else goes to the shell.
        if (item.CanContinueEdit)
        {
            await ContinueWorkAsync(item);
            return;
        }

        if (!item.CanOpen)
        {
            if (item.IsInProgress)
            {
                MessageBox.Show("作品正在制作中，请稍后刷新查看。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        if (item.IsVideo)
        {
            PreviewVideoCover = item.CoverUrl;
            PreviewVideoUrl = item.ResultUrl;
            ShowVideoPreviewPopup = true;
            return;
        }

        OpenUrl(item.ResultUrl);
    }

    /// <summary>
    /// Clears both URLs as well as hiding the popup, so the next preview starts from empty values.
    /// </summary>
    private void CloseVideoPreview()
    {
        ShowVideoPreviewPopup = false;
        PreviewVideoUrl = string.Empty;
        PreviewVideoCover = string.Empty;
    }

    private async Task ContinueWorkAsync(object? parameter)
    {
        if (parameter is not WorkListItem item)
        {
            return;
        }

        if (!item.CanContinueEdit)
        {
            if (parameter is WorkListItem inProgressItem && inProgressItem.IsInProgress)
            {
                MessageBox.Show("作品正在制作中，请稍后刷新查看。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // Reached only for items that can be edited, which keeps the editing notice apart from the
        // in-progress notice above.
        if (continueComicWorkAsync is null)
        {
            MessageBox.Show("暂时无法继续编辑该作品。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await continueComicWorkAsync(item);
    }

    private async Task DownloadWorkAsync(object? parameter)
    {
        if (parameter is not WorkListItem item || !item.CanDownload)
        {
            return;
        }

        // The membership call is made only when the item needs it, so works that aren't AI comics
        // skip that network request.
        var requiresMembership = RequiresMembershipToDownload(item);
        if (requiresMembership && await IsCurrentUserMemberAsync())
        {
            requiresMembership = false;
        }

        if (requiresMembership)
        {
            AppLogger.Info($"WorksViewModel.DownloadWork blocked for non-member. workId={item.Id}, fcode={item.FCode}, taskName={item.TaskName}");
            MessageBox.Show("非会员暂不支持下载漫剧作品，请先开通会员。", "会员权限", MessageBoxButton.OK, MessageBoxImage.Information);
            OpenMembershipPurchaseWindow();
            return;
        }

        // The default file name and extension both come from ResultUrl's path, with .mp4 when it
        // has none.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存作品",
            FileName = BuildDownloadFileName(item),
            Filter = "视频文件|*.mp4;*.mov;*.avi;*.mkv;*.wmv|所有文件|*.*",
            DefaultExt = GetUrlExtension(item.ResultUrl)
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Besides showing the overlay, this makes RefreshWorksAsync skip while the file
            // downloads.
            IsLoading = true;
            LoadingMessage = "正在下载作品...";
            await DownloadFileAsync(item.ResultUrl, saveDialog.FileName);
            // Reset before the success box so the overlay closes while the message is shown; the
            // finally block repeats this for the failure path.
            IsLoading = false;
            LoadingMessage = "正在加载作品...";
            MessageBox.Show("下载完成。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel.DownloadWork failed. url=" + item.ResultUrl + ", target=" + saveDialog.FileName, ex);
            MessageBox.Show(ex.Message, "下载失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
            LoadingMessage = "正在加载作品...";
        }
    }

    /// <summary>
    /// Membership is required exactly for items flagged IsAiComic.
    /// </summary>
    private static bool RequiresMembershipToDownload(WorkListItem item)
    {
        return item.IsAiComic;
    }

    private static void OpenMembershipPurchaseWindow()
    {
        var window = new MembershipPurchaseWindow(startOnFuelTab: false);
        // The owner is the active window, else the main window, and is set only when one is found
        // and differs from the new window. ShowDialog then blocks until the purchase window
        // closes.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive);
        if (owner is null)
        {
            owner = System.Windows.Application.Current?.MainWindow;
        }

        if (owner is not null && owner != window)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }

    private async Task CopyLinkAsync(object? parameter)
    {
        if (parameter is not WorkListItem item || string.IsNullOrWhiteSpace(item.ResultUrl))
        {
            return;
        }

        try
        {
            // A false result means the text was not placed on the clipboard and gives a warning; a
            // thrown exception gives an error box.
            if (await ClipboardService.TrySetTextAsync(item.ResultUrl, 10, 150))
            {
                MessageBox.Show("链接已复制。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBox.Show("复制失败，请稍后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel.CopyLink failed.", ex);
            MessageBox.Show(ex.Message, "复制失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task BeginRenameAsync(object? parameter)
    {
        if (parameter is not WorkListItem item)
        {
            return;
        }

        await RenameWithDialogAsync(item);
    }

    private async Task RenameWithDialogAsync(WorkListItem item)
    {
        // Polling pauses during the modal dialog because timer ticks still run while ShowDialog
        // waits. The finally block restarts polling only if it was running and works are still in
        // progress.
        var timerWasRunning = refreshTimer.IsEnabled;
        if (timerWasRunning)
        {
            refreshTimer.Stop();
        }

        try
        {
            var dialog = new RenameWorkWindow(item.TaskName);
            var owner = System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(window => window.IsActive);
            if (owner is null)
            {
                owner = System.Windows.Application.Current?.MainWindow;
            }

            if (owner is not null && owner != dialog)
            {
                dialog.Owner = owner;
            }

            var result = dialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            var newName = dialog.ResultName;
            // An ordinal compare before trimming, so " name " differs from "name" and is passed
            // on. ConfirmRenameAsync then trims it and sends "name".
            if (string.Equals(newName, item.TaskName, StringComparison.Ordinal))
            {
                return;
            }

            // ConfirmRenameAsync reads EditableName, so the dialog result is handed over through
            // that property.
            item.EditableName = newName;
            await ConfirmRenameAsync(item);
        }
        finally
        {
            if (timerWasRunning)
            {
                UpdateRefreshTimer();
            }
        }
    }

    private async Task ConfirmRenameAsync(object? parameter)
    {
        if (parameter is not WorkListItem item)
        {
            return;
        }

        // Trimmed before the check, so a name of only spaces is rejected with a notice and nothing
        // is sent.
        var newName = item.EditableName.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            MessageBox.Show("请输入作品名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            await AiComicDramaApiClient.RenameWorkAsync(item.Id, newName);
            // The local item is renamed at once. After the success message, a full refresh
            // replaces every item with fresh objects from the server, unless a load is already
            // running.
            item.ApplyRename(newName);
            ApplyFilters();
            MessageBox.Show("重命名成功。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshWorksAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel.ConfirmRenameAsync failed.", ex);
            MessageBox.Show(ex.Message, "重命名失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CancelRename(object? parameter)
    {
        if (parameter is WorkListItem item)
        {
            item.CancelRename();
        }
    }

    private async Task DeleteWorkAsync(object? parameter)
    {
        if (parameter is not WorkListItem item)
        {
            return;
        }

        // Anything but Yes, including closing the box, cancels without calling the service.
        var confirm = MessageBox.Show("确定删除该作品吗？", "删除作品", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await AiComicDramaApiClient.DeleteWorkAsync(item.Id, item.TaskName);
            // The item is removed locally only after the service call succeeds, so a failed delete
            // leaves the list unchanged.
            AllWorks.Remove(item);
            UpdateFilterCounts();
            ApplyFilters();
            // Deleting the last in-progress work stops polling here.
            UpdateRefreshTimer();
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel.DeleteWorkAsync failed.", ex);
            MessageBox.Show(ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateFilterCounts()
    {
        foreach (var filter in StatusFilters)
        {
            // Counts always cover all works, ignoring the search text. Any key other than the
            // three named ones gets the total, which is how "all" is counted.
            filter.Count = filter.Key switch
            {
                "ready" => AllWorks.Count(item => item.IsReady),
                "running" => AllWorks.Count(item => item.IsInProgress),
                "failed" => AllWorks.Count(item => item.IsFailed),
                _ => AllWorks.Count
            };
        }
    }

    private void ApplyFilters()
    {
        IEnumerable<WorkListItem> items = AllWorks;
        // If no option is selected, the list behaves as if "all" were.
        var selectedKey = StatusFilters.FirstOrDefault(item => item.IsSelected)?.Key ?? "all";
        items = selectedKey switch
        {
            "ready" => items.Where(item => item.IsReady),
            "running" => items.Where(item => item.IsInProgress),
            "failed" => items.Where(item => item.IsFailed),
            _ => items
        };

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The status filter applies first, then a case-insensitive substring match on TaskName
            // only; text of only whitespace counts as no search.
            items = items.Where(item => item.TaskName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Evaluated once, so the items added and the count checked for the empty message come from
        // the same pass.
        var filteredItems = items.ToList();
        FilteredWorks.Clear();
        foreach (var item in filteredItems)
        {
            FilteredWorks.Add(item);
        }

        // Overwrites any loading text, so after a successful refresh this is either blank or the
        // no-match message.
        EmptyMessage = filteredItems.Count == 0
            ? "没有符合条件的作品"
            : string.Empty;
    }

    private void SortAllWorks()
    {
        // Rebuilt with Clear and Add, so views bound to AllWorks see a reset and then one add per
        // item.
        var sortedItems = AllWorks
            .OrderByDescending(GetSortTicks)
            .ToList();

        AllWorks.Clear();
        foreach (var item in sortedItems)
        {
            AllWorks.Add(item);
        }
    }

    private void UpdateRefreshTimer()
    {
        var shouldRefresh = AllWorks.Any(item => item.IsInProgress);
        if (shouldRefresh)
        {
            // Start is called only when the timer is stopped, so a running timer keeps its current
            // cycle.
            if (!refreshTimer.IsEnabled)
            {
                refreshTimer.Start();
            }
        }
        else
        {
            refreshTimer.Stop();
        }
    }

    private static long GetSortTicks(WorkListItem item)
    {
        // Parsed with the current culture; an empty or unparsable CreateTime gives 0, so such
        // items sort after every dated one.
        if (!DateTime.TryParse(item.CreateTime, out var createTime))
        {
            return 0;
        }

        return createTime.Ticks;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute the operating system opens the URL with its default handler.
            // Errors are logged and shown rather than thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel.OpenUrl failed.", ex);
            MessageBox.Show(ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static async Task DownloadFileAsync(string url, string targetPath)
    {
        // ResponseHeadersRead lets the body stream straight into the file instead of being
        // buffered whole. A non-success status throws before the target file is created.
        using var response = await DownloadHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var input = await response.Content.ReadAsStreamAsync();
        // File.Create overwrites an existing file at the path the user confirmed in the save
        // dialog.
        await using var output = File.Create(targetPath);
        await input.CopyToAsync(output);
    }

    private static async Task<bool> IsCurrentUserMemberAsync()
    {
        try
        {
            // Any exception counts as not a member, so a failed check blocks AI comic downloads
            // and offers the purchase window.
            return await MembershipStatusService.IsCurrentUserMemberAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("WorksViewModel check member status failed.", ex);
            return false;
        }
    }

    private static string BuildDownloadFileName(WorkListItem item)
    {
        // A blank TaskName uses the fallback name. For example, "a/b" with a ResultUrl path ending
        // in .mov becomes "a_b.mov", because '/' is an invalid file-name character.
        var safeName = SanitizeFileName(string.IsNullOrWhiteSpace(item.TaskName) ? "manju-work" : item.TaskName);
        var extension = GetUrlExtension(item.ResultUrl);
        return $"{safeName}{extension}";
    }

    private static string GetUrlExtension(string url)
    {
        // A relative or malformed URL gives ".mp4". AbsolutePath excludes the query, so a path
        // ending in clip.mov with a query string still yields ".mov".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return ".mp4";
        }

        var extension = Path.GetExtension(uri.AbsolutePath);
        return string.IsNullOrWhiteSpace(extension) ? ".mp4" : extension;
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_', and the result is trimmed. If nothing is left, the
        // fallback name is used.
        var sanitized = new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "manju-work" : sanitized;
    }
}
