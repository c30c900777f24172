/*
 * Drives an asset centre page with two modes: paged resource libraries (characters, scenes, props)
 * and a paged list of per-script asset folders that can be opened into a tabbed detail view. Tab,
 * filter, favourite and paging commands all funnel into LoadResourcesAsync or
 * LoadScriptFoldersAsync, which fetch through AiComicDramaApiClient and append into observable
 * collections bound by the view. IsBusy is shared by every load, and its setter re-evaluates the
 * command guards so user actions stay blocked while a request runs. Collected state is kept in a
 * local key set across reloads. Card column count and width are recomputed from the width the view
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels
{
    /// <summary>
    /// 资产中心页面视图模型。
    /// </summary>
    public sealed class AssetsViewModel : ViewModelBase
    {
        /// <summary>
        /// Both lists fetch 12 items per request. Auto-loading stops at 96 items, which is eight
        /// pages; after that, only the explicit load-more command fetches further pages.
        /// </summary>
        private const int ResourcePageSize = 12;
        private const int ScriptPageSize = 12;
        private const int AutoLoadResourceLimit = 96;
        private const int AutoLoadScriptFolderLimit = 96;
        /// <summary>
        /// Widths are in device-independent pixels. The scene values apply to both masonry tabs
        /// (scenes and props), and the default values apply to the character grid.
        /// </summary>
        private const double ResourceCardGap = 14;
        private const double DefaultResourceCardTargetWidth = 198;
        private const double DefaultResourceCardMinWidth = 172;
        private const double SceneResourceCardTargetWidth = 236;
        private const double SceneResourceCardMinWidth = 208;
        /// <summary>
        /// Keys have the form "belongType:id", for example "2:57". Each key marks a resource as
        /// collected even when a later fetch reports it as not collected. Keys persist for the life
        /// of this view model and are removed only by an explicit un-collect.
        /// </summary>
        private readonly HashSet<string> collectedResourceKeys = new HashSet<string>();
        private readonly AsyncRelayCommand loadMoreCommand;
        private readonly RelayCommand previewResourceCommand;
        private readonly RelayCommand closePreviewCommand;
        private readonly RelayCommand previewStoryboardCommand;
        private readonly RelayCommand closeVideoPreviewCommand;
        private readonly AsyncRelayCommand toggleFavoriteModeCommand;
        private readonly AsyncRelayCommand toggleCollectCommand;
        private readonly AsyncRelayCommand openScriptFolderCommand;
        private readonly RelayCommand backToScriptFoldersCommand;
        private readonly RelayCommand selectScriptDetailTabCommand;
        private bool isBusy;
        /// <summary>
        /// 1 means characters, 2 scenes and 3 props, matching the mapping in LoadResourceTabAsync.
        /// The value is sent as the belong type on every resource request.
        /// </summary>
        private int currentBelongType = 1;
        /// <summary>
        /// Pages are 1-based. currentPage and currentTotal describe the resource list, while
        /// scriptPage and scriptTotal separately describe the script folder list.
        /// </summary>
        private int currentPage = 1;
        private int currentTotal;
        private int resourceColumnCount = 4;
        private int scriptPage = 1;
        private int scriptTotal;
        private bool isFavoriteMode;
        private bool showFavoriteToggle;
        private bool showGenderFilters;
        private bool showCategoryFilters;
        private bool showResourceEmptyState;
        private bool showScriptEmptyState;
        private bool showLoadMoreResources;
        private bool showLoadMoreScripts;
        private bool showResourceSection;
        private bool showScriptSection;
        private bool showPreviewPopup;
        private bool showVideoPreviewPopup;
        private bool showScriptDetail;
        private double resourceCardWidth = DefaultResourceCardTargetWidth;
        /// <summary>
        /// This holds the key of the selected detail tab. "storyboard" switches the detail view to
        /// the storyboard collection, and any other key selects an asset list.
        /// </summary>
        private string currentScriptDetailKey = "character";
        private string scriptDetailTitle = string.Empty;
        private string previewImageUrl = string.Empty;
        private string previewTitle = string.Empty;
        private string previewVideoUrl = string.Empty;
        private string previewVideoCover = string.Empty;
        /// <summary>
        /// These cache the lists of the opened script folder, so switching detail tabs refills the
        /// bound collections without another request. They are reset to empty when leaving the
        /// detail view.
        /// </summary>
        private IReadOnlyList<CreateAssetItem> currentScriptCharacters = Array.Empty<CreateAssetItem>();
        private IReadOnlyList<CreateAssetItem> currentScriptScenes = Array.Empty<CreateAssetItem>();
        private IReadOnlyList<CreateAssetItem> currentScriptProps = Array.Empty<CreateAssetItem>();
        private IReadOnlyList<StoryboardSceneItem> currentScriptStoryboards = Array.Empty<StoryboardSceneItem>();

        /// <summary>
        /// 初始化资产中心页面视图模型。
        /// </summary>
        public AssetsViewModel()
        {
            BannerImagePath = "pack://application:,,,/Assets/Images/asset-banner.png";
            Tabs = new ObservableCollection<AssetCenterTabOption>
            {
                new AssetCenterTabOption { Key = "role", Title = "角色库", IsSelected = true },
                new AssetCenterTabOption { Key = "scene", Title = "场景库" },
                new AssetCenterTabOption { Key = "prop", Title = "道具库" },
                new AssetCenterTabOption { Key = "asset", Title = "资产管理" },
            };
            ScriptDetailTabs = new ObservableCollection<AssetManagementDetailTab>
            {
                new AssetManagementDetailTab { Key = "character", Title = "角色图", IsSelected = true },
                new AssetManagementDetailTab { Key = "scene", Title = "场景图" },
                new AssetManagementDetailTab { Key = "prop", Title = "道具图" },
                new AssetManagementDetailTab { Key = "storyboard", Title = "分镜" },
            };
            GenderFilters = new ObservableCollection<AssetFilterOption>();
            CategoryFilters = new ObservableCollection<AssetFilterOption>();
            ResourceCards = new ObservableCollection<AssetResourceCard>();
            LeftResourceCards = new ObservableCollection<AssetResourceCard>();
            RightResourceCards = new ObservableCollection<AssetResourceCard>();
            ScriptFolders = new ObservableCollection<ScriptAssetFolder>();
            ScriptDetailAssets = new ObservableCollection<CreateAssetItem>();
            ScriptDetailStoryboards = new ObservableCollection<StoryboardSceneItem>();
            // The three selection commands have no can-execute guard, so they check IsBusy inside
            // their handlers. The other guarded commands are re-evaluated by the IsBusy setter.
            SelectTabCommand = new AsyncRelayCommand(SelectTabAsync);
            SelectGenderCommand = new AsyncRelayCommand(SelectGenderAsync);
            SelectCategoryCommand = new AsyncRelayCommand(SelectCategoryAsync);
            previewResourceCommand = new RelayCommand(PreviewContent);
            closePreviewCommand = new RelayCommand(_ => ShowPreviewPopup = false);
            previewStoryboardCommand = new RelayCommand(PreviewStoryboard);
            closeVideoPreviewCommand = new RelayCommand(_ => CloseVideoPreview());
            toggleFavoriteModeCommand = new AsyncRelayCommand(async _ => await ToggleFavoriteModeAsync(), _ => !IsBusy && ShowFavoriteToggle);
            toggleCollectCommand = new AsyncRelayCommand(async parameter => await ToggleCollectAsync(parameter), _ => !IsBusy);
            loadMoreCommand = new AsyncRelayCommand(async _ => await LoadMoreAsync(), _ => !IsBusy && (ShowLoadMoreResources || ShowLoadMoreScripts));
            openScriptFolderCommand = new AsyncRelayCommand(async parameter => await OpenScriptFolderAsync(parameter), _ => !IsBusy);
            backToScriptFoldersCommand = new RelayCommand(_ => BackToScriptFolders(), _ => !IsBusy && ShowScriptDetail);
            selectScriptDetailTabCommand = new RelayCommand(SelectScriptDetailTab, _ => !IsBusy && ShowScriptDetail);
            // The task is started but not awaited, so the constructor returns before the character
            // tab's filters and first page have loaded.
            InitializeAsync();
        }

        /// <summary>
        /// 触发自动加载下一页。
        /// </summary>
        public Task TryAutoLoadMoreAsync()
        {
            // The tab is read before the busy check only to pick a branch. The method
            // pre-increments the page counter and then starts the load, returning its task so the
            // caller can await it.
            var selectedTabKey = Tabs.FirstOrDefault(item => item.IsSelected)?.Key;
            if (IsBusy)
            {
                return Task.CompletedTask;
            }

            if (selectedTabKey == "asset")
            {
                // Auto-loading is skipped while a folder detail is open, and it also stops once
                // every folder is loaded or 96 are shown.
                if (ShowScriptDetail || !ShowLoadMoreScripts || ScriptFolders.Count >= scriptTotal || ScriptFolders.Count >= AutoLoadScriptFolderLimit)
                {
                    return Task.CompletedTask;
                }

                scriptPage += 1;
                return LoadScriptFoldersAsync(false);
            }

            // For example, with 24 cards loaded out of 30, this requests page 3. Once 96 cards are
            // shown, this path returns without loading even if the total is larger.
            if (!ShowLoadMoreResources || ResourceCards.Count >= currentTotal || ResourceCards.Count >= AutoLoadResourceLimit)
            {
                return Task.CompletedTask;
            }

            currentPage += 1;
            return LoadResourcesAsync(false);
        }

        /// <summary>
        /// 获取资产标签项。
        /// </summary>
        public ObservableCollection<AssetCenterTabOption> Tabs { get; }

        /// <summary>
        /// These four tabs switch the opened script folder between character, scene and prop images
        /// and storyboards. Only the "storyboard" key changes the kind of list shown.
        /// </summary>
        public ObservableCollection<AssetManagementDetailTab> ScriptDetailTabs { get; }

        /// <summary>
        /// 获取性别筛选项。
        /// </summary>
        public ObservableCollection<AssetFilterOption> GenderFilters { get; }

        /// <summary>
        /// 获取分类筛选项。
        /// </summary>
        public ObservableCollection<AssetFilterOption> CategoryFilters { get; }

        /// <summary>
        /// 获取资源卡片列表。
        /// </summary>
        public ObservableCollection<AssetResourceCard> ResourceCards { get; }

        /// <summary>
        /// 获取左列资源卡片列表。
        /// </summary>
        public ObservableCollection<AssetResourceCard> LeftResourceCards { get; }

        /// <summary>
        /// 获取右列资源卡片列表。
        /// </summary>
        public ObservableCollection<AssetResourceCard> RightResourceCards { get; }

        public ObservableCollection<ScriptAssetFolder> ScriptFolders { get; }

        public ObservableCollection<CreateAssetItem> ScriptDetailAssets { get; }

        public ObservableCollection<StoryboardSceneItem> ScriptDetailStoryboards { get; }

        /// <summary>
        /// 获取横幅图片路径。
        /// </summary>
        public string BannerImagePath { get; }

        /// <summary>
        /// ResourceColumnCount and ResourceCardWidth are written only by UpdateResourceLayout.
        /// </summary>
        public int ResourceColumnCount
        {
            get => resourceColumnCount;
            private set => SetProperty(ref resourceColumnCount, value);
        }

        public double ResourceCardWidth
        {
            get => resourceCardWidth;
            private set => SetProperty(ref resourceCardWidth, value);
        }

        public bool IsSceneTab => currentBelongType == 2;

        /// <summary>
        /// Scenes and props use the two-column masonry layout, and characters use the fixed-height
        /// grid. The image and margin values below switch on this flag.
        /// </summary>
        public bool IsMasonryResourceTab => currentBelongType is 2 or 3;

        public bool IsGridResourceTab => !IsMasonryResourceTab;

        /// <summary>
        /// The grid uses a fixed image height of 150. Masonry returns 0 here and caps the image
        /// height at 268 through ResourceCardImageMaxHeight.
        /// </summary>
        public double ResourceCardImageHeight => IsMasonryResourceTab ? 0 : 150;

        public double ResourceCardImageMaxHeight => IsMasonryResourceTab ? 268 : 150;

        public System.Windows.Media.Stretch ResourceCardImageStretch => System.Windows.Media.Stretch.Uniform;

        /// <summary>
        /// Masonry titles use size 15. Grid titles take the value of ResourceCardGap, which is 14.
        /// </summary>
        public double ResourceCardTitleFontSize => IsMasonryResourceTab ? 15 : ResourceCardGap;

        public Thickness ResourceCardContentMargin => IsMasonryResourceTab
            ? new Thickness(ResourceCardGap, 12, ResourceCardGap, ResourceCardGap)
            : new Thickness(10, 10, 10, 12);

        /// <summary>
        /// 获取或设置页面是否忙碌。
        /// </summary>
        public bool IsBusy
        {
            get => isBusy;
            // Every load sets this to true and back to false in a finally block. Each change
            // re-queries six command guards; this is what disables loading, toggling and
            // navigation mid-request.
            private set
            {
                if (SetProperty(ref isBusy, value))
                {
                    loadMoreCommand.RaiseCanExecuteChanged();
                    toggleFavoriteModeCommand.RaiseCanExecuteChanged();
                    toggleCollectCommand.RaiseCanExecuteChanged();
                    openScriptFolderCommand.RaiseCanExecuteChanged();
                    backToScriptFoldersCommand.RaiseCanExecuteChanged();
                    selectScriptDetailTabCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsFavoriteMode
        {
            get => isFavoriteMode;
            private set => SetProperty(ref isFavoriteMode, value);
        }

        public bool ShowFavoriteToggle
        {
            get => showFavoriteToggle;
            private set
            {
                // This toggle is one of the conditions of the favourite-mode command's guard, so a
                // change must re-query that command.
                if (SetProperty(ref showFavoriteToggle, value))
                {
                    toggleFavoriteModeCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowGenderFilters
        {
            get => showGenderFilters;
            private set => SetProperty(ref showGenderFilters, value);
        }

        public bool ShowCategoryFilters
        {
            get => showCategoryFilters;
            private set => SetProperty(ref showCategoryFilters, value);
        }

        public bool ShowResourceEmptyState
        {
            get => showResourceEmptyState;
            private set => SetProperty(ref showResourceEmptyState, value);
        }

        public bool ShowScriptEmptyState
        {
            get => showScriptEmptyState;
            private set => SetProperty(ref showScriptEmptyState, value);
        }

        public bool ShowLoadMoreResources
        {
            get => showLoadMoreResources;
            private set
            {
                // The load-more command is enabled when either list has more items, so both
                // visibility flags re-query it.
                if (SetProperty(ref showLoadMoreResources, value))
                {
                    loadMoreCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowLoadMoreScripts
        {
            get => showLoadMoreScripts;
            private set
            {
                if (SetProperty(ref showLoadMoreScripts, value))
                {
                    loadMoreCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowResourceSection
        {
            get => showResourceSection;
            private set => SetProperty(ref showResourceSection, value);
        }

        public bool ShowScriptSection
        {
            get => showScriptSection;
            private set
            {
                // ShowScriptFolderList is computed from this flag and ShowScriptDetail, so both
                // setters raise its change notification.
                if (SetProperty(ref showScriptSection, value))
                {
                    OnPropertyChanged(nameof(ShowScriptFolderList));
                }
            }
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

        public bool ShowScriptDetail
        {
            get => showScriptDetail;
            private set
            {
                // Opening or leaving a detail view also toggles the guards of the back and
                // detail-tab commands, which require ShowScriptDetail.
                if (SetProperty(ref showScriptDetail, value))
                {
                    OnPropertyChanged(nameof(ShowScriptFolderList));
                    backToScriptFoldersCommand.RaiseCanExecuteChanged();
                    selectScriptDetailTabCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowScriptFolderList => ShowScriptSection && !ShowScriptDetail;

        public bool IsScriptDetailAssetTab => currentScriptDetailKey != "storyboard";

        public bool IsScriptDetailStoryboardTab => currentScriptDetailKey == "storyboard";

        /// <summary>
        /// The computed properties below depend on currentScriptDetailKey and the detail
        /// collections, which raise no notifications of their own. RefreshScriptDetailContent and
        /// BackToScriptFolders raise them by name.
        /// </summary>
        public bool ShowScriptDetailEmptyState => IsScriptDetailStoryboardTab
            ? ScriptDetailStoryboards.Count == 0
            : ScriptDetailAssets.Count == 0;

        public string ScriptDetailTitle
        {
            get => scriptDetailTitle;
            private set => SetProperty(ref scriptDetailTitle, value);
        }

        public string ScriptDetailEmptyText => IsScriptDetailStoryboardTab ? "暂无分镜数据" : "暂无资产数据";

        /// <summary>
        /// For example, in favourite mode on the scene tab this reads "返回全部场景"; outside favourite
        /// mode it reads "我的收藏".
        /// </summary>
        public string FavoriteToggleText => IsFavoriteMode ? $"返回全部{CurrentResourceTitle}" : "我的收藏";

        /// <summary>
        /// Any belong type other than 2 or 3 falls back to the character title.
        /// </summary>
        private string CurrentResourceTitle => currentBelongType switch
        {
            2 => "场景",
            3 => "道具",
            _ => "角色",
        };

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

        /// <summary>
        /// 获取选择标签命令。
        /// </summary>
        public ICommand SelectTabCommand { get; }

        /// <summary>
        /// 获取选择性别命令。
        /// </summary>
        public ICommand SelectGenderCommand { get; }

        /// <summary>
        /// 获取选择分类命令。
        /// </summary>
        public ICommand SelectCategoryCommand { get; }

        public ICommand PreviewResourceCommand => previewResourceCommand;

        public ICommand ClosePreviewCommand => closePreviewCommand;

        public ICommand PreviewStoryboardCommand => previewStoryboardCommand;

        public ICommand CloseVideoPreviewCommand => closeVideoPreviewCommand;

        public ICommand ToggleFavoriteModeCommand => toggleFavoriteModeCommand;

        public ICommand ToggleCollectCommand => toggleCollectCommand;

        public ICommand LoadMoreCommand => loadMoreCommand;

        public ICommand OpenScriptFolderCommand => openScriptFolderCommand;

        public ICommand BackToScriptFoldersCommand => backToScriptFoldersCommand;

        public ICommand SelectScriptDetailTabCommand => selectScriptDetailTabCommand;

        /// <summary>
        /// The page opens on the character library. The "role" tab is the one marked selected in
        /// the constructor.
        /// </summary>
        private async Task InitializeAsync()
        {
            await LoadResourceTabAsync("role");
        }

        private async Task SelectTabAsync(object? parameter)
        {
            // Clicking the tab that is already selected does nothing, so it never triggers a
            // reload.
            if (parameter is not AssetCenterTabOption selectedTab || selectedTab.IsSelected || IsBusy)
            {
                return;
            }

            foreach (var tab in Tabs)
            {
                // Selection is matched by reference, so exactly the clicked instance ends up
                // selected. This flag is then what LoadMoreAsync and TryAutoLoadMoreAsync read to
                // choose a branch.
                tab.IsSelected = ReferenceEquals(tab, selectedTab);
            }

            // Only the "asset" tab leaves the resource libraries. It shows script folders starting
            // again from page 1.
            if (selectedTab.Key == "asset")
            {
                await LoadScriptFoldersAsync(true);
                return;
            }

            await LoadResourceTabAsync(selectedTab.Key);
        }

        private async Task SelectGenderAsync(object? parameter)
        {
            if (parameter is not AssetFilterOption selectedGender || selectedGender.IsSelected || IsBusy)
            {
                return;
            }

            // Filters are mutually exclusive. Changing one restarts the list from page 1 with the
            // new gender value.
            foreach (var item in GenderFilters)
            {
                item.IsSelected = ReferenceEquals(item, selectedGender);
            }

            await LoadResourcesAsync(true);
        }

        private async Task SelectCategoryAsync(object? parameter)
        {
            if (parameter is not AssetFilterOption selectedCategory || selectedCategory.IsSelected || IsBusy)
            {
                return;
            }

            foreach (var item in CategoryFilters)
            {
                item.IsSelected = ReferenceEquals(item, selectedCategory);
            }

            await LoadResourcesAsync(true);
        }

        private async Task LoadResourceTabAsync(string tabKey)
        {
            // "role" and any unrecognised key both map to 1 (characters). Because the mapping
            // yields only 1, 2 or 3, the favourite toggle below is always shown for resource tabs.
            currentBelongType = tabKey switch
            {
                "scene" => 2,
                "prop" => 3,
                _ => 1,
            };
            // These layout properties are computed from currentBelongType, so they must be
            // announced here, or the view keeps the previous tab's card sizes.
            OnPropertyChanged(nameof(IsSceneTab));
            OnPropertyChanged(nameof(IsMasonryResourceTab));
            OnPropertyChanged(nameof(IsGridResourceTab));
            OnPropertyChanged(nameof(ResourceCardImageHeight));
            OnPropertyChanged(nameof(ResourceCardImageMaxHeight));
            OnPropertyChanged(nameof(ResourceCardImageStretch));
            OnPropertyChanged(nameof(ResourceCardTitleFontSize));
            OnPropertyChanged(nameof(ResourceCardContentMargin));
            // Each tab switch leaves favourite mode and starts from the full library.
            IsFavoriteMode = false;
            ShowFavoriteToggle = currentBelongType is 1 or 2 or 3;
            OnPropertyChanged(nameof(FavoriteToggleText));
            // The two loads run in order, because LoadResourcesAsync reads the selected category
            // and gender from the filters this call rebuilds. IsBusy briefly returns to false
            // between them.
            await LoadResourceFiltersAsync();
            await LoadResourcesAsync(true);
        }

        private async Task LoadResourceFiltersAsync()
        {
            try
            {
                IsBusy = true;
                ShowResourceSection = true;
                ShowScriptSection = false;
                ShowScriptDetail = false;
                ShowPreviewPopup = false;
                ShowVideoPreviewPopup = false;
                // The filter lists are cleared only after this request returns. If the request
                // throws, the lists from the previous tab remain, and the catch block only
                // restores visibility.
                var resourceTypeBundle = await AiComicDramaApiClient.GetComicDramaResourceTypesAsync(currentBelongType);

                GenderFilters.Clear();
                ShowGenderFilters = currentBelongType == 1;
                if (ShowGenderFilters)
                {
                    // If the server sends no genders, a built-in three-option list is used
                    // instead. In both cases the option's Value is its index as a string ("0",
                    // "1", "2"), and index 0 starts selected.
                    var genders = resourceTypeBundle.Genders.Count > 0 ? resourceTypeBundle.Genders : ["全部", "男", "女"];
                    for (var index = 0; index < genders.Count; index++)
                    {
                        GenderFilters.Add(new AssetFilterOption
                        {
                            Label = genders[index],
                            Value = index.ToString(),
                            IsSelected = index == 0,
                        });
                    }
                }

                CategoryFilters.Clear();
                foreach (var category in resourceTypeBundle.Categories)
                {
                    CategoryFilters.Add(new AssetFilterOption
                    {
                        Label = category.Name,
                        Value = category.TypeId,
                        IsSelected = CategoryFilters.Count == 0,
                    });
                }

                // When the server returns no categories, a single "全部" option with an empty value
                // is added. An empty value means no type filter is sent.
                if (CategoryFilters.Count == 0)
                {
                    CategoryFilters.Add(new AssetFilterOption
                    {
                        Label = "全部",
                        Value = string.Empty,
                        IsSelected = true,
                    });
                }

                ShowCategoryFilters = true;
            }
            catch (Exception ex)
            {
                ShowGenderFilters = currentBelongType == 1;
                ShowCategoryFilters = true;
                AppLogger.Error("AssetsViewModel." + nameof(LoadResourceFiltersAsync) + " failed.", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// With reset true, this starts from page 1 and clears every card list. With reset false,
        /// the caller has already advanced currentPage and the new page is appended.
        /// </summary>
        private async Task LoadResourcesAsync(bool reset)
        {
            try
            {
                IsBusy = true;
                ShowResourceSection = true;
                ShowScriptSection = false;
                ShowScriptDetail = false;
                if (reset)
                {
                    currentPage = 1;
                    currentTotal = 0;
                    ResourceCards.Clear();
                    LeftResourceCards.Clear();
                    RightResourceCards.Clear();
                }

                var selectedCategory = CategoryFilters.FirstOrDefault(item => item.IsSelected)?.Value ?? string.Empty;
                // Gender is sent only on the character tab. The selected option's index string is
                // parsed, and 0 is used when parsing fails or no option is selected.
                var gender = ShowGenderFilters
                    ? int.TryParse(GenderFilters.FirstOrDefault(item => item.IsSelected)?.Value, out var parsedGender) ? parsedGender : 0
                    : 0;
                AppLogger.Info($"AssetsViewModel.{nameof(LoadResourcesAsync)} start. reset={reset}, favoriteMode={IsFavoriteMode}, belongType={currentBelongType}, page={currentPage}, pageSize={ResourcePageSize}, typeId={selectedCategory}, gender={gender}, existingCount={ResourceCards.Count}");
                // Favourite mode queries the collections endpoint with the same paging and filters
                // as the full library.
                var result = IsFavoriteMode
                    ? await AiComicDramaApiClient.GetComicDramaResourceCollectionsAsync(
                        currentBelongType,
                        currentPage,
                        ResourcePageSize,
                        string.Empty,
                        selectedCategory,
                        gender)
                    : await AiComicDramaApiClient.GetComicDramaResourcesAsync(
                        currentBelongType,
                        currentPage,
                        ResourcePageSize,
                        string.Empty,
                        selectedCategory,
                        gender);

                currentTotal = result.Total;
                foreach (var item in result.Items)
                {
                    // A card counts as collected if the server flags it or a key was recorded
                    // earlier. Server-flagged items are added to the set so the state survives
                    // later reloads.
                    var isCollected = item.IsCollected || collectedResourceKeys.Contains(CreateCollectedResourceKey(currentBelongType, item.Id));
                    if (isCollected)
                    {
                        collectedResourceKeys.Add(CreateCollectedResourceKey(currentBelongType, item.Id));
                    }

                    ResourceCards.Add(new AssetResourceCard
                    {
                        Id = item.Id,
                        Title = item.Name,
                        ImageUrl = item.CoverUrl,
                        CategoryName = ResolveCategoryName(item),
                        IsCollected = isCollected,
                    });
                }

                // The two columns are rebuilt from the whole list after each page, so cards keep
                // their left or right column as pages are appended.
                RebuildResourceColumns();
                AppLogger.Info($"AssetsViewModel.{nameof(LoadResourcesAsync)} success. reset={reset}, total={result.Total}, fetchedCount={result.Items.Count}, resourceCount={ResourceCards.Count}, leftCount={LeftResourceCards.Count}, rightCount={RightResourceCards.Count}, firstTitle={ResourceCards.FirstOrDefault()?.Title ?? string.Empty}, firstImageUrl={ResourceCards.FirstOrDefault()?.ImageUrl ?? string.Empty}");
                ShowResourceEmptyState = ResourceCards.Count == 0;
                ShowScriptEmptyState = false;
                // For example, 24 cards loaded out of a total of 30 keeps load-more visible. Once
                // the count reaches the total it is hidden.
                ShowLoadMoreResources = ResourceCards.Count < currentTotal;
                ShowLoadMoreScripts = false;
            }
            catch (Exception ex)
            {
                // Cards already loaded stay visible after a failure, but load-more is hidden until
                // the next successful reset.
                ShowResourceEmptyState = ResourceCards.Count == 0;
                ShowLoadMoreResources = false;
                AppLogger.Error("AssetsViewModel." + nameof(LoadResourcesAsync) + " failed.", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task LoadScriptFoldersAsync(bool reset)
        {
            try
            {
                IsBusy = true;
                ShowResourceSection = false;
                // Leaving the libraries hides the favourite toggle and both filter rows. They come
                // back only through LoadResourceTabAsync.
                ShowScriptSection = true;
                ShowFavoriteToggle = false;
                ShowGenderFilters = false;
                ShowCategoryFilters = false;
                ShowPreviewPopup = false;
                ShowVideoPreviewPopup = false;
                if (reset)
                {
                    ShowScriptDetail = false;
                    ScriptDetailTitle = string.Empty;
                    scriptPage = 1;
                    scriptTotal = 0;
                    ScriptFolders.Clear();
                }

                // Page-by-page script folder fetch. The third argument is a fixed list of values
                // passed through unchanged.
                var result = await AiComicDramaApiClient.GetScriptAssetFoldersAsync(scriptPage, ScriptPageSize, "3,4,5,6,7,8,9,10,11,12");
                scriptTotal = result.Total;
                foreach (var item in result.Items)
                {
                    ScriptFolders.Add(item);
                }

                ShowScriptEmptyState = ScriptFolders.Count == 0;
                ShowResourceEmptyState = false;
                // Load-more is hidden while a folder detail is open, even when more folders
                // remain.
                ShowLoadMoreScripts = !ShowScriptDetail && ScriptFolders.Count < scriptTotal;
                ShowLoadMoreResources = false;
            }
            catch (Exception ex)
            {
                ShowScriptEmptyState = ScriptFolders.Count == 0;
                ShowLoadMoreScripts = false;
                AppLogger.Error("AssetsViewModel." + nameof(LoadScriptFoldersAsync) + " failed.", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task LoadMoreAsync()
        {
            // The explicit command takes the same route as auto-loading but has no 96-item cap.
            // When nothing remains, it only hides the button.
            if (Tabs.FirstOrDefault(item => item.IsSelected)?.Key == "asset")
            {
                if (ShowScriptDetail || ScriptFolders.Count >= scriptTotal)
                {
                    ShowLoadMoreScripts = false;
                    return;
                }

                scriptPage += 1;
                await LoadScriptFoldersAsync(false);
                return;
            }

            if (ResourceCards.Count >= currentTotal)
            {
                ShowLoadMoreResources = false;
                return;
            }

            currentPage += 1;
            await LoadResourcesAsync(false);
        }

        private async Task ToggleFavoriteModeAsync()
        {
            if (!ShowFavoriteToggle || IsBusy)
            {
                return;
            }

            // Entering or leaving favourite mode resets gender to the option with value "0" and
            // the category to the first one, then reloads from page 1.
            IsFavoriteMode = !IsFavoriteMode;
            OnPropertyChanged(nameof(FavoriteToggleText));
            if (ShowGenderFilters)
            {
                foreach (var option in GenderFilters)
                {
                    option.IsSelected = option.Value == "0";
                }
            }

            var firstCategory = CategoryFilters.FirstOrDefault();
            if (firstCategory is not null)
            {
                foreach (var option in CategoryFilters)
                {
                    option.IsSelected = ReferenceEquals(option, firstCategory);
                }
            }

            await LoadResourcesAsync(true);
        }

        private void PreviewContent(object? parameter)
        {
            // Characters, script assets and storyboards each map their own image and title fields.
            // Any other parameter is ignored.
            switch (parameter)
            {
                case AssetResourceCard card:
                    PreviewImageUrl = card.ImageUrl;
                    PreviewTitle = card.Title;
                    break;
                case CreateAssetItem asset:
                    PreviewImageUrl = asset.ImageUrl;
                    PreviewTitle = asset.Name;
                    break;
                case StoryboardSceneItem storyboard:
                    PreviewImageUrl = storyboard.CoverImage;
                    PreviewTitle = storyboard.Title;
                    break;
                default:
                    return;
            }

            // The preview fields are already overwritten at this point, but the popup opens only
            // when an image URL is present.
            if (string.IsNullOrWhiteSpace(PreviewImageUrl))
            {
                return;
            }

            ShowPreviewPopup = true;
        }

        private void PreviewStoryboard(object? parameter)
        {
            if (parameter is not StoryboardSceneItem storyboard)
            {
                AppLogger.Info("AssetsViewModel.PreviewStoryboard skipped. parameter is not StoryboardSceneItem.");
                return;
            }

            AppLogger.Info($"AssetsViewModel.PreviewStoryboard clicked. title={storyboard.Title}, status={storyboard.Status}, isReady={storyboard.IsReady}, hasVideoUrl={!string.IsNullOrWhiteSpace(storyboard.VideoUrl)}, videoUrl={storyboard.VideoUrl}, coverImage={storyboard.CoverImage}");
            // Only a storyboard that is ready and has a video URL opens the video popup, and the
            // image popup is closed first. Otherwise its cover image is shown through
            // PreviewContent.
            if (storyboard.IsReady && !string.IsNullOrWhiteSpace(storyboard.VideoUrl))
            {
                PreviewVideoCover = storyboard.CoverImage;
                PreviewVideoUrl = storyboard.VideoUrl;
                ShowPreviewPopup = false;
                ShowVideoPreviewPopup = true;
                AppLogger.Info($"AssetsViewModel.PreviewStoryboard open video popup. title={storyboard.Title}, previewVideoUrl={PreviewVideoUrl}");
                return;
            }

            AppLogger.Info($"AssetsViewModel.PreviewStoryboard fallback to image preview. title={storyboard.Title}, status={storyboard.Status}, videoUrl={storyboard.VideoUrl}");
            PreviewContent(storyboard);
        }

        /// <summary>
        /// The URL and cover are cleared along with hiding the popup, so the next storyboard
        /// preview starts from empty values.
        /// </summary>
        private void CloseVideoPreview()
        {
            ShowVideoPreviewPopup = false;
            PreviewVideoUrl = string.Empty;
            PreviewVideoCover = string.Empty;
        }

        private async Task ToggleCollectAsync(object? parameter)
        {
            // Only cards with a positive Id are toggled. Script assets and storyboards are not
            // AssetResourceCard, so they are ignored here.
            if (parameter is not AssetResourceCard card || card.Id <= 0)
            {
                return;
            }

            // When the session is not logged in, the login flow is awaited before the collection
            // request is sent, which is sent only once a session is signed in.
            if (AuthSessionService.Current?.IsLoggedIn != true)
            {
                await AuthSessionService.EnsureLoggedInAsync();
                if (AuthSessionService.Current?.IsLoggedIn != true)
                {
                    return;
                }
            }

            try
            {
                IsBusy = true;
                // The new state is computed from the clicked card, and local state changes only
                // after the request returns without throwing. Because of that, a failed request
                // leaves the card and key set unchanged.
                var nextState = !card.IsCollected;
                await AiComicDramaApiClient.UpdateComicDramaResourceCollectionAsync(
                    nextState ? "add" : "cancel",
                    currentBelongType,
                    card.Id);
                card.IsCollected = nextState;
                var collectionKey = CreateCollectedResourceKey(currentBelongType, card.Id);
                if (nextState)
                {
                    collectedResourceKeys.Add(collectionKey);
                }
                else
                {
                    collectedResourceKeys.Remove(collectionKey);
                }

                // Every loaded card with the same Id is updated, in case a resource appears more
                // than once.
                foreach (var item in ResourceCards.Where(item => item.Id == card.Id))
                {
                    item.IsCollected = nextState;
                }

                // In favourite mode an un-collected card no longer belongs in the list, so it is
                // removed and the masonry columns are rebuilt.
                if (!nextState && IsFavoriteMode)
                {
                    ResourceCards.Remove(card);
                    RebuildResourceColumns();
                    ShowResourceEmptyState = ResourceCards.Count == 0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("AssetsViewModel." + nameof(ToggleCollectAsync) + " failed.", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The belong type is part of the key because the same Id can exist in the character, scene
        /// and prop libraries. For example, prop 57 gives "3:57".
        /// </summary>
        private static string CreateCollectedResourceKey(int belongType, long resourceId)
        {
            return $"{belongType}:{resourceId}";
        }

        private static void ShowLoginOverlay()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.EnsureFeatureLoginAsync(null);
            }
        }

        /// <summary>
        /// Stays in the script section and replaces the folder list with the folder's detail.
        /// Folders without an Id are ignored.
        /// </summary>
        private async Task OpenScriptFolderAsync(object? parameter)
        {
            if (parameter is not ScriptAssetFolder folder || string.IsNullOrWhiteSpace(folder.Id))
            {
                return;
            }

            try
            {
                IsBusy = true;
                ShowScriptSection = true;
                ShowResourceSection = false;
                ShowPreviewPopup = false;
                ScriptDetailTitle = string.IsNullOrWhiteSpace(folder.ScriptName) ? "资产详情" : folder.ScriptName;
                var assetBundleTask = AiComicDramaApiClient.GetAssetStoreListAsync(folder.Id);
                var storyboardTask = AiComicDramaApiClient.GetStoryboardVideoListAsync(folder.Id);
                // Both requests run concurrently. Awaiting the tasks again after WhenAll only
                // reads their completed results.
                await Task.WhenAll(assetBundleTask, storyboardTask);
                var assetBundle = await assetBundleTask;
                var storyboardItems = await storyboardTask;
                // Storyboards from the asset bundle are used when it has any. Otherwise the
                // separate storyboard video list is used.
                currentScriptStoryboards = assetBundle.Storyboards.Count > 0 ? assetBundle.Storyboards : storyboardItems;
                currentScriptCharacters = assetBundle.Characters;
                currentScriptScenes = assetBundle.Scenes;
                currentScriptProps = assetBundle.Props;
                // The detail view opens on the character tab every time, whichever tab was
                // selected for the previous folder.
                ShowScriptDetail = true;
                currentScriptDetailKey = "character";
                foreach (var item in ScriptDetailTabs)
                {
                    item.IsSelected = item.Key == currentScriptDetailKey;
                }

                RefreshScriptDetailContent();
                ShowScriptEmptyState = false;
                ShowLoadMoreScripts = false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("AssetsViewModel." + nameof(OpenScriptFolderAsync) + " failed.", ex);
                // If a request fails, the detail view stays closed and the folder list remains,
                // since ShowScriptSection is still true.
                ShowScriptDetail = false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The cached lists are dropped, but ScriptFolders is kept, so the folder list reappears
        /// without a reload.
        /// </summary>
        private void BackToScriptFolders()
        {
            if (!ShowScriptDetail)
            {
                return;
            }

            ShowScriptDetail = false;
            ScriptDetailTitle = string.Empty;
            ScriptDetailAssets.Clear();
            ScriptDetailStoryboards.Clear();
            currentScriptCharacters = Array.Empty<CreateAssetItem>();
            currentScriptScenes = Array.Empty<CreateAssetItem>();
            currentScriptProps = Array.Empty<CreateAssetItem>();
            currentScriptStoryboards = Array.Empty<StoryboardSceneItem>();
            ShowPreviewPopup = false;
            ShowVideoPreviewPopup = false;
            // OpenScriptFolderAsync hid load-more, so it is restored here from the folder count
            // and total.
            ShowLoadMoreScripts = ScriptFolders.Count < scriptTotal;
            OnPropertyChanged(nameof(ShowScriptDetailEmptyState));
            OnPropertyChanged(nameof(ScriptDetailEmptyText));
        }

        private void SelectScriptDetailTab(object? parameter)
        {
            if (parameter is not AssetManagementDetailTab tab || tab.IsSelected)
            {
                return;
            }

            currentScriptDetailKey = tab.Key;
            foreach (var item in ScriptDetailTabs)
            {
                item.IsSelected = ReferenceEquals(item, tab);
            }

            RefreshScriptDetailContent();
        }

        /// <summary>
        /// Both bound collections are cleared first, so only the list for the current key has
        /// items. The computed tab and empty-state properties are then announced.
        /// </summary>
        private void RefreshScriptDetailContent()
        {
            ScriptDetailAssets.Clear();
            ScriptDetailStoryboards.Clear();
            if (currentScriptDetailKey == "storyboard")
            {
                foreach (var storyboard in currentScriptStoryboards)
                {
                    ScriptDetailStoryboards.Add(storyboard);
                }
            }
            else
            {
                // "character" and any unknown key fall back to the character list.
                var sourceItems = currentScriptDetailKey switch
                {
                    "scene" => currentScriptScenes,
                    "prop" => currentScriptProps,
                    _ => currentScriptCharacters,
                };
                foreach (var item in sourceItems)
                {
                    ScriptDetailAssets.Add(item);
                }
            }

            OnPropertyChanged(nameof(IsScriptDetailAssetTab));
            OnPropertyChanged(nameof(IsScriptDetailStoryboardTab));
            OnPropertyChanged(nameof(ShowScriptDetailEmptyState));
            OnPropertyChanged(nameof(ScriptDetailEmptyText));
        }

        /// <summary>
        /// 根据可用宽度更新卡片列数与卡片宽度。
        /// </summary>
        /// <param name="availableWidth">可用宽度。</param>
        public void UpdateResourceLayout(double availableWidth)
        {
            // Zero or negative widths are ignored, which leaves the previous layout in place.
            if (availableWidth <= 0)
            {
                return;
            }

            var targetCardWidth = IsMasonryResourceTab ? SceneResourceCardTargetWidth : DefaultResourceCardTargetWidth;
            var minCardWidth = IsMasonryResourceTab ? SceneResourceCardMinWidth : DefaultResourceCardMinWidth;
            // The column count is chosen by rounding how many target-width cards plus gaps fit.
            // For example, a masonry tab at 400 wide gives 414 / 250 = 1.66, which rounds to 2
            // columns.
            var columns = Math.Max(1, (int)Math.Round((availableWidth + ResourceCardGap) / (targetCardWidth + ResourceCardGap)));
            var calculatedWidth = CalculateCardWidth(availableWidth, columns);
            // Columns are removed while the computed width is below the minimum. Continuing the
            // example, 2 columns give (400 - 28) / 2 = 186, below 208, so the count drops to 1 and
            // the width becomes 386.
            for (; columns > 1 && calculatedWidth < minCardWidth; columns--, calculatedWidth = CalculateCardWidth(availableWidth, columns))
            {
            }

            ResourceColumnCount = Math.Max(1, columns);
            // The width never goes below the minimum. For example, a grid tab only 150 wide gives
            // one column of 136, which is reported as 172.
            ResourceCardWidth = Math.Max(minCardWidth, calculatedWidth);
        }

        private static double CalculateCardWidth(double availableWidth, int columns)
        {
            // One gap per column is subtracted. For example, 900 wide with 4 columns gives (900 -
            // 56) / 4 = 211.
            var totalGap = ResourceCardGap * columns;
            return (availableWidth - totalGap) / columns;
        }

        private void RebuildResourceColumns()
        {
            LeftResourceCards.Clear();
            RightResourceCards.Clear();

            for (var index = 0; index < ResourceCards.Count; index++)
            {
                // Cards alternate by index. With 5 cards, indexes 0, 2 and 4 go left and 1 and 3
                // go right.
                if (index % 2 == 0)
                {
                    LeftResourceCards.Add(ResourceCards[index]);
                }
                else
                {
                    RightResourceCards.Add(ResourceCards[index]);
                }
            }

            AppLogger.Info($"AssetsViewModel.{nameof(RebuildResourceColumns)} completed. resourceCount={ResourceCards.Count}, leftCount={LeftResourceCards.Count}, rightCount={RightResourceCards.Count}");
        }

        private string ResolveCategoryName(ComicDramaResourceItem item)
        {
            if (string.IsNullOrWhiteSpace(item.TypeId))
            {
                return string.Empty;
            }

            // TypeId can hold several ids separated by commas, such as "5, 8". Empty parts are
            // dropped and spaces are trimmed before each id is compared with the loaded category
            // values.
            var segments = item.TypeId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var typeId in segments)
            {
                // The first id that matches a category other than "全部" decides the label. Options
                // with an empty value never match.
                var matchedCategory = CategoryFilters.FirstOrDefault(option =>
                    !string.IsNullOrWhiteSpace(option.Value)
                    && option.Value == typeId
                    && !string.Equals(option.Label, "全部", StringComparison.Ordinal));
                if (matchedCategory is not null)
                {
                    return matchedCategory.Label;
                }
            }

            // When no id matches, the label of the selected category is used. If that category has
            // an empty value, the result is an empty string.
            return CategoryFilters.FirstOrDefault(option => option.IsSelected && !string.IsNullOrWhiteSpace(option.Value))?.Label ?? string.Empty;
        }
    }
}
