/*
 * Drives an asset center screen with two tabs: the user's script asset folders and their
 * favourited resources filtered by category. Opening a folder fetches one bundle of characters,
 * scenes, props and storyboards into private lists, and the selected detail tab copies one of
 * those lists into the bound collections. Image previews and storyboard video previews open as
 * separate popups, and tab switches, folder opening and going back clear them. IsBusy is set
 * around every API load; it disables the async and detail commands and hides the empty-state flags
 * while a load runs. The folder list starts loading from the constructor without being awaited.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels;

public sealed class MyAssetsViewModel : ViewModelBase
{
    /// <summary>
    /// Used as the limit for both folder and favourite requests; only page 1 is ever requested.
    /// </summary>
    private const int PageSize = 24;

    private readonly AsyncRelayCommand selectCategoryCommand;
    private readonly RelayCommand backToFoldersCommand;
    private readonly AsyncRelayCommand openAssetFolderCommand;
    private readonly RelayCommand previewResourceCommand;
    private readonly RelayCommand previewStoryboardCommand;
    private readonly RelayCommand closePreviewCommand;
    private readonly RelayCommand closeVideoPreviewCommand;
    private readonly RelayCommand selectDetailTabCommand;
    private readonly AsyncRelayCommand selectTabCommand;
    private bool isBusy;
    private bool showAssetDetail;
    private bool showPreviewPopup;
    private bool showVideoPreviewPopup;
    /// <summary>
    /// Holds a Tabs key, "assets" or "favorites"; IsAssetsTab and IsFavoritesTab compare against
    /// it.
    /// </summary>
    private string activeTab = "assets";
    /// <summary>
    /// Holds a DetailTabs key; any value other than "storyboard" counts as an asset tab.
    /// </summary>
    private string currentDetailTab = "character";
    private string detailTitle = string.Empty;
    private string previewImageUrl = string.Empty;
    private string previewTitle = string.Empty;
    private string previewVideoUrl = string.Empty;
    private string previewVideoCover = string.Empty;
    /// <summary>
    /// Full lists from the last opened folder; RefreshDetailItems copies one of them into
    /// DetailAssets or DetailStoryboards, so switching detail tabs needs no new request.
    /// </summary>
    private IReadOnlyList<CreateAssetItem> detailCharacters = [];
    private IReadOnlyList<CreateAssetItem> detailScenes = [];
    private IReadOnlyList<CreateAssetItem> detailProps = [];
    private IReadOnlyList<StoryboardSceneItem> detailStoryboards = [];

    public MyAssetsViewModel()
    {
        Tabs = new()
        {
            new AssetCenterTabOption { Key = "assets", Title = "我的资产", IsSelected = true },
            new AssetCenterTabOption { Key = "favorites", Title = "我的收藏" },
        };

        FavoriteCategories = new()
        {
            new AssetFilterOption { Label = "角色", Value = "1", IsSelected = true },
            new AssetFilterOption { Label = "场景", Value = "2" },
            new AssetFilterOption { Label = "道具", Value = "3" },
        };

        AssetFolders = new();
        FavoriteCards = new();
        DetailTabs = new()
        {
            new AssetManagementDetailTab { Key = "character", Title = "角色图", IsSelected = true },
            new AssetManagementDetailTab { Key = "scene", Title = "场景图" },
            new AssetManagementDetailTab { Key = "prop", Title = "道具图" },
            new AssetManagementDetailTab { Key = "storyboard", Title = "分镜" },
        };
        DetailAssets = new();
        DetailStoryboards = new();

        // The async commands are disabled while IsBusy; the IsBusy setter re-raises
        // CanExecuteChanged so they re-enable when a load ends.
        selectTabCommand = new AsyncRelayCommand(async parameter => await SelectTabAsync(parameter), _ => !IsBusy);
        selectCategoryCommand = new AsyncRelayCommand(async parameter => await SelectCategoryAsync(parameter), _ => !IsBusy);
        openAssetFolderCommand = new AsyncRelayCommand(async parameter => await OpenAssetFolderAsync(parameter), _ => !IsBusy);
        previewResourceCommand = new RelayCommand(PreviewResource);
        previewStoryboardCommand = new RelayCommand(PreviewStoryboard);
        closePreviewCommand = new RelayCommand(_ => ShowPreviewPopup = false);
        closeVideoPreviewCommand = new RelayCommand(_ => CloseVideoPreview());
        backToFoldersCommand = new RelayCommand(_ => BackToFolders(), _ => !IsBusy && ShowAssetDetail);
        selectDetailTabCommand = new RelayCommand(SelectDetailTab, _ => !IsBusy && ShowAssetDetail);

        // The task is discarded; LoadAssetFoldersAsync catches and logs its own errors.
        _ = LoadAssetFoldersAsync();
    }

    public ObservableCollection<AssetCenterTabOption> Tabs { get; }
    public ObservableCollection<AssetFilterOption> FavoriteCategories { get; }
    public ObservableCollection<ScriptAssetFolder> AssetFolders { get; }
    public ObservableCollection<AssetResourceCard> FavoriteCards { get; }
    public ObservableCollection<AssetManagementDetailTab> DetailTabs { get; }
    public ObservableCollection<CreateAssetItem> DetailAssets { get; }
    public ObservableCollection<StoryboardSceneItem> DetailStoryboards { get; }

    public ICommand SelectTabCommand => selectTabCommand;
    public ICommand SelectCategoryCommand => selectCategoryCommand;
    public ICommand OpenAssetFolderCommand => openAssetFolderCommand;
    public ICommand PreviewResourceCommand => previewResourceCommand;
    public ICommand PreviewStoryboardCommand => previewStoryboardCommand;
    public ICommand ClosePreviewCommand => closePreviewCommand;
    public ICommand CloseVideoPreviewCommand => closeVideoPreviewCommand;
    public ICommand BackToFoldersCommand => backToFoldersCommand;
    public ICommand SelectDetailTabCommand => selectDetailTabCommand;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // Only on a real change: commands re-query CanExecute, and the three empty-state
            // flags, which all require !IsBusy, are re-evaluated.
            if (SetProperty(ref isBusy, value))
            {
                selectTabCommand.RaiseCanExecuteChanged();
                selectCategoryCommand.RaiseCanExecuteChanged();
                openAssetFolderCommand.RaiseCanExecuteChanged();
                backToFoldersCommand.RaiseCanExecuteChanged();
                selectDetailTabCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowAssetEmptyState));
                OnPropertyChanged(nameof(ShowFavoriteEmptyState));
                OnPropertyChanged(nameof(ShowDetailEmptyState));
            }
        }
    }

    public bool IsAssetsTab => activeTab == "assets";
    public bool IsFavoritesTab => activeTab == "favorites";

    public bool ShowAssetDetail
    {
        get => showAssetDetail;
        private set
        {
            // The folder list, favourites panel, empty state and detail tab flags all read
            // ShowAssetDetail, so they are re-notified here.
            if (SetProperty(ref showAssetDetail, value))
            {
                OnPropertyChanged(nameof(ShowAssetFolderList));
                OnPropertyChanged(nameof(ShowFavoritesPanel));
                OnPropertyChanged(nameof(ShowAssetEmptyState));
                OnPropertyChanged(nameof(ShowDetailEmptyState));
                OnPropertyChanged(nameof(IsDetailAssetTab));
                OnPropertyChanged(nameof(IsDetailStoryboardTab));
                backToFoldersCommand.RaiseCanExecuteChanged();
                selectDetailTabCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool ShowAssetFolderList => IsAssetsTab && !ShowAssetDetail;
    public bool ShowFavoritesPanel => IsFavoritesTab && !ShowAssetDetail;
    /// <summary>
    /// Derived from currentDetailTab, which has no notifying setter, so code that changes it must
    /// raise these two itself.
    /// </summary>
    public bool IsDetailAssetTab => currentDetailTab != "storyboard";
    public bool IsDetailStoryboardTab => currentDetailTab == "storyboard";

    public bool ShowAssetEmptyState => ShowAssetFolderList && AssetFolders.Count == 0 && !IsBusy;
    public bool ShowFavoriteEmptyState => ShowFavoritesPanel && FavoriteCards.Count == 0 && !IsBusy;
    /// <summary>
    /// On the storyboard tab emptiness is judged by DetailStoryboards; on every other detail tab it
    /// is judged by DetailAssets.
    /// </summary>
    public bool ShowDetailEmptyState => ShowAssetDetail && (IsDetailAssetTab ? DetailAssets.Count == 0 : DetailStoryboards.Count == 0) && !IsBusy;

    public string DetailTitle
    {
        get => detailTitle;
        private set => SetProperty(ref detailTitle, value);
    }

    public bool ShowPreviewPopup
    {
        get => showPreviewPopup;
        private set => SetProperty(ref showPreviewPopup, value);
    }

    public bool ShowVideoPreviewPopup
    {
        get => showVideoPreviewPopup;
        private set => SetProperty(ref showVideoPreviewPopup, value);
    }

    public string PreviewImageUrl
    {
        get => previewImageUrl;
        private set => SetProperty(ref previewImageUrl, value);
    }

    public string PreviewTitle
    {
        get => previewTitle;
        private set => SetProperty(ref previewTitle, value);
    }

    public string PreviewVideoUrl
    {
        get => previewVideoUrl;
        private set => SetProperty(ref previewVideoUrl, value);
    }

    public string PreviewVideoCover
    {
        get => previewVideoCover;
        private set => SetProperty(ref previewVideoCover, value);
    }

    private async Task SelectTabAsync(object? parameter)
    {
        // Clicking the tab that is already selected does nothing and triggers no reload.
        if (parameter is not AssetCenterTabOption option || option.IsSelected)
        {
            return;
        }

        // Previews belong to the view being left, so they are cleared before switching.
        ClosePreviews();

        foreach (var tab in Tabs)
        {
            tab.IsSelected = ReferenceEquals(tab, option);
        }

        activeTab = option.Key;
        OnPropertyChanged(nameof(IsAssetsTab));
        OnPropertyChanged(nameof(IsFavoritesTab));
        // A tab switch always leaves an opened folder's detail view.
        ShowAssetDetail = false;
        OnPropertyChanged(nameof(ShowAssetFolderList));
        OnPropertyChanged(nameof(ShowFavoritesPanel));
        OnPropertyChanged(nameof(ShowAssetEmptyState));
        OnPropertyChanged(nameof(ShowFavoriteEmptyState));

        // Every switch reloads from the API instead of reusing earlier results.
        if (IsAssetsTab)
        {
            await LoadAssetFoldersAsync();
        }
        else
        {
            await LoadFavoriteCardsAsync();
        }
    }

    private async Task OpenAssetFolderAsync(object? parameter)
    {
        // A folder without an Id cannot be fetched, so the call returns without touching state.
        if (parameter is not ScriptAssetFolder folder || string.IsNullOrWhiteSpace(folder.Id))
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClosePreviews();
            // Falls back to a fixed title when the script name is blank.
            DetailTitle = string.IsNullOrWhiteSpace(folder.ScriptName) ? "资产详情" : folder.ScriptName;

            var bundle = await AiComicDramaApiClient.GetAssetStoreListAsync(folder.Id);
            detailCharacters = bundle.Characters;
            detailScenes = bundle.Scenes;
            detailProps = bundle.Props;
            detailStoryboards = bundle.Storyboards;

            // Opening a folder always starts on the character tab, whatever detail tab was
            // selected before.
            currentDetailTab = "character";
            foreach (var tab in DetailTabs)
            {
                tab.IsSelected = tab.Key == currentDetailTab;
            }

            // Set before RefreshDetailItems so that ShowDetailEmptyState, raised at the end of the
            // refresh, sees the detail view as open.
            ShowAssetDetail = true;
            RefreshDetailItems();
        }
        catch (Exception ex)
        {
            AppLogger.Error("MyAssetsViewModel.OpenAssetFolderAsync failed.", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns to the folder list and drops the opened folder's data, so the next folder starts
    /// from empty lists.
    /// </summary>
    private void BackToFolders()
    {
        ClosePreviews();
        ShowAssetDetail = false;
        DetailTitle = string.Empty;
        DetailAssets.Clear();
        DetailStoryboards.Clear();
        detailCharacters = [];
        detailScenes = [];
        detailProps = [];
        detailStoryboards = [];
    }

    private void SelectDetailTab(object? parameter)
    {
        // Selecting the detail tab that is already active does nothing.
        if (parameter is not AssetManagementDetailTab tab || tab.IsSelected)
        {
            return;
        }

        currentDetailTab = tab.Key;
        foreach (var item in DetailTabs)
        {
            item.IsSelected = ReferenceEquals(item, tab);
        }

        RefreshDetailItems();
    }

    private void RefreshDetailItems()
    {
        // Both collections are cleared so only the current tab's list is populated.
        DetailAssets.Clear();
        DetailStoryboards.Clear();

        if (currentDetailTab == "storyboard")
        {
            foreach (var scene in detailStoryboards)
            {
                DetailStoryboards.Add(scene);
            }
        }
        else
        {
            // Example: key "prop" shows detailProps; "character" or any key not listed shows
            // detailCharacters.
            var items = currentDetailTab switch
            {
                "scene" => detailScenes,
                "prop" => detailProps,
                _ => detailCharacters,
            };

            foreach (var asset in items)
            {
                DetailAssets.Add(asset);
            }
        }

        // These read currentDetailTab, which changes without notification, so they are raised here
        // after every refresh.
        OnPropertyChanged(nameof(IsDetailAssetTab));
        OnPropertyChanged(nameof(IsDetailStoryboardTab));
        OnPropertyChanged(nameof(ShowDetailEmptyState));
    }

    private void PreviewResource(object? parameter)
    {
        // Maps favourite cards, folder assets and storyboard scenes to an image and a title from
        // each type's own fields; any other parameter is ignored.
        switch (parameter)
        {
            case AssetResourceCard resource:
                PreviewImageUrl = resource.ImageUrl;
                PreviewTitle = resource.Title;
                break;
            case CreateAssetItem asset:
                PreviewImageUrl = asset.ImageUrl;
                PreviewTitle = asset.Name;
                break;
            case StoryboardSceneItem scene:
                PreviewImageUrl = scene.CoverImage;
                PreviewTitle = scene.Title;
                break;
            default:
                return;
        }

        // With a blank image the popup stays closed, although PreviewImageUrl and PreviewTitle
        // have already been overwritten.
        if (string.IsNullOrWhiteSpace(PreviewImageUrl))
        {
            return;
        }

        // Closing the video popup first means at most one preview popup is shown.
        ShowVideoPreviewPopup = false;
        ShowPreviewPopup = true;
    }

    private void PreviewStoryboard(object? parameter)
    {
        if (parameter is not StoryboardSceneItem scene)
        {
            return;
        }

        // Only a ready scene with a video URL opens the video popup; any other scene falls through
        // to a cover-image preview.
        if (scene.IsReady && !string.IsNullOrWhiteSpace(scene.VideoUrl))
        {
            PreviewVideoCover = scene.CoverImage;
            PreviewVideoUrl = scene.VideoUrl;
            ShowPreviewPopup = false;
            ShowVideoPreviewPopup = true;
            return;
        }

        PreviewResource(scene);
    }

    /// <summary>
    /// Hides both popups and resets every preview value; called before tab switches, folder opening
    /// and going back.
    /// </summary>
    private void ClosePreviews()
    {
        ShowPreviewPopup = false;
        ShowVideoPreviewPopup = false;
        PreviewImageUrl = string.Empty;
        PreviewTitle = string.Empty;
        PreviewVideoUrl = string.Empty;
        PreviewVideoCover = string.Empty;
    }

    /// <summary>
    /// Closes only the video popup; the image preview values are left as they are.
    /// </summary>
    private void CloseVideoPreview()
    {
        ShowVideoPreviewPopup = false;
        PreviewVideoUrl = string.Empty;
        PreviewVideoCover = string.Empty;
    }

    private async Task SelectCategoryAsync(object? parameter)
    {
        // Selecting the category that is already active does nothing.
        if (parameter is not AssetFilterOption option || option.IsSelected)
        {
            return;
        }

        foreach (var category in FavoriteCategories)
        {
            category.IsSelected = ReferenceEquals(category, option);
        }

        // LoadFavoriteCardsAsync reads the selected category back from FavoriteCategories, so the
        // flags must be updated before this call.
        await LoadFavoriteCardsAsync();
    }

    private async Task LoadAssetFoldersAsync()
    {
        try
        {
            IsBusy = true;
            // Cleared before the request, so a failed load leaves an empty list and the empty
            // state shows.
            AssetFolders.Clear();
            var result = await AiComicDramaApiClient.GetScriptAssetFoldersAsync(
                page: 1,
                pageSize: PageSize,
                statusList: "3,4,5,6,7,8,9,10,11,12");

            foreach (var folder in result.Items)
            {
                AssetFolders.Add(folder);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("MyAssetsViewModel.LoadAssetFoldersAsync failed.", ex);
        }
        finally
        {
            IsBusy = false;
            // Raised again after IsBusy resets so the empty state reflects the final folder count.
            OnPropertyChanged(nameof(ShowAssetEmptyState));
        }
    }

    private async Task LoadFavoriteCardsAsync()
    {
        try
        {
            IsBusy = true;
            FavoriteCards.Clear();
            // The checked category picks the resource type; for example "场景" has Value "2", giving
            // type 2. If no category is checked or Value is not an integer, type 1 is used.
            var selectedCategory = FavoriteCategories.FirstOrDefault(item => item.IsSelected);
            var resourceType = int.TryParse(selectedCategory?.Value, out var value) ? value : 1;

            var result = await AiComicDramaApiClient.GetComicDramaResourceCollectionsAsync(
                belongType: resourceType,
                page: 1,
                pageSize: PageSize);

            foreach (var item in result.Items)
            {
                // Every card is marked collected and tagged with the selected category's label,
                // because these items come from the favourites request.
                FavoriteCards.Add(new AssetResourceCard
                {
                    Id = item.Id,
                    Title = item.Name,
                    ImageUrl = item.CoverUrl,
                    CategoryName = selectedCategory?.Label ?? string.Empty,
                    IsCollected = true,
                });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("MyAssetsViewModel.LoadFavoriteCardsAsync failed.", ex);
        }
        finally
        {
            IsBusy = false;
            // Re-raised after the load so the empty state reflects the final card count.
            OnPropertyChanged(nameof(ShowFavoriteEmptyState));
        }
    }
}
