/*
 * Backs a settings dialog that binds to itself. Its buttons open agreement pages through the
 * shell, and a logout button ends the session after a confirmation. A triple click on the version
 * line shows app parameters. Errors from either action are logged and surfaced through
 * StatusMessage, which the view picks up via PropertyChanged. The isBusy flag, set by BeginAction
 * and cleared by EndAction, keeps a second logout from starting while one is being awaited.
 */
using CyteVel.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace CyteVel.Views;

public partial class SettingsWindow : Window, INotifyPropertyChanged
{
    private const string UserAgreementBaseUrl = "https://www.agreements.example/newapp/default/#/userAgreement/tw";
    private const string VipAgreementBaseUrl = "https://www.agreements.example/newapp/default/#/vipAgreement/tw";
    private const string PrivacyAgreementBaseUrl = "https://www.agreements.example/newapp/default/#/pages/privacy/tw/privacy";

    private bool isBusy;
    private string statusMessage = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = this;
        Loaded += SettingsWindow_OnLoaded;
    }

    public string StatusMessage
    {
        get => statusMessage;
        // Raises PropertyChanged only when the text actually changes, so assigning the same
        // message again does not refresh the binding.
        private set
        {
            if (statusMessage == value)
            {
                return;
            }

            statusMessage = value;
            OnPropertyChanged();
        }
    }

    public string VersionText => $"LibCut  V{AppConfig.AppVersion}";

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrivacyPolicyButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenAgreement(PrivacyAgreementBaseUrl, "mix2");
    }

    private void UserAgreementButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenAgreement(UserAgreementBaseUrl);
    }

    private void VipAgreementButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenAgreement(VipAgreementBaseUrl);
    }

    private async void LogoutButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Clears any earlier error so a stale message is not left beside the outcome of this
        // click.
        StatusMessage = string.Empty;

        if (AuthSessionService.Current?.IsLoggedIn != true)
        {
            StatusMessage = "当前账号未登录。";
            return;
        }

        if (MessageBox.Show(this, "确定要退出当前登录吗？", "退出登录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Turns away a second click while a logout is still awaiting: BeginAction returns false in
        // that case and nothing further happens.
        if (!BeginAction())
        {
            return;
        }

        try
        {
            await LegacyLoginApiClient.UserLogoutAsync();
            // The local session is cleared only after the remote call completes without throwing.
            // On failure the user stays logged in and sees the error text.
            AuthSessionService.Clear();

            MessageBox.Show(this, "已退出登录。", "操作成功", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            AppLogger.Error("SettingsWindow logout failed.", ex);
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "退出登录失败。" : ex.Message;
        }
        finally
        {
            EndAction();
        }
    }

    private void VersionText_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the third click of a rapid sequence acts; single and double clicks pass through.
        if (e.ClickCount != 3)
        {
            return;
        }

        e.Handled = true;

        var diagnostics = $"appid: {AppConfig.AppId}{Environment.NewLine}df: {AppConfig.DistributionFrame}{Environment.NewLine}osid: win{Environment.NewLine}version: {AppConfig.AppVersion}";
        MessageBox.Show(this, diagnostics, "应用参数", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenAgreement(string url, string type = "tw")
    {
        try
        {
            // Building and launching share one try, so a failure in either is logged with the base
            // address and shown in StatusMessage instead of escaping the click handler.
            OpenExternalUrl(BuildAgreementUrl(url, type));
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            AppLogger.Error("SettingsWindow open url failed. url=" + url, ex);
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "协议链接无法打开。" : ex.Message;
        }
    }

    private static void OpenExternalUrl(string url)
    {
        // UseShellExecute passes the address to the shell, which opens it with the system's
        // default handler for its scheme.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private static string BuildAgreementUrl(string baseUrl, string type)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        // Uses & when the base already contains a question mark, and otherwise starts a query with
        // ?. Each value goes through Uri.EscapeDataString, so spaces or ampersands in names are
        // encoded rather than splitting the query.
        var connector = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";

        return $"{baseUrl}{connector}app={Uri.EscapeDataString(AppConfig.AppDisplayName)}&abb={Uri.EscapeDataString(AppConfig.CompanyAbbreviation)}&c={Uri.EscapeDataString(AppConfig.CompanyName)}&type={Uri.EscapeDataString(type)}&appid={Uri.EscapeDataString(AppConfig.AppId)}&platform=win";
    }

    private bool BeginAction()
    {
        if (isBusy)
        {
            return false;
        }

        isBusy = true;
        StatusMessage = string.Empty;
        return true;
    }

    private void EndAction()
    {
        isBusy = false;
    }

    private void SettingsWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // With no owner window, the dialog is maximized instead of keeping its content-sized
        // layout.
        if (Owner == null)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
