/*
 * Shows a topmost popup that does not take focus and closes it after a two-second timer. Loaded
 * positions the popup and starts the timer. UpdateMessage swaps the text, repositions the popup
 * and restarts the countdown, so repeated notices keep one window alive. The popup is centred
 * horizontally over the owner, or over the screen work area when there is no owner. Vertically it
 * sits 74 units below the top, or is fully centred when centerInOwner is set. showCloseButton adds
 * a close button so the notice can also be dismissed before the timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CyteVel.Views;

public partial class ToastWindow : Window
{
    private readonly DispatcherTimer closeTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    private readonly bool centerInOwner;

    public ToastWindow(string message, Window? owner = null, bool centerInOwner = false, bool showCloseButton = false)
    {
        InitializeComponent();
        Owner = owner;
        this.centerInOwner = centerInOwner;
        MessageTextBlock.Text = message;
        CloseButton.Visibility = showCloseButton ? Visibility.Visible : Visibility.Collapsed;

        Loaded += ToastWindow_Loaded;
        closeTimer.Tick += CloseTimer_Tick;
        Closed += ToastWindow_Closed;
    }

    private void ToastWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        PositionNearOwner();
        RestartTimer();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();

    private void CloseTimer_Tick(object? sender, EventArgs e)
    {
        closeTimer.Stop();
        Close();
    }

    public void UpdateMessage(string message)
    {
        MessageTextBlock.Text = message;
        // Forces a layout pass so SizeToContent has resized the window to the new text before its
        // width is used for centring.
        UpdateLayout();
        PositionNearOwner();
        RestartTimer();
    }

    private void RestartTimer()
    {
        // Stopping first resets the elapsed time, giving the full two seconds from the latest
        // call.
        closeTimer.Stop();
        closeTimer.Start();
    }

    private void ToastWindow_Closed(object? sender, EventArgs e)
    {
        // Unhooks all three handlers the constructor added, so the timer stops and keeps no
        // reference back to the closed window.
        closeTimer.Stop();
        closeTimer.Tick -= CloseTimer_Tick;
        Loaded -= ToastWindow_Loaded;
        Closed -= ToastWindow_Closed;
    }

    private void PositionNearOwner()
    {
        var owner = Owner;
        if (owner != null)
        {
            var ownerOrigin = GetOwnerOrigin(owner);
            var ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
            var ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
            var actualWidth = GetActualWindowWidth();
            var actualHeight = GetActualWindowHeight();
            // Example: an owner with left edge 100 and width 800 and a toast 200 wide give Left =
            // 100 + 300 = 400. With top edge 50 and centerInOwner false, Top = 124.
            Left = ownerOrigin.X + ((ownerWidth - actualWidth) / 2);
            Top = centerInOwner
                ? ownerOrigin.Y + ((ownerHeight - actualHeight) / 2)
                : ownerOrigin.Y + 74;
        }
        else
        {
            var actualWidth = GetActualWindowWidth();
            var actualHeight = GetActualWindowHeight();
            Left = SystemParameters.WorkArea.Left + ((SystemParameters.WorkArea.Width - actualWidth) / 2);
            Top = centerInOwner
                ? SystemParameters.WorkArea.Top + ((SystemParameters.WorkArea.Height - actualHeight) / 2)
                : SystemParameters.WorkArea.Top + 74;
        }
    }

    private double GetActualWindowWidth()
    {
        if (ActualWidth > 0)
        {
            return ActualWidth;
        }

        if (!double.IsNaN(Width) && Width > 0)
        {
            return Width;
        }

        // Before layout, ActualWidth is 0 and Width stays unset under SizeToContent, so the XAML
        // minimum of 160 is used.
        return MinWidth;
    }

    private double GetActualWindowHeight()
    {
        if (ActualHeight > 0)
        {
            return ActualHeight;
        }

        if (!double.IsNaN(Height) && Height > 0)
        {
            return Height;
        }

        return MinHeight;
    }

    private static Point GetOwnerOrigin(Window owner)
    {
        // PointToScreen returns physical pixels. The device transform converts them to the
        // device-independent units that Left and Top use, so at 150% scaling (300, 150) becomes
        // (200, 100).
        var origin = owner.PointToScreen(new Point(0, 0));
        var source = PresentationSource.FromVisual(owner);
        var compositionTarget = source?.CompositionTarget;

        if (compositionTarget == null)
        {
            return origin;
        }

        return compositionTarget.TransformFromDevice.Transform(origin);
    }
}
