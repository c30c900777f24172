/*
 * Maps storyboard scene responses into app models by taking the first non-blank value from a
 * nested info record, falling back to the outer record, and supplies the request plumbing used by
 * the client's other members. SendSslBizAsync wraps a command in an envelope, DES-encrypts it with
 * a key from BuildKey or an override, and posts it. The reply is parsed directly when it looks
 * like JSON; otherwise it is first decrypted through TryDecryptWithFallbacks. A second AES-CBC
 * scheme (EncryptNew/DecryptNew) derives its key and IV from the command code, app id and a
 * timestamp, so both sides must use the same three values. Case-insensitive JSON readers,
 * complaint-image upload helpers with an HMAC-SHA1 header signature, and logging helpers gated to
 * specific command codes complete the set.
 */
namespace CyteVel.Services;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static partial class AiComicDramaApiClient
{
    /// <summary>
    /// Builds a scene item in which each field prefers the nested StoryBoardInfo and falls back to
    /// the outer item, so the same response shape works whether the server fills the inner record,
    /// the outer one, or both.
    /// </summary>
    private static CyteVel.Models.StoryboardSceneItem MapStoryboardScene(StoryboardSceneResponseData item)
    {
        // A null StoryBoardInfo becomes an empty record, so every info lookup below simply yields
        // nothing and falls through to item instead of throwing.
        var info = item.StoryBoardInfo ?? new StoryboardInfoResponseData();
        // Both spellings (StoryboardId and StoryboradId) and the plain Id are tried, info before
        // item. If all six are blank, the id is an empty string, never null.
        var storyboardId = FirstNotEmpty(
            info.StoryboardId,
            info.StoryboradId,
            info.Id,
            item.StoryboardId,
            item.StoryboradId,
            item.Id);
        // Zero counts as unset. For example, info 0 with item 5 gives 5, while info 3 wins over
        // item 5. A negative info index counts as set.
        var index = info.StoryboardIndex != 0 ? info.StoryboardIndex : item.StoryboardIndex;
        // The description falls back to the outer AssetName when neither record has a storyboard
        // description.
        var description = FirstNotEmpty(
            info.StoryboardDescription,
            item.StoryboardDescription,
            item.AssetName);
        var prompt = FirstNotEmpty(
            info.StoryboardPrompt,
            item.StoryboardPrompt);
        // Uses the same zero-as-unset rule as the index.
        var status = info.Status != 0 ? info.Status : item.Status;
        var coverImage = FirstNotEmpty(
            info.CoverImage,
            item.CoverImage,
            item.AffirmAssetImg);
        // The order is info's VideoUrl, then info's affirmed and original videos, then item's
        // affirmed and original videos.
        var videoUrl = FirstNotEmpty(
            info.VideoUrl,
            info.AffirmVideo,
            info.OriginalVideo,
            item.AffirmVideo,
            item.OriginalVideo);
        // Unlike index and status, only a positive info duration wins, so a negative info value
        // also falls back to item.
        var durationSeconds = info.Duration > 0 ? info.Duration : item.Duration;
        // The failure text is taken regardless of status, so a successful scene can still carry a
        // message here.
        var failureMessage = FirstNotEmpty(
            info.Message,
            info.Msg,
            info.StatusDescription,
            item.Message,
            item.Msg,
            item.StatusDescription);

        // Asset lists are read only from item, never from info, and must be non-null because
        // JoinAssetNames and BuildStoryboardRelationAssets enumerate them directly.
        return new CyteVel.Models.StoryboardSceneItem
        {
            StoryboardId = storyboardId,
            Index = index,
            Prompt = prompt,
            Description = description,
            Status = status,
            CoverImage = coverImage,
            VideoUrl = videoUrl,
            FailureMessage = failureMessage,
            RoleNames = JoinAssetNames(item.RoleAssets),
            SceneNames = JoinAssetNames(item.SceneAssets),
            PropNames = JoinAssetNames(item.PropAssets),
            RelationAssets = BuildStoryboardRelationAssets(item),
            DurationSeconds = durationSeconds
        };
    }

    /// <summary>
    /// Maps the same response shape into a history entry. For volume, a non-null, non-zero info
    /// value wins; otherwise item's value is used, or 50 when item has none. An explicit info
    /// volume of 0 therefore cannot override item. Coordinate follows the same rule with 0 as its
    /// default.
    /// </summary>
    private static CyteVel.Models.StoryboardHistoryVideoItem MapStoryboardHistoryVideo(StoryboardSceneResponseData item)
    {
        var info = item.StoryBoardInfo ?? new StoryboardInfoResponseData();
        // Resolved once so the same values feed both the combined VideoUrl and the separate
        // affirmed and original fields.
        var affirmVideo = FirstNotEmpty(info.AffirmVideo, item.AffirmVideo);
        var originalVideo = FirstNotEmpty(info.OriginalVideo, item.OriginalVideo);
        var coverImage = FirstNotEmpty(info.CoverImage, item.CoverImage, item.AffirmAssetImg);

        // The title reads only item.StoryboardIndex, not info. A zero or negative index gives an
        // empty title; otherwise the title is the fixed prefix followed by the index.
        return new CyteVel.Models.StoryboardHistoryVideoItem
        {
            Title = item.StoryboardIndex > 0 ? $"历史分镜{item.StoryboardIndex}" : string.Empty,
            CoverImage = coverImage,
            VideoUrl = FirstNotEmpty(info.VideoUrl, affirmVideo, originalVideo),
            AffirmVideo = affirmVideo,
            OriginalVideo = originalVideo,
            Prompt = FirstNotEmpty(
                info.StoryboardPrompt,
                item.StoryboardPrompt),
            ModelName = FirstNotEmpty(info.ModelName, item.ModelName),
            BackgroundMusicUrl = FirstNotEmpty(info.BackgroundMusicUrl, item.BackgroundMusicUrl),
            BackgroundMusicName = FirstNotEmpty(info.BackgroundMusicName, item.BackgroundMusicName),
            BackgroundMusicVolume = info.BackgroundMusicVolume.GetValueOrDefault() != 0
                ? info.BackgroundMusicVolume.GetValueOrDefault()
                : item.BackgroundMusicVolume ?? 50,
            BackgroundMusicCoordinate = info.BackgroundMusicCoordinate.GetValueOrDefault() != 0
                ? info.BackgroundMusicCoordinate.GetValueOrDefault()
                : item.BackgroundMusicCoordinate ?? 0m,
            RelationAssets = BuildStoryboardRelationAssets(item)
        };
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, unchanged and not trimmed.
    /// With no such argument it returns an empty string, so callers never receive null.
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Each name comes from AssetName, then Name, then NickName. Because ?? skips only null, an
    /// empty AssetName is chosen over a filled Name, and that asset is then dropped by the blank
    /// filter.
    /// </summary>
    private static string JoinAssetNames(IEnumerable<StoryboardAssetResponseData> assets)
    {
        var names = assets
            .Select(item => item.AssetName ?? item.Name ?? item.NickName ?? string.Empty)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
        // When no usable names remain, the fixed placeholder is returned instead of an empty
        // string. Otherwise names are joined with the enumeration mark, e.g. A and B become A、B.
        return names.Length == 0 ? "无" : string.Join("、", names);
    }

    /// <summary>
    /// Concatenates roles, scenes and props in that order, tagging each with fallback type 1, 2 or
    /// 3. An entry survives only if it has a positive Id or a non-blank name.
    /// </summary>
    private static IReadOnlyList<CyteVel.Models.StoryboardRelationAsset> BuildStoryboardRelationAssets(StoryboardSceneResponseData item)
    {
        return item.RoleAssets
            .Select(asset => MapStoryboardRelationAsset(asset, 1))
            .Concat(item.SceneAssets.Select(asset => MapStoryboardRelationAsset(asset, 2)))
            .Concat(item.PropAssets.Select(asset => MapStoryboardRelationAsset(asset, 3)))
            .Where(asset => asset.Id > 0 || !string.IsNullOrWhiteSpace(asset.AssetName))
            .ToArray();
    }

    /// <summary>
    /// The fallback type is applied only when the asset's own AssetType is 0, so a non-zero server
    /// type is kept even if it differs from the list the asset came from. Name and image use
    /// null-only fallback chains ending in an empty string.
    /// </summary>
    private static CyteVel.Models.StoryboardRelationAsset MapStoryboardRelationAsset(StoryboardAssetResponseData item, int fallbackType)
    {
        return new CyteVel.Models.StoryboardRelationAsset
        {
            Id = item.Id,
            AssetName = item.AssetName ?? item.Name ?? item.NickName ?? string.Empty,
            AffirmAssetImg = item.AffirmAssetImg ?? item.ImageUrl ?? string.Empty,
            AssetType = item.AssetType == 0 ? fallbackType : item.AssetType
        };
    }

    /// <summary>
    /// Status 2 maps to Generating, 3 to Ready and 4 to Failed. Any other value, including 0, 1 or
    /// a negative number, reads as Pending.
    /// </summary>
    private static string MapAssetStatus(int status)
    {
        return status switch
        {
            3 => "Ready",
            2 => "Generating",
            4 => "Failed",
            _ => "Pending"
        };
    }

    /// <summary>
    /// Default key text for SendSslBizAsync: the fixed prefix, then the command code, then the app
    /// id. For example, code 12 with app id X gives sqx12X. Encrypt turns this text into key bytes
    /// through BuildDesKey.
    /// </summary>
    private static string BuildKey(int cCode)
    {
        return $"sqx{cCode}{AppConfig.AppId}";
    }

    /// <summary>
    /// Right-pads the device id with '0' to at least 16 characters and appends its characters at
    /// positions 3, 7, 11 and 15 to the code. For example, code 5 with device id abc pads to
    /// abc0000000000000 and yields 50000. Longer ids are not cut; only those four positions matter.
    /// deviceId must not be null, since PadRight is called on it.
    /// </summary>
    private static string BuildLegacyKey(int cCode, string deviceId)
    {
        var normalizedDeviceId = deviceId.PadRight(16, '0');
        var derived = $"{normalizedDeviceId[3]}{normalizedDeviceId[7]}{normalizedDeviceId[11]}{normalizedDeviceId[15]}";
        return $"{cCode}{derived}";
    }

    /// <summary>
    /// Key text is the prefix, the code and a trailing w; for example, code 7 gives sqx7w.
    /// </summary>
    private static string BuildWorksLegacyKey(int cCode, string deviceId)
    {
        return $"sqx{cCode}w";
    }

    /// <summary>
    /// Checks only the first non-whitespace character and does not validate the rest, so any text
    /// starting with { or [ is treated as plain JSON.
    /// </summary>
    private static bool LooksLikeJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Leading whitespace would otherwise hide the opening bracket.
        var trimmed = value.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }

    /// <summary>
    /// Only exact matches count, so "00", "+0" or a padded " 0" is not success.
    /// </summary>
    private static bool IsNewApiSuccessCode(string code)
    {
        // 支持多种成功码格式
        // "0" - 数字成功位
        // "200" - HTTP风格成功码
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        // 检查常见成功码
        return code == "0" || code == "200";
    }

    /// <summary>
    /// Applies the same test as IsNewApiSuccessCode: only the exact strings 0 or 200 are success.
    /// </summary>
    private static bool IsSynthApiSuccessCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        return code == "0" || code == "200";
    }

    /// <summary>
    /// Descends one level. The parent property is matched ignoring case and must itself be an
    /// object; otherwise the method returns false and value stays empty.
    /// </summary>
    private static bool TryReadString(
        JsonElement element,
        string parentPropertyName,
        IEnumerable<string> propertyNames,
        out string value)
    {
        value = string.Empty;
        if (element.ValueKind != JsonValueKind.Object
            || !TryGetPropertyIgnoreCase(element, parentPropertyName, out var parent)
            || parent.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return TryReadString(parent, propertyNames, out value);
    }

    /// <summary>
    /// Tries names in the given order and returns the first whose value converts to non-blank text.
    /// Strings, numbers and booleans count, while null, objects and arrays are skipped, so a later
    /// name can still match.
    /// </summary>
    private static bool TryReadString(
        JsonElement element,
        IEnumerable<string> propertyNames,
        out string value)
    {
        value = string.Empty;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var propertyName in propertyNames)
        {
            if (!TryGetPropertyIgnoreCase(element, propertyName, out var property))
            {
                continue;
            }

            // Numbers keep their raw JSON spelling, so 1.0 stays 1.0 rather than becoming 1.
            // Booleans become True or False.
            var candidate = property.ValueKind switch
            {
                JsonValueKind.String => property.GetString() ?? string.Empty,
                JsonValueKind.Number => property.ToString(),
                JsonValueKind.True => bool.TrueString,
                JsonValueKind.False => bool.FalseString,
                _ => string.Empty
            };

            if (!string.IsNullOrWhiteSpace(candidate))
            {
                // The result is trimmed, so " success " compares equal to success in
                // IsSslBizSuccess.
                value = candidate.Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans linearly and returns the first property whose name matches ignoring case, so if an
    /// object has both Code and code, whichever appears first wins. A non-object gives false and a
    /// default element.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Succeeds if the first non-blank description-like field reads success in any case, or else if
    /// the first non-blank status-like field is 0 or 200. Because TryReadString stops at the first
    /// filled name, message=ok hides msg=success, and only the status test can then succeed.
    /// </summary>
    private static bool IsSslBizSuccess(JsonElement response)
    {
        // 先检查 descinfo 字段（success 表示成功）
        if (TryReadString(response, new[] { "descinfo", "descInfo", "message", "msg" }, out var desc)
            && string.Equals(desc, "success", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // 再检查 status 字段
        if (TryReadString(response, new[] { "status", "code" }, out var status)
            && (status == "0" || status == "200")) // 支持多种成功码
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first non-blank description field as error text. It falls back when no such
    /// field exists or when that field just says success, so a caller never shows "success" as an
    /// error.
    /// </summary>
    private static string GetSslBizErrorMessage(JsonElement response, string fallbackMessage)
    {
        if (!TryReadString(response, new[] { "descinfo", "descInfo", "message", "msg" }, out var desc))
        {
            return fallbackMessage;
        }

        if (string.Equals(desc, "success", StringComparison.OrdinalIgnoreCase))
        {
            return fallbackMessage;
        }

        return desc;
    }

    /// <summary>
    /// Sends one command and returns the deserialized reply. HTTP failures throw from
    /// EnsureSuccessStatusCode. Empty replies, invalid JSON or a null result throw
    /// InvalidOperationException. Decryption errors propagate from TryDecryptWithFallbacks.
    /// </summary>
    private static async Task<TData?> SendSslBizAsync<TData>(
        int cCode,
        string commandName,
        object param,
        CancellationToken cancellationToken,
        string? keyOverride = null,
        string? urlOverride = null)
    {
        // urlOverride replaces the whole URL, including the app id and code parameters, which are
        // otherwise appended with a leading &.
        var url = urlOverride ?? $"{BaseUrl}&a={AppConfig.AppId}&c={cCode}";
        var body = new Dictionary<string, object>
        {
            ["Biz_APPID"] = AppConfig.AppId,
            ["protocol"] = 4.0m,
            ["c"] = cCode,
            ["cmd"] = commandName,
            ["base"] = CreateBaseInfo(),
            ["param"] = param
        };
        var payloadJson = JsonSerializer.Serialize(body, JsonOptions);
        // The base section is serialized again on its own only for the log line below.
        var requestBaseJson = TrySerializeWorksRequestSection(body, "base");
        // A null, empty or whitespace override falls back to BuildKey, so passing an empty string
        // does not mean "no key".
        var key = string.IsNullOrWhiteSpace(keyOverride) ? BuildKey(cCode) : keyOverride;
        AppLogger.Info($"SSLBIZ_API_REQUEST. c={cCode}, cmd={commandName}, url={url}, payload={payloadJson}");
        LogRequestBaseData("sslbiz", cCode, commandName, requestBaseJson);
        var requestBody = Encrypt(payloadJson, key);
        using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
        using var response = await HttpClient.PostAsync(url, content, cancellationToken);
        // Whitespace and then all surrounding double quotes are stripped, so a reply sent as a
        // JSON string literal such as "abc==" becomes abc== before the JSON check or decryption.
        var raw = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim().Trim('"');

        AppLogger.Info($"SSLBIZ_API_RESPONSE_RAW. c={cCode}, cmd={commandName}, status={(int)response.StatusCode} {response.StatusCode}, raw={raw}");

        // Runs after the raw log line, so failed calls still leave their body in the log.
        response.EnsureSuccessStatusCode();

        if (string.IsNullOrWhiteSpace(raw))
        {
            throw CreateProtocolException(cCode, commandName, "链路返回空响应。");
        }

        // 响应解密逻辑说明：
        // 1. 如果原始响应以 { 或 [ 开头，直接使用原始 JSON
        // 2. 否则尝试解密
        // 注意：不要对已经是明文的 JSON 进行解密，否则会导致解密失败
        var plainJson = LooksLikeJson(raw) ? raw : TryDecryptWithFallbacks(raw, key, cCode, commandName);

        AppLogger.Info($"SSLBIZ_API_RESPONSE_DECRYPTED. c={cCode}, cmd={commandName}, data={plainJson}");
        try
        {
            // A literal null reply deserializes to null and is rejected. Parse errors go to the
            // catch, which logs a 160-character preview and wraps the JsonException.
            var result = JsonSerializer.Deserialize<TData>(plainJson, JsonOptions);
            if (result is null)
            {
                throw CreateProtocolException(cCode, commandName, "响应反序列化结果为空。");
            }

            return result;
        }
        catch (JsonException ex)
        {
            AppLogger.Error($"SSLBIZ_API_DESERIALIZE_FAILED. c={cCode}, cmd={commandName}, decryptedPreview={CreatePreview(plainJson)}", ex);
            throw CreateProtocolException(cCode, commandName, "响应不是合法 JSON。", ex);
        }
    }

    /// <summary>
    /// Builds the object key from the root dir, the local year/month/day with no zero padding, and
    /// then userId_timestamp plus a normalized extension. The folder uses the local date, while the
    /// millisecond stamp is UTC Unix time.
    /// </summary>
    private static string BuildComplaintUploadKey(string localFilePath)
    {
        var userId = AuthSessionService.Current?.UserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            // A missing session or blank user id becomes 0, so the key always has an owner
            // segment.
            userId = "0";
        }

        var now = DateTime.Now;
        var extension = GetComplaintImageExtension(localFilePath);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return $"{ComplaintUploadRootDir}{now.Year}/{now.Month}/{now.Day}/{userId}_{timestamp}{extension}";
    }

    private static string BuildComplaintUploadUrl(string objectKey)
    {
        var endpoint = ComplaintUploadEndpoint.Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase);
        return AppConfig.ResolveServerUrl($"https://{ComplaintUploadBucketName}.{endpoint}/{objectKey}");
    }

    /// <summary>
    /// Signs the request with HMAC-SHA1 over the secret and Base64-encodes the result. contentType
    /// and requestDate must match the headers actually sent, or the signature will not verify.
    /// </summary>
    private static string BuildOssAuthorization(
        string httpMethod,
        string contentType,
        string requestDate,
        string objectKey)
    {
        var canonicalizedResource = $"/{ComplaintUploadBucketName}/{objectKey}";
        // The fields are joined by newlines with an empty field after the method. For example,
        // PUT, image/png, date D and key k give PUT, empty, image/png, D, /bucket/k.
        var stringToSign = $"{httpMethod}\n\n{contentType}\n{requestDate}\n{canonicalizedResource}";
        var keyBytes = Encoding.UTF8.GetBytes(ComplaintUploadAccessKeySecret);
        var stringToSignBytes = Encoding.UTF8.GetBytes(stringToSign);
        var signature = Convert.ToBase64String(HMACSHA1.HashData(keyBytes, stringToSignBytes));
        return $"OSS YOUR_ACCESS_KEY_ID:{signature}";
    }

    /// <summary>
    /// Normalizes to one of five extensions, ignoring case. .jpeg becomes .jpg, and an unknown or
    /// missing extension also becomes .jpg.
    /// </summary>
    private static string GetComplaintImageExtension(string localFilePath)
    {
        return Path.GetExtension(localFilePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => ".jpg",
            ".png" => ".png",
            ".webp" => ".webp",
            ".bmp" => ".bmp",
            ".gif" => ".gif",
            _ => ".jpg"
        };
    }

    /// <summary>
    /// Uses the same extension mapping as GetComplaintImageExtension, so the key suffix and the
    /// Content-Type agree. Anything unknown is image/jpeg.
    /// </summary>
    private static string GetComplaintImageContentType(string localFilePath)
    {
        return Path.GetExtension(localFilePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
    }
    /// <summary>
    /// Each character is a random byte modulo 62, used as an index into digits, uppercase and
    /// lowercase letters. Length 0 yields an empty string.
    /// </summary>
    private static string GetRandomAlphaNumeric(int length)
    {
        const string characters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        var result = new char[length];
        var bytes = new byte[length];
        RandomNumberGenerator.Fill(bytes);

        for (var index = 0; index < result.Length; index++)
        {
            result[index] = characters[bytes[index] % characters.Length];
        }

        return new string(result);
    }

    /// <summary>
    /// Same result as GetComplaintImageContentType, except .jpg and .jpeg have no explicit arm and
    /// reach the image/jpeg default like any other extension.
    /// </summary>
    private static string GetContentType(string localFilePath) =>
        Path.GetExtension(localFilePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };

    /// <summary>
    /// The message combines command name, code and detail. The inner exception is attached only
    /// when one is given.
    /// </summary>
    private static InvalidOperationException CreateProtocolException(int cCode, string commandName, string detail, Exception? innerException = null)
    {
        var message = $"接口 {commandName}（c={cCode}）返回异常：{detail}";
        return innerException is null
            ? new InvalidOperationException(message)
            : new InvalidOperationException(message, innerException);
    }

    /// <summary>
    /// Escapes CR and LF so the preview stays on one log line, then cuts it to maxLength characters
    /// plus "..."; for example, a 200-character value gives 160 characters and "...". Length is
    /// measured after escaping. Null or empty gives &lt;empty&gt;, while whitespace-only text is
    /// kept.
    /// </summary>
    private static string CreatePreview(string? value, int maxLength = 160)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<empty>";
        }

        var normalized = value.Replace("\r", "\\r").Replace("\n", "\\n");
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength] + "...";
    }

    /// <summary>
    /// Returns everything after the first ? or &amp; in the URL; for example, p?c=1&amp;v=4 gives
    /// c=1&amp;v=4. A URL with neither gives an empty string.
    /// </summary>
    private static string BuildUrlParams(string url)
    {
        var match = Regex.Match(url, @"[?&](?<query>.*)$");
        return match.Success ? match.Groups["query"].Value : string.Empty;
    }

    /// <summary>
    /// Builds the URL with a fresh millisecond timestamp only for the log line; nothing is sent
    /// here.
    /// </summary>
    private static void LogWorksLegacyRequest(int cCode, string commandName, object param)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var url = AppConfig.ResolveServerUrl($"https://api.works.example/tuiwen/tts/api/c={cCode}&v=4.0&t={timestamp}&a={AppConfig.AppId}");
        // This URL has no ?, so the first & is the split point, and urlParams starts at v=4.0 and
        // omits the c part.
        var urlParams = BuildUrlParams(url);
        var paramJson = JsonSerializer.Serialize(param, JsonOptions);
        AppLogger.Info($"WORKS_API_REQUEST. c={cCode}, cmd={commandName}, url={url}, urlParams={urlParams}, param={paramJson}");
    }

    /// <summary>
    /// Serializes the whole response object with the shared options, so large payloads are logged
    /// in full.
    /// </summary>
    private static void LogWorksLegacyResponse<T>(int cCode, string commandName, T data)
    {
        var dataJson = JsonSerializer.Serialize(data, JsonOptions);
        AppLogger.Info($"WORKS_API_RESPONSE. c={cCode}, cmd={commandName}, data={dataJson}");
    }

    private static void LogApiDebug(string label, int cCode, string commandName, string value)
    {
        AppLogger.Info($"API_DEBUG {label}. c={cCode}, cmd={commandName}, value={value}");
    }

    private static void LogRequestBaseData(string apiName, int cCode, string commandName, string baseJson)
    {
        AppLogger.Info($"REQUEST_BASE_DATA. api={apiName}, c={cCode}, cmd={commandName}, base={baseJson}");
    }

    /// <summary>
    /// Logs only for code 13201, using the label as part of the log tag.
    /// </summary>
    private static void LogAssetExtractionDiagnostics(string label, int cCode, string commandName, string value)
    {
        if (!IsAssetExtractionRequest(cCode))
        {
            return;
        }

        AppLogger.Info($"API_13201_{label}. cmd={commandName}, value={value}");
    }

    /// <summary>
    /// Returns true for codes 13213 or 13217, or for either of the two command names compared
    /// ignoring case. Any one of these tests is enough.
    /// </summary>
    private static bool IsStoryboardVideoGenerationCommand(int cCode, string commandName)
    {
        return cCode is 13213 or 13217
            || string.Equals(commandName, "regenerateStoryboardVideo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(commandName, "batchSubmitVideoGen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes one error line with the full request and response context, but only for commands
    /// accepted by IsStoryboardVideoGenerationCommand; other commands log nothing here.
    /// </summary>
    private static void LogStoryboardVideoGenerationFailure(
        string stage,
        int cCode,
        string commandName,
        string url,
        string urlParams,
        long timestamp,
        string requestBaseJson,
        string requestParamJson,
        string requestPayloadJson,
        string requestBody,
        string httpStatus,
        string contentType,
        string responseRaw,
        string responseData,
        string detail)
    {
        if (!IsStoryboardVideoGenerationCommand(cCode, commandName))
        {
            return;
        }

        AppLogger.Error(
            $"STORYBOARD_VIDEO_GENERATION_FAILURE. stage={stage}, c={cCode}, cmd={commandName}, url={url}, urlParams={urlParams}, timestamp={timestamp}, requestBase={requestBaseJson}, requestParam={requestParamJson}, requestPayload={requestPayloadJson}, requestBodyBase64={requestBody}, httpStatus={httpStatus}, contentType={contentType}, responseRaw={responseRaw}, responseData={responseData}, detail={detail}");
    }

    private static bool IsAssetExtractionRequest(int cCode)
    {
        return cCode == 13201;
    }

    /// <summary>
    /// Both lines are written only for code 13201; other codes return at once.
    /// </summary>
    private static void LogAssetExtractionRequest(
        int cCode,
        string commandName,
        string url,
        string urlParams,
        string requestBaseJson,
        string requestParamJson,
        string payloadJson)
    {
        if (!IsAssetExtractionRequest(cCode))
        {
            return;
        }

        AppLogger.Info($"API_13201_REQUEST url={url}, urlParams={urlParams}");
        AppLogger.Info($"API_13201_REQUEST_PARAMS cmd={commandName}, base={requestBaseJson}, param={requestParamJson}, payload={payloadJson}");
    }

    /// <summary>
    /// Logs the response only for code 13201; the data element is rendered with
    /// JsonElementToLogString.
    /// </summary>
    private static void LogAssetExtractionResponse(
        int cCode,
        string commandName,
        string code,
        string msg,
        string message,
        JsonElement dataElement)
    {
        if (!IsAssetExtractionRequest(cCode))
        {
            return;
        }

        AppLogger.Info($"API_13201_RESPONSE cmd={commandName}, code={code}, msg={msg}, message={message}, data={JsonElementToLogString(dataElement)}");
    }

    /// <summary>
    /// Undefined, as in a default JsonElement, and null both print &lt;empty&gt;. Anything else
    /// prints as raw, untruncated JSON text.
    /// </summary>
    private static string JsonElementToLogString(JsonElement element)
    {
        return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? "<empty>"
            : element.GetRawText();
    }

    /// <summary>
    /// Turns an error data field into a short detail. A string is treated as AES ciphertext and
    /// decrypted; any other kind is previewed raw. Any exception, such as bad Base64 or a wrong
    /// key, is logged and yields an empty string.
    /// </summary>
    private static string ExtractNewErrorDetail(JsonElement dataElement, int cCode, string commandName, long timestamp)
    {
        try
        {
            if (dataElement.ValueKind == JsonValueKind.String)
            {
                var raw = dataElement.GetString();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return string.Empty;
                }

                // The timestamp must be the one used for the request, since both key and IV are
                // derived from it.
                var decryptedRaw = DecryptNew(raw, cCode, AppConfig.AppId, timestamp);
                if (string.IsNullOrWhiteSpace(decryptedRaw))
                {
                    // If decryption yields blank text, the ciphertext preview is returned instead.
                    return CreatePreview(raw);
                }

                AppLogger.Info($"AiComicDramaApiClient new error decrypted. c={cCode}, cmd={commandName}, detailPreview={CreatePreview(decryptedRaw)}");
                LogAssetExtractionDiagnostics("RESPONSE_ERROR_DECRYPTED", cCode, commandName, decryptedRaw);
                return CreatePreview(decryptedRaw);
            }

            return CreatePreview(dataElement.GetRawText());
        }
        catch (Exception ex)
        {
            AppLogger.Error($"AiComicDramaApiClient new error detail parse failed. c={cCode}, cmd={commandName}", ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Produces a 32-character lowercase hex MD5 of the UTF-8 bytes.
    /// </summary>
    private static string ComputeMd5Hex(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Uses AES-CBC with PKCS7 padding. Key and IV text are taken as UTF-8 bytes, so 32 ASCII
    /// characters form a 256-bit key and 16 form a 128-bit IV. Non-ASCII characters in the first 32
    /// key characters would change the byte count and make the key setter throw.
    /// </summary>
    private static string EncryptNew(string plainText, int cCode, string appId, long timestamp)
    {
        var key = GenerateKey(cCode, appId, timestamp);
        var iv = GenerateIv(cCode, appId, timestamp);
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = Encoding.UTF8.GetBytes(iv);
        var input = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = aes.CreateEncryptor().TransformFinalBlock(input, 0, input.Length);
        return Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Mirrors EncryptNew with the same derived key and IV. Bad Base64 or bad padding makes
    /// FromBase64String or TransformFinalBlock throw.
    /// </summary>
    private static string DecryptNew(string cipherText, int cCode, string appId, long timestamp)
    {
        var key = GenerateKey(cCode, appId, timestamp);
        var iv = GenerateIv(cCode, appId, timestamp);
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = Encoding.UTF8.GetBytes(iv);
        var input = Convert.FromBase64String(cipherText);
        var inputLength = input.Length;
        var rawOutput = aes.CreateDecryptor().TransformFinalBlock(input, 0, inputLength);
        return Encoding.UTF8.GetString(rawOutput);
    }

    /// <summary>
    /// Concatenates code, app id and timestamp, then right-pads with '0' to 32 characters or keeps
    /// only the first 32. For example, code 13201, a 10-character app id and a 13-digit timestamp
    /// make 28 characters plus 0000.
    /// </summary>
    private static string GenerateKey(int cCode, string appId, long timestamp)
    {
        var source = $"{cCode}{appId}{timestamp}";
        if (source.Length < 32)
        {
            return source.PadRight(32, '0');
        }

        return source[..32];
    }

    /// <summary>
    /// Reorders the parts as timestamp, code and app id, hashes them with SHA-256, and keeps the
    /// first 16 lowercase hex characters, which are always ASCII.
    /// </summary>
    private static string GenerateIv(int cCode, string appId, long timestamp)
    {
        var source = $"{timestamp}{cCode}{appId}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hash).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Uses DES in ECB mode with PKCS7 padding and key bytes from BuildDesKey, then Base64-encodes
    /// the output. Replies under the same key are read back by TryDecryptWithFallbacks.
    /// </summary>
    private static string Encrypt(string plainText, string keyText)
    {
        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.PKCS7;
        des.Key = BuildDesKey(keyText);
        var input = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = des.CreateEncryptor().TransformFinalBlock(input, 0, input.Length);
        return Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Strict PKCS7 inverse of Encrypt; it throws on bad Base64 or invalid padding.
    /// </summary>
    private static string Decrypt(string cipherText, string keyText)
    {
        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.PKCS7;
        des.Key = BuildDesKey(keyText);
        var input = Convert.FromBase64String(cipherText);
        var rawOutput = des.CreateDecryptor().TransformFinalBlock(input, 0, input.Length);
        return Encoding.UTF8.GetString(rawOutput);
    }

    /// <summary>
    /// Tries PKCS7, then zero padding, then no padding, and returns the first result that does not
    /// throw. The later modes are reached only when the earlier ones fail.
    /// </summary>
    private static string TryDecryptWithFallbacks(string cipherText, string keyText, int cCode, string commandName)
    {
        var candidates = new[]
        {
            (PaddingMode.PKCS7, "PKCS7"),
            (PaddingMode.Zeros, "Zeros"),
            (PaddingMode.None, "None")
        };

        Exception? lastException = null;
        foreach (var (paddingMode, paddingName) in candidates)
        {
            try
            {
                var plain = DecryptWithPadding(cipherText, keyText, paddingMode);
                AppLogger.Info($"SSLBIZ_API_DECRYPT_TRY_OK. c={cCode}, cmd={commandName}, padding={paddingName}, decryptedPreview={CreatePreview(plain)}");
                return plain;
            }
            catch (Exception ex)
            {
                lastException = ex;
                AppLogger.Info($"SSLBIZ_API_DECRYPT_TRY_FAIL. c={cCode}, cmd={commandName}, padding={paddingName}, error={ex.Message}");
            }
        }

        // If all three attempts fail, the error from the last attempt, the one with no padding, is
        // rethrown to the caller.
        throw lastException ?? new CryptographicException("GrayControl decrypt failed.");
    }
}
