/*
 * Runs a modal asset picker whose view model fetches assets once the window has loaded. A
 * successful confirm copies the chosen item's fields into public properties for the caller to read
 * after DialogResult is true. Scrolling within 160 pixels of the bottom asks the view model for
 * the next page, and a flag stops load requests from overlapping.
 */
using System.Windows;
using System.Windows.Controls;
using CyteVel.ViewModels;

namespace CyteVel.Views;

public partial class AssetPickerWindow : Window
{
    private readonly AssetPickerViewModel viewModel;
    /// <summary>
    /// While a load is being awaited, further scroll events are ignored instead of starting another
    /// request.
    /// </summary>
    private bool isAutoLoadingMore;

    /// <summary>
    /// Each Selected* property keeps its default (empty string or 0) unless a confirm succeeds.
    /// </summary>
    public string SelectedImageUrl { get; private set; } = string.Empty;

    public string SelectedAssetId { get; private set; } = string.Empty;

    public string SelectedAssetName { get; private set; } = string.Empty;

    public AssetPickerWindow(int assetType, string scriptId, bool currentWorkOnly = false, bool allowLocalUpload = false)
    {
        InitializeComponent();
        viewModel = new AssetPickerViewModel(assetType, scriptId, currentWorkOnly, allowLocalUpload);
        DataContext = viewModel;
        // The fetch waits for Loaded, so the window appears before the asynchronous initialization
        // runs.
        Loaded += AssetPickerWindow_OnLoaded;
    }

    public int SelectedAssetType { get; private set; }

    private async void AssetPickerWindow_OnLoaded(object? sender, RoutedEventArgs e)
    {
        await viewModel.InitializeAsync();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!viewModel.CanConfirm || viewModel.SelectedItem == null)
        {
            MessageBox.Show("请选择一个可用资产。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedImageUrl = viewModel.SelectedItem.ImageUrl;
        SelectedAssetId = viewModel.SelectedItem.Id;
        SelectedAssetName = viewModel.SelectedItem.Title;
        SelectedAssetType = viewModel.SelectedItem.AssetType;
        DialogResult = true;
    }

    private async void AssetsScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (isAutoLoadingMore || DataContext is not AssetPickerViewModel viewModel)
        {
            return;
        }

        // For example, with an extent of 2000 and a viewport of 600, loading begins once
        // VerticalOffset reaches 1240.
        if (e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 160)
        {
            return;
        }

        try
        {
            isAutoLoadingMore = true;
            await viewModel.TryAutoLoadMoreAsync();
        }
        finally
        {
            // The flag is cleared in finally, so a load that throws does not block later ones.
            isAutoLoadingMore = false;
        }
    }
}
