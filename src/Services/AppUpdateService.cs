/*
 * Asks the server for the newest client version (legacy CheckUpdate command) and downloads its
 * installer. CheckForUpdateAsync returns null when the server's version is not newer than this
 * build; the info it returns is remembered for DownloadUpdateAsync.
 */
using System.IO;
using System.Net.Http;
using CyteVel.Models;

namespace CyteVel.Services;

public static class AppUpdateService
{
    /// <summary>
    /// One client is reused for every installer download. Its 30-minute timeout replaces
    /// HttpClient's default of 100 seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Set only by a CheckForUpdateAsync call that finds a newer version. A later check that
    /// returns null leaves the earlier value in place.
    /// </summary>
    private static AppUpdateInfo? latestUpdate;

    private sealed class UpdateResponseData
    {
        public string Version { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Only the value 1 marks the update as forced; any other number makes it optional.
        /// </summary>
        public int Force { get; set; }
    }

    public static async Task<AppUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var param = new Dictionary<string, object?> { ["version"] = AppConfig.AppVersion };
        var data = (await AiComicDramaApiClient.SendLegacyAsync<UpdateResponseData?>(1005, "CheckUpdate", param, cancellationToken)).Data;
        // Returns null on any of these: no data, an unparsable server version, an unparsable local
        // version, or a server version that is not newer. The local version is cut at '+', so
        // "1.2.3+abc" becomes "1.2.3". Version compares numerically, so 1.2.10 counts as newer
        // than 1.2.9.
        if (data == null
            || !Version.TryParse(data.Version, out var serverVersion)
            || !Version.TryParse(AppConfig.AppVersion.Split('+')[0], out var currentVersion)
            || serverVersion <= currentVersion)
        {
            return null;
        }

        latestUpdate = new AppUpdateInfo { VersionText = data.Version, DownloadUrl = data.Url, IsForced = data.Force == 1 };
        return latestUpdate;
    }

    public static string GetDefaultUpdatePackagePath(AppUpdateInfo updateInfo)
    {
        // The version text names the file, so version 1.3.0 gives a name ending "_1.3.0.exe" in
        // the temp folder. File.Create later overwrites any file already there.
        return Path.Combine(Path.GetTempPath(), $"CyteVel_{updateInfo.VersionText}.exe");
    }

    public static async Task DownloadUpdateAsync(string targetPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Downloads whatever the last successful check remembered, not a URL taken from the
        // caller. Calling this before any check that found an update throws.
        var url = latestUpdate?.DownloadUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("没有可下载的更新。");
        }

        // ResponseHeadersRead lets the body be streamed to disk in chunks rather than buffered
        // whole in memory.
        using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(targetPath);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            // Without a Content-Length, progress stays at 0 until the final 100. With one, 40 MB
            // received of 80 MB reports 50.
            progress?.Report(total > 0 ? received * 100d / total : 0);
        }

        progress?.Report(100);
    }
}
