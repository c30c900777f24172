/*
 * Shows an update prompt that binds to its own properties, downloads the new installer through
 * AppUpdateService and then launches it. The first click of the update button downloads the
 * package, and a click after a successful download starts the installer and shuts the application
 * down. Download progress reaches DownloadProgress and StatusMessage through a Progress<double>
 * callback. The two flags isDownloading and isDownloaded decide the button text, enablement and
 * visibilities, and RefreshActionState must run after every change to them. For a forced update
 * the Later and Close buttons stay hidden, and a failed download ends the application.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.Views;

public partial class AppUpdateWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Fixed at construction; IsForced decides the title, which buttons can dismiss the dialog, and
    /// whether a failed download shuts the app down.
    /// </summary>
    private readonly AppUpdateInfo updateInfo;
    /// <summary>
    /// Holds a path only after a download has finished without throwing; BeginDownload clears it
    /// and StartInstallerAndShutdown checks it before launching.
    /// </summary>
    private string installerPath = string.Empty;
    /// <summary>
    /// Together with isDownloaded this gives three states: idle (false, false), downloading (true,
    /// false) and downloaded (false, true).
    /// </summary>
    private bool isDownloading;
    private bool isDownloaded;
    private double downloadProgress;
    private string statusMessage = string.Empty;

    public AppUpdateWindow(AppUpdateInfo updateInfo)
    {
        this.updateInfo = updateInfo;
        InitializeComponent();
        // The window is its own binding source, so the XAML binds directly to the properties
        // declared below.
        DataContext = this;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DialogTitle => updateInfo.IsForced ? "发现重要更新" : "发现新版本";

    public string Description => $"当前版本 V{AppConfig.AppVersion}，最新版本 V{updateInfo.VersionText}。请下载新版安装包完成更新。";

    /// <summary>
    /// Downloading wins over downloaded, so the text reads as in progress even if both flags were
    /// somehow set.
    /// </summary>
    public string UpdateButtonText => isDownloading ? "下载中..." : isDownloaded ? "重启APP" : "立即更新";

    public bool CanStartDownload => !isDownloading;

    public double DownloadProgress
    {
        get => downloadProgress;
        private set
        {
            // Changes smaller than a hundredth of a percent raise no notification; for example,
            // 42.005 arriving after 42.0 is ignored.
            if (Math.Abs(downloadProgress - value) < 0.01)
            {
                return;
            }

            downloadProgress = value;
            OnPropertyChanged(nameof(DownloadProgress));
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
            OnPropertyChanged(nameof(StatusMessage));
        }
    }

    /// <summary>
    /// Later disappears once a download starts or finishes, but Close comes back after the download
    /// unless the update is forced.
    /// </summary>
    public Visibility LaterButtonVisibility => updateInfo.IsForced || isDownloading || isDownloaded ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CloseButtonVisibility => updateInfo.IsForced || isDownloading ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ProgressVisibility => isDownloading || isDownloaded ? Visibility.Visible : Visibility.Collapsed;

    private async void UpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (isDownloaded)
        {
            StartInstallerAndShutdown();
            return;
        }

        BeginDownload();
        var targetPath = AppUpdateService.GetDefaultUpdatePackagePath(updateInfo);
        try
        {
            // Progress<T> captures the synchronization context it was created on, which here is
            // the UI thread, so the callbacks can set bound properties directly. Math.Round uses
            // banker's rounding, so 37.6 shows 38% and 42.5 shows 42%.
            var progress = new Progress<double>(value =>
            {
                DownloadProgress = value;
                StatusMessage = $"下载进度 {Math.Round(value):0}%";
            });
            await AppUpdateService.DownloadUpdateAsync(targetPath, progress);
            // The path is recorded only after the await completes, so a failed download leaves
            // installerPath empty.
            installerPath = targetPath;
            MarkDownloadCompleted();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"AppUpdate download failed. target={targetPath}", ex);
            // The exception text is shown when there is one; a blank message falls back to a fixed
            // retry prompt.
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "下载失败，请稍后重试。" : ex.Message;
            EndDownload();
            // A forced update offers no way to continue without it, so a failed download ends with
            // a warning and shutdown.
            if (updateInfo.IsForced)
            {
                MessageBox.Show(this, "当前版本需要更新后才能继续使用。", "需要更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
            }
        }
    }

    private void LaterButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BeginDownload()
    {
        isDownloading = true;
        isDownloaded = false;
        installerPath = string.Empty;
        DownloadProgress = 0;
        StatusMessage = "正在下载更新包...";
        RefreshActionState();
    }

    private void EndDownload()
    {
        isDownloading = false;
        RefreshActionState();
    }

    private void MarkDownloadCompleted()
    {
        isDownloading = false;
        isDownloaded = true;
        DownloadProgress = 100;
        StatusMessage = "更新包下载完成，点击“重启APP”关闭应用并开始安装。";
        RefreshActionState();
    }

    private void StartInstallerAndShutdown()
    {
        // If the file vanished between download and click, the dialog drops back to the idle state
        // so the button offers the download again.
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            StatusMessage = "安装包不存在，请重新下载。";
            isDownloaded = false;
            RefreshActionState();
            return;
        }

        try
        {
            AppLogger.Info($"AppUpdate starting installer. path={installerPath}");
            // Shell execute hands the file to the operating system, so the installer runs as its
            // own process and keeps running after this app shuts down.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            });
            DialogResult = true;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"AppUpdate start installer failed. path={installerPath}", ex);
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "安装包启动失败，请稍后重试。" : ex.Message;
        }
    }

    /// <summary>
    /// The computed properties have no setters of their own, so the bindings see flag changes only
    /// when this method raises their notifications.
    /// </summary>
    private void RefreshActionState()
    {
        OnPropertyChanged(nameof(UpdateButtonText));
        OnPropertyChanged(nameof(CanStartDownload));
        OnPropertyChanged(nameof(ProgressVisibility));
        OnPropertyChanged(nameof(LaterButtonVisibility));
        OnPropertyChanged(nameof(CloseButtonVisibility));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
