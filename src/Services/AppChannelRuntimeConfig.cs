/*
 * The settings of one distribution channel. CreateDefault gives the default desktop channel;
 * other channels are read from channel.json by AppChannelService.
 */
namespace CyteVel.Services;

/// <summary>
/// Every string property starts as empty text, not null. A channel that leaves a field unset still
/// reads as "", including one built by CreateDefault or one whose channel file omits the field.
/// </summary>
public sealed class AppChannelRuntimeConfig
{
    public string AppId { get; set; } = string.Empty;

    public string DefaultPid { get; set; } = string.Empty;

    public string AppDisplayName { get; set; } = string.Empty;

    public string CompanyName { get; set; } = string.Empty;

    public string CompanyAbbreviation { get; set; } = string.Empty;

    /// <summary>
    /// The default channel leaves WxAppId, WxAppSecret and WxLoginUrl empty, so these hold
    /// something only when a channel file supplies them.
    /// </summary>
    public string WxAppId { get; set; } = string.Empty;

    public string WxAppSecret { get; set; } = string.Empty;

    public string WxLoginUrl { get; set; } = string.Empty;

    public string Market { get; set; } = string.Empty;

    public string ChannelKey { get; set; } = string.Empty;

    public string PackageSuffix { get; set; } = string.Empty;

    /// <summary>
    /// 默认渠道配置
    /// </summary>
    public static AppChannelRuntimeConfig CreateDefault()
    {
        // Fills only the fields a desktop build needs. Market is "win" and ChannelKey is
        // "default". PackageSuffix is set to empty explicitly.
        return new AppChannelRuntimeConfig
        {
            AppId = "cytevel-win",
            DefaultPid = "cytevel",
            AppDisplayName = "CyteVel",
            CompanyName = "CyteVel",
            CompanyAbbreviation = "CyteVel",
            Market = "win",
            ChannelKey = "default",
            PackageSuffix = string.Empty
        };
    }
}
