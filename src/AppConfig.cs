/*
 * Exposes the active channel's settings as static properties that all read through one replaceable
 * config object. That object starts as the default channel config, so reads made before
 * ApplyChannel see default values. ApplyChannel swaps the whole object at once, so every property
 * switches together rather than one value at a time.
 */
using System.Reflection;
using CyteVel.Services;

namespace CyteVel
{
    /// <summary>
    /// 当前渠道的应用配置
    /// </summary>
    public static class AppConfig
    {
        private static AppChannelRuntimeConfig current = AppChannelRuntimeConfig.CreateDefault();

        public static string AppId => current.AppId;

        public static string DefaultPid => current.DefaultPid;

        public static string AppDisplayName => current.AppDisplayName;

        public static string CompanyName => current.CompanyName;

        public static string CompanyAbbreviation => current.CompanyAbbreviation;

        public static string WxAppId => current.WxAppId;

        public static string WxAppSecret => current.WxAppSecret;

        public static string WxLoginUrl => current.WxLoginUrl;

        public static string Market => current.Market;

        public static string ChannelKey => current.ChannelKey;

        public static string PackageSuffix => current.PackageSuffix;

        /// <summary>
        /// 分发框架标识，默认渠道为 win
        /// </summary>
        public static string DistributionFrame => ChannelKey == "default" ? "win" : ChannelKey;

        /// <summary>
        /// 应用版本号
        /// </summary>
        public static string AppVersion
        {
            get
            {
                string version = typeof(AppConfig).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (version == null)
                {
                    version = typeof(AppConfig).Assembly.GetName().Version?.ToString(3) ?? "1.0.3";
                }

                return version;
            }
        }

        /// <summary>
        /// Returns the object itself; a reference kept by a caller stays on the old config after
        /// ApplyChannel replaces it.
        /// </summary>
        public static AppChannelRuntimeConfig Current => current;

        /// <summary>
        /// Points a fixed backend URL at the server named by the CYTEVEL_SERVER environment
        /// variable (scheme, host and port), keeping its path and query; unset, the URL is kept.
        /// </summary>
        public static string ResolveServerUrl(string url)
        {
            var server = Environment.GetEnvironmentVariable("CYTEVEL_SERVER");
            if (string.IsNullOrWhiteSpace(server))
            {
                return url;
            }

            var pathStart = url.IndexOfAny(new[] { '/', '?' }, url.IndexOf("://", StringComparison.Ordinal) + 3);
            return server.TrimEnd('/') + (pathStart < 0 ? string.Empty : url[pathStart..]);
        }

        /// <summary>
        /// 应用渠道运行时配置
        /// </summary>
        /// <param name="config">渠道配置</param>
        internal static void ApplyChannel(AppChannelRuntimeConfig config)
        {
            current = config;
        }
    }
}
