/*
 * Code-behind for the profile page: it copies the displayed user ID to the clipboard with a short
 * toast, and routes shortcut card clicks to modal dialogs laid over the owning window. Cards are
 * matched by their title string; the points, assets, orders and complaint dialogs go through
 * RequireLoginThen, while settings and customer service open directly. Membership status is
 * refreshed through the ProfileViewModel on load and after the purchase dialog closes. Toasts
 * share one window, tracked in activeToast and released when it closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.ViewModels;

namespace CyteVel.Views
{
    public partial class ProfileView : UserControl
    {
        /// <summary>
        /// Minimum gap between new toasts; within it a visible toast only has its text replaced.
        /// </summary>
        private static readonly TimeSpan CopyToastCooldown = TimeSpan.FromMilliseconds(600);
        /// <summary>
        /// Guard so repeated clicks during the clipboard await do not start parallel copies.
        /// </summary>
        private bool isCopyingUserId;
        private DateTime lastCopyToastAt = DateTime.MinValue;
        private ToastWindow? activeToast;

        public ProfileView()
        {
            InitializeComponent();
            Loaded += ProfileView_Loaded;
        }

        private void ProfileView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProfileViewModel viewModel)
            {
                // Started without awaiting so the view finishes loading without waiting on the
                // refresh.
                _ = viewModel.RefreshMembershipStatusAsync();
            }
        }

        private async void CopyUserIdImage_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Handled is set first, so the click stops here even when the copy is skipped.
            e.Handled = true;

            if (isCopyingUserId)
            {
                return;
            }

            var viewModel = DataContext as ProfileViewModel;
            if (viewModel == null)
            {
                return;
            }

            // With a blank ID nothing is copied and no toast appears.
            if (string.IsNullOrWhiteSpace(viewModel.DisplayUserId))
            {
                return;
            }

            isCopyingUserId = true;
            try
            {
                var copySucceeded = await TrySetClipboardTextAsync(viewModel.DisplayUserId);
                ShowToast(copySucceeded ? "复制成功" : "复制失败，请稍后重试");
            }
            finally
            {
                // Released in finally so a failed copy still allows the next click.
                isCopyingUserId = false;
            }
        }

        private void MembershipBanner_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenMembershipWindow();
            e.Handled = true;
        }

        private void ShortcutCardButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not ProfileShortcutCard card)
            {
                return;
            }

            // Can be null when the view is not inside a window; ShowOverlayDialog then skips
            // positioning.
            var owner = Window.GetWindow(this);
            // Titles are compared exactly; a card with any other title does nothing.
            if (card.Title == "会员充值")
            {
                OpenMembershipWindow();
                return;
            }
            if (card.Title == "投诉举报")
            {
                RequireLoginThen(() => ShowOverlayDialog(new ComplaintReportWindow
                {
                    Owner = owner
                }, owner!));
                return;
            }
            if (card.Title == "我的积分")
            {
                RequireLoginThen(() => ShowOverlayDialog(new PointsWindow
                {
                    Owner = owner
                }, owner!));
                return;
            }
            if (card.Title == "我的资产")
            {
                RequireLoginThen(() => ShowOverlayDialog(new MyAssetsWindow
                {
                    Owner = owner
                }, owner!));
                return;
            }
            if (card.Title == "我的订单")
            {
                RequireLoginThen(() => ShowOverlayDialog(new OrdersWindow
                {
                    Owner = owner
                }, owner!));
                return;
            }
            // Settings and customer service open without a login check.
            if (card.Title == "设置")
            {
                ShowOverlayDialog(new SettingsWindow
                {
                    Owner = owner
                }, owner!);
                return;
            }
            if (card.Title == "联系客服")
            {
                ShowOverlayDialog(new CustomerServiceWindow
                {
                    Owner = owner
                }, owner!);
                return;
            }
        }

        private void OpenMembershipWindow()
        {
            var purchaseWindow = new MembershipPurchaseWindow(false, false)
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog blocks, so the status refresh below runs only after the purchase window
            // closes.
            ShowOverlayDialog(purchaseWindow, purchaseWindow.Owner!);
            if (DataContext is ProfileViewModel viewModel)
            {
                _ = viewModel.RefreshMembershipStatusAsync();
            }
        }

        /// <summary>
        /// Runs the action at once when logged in; otherwise hands it to the main window's login
        /// flow without awaiting it. If the main window is not a MainWindow, the action runs with
        /// no login check.
        /// </summary>
        private static void RequireLoginThen(Action action)
        {
            if (AuthSessionService.Current?.IsLoggedIn == true)
            {
                action();
                return;
            }

            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.EnsureFeatureLoginAsync(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Covers the owner's content area in device-independent units, else the owner window's
        /// bounds, then blocks in ShowDialog.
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

        private async Task<bool> TrySetClipboardTextAsync(string text)
        {
            var copySucceeded = await ClipboardService.TrySetTextAsync(text, 10, 150);
            // The failure is logged here and reported to the caller, which picks the toast text.
            if (!copySucceeded)
            {
                AppLogger.Error("Copy user id failed.");
            }

            return copySucceeded;
        }

        /// <summary>
        /// Timing uses UtcNow so daylight-saving shifts do not affect the cooldown. E.g. a toast
        /// 300 ms after the last one only updates the visible toast and leaves lastCopyToastAt
        /// unchanged; one 700 ms later restarts the cooldown and either reuses the visible toast or
        /// creates a new one.
        /// </summary>
        private void ShowToast(string message)
        {
            try
            {
                var now = DateTime.UtcNow;
                if (now - lastCopyToastAt < CopyToastCooldown)
                {
                    if (activeToast is { IsLoaded: true, IsVisible: true })
                    {
                        activeToast.UpdateMessage(message);
                    }
                    return;
                }

                lastCopyToastAt = now;

                if (activeToast is { IsLoaded: true, IsVisible: true })
                {
                    activeToast.UpdateMessage(message);
                    return;
                }

                // The Closed handler clears activeToast so the next toast creates a fresh window.
                activeToast = new ToastWindow(message, Window.GetWindow(this));
                activeToast.Closed += ActiveToast_OnClosed;
                activeToast.Show();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ProfileView show toast failed.", ex);
            }
        }

        private void ActiveToast_OnClosed(object? sender, EventArgs e)
        {
            if (sender is ToastWindow toast)
            {
                // Unsubscribing drops this view's handler from the closed toast.
                toast.Closed -= ActiveToast_OnClosed;
            }

            // Cleared only if it still points at this toast, so a newer toast stays tracked.
            if (ReferenceEquals(activeToast, sender))
            {
                activeToast = null;
            }
        }
    }
}
