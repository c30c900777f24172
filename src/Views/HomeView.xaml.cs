/*
 * Code-behind for the home feed that triggers infinite scroll and pull-to-refresh from the root
 * scroll viewer and leaves the loading itself to the view model. Each handler keeps its own guard
 * flag set across the awaited call, so overlapping events cannot start a second call of the same
 * kind. Every decision point is logged with the scroll metrics and view model state, which helps
 * when tracing why a load did or did not fire.
 */
using CyteVel.Services;
using CyteVel.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyteVel.Views;

public partial class HomeView : UserControl
{
    private bool isHandlingLoadMore;
    private bool isHandlingPullRefresh;

    public HomeView()
    {
        InitializeComponent();
        AppLogger.Info("HomeView initialized.");
    }

    private async void RootScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (isHandlingLoadMore || DataContext is not HomeViewModel viewModel)
        {
            AppLogger.Info($"RootScrollViewer_OnScrollChanged skipped. isHandlingLoadMore={isHandlingLoadMore}, hasViewModel={DataContext is HomeViewModel}");
            return;
        }

        var offset = RootScrollViewer.VerticalOffset;
        var viewport = RootScrollViewer.ViewportHeight;
        var extent = RootScrollViewer.ExtentHeight;
        // Near bottom means within 120 pixels of the end. Example: extent 2000, viewport 700 and
        // offset 1180 reach the threshold of 1880. Content shorter than the viewport always counts
        // as near bottom.
        var threshold = extent - 120;
        var nearBottom = offset + viewport >= threshold;
        AppLogger.Info($"RootScrollViewer_OnScrollChanged. verticalOffset={offset:F2}, viewportHeight={viewport:F2}, extentHeight={extent:F2}, threshold={threshold:F2}, isNearBottom={nearBottom}, hasMore={viewModel.HasMoreSamples}, isLoading={viewModel.IsLoading}, isLoadingMore={viewModel.IsLoadingMore}, sampleCount={viewModel.Samples.Count}");

        if (!nearBottom)
        {
            return;
        }

        isHandlingLoadMore = true;
        try
        {
            AppLogger.Info("RootScrollViewer_OnScrollChanged triggering TryLoadMoreSamplesAsync.");
            await viewModel.TryLoadMoreSamplesAsync();
        }
        finally
        {
            isHandlingLoadMore = false;
            AppLogger.Info("RootScrollViewer_OnScrollChanged load-more cycle finished.");
        }
    }

    private async void RootScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        AppLogger.Info($"RootScrollViewer_OnPreviewMouseWheel. delta={e.Delta}, verticalOffset={RootScrollViewer.VerticalOffset:F2}, isHandlingPullRefresh={isHandlingPullRefresh}, hasViewModel={DataContext is HomeViewModel}");
        // Proceeds only for a positive wheel delta, an upward pull, while the viewer is at offset 0
        // and no refresh is running; the event is not marked handled, so the wheel input still
        // reaches the viewer.
        if (e.Delta <= 0 || RootScrollViewer.VerticalOffset > 0 || isHandlingPullRefresh || DataContext is not HomeViewModel viewModel)
        {
            return;
        }

        isHandlingPullRefresh = true;
        try
        {
            AppLogger.Info("RootScrollViewer_OnPreviewMouseWheel triggering TryRefreshFromPullAsync.");
            await viewModel.TryRefreshFromPullAsync();
        }
        finally
        {
            isHandlingPullRefresh = false;
            AppLogger.Info("RootScrollViewer_OnPreviewMouseWheel refresh cycle finished.");
        }
    }
}
