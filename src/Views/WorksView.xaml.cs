/*
 * Keeps the works page's preview player in step with its WorksViewModel. A PropertyChanged
 * subscription is maintained across Loaded, Unloaded and DataContext changes, and only changes to
 * ShowVideoPreviewPopup start or stop WorksPreviewPlayer. The close button, the overlay click and
 * unloading also stop the player directly. Loading additionally asks the view model to make sure
 * its works data is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyteVel.ViewModels;

namespace CyteVel.Views;

/// <summary>
/// 作品页面控件：交互均通过WorksViewModel命令实现，页面侧只负责预览播放器的播放与停止。
/// </summary>
public partial class WorksView
{
    public WorksView()
    {
        InitializeComponent();
        Loaded += WorksView_OnLoaded;
        DataContextChanged += WorksView_DataContextChanged;
        Unloaded += WorksView_OnUnloaded;
    }

    /// <summary>
    /// 视图实例可能被缓存。加载时重新订阅视图模型，并确保作品数据已加载。
    /// </summary>
    private async void WorksView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WorksViewModel viewModel)
        {
            // Removing before adding keeps a single handler when DataContextChanged has already
            // subscribed or the cached view is loaded again.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            await viewModel.EnsureLoadedAsync();
        }
    }

    /// <summary>
    /// 页面移出视觉树时取消对 WorksViewModel 属性变化的订阅，并停止预览播放器。
    /// </summary>
    private void WorksView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WorksViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        // 预览弹窗理论上不该跨页保留播放状态；页面卸载时显式停下，避免 LibVLC 句柄留在被缓存的视图里。
        WorksPreviewPlayer.Stop();
    }

    /// <summary>
    /// 跟随 DataContext 刷新订阅：首次赋值没有旧视图模型，后续切换时必须取消旧订阅并关联新实例。
    /// </summary>
    private void WorksView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // OldValue is null on the first assignment, so only later swaps detach anything.
        if (e.OldValue is WorksViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        if (e.NewValue is WorksViewModel viewModel)
        {
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    /// <summary>
    /// 视图模型只暴露预览弹窗的显隐状态，不负责控制播放器。这里在显示状态变化时
    /// 启动或停止当前页面的预览播放器。
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every other property change, and any sender that is not a WorksViewModel, is ignored.
        if (sender is not WorksViewModel viewModel || e.PropertyName != nameof(WorksViewModel.ShowVideoPreviewPopup))
        {
            return;
        }

        // 投递到下一轮 UI 消息再处理，给 VLC 控件挂载留出空间。
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is read when the queued action runs, so quick toggles end with the player
            // matching the latest value.
            if (viewModel.ShowVideoPreviewPopup)
            {
                WorksPreviewPlayer.Play();
                return;
            }

            WorksPreviewPlayer.Stop();
        }));
    }

    /// <summary>
    /// 关闭按钮点击时页面侧额外停止播放器，避免出现“弹窗关了但视频仍继续播放”的残留。
    /// </summary>
    private void CloseVideoPreviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        WorksPreviewPlayer.Stop();
    }

    /// <summary>
    /// 遮罩点击也走同一条关闭路径：点击外部空白处关闭预览，点击弹窗内部时由 Grid 上的
    /// <see cref="PreviewContent_OnMouseLeftButtonUp"/> 吸收，不会误关窗口。
    /// </summary>
    private void VideoPreviewOverlay_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is WorksViewModel viewModel)
        {
            viewModel.CloseVideoPreviewCommand.Execute(null);
        }

        // Stopped here as well, without waiting for the queued property-change handler.
        WorksPreviewPlayer.Stop();
    }

    /// <summary>
    /// 预览内容区域内部的点击到达这里时不再冒泡，保证遮罩只响应外部空白区域的关闭手势。
    /// </summary>
    private void PreviewContent_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from bubbling up to the overlay's handler.
        e.Handled = true;
    }

    private void MoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        // Anchors the menu to the clicked button, and the handled flag keeps the click from going
        // any further.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
        e.Handled = true;
    }
}
