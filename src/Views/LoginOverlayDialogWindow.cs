/*
 * The sign-in panel in its own modal window, for pages that are not inside the main window.
 * It closes when the panel asks to.
 */
using System.Windows;
using System.Windows.Media;
using CyteVel.Controls;

namespace CyteVel.Views;

public sealed class LoginOverlayDialogWindow : Window
{
    public LoginOverlayDialogWindow(bool phoneOnly)
    {
        var loginControl = new LoginOverlayControl();
        loginControl.PrepareForDisplay(phoneOnly);
        loginControl.RequestClose += (_, _) => Close();
        Content = loginControl;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Transparent;
        AllowsTransparency = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Closed += (_, _) => loginControl.CancelPendingOperations();
    }
}
