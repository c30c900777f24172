/*
 * Keeps the storyboard preview player in step with the assets view model's ShowVideoPreviewPopup
 * flag. The constructor sets the view model. On Loaded and on each data-context change, the window
 * re-points its single PropertyChanged handler. Each change to the flag either plays or stops the
 * player on the dispatcher. The close buttons, the overlay click and window close all stop the
 * player directly too.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CyteVel.ViewModels;

namespace CyteVel.Views;

public partial class MyAssetsWindow : Window
{
    public MyAssetsWindow()
    {
        InitializeComponent();
        DataContext = new MyAssetsViewModel();
        Loaded += MyAssetsWindow_Loaded;
        DataContextChanged += MyAssetsWindow_DataContextChanged;
        Closed += MyAssetsWindow_Closed;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        CloseStoryboardVideoPreview();
        Close();
    }

    private void MyAssetsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MyAssetsViewModel viewModel)
        {
            // DataContext is assigned before DataContextChanged is hooked, so the first
            // subscription happens here. Removing the handler first keeps it to one subscription
            // even if Loaded fires again.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void MyAssetsWindow_Closed(object? sender, EventArgs e)
    {
        if (DataContext is MyAssetsViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        // Stopping here halts playback when the window closes by any route, not only through the
        // close button.
        StoryboardPreviewPlayer.Stop();
    }

    private void MyAssetsWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MyAssetsViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        if (e.NewValue is MyAssetsViewModel newViewModel)
        {
            // Only the new view model stays subscribed, so a replaced view model can no longer
            // drive this window's player.
            newViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MyAssetsViewModel viewModel || e.PropertyName != nameof(MyAssetsViewModel.ShowVideoPreviewPopup))
        {
            return;
        }

        // BeginInvoke queues the player call on the UI thread and runs it after this handler
        // returns. It then reads the flag's current value rather than the value at the moment of
        // the change.
        Dispatcher.BeginInvoke(() =>
        {
            if (viewModel.ShowVideoPreviewPopup)
            {
                StoryboardPreviewPlayer.Play();
            }
            else
            {
                CloseStoryboardVideoPreview();
            }
        });
    }

    private void CloseVideoPreviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        CloseStoryboardVideoPreview();
    }

    private void PreviewOverlay_OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is MyAssetsViewModel viewModel)
        {
            viewModel.ClosePreviewCommand.Execute(null);
        }
    }

    private void VideoPreviewOverlay_OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is MyAssetsViewModel viewModel)
        {
            // The command updates the view model. The player is still stopped directly, so it
            // halts even if the flag is already false and raises no change.
            viewModel.CloseVideoPreviewCommand.Execute(null);
        }

        CloseStoryboardVideoPreview();
    }

    private void PreviewContent_OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marking the click handled stops it bubbling to the overlay handlers, so clicks inside
        // the preview content don't close it.
        e.Handled = true;
    }

    private void CloseStoryboardVideoPreview()
    {
        StoryboardPreviewPlayer.Stop();
    }
}
