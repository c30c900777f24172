/*
 * Backs the profile page with values read live from the current auth session, plus a membership
 * text kept in a field. The constructor subscribes to session-change and rights-refresh events and
 * starts a first membership refresh without awaiting it. Refreshes run one at a time: a call that
 * arrives while one is running only sets a pending flag, and the running loop then goes round
 * again. Results reach the view through MembershipExpiryText and through the optional callback
 * passed to the constructor, which receives whether the user is a member.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels;

public sealed class ProfileViewModel : ViewModelBase
{
    private readonly AsyncRelayCommand refreshMembershipCommand;
    /// <summary>
    /// Optional callback told the member flag after each refresh or matching rights event; when
    /// null, nothing outside this class is told.
    /// </summary>
    private readonly Action<bool>? membershipStatusChanged;
    private readonly RelayCommand bindAccountCommand;
    private string membershipExpiryText = AuthSessionService.Current?.IsLoggedIn == true
        ? "您还不是会员哦~"
        : "您还不是会员哦~";
    /// <summary>
    /// Together with isRefreshingMembership this forms the guard in RefreshMembershipAsync: while a
    /// refresh runs, further calls only set this flag.
    /// </summary>
    private bool hasPendingMembershipRefresh;
    private bool isRefreshingMembership;

    public ProfileViewModel(Action<bool>? membershipStatusChanged = null)
    {
        this.membershipStatusChanged = membershipStatusChanged;

        // The command passes promptLogin true, so clicking while logged out opens the login
        // overlay instead of doing nothing.
        refreshMembershipCommand = new AsyncRelayCommand(
            async (object? _) => await RefreshMembershipAsync(promptLogin: true));
        bindAccountCommand = new RelayCommand((object? _) =>
        {
            // The overlay opens only when the application's main window is a MainWindow; otherwise
            // the click has no effect.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ShowLoginOverlay();
            }
        });

        ShortcutCards = new ObservableCollection<ProfileShortcutCard>
        {
            CreateCard("会员充值", "充值会员，享受更多创作权益", "profile-icon-vip.png"),
            CreateCard("我的资产", "查看我的素材，道具", "profile-icon-assets.png"),
            CreateCard("我的积分", "查看账户剩余积分，创作不受限", "profile-icon-points.png"),
            CreateCard("我的订单", "查看会员，加油包等订单记录", "profile-icon-order.png"),
            CreateCard("设置", "账号设置，隐私设置", "profile-icon-settings.png"),
            CreateCard("联系客服", "专属客服为您解答使用问题", "profile-icon-service.png"),
            CreateCard("投诉举报", "有问题来这反馈", "profile-icon-report.png")
        };

        MembershipBenefits = new ObservableCollection<string>
        {
            "专属素材库",
            "无限制导出",
            "高清画质",
            "加速生成"
        };

        AuthSessionService.SessionChanged += AuthSessionService_OnSessionChanged;
        MembershipStatusService.UserRightsRefreshed += MembershipStatusService_OnUserRightsRefreshed;
        // Not awaited; RefreshMembershipAsync catches and logs its own exceptions, and promptLogin
        // defaults to false, so building the page never shows the login overlay.
        _ = RefreshMembershipAsync();
    }

    public ObservableCollection<ProfileShortcutCard> ShortcutCards { get; }

    public ObservableCollection<string> MembershipBenefits { get; }

    public ICommand RefreshMembershipCommand => refreshMembershipCommand;

    public ICommand BindAccountCommand => bindAccountCommand;

    public bool IsLoggedIn => AuthSessionService.Current?.IsLoggedIn == true;

    public bool IsNotLoggedIn => !IsLoggedIn;

    /// <summary>
    /// True only for a logged-in session that also reports it needs account binding.
    /// </summary>
    public bool CanBindAccount => AuthSessionService.Current is { IsLoggedIn: true } session &&
                                  session.NeedsAccountBinding;

    /// <summary>
    /// Empty whenever the user is not logged in, even if the session object still holds a user id.
    /// </summary>
    public string DisplayUserId => IsLoggedIn
        ? AuthSessionService.Current?.UserId ?? string.Empty
        : string.Empty;

    /// <summary>
    /// The {Length: &gt; 0} pattern rejects null and empty names but lets whitespace through;
    /// AvatarText handles that case.
    /// </summary>
    public string DisplayName => AuthSessionService.Current?.UserName is { Length: > 0 } name
        ? name
        : "漫剧创作者";

    public string ProfileAvatarPath => AuthSessionService.Current?.Avatar is { Length: > 0 } avatar
        ? avatar
        : "pack://application:,,,/Assets/Images/header-avatar.png";

    public string MembershipExpiryText
    {
        get => membershipExpiryText;
        private set => SetProperty(ref membershipExpiryText, value);
    }

    public string MembershipButtonText => AuthSessionService.Current?.IsLoggedIn == true
        ? "刷新会员"
        : "立即登录";

    public string AvatarText
    {
        get
        {
            // DisplayName is never null or empty because of its fallback, so "M" is returned only
            // for a whitespace-only user name; for example "alice" gives "A".
            var name = DisplayName;
            if (string.IsNullOrWhiteSpace(name))
            {
                return "M";
            }

            return name.Substring(0, 1).ToUpperInvariant();
        }
    }

    public Task RefreshMembershipStatusAsync(bool promptLogin = false)
    {
        return RefreshMembershipAsync(promptLogin);
    }

    /// <summary>
    /// The session-derived properties are computed and have no backing fields, so each must be
    /// announced by name here before membership is refreshed for the new session.
    /// </summary>
    private void AuthSessionService_OnSessionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(DisplayUserId));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsNotLoggedIn));
        OnPropertyChanged(nameof(CanBindAccount));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ProfileAvatarPath));
        OnPropertyChanged(nameof(MembershipButtonText));
        OnPropertyChanged(nameof(AvatarText));
        _ = RefreshMembershipAsync();
    }

    private void MembershipStatusService_OnUserRightsRefreshed(object? sender, MembershipRightsChangedEventArgs e)
    {
        var currentSession = AuthSessionService.Current;
        // Rights events for another user, or arriving while logged out, are ignored; user ids are
        // compared ordinally.
        if (currentSession?.IsLoggedIn != true ||
            !string.Equals(currentSession.UserId, e.UserId, StringComparison.Ordinal))
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        // On the UI thread the rights are applied at once; otherwise they are queued to the
        // dispatcher, and the session is checked again because it may change before the queued
        // work runs. With no application dispatcher the event is dropped.
        if (dispatcher?.CheckAccess() == true)
        {
            ApplyMembershipRights(e.IsMember, e.MembershipText);
            return;
        }

        dispatcher?.BeginInvoke(() =>
        {
            var session = AuthSessionService.Current;
            if (session?.IsLoggedIn == true &&
                string.Equals(session.UserId, e.UserId, StringComparison.Ordinal))
            {
                ApplyMembershipRights(e.IsMember, e.MembershipText);
            }
        });
    }

    private async Task RefreshMembershipAsync(bool promptLogin = false)
    {
        if (isRefreshingMembership)
        {
            hasPendingMembershipRefresh = true;
            return;
        }

        isRefreshingMembership = true;

        try
        {
            do
            {
                // The flag is cleared before the await, so a call arriving during it sets it again
                // and makes the loop repeat: call A awaits, call B sets the flag, A applies its
                // result, sees the flag and fetches once more.
                hasPendingMembershipRefresh = false;

                // Logged out: the text is reset and false is reported; the return leaves the loop
                // even when a refresh is pending, and finally still clears the busy flag.
                if (AuthSessionService.Current?.IsLoggedIn != true)
        {
            MembershipExpiryText = "您还不是会员哦~";
            membershipStatusChanged?.Invoke(false);
            if (promptLogin)
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.ShowLoginOverlay();
                }
            }

                    return;
                }

                // An exception here ends the whole loop in the catch below, so any pending repeat
                // is dropped along with it.
                var rights = await LegacyLoginApiClient.GetUserRightsAsync();
                var isMember = MembershipStatusService.IsMember(rights);

                ApplyMembershipRights(isMember, MembershipStatusService.BuildMembershipText(rights));
                AppLogger.Info($"ProfileViewModel.RefreshMembershipAsync success. userId={rights.UserId}, vipstatus={MembershipStatusService.ReadJsonElementText(rights.VipStatusValue)}, vipendtime={rights.VipEndTime}");
            } while (hasPendingMembershipRefresh);
        }
        catch (Exception ex)
        {
            AppLogger.Error("ProfileViewModel.RefreshMembershipAsync failed.", ex);
        }
        finally
        {
            isRefreshingMembership = false;
        }
    }

    /// <summary>
    /// Shared by the refresh loop and the rights-event handler so both update the text and the
    /// callback the same way.
    /// </summary>
    private void ApplyMembershipRights(bool isMember, string membershipText)
    {
        MembershipExpiryText = membershipText;
        membershipStatusChanged?.Invoke(isMember);
    }

    private static ProfileShortcutCard CreateCard(string title, string description, string iconFileName)
    {
        return new ProfileShortcutCard
        {
            Title = title,
            Description = description,
            IconImagePath = $"pack://application:,,,/Assets/Images/{iconFileName}"
        };
    }
}
