/*
 * Drives a purchase window whose bound values are mostly computed from a few private flags, so
 * each state change ends with RefreshState or RefreshPaymentState to re-raise PropertyChanged for
 * the derived values. Construction fills placeholder plans; the Loaded handler then resolves
 * membership, payment-method visibility, remote products and the coupon, in that order, before
 * enabling the coupon UI. Clicks change the tab, plan or payment method and then start
 * RefreshPaymentQrAsync, which places an order for the current plan, method and coupon and turns
 * the returned text into a QR image. Session changes re-run membership resolution and QR
 * generation. A 50 ms timer keeps a 24 hour coupon countdown ticking and restarts it when it
 * reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyteVel.Services;
using CyteVel.ViewModels;

namespace CyteVel.Views;

public partial class MembershipPurchaseWindow : Window, INotifyPropertyChanged
{
    private const string MembershipAgreementUrl = "https://www.vendor.example/newapp/default/#/vipAgreement/xz";
    private const string LegacyLoginPromptQrImagePath = "pack://application:,,,/Assets/Images/Vip/ercode.png";
    private const string FallbackCouponId = "166";
    private const int FallbackCouponDiscountAmount = 100;
    /// <summary>
    /// Kept so RefreshMemberStateAsync can re-apply the requested fuel tab once membership is
    /// known, because the constructor's own attempt is coerced to false unless IsFuelTabVisible
    /// already holds.
    /// </summary>
    private readonly bool requestedStartOnFuelTab;
    private string couponId = string.Empty;
    private int couponDiscountAmount;
    private bool isMemberUser;
    /// <summary>
    /// Stays false while rights are being fetched or after a failed fetch, which keeps
    /// SetCouponUiReadyForCurrentState from enabling any coupon UI.
    /// </summary>
    private bool hasResolvedMemberState;
    private bool isCouponApplied;
    private bool isCouponPromptVisible;
    /// <summary>
    /// Master gate for the coupon prompt, the banner and the exit prompt; only
    /// SetCouponUiReadyForCurrentState sets it true, and HideCouponUi clears it.
    /// </summary>
    private bool isCouponUiReady;
    private bool isFuelTabSelected;
    private bool isWechatPaySelected = true;
    private bool isWechatPayVisible = true;
    private bool hasShownExitCoupon;
    /// <summary>
    /// Together with refreshingPaymentQrKey, marks an order request in flight, so a second request
    /// for the same pay method, product and coupon is dropped instead of placing a duplicate order.
    /// </summary>
    private bool isRefreshingPaymentQr;
    private string refreshingPaymentQrKey = string.Empty;
    private DateTimeOffset couponCountdownEndTime;
    private ImageSource? qrCodeImage;
    /// <summary>
    /// Incremented for each started order request; a response is applied only if its captured
    /// version still equals this, so a slow older response cannot overwrite a newer choice.
    /// </summary>
    private int qrCodeRequestVersion;
    private PurchaseOption? selectedFuelPack;
    private PurchaseOption? selectedMemberOption;
    /// <summary>
    /// Static, so the login-prompt image is loaded once and shared by every window of this type.
    /// </summary>
    private static ImageSource? cachedLoginPromptQrImage;
    private bool isPollingMembership;
    private bool hasPromptedGuestBinding;
    /// <summary>
    /// Maps keys of the form method:productId:couponId to the last QR text an order returned; the
    /// entry is reused when a later order for the same key fails.
    /// </summary>
    private readonly Dictionary<string, string> qrCodeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Ticks every 50 ms so the three-digit millisecond part of the countdown visibly runs.
    /// </summary>
    private readonly DispatcherTimer couponCountdownTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50)
    };
    private readonly TimeSpan couponCountdownDuration = TimeSpan.FromHours(24);
    private string qrCodeHintText = "请选择套餐后生成二维码";
    /// <summary>
    /// Interval for re-checking rights while a session needs account binding; a tick skips itself
    /// while the previous request is still awaiting.
    /// </summary>
    private readonly DispatcherTimer membershipPollingTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// Placeholder plans and a fallback coupon are loaded synchronously so the window has content
    /// before the Loaded handler fetches remote data.
    /// </summary>
    public MembershipPurchaseWindow(bool isMemberUser = false, bool startOnFuelTab = false)
    {
        InitializeComponent();
        DataContext = this;
        this.isMemberUser = isMemberUser;
        requestedStartOnFuelTab = startOnFuelTab;
        isCouponApplied = false;

        MemberOptions = new ObservableCollection<PurchaseOption>();
        FuelPackOptions = new ObservableCollection<PurchaseOption>();
        LoadFallbackOptions();
        // Coerced to false here unless the user is already a logged-in member;
        // RefreshMemberStateAsync re-applies the request after fetching rights.
        IsFuelTabSelected = startOnFuelTab;
        RefreshState();
        couponCountdownTimer.Tick += CouponCountdownTimer_Tick;
        Loaded += MembershipPurchaseWindow_Loaded;
        Closed += MembershipPurchaseWindow_Closed;
        // SessionChanged is a static event, so this subscription is removed in the Closed handler
        // to stop a closed window from reacting to later logins and logouts.
        AuthSessionService.SessionChanged += AuthSessionService_OnSessionChanged;
        membershipPollingTimer.Tick += MembershipPollingTimer_OnTick;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<PurchaseOption> MemberOptions { get; }
    public ObservableCollection<PurchaseOption> FuelPackOptions { get; }

    public bool IsLoggedIn => AuthSessionService.Current?.IsLoggedIn == true;
    public bool IsMemberLoggedIn => IsLoggedIn && isMemberUser;
    public bool IsFuelTabVisible => IsMemberLoggedIn;
    /// <summary>
    /// The getter re-checks every gate on each read, so the prompt disappears once readiness,
    /// login, non-member status or the coupon goes away, even if the stored flag is still true; the
    /// setter stores true only if those gates pass at that moment.
    /// </summary>
    public bool IsCouponPromptVisible
    {
        get => isCouponUiReady && IsLoggedIn && !isMemberUser && HasAvailableLifetimeCoupon && isCouponPromptVisible;
        private set
        {
            var visible = value && isCouponUiReady && IsLoggedIn && !isMemberUser && HasAvailableLifetimeCoupon;
            if (isCouponPromptVisible == visible)
            {
                return;
            }

            isCouponPromptVisible = visible;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Selecting the fuel tab is stored as false while the fuel tab is hidden, which covers guests
    /// and non-members.
    /// </summary>
    public bool IsFuelTabSelected
    {
        get => isFuelTabSelected;
        private set
        {
            if (value && !IsFuelTabVisible)
            {
                value = false;
            }

            if (isFuelTabSelected == value)
            {
                return;
            }

            isFuelTabSelected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsMemberTabSelected));
        }
    }
    public bool IsMemberTabSelected => !IsFuelTabSelected;
    public string CouponAmountValue => couponDiscountAmount.ToString();
    public string CouponAmountText => $"￥{couponDiscountAmount}";
    public string CouponPopupPayAmountValue => GetCouponPopupPayAmount().ToString();
    public string CouponPopupOriginalPriceText => $"原价{GetCouponPopupOriginalPrice()}元";
    /// <summary>
    /// Hours come from TotalHours rather than the Hours component, so a full 24 hour span shows
    /// "24" instead of wrapping to "00"; e.g. 1 h 02 m 03.456 s yields "01", "02", "03" and "456".
    /// </summary>
    public string CouponCountdownHourText => ((int)GetCouponCountdownRemaining().TotalHours).ToString("00", CultureInfo.InvariantCulture);
    public string CouponCountdownMinuteText => GetCouponCountdownRemaining().Minutes.ToString("00", CultureInfo.InvariantCulture);
    public string CouponCountdownSecondText => GetCouponCountdownRemaining().Seconds.ToString("00", CultureInfo.InvariantCulture);
    public string CouponCountdownMillisecondText => GetCouponCountdownRemaining().Milliseconds.ToString("000", CultureInfo.InvariantCulture);
    /// <summary>
    /// The banner, and with it the discounted price, needs ready coupon UI, an applied coupon, a
    /// non-member, a usable coupon, the member tab and a selected plan flagged SupportsCoupon.
    /// </summary>
    public bool IsCouponBannerVisible => isCouponUiReady && isCouponApplied && !isMemberUser && HasAvailableLifetimeCoupon && IsMemberTabSelected && selectedMemberOption?.SupportsCoupon == true;
    public string CurrentPayAmountText => $"￥{GetCurrentPayAmount()}";
    /// <summary>
    /// For guests the discount text depends only on isCouponApplied and the plan's SupportsCoupon
    /// flag; for logged-in users it appears only with the banner, otherwise a note explains why no
    /// coupon applies.
    /// </summary>
    public string CurrentDiscountText => !IsLoggedIn
        ? (isCouponApplied && selectedMemberOption?.SupportsCoupon == true ? $"已优惠{couponDiscountAmount}元" : string.Empty)
        : IsCouponBannerVisible
            ? $"已优惠{couponDiscountAmount}元"
            : IsFuelTabSelected
                ? "加油包不参与优惠券"
                : "当前套餐未使用优惠券";
    public string SubmitButtonText => IsFuelTabSelected ? "立即购买" : "立即开通";
    /// <summary>
    /// Each read builds a new brush through CreateBrush.
    /// </summary>
    public Brush MemberTabForeground => IsMemberTabSelected ? CreateBrush("#F4D78A") : CreateBrush("#6F86B6");
    public Brush FuelTabForeground => IsFuelTabSelected ? CreateBrush("#F4D78A") : CreateBrush("#6F86B6");
    public Brush WechatPayBackground => isWechatPaySelected ? CreateBrush("#D6A94C") : CreateBrush("#243A64");
    public Brush AlipayPayBackground => isWechatPaySelected ? CreateBrush("#243A64") : CreateBrush("#D6A94C");
    public Brush WechatPayForeground => isWechatPaySelected ? CreateBrush("#15223A") : CreateBrush("#C8D6F8");
    public Brush AlipayPayForeground => isWechatPaySelected ? CreateBrush("#C8D6F8") : CreateBrush("#15223A");
    public bool IsWechatPayVisible => isWechatPayVisible;
    public bool IsAlipayPayVisible => true;
    public bool IsDualPayVisible => isWechatPayVisible;
    /// <summary>
    /// With both methods shown, Alipay sits in grid column 2; with WeChat hidden it moves to column
    /// 0.
    /// </summary>
    public int AlipayPayGridColumn => isWechatPayVisible ? 2 : 0;
    /// <summary>
    /// Changing the image also re-raises the two visibility flags derived from it.
    /// </summary>
    public ImageSource? QrCodeImage
    {
        get => qrCodeImage;
        private set
        {
            if (Equals(qrCodeImage, value))
            {
                return;
            }

            qrCodeImage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsQrCodeVisible));
            OnPropertyChanged(nameof(IsQrCodePlaceholderVisible));
        }
    }

    public bool IsQrCodeVisible => QrCodeImage != null;
    public bool IsQrCodePlaceholderVisible => !IsQrCodeVisible;
    public bool IsLoginButtonVisible => false;
    public bool IsQrDescriptionVisible => AuthSessionService.Current?.IsLoggedIn == true && IsQrCodeVisible;
    public string QrCodeHintText
    {
        get => qrCodeHintText;
        private set
        {
            if (qrCodeHintText == value)
            {
                return;
            }

            qrCodeHintText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// State is re-raised before the QR request so the price and tab styling update while
    /// RefreshPaymentQrAsync places a new order for the now-selected item.
    /// </summary>
    private void MemberTabButton_OnClick(object sender, RoutedEventArgs e)
    {
        IsFuelTabSelected = false;
        RefreshState();
        RefreshPaymentQrAsync();
    }

    /// <summary>
    /// Guests and non-members cannot switch to the fuel tab even if the button is clicked.
    /// </summary>
    private void FuelTabButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!IsFuelTabVisible)
        {
            return;
        }

        IsFuelTabSelected = true;
        RefreshState();
        RefreshPaymentQrAsync();
    }

    /// <summary>
    /// The clicked element's Tag carries the PurchaseOption it represents; clicks from elements
    /// without one are ignored.
    /// </summary>
    private void MemberOptionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is PurchaseOption option)
        {
            SelectMemberOption(option);
            RefreshState();
            RefreshPaymentQrAsync();
        }
    }

    private void FuelPackOptionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is PurchaseOption option)
        {
            SelectFuelPackOption(option);
            RefreshState();
            RefreshPaymentQrAsync();
        }
    }

    /// <summary>
    /// Ignored while WeChat Pay is hidden, so the selection cannot point at a method the user
    /// cannot see.
    /// </summary>
    private void WechatPayButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!isWechatPayVisible)
        {
            return;
        }

        isWechatPaySelected = true;
        RefreshPaymentState();
        RefreshPaymentQrAsync();
    }

    private void AlipayButton_OnClick(object sender, RoutedEventArgs e)
    {
        isWechatPaySelected = false;
        RefreshPaymentState();
        RefreshPaymentQrAsync();
    }

    /// <summary>
    /// Opens the agreement with the shell's default handler; a launch failure is logged and
    /// otherwise ignored.
    /// </summary>
    private void MembershipAgreementHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = MembershipAgreementUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Info($"Open membership agreement failed. {ex}");
        }
    }

    /// <summary>
    /// The first close by an eligible logged-in non-member shows the exit coupon prompt instead;
    /// unlocking the coupon and setting hasShownExitCoupon make ShouldShowExitCouponPrompt false
    /// afterwards, so the next close really closes.
    /// </summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ShouldShowExitCouponPrompt())
        {
            hasShownExitCoupon = true;
            MembershipCouponStateService.UnlockLifetimeCoupon();
            isCouponApplied = true;
            // The gates already checked by ShouldShowExitCouponPrompt are the same ones this
            // setter checks, so the stored value becomes true here.
            IsCouponPromptVisible = true;
            RefreshState();
            return;
        }

        Close();
    }

    /// <summary>
    /// Dismissing the exit prompt closes the whole window rather than returning to the plans.
    /// </summary>
    private void CloseCouponPromptButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Accepting the coupon switches to the member tab and selects the first coupon-capable plan,
    /// so the banner conditions hold and the next order carries the coupon id.
    /// </summary>
    private void UseCouponButton_OnClick(object sender, RoutedEventArgs e)
    {
        IsCouponPromptVisible = false;
        MembershipCouponStateService.UnlockLifetimeCoupon();
        isCouponApplied = true;
        IsFuelTabSelected = false;
        var couponOption = MemberOptions.FirstOrDefault(item => item.SupportsCoupon);
        if (couponOption != null)
        {
            SelectMemberOption(couponOption);
        }

        RefreshState();
        RefreshPaymentQrAsync();
    }

    /// <summary>
    /// Awaited so this handler finishes only after the order and QR attempt; RefreshPaymentQrAsync
    /// catches its own order errors.
    /// </summary>
    private async void OpenNowButton_OnClick(object sender, RoutedEventArgs e)
    {
        await RefreshPaymentQrAsync();
    }

    /// <summary>
    /// Logged-in users get a freshly generated QR; guests get the login dialog.
    /// </summary>
    private void LoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (AuthSessionService.Current?.IsLoggedIn == true)
        {
            RefreshPaymentQrAsync();
            return;
        }

        ShowLoginDialog();
    }

    /// <summary>
    /// Clicking the QR area only acts for guests, where it opens the login dialog and marks the
    /// event handled.
    /// </summary>
    private void QrCodeBorder_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (AuthSessionService.Current?.IsLoggedIn == true)
        {
            return;
        }

        ShowLoginDialog();
        e.Handled = true;
    }

    /// <summary>
    /// Keeps exactly one IsSelected flag true in the member list, matched by reference rather than
    /// by equal content; an option not in the list leaves every flag false but still becomes
    /// selectedMemberOption.
    /// </summary>
    private void SelectMemberOption(PurchaseOption option)
    {
        selectedMemberOption = option;
        foreach (var item in MemberOptions)
        {
            item.IsSelected = ReferenceEquals(item, option);
        }
    }

    private void SelectFuelPackOption(PurchaseOption option)
    {
        selectedFuelPack = option;
        foreach (var item in FuelPackOptions)
        {
            item.IsSelected = ReferenceEquals(item, option);
        }
    }

    /// <summary>
    /// Example: a 268 plan with a 100 coupon and the banner visible gives 168; a coupon larger than
    /// the price clamps to 0. Fuel packs never get the discount because the banner requires the
    /// member tab.
    /// </summary>
    private int GetCurrentPayAmount()
    {
        var originalAmount = IsFuelTabSelected
            ? selectedFuelPack?.Price ?? 0
            : selectedMemberOption?.Price ?? 0;

        return IsCouponBannerVisible
            ? Math.Max(0, originalAmount - couponDiscountAmount)
            : originalAmount;
    }

    /// <summary>
    /// Prices the popup on the selected plan when it takes coupons, else on the first
    /// coupon-capable plan; with none, both the original and the discounted amount become 0.
    /// </summary>
    private int GetCouponPopupOriginalPrice()
    {
        var couponOption = selectedMemberOption?.SupportsCoupon == true
            ? selectedMemberOption
            : MemberOptions.FirstOrDefault(item => item.SupportsCoupon);
        return couponOption?.Price ?? 0;
    }

    private int GetCouponPopupPayAmount()
    {
        return Math.Max(0, GetCouponPopupOriginalPrice() - couponDiscountAmount);
    }

    /// <summary>
    /// These properties are computed from private fields that raise no notifications, so any change
    /// to tab, plan, coupon or member state must end with this call for bindings to update.
    /// </summary>
    private void RefreshState()
    {
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsMemberLoggedIn));
        OnPropertyChanged(nameof(IsFuelTabVisible));
        OnPropertyChanged(nameof(IsCouponPromptVisible));
        OnPropertyChanged(nameof(CouponAmountValue));
        OnPropertyChanged(nameof(CouponAmountText));
        OnPropertyChanged(nameof(CouponPopupPayAmountValue));
        OnPropertyChanged(nameof(CouponPopupOriginalPriceText));
        OnPropertyChanged(nameof(CouponCountdownHourText));
        OnPropertyChanged(nameof(CouponCountdownMinuteText));
        OnPropertyChanged(nameof(CouponCountdownSecondText));
        OnPropertyChanged(nameof(CouponCountdownMillisecondText));
        OnPropertyChanged(nameof(IsCouponBannerVisible));
        OnPropertyChanged(nameof(CurrentPayAmountText));
        OnPropertyChanged(nameof(CurrentDiscountText));
        OnPropertyChanged(nameof(SubmitButtonText));
        OnPropertyChanged(nameof(MemberTabForeground));
        OnPropertyChanged(nameof(FuelTabForeground));
    }

    /// <summary>
    /// Same role as RefreshState, for the payment-method buttons.
    /// </summary>
    private void RefreshPaymentState()
    {
        OnPropertyChanged(nameof(IsWechatPayVisible));
        OnPropertyChanged(nameof(IsAlipayPayVisible));
        OnPropertyChanged(nameof(IsDualPayVisible));
        OnPropertyChanged(nameof(AlipayPayGridColumn));
        OnPropertyChanged(nameof(WechatPayBackground));
        OnPropertyChanged(nameof(AlipayPayBackground));
        OnPropertyChanged(nameof(WechatPayForeground));
        OnPropertyChanged(nameof(AlipayPayForeground));
    }

    /// <summary>
    /// Parses "#RRGGBB" text through BrushConverter; callers create a fresh brush on every property
    /// read.
    /// </summary>
    private static Brush CreateBrush(string hex)
    {
        return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// A coupon counts as usable only with a positive amount and a non-blank id; the fallback
    /// values satisfy both.
    /// </summary>
    private bool HasAvailableLifetimeCoupon => couponDiscountAmount > 0 && !string.IsNullOrWhiteSpace(couponId);

    /// <summary>
    /// Read fresh from MembershipCouponStateService on each access, so an unlock made by the close
    /// or use-coupon handlers takes effect immediately.
    /// </summary>
    private bool HasLifetimeCouponUnlocked => MembershipCouponStateService.HasLifetimeCouponUnlocked();

    /// <summary>
    /// A recorded unlock makes the banner show as applied on entry for a non-member.
    /// </summary>
    private bool ShouldShowLifetimeCouponBannerOnEntry()
    {
        return !isMemberUser && HasLifetimeCouponUnlocked;
    }

    /// <summary>
    /// Offered at most once per window and only while the coupon has never been unlocked.
    /// </summary>
    private bool ShouldShowExitCouponPrompt()
    {
        return isCouponUiReady &&
               IsLoggedIn &&
               !isMemberUser &&
               HasAvailableLifetimeCoupon &&
               !hasShownExitCoupon &&
               !HasLifetimeCouponUnlocked;
    }

    /// <summary>
    /// Stops both timers and detaches every handler that ties this window to its timers and to the
    /// static session event.
    /// </summary>
    private void MembershipPurchaseWindow_Closed(object? sender, EventArgs e)
    {
        couponCountdownTimer.Stop();
        couponCountdownTimer.Tick -= CouponCountdownTimer_Tick;
        Closed -= MembershipPurchaseWindow_Closed;
        AuthSessionService.SessionChanged -= AuthSessionService_OnSessionChanged;
        membershipPollingTimer.Stop();
        membershipPollingTimer.Tick -= MembershipPollingTimer_OnTick;
    }

    /// <summary>
    /// async void lets the window show at once while remote data loads; LoadRemoteDataAsync logs
    /// its own failures.
    /// </summary>
    private async void MembershipPurchaseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadRemoteDataAsync();
    }

    /// <summary>
    /// Order matters: member state first so the coupon gates know who the user is, gray control
    /// next so the pay method is settled, then products and coupon, and
    /// SetCouponUiReadyForCurrentState last, once the coupon id and amount are final.
    /// </summary>
    private async Task LoadRemoteDataAsync()
    {
        await RefreshMemberStateAsync();
        ApplyGrayControlState();

        try
        {
            var products = await LegacyLoginApiClient.GetProductInfoAsync();
            // An empty product list keeps the placeholder plans.
            if (products.Count > 0)
            {
                ApplyProductOptions(products);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info($"MembershipPurchaseWindow load products failed. {ex}");
        }

        try
        {
            var coupon = await LegacyLoginApiClient.GetCouponInfoAsync();
            if (coupon != null)
            {
                couponId = coupon.Id;
                // A price of "100.00" parses to 100; non-numeric text parses to 0, which makes the
                // coupon unusable through HasAvailableLifetimeCoupon.
                couponDiscountAmount = ParseInt(coupon.Price);
                isCouponApplied = ShouldShowLifetimeCouponBannerOnEntry();
                // Restarts the countdown under the remote coupon id, taking the end time
                // MembershipCouponStateService holds for that id.
                StartCouponCountdown();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info($"MembershipPurchaseWindow load coupon failed. {ex}");
        }

        // Runs even when the coupon request failed, so a previously unlocked coupon stays usable
        // with the fallback id and amount.
        EnsureUnlockedCouponFallback();

        SetCouponUiReadyForCurrentState();
        RefreshState();
    }

    /// <summary>
    /// WeChat Pay is hidden only when the flag is exactly "0"; a missing config or flag keeps it
    /// shown. The selection is then forced to match: Alipay when WeChat is hidden, WeChat
    /// otherwise.
    /// </summary>
    private void ApplyGrayControlState()
    {
        var config = GrayControlService.Current;
        var showWechatPay = config?.Data?.IsShowWechatPay != "0";
        isWechatPayVisible = showWechatPay;
        if (!isWechatPayVisible)
        {
            isWechatPaySelected = false;
        }
        else if (!isWechatPaySelected)
        {
            isWechatPaySelected = true;
        }

        AppLogger.Info($"MembershipPurchaseWindow gray control payment state. isShowWechatPay={config?.Data?.IsShowWechatPay ?? string.Empty}, wechatVisible={isWechatPayVisible}, selectedWechat={isWechatPaySelected}");
        RefreshPaymentState();
    }

    /// <summary>
    /// Guests are resolved at once as non-members with the coupon UI hidden and the member tab
    /// selected; for logged-in users membership comes from the rights response.
    /// </summary>
    private async Task RefreshMemberStateAsync()
    {
        if (AuthSessionService.Current?.IsLoggedIn != true)
        {
            hasResolvedMemberState = true;
            isMemberUser = false;
            IsFuelTabSelected = false;
            HideCouponUi();
            RefreshState();
            return;
        }

        hasResolvedMemberState = false;

        try
        {
            var rights = await LegacyLoginApiClient.GetUserRightsAsync();
            // ReadJsonElementText lets a JSON string "1" and a JSON number 1 both match, while 1.0
            // or true do not.
            isMemberUser = ReadJsonElementText(rights.VipStatusValue) == "1";
            hasResolvedMemberState = true;
        }
        catch (Exception ex)
        {
            // On failure hasResolvedMemberState stays false and isMemberUser keeps its previous
            // value; the coupon UI is hidden and the tab stays as it was.
            AppLogger.Info($"MembershipPurchaseWindow refresh member state failed. {ex}");
            HideCouponUi();
            RefreshState();
            return;
        }

        // The requested fuel tab is granted only now that IsFuelTabVisible reflects the fetched
        // membership.
        IsFuelTabSelected = requestedStartOnFuelTab && IsFuelTabVisible;
        if (isMemberUser)
        {
            HideCouponUi();
        }
        else
        {
            // Non-members get the applied-coupon banner again if the coupon was unlocked before.
            isCouponApplied = ShouldShowLifetimeCouponBannerOnEntry();
        }
        RefreshState();
    }

    /// <summary>
    /// Acts only while the session needs account binding and no prompt has been shown;
    /// isPollingMembership stops a tick from starting a second request while the previous await is
    /// pending.
    /// </summary>
    private async void MembershipPollingTimer_OnTick(object? sender, EventArgs e)
    {
        if (isPollingMembership || hasPromptedGuestBinding || AuthSessionService.Current?.NeedsAccountBinding != true)
        {
            return;
        }

        try
        {
            isPollingMembership = true;
            var rights = await LegacyLoginApiClient.GetUserRightsAsync();
            // Membership here is decided by MembershipStatusService.IsMember, not by the
            // VipStatusValue check used in RefreshMemberStateAsync.
            if (!MembershipStatusService.IsMember(rights))
            {
                return;
            }

            // Set before the modal dialog opens so later ticks return early and the binding prompt
            // appears only once.
            hasPromptedGuestBinding = true;
            membershipPollingTimer.Stop();
            isMemberUser = true;
            RefreshState();
            ShowLoginDialog();
        }
        catch (Exception ex)
        {
            AppLogger.Info($"MembershipPurchaseWindow poll membership failed. {ex}");
        }
        finally
        {
            // Cleared on every path, including the early return while the user is not yet a
            // member.
            isPollingMembership = false;
        }
    }

    /// <summary>
    /// Writes fields directly without notifications; callers follow with RefreshState.
    /// </summary>
    private void HideCouponUi()
    {
        isCouponUiReady = false;
        isCouponPromptVisible = false;
        isCouponApplied = false;
    }

    /// <summary>
    /// Coupon UI becomes ready only for a resolved, logged-in non-member with a usable coupon;
    /// otherwise the prompt and applied flags are cleared too, so no stale banner survives.
    /// </summary>
    private void SetCouponUiReadyForCurrentState()
    {
        isCouponUiReady = hasResolvedMemberState && IsLoggedIn && !isMemberUser && HasAvailableLifetimeCoupon;
        if (!isCouponUiReady)
        {
            isCouponPromptVisible = false;
            isCouponApplied = false;
            return;
        }

        isCouponApplied = ShouldShowLifetimeCouponBannerOnEntry();
    }

    /// <summary>
    /// The end time comes from MembershipCouponStateService per coupon id rather than being
    /// computed here; the timer starts only once even though this runs for the fallback coupon and
    /// again for the remote one.
    /// </summary>
    private void StartCouponCountdown()
    {
        couponCountdownEndTime = MembershipCouponStateService.GetOrCreateCouponCountdownEndTime(couponId, couponCountdownDuration);
        if (!couponCountdownTimer.IsEnabled)
        {
            couponCountdownTimer.Start();
        }

        RefreshCountdownState();
    }

    private void CouponCountdownTimer_Tick(object? sender, EventArgs e)
    {
        RefreshCountdownState();
    }

    /// <summary>
    /// Once the deadline has passed, a fresh 24 hour window is requested for the same id, so the
    /// displayed countdown loops instead of resting at zero.
    /// </summary>
    private void RefreshCountdownState()
    {
        if (GetCouponCountdownRemaining() == TimeSpan.Zero && !string.IsNullOrWhiteSpace(couponId))
        {
            couponCountdownEndTime = MembershipCouponStateService.RestartCouponCountdown(couponId, couponCountdownDuration);
        }

        OnPropertyChanged(nameof(CouponCountdownHourText));
        OnPropertyChanged(nameof(CouponCountdownMinuteText));
        OnPropertyChanged(nameof(CouponCountdownSecondText));
        OnPropertyChanged(nameof(CouponCountdownMillisecondText));
    }

    /// <summary>
    /// Before any end time is set the full duration is reported, so the display reads 24:00:00.000;
    /// afterwards negative spans clamp to zero, which RefreshCountdownState treats as its restart
    /// signal.
    /// </summary>
    private TimeSpan GetCouponCountdownRemaining()
    {
        if (couponCountdownEndTime == default)
        {
            return couponCountdownDuration;
        }

        var remaining = couponCountdownEndTime - DateTimeOffset.Now;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Placeholder plans carry no ProductId, so RefreshPaymentQrAsync shows the choose-a-plan hint
    /// until remote products replace them; only the first member plan is recommended and
    /// coupon-capable.
    /// </summary>
    private void LoadFallbackOptions()
    {
        couponId = FallbackCouponId;
        couponDiscountAmount = FallbackCouponDiscountAmount;
        StartCouponCountdown();
        ApplyOptions(
        [
            new PurchaseOption("终身会员", 268, "一次购买终身享用", "￥ 398", string.Empty, true, true),
            new PurchaseOption("年度会员", 118, "每月赠送会员 1500 积分", "低至 0.3 元/天", string.Empty),
            new PurchaseOption("月度会员", 58, "每月赠送会员 1500 积分", "低至 1.9 元/天", string.Empty)
        ],
        [
            new PurchaseOption("1500 积分", 68, "适合轻度创作补能", "长期有效"),
            new PurchaseOption("3500 积分", 128, "赠送 200 积分，性价比更高", "热门选择"),
            new PurchaseOption("8000 积分", 268, "赠送 800 积分，适合高频生成", "重度用户")
        ]);
    }

    /// <summary>
    /// Applies only when no usable coupon arrived but one was unlocked before.
    /// </summary>
    private void EnsureUnlockedCouponFallback()
    {
        if (HasAvailableLifetimeCoupon || !HasLifetimeCouponUnlocked)
        {
            return;
        }

        couponId = FallbackCouponId;
        couponDiscountAmount = FallbackCouponDiscountAmount;
        isCouponApplied = ShouldShowLifetimeCouponBannerOnEntry();
        StartCouponCountdown();
        AppLogger.Info("MembershipPurchaseWindow using unlocked coupon fallback.");
    }

    /// <summary>
    /// Type "101" rows become plans, longest Duration first, and only the first is recommended and
    /// coupon-capable; e.g. durations 30, 365 and 9999 put the 9999 plan first. Type "103" rows
    /// become fuel packs, cheapest first, equal prices ordered by Sort descending.
    /// </summary>
    private void ApplyProductOptions(IEnumerable<LegacyLoginApiClient.ProductInfoItem> products)
    {
        var memberOptions = products
            .Where(item => item.ProductType == "101")
            .OrderByDescending(item => ParseInt(item.Duration))
            .Select((item, index) => CreateMemberOption(item, index == 0))
            .ToList();
        var fuelOptions = products
            .Where(item => item.ProductType == "103")
            .OrderBy(item => ParseInt(item.RealPrice))
            .ThenByDescending(item => ParseInt(item.Sort))
            .Select(CreateFuelOption)
            .ToList();

        // Both lists must be non-empty; otherwise the current options, placeholders included, are
        // kept whole.
        if (memberOptions.Count == 0 || fuelOptions.Count == 0)
        {
            return;
        }

        ApplyOptions(memberOptions, fuelOptions);
    }

    /// <summary>
    /// Refills both collections in place, so bound controls keep the same instances, and resets
    /// each selection to the first item without carrying over an earlier choice.
    /// </summary>
    private void ApplyOptions(IReadOnlyList<PurchaseOption> memberOptions, IReadOnlyList<PurchaseOption> fuelOptions)
    {
        MemberOptions.Clear();
        foreach (var item in memberOptions)
        {
            MemberOptions.Add(item);
        }

        FuelPackOptions.Clear();
        foreach (var item in fuelOptions)
        {
            FuelPackOptions.Add(item);
        }

        if (MemberOptions.Count > 0)
        {
            SelectMemberOption(MemberOptions[0]);
        }

        if (FuelPackOptions.Count > 0)
        {
            SelectFuelPackOption(FuelPackOptions[0]);
        }
    }

    /// <summary>
    /// Returns early with a hint for an option without ProductId and with the login-prompt image
    /// for guests; otherwise it places a new order on every call and reads the cache only when the
    /// order fails.
    /// </summary>
    private async Task RefreshPaymentQrAsync()
    {
        var option = IsFuelTabSelected ? selectedFuelPack : selectedMemberOption;
        if (option == null || string.IsNullOrWhiteSpace(option.ProductId))
        {
            QrCodeImage = null;
            QrCodeHintText = "请选择套餐后生成二维码";
            return;
        }

        if (AuthSessionService.Current?.IsLoggedIn != true)
        {
            QrCodeImage = GetLoginPromptQrImage();
            QrCodeHintText = "未登录时可先查看会员套餐，点击按钮登录后生成支付二维码";
            OnPropertyChanged(nameof(IsLoginButtonVisible));
            OnPropertyChanged(nameof(IsQrDescriptionVisible));
            return;
        }

        var selectedCouponId = GetCurrentCouponId(option);
        // Example: WeChat, product "P1" with coupon "C1" applied gives "wx:P1:C1"; without the
        // coupon the key ends in a colon, so discounted and full-price QRs are cached apart.
        var cacheKey = $"{(isWechatPaySelected ? "wx" : "ali")}:{option.ProductId}:{selectedCouponId}";
        // A request for a different key is allowed while one is pending; the version check then
        // discards the older response.
        if (isRefreshingPaymentQr && string.Equals(refreshingPaymentQrKey, cacheKey, StringComparison.Ordinal))
        {
            return;
        }

        var requestVersion = ++qrCodeRequestVersion;
        isRefreshingPaymentQr = true;
        refreshingPaymentQrKey = cacheKey;
        // The old image is cleared so a QR for the previous selection cannot be scanned while the
        // new order is pending.
        QrCodeImage = null;
        QrCodeHintText = isWechatPaySelected ? "正在生成微信支付二维码" : "正在生成支付宝支付二维码";

        try
        {
            var order = isWechatPaySelected
                ? await LegacyLoginApiClient.CreateWxUnifiedOrderAsync(option.ProductId, selectedCouponId)
                : await LegacyLoginApiClient.CreateAliUnifiedOrderAsync(option.ProductId, selectedCouponId);
            // A newer request began meanwhile; this response is dropped and the newer one owns the
            // image.
            if (requestVersion != qrCodeRequestVersion)
            {
                return;
            }

            var qrText = order.PayData.EffectiveQrText;
            if (string.IsNullOrWhiteSpace(qrText))
            {
                QrCodeImage = null;
                QrCodeHintText = "获取支付二维码失败";
                return;
            }

            // Only QR texts from successful orders are cached.
            qrCodeCache[cacheKey] = qrText;
            QrCodeImage = QrCodeImageService.Create(qrText);
            QrCodeHintText = isWechatPaySelected ? "使用微信扫一扫支付" : "使用支付宝扫一扫支付";
        }
        catch (Exception ex)
        {
            if (requestVersion != qrCodeRequestVersion)
            {
                return;
            }

            // A duplicate or already-paid order error reuses the cached QR for the same key if
            // there is one, otherwise clears the image and asks the user to choose again or retry
            // later.
            if (IsDuplicatePaidOrderMessage(ex.Message))
            {
                if (qrCodeCache.TryGetValue(cacheKey, out var cachedPaidQr) && !string.IsNullOrWhiteSpace(cachedPaidQr))
                {
                    QrCodeImage = QrCodeImageService.Create(cachedPaidQr);
                    QrCodeHintText = isWechatPaySelected ? "请使用当前二维码完成微信支付" : "请使用当前二维码完成支付宝支付";
                }
                else
                {
                    QrCodeImage = null;
                    QrCodeHintText = "支付状态已更新，请重新选择套餐或稍后再试";
                }

                AppLogger.Info($"MembershipPurchaseWindow refresh payment qr skipped duplicate paid order. {ex}");
                return;
            }

            // For other failures a cached QR for the same key is shown again; only with no entry
            // does the error hint appear and get logged.
            if (qrCodeCache.TryGetValue(cacheKey, out var cachedQr) && !string.IsNullOrWhiteSpace(cachedQr))
            {
                QrCodeImage = QrCodeImageService.Create(cachedQr);
                QrCodeHintText = isWechatPaySelected ? "使用微信扫一扫完成支付" : "使用支付宝扫一扫完成支付";
                return;
            }

            QrCodeImage = null;
            QrCodeHintText = "支付二维码生成失败，请稍后重试";
            AppLogger.Info($"MembershipPurchaseWindow refresh payment qr failed. {ex}");
        }
        finally
        {
            // Only the latest request clears the in-flight marker, so an older request finishing
            // late does not unblock a newer pending key.
            if (requestVersion == qrCodeRequestVersion)
            {
                isRefreshingPaymentQr = false;
                refreshingPaymentQrKey = string.Empty;
            }

            OnPropertyChanged(nameof(IsLoginButtonVisible));
            OnPropertyChanged(nameof(IsQrDescriptionVisible));
        }
    }

    /// <summary>
    /// SessionChanged may be raised off the UI thread; Invoke runs the refresh on the dispatcher,
    /// and the returned task is discarded, so this handler does not wait for it to complete.
    /// </summary>
    private void AuthSessionService_OnSessionChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() => _ = RefreshMemberStateAndPaymentAsync());
    }

    /// <summary>
    /// Coupon readiness is recomputed after membership so a logout or a new member status turns the
    /// coupon UI off, and then the QR is regenerated for the new session.
    /// </summary>
    private async Task RefreshMemberStateAndPaymentAsync()
    {
        if (!IsLoggedIn)
        {
            IsCouponPromptVisible = false;
        }

        await RefreshMemberStateAsync();
        SetCouponUiReadyForCurrentState();
        RefreshState();
        OnPropertyChanged(nameof(IsLoginButtonVisible));
        OnPropertyChanged(nameof(IsQrDescriptionVisible));
        await RefreshPaymentQrAsync();
    }

    /// <summary>
    /// Turns a JSON value into text: strings as they are, numbers by raw text (1 gives "1", 1.0
    /// gives "1.0"), booleans as "True" or "False", anything else empty.
    /// </summary>
    private static string ReadJsonElementText(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Recognizes the server's duplicate-order errors by ordinal substring match on the exception
    /// message; null or blank messages never match.
    /// </summary>
    private static bool IsDuplicatePaidOrderMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("已支付订单不允许重复下单", StringComparison.Ordinal)
            || message.Contains("订单已支付", StringComparison.Ordinal)
            || message.Contains("重复下单", StringComparison.Ordinal);
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, and Freeze lets the shared image be used across
    /// threads. A failed load leaves the cache null, so the caller gets null and the next guest
    /// refresh tries again.
    /// </summary>
    private static ImageSource? GetLoginPromptQrImage()
    {
        if (cachedLoginPromptQrImage != null)
        {
            return cachedLoginPromptQrImage;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(LegacyLoginPromptQrImagePath, UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            cachedLoginPromptQrImage = image;
        }
        catch (Exception ex)
        {
            AppLogger.Info($"MembershipPurchaseWindow load login prompt qr failed. {ex}");
        }

        return cachedLoginPromptQrImage;
    }

    /// <summary>
    /// Modal and owned by this window, so the call blocks until the dialog closes.
    /// </summary>
    private void ShowLoginDialog()
    {
        var dialog = new LoginOverlayDialogWindow(false)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// The coupon id is sent only for a coupon-capable plan while the banner shows; otherwise the
    /// order gets an empty id.
    /// </summary>
    private string GetCurrentCouponId(PurchaseOption option)
    {
        return option.SupportsCoupon && IsCouponBannerVisible ? couponId : string.Empty;
    }

    /// <summary>
    /// The price is OriginalPrice when positive, else RealPrice. Arguments bind by position, so
    /// pointLine lands in Description and footerLine in SecondaryLine, which is struck through for
    /// the lifetime plan.
    /// </summary>
    private static PurchaseOption CreateMemberOption(LegacyLoginApiClient.ProductInfoItem item, bool supportsCoupon)
    {
        var title = NormalizeMemberTitle(item);
        var originalPrice = ParseInt(item.OriginalPrice);
        // Example: OriginalPrice "118" and Duration "365" give 0.323..., formatted "0.3", hence
        // "低至0.3元/天".
        var averagePrice = ParseAveragePrice(item.OriginalPrice, item.Duration);
        var footerLine = title == "终身会员"
            ? "￥398"
            : !string.IsNullOrWhiteSpace(averagePrice)
                ? "低至" + averagePrice + "元/天"
                : string.Empty;
        var pointLine = title == "月会员" ? "1500积分" : "1500积分/月";
        return new PurchaseOption(
            title,
            originalPrice > 0 ? originalPrice : ParseInt(item.RealPrice),
            pointLine,
            footerLine,
            string.Empty,
            supportsCoupon,
            supportsCoupon)
        {
            ProductId = item.ProductId,
            SecondaryLineHasStrikethrough = title == "终身会员"
        };
    }

    /// <summary>
    /// Falls back from Title to ProductName and from Note to ProductName, flattening the
    /// description onto one line; the secondary line prefers the sales count, then the quantity.
    /// </summary>
    private static PurchaseOption CreateFuelOption(LegacyLoginApiClient.ProductInfoItem item)
    {
        var title = string.IsNullOrWhiteSpace(item.Title) ? item.ProductName : item.Title;
        var description = NormalizeSingleLineText(!string.IsNullOrWhiteSpace(item.Note) ? item.Note : item.ProductName);
        var secondaryLine = !string.IsNullOrWhiteSpace(item.SellQuantity)
            ? "销量 " + item.SellQuantity
            : !string.IsNullOrWhiteSpace(item.Quantity)
                ? item.Quantity + " 积分"
                : string.Empty;
        return new PurchaseOption(
            title,
            ParseInt(item.RealPrice),
            description,
            secondaryLine,
            string.Empty)
        {
            ProductId = item.ProductId,
            BadgeImagePath = ResolveFuelBadgeImagePath(title, item.ProductName, item.Quantity, item.Note, item.SellQuantity)
        };
    }

    /// <summary>
    /// Joins the non-blank inputs and removes spaces before matching, so "22 000" still matches;
    /// "22000" is checked before "3200", and no match means no badge.
    /// </summary>
    private static string ResolveFuelBadgeImagePath(params string[] values)
    {
        var combined = string.Concat(values.Where(value => !string.IsNullOrWhiteSpace(value))).Replace(" ", string.Empty);
        if (combined.Contains("22000", StringComparison.OrdinalIgnoreCase))
        {
            return "pack://application:,,,/Assets/Images/membership/fuel-badge-22000.png";
        }

        if (combined.Contains("3200", StringComparison.OrdinalIgnoreCase))
        {
            return "pack://application:,,,/Assets/Images/membership/fuel-badge-3200.png";
        }

        return string.Empty;
    }

    /// <summary>
    /// Parses leniently in invariant culture, so "1,500" gives 1500, and rounds halves away from
    /// zero, so "12.5" gives 13; blank or unparsable text gives 0.
    /// </summary>
    private static int ParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
        {
            return 0;
        }

        return (int)Math.Round(number, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Matching ignores case through the lowered text and checks lifetime, then year, then month;
    /// e.g. "Yearly Pass" maps to the year title, and anything unmatched is treated as a monthly
    /// plan.
    /// </summary>
    private static string NormalizeMemberTitle(LegacyLoginApiClient.ProductInfoItem item)
    {
        var combined = (item.Title + " " + item.ProductName).ToLowerInvariant();
        if (combined.Contains("life") || combined.Contains("终身"))
        {
            return "终身会员";
        }

        if (combined.Contains("year") || combined.Contains("年"))
        {
            return "年会员";
        }

        if (combined.Contains("month") || combined.Contains("月"))
        {
            return "月会员";
        }

        return "月会员";
    }

    /// <summary>
    /// Returns empty when either value fails to parse or the duration is zero or negative, so no
    /// division by zero occurs. Example: 58 over 30 gives "1.9".
    /// </summary>
    private static string ParseAveragePrice(string? priceValue, string? durationValue)
    {
        if (!decimal.TryParse(priceValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
        {
            return string.Empty;
        }

        if (!decimal.TryParse(durationValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var duration) || duration <= 0)
        {
            return string.Empty;
        }

        return (price / duration).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each CR, LF and tab becomes a space, so "a\r\nb" becomes "a  b" with two spaces; only the
    /// ends are trimmed.
    /// </summary>
    private static string NormalizeSingleLineText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\t", " ")
            .Trim();
    }

    /// <summary>
    /// One selectable plan or fuel-pack card; IsSelected is the only property routed through
    /// SetProperty, while the rest are plain auto-properties filled at creation.
    /// </summary>
    public sealed class PurchaseOption : ViewModelBase
    {
        private bool isSelected;

        public PurchaseOption(string title, int price, string description, string secondaryLine, string footerLine = "", bool isRecommended = false, bool supportsCoupon = false)
        {
            Title = title;
            Price = price;
            Description = description;
            SecondaryLine = secondaryLine;
            FooterLine = footerLine;
            IsRecommended = isRecommended;
            SupportsCoupon = supportsCoupon;
        }

        public string Title { get; set; }
        public int Price { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public string Description { get; set; }
        public string SecondaryLine { get; set; }
        public bool SecondaryLineHasStrikethrough { get; set; }
        public string BadgeImagePath { get; set; } = string.Empty;
        public string FooterLine { get; set; }
        public bool IsRecommended { get; set; }
        public bool SupportsCoupon { get; set; }
        /// <summary>
        /// A card shows a badge only with a non-blank image path and a footer only with non-blank
        /// footer text; CreateMemberOption and CreateFuelOption both pass an empty footer.
        /// </summary>
        public bool HasBadge => !string.IsNullOrWhiteSpace(BadgeImagePath);
        public bool HasFooterLine => !string.IsNullOrWhiteSpace(FooterLine);

        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }
    }
}
