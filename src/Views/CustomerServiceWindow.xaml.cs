/*
 * Window that shows a customer-service QR code and is its own binding source. On load it asks the
 * launcher service for the image URL, using a fixed URL when the service returns null, then
 * downloads and decodes the image. A loading indicator is visible while the image is null. The
 * hint text switches to a success message, or to a failure message if lookup, download or decoding
 * throws; the error is also written to debug output. Both buttons just close the window.
 */
using CyteVel.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVel.Views;

public partial class CustomerServiceWindow : Window, INotifyPropertyChanged
{
    private static readonly string FallbackCustomerServiceQrCodeUrl = AppConfig.ResolveServerUrl("https://assets.example/qrcode/customer-service.jpg");
    /// <summary>
    /// Static, so every window instance shares one client and its connections instead of creating
    /// one per download.
    /// </summary>
    private static readonly HttpClient ImageHttpClient = new(new HttpClientHandler
    {
        Proxy = null
    });
    private string qrCodeHintText = "专业客服在线，为您解答使用问题";
    private ImageSource? customerServiceQrCodeImage;

    public CustomerServiceWindow()
    {
        InitializeComponent();
        DataContext = this;
        Loaded += CustomerServiceWindow_Loaded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ImageSource? CustomerServiceQrCodeImage
    {
        get => customerServiceQrCodeImage;
        private set
        {
            // Skips redundant notifications; a change also raises QrCodeLoadingVisibility, because
            // that property is derived from the image.
            if (Equals(customerServiceQrCodeImage, value))
            {
                return;
            }

            customerServiceQrCodeImage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(QrCodeLoadingVisibility));
        }
    }

    public Visibility QrCodeLoadingVisibility => CustomerServiceQrCodeImage == null ? Visibility.Visible : Visibility.Collapsed;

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

    private async void CustomerServiceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null URL falls back to the fixed address; exceptions go to the catch, which leaves
            // the image null so the loading indicator stays visible.
            var qrCodeUrl = await AppLauncherService.GetCustomerServiceQrCodeAsync()
                ?? FallbackCustomerServiceQrCodeUrl;

            CustomerServiceQrCodeImage = await CreateImageSourceAsync(qrCodeUrl);
            QrCodeHintText = "扫码添加微信，专属客服即刻响应";
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LoadCustomerServiceQrCodeWindowAsync failed: {ex}");
            QrCodeHintText = "客服二维码暂时加载失败，请稍后重试";
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AcknowledgeButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static async Task<ImageSource> CreateImageSourceAsync(string url)
    {
        var imageBytes = await ImageHttpClient.GetByteArrayAsync(url);
        using var stream = new MemoryStream(imageBytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the entire stream during EndInit, so the MemoryStream can be disposed
        // when the method returns, and Freeze makes the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
