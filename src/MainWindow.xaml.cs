/*
 * Hosts the main view and a login overlay that gates features behind sign-in. An action passed to
 * ShowLoginOverlay or EnsureFeatureLoginAsync is parked in pendingPostLoginAction. The
 * SessionChanged handler runs it once when a logged-in session arrives, and it is dropped if the
 * overlay is closed while still logged out. On one channel key, a logged-in session that still
 * needs account binding keeps the overlay up instead of running the action. The window also drives
 * its own title bar and can show an update dialog that ends the app when a forced update is
 * declined.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.ViewModels;
using CyteVel.Views;

namespace CyteVel
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds at most one action; each ShowLoginOverlay call replaces it, including with null.
        /// </summary>
        private Action pendingPostLoginAction;

        /// <summary>
        /// 初始化主窗口
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
            LoginOverlayControl.RequestClose += LoginOverlayControl_OnRequestClose;
            AuthSessionService.SessionChanged += AuthSessionService_OnSessionChanged;
            Loaded += MainWindow_OnLoaded;
        }

        /// <summary>
        /// 窗口加载后检查应用更新
        /// </summary>
        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= MainWindow_OnLoaded;
            await CheckForAppUpdateAsync();
        }

        /// <summary>
        /// 显示登录遮罩
        /// </summary>
        /// <param name="onLoggedIn">登录成功后执行的操作</param>
        /// <param name="phoneOnly">是否仅允许手机号登录</param>
        public void ShowLoginOverlay(Action onLoggedIn = null, bool phoneOnly = false)
        {
            pendingPostLoginAction = onLoggedIn;
            LoginOverlayMask.Visibility = Visibility.Visible;
            LoginOverlayControl.PrepareForDisplay(phoneOnly);
        }

        /// <summary>
        /// 确保功能使用前已登录
        /// </summary>
        /// <param name="onLoggedIn">登录成功后执行的操作</param>
        public async Task EnsureFeatureLoginAsync(Action onLoggedIn = null)
        {
            try
            {
                // Only a binding-pending guest on the checked channel is sent to the overlay,
                // where the action waits for a later session change; any other outcome runs the
                // action at once, whether or not the session is logged in.
                if (IsHuaweiGuestAwaitingBinding(await AuthSessionService.EnsureLoggedInAsync()))
                {
                    ShowLoginOverlay(onLoggedIn);
                    return;
                }

                onLoggedIn?.Invoke();
            }
            catch (Exception exception)
            {
                // Failures of the login call and of the action itself both land here and are only
                // logged; after a login failure the action never runs.
                AppLogger.Error("Automatic visitor login for feature failed.", exception);
            }
        }

        /// <summary>
        /// 隐藏登录遮罩
        /// </summary>
        public void HideLoginOverlay()
        {
            // Pending overlay operations are cancelled first so they cannot complete against a
            // hidden overlay.
            LoginOverlayControl.CancelPendingOperations();
            LoginOverlayMask.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 顶部登录按钮：已登录时退出，未登录时显示登录遮罩
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">路由事件参数</param>
        private void LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (AuthSessionService.Current?.IsLoggedIn ?? false)
            {
                AppLogger.Info("Top login button clicked while logged in; logging out.");
                AuthSessionService.Clear();
                return;
            }

            AppLogger.Info("Top login button clicked while logged out; showing normal login overlay.");
            ShowLoginOverlay();
        }

        /// <summary>
        /// 标题栏双击切换窗口状态，单击拖动窗口
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">鼠标事件参数</param>
        private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The second press of a double-click toggles and returns, so DragMove is not started
            // for it.
            if (e.ClickCount == 2)
            {
                ToggleWindowState();
                return;
            }

            DragMove();
        }

        private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaxRestoreButton_OnClick(object sender, RoutedEventArgs e)
        {
            ToggleWindowState();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 在最大化与还原之间切换
        /// </summary>
        private void ToggleWindowState()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            MaxRestoreButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }

        /// <summary>
        /// 登录遮罩请求关闭
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">事件参数</param>
        private void LoginOverlayControl_OnRequestClose(object sender, EventArgs e)
        {
            // The action is dropped only when the user closes without logging in; if a session is
            // already logged in, it is kept and runs at the next session change that finds a
            // logged-in session.
            if (AuthSessionService.Current?.IsLoggedIn != true)
            {
                pendingPostLoginAction = null;
            }

            HideLoginOverlay();
        }

        /// <summary>
        /// 登录会话变化时更新登录遮罩并执行待处理操作
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">事件参数</param>
        private void AuthSessionService_OnSessionChanged(object sender, EventArgs e)
        {
            AuthSession session = AuthSessionService.Current;
            // While binding is pending on that channel, the overlay is re-shown on a later
            // dispatcher pass if hidden, and the method returns so the pending action is held
            // back.
            if (IsHuaweiGuestAwaitingBinding(session))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (LoginOverlayMask.Visibility != Visibility.Visible)
                    {
                        ShowLoginOverlay();
                    }
                }));
                return;
            }

            // On other channels a session still needing binding skips this hide, yet the block
            // below still hides the overlay and runs any pending action.
            if (session != null && session.IsLoggedIn && !session.NeedsAccountBinding && LoginOverlayMask.Visibility == Visibility.Visible)
            {
                Dispatcher.BeginInvoke(new Action(HideLoginOverlay));
            }

            if (session?.IsLoggedIn != true || pendingPostLoginAction == null)
            {
                return;
            }

            // Taken and cleared before invoking so it runs once; Invoke is synchronous, so the
            // overlay is hidden and the action finished before this handler returns.
            Action action = pendingPostLoginAction;
            pendingPostLoginAction = null;
            Dispatcher.Invoke(() =>
            {
                HideLoginOverlay();
                action();
            });
        }

        /// <summary>
        /// 判断是否为华为渠道下待绑定账号的游客
        /// </summary>
        /// <param name="session">登录会话</param>
        /// <returns>是否待绑定</returns>
        private static bool IsHuaweiGuestAwaitingBinding(AuthSession session)
        {
            // The channel key is compared case-insensitively, and channel match, logged-in state
            // and NeedsAccountBinding must all hold.
            return string.Equals(AppConfig.ChannelKey, "huawei", StringComparison.OrdinalIgnoreCase)
                && session != null
                && session.IsLoggedIn
                && session.NeedsAccountBinding;
        }

        /// <summary>
        /// 检查应用更新，强制更新未完成时退出应用
        /// </summary>
        private async Task CheckForAppUpdateAsync()
        {
            try
            {
                AppUpdateInfo updateInfo = await AppUpdateService.CheckForUpdateAsync();
                if (updateInfo == null)
                {
                    return;
                }

                AppUpdateWindow updateWindow = new AppUpdateWindow(updateInfo)
                {
                    Owner = this
                };
                updateWindow.ShowDialog();
                // DialogResult stays null when the dialog closes without setting it, so a forced
                // update ends the app unless the dialog reported true.
                if (updateInfo.IsForced && updateWindow.DialogResult != true)
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception exception)
            {
                // Failures of the check are only logged, and the app keeps running even if a
                // forced update was due.
                AppLogger.Error("MainWindow check app update failed.", exception);
            }
        }
    }
}
