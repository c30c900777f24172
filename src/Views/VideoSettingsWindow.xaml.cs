/*
 * Hosts the video settings dialog around a VideoSettingsDialogViewModel built from the optional
 * initial options. Option clicks carry their option object in Tag and are forwarded to the view
 * model's select methods. The view model asks to close through CloseRequested. On load, the style
 * list is fetched first and the scroll to the selected style is queued after it. Saving stores
 * BuildOptions in SavedSettings before DialogResult closes the window.
 */
using System;
using System.Windows;
using CyteVel.Models;
using CyteVel.ViewModels;

namespace CyteVel.Views;

/// <summary>
/// 视频设置弹窗。
/// </summary>
public partial class VideoSettingsWindow
{
    private readonly VideoSettingsDialogViewModel viewModel;

    public VideoSettingsWindow(VideoSettingsOptions? initialOptions = null)
    {
        InitializeComponent();
        viewModel = new VideoSettingsDialogViewModel(initialOptions);
        viewModel.CloseRequested += OnCloseRequested;
        DataContext = viewModel;
        Loaded += VideoSettingsWindow_OnLoaded;
    }

    /// <summary>
    /// 最近一次成功保存的弹窗值。
    /// 弹窗关闭后调用方仍可通过这里读取本次已经保存的配置。
    /// </summary>
    public VideoSettingsOptions? SavedSettings { get; private set; }

    /// <summary>
    /// 接收 ViewModel 发出的关闭结果，统一转换为 DialogResult。
    /// </summary>
    private void OnCloseRequested(bool shouldSave)
    {
        if (shouldSave)
        {
            // Captured before DialogResult is set, because setting it closes a window shown with
            // ShowDialog and the caller reads SavedSettings after that returns.
            SavedSettings = viewModel.BuildOptions();
            DialogResult = true;
            return;
        }

        DialogResult = false;
    }

    private void CloseButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// 样式项点击后只切换当前选中的样式，不会单独影响比例或清晰度。
    /// </summary>
    private void StyleOption_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Elements whose Tag is not a style option are ignored, so such clicks leave the selection
        // unchanged.
        if (sender is FrameworkElement element &&
            element.Tag is VideoScriptStyleOption option)
        {
            viewModel.SelectStyle(option);
        }
    }

    /// <summary>
    /// 清晰度项点击后切换当前选中的清晰度。
    /// </summary>
    private void ClarityOption_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is VideoClarityOption option)
        {
            viewModel.SelectClarity(option);
        }
    }

    /// <summary>
    /// 比例项点击后切换当前选中的比例。
    /// </summary>
    private void RatioOption_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is VideoRatioOption option)
        {
            viewModel.SelectRatio(option);
        }
    }

    /// <summary>
    /// 弹窗加载完成后，把滚动条定位到当前真正选中的样式，避免滚动停在第一项。
    /// </summary>
    private async void VideoSettingsWindow_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        await viewModel.LoadStyleOptionsAsync();
        // Queued at Loaded priority so the items for the freshly loaded style list exist before
        // the offset is computed.
        await Dispatcher.InvokeAsync(
            ScrollSelectedStyleIntoView,
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 默认样式可能在列表中间，这里按已选项索引把它推到更居中的位置。
    /// 样式卡固定宽度为 94 + 间距 10，因此可以直接用下标估算偏移量。
    /// </summary>
    private void ScrollSelectedStyleIntoView()
    {
        // Forces a layout pass so ViewportWidth and ActualWidth reflect the current items.
        StyleOptionsItemsControl.UpdateLayout();
        StyleOptionsScrollViewer.UpdateLayout();

        var selectedIndex = -1;
        for (var i = 0; i < viewModel.StyleOptions.Count; i++)
        {
            if (viewModel.StyleOptions[i].IsSelected)
            {
                selectedIndex = i;
                break;
            }
        }

        // With no selected style, the scroll position is left where it is.
        if (selectedIndex < 0)
        {
            return;
        }

        const double cardWithSpacing = 104d;
        // ViewportWidth can still be 0 before the scroll viewer has measured, so the control's own
        // width is used instead.
        var viewportWidth = StyleOptionsScrollViewer.ViewportWidth > 0
            ? StyleOptionsScrollViewer.ViewportWidth
            : StyleOptionsScrollViewer.ActualWidth;

        // Subtracts half the free space around one 94-wide card from the card's left edge to
        // centre it. For example, index 5 in a 500-wide viewport gives 520 - 203 = 317, while
        // early indexes go negative and are clamped to 0 below.
        var offset = selectedIndex * cardWithSpacing - Math.Max(0, viewportWidth - 94) / 2;
        StyleOptionsScrollViewer.ScrollToHorizontalOffset(Math.Max(0, offset));
    }
}
