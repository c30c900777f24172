/*
 * Stand-in for the sign-in panel (phone, WeChat and account sign-in are not rebuilt): the plainest
 * control that signs in through AuthSessionService as a visitor and then raises RequestClose.
 * The close button raises RequestClose without signing in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyteVel.Services;

namespace CyteVel.Controls;

/// <summary>
/// The control is built entirely in code. The constructor stacks a close button, a title, the login
/// button and a status line inside a rounded border, and RequestClose is its only signal to the
/// host that it can be hidden.
/// </summary>
public sealed class LoginOverlayControl : UserControl
{
    private readonly TextBlock statusText = new() { Margin = new Thickness(0, 12, 0, 0), Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap };
    private readonly Button loginButton = new() { Content = "游客登录", Padding = new Thickness(24, 8, 24, 8), Margin = new Thickness(0, 16, 0, 0) };
    /// <summary>
    /// Holds the token source of the login being awaited. Each click replaces it, and
    /// CancelPendingOperations cancels it and clears the reference.
    /// </summary>
    private CancellationTokenSource? pendingLogin;

    public LoginOverlayControl()
    {
        var closeButton = new Button { Content = "关闭", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 4, 12, 4) };
        // Closing raises RequestClose but does not cancel a login in progress; the host calls
        // CancelPendingOperations for that.
        closeButton.Click += (_, _) => RequestClose?.Invoke(this, EventArgs.Empty);
        loginButton.Click += LoginButton_OnClick;
        var panel = new StackPanel { Width = 320 };
        panel.Children.Add(closeButton);
        panel.Children.Add(new TextBlock { Text = "登录 " + AppConfig.AppDisplayName, FontSize = 20, Foreground = Brushes.White });
        panel.Children.Add(loginButton);
        panel.Children.Add(statusText);
        Content = new Border { Background = new SolidColorBrush(Color.FromRgb(0x13, 0x23, 0x48)), CornerRadius = new CornerRadius(12), Padding = new Thickness(24), Child = panel };
    }

    public event EventHandler? RequestClose;

    /// <summary>
    /// Cancels any login still running, shows the binding hint only when phoneOnly is true and
    /// clears the status otherwise, then enables the button again.
    /// </summary>
    public void PrepareForDisplay(bool phoneOnly)
    {
        CancelPendingOperations();
        statusText.Text = phoneOnly ? "请先完成账号绑定。" : string.Empty;
        loginButton.IsEnabled = true;
    }

    public void CancelPendingOperations()
    {
        pendingLogin?.Cancel();
        pendingLogin = null;
    }

    /// <summary>
    /// The button stays disabled during the await, so a second click cannot start another login.
    /// Success clears the status and raises RequestClose. Any exception, a cancellation included,
    /// is logged and its message is shown. The finally block enables the button again in both
    /// cases.
    /// </summary>
    private async void LoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        pendingLogin = new CancellationTokenSource();
        loginButton.IsEnabled = false;
        statusText.Text = "正在登录...";
        try
        {
            await AuthSessionService.EnsureLoggedInAsync(pendingLogin.Token);
            statusText.Text = string.Empty;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppLogger.Error("LoginOverlayControl login failed.", ex);
            statusText.Text = "登录失败：" + ex.Message;
        }
        finally
        {
            loginButton.IsEnabled = true;
        }
    }
}
