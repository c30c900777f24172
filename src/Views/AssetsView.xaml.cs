/*
 * Hosts a resource card grid with infinite scrolling, an image preview overlay and a storyboard
 * video preview player. The card host's width goes to the view model for layout. Scrolling near
 * the bottom requests more items, as in the asset picker. Subscriptions made on
 * DataContextChanged, Loaded and Unloaded keep one PropertyChanged handler on the current view
 * model; that handler plays or stops the player as ShowVideoPreviewPopup changes.
 * PreserveScrollButton records the scroll offset and restores it on the next scroll change or at
 * context idle, whichever comes first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyteVel.ViewModels;

namespace CyteVel.Views;

public partial class AssetsView : UserControl
{
    private bool isAutoLoadingMoreResources;
    /// <summary>
    /// The value -1 means no restore is pending; any non-negative value is an offset waiting to be
    /// reapplied.
    /// </summary>
    private double pendingScrollOffset = -1;

    public AssetsView()
    {
        InitializeComponent();
        DataContextChanged += AssetsView_DataContextChanged;
        Loaded += AssetsView_Loaded;
        Unloaded += AssetsView_Unloaded;
    }

    private void ResourceCardsHost_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is AssetsViewModel viewModel)
        {
            // Each resize sends the new width, so the view model can recompute the card layout.
            viewModel.UpdateResourceLayout(e.NewSize.Width);
        }
    }

    private async void RootScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A pending restore uses up this event without checking for load-more; the scroll it
        // triggers raises another ScrollChanged, which runs the normal checks.
        if (pendingScrollOffset >= 0)
        {
            RootScrollViewer.ScrollToVerticalOffset(pendingScrollOffset);
            pendingScrollOffset = -1;
            return;
        }

        if (isAutoLoadingMoreResources || DataContext is not AssetsViewModel viewModel)
        {
            return;
        }

        // Uses the same 160-pixel threshold as the asset picker.
        if (e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 160)
        {
            return;
        }

        try
        {
            isAutoLoadingMoreResources = true;
            await viewModel.TryAutoLoadMoreAsync();
        }
        finally
        {
            isAutoLoadingMoreResources = false;
        }
    }

    private void AssetsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AssetsViewModel viewModel)
        {
            // Removing before adding keeps one handler attached when both DataContextChanged and
            // Loaded subscribe, or when the view loads again; removing a handler that is not
            // attached does nothing.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void AssetsView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AssetsViewModel viewModel)
        {
            // Unloading detaches the handler and stops playback so a hidden view does not keep
            // playing; Loaded attaches it again.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
        StoryboardPreviewPlayer.Stop();
    }

    private void AssetsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AssetsViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
        if (e.NewValue is AssetsViewModel newViewModel)
        {
            newViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not AssetsViewModel viewModel || e.PropertyName != nameof(AssetsViewModel.ShowVideoPreviewPopup))
        {
            return;
        }
        // The play or stop call is queued on the dispatcher, so it runs on the UI thread after
        // this notification returns.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (viewModel.ShowVideoPreviewPopup)
            {
                StoryboardPreviewPlayer.Play();
            }
            else
            {
                StoryboardPreviewPlayer.Stop();
            }
        }));
    }

    private void CloseVideoPreviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        CloseStoryboardVideoPreview();
    }

    private void PreviewOverlay_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is AssetsViewModel viewModel)
        {
            viewModel.ClosePreviewCommand.Execute(null);
        }
    }

    private void VideoPreviewOverlay_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is AssetsViewModel viewModel)
        {
            // The player is stopped here directly instead of waiting for the view model's property
            // change to arrive.
            viewModel.CloseVideoPreviewCommand.Execute(null);
        }
        CloseStoryboardVideoPreview();
    }

    private void PreviewContent_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it bubbling to ancestors, so a click on the content does
        // not reach an enclosing close handler.
        e.Handled = true;
    }

    private void CloseStoryboardVideoPreview()
    {
        StoryboardPreviewPlayer.Stop();
    }

    private void PreserveScrollButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The offset is captured before the click's effects change the layout.
        pendingScrollOffset = RootScrollViewer.VerticalOffset;
        // ContextIdle runs after layout and rendering, which gives a fallback when no
        // ScrollChanged arrives; whichever restore runs first resets the offset to -1, so the
        // other does nothing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (pendingScrollOffset >= 0)
            {
                RootScrollViewer.ScrollToVerticalOffset(pendingScrollOffset);
                pendingScrollOffset = -1;
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
