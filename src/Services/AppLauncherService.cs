/*
 * Launch-time settings the server hands the client; here the customer-service QR code address,
 * read with the legacy AppLauncherInfo command. Null when the server gives none.
 */
namespace CyteVel.Services;

public static class AppLauncherService
{
    private sealed class LauncherInfo
    {
        public string? CustomerServiceQrCode { get; set; }
    }

    public static async Task<string?> GetCustomerServiceQrCodeAsync(CancellationToken cancellationToken = default)
    {
        var info = (await AiComicDramaApiClient.SendLegacyAsync<LauncherInfo?>(1190, "AppLauncherInfo", new Dictionary<string, object?>(), cancellationToken)).Data;
        return string.IsNullOrWhiteSpace(info?.CustomerServiceQrCode) ? null : info.CustomerServiceQrCode;
    }
}
