/*
 * Picks the channel at startup: channel.json beside the executable, when present, overrides the
 * default channel's values; fields it leaves out keep their default.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CyteVel.Services;

public static class AppChannelService
{
    public const string ChannelFileName = "channel.json";

    /// <summary>
    /// 读取渠道文件并应用渠道配置
    /// </summary>
    public static void Initialize()
    {
        var config = AppChannelRuntimeConfig.CreateDefault();
        var path = Path.Combine(AppContext.BaseDirectory, ChannelFileName);
        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            foreach (var property in typeof(AppChannelRuntimeConfig).GetProperties())
            {
                if (document.RootElement.TryGetProperty(property.Name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    property.SetValue(config, value.GetString());
                }
            }
        }

        AppConfig.ApplyChannel(config);
    }
}
