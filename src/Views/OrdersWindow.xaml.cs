/*
 * Lists the user's orders as cards and routes clicks on them. The window is its own data context.
 * On Loaded it awaits LoadOrdersAsync. The IsLoading and StatusMessage setters notify both
 * themselves and the visibility properties derived from them. CreateOrderViewItem turns each API
 * status item into a ready-to-bind OrderViewItem with texts, brushes and flags. A card click opens
 * a membership purchase window for fuel or VIP orders, and the question button opens a complaint
 * dialog. Both go through ShowOverlayDialog, which lays the modal dialog exactly over the owner's
 * content.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CyteVel.Controls;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.Views;

public partial class OrdersWindow : Window, INotifyPropertyChanged
{
    private bool isLoading;
    private string statusMessage = string.Empty;

    public OrdersWindow()
    {
        InitializeComponent();
        DataContext = this;
        Orders = new ObservableCollection<OrderViewItem>();
        Loaded += OrdersWindow_OnLoaded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<OrderViewItem> Orders { get; }

    public bool IsLoading
    {
        get => isLoading;
        private set
        {
            // Skipping equal values avoids redundant change notices to bindings.
            if (isLoading == value)
            {
                return;
            }

            isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
            // IsEmptyStateVisible depends on IsLoading, so it is re-raised here; it stays false
            // while loading.
            OnPropertyChanged(nameof(IsEmptyStateVisible));
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (statusMessage == value)
            {
                return;
            }

            statusMessage = value;
            OnPropertyChanged(nameof(StatusMessage));
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// For example, loading finished with zero orders gives true, and the empty-state view appears.
    /// </summary>
    public bool IsEmptyStateVisible => !IsLoading && Orders.Count == 0;

    /// <summary>
    /// As an event handler this must be async void; the window stays responsive while orders load.
    /// </summary>
    private async void OrdersWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadOrdersAsync();
    }

    /// <summary>
    /// Replaces the list with the user's orders from the server; a failure leaves the list empty
    /// and shows the reason.
    /// </summary>
    private async Task LoadOrdersAsync()
    {
        IsLoading = true;
        StatusMessage = string.Empty;
        Orders.Clear();
        try
        {
            foreach (var item in await LegacyLoginApiClient.GetOrderStatusListAsync())
            {
                Orders.Add(CreateOrderViewItem(item));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("OrdersWindow.LoadOrdersAsync failed.", ex);
            StatusMessage = "订单加载失败：" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OrderCardBorder_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Each card's Border takes its DataContext from the templated OrderViewItem.
        if (sender is not Border border || border.DataContext is not OrderViewItem item)
        {
            return;
        }

        OpenOrderTarget(item);
    }

    private void QuestionButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Marking Click handled keeps it from bubbling further up the element tree.
        e.Handled = true;
        var dialog = new ComplaintReportWindow
        {
            Owner = this
        };

        ShowOverlayDialog(dialog, this);
    }

    private void OpenOrderTarget(OrderViewItem item)
    {
        Window? targetWindow = null;
        // Fuel is checked first. Items built by CreateOrderViewItem have exactly one of the two
        // flags set, so for them a window is always chosen. The second constructor argument is the
        // only difference between the fuel and VIP cases.
        if (item.IsFuelOrder)
        {
            targetWindow = new MembershipPurchaseWindow(false, true);
        }
        else if (item.IsVipOrder)
        {
            targetWindow = new MembershipPurchaseWindow(false, false);
        }

        if (targetWindow == null)
        {
            return;
        }

        targetWindow.Owner = this;
        ShowOverlayDialog(targetWindow, this);
    }

    private static OrderViewItem CreateOrderViewItem(LegacyLoginApiClient.OrderStatusItem item)
    {
        var displayName = GetOrderDisplayName(item.ProductName);
        // Case-insensitive substring match, so "Oil_Pack" counts as fuel and every other product
        // is treated as VIP.
        var isFuelOrder = item.ProductName.Contains("oil", StringComparison.OrdinalIgnoreCase);
        // Status "1" and "2" get fixed labels; any other code, e.g. "5", shows the prefix plus the
        // raw code.
        var statusText = item.Status switch
        {
            "1" => "待支付",
            "2" => "已支付",
            _ => "订单状态 " + item.Status
        };

        // Anything other than "1", unknown codes included, gets the paid styling and amount label.
        // The question button is shown only for exactly "2".
        var isPaid = item.Status != "1";

        // Blank time or order number shows "--". A blank fee shows "￥0", and a fee of "30" becomes
        // "￥30".
        return new OrderViewItem
        {
            DisplayName = displayName,
            TimeText = string.IsNullOrWhiteSpace(item.Time) ? "--" : item.Time,
            FeeText = string.IsNullOrWhiteSpace(item.Fee) ? "￥0" : "￥" + item.Fee,
            AmountLabelText = isPaid ? "已支付金额" : "待支付金额",
            OrderNumberText = "订单号：" + (string.IsNullOrWhiteSpace(item.OutTradeNo) ? "--" : item.OutTradeNo),
            StatusText = statusText,
            StatusForeground = isPaid
                ? CreateBrush("#DDEBFF")
                : CreateBrush("#FFE7B8"),
            StatusBackground = isPaid
                ? CreateBrush("#294D7E")
                : CreateBrush("#5D4322"),
            IsQuestionVisible = item.Status == "2",
            IsVipOrder = !isFuelOrder,
            IsFuelOrder = isFuelOrder
        };
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, "x.aitw.year.oil" is named the
    /// 12-month VIP even though CreateOrderViewItem still flags it as fuel. Null or blank names get
    /// the generic fallback; any other unmatched name is shown as-is.
    /// </summary>
    private static string GetOrderDisplayName(string? productName)
    {
        var value = productName ?? string.Empty;
        if (value.Contains("aitw.month", StringComparison.OrdinalIgnoreCase))
        {
            return "1个月VIP";
        }

        if (value.Contains("aitw.year", StringComparison.OrdinalIgnoreCase))
        {
            return "12个月VIP";
        }

        if (value.Contains("aitw.life", StringComparison.OrdinalIgnoreCase))
        {
            return "终身会员";
        }

        if (value.Contains("oil", StringComparison.OrdinalIgnoreCase))
        {
            return "加油包";
        }

        return string.IsNullOrWhiteSpace(value) ? "订单商品" : value;
    }

    private static Brush CreateBrush(string hex)
    {
        // BrushConverter parses the "#RRGGBB" string into a brush. The null-forgiving operator
        // asserts the conversion returned a value.
        return (Brush)new BrushConverter().ConvertFromString(hex)!;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public sealed class OrderViewItem
    {
        public bool IsQuestionVisible { get; init; }

        public bool IsVipOrder { get; init; }

        public bool IsFuelOrder { get; init; }

        public string DisplayName { get; init; } = string.Empty;

        public string TimeText { get; init; } = string.Empty;

        public string FeeText { get; init; } = string.Empty;

        public string AmountLabelText { get; init; } = string.Empty;

        public string OrderNumberText { get; init; } = string.Empty;

        public string StatusText { get; init; } = string.Empty;

        public Brush StatusForeground { get; init; } = Brushes.White;

        public Brush StatusBackground { get; init; } = Brushes.Transparent;
    }

    private static void ShowOverlayDialog(Window dialog, Window owner)
    {
        if (owner != null)
        {
            var ownerContent = owner.Content as FrameworkElement;
            // Manual placement is required for the Left and Top values set below to take effect.
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            if (ownerContent != null)
            {
                // CompositionTarget is null when the content isn't connected to a presentation
                // source. The code then falls back to the owner window's own bounds.
                var dpi = PresentationSource.FromVisual(ownerContent)?.CompositionTarget;
                if (dpi != null)
                {
                    // PointToScreen returns device pixels, and TransformFromDevice converts them
                    // to the device-independent units Left and Top use. For example, at 150%
                    // scaling, device point (300,150) becomes (200,100).
                    var ownerPoint = dpi.TransformFromDevice.Transform(ownerContent.PointToScreen(new Point(0, 0)));
                    dialog.Left = ownerPoint.X;
                    dialog.Top = ownerPoint.Y;
                    dialog.Width = ownerContent.ActualWidth;
                    dialog.Height = ownerContent.ActualHeight;
                }
                else
                {
                    dialog.Left = owner.Left;
                    dialog.Top = owner.Top;
                    dialog.Width = owner.ActualWidth;
                    dialog.Height = owner.ActualHeight;
                }
            }
            else
            {
                dialog.Left = owner.Left;
                dialog.Top = owner.Top;
                dialog.Width = owner.ActualWidth;
                dialog.Height = owner.ActualHeight;
            }
        }

        // ShowDialog blocks until the dialog closes, and the owner stays disabled meanwhile.
        dialog.ShowDialog();
    }
}
