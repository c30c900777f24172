/*
 * Code-behind for the step-by-step creation page that turns view model property changes into view
 * actions. It subscribes to the view model's PropertyChanged, re-attaching on DataContext change
 * and on load and detaching on unload. From those changes it starts or stops the storyboard
 * preview player, closes the preview once the step is no longer 3, and schedules a scroll that
 * centres the selected style button. That scroll is deferred through the dispatcher, and a version
 * counter lets only the latest request run, with up to three retries while layout is incomplete.
 * Text handlers keep the expanding asset prompt scrolled to the end and pass a typed '@' in the
 * storyboard prompt to the view model as an asset mention.
 */
using CyteVel.Controls;
using CyteVel.Models;
using CyteVel.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CyteVel.Views;

public partial class CreateView : UserControl
{
    /// <summary>
    /// Re-entrancy guard held while a mention insert is awaited, so TextChanged events raised
    /// during that time are ignored instead of starting a second insert.
    /// </summary>
    private bool isHandlingStoryboardMention;
    /// <summary>
    /// Bumped by every scroll request; queued callbacks compare their captured value with it and
    /// drop themselves once a newer request exists.
    /// </summary>
    private int styleScrollRequestVersion;

    public CreateView()
    {
        InitializeComponent();
        DataContextChanged += CreateView_DataContextChanged;
        Loaded += CreateView_OnLoaded;
        Unloaded += CreateView_OnUnloaded;
        SizeChanged += CreateView_OnSizeChanged;
    }

    private async void CreateView_OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateStepTwoBodyHeight();
        if (DataContext is CreateViewModel viewModel)
        {
            // Removing first keeps a repeated Loaded, or a subscription already made in
            // DataContextChanged, from attaching the handler twice.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Options are loaded before the scroll is scheduled, so the selected index can refer
            // to a populated list.
            await viewModel.LoadStyleOptionsAsync();
            ScheduleScrollSelectedStyleIntoView();
        }
    }

    private void CreateView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CreateViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        if (e.NewValue is CreateViewModel newViewModel)
        {
            newViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not CreateViewModel viewModel)
        {
            return;
        }

        if (e.PropertyName == nameof(CreateViewModel.ShowVideoPreviewPopup))
        {
            // Deferred to the dispatcher, so the player is driven after this notification returns.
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

        // 当选定样式改变或 StepOne 再次变为可见时，确保选中的样式按钮进入视图
        if (e.PropertyName == nameof(CreateViewModel.SelectedStyleIndex) ||
            e.PropertyName == nameof(CreateViewModel.IsStepOneVisible))
        {
            ScheduleScrollSelectedStyleIntoView();
        }

        // 离开第 3 步时关闭视频预览
        if (e.PropertyName == nameof(CreateViewModel.CurrentStep))
        {
            // The step is re-read when the callback runs, so if it is back at 3 by then the
            // preview stays open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (viewModel.CurrentStep != CreationStep.Storyboard)
                {
                    viewModel.CloseVideoPreviewCommand.Execute(null);
                    StoryboardPreviewPlayer.Stop();
                }
            }));
        }
    }

    private void CreateView_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A resize changes both the available height and the viewport width, so the body height
        // and the centred style position are recomputed.
        UpdateStepTwoBodyHeight();
        ScheduleScrollSelectedStyleIntoView();
    }

    private void CreateView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CreateViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        // Stopping here keeps playback from continuing while the view is out of the tree.
        StoryboardPreviewPlayer.Stop();
    }

    private void ScheduleScrollSelectedStyleIntoView()
    {
        // ContextIdle lets pending higher-priority layout and render work finish before the first
        // attempt.
        var requestVersion = ++styleScrollRequestVersion;
        Dispatcher.BeginInvoke(
            new Action(() => ScrollSelectedStyleIntoView(requestVersion, 0)),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // 当 ScrollViewer 或其内容尚未加载/布局时重试，上限 3 次，避免首次渲染时测量不准
    private void ScrollSelectedStyleIntoView(int requestVersion, int attempt)
    {
        if (requestVersion != styleScrollRequestVersion)
        {
            return;
        }

        // An unloaded view, a missing view model, a hidden step one or a zero viewport width means
        // layout is not ready yet, so the attempt is retried rather than abandoned.
        if (!IsLoaded || DataContext is not CreateViewModel viewModel ||
            !viewModel.IsStepOneVisible || StyleScrollViewer.ViewportWidth <= 0)
        {
            RetryScrollSelectedStyleIntoView(requestVersion, attempt);
            return;
        }

        var selectedIndex = viewModel.SelectedStyleIndex;
        // An index outside the list, such as -1, ends the request without a retry.
        if (selectedIndex < 0 || selectedIndex >= viewModel.StyleOptions.Count)
        {
            return;
        }

        // Forces a layout pass so the item buttons exist and have sizes before the search.
        StyleScrollViewer.UpdateLayout();

        if (StyleScrollViewer.Content is not DependencyObject styleListPanel)
        {
            RetryScrollSelectedStyleIntoView(requestVersion, attempt);
            return;
        }

        var selectedStyle = viewModel.StyleOptions[selectedIndex];
        // The button is matched by reference between its DataContext and the selected option; the
        // first match in depth-first order is used.
        var selectedButton = FindDescendant<Button>(
            styleListPanel,
            button => ReferenceEquals(button.DataContext, selectedStyle));
        if (selectedButton == null || selectedButton.ActualWidth <= 0)
        {
            RetryScrollSelectedStyleIntoView(requestVersion, attempt);
            return;
        }

        // Example: HorizontalOffset 100, button at X 300 in the viewer, viewport 600 wide, button
        // 120 wide gives 100 + 300 - (600 - 120) / 2 = 160, which places the button's left edge at
        // 240, centred.
        var elementPosition = selectedButton.TransformToAncestor(StyleScrollViewer).Transform(new Point(0, 0));
        var targetOffset = StyleScrollViewer.HorizontalOffset + elementPosition.X
            - (StyleScrollViewer.ViewportWidth - selectedButton.ActualWidth) / 2;
        // Math.Max keeps the upper bound at least 0 when the content is narrower than the
        // viewport, because Math.Clamp throws if min exceeds max.
        var maxOffset = Math.Max(0, StyleScrollViewer.ExtentWidth - StyleScrollViewer.ViewportWidth);
        StyleScrollViewer.ScrollToHorizontalOffset(Math.Clamp(targetOffset, 0, maxOffset));
    }

    private void RetryScrollSelectedStyleIntoView(int requestVersion, int attempt)
    {
        // Attempts run from 0 to 3, which is four tries with three retries, and a newer request
        // cancels the chain.
        if (attempt >= 3 || requestVersion != styleScrollRequestVersion)
        {
            return;
        }

        // ApplicationIdle sits below ContextIdle, so each retry waits for all other pending work,
        // including layout.
        Dispatcher.BeginInvoke(
            new Action(() => ScrollSelectedStyleIntoView(requestVersion, attempt + 1)),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Depth-first, pre-order search that tests children but not the parent itself; it returns the
    /// first match or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject parent, Func<T, bool> predicate) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild && predicate(typedChild))
            {
                return typedChild;
            }

            var result = FindDescendant(child, predicate);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    private void AssetDescriptionTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // The caret is moved only while the view model is expanding the prompt, so ordinary typing
        // is left alone.
        if (sender is not TextBox textBox ||
            DataContext is not CreateViewModel viewModel ||
            !viewModel.IsExpandingAssetPrompt)
        {
            return;
        }

        // 扩写时滚动到末尾，显示最新文本
        textBox.CaretIndex = textBox.Text.Length;
        textBox.ScrollToEnd();
    }

    private async void StoryboardPromptTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (isHandlingStoryboardMention ||
            sender is not TextBox textBox ||
            DataContext is not CreateViewModel viewModel)
        {
            return;
        }

        var caretIndex = textBox.CaretIndex;
        // Acts only when the character just before the caret is '@'. For example, text "hi @" with
        // the caret at 4 checks Text[3].
        if (caretIndex <= 0 || caretIndex > textBox.Text.Length || textBox.Text[caretIndex - 1] != '@')
        {
            return;
        }

        try
        {
            isHandlingStoryboardMention = true;
            // Pushes the text to the source now so the view model sees the just-typed '@',
            // whatever the binding's update trigger is.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // The returned caret position is applied only when it is non-null.
            var newCaretIndex = await viewModel.InsertStoryboardAssetMentionAsync(caretIndex);
            if (newCaretIndex != null)
            {
                // Clamped in case the returned index exceeds the text now in the box.
                textBox.CaretIndex = Math.Min(newCaretIndex.Value, textBox.Text.Length);
                textBox.Focus();
            }
        }
        finally
        {
            // Reset in finally so a thrown insert does not leave mention handling disabled.
            isHandlingStoryboardMention = false;
        }
    }

    private void UpdateStepTwoBodyHeight()
    {
        // Before load, ActualHeight and the translated position are not meaningful.
        if (!IsLoaded || StepTwoBodyBorder == null || ActualHeight <= 0)
        {
            return;
        }

        var bodyTop = StepTwoBodyBorder.TranslatePoint(new Point(0, 0), this).Y;
        // The body fills the rest of the view minus a 28-pixel bottom gap, with a floor of 720. A
        // view height of 1000 with the body top at 200 gives 772; a view height of 800 gives 572,
        // which is raised to 720.
        var availableHeight = ActualHeight - bodyTop - 28;
        StepTwoBodyBorder.Height = Math.Max(720, availableHeight);
    }

    private void AssetPreviewPanel_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (AssetPreviewBorder == null)
        {
            return;
        }

        // Height is (panel width - 24) × 1.22, kept within 164–360, and width is derived back from
        // it with a floor of 202. A panel width of 224 gives 244 × 224; a width of 400 caps the
        // height at 360 and gives a width of about 319.
        var height = Math.Max(164, Math.Min(360, (e.NewSize.Width - 24) * 1.22));
        AssetPreviewBorder.Height = height;
        AssetPreviewBorder.Width = Math.Max(202, height / 1.22 + 24);
    }

    private void CloseVideoPreviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        CloseStoryboardVideoPreview();
    }

    private void VideoPreviewOverlay_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        (DataContext as CreateViewModel)?.CloseVideoPreviewCommand.Execute(null);
        CloseStoryboardVideoPreview();
    }

    private void PreviewContent_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from bubbling to the overlay, so clicks inside the
        // content don't close the preview.
        e.Handled = true;
    }

    private void CloseStoryboardVideoPreview()
    {
        StoryboardPreviewPlayer.Stop();
        (DataContext as CreateViewModel)?.CloseVideoPreviewCommand.Execute(null);
    }
}
