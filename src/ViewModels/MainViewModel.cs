/*
 * Coordinates the main window: a dictionary maps each navigation key to a page view model, and
 * assigning SelectedNavItem is the path that swaps CurrentViewModel, rewrites the header and
 * starts per-page refreshes. Child view models get callbacks from here, so creation started on
 * home, a work continued from the works list or a submitted final video all route back through
 * this class to change pages. Login and membership state come from static session and membership
 * services whose events are subscribed in the constructor and republished as header properties. A
 * flag limits the unfinished-work reminder to once per login, and keepCreateStepOnNavigation must
 * be set around any navigation to the create page after the create view model has already been
 * prepared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;

namespace CyteVel.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private readonly AiScriptResultViewModel aiScriptResultViewModel;
    private readonly AssetsViewModel assetsViewModel;
    private readonly CreateViewModel createViewModel;
    private readonly HomeViewModel homeViewModel;
    private readonly RelayCommand loginCommand;
    private readonly RelayCommand openMembershipCommand;
    private readonly RelayCommand openProfileCommand;
    /// <summary>
    /// Keyed by the same strings as NavigationItems; the SelectedNavItem setter indexes it
    /// directly, so a nav key without an entry here throws KeyNotFoundException on selection.
    /// </summary>
    private readonly Dictionary<string, ViewModelBase> pages;
    private readonly ProfileViewModel profileViewModel;
    private readonly WorksViewModel worksViewModel;
    private ViewModelBase currentViewModel;
    /// <summary>
    /// Set once the reminder check gets a works list for the current session, whether or not a
    /// pending work was found; reset on every session change so the next login checks again.
    /// </summary>
    private bool hasShownPendingComicReminder;
    /// <summary>
    /// Blocks overlapping checks while the works request is in flight; cleared in finally and on
    /// logout.
    /// </summary>
    private bool isCheckingPendingComicReminder;
    private string headerSubtitle = "AI 漫剧内容生成工作台";
    private string headerTitle = "创作";
    private bool isMember;
    /// <summary>
    /// True only inside the try blocks that navigate to create after the create view model was
    /// already loaded, so the setter skips ResetToCreateHomeView.
    /// </summary>
    private bool keepCreateStepOnNavigation;
    private NavItem? selectedNavItem;

    public MainViewModel()
    {
        // The create page calls OnFinalVideoSubmittedAsync when a final video is submitted, which
        // moves the app to the works page.
        createViewModel = new CreateViewModel(OnFinalVideoSubmittedAsync);
        createViewModel.PropertyChanged += CreateViewModel_PropertyChanged;

        // Membership is read through a lambda, so the home page sees the current IsMember value
        // each time rather than the value at construction.
        homeViewModel = new HomeViewModel(
            StartHomeCreationAsync,
            OpenSampleDetail,
            () => IsMember,
            OpenMembership);
        assetsViewModel = new AssetsViewModel();
        worksViewModel = new WorksViewModel(ContinueComicWorkAsync);
        // ProfileViewModel pushes its membership result back through UpdateMemberStatus; the
        // script result view model can return to home or open the modal script generation dialog.
        profileViewModel = new ProfileViewModel(UpdateMemberStatus); aiScriptResultViewModel = new AiScriptResultViewModel(ShowHomePage, OpenAiCreationFlow);
        loginCommand = new RelayCommand(_ => ToggleLogin());
        openMembershipCommand = new RelayCommand(_ => OpenMembership());
        openProfileCommand = new RelayCommand(_ => ShowProfilePage());
        // Session and rights changes made elsewhere reach the header through these two handlers.
        AuthSessionService.SessionChanged += AuthSessionService_OnSessionChanged;
        MembershipStatusService.UserRightsRefreshed += MembershipStatusService_OnUserRightsRefreshed;

        NavigationItems = new ObservableCollection<NavItem>
        {
            CreateNavItem("home", "首页", "home_icon.png", "home_sel.png"),
            CreateNavItem("create", "创作", "create_icon.png", "create_sel.png"),
            CreateNavItem("assets", "素材", "asset_icon.png", "asset_sel.png"),
            CreateNavItem("drama", "作品", "work_icon.png", "work_sel.png"),
            CreateNavItem("vip", "我的", "my_icon.png", "my_sel.png")
        };

        pages = new Dictionary<string, ViewModelBase>
        {
            ["home"] = homeViewModel,
            ["create"] = createViewModel,
            ["assets"] = assetsViewModel,
            ["drama"] = worksViewModel,
            ["vip"] = profileViewModel
        };

        // Selecting the first item runs the setter, so home page, header and reminder check are
        // set up by the same path as a user click; the reminder returns at once when no one is
        // logged in.
        SelectedNavItem = NavigationItems[0];
        // Both refreshes are started without awaiting, so the constructor returns before they
        // finish.
        RefreshGrayControlAsync();
        RefreshHeaderMemberStatusAsync();
    }

    public ObservableCollection<NavItem> NavigationItems { get; }

    public ICommand LoginCommand => loginCommand;

    public ICommand OpenMembershipCommand => openMembershipCommand;

    public ICommand OpenProfileCommand => openProfileCommand;

    /// <summary>
    /// Computed from the static session on each read; AuthSessionService_OnSessionChanged raises
    /// its change notifications because there is no backing field.
    /// </summary>
    public bool IsLoggedIn => AuthSessionService.Current?.IsLoggedIn ?? false;

    public bool IsNotLoggedIn => !IsLoggedIn;

    public bool IsMember
    {
        get => isMember;
        private set => SetProperty(ref isMember, value);
    }

    public string HeaderDefaultAvatarPath => "pack://application:,,,/Assets/Images/header-avatar.png";

    public string HeaderVipButtonPath => "pack://application:,,,/Assets/Images/header-vipBtn.png";

    public string HeaderVipSignPath => "pack://application:,,,/Assets/Images/header-vipsign.png";

    /// <summary>
    /// Falls back to UserId when the user name is blank, and to a guest label when no one is logged
    /// in.
    /// </summary>
    public string UserName => AuthSessionService.Current?.IsLoggedIn == true
        ? string.IsNullOrWhiteSpace(AuthSessionService.Current.UserName)
            ? AuthSessionService.Current.UserId
            : AuthSessionService.Current.UserName
        : "游客用户";

    public string UserStatus => AuthSessionService.Current?.IsLoggedIn == true
        ? "已登录，可同步创作记录"
        : "登录后同步创作记录";

    public string LoginButtonText => AuthSessionService.Current?.IsLoggedIn == true
        ? "退出"
        : "登录";

    public string CurrentMembershipLabel => "会员入口";

    public string HeaderTitle
    {
        get => headerTitle;
        private set => SetProperty(ref headerTitle, value);
    }

    public string HeaderSubtitle
    {
        get => headerSubtitle;
        private set => SetProperty(ref headerSubtitle, value);
    }

    /// <summary>
    /// Fixed at false; the overlay title and message still forward to the create view model.
    /// </summary>
    public bool ShowGlobalBusyOverlay => false;

    public string GlobalBusyOverlayTitle => createViewModel.GlobalOverlayTitle;

    public string GlobalBusyOverlayMessage => createViewModel.GlobalOverlayMessage;

    public NavItem? SelectedNavItem
    {
        get => selectedNavItem;
        set
        {
            // Null and reselecting the current item return early, so the page refreshes below run
            // only on a real change.
            if (value == null || selectedNavItem == value)
            {
                return;
            }

            SetProperty(ref selectedNavItem, value);
            CurrentViewModel = pages[value.Key];
            OnPropertyChanged(nameof(ShowGlobalBusyOverlay));
            OnPropertyChanged(nameof(GlobalBusyOverlayTitle));
            OnPropertyChanged(nameof(GlobalBusyOverlayMessage));
            HeaderTitle = value.Title;
            // Keys other than create, home and drama share the default subtitle.
            HeaderSubtitle = value.Key switch
            {
                "create" => "从剧本到分镜，按步骤生成你的 AI 漫剧。",
                "home" => "AI 漫剧内容生成工作台",
                "drama" => "集中查看并管理漫剧作品。",
                _ => "模块结构已预留，后续可继续接入业务能力。"
            };

            if (value.Key == "drama")
            {
                worksViewModel.RefreshWorksAsync();
            }

            // Callers that have already loaded a work or generated assets set
            // keepCreateStepOnNavigation, so the create page keeps its current step instead of
            // going back to its start view.
            if (value.Key == "create" && !keepCreateStepOnNavigation)
            {
                createViewModel.ResetToCreateHomeView();
            }

            if (value.Key == "home")
            {
                TryShowPendingComicReminderAsync();
            }

            if (value.Key == "vip")
            {
                profileViewModel.RefreshMembershipStatusAsync();
                RefreshHeaderMemberStatusAsync();
            }
        }
    }

    public ViewModelBase CurrentViewModel
    {
        get => currentViewModel;
        private set
        {
            // SetProperty returns false for the same instance, so the overlay notifications fire
            // only on an actual page change.
            if (SetProperty(ref currentViewModel, value))
            {
                OnPropertyChanged(nameof(ShowGlobalBusyOverlay));
                OnPropertyChanged(nameof(GlobalBusyOverlayTitle));
                OnPropertyChanged(nameof(GlobalBusyOverlayMessage));
            }
        }
    }

    private void CreateViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any of these create-page changes may alter the overlay text, so all three overlay
        // properties are re-raised together.
        if (e.PropertyName is nameof(CreateViewModel.ShowGlobalOverlay)
            or nameof(CreateViewModel.GlobalOverlayTitle)
            or nameof(CreateViewModel.GlobalOverlayMessage)
            or nameof(CreateViewModel.IsMergeWaiting)
            or nameof(CreateViewModel.IsStoryboardVideoWaiting)
            or nameof(CreateViewModel.IsStoryboardWaiting)
            or nameof(CreateViewModel.BusyMessage))
        {
            OnPropertyChanged(nameof(ShowGlobalBusyOverlay));
            OnPropertyChanged(nameof(GlobalBusyOverlayTitle));
            OnPropertyChanged(nameof(GlobalBusyOverlayMessage));
        }
    }

    /// <summary>
    /// Shows the script generation dialog modally and returns null when it is cancelled or closes
    /// without a result.
    /// </summary>
    private AiScriptGenerationResult? OpenAiCreationFlow(AiScriptCreationOptions initialOptions)
    {
        var window = new AiScriptCreationWindow(initialOptions)
        {
            Owner = Application.Current.MainWindow
        };

        var dialogResult = window.ShowDialog();
        AppLogger.Info($"OpenAiCreationFlow finished. dialogResult={dialogResult}");
        if (dialogResult != true || window.GeneratedResult == null)
        {
            return null;
        }

        return window.GeneratedResult;
    }

    private void ShowHomePage()
    {
        var homeItem = NavigationItems.FirstOrDefault(item => item.Key == "home");
        if (homeItem == null)
        {
            return;
        }

        SelectedNavItem = homeItem;
        if (CurrentViewModel != homeViewModel)
        {
            CurrentViewModel = homeViewModel;
        }
    }

    private void ShowProfilePage()
    {
        // Membership refreshes start before navigation; the vip branch of the setter starts them
        // again unless the profile page is already selected.
        profileViewModel.RefreshMembershipStatusAsync();
        RefreshHeaderMemberStatusAsync();

        var profileItem = NavigationItems.FirstOrDefault(item => item.Key == "vip");
        if (profileItem == null)
        {
            return;
        }

        SelectedNavItem = profileItem;
    }

    /// <summary>
    /// Navigation happens only after the create view model has loaded the work; a false result
    /// leaves the current page as it is and is passed back to the works page.
    /// </summary>
    private async Task<bool> ContinueComicWorkAsync(WorkListItem item)
    {
        if (!await createViewModel.ContinueComicWorkAsync(item))
        {
            return false;
        }

        var createItem = NavigationItems.FirstOrDefault(navItem => navItem.Key == "create");
        if (createItem != null)
        {
            // Cleared in finally so a throw during navigation cannot make later plain navigations
            // to create skip the reset.
            keepCreateStepOnNavigation = true;
            try
            {
                SelectedNavItem = createItem;
            }
            finally
            {
                keepCreateStepOnNavigation = false;
            }
        }

        // Written after navigation because the setter sets its own create subtitle, which this
        // replaces.
        HeaderTitle = "创作";
        HeaderSubtitle = "继续编辑漫剧作品。";
        return true;
    }

    private async Task OnFinalVideoSubmittedAsync(ComicCreationMode mode)
    {
        // Only auto agent mode waits for the submitted-task dialog to complete before leaving the
        // create page.
        if (mode == ComicCreationMode.AutoAgent)
        {
            await AutoCreationSubmittedWindow.ShowUntilCompletedAsync(Application.Current.MainWindow);
        }

        var dramaItem = NavigationItems.FirstOrDefault(navItem => navItem.Key == "drama");
        if (dramaItem != null)
        {
            SelectedNavItem = dramaItem;
        }

        HeaderTitle = "作品";
        HeaderSubtitle = "集中查看并管理漫剧作品。";
        // The works list is awaited here; the setter's own refresh was started without awaiting.
        await worksViewModel.RefreshWorksAsync();
    }

    private async Task<bool> StartHomeCreationAsync(
        string content,
        VideoSettingsOptions settings,
        ComicCreationMode mode)
    {
        // The header shows progress while the create view model works; each failure path restores
        // the default home subtitle before returning or rethrowing.
        HeaderTitle = "首页";
        HeaderSubtitle = mode == ComicCreationMode.AutoAgent
            ? "正在根据首页剧本提交 AI 自动制作任务。"
            : "正在根据首页剧本生成角色、场景与道具。";

        bool started;
        try
        {
            started = await createViewModel.StartFromHomeAsync(content, settings, mode);
        }
        catch
        {
            HeaderTitle = "首页";
            HeaderSubtitle = "AI 漫剧内容生成工作台";
            throw;
        }

        if (!started)
        {
            HeaderTitle = "首页";
            HeaderSubtitle = "AI 漫剧内容生成工作台";
            return false;
        }

        // Auto agent tasks stay on the current page; only the header switches to the works
        // wording.
        if (mode == ComicCreationMode.AutoAgent)
        {
            HeaderTitle = "作品";
            HeaderSubtitle = "集中查看并管理漫剧作品。";
            return true;
        }

        var createItem = NavigationItems.FirstOrDefault(navItem => navItem.Key == "create");
        if (createItem != null)
        {
            keepCreateStepOnNavigation = true;
            try
            {
                SelectedNavItem = createItem;
            }
            finally
            {
                keepCreateStepOnNavigation = false;
            }
        }

        HeaderTitle = "创作";
        HeaderSubtitle = "角色、场景与道具已生成，请确认后继续。";
        return true;
    }

    /// <summary>
    /// Runs at most once per login: a failed request leaves hasShownPendingComicReminder false, so
    /// a later visit to home retries.
    /// </summary>
    private async Task TryShowPendingComicReminderAsync()
    {
        if (hasShownPendingComicReminder
            || isCheckingPendingComicReminder
            || AuthSessionService.Current?.IsLoggedIn != true)
        {
            return;
        }

        isCheckingPendingComicReminder = true;
        try
        {
            // Only the first 80 works of page 1 are searched for one that can still be edited.
            var works = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201");
            var pendingItem = works.Items.FirstOrDefault(item => item.CanContinueEdit);
            if (pendingItem == null)
            {
                hasShownPendingComicReminder = true;
                return;
            }

            hasShownPendingComicReminder = true;
            var choice = MessageBox.Show(
                "您有未完成的漫剧，是否继续创作？",
                "提示",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);

            // Choosing No leaves the user on home, and the flag set above keeps the prompt from
            // returning this session.
            if (choice == MessageBoxResult.Yes)
            {
                var dramaItem = NavigationItems.FirstOrDefault(navItem => navItem.Key == "drama");
                if (dramaItem != null)
                {
                    SelectedNavItem = dramaItem;
                }

                HeaderTitle = "作品";
                HeaderSubtitle = "集中查看并管理漫剧作品。";
                worksViewModel.RefreshWorksAsync();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("MainViewModel.TryShowPendingComicReminderAsync failed.", ex);
        }
        finally
        {
            isCheckingPendingComicReminder = false;
        }
    }

    private void OpenSampleDetail(ComicDramaSample sample)
    {
        // The sample dialog gets ApplySampleTemplateAsync to call when the user applies the
        // sample.
        var window = new ExampleDetailWindow(sample, ApplySampleTemplateAsync)
        {
            Owner = Application.Current.MainWindow
        };

        window.ShowDialog();
    }

    private async Task ApplySampleTemplateAsync(ComicDramaSample sample)
    {
        // Navigates without keepCreateStepOnNavigation, so the create page is reset to its start
        // view before the sample parameters are applied.
        var createItem = NavigationItems.FirstOrDefault(navItem => navItem.Key == "create");
        if (createItem != null)
        {
            SelectedNavItem = createItem;
        }

        HeaderTitle = "创作";
        HeaderSubtitle = "从示例一键带入同款创作参数。";
        await createViewModel.ApplySampleTemplateAsync(sample);
    }

    private void ToggleLogin()
    {
        // Logging out only clears the session; header and membership updates follow from the
        // SessionChanged handler.
        if (AuthSessionService.Current?.IsLoggedIn == true)
        {
            AuthSessionService.Clear();
            return;
        }

        // The login overlay is shown only when the application's main window is a MainWindow.
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ShowLoginOverlay();
        }
    }

    /// <summary>
    /// async void because it serves a command and a callback with no result; for logged-in users
    /// the refresh is awaited so the dialog opens with the current IsMember.
    /// </summary>
    private async void OpenMembership()
    {
        if (AuthSessionService.Current?.IsLoggedIn == true)
        {
            await RefreshHeaderMemberStatusAsync();
        }

        var window = new MembershipPurchaseWindow(IsMember)
        {
            Owner = Application.Current.MainWindow
        };

        // After the modal dialog closes, header and profile both refresh to pick up any purchase.
        window.ShowDialog();
        RefreshHeaderMemberStatusAsync();
        profileViewModel.RefreshMembershipStatusAsync();
    }

    private void AuthSessionService_OnSessionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsNotLoggedIn));
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserStatus));
        OnPropertyChanged(nameof(LoginButtonText));

        if (AuthSessionService.Current?.IsLoggedIn == true)
        {
            // A new login reopens the reminder check and refreshes gray control and membership for
            // the new user.
            hasShownPendingComicReminder = false;
            RefreshGrayControlAsync();
            RefreshHeaderMemberStatusAsync();
            TryShowPendingComicReminderAsync();

            return;
        }

        // On logout both reminder flags reset and membership is forced to false without a server
        // call.
        hasShownPendingComicReminder = false;
        isCheckingPendingComicReminder = false;
        UpdateMemberStatus(false);
    }

    private void UpdateMemberStatus(bool isMemberUser)
    {
        IsMember = isMemberUser;
    }

    private void MembershipStatusService_OnUserRightsRefreshed(object? sender, MembershipRightsChangedEventArgs e)
    {
        // Events for another user, or while logged out, are ignored; UserId is compared
        // case-insensitively.
        if (AuthSessionService.Current?.IsLoggedIn != true
            || !string.Equals(AuthSessionService.Current.UserId, e.UserId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (Application.Current?.Dispatcher.CheckAccess() == true)
        {
            UpdateMemberStatus(e.IsMember);
            return;
        }

        // Off the UI thread the update is queued to the dispatcher, and the user check is repeated
        // there because the session may change before the queued action runs.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (AuthSessionService.Current?.IsLoggedIn == true
                && string.Equals(AuthSessionService.Current.UserId, e.UserId, StringComparison.OrdinalIgnoreCase))
            {
                UpdateMemberStatus(e.IsMember);
            }
        }));
    }

    private static async Task RefreshGrayControlAsync()
    {
        await GrayControlService.RefreshAsync();
    }

    private async Task RefreshHeaderMemberStatusAsync()
    {
        var session = AuthSessionService.Current;
        if (session?.IsLoggedIn != true)
        {
            UpdateMemberStatus(false);
            return;
        }

        // The user id is captured before the await, and a result that arrives after the session
        // switched users is dropped; failures are logged and leave IsMember unchanged.
        var refreshUserId = session.UserId;
        try
        {
            var isMemberUser = await MembershipStatusService.IsCurrentUserMemberAsync();
            if (AuthSessionService.Current?.UserId != refreshUserId)
            {
                return;
            }

            UpdateMemberStatus(isMemberUser);
            AppLogger.Info($"MainViewModel.RefreshHeaderMemberStatusAsync success. userId={refreshUserId}, isMember={IsMember}");
        }
        catch (Exception ex)
        {
            AppLogger.Error("MainViewModel.RefreshHeaderMemberStatusAsync failed.", ex);
        }
    }

    /// <summary>
    /// Icon files resolve under the menu image folder, and every item shares one selected
    /// background image.
    /// </summary>
    private static NavItem CreateNavItem(string key, string title, string iconFileName, string selectedIconFileName)
    {
        return new NavItem
        {
            Key = key,
            Title = title,
            IconPath = $"pack://application:,,,/Assets/Images/menu/{iconFileName}",
            SelectedIconPath = $"pack://application:,,,/Assets/Images/menu/{selectedIconFileName}",
            SelectedBackgroundPath = "pack://application:,,,/Assets/Images/menu/menu_sel_bg.png"
        };
    }
}
