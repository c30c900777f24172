/*
 * Drives an asset picker dialog with up to four source tabs: a paged material library or the
 * user's favourites, a paged list of other works shown as folders that open into their assets, the
 * current work's assets, and a local image file. Every list load goes through RunLoadAsync, which
 * sets IsBusy, and all seven commands are disabled while IsBusy is set. Loaded items go through
 * AddItem, which fills both Items and the five-per-row ItemRows. The constructor flags fix which
 * tabs and category filters exist. The mutating methods change activeSourceTab, the category
 * selection, and the favourite and folder flags, then raise change notifications by hand for the
 * computed properties that read them. The constructor loads nothing, so InitializeAsync must run
 * to fill the first list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels;

public sealed class AssetPickerViewModel : ViewModelBase
{
    /// <summary>
    /// Page size sent to both paged endpoints; the work-asset list is not paged.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Row width used by AddItem when it splits Items into ItemRows.
    /// </summary>
    private const int ItemsPerRow = 5;
    /// <summary>
    /// 0 means any type; 1, 2 and 3 match the Value strings of the character, scene and prop
    /// categories below.
    /// </summary>
    private readonly int assetType;
    private readonly string scriptId;
    private readonly bool currentWorkOnly;
    private readonly bool allowLocalUpload;
    private readonly bool currentWorkAllTypes;
    private readonly bool isFixedAssetTypePicker;
    private bool isBusy;
    private AssetPickerItem? selectedItem;
    private int activeSourceTab;
    /// <summary>
    /// Totals reported by the server; CanLoadMore compares them with Items.Count to decide whether
    /// another page exists.
    /// </summary>
    private int materialTotal;
    private int scriptTotal;
    /// <summary>
    /// True while the total-asset tab shows one work's assets instead of the folder list; it turns
    /// off paging and turns on the back button.
    /// </summary>
    private bool showingTotalFolderAssets;
    private string? selectedTotalScriptId;
    private bool isFavoriteMode;
    private string statusMessage = string.Empty;
    /// <summary>
    /// Page numbers start at 1 and are reset to 1 by a load with reset set; LoadMoreAsync
    /// increments them before fetching.
    /// </summary>
    private int materialPage = 1;
    private int scriptPage = 1;
    private string selectedTotalScriptTitle = string.Empty;
    /// <summary>
    /// Path of the locally chosen file; it stays set across tab switches, so returning to the
    /// upload tab restores the selection.
    /// </summary>
    private string localUploadImageUrl = string.Empty;

    public AssetPickerViewModel(int assetType, string scriptId, bool currentWorkOnly = false, bool allowLocalUpload = false)
    {
        this.assetType = assetType;
        this.scriptId = scriptId;
        this.currentWorkOnly = currentWorkOnly;
        // Local upload is offered only in the full picker and only for a concrete type; a
        // current-work-only or type-0 picker never gets the upload tab.
        this.allowLocalUpload = allowLocalUpload && !currentWorkOnly && assetType is 1 or 2 or 3;
        // A current-work-only picker opened with type 0 shows every type and adds a "0" category
        // that BuildWorkAssetRows treats as all types.
        currentWorkAllTypes = currentWorkOnly && assetType == 0;
        // A picker with a concrete type keeps its category fixed; SelectLibraryCategoryAsync
        // ignores clicks and ShowLibraryCategories hides the filter outside all-types mode.
        isFixedAssetTypePicker = assetType is 1 or 2 or 3 && !currentWorkAllTypes;
        // Tab Index values are the activeSourceTab codes used throughout: 0 material, 1 total
        // library, 2 current work, 3 local upload.
        SourceTabs = currentWorkOnly
            ? new ObservableCollection<AssetPickerSourceTab>
            {
                new() { Index = 2, Title = "本作品资产", IsSelected = true }
            }
            : new ObservableCollection<AssetPickerSourceTab>
            {
                new() { Index = 0, Title = "素材库", IsSelected = true },
                new() { Index = 1, Title = "总资产库" },
                new() { Index = 2, Title = "本作品资产" }
            };
        if (this.allowLocalUpload)
        {
            SourceTabs.Add(new AssetPickerSourceTab { Index = 3, Title = "本地上传" });
        }

        activeSourceTab = currentWorkOnly ? 2 : 0;
        LibraryCategories = currentWorkAllTypes
            ? new ObservableCollection<AssetFilterOption>
            {
                new() { Label = "全部", Value = "0", IsSelected = true },
                new() { Label = "角色", Value = "1" },
                new() { Label = "场景", Value = "2" },
                new() { Label = "道具", Value = "3" }
            }
            : new ObservableCollection<AssetFilterOption>
            {
                new() { Label = "角色", Value = "1", IsSelected = assetType == 1 },
                new() { Label = "场景", Value = "2", IsSelected = assetType == 2 },
                new() { Label = "道具", Value = "3", IsSelected = assetType == 3 }
            };
        // A full picker opened with type 0 has no preselected category, so the first one
        // (character) is picked; CurrentMaterialBelongType is then 1.
        if (!LibraryCategories.Any(item => item.IsSelected))
        {
            LibraryCategories[0].IsSelected = true;
        }

        Items = new ObservableCollection<AssetPickerItem>();
        ItemRows = new ObservableCollection<AssetPickerItemRow>();

        // Each canExecute includes !IsBusy, and RaiseCommandStates re-queries them whenever IsBusy
        // or the active tab changes.
        SelectSourceTabCommand = new AsyncRelayCommand(
            async parameter => await SelectSourceTabAsync(parameter),
            _ => !IsBusy);
        SelectLibraryCategoryCommand = new AsyncRelayCommand(
            async parameter => await SelectLibraryCategoryAsync(parameter),
            _ => !IsBusy && ShowLibraryCategories);
        ToggleFavoriteModeCommand = new AsyncRelayCommand(
            async _ => await ToggleFavoriteModeAsync(),
            _ => !IsBusy && IsMaterialSource);
        SelectItemCommand = new AsyncRelayCommand(SelectItemAsync, _ => !IsBusy);
        LoadMoreCommand = new AsyncRelayCommand(async _ => await LoadMoreAsync(), _ => !IsBusy && CanLoadMore);
        BackToFoldersCommand = new AsyncRelayCommand(async _ => await BackToFoldersAsync(), _ => !IsBusy && ShowBackToFolders);
        UploadLocalImageCommand = new RelayCommand(_ => UploadLocalImage(), _ => !IsBusy && IsLocalUploadSource);
    }

    public ObservableCollection<AssetPickerSourceTab> SourceTabs { get; }

    public ObservableCollection<AssetFilterOption> LibraryCategories { get; }

    public ObservableCollection<AssetPickerItem> Items { get; }

    public ObservableCollection<AssetPickerItemRow> ItemRows { get; }

    public ICommand SelectSourceTabCommand { get; }

    public ICommand SelectLibraryCategoryCommand { get; }

    public ICommand ToggleFavoriteModeCommand { get; }

    public ICommand SelectItemCommand { get; }

    public ICommand LoadMoreCommand { get; }

    public ICommand BackToFoldersCommand { get; }

    public ICommand UploadLocalImageCommand { get; }

    public string WindowTitle => assetType == 0 ? "选择资产" : $"选择{AssetTitle}资产";

    /// <summary>
    /// Any type other than 2, 3 or 0 falls back to the character title.
    /// </summary>
    public string AssetTitle => assetType switch
    {
        2 => "场景",
        3 => "道具",
        0 => "全部",
        _ => "角色"
    };

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                // Busy changes must re-enable or disable the commands at once, since their
                // canExecute reads IsBusy.
                RaiseCommandStates();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public AssetPickerItem? SelectedItem
    {
        get => selectedItem;
        // The previous item's IsSelected is cleared before the new one is marked, so at most one
        // item shows as selected. The setter does not compare values, so it raises notifications
        // even when the same item is assigned again.
        private set
        {
            if (selectedItem is not null)
            {
                selectedItem.IsSelected = false;
            }

            selectedItem = value;
            if (selectedItem is not null)
            {
                selectedItem.IsSelected = true;
            }

            OnPropertyChanged(nameof(SelectedItem));
            // CanConfirm depends on the selection but has no setter of its own, so it is raised
            // here.
            OnPropertyChanged(nameof(CanConfirm));
        }
    }

    public bool IsFavoriteMode
    {
        get => isFavoriteMode;
        private set
        {
            if (SetProperty(ref isFavoriteMode, value))
            {
                OnPropertyChanged(nameof(FavoriteToggleText));
                OnPropertyChanged(nameof(HeaderText));
            }
        }
    }

    public bool IsMaterialSource => !currentWorkOnly && activeSourceTab == 0;

    public bool IsLocalUploadSource => allowLocalUpload && activeSourceTab == 3;

    public bool ShowAssetList => !IsLocalUploadSource;

    /// <summary>
    /// The filter appears in the all-types current-work picker and in the material tab of a picker
    /// with no fixed type.
    /// </summary>
    public bool ShowLibraryCategories => currentWorkAllTypes || (IsMaterialSource && !isFixedAssetTypePicker);

    public bool ShowFavoriteToggle => IsMaterialSource && !IsLocalUploadSource;

    public bool ShowSourceTabs => !currentWorkOnly;

    public string FavoriteToggleText => IsFavoriteMode ? "返回素材库" : "我的收藏";

    /// <summary>
    /// Folders and imageless items can never be confirmed; a type-0 picker accepts any item, and a
    /// typed picker accepts items of its own type or of type 0. Example: a scene picker (2) with a
    /// character item (1) selected gives false.
    /// </summary>
    public bool CanConfirm => SelectedItem is { IsFolder: false, HasImage: true } &&
                              (assetType == 0 ||
                               SelectedItem.AssetType == 0 ||
                               SelectedItem.AssetType == assetType);

    /// <summary>
    /// Only the material tab and the folder list page; each has more while fewer items are loaded
    /// than the total. Example: total 45 gives true after 20 and 40 items and false at 45.
    /// </summary>
    public bool CanLoadMore => activeSourceTab switch
    {
        0 when !currentWorkOnly => Items.Count < materialTotal,
        1 when !currentWorkOnly && !showingTotalFolderAssets => Items.Count < scriptTotal,
        _ => false
    };

    public bool ShowBackToFolders => !currentWorkOnly && activeSourceTab == 1 && showingTotalFolderAssets;

    public string LocalUploadTitle => $"上传{AssetTitle}图";

    public string LocalUploadExampleTitle => $"{AssetTitle}示例图";

    public bool ShowLocalUploadExample => assetType == 1;

    /// <summary>
    /// Only the character picker has an example image; other types get an empty string, which
    /// LocalUploadPreviewImageUrl then passes through.
    /// </summary>
    public string LocalUploadExampleImageUrl => assetType != 1
        ? string.Empty
        : "pack://application:,,,/Assets/Images/create/role-upload-example.png";

    public bool HasLocalUploadImage => !string.IsNullOrWhiteSpace(localUploadImageUrl);

    public string LocalUploadTipsText => assetType switch
    {
        2 => "1、格式：.JPEG、.JPG、.PNG（不支持透明通道）、BMP、WEBP。文件大小不大于24MB\n2、请确保图片清晰可见。\n3、请勿使用版权素材。",
        3 => "1、格式：.JPEG、.JPG、.PNG（不支持透明通道）、BMP、WEBP。文件大小不大于24MB\n2、请确保图片清晰可见。\n3、请勿使用版权素材。",
        _ => "1、为了确保人物一致性，角色图最佳为四视图(四张图或四拼一)图片上包含人物特征等，正面图、侧面图、背面图。\n2、格式：.JPEG、.JPG、.PNG（不支持透明通道）、BMP、WEBP。文件大小不大于24MB\n3、分辨率建议2400×2440px，不超过800×8000px。\n4、请确保图片人物五官特征清晰可见，避免半身、侧脸、背影、过度遮挡的图片。\n5、请勿使用版权素材。\n6、禁止上传包含色情、暴力、低俗、擦边元素的图片。"
    };

    public string LocalUploadActionText => string.IsNullOrWhiteSpace(localUploadImageUrl)
        ? "选择本地图片"
        : "重新选择图片";

    public string LocalUploadPreviewImageUrl => string.IsNullOrWhiteSpace(localUploadImageUrl)
        ? LocalUploadExampleImageUrl
        : localUploadImageUrl;

    public string LocalUploadFileName => string.IsNullOrWhiteSpace(localUploadImageUrl)
        ? "尚未选择图片"
        : Path.GetFileName(localUploadImageUrl);

    /// <summary>
    /// Checks run in priority order: current-work-only mode, an opened work folder, the upload tab,
    /// the material tab, then the selected tab's title.
    /// </summary>
    public string HeaderText
    {
        get
        {
            if (currentWorkOnly)
            {
                // In all-types mode the selected category label is shown; otherwise the fixed type
                // title is shown.
                var category = currentWorkAllTypes ? (SelectedLibraryCategory?.Label ?? "全部") : AssetTitle;
                return $"当前作品 / {category}";
            }

            if (activeSourceTab == 1 && showingTotalFolderAssets)
            {
                return $"总资产库 / {selectedTotalScriptTitle}";
            }

            if (IsLocalUploadSource)
            {
                return "本地上传";
            }

            if (activeSourceTab == 0)
            {
                var category = SelectedLibraryCategory?.Label ?? "素材";
                return IsFavoriteMode ? $"素材库 / {category} / 我的收藏" : $"素材库 / {category}";
            }

            return SourceTabs.FirstOrDefault(item => item.IsSelected)?.Title ?? "资产";
        }
    }

    private AssetFilterOption? SelectedLibraryCategory => LibraryCategories.FirstOrDefault(item => item.IsSelected);

    /// <summary>
    /// Parses the selected category's Value string; no selection or a value that does not parse
    /// gives 1. In all-types mode the "全部" option yields 0.
    /// </summary>
    private int CurrentMaterialBelongType
        => int.TryParse(SelectedLibraryCategory?.Value, out var value) ? value : 1;

    /// <summary>
    /// Loads the first list for the starting tab: the current work's assets in current-work-only
    /// mode, otherwise page 1 of the material library.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (currentWorkOnly)
        {
            await LoadWorkAssetsAsync(scriptId, "当前作品");
            return;
        }

        await LoadMaterialAsync(true);
    }

    /// <summary>
    /// Runs outside the command system, so it checks IsBusy and CanLoadMore itself to avoid
    /// overlapping page loads.
    /// </summary>
    public async Task TryAutoLoadMoreAsync()
    {
        if (IsBusy || !CanLoadMore)
        {
            return;
        }

        await LoadMoreAsync();
    }

    private async Task SelectSourceTabAsync(object? parameter)
    {
        // Tabs are fixed in current-work-only mode, and anything other than a tab object is
        // ignored.
        if (currentWorkOnly || parameter is not AssetPickerSourceTab tab)
        {
            return;
        }

        foreach (var item in SourceTabs)
        {
            item.IsSelected = ReferenceEquals(item, tab);
        }

        // Switching tabs drops the selection and any opened work folder, so each tab starts from
        // its top-level list.
        activeSourceTab = tab.Index;
        SelectedItem = null;
        showingTotalFolderAssets = false;
        selectedTotalScriptId = null;
        selectedTotalScriptTitle = string.Empty;

        // Favourite mode only has meaning on the material tab, so leaving that tab turns it off.
        if (activeSourceTab != 0)
        {
            IsFavoriteMode = false;
        }

        // These properties are all computed from activeSourceTab, which has no notifying setter,
        // so each is raised by hand.
        OnPropertyChanged(nameof(IsMaterialSource));
        OnPropertyChanged(nameof(IsLocalUploadSource));
        OnPropertyChanged(nameof(ShowAssetList));
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(ShowFavoriteToggle));
        OnPropertyChanged(nameof(ShowLibraryCategories));
        OnPropertyChanged(nameof(ShowBackToFolders));
        OnPropertyChanged(nameof(CanLoadMore));

        switch (activeSourceTab)
        {
            case 0:
                await LoadMaterialAsync(true);
                break;
            case 1:
                await LoadScriptFoldersAsync(true);
                break;
            case 2:
                await LoadWorkAssetsAsync(scriptId, "本作品资产");
                break;
            // The upload tab shows no list; any file chosen earlier becomes the selection again.
            case 3:
                ClearItems();
                StatusMessage = string.Empty;
                RestoreLocalUploadSelection();
                break;
        }

        RaiseCommandStates();
    }

    private async Task SelectLibraryCategoryAsync(object? parameter)
    {
        // Clicking the already selected category returns early instead of reloading.
        if (isFixedAssetTypePicker || parameter is not AssetFilterOption option || option.IsSelected)
        {
            return;
        }

        foreach (var item in LibraryCategories)
        {
            item.IsSelected = ReferenceEquals(item, option);
        }

        // A new category starts outside favourite mode with nothing selected.
        IsFavoriteMode = false;
        SelectedItem = null;
        OnPropertyChanged(nameof(HeaderText));
        // In all-types current-work mode the category filters the work's assets; otherwise it sets
        // the material belong type.
        if (currentWorkAllTypes)
        {
            await LoadWorkAssetsAsync(scriptId, "当前作品");
            return;
        }

        await LoadMaterialAsync(true);
    }

    private async Task ToggleFavoriteModeAsync()
    {
        // Flipping the mode reloads page 1 from the favourites or the library endpoint
        // accordingly.
        IsFavoriteMode = !IsFavoriteMode;
        SelectedItem = null;
        await LoadMaterialAsync(true);
    }

    private async Task SelectItemAsync(object? parameter)
    {
        if (parameter is not AssetPickerItem item)
        {
            return;
        }

        // A folder is a work in the total library; opening it stores its id and title for
        // HeaderText and loads that work's assets.
        if (item.IsFolder)
        {
            selectedTotalScriptId = item.Id;
            selectedTotalScriptTitle = item.Title;
            showingTotalFolderAssets = true;
            await LoadWorkAssetsAsync(item.Id, item.Title);
            return;
        }

        // Items of another concrete type are ignored silently, using the same type rule as
        // CanConfirm.
        if (assetType != 0 && item.AssetType != 0 && item.AssetType != assetType)
        {
            return;
        }

        SelectedItem = item;
    }

    /// <summary>
    /// With reset set, the page, total and lists are cleared and page 1 is fetched; without it, the
    /// page that LoadMoreAsync already advanced is appended.
    /// </summary>
    private async Task LoadMaterialAsync(bool reset)
    {
        await RunLoadAsync(async () =>
        {
            if (reset)
            {
                materialPage = 1;
                materialTotal = 0;
                ClearItems();
            }

            // The belong type read here is stored on each item, so CanConfirm checks it against
            // the picker type.
            var belongType = CurrentMaterialBelongType;
            var categoryTitle = SelectedLibraryCategory?.Label ?? "素材";
            StatusMessage = IsFavoriteMode ? $"正在加载我的收藏{categoryTitle}..." : $"正在加载素材库{categoryTitle}...";
            // Favourite mode picks the collections endpoint and otherwise the resource endpoint;
            // both get the same type, page and size.
            var response = IsFavoriteMode
                ? await AiComicDramaApiClient.GetComicDramaResourceCollectionsAsync(
                    belongType,
                    materialPage,
                    PageSize,
                    "",
                    "",
                    0)
                : await AiComicDramaApiClient.GetComicDramaResourcesAsync(
                    belongType,
                    materialPage,
                    PageSize,
                    "",
                    "");
            // The total is taken from each response, so a changed server count takes effect on the
            // next CanLoadMore check.
            materialTotal = response.Total;
            foreach (var item in response.Items)
            {
                AddItem(new AssetPickerItem
                {
                    Id = item.Id.ToString(),
                    Title = item.Name,
                    ImageUrl = item.CoverUrl,
                    Subtitle = IsFavoriteMode ? "我的收藏" : "素材库",
                    AssetType = belongType
                });
            }

            StatusMessage = Items.Count == 0 ? (IsFavoriteMode ? "暂无收藏" : "暂无素材") : $"已加载 {Items.Count} 个{categoryTitle}";
            OnPropertyChanged(nameof(HeaderText));
        });
    }

    /// <summary>
    /// Pages the works list the same way LoadMaterialAsync pages materials; each entry becomes a
    /// folder item.
    /// </summary>
    private async Task LoadScriptFoldersAsync(bool reset)
    {
        await RunLoadAsync(async () =>
        {
            if (reset)
            {
                scriptPage = 1;
                scriptTotal = 0;
                ClearItems();
            }

            StatusMessage = "正在加载总资产库...";
            // The comma-separated list is passed to the service unchanged.
            var response = await AiComicDramaApiClient.GetScriptAssetFoldersAsync(
                scriptPage,
                PageSize,
                "3,4,5,6,7,8,9,10,11,12");
            scriptTotal = response.Total;
            foreach (var item in response.Items)
            {
                // Folder items carry no image and have IsFolder set, so CanConfirm stays false for
                // them and SelectItemAsync opens them instead.
                AddItem(new AssetPickerItem
                {
                    Id = item.Id,
                    Title = string.IsNullOrWhiteSpace(item.ScriptName) ? item.Id : item.ScriptName,
                    Subtitle = item.CreateTime,
                    IsFolder = true
                });
            }

            StatusMessage = Items.Count == 0 ? "暂无资产作品" : "请选择作品查看资产";
        });
    }

    /// <summary>
    /// Always replaces the whole list with no paging; it is used for the current work and for an
    /// opened folder of another work.
    /// </summary>
    private async Task LoadWorkAssetsAsync(string? targetScriptId, string sourceTitle)
    {
        await RunLoadAsync(async () =>
        {
            ClearItems();
            SelectedItem = null;
            StatusMessage = "正在加载作品资产...";
            // In all-types mode no type is sent; otherwise the picker's type is passed on.
            var bundle = await AiComicDramaApiClient.GetAssetStoreListAsync(
                targetScriptId,
                currentWorkAllTypes ? null : assetType);
            // Only assets whose status equals "Ready" (case ignored) and that have an image URL
            // are listed.
            foreach (var workAsset in BuildWorkAssetRows(bundle)
                         .Where(row => string.Equals(row.Asset.Status, "Ready", StringComparison.OrdinalIgnoreCase) &&
                                       !string.IsNullOrWhiteSpace(row.Asset.ImageUrl)))
            {
                var item = workAsset.Asset;
                var rowAssetType = workAsset.AssetType;
                var rowTitle = workAsset.Title;
                AddItem(new AssetPickerItem
                {
                    Id = item.Id.ToString(),
                    Title = string.IsNullOrWhiteSpace(item.Name) ? item.Id.ToString() : item.Name,
                    ImageUrl = item.ImageUrl,
                    Subtitle = currentWorkAllTypes ? rowTitle : sourceTitle,
                    AssetType = rowAssetType
                });
            }

            StatusMessage = Items.Count == 0 ? "暂无已定稿资产" : $"已加载 {Items.Count} 个已定稿资产";
            OnPropertyChanged(nameof(HeaderText));
            // ShowBackToFolders depends on showingTotalFolderAssets, which SelectItemAsync sets
            // before this load, so it is raised once the assets are in.
            OnPropertyChanged(nameof(ShowBackToFolders));
        });
    }

    /// <summary>
    /// Items and ItemRows must always be cleared and filled together, or the rows drift from the
    /// flat list.
    /// </summary>
    private void ClearItems()
    {
        Items.Clear();
        ItemRows.Clear();
    }

    /// <summary>
    /// Appends to the last row until it holds ItemsPerRow items, then starts a new row. Example: 12
    /// items give rows of 5, 5 and 2; the next page's first item lands in the 2-item row.
    /// </summary>
    private void AddItem(AssetPickerItem item)
    {
        Items.Add(item);
        var row = ItemRows.LastOrDefault();
        if (row is null || row.Items.Count >= ItemsPerRow)
        {
            row = new AssetPickerItemRow();
            ItemRows.Add(row);
        }

        row.Items.Add(item);
    }

    /// <summary>
    /// Tags each asset with its type code and type title; the tags become the AssetType and
    /// Subtitle of the items built from them.
    /// </summary>
    private IReadOnlyList<(CreateAssetItem Asset, int AssetType, string Title)> BuildWorkAssetRows(ComicAssetBundle bundle)
    {
        // A typed picker takes only the bundle list for its type, with any type other than 2 or 3
        // reading characters.
        if (!currentWorkAllTypes)
        {
            return assetType switch
            {
                2 => bundle.Scenes.Select(item => (item, 2, "场景")).ToArray(),
                3 => bundle.Props.Select(item => (item, 3, "道具")).ToArray(),
                _ => bundle.Characters.Select(item => (item, 1, "角色")).ToArray()
            };
        }

        // All-types mode follows the chosen category; the "0" option joins characters, scenes and
        // props in that order.
        return CurrentMaterialBelongType switch
        {
            1 => bundle.Characters.Select(item => (item, 1, "角色")).ToArray(),
            2 => bundle.Scenes.Select(item => (item, 2, "场景")).ToArray(),
            3 => bundle.Props.Select(item => (item, 3, "道具")).ToArray(),
            _ => bundle.Characters.Select(item => (item, 1, "角色"))
                .Concat(bundle.Scenes.Select(item => (item, 2, "场景")))
                .Concat(bundle.Props.Select(item => (item, 3, "道具")))
                .ToArray()
        };
    }

    /// <summary>
    /// Advances the page of whichever paged list is showing, then loads it in append mode; an
    /// opened work folder is never paged. A page that added nothing, such as a failed request,
    /// is stepped back, so the next load asks for it again.
    /// </summary>
    private async Task LoadMoreAsync()
    {
        if (currentWorkOnly || !CanLoadMore)
        {
            return;
        }

        var loadedCount = Items.Count;
        if (activeSourceTab == 0 && Items.Count < materialTotal)
        {
            materialPage++;
            await LoadMaterialAsync(false);
            if (Items.Count == loadedCount)
            {
                materialPage--;
            }

            return;
        }

        if (activeSourceTab == 1 && !showingTotalFolderAssets && Items.Count < scriptTotal)
        {
            scriptPage++;
            await LoadScriptFoldersAsync(false);
            if (Items.Count == loadedCount)
            {
                scriptPage--;
            }
        }
    }

    /// <summary>
    /// Returns to the folder list, reloading it from page 1 rather than keeping the pages loaded
    /// earlier.
    /// </summary>
    private async Task BackToFoldersAsync()
    {
        showingTotalFolderAssets = false;
        selectedTotalScriptId = null;
        selectedTotalScriptTitle = string.Empty;
        SelectedItem = null;
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(ShowBackToFolders));
        await LoadScriptFoldersAsync(true);
    }

    /// <summary>
    /// Only records the chosen file path; nothing is sent here, and the path becomes the ImageUrl
    /// of the local selection item.
    /// </summary>
    private void UploadLocalImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"选择{AssetTitle}图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*",
            Multiselect = false
        };

        // A cancelled dialog or empty file name leaves the earlier choice in place.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        try
        {
            // The size check reports failure by throwing; these three exception types are shown to
            // the user, and any other exception propagates.
            AiComicDramaApiClient.EnsureLocalImageUploadSizeAllowed(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        localUploadImageUrl = dialog.FileName;
        RestoreLocalUploadSelection();
        // All these properties are computed from localUploadImageUrl, which has no notifying
        // setter.
        OnPropertyChanged(nameof(LocalUploadActionText));
        OnPropertyChanged(nameof(LocalUploadPreviewImageUrl));
        OnPropertyChanged(nameof(LocalUploadFileName));
        OnPropertyChanged(nameof(HasLocalUploadImage));
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>
    /// Builds a fresh selection item from the stored path with an empty Id and the picker's own
    /// type, so CanConfirm's type check passes.
    /// </summary>
    private void RestoreLocalUploadSelection()
    {
        if (string.IsNullOrWhiteSpace(localUploadImageUrl))
        {
            return;
        }

        SelectedItem = new AssetPickerItem
        {
            Id = string.Empty,
            Title = Path.GetFileNameWithoutExtension(localUploadImageUrl),
            ImageUrl = localUploadImageUrl,
            Subtitle = "本地上传",
            AssetType = assetType
        };
    }

    /// <summary>
    /// Sets IsBusy for the whole load so every command is disabled. A failure becomes the status
    /// text and a log entry instead of an exception, and the finally block clears IsBusy and raises
    /// CanLoadMore because the counts may have changed.
    /// </summary>
    private async Task RunLoadAsync(Func<Task> action)
    {
        try
        {
            IsBusy = true;
            await action();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            AppLogger.Error("AssetPickerViewModel load failed.", ex);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanLoadMore));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Each command is cast back to its concrete type, since ICommand has no way to raise
    /// CanExecuteChanged.
    /// </summary>
    private void RaiseCommandStates()
    {
        (SelectSourceTabCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SelectLibraryCategoryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ToggleFavoriteModeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SelectItemCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (LoadMoreCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (BackToFoldersCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UploadLocalImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
