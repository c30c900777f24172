/*
 * Sends two kinds of streamed AI text requests, script generation from theme, plot, style and word
 * count and expansion of a given text, and returns the accumulated text. Each public method builds
 * a JSON payload with a base block from CreateBaseInfo, serializes it, AES-encrypts it with a key
 * and IV derived from CCode, the app id and a millisecond timestamp, and posts the Base64 result
 * to a URL that carries those same three values. The reply is read as server-sent events: data
 * lines are buffered until a blank line, then HandleEventPayload splits the buffer into JSON
 * objects through SplitStreamPayloads. It appends string data to the result, passes it to onChunk
 * and stops on a terminate object. Failure codes become exceptions whose text BuildAiErrorMessage
 * builds from the chunk, with AiStreamChunk pulling sensitive words and messages out of msg and
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CyteVel.Models;

namespace CyteVel.Services;

public static class AiScriptGenerationService
{
    /// <summary>
    /// Resolved once, when the class is first used; every request URL starts with it.
    /// </summary>
    private static readonly string BaseUrl = AppConfig.ResolveServerUrl("https://service.aiscript.example");
    /// <summary>
    /// Sent in the URL as c and also mixed into the key and IV, so the value in the URL and the one
    /// passed to Encrypt must stay the same.
    /// </summary>
    private const int CCode = 14038;
    /// <summary>
    /// Prompt id for script generation; ExpandAssetPromptAsync uses its own local id instead.
    /// </summary>
    private const int PromptId = 333335;
    /// <summary>
    /// One client shared by every request; the five-minute timeout leaves room for long streamed
    /// replies.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };
    /// <summary>
    /// Case-insensitive matching lets incoming stream chunks bind whatever casing they use;
    /// outgoing names are fixed by the JsonPropertyName attributes instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Returns the whole generated script after the stream ends, while onChunk receives each text
    /// piece as it arrives; throws if the HTTP status fails, a chunk reports an error, or only
    /// whitespace was produced.
    /// </summary>
    public static async Task<string> GenerateScriptAsync(
        AiScriptCreationOptions options,
        Action<string>? onChunk = null,
        CancellationToken cancellationToken = default)
    {
        // Taken once so the key, the IV and the t parameter of the URL all come from one value;
        // reading the clock twice could make them differ.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = new AiRequestPayload
        {
            Cmd = "magicChatStream",
            Base = CreateBaseInfo(),
            Param = new AiRequestParam
            {
                PromptId = PromptId,
                ConditionsMap = new AiConditionsMap
                {
                    Theme = options.ScriptTheme,
                    Plot = options.MainPlot,
                    Style = options.Style,
                    Word = options.WordCount
                }
            }
        };

        var requestPayload = JsonSerializer.Serialize(payload, JsonOptions);
        // The body is the Base64 ciphertext, not readable JSON, even though it is sent with a JSON
        // content type.
        var encryptedBody = Encrypt(requestPayload, CCode, AppConfig.AppId, timestamp);
        var requestUrl = $"{BaseUrl}/chat/api/c={CCode}&v=9&a={AppConfig.AppId}&t={timestamp}";
        // Only used for logging; for this URL shape it returns everything after the first '&',
        // e.g. v=9&a=...&t=... .
        var urlParams = BuildUrlParams(requestUrl);
        AppLogger.Info($"GenerateScriptAsync request. url={requestUrl}, urlParams={urlParams}, payload={RedactSecrets(requestPayload)}, encryptedLength={encryptedBody.Length}");
        // Base data is logged with its token and sid values masked.
        LogRequestBaseData("ai-script", CCode, payload.Cmd, payload.Base);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUrl);
        httpRequest.Headers.Accept.ParseAdd("text/event-stream");
        httpRequest.Content = new StringContent(encryptedBody, Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns once headers arrive, so the body can be read line by line as
        // it streams instead of being buffered whole.
        using var response = await HttpClient.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        AppLogger.Info($"GenerateScriptAsync response status. status={(int)response.StatusCode} {response.StatusCode}, contentType={response.Content.Headers.ContentType}");
        // Non-success statuses throw HttpRequestException here, before any body is read.
        response.EnsureSuccessStatusCode();

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(responseStream, Encoding.UTF8);
        var builder = new StringBuilder();
        // eventData holds the data lines of the event being assembled; builder holds all text
        // accepted so far.
        var eventData = new StringBuilder();

        while (!reader.EndOfStream)
        {
            // Checked per line, so cancellation also stops a stream that keeps sending.
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }

            // Each data: line contributes its payload with the prefix and surrounding whitespace
            // removed; several lines of one event stay on separate lines.
            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                eventData.AppendLine(line[5..].Trim());
                continue;
            }

            // A blank line ends the event; blank lines with nothing buffered, and other field
            // lines such as event: or id:, are ignored.
            if (string.IsNullOrWhiteSpace(line) && eventData.Length > 0)
            {
                // True means a terminate chunk arrived, so reading stops here.
                if (HandleEventPayload(eventData.ToString(), builder, onChunk))
                {
                    break;
                }

                // Cleared only after a non-terminating event, so the next event starts empty.
                eventData.Clear();
            }
        }

        // Handles data still buffered after the loop, such as a last event that no blank line
        // followed.
        if (eventData.Length > 0)
        {
            HandleEventPayload(eventData.ToString(), builder, onChunk);
        }

        // Trim affects only the ends of the joined text; individual pieces were appended
        // untrimmed.
        var result = builder.ToString().Trim();
        AppLogger.Info($"GenerateScriptAsync completed. resultLength={result.Length}, resultPreview={CreatePreview(result, 160)}, result={result}");
        // A stream that ends with no text, or only whitespace, counts as a failure.
        if (string.IsNullOrWhiteSpace(result))
        {
            throw new InvalidOperationException("AI未返回可用剧本内容。");
        }

        return result;
    }

    /// <summary>
    /// Same request and stream flow as GenerateScriptAsync, but the param block carries the raw
    /// content, a fixed platform value and prompt id 20017 instead of the conditions map.
    /// </summary>
    public static async Task<string> ExpandAssetPromptAsync(
        string content,
        Action<string>? onChunk = null,
        CancellationToken cancellationToken = default)
    {
        // Rejected before any network work; null, empty and whitespace-only content all throw
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("扩写内容不能为空。", nameof(content));
        }

        const int expandPromptId = 20017;
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = new ExpandPromptRequestPayload
        {
            Cmd = "magicChatStream",
            Base = CreateBaseInfo(),
            Param = new ExpandPromptRequestParam
            {
                PromptId = expandPromptId,
                Content = content,
                Platform = "huoshan"
            }
        };

        var requestPayload = JsonSerializer.Serialize(payload, JsonOptions);
        var encryptedBody = Encrypt(requestPayload, CCode, AppConfig.AppId, timestamp);
        var requestUrl = $"{BaseUrl}/chat/api/c={CCode}&v=9&a={AppConfig.AppId}&t={timestamp}";
        AppLogger.Info($"ExpandAssetPromptAsync request. url={requestUrl}, payload={RedactSecrets(requestPayload)}, encryptedLength={encryptedBody.Length}");
        LogRequestBaseData("ai-script", CCode, payload.Cmd, payload.Base);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUrl);
        httpRequest.Headers.Accept.ParseAdd("text/event-stream");
        httpRequest.Content = new StringContent(encryptedBody, Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        AppLogger.Info($"ExpandAssetPromptAsync response status. status={(int)response.StatusCode} {response.StatusCode}, contentType={response.Content.Headers.ContentType}");
        response.EnsureSuccessStatusCode();

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(responseStream, Encoding.UTF8);
        var builder = new StringBuilder();
        var eventData = new StringBuilder();

        while (!reader.EndOfStream)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }

            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                eventData.AppendLine(line[5..].Trim());
                continue;
            }

            if (string.IsNullOrWhiteSpace(line) && eventData.Length > 0)
            {
                // Terminate handling and the trailing flush below behave exactly as in
                // GenerateScriptAsync.
                if (HandleEventPayload(eventData.ToString(), builder, onChunk))
                {
                    break;
                }

                eventData.Clear();
            }
        }

        if (eventData.Length > 0)
        {
            HandleEventPayload(eventData.ToString(), builder, onChunk);
        }

        var result = builder.ToString().Trim();
        AppLogger.Info($"ExpandAssetPromptAsync completed. resultLength={result.Length}, resultPreview={CreatePreview(result, 160)}, result={result}");
        if (string.IsNullOrWhiteSpace(result))
        {
            throw new InvalidOperationException("AI未返回可用扩写内容。");
        }

        return result;
    }

    /// <summary>
    /// Processes one complete event and returns true on the first object whose type is terminate,
    /// leaving later objects in that event unread, or false once all objects are consumed. Codes
    /// 200 and 0 add string data to builder and onChunk; a success chunk carrying object or array
    /// data but no text, and any other code, throw.
    /// </summary>
    private static bool HandleEventPayload(string payload, StringBuilder builder, Action<string>? onChunk)
    {
        AppLogger.Info($"AiScriptGenerationService chunk. payload={payload}");
        foreach (var jsonPayload in SplitStreamPayloads(payload))
        {
            // Malformed text between the braces throws JsonException from the serializer, which
            // ends the whole request.
            var chunk = JsonSerializer.Deserialize<AiStreamChunk>(jsonPayload, JsonOptions)
                ?? throw new InvalidOperationException("AI返回了无法解析的数据。");

            if (chunk.Type == "terminate")
            {
                return true;
            }

            // A missing or null code yields 0, so chunks without a code count as success; a code
            // that is not an int gives -1 and takes the error path.
            var code = chunk.GetCodeValue();

            if (code is 200 or 0)
            {
                var value = chunk.GetDataText();
                // Empty strings and non-string data are never appended, so onChunk never sees an
                // empty piece.
                if (!string.IsNullOrEmpty(value))
                {
                    builder.Append(value);
                    onChunk?.Invoke(value);
                }
                else if (chunk.HasStructuredData)
                {
                    // Object or array data under a success code is treated as an error report, not
                    // as text.
                    throw new InvalidOperationException(BuildAiErrorMessage(chunk, code));
                }
                continue;
            }

            // The exception carries the numeric code as a string, e.g. "-1" for a code that could
            // not be read as an int.
            throw new ApiBusinessException(code.ToString(), BuildAiErrorMessage(chunk, code), "");
        }

        return false;
    }

    /// <summary>
    /// Picks the user-facing message in priority order: listed sensitive words, then a detail text
    /// that looks like a sensitivity error, then the trial-exhausted message for code 200303, then
    /// the detail itself, and a generic failure text when the detail is blank.
    /// </summary>
    private static string BuildAiErrorMessage(AiStreamChunk chunk, int code)
    {
        var detail = chunk.GetErrorText();
        var sensitiveWords = chunk.GetSensitiveWords();
        // Example: msg 敏感词：x、y yields the words x and y, which are joined with 、 into this
        // message.
        if (sensitiveWords.Count > 0)
        {
            return $"检测到敏感词：{string.Join("、", sensitiveWords)}，请修改后重试。";
        }

        if (IsSensitiveError(code, detail))
        {
            return "敏感词检测不通过，请修改后重试。";;
        }
        if(code==200303){
        return "该功能试用次数已用完，开通会员立即解锁";
        }
        return string.IsNullOrWhiteSpace(detail) ? "AI生成失败。" : detail;
    }

    /// <summary>
    /// Matches by case-insensitive substring of the message only; a null message gives false.
    /// </summary>
    private static bool IsSensitiveError(int code, string? message)
    {
        return message?.Contains("敏感", StringComparison.OrdinalIgnoreCase) == true
            || message?.Contains("违规", StringComparison.OrdinalIgnoreCase) == true
            || message?.Contains("illegal", StringComparison.OrdinalIgnoreCase) == true
            || message?.Contains("sensitive", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Turns one event's data into separate JSON object strings. Line endings are normalized, blank
    /// and [DONE] lines dropped and any remaining data: prefix stripped, then a brace scanner
    /// yields each top-level {...} span, skipping text outside objects. Example: {"a":"}"}{"b":1}
    /// yields {"a":"}"} and {"b":1}, because the brace inside the quoted string is not counted.
    /// </summary>
    private static IEnumerable<string> SplitStreamPayloads(string payload)
    {
        var normalized = payload
            .Replace("\r\n", "\n")
            .Replace('\r', '\n');
        // Lines are rejoined with \n so an object split across several data lines is still scanned
        // as one.
        var withoutPrefixes = string.Join(
            "\n",
            normalized
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && line != "[DONE]")
                .Select(line => line.StartsWith("data:", StringComparison.Ordinal) ? line[5..].Trim() : line));

        // An event made only of blank or [DONE] lines yields nothing, so HandleEventPayload
        // returns false for it.
        if (string.IsNullOrWhiteSpace(withoutPrefixes))
        {
            yield break;
        }

        // objectStart is -1 between objects; depth counts open braces outside strings in the
        // current object; inString and escape track quoted text so its braces and quotes are not
        // counted.
        var objectStart = -1;
        var depth = 0;
        var inString = false;
        var escape = false;

        for (var index = 0; index < withoutPrefixes.Length; index++)
        {
            var ch = withoutPrefixes[index];

            // Before an object starts, every character except '{' is skipped, including stray
            // brackets or text.
            if (objectStart < 0)
            {
                if (ch == '{')
                {
                    objectStart = index;
                    depth = 1;
                }

                continue;
            }

            // The character after a backslash inside a string is skipped, so an escaped quote does
            // not end the string.
            if (escape)
            {
                escape = false;
                continue;
            }

            if (ch == '\\' && inString)
            {
                escape = true;
                continue;
            }

            if (ch == '"')
            {
                inString = !inString;
                continue;
            }

            if (inString)
            {
                continue;
            }

            if (ch == '{')
            {
                depth++;
                continue;
            }

            if (ch != '}')
            {
                continue;
            }

            // Depth 0 closes the top-level object; the range end is index + 1 so the closing '}'
            // is included.
            depth--;
            if (depth == 0)
            {
                yield return withoutPrefixes[objectStart..(index + 1)];
                objectStart = -1;
            }
        }

        // An object still open at the end means the event was cut short; objects yielded before
        // this point were already processed by the caller when it throws.
        if (objectStart >= 0)
        {
            throw new InvalidOperationException("AI返回了不完整的数据。");
        }
    }

    /// <summary>
    /// Encrypts UTF-8 text with AES-CBC and PKCS7 padding and returns Base64; key and IV are the
    /// UTF-8 bytes of the derived strings, so GenerateKey must give 32 bytes and GenerateIv 16.
    /// </summary>
    private static string Encrypt(string plainText, int cCode, string appId, long timestamp)
    {
        var key = GenerateKey(cCode, appId, timestamp);
        var iv = GenerateIv(cCode, appId, timestamp);

        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        // Thirty-two ASCII characters give a 256-bit key; characters outside ASCII in the app id
        // would give more bytes, and the Key setter throws for any length AES does not accept.
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = Encoding.UTF8.GetBytes(iv);

        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var encrypted = aes.CreateEncryptor().TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Concatenates code, app id and timestamp and fits the result to 32 characters. Example: 14038
    /// + "A1B2" + 1700000000000 is 22 characters, so ten '0' characters are appended; a
    /// 40-character source keeps only its first 32.
    /// </summary>
    private static string GenerateKey(int cCode, string appId, long timestamp)
    {
        var source = $"{cCode}{appId}{timestamp}";
        return source.Length < 32 ? source.PadRight(32, '0') : source[..32];
    }

    /// <summary>
    /// Hashes timestamp, code and app id, in that order, with SHA-256 and keeps the first 16
    /// lowercase hex characters, which are ASCII and so give a 16-byte IV.
    /// </summary>
    private static string GenerateIv(int cCode, string appId, long timestamp)
    {
        var source = $"{timestamp}{cCode}{appId}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Returns the text after the first '?' or '&amp;' up to the end of the URL, or an empty string
    /// if neither occurs.
    /// </summary>
    private static string BuildUrlParams(string url)
    {
        var match = Regex.Match(url, @"[?&](?<query>.*)$");
        return match.Success ? match.Groups["query"].Value : string.Empty;
    }

    /// <summary>
    /// Escapes CR and LF so a preview stays on one log line, then cuts to maxLength characters plus
    /// "..."; length is counted after escaping, so each line break takes two characters. Null or
    /// empty input gives &lt;empty&gt;.
    /// </summary>
    private static string CreatePreview(string value, int maxLength = 160)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<empty>";
        }

        var singleLine = value.Replace("\r", "\\r").Replace("\n", "\\n");
        return singleLine.Length <= maxLength ? singleLine : singleLine[..maxLength] + "...";
    }

    private static string RedactSecrets(string json)
    {
        // The pattern needs no space around the colon, which matches compact System.Text.Json
        // output under the default WriteIndented setting.
        return Regex.Replace(json, "\"(token|sid)\":\"[^\"]*\"", "\"$1\":\"***\"");
    }

    /// <summary>
    /// Serializes with the same options as the request, so the logged base block matches what was
    /// sent apart from the masked fields.
    /// </summary>
    private static void LogRequestBaseData(string apiName, int cCode, string commandName, AiBaseInfo baseInfo)
    {
        var baseInfoJson = JsonSerializer.Serialize(baseInfo, JsonOptions);
        AppLogger.Info($"REQUEST_BASE_DATA. api={apiName}, c={cCode}, cmd={commandName}, base={RedactSecrets(baseInfoJson)}");
    }

    /// <summary>
    /// Builds the base block sent with every request from the current session, with fallbacks when
    /// there is no session or a field is blank: device id uses OpenId or else the device service
    /// id, UserId becomes "0", UnionId becomes the app id, and Sid, Token and OpenId become empty
    /// strings.
    /// </summary>
    internal static AiBaseInfo CreateBaseInfo()
    {
        // Lowercase hex of the MD5 hash of the app id, stored in the field named sha1.
        var sha1 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(AppConfig.AppId))).ToLowerInvariant();
        var session = AuthSessionService.Current;
        var deviceId = string.IsNullOrWhiteSpace(session?.OpenId) ? DeviceIdentityService.GetDeviceId() : session.OpenId;
        return new AiBaseInfo
        {
            UserId = string.IsNullOrWhiteSpace(session?.UserId) ? "0" : session.UserId,
            Ap = "wifi",
            DeviceId = deviceId,
            Ua = ".NET WPF",
            Sid = session?.Sid ?? string.Empty,
            Version = AppConfig.AppVersion,
            OsId = "win",
            Model = DeviceIdentityService.GetModel(),
            Df = AppConfig.DistributionFrame,
            Lg = "zh_hans",
            AppId = AppConfig.AppId,
            Sha1 = sha1,
            ApiVersion = 8,
            UnionId = string.IsNullOrWhiteSpace(session?.UnionId) ? AppConfig.AppId : session.UnionId,
            Token = session?.Token ?? string.Empty,
            OpenId = session?.OpenId ?? string.Empty,
            Pid = AppConfig.DefaultPid,
            AdTrackerId = 0,
            Oaid = 0
        };
    }

    /// <summary>
    /// Envelope of a script request, serialized as cmd, base and param.
    /// </summary>
    private sealed class AiRequestPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("cmd")]
        public string Cmd { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("base")]
        public AiBaseInfo Base { get; set; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("param")]
        public AiRequestParam Param { get; set; } = new();
    }

    /// <summary>
    /// Same envelope as AiRequestPayload, but with the expansion param block.
    /// </summary>
    private sealed class ExpandPromptRequestPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("cmd")]
        public string Cmd { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("base")]
        public AiBaseInfo Base { get; set; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("param")]
        public ExpandPromptRequestParam Param { get; set; } = new();
    }

    /// <summary>
    /// Serialized with the lowercase key promptid, unlike the promptId key of AiRequestParam.
    /// </summary>
    private sealed class ExpandPromptRequestParam
    {
        [System.Text.Json.Serialization.JsonPropertyName("promptid")]
        public int PromptId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;
    }

    /// <summary>
    /// Must be at least internal because the internal CreateBaseInfo returns it.
    /// </summary>
    internal sealed class AiBaseInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("apiversion")]
        public int ApiVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("adtrackerid")]
        public int AdTrackerId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("oaid")]
        public int Oaid { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("userid")]
        public string UserId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("ap")]
        public string Ap { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("deviceid")]
        public string DeviceId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("ua")]
        public string Ua { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("sid")]
        public string Sid { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("osid")]
        public string OsId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("df")]
        public string Df { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("lg")]
        public string Lg { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("appid")]
        public string AppId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("sha1")]
        public string Sha1 { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("unionid")]
        public string UnionId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("openid")]
        public string OpenId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("pid")]
        public string Pid { get; set; } = string.Empty;
    }

    /// <summary>
    /// Script-generation param block; its prompt id is serialized as promptId.
    /// </summary>
    private sealed class AiRequestParam
    {
        [System.Text.Json.Serialization.JsonPropertyName("promptId")]
        public int PromptId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("conditionsMap")]
        public AiConditionsMap ConditionsMap { get; set; } = new();
    }

    /// <summary>
    /// Generation settings copied from AiScriptCreationOptions: word carries WordCount, the other
    /// three carry the theme, plot and style texts.
    /// </summary>
    private sealed class AiConditionsMap
    {
        [System.Text.Json.Serialization.JsonPropertyName("word")]
        public int Word { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("theme")]
        public string Theme { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("plot")]
        public string Plot { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("style")]
        public string Style { get; set; } = string.Empty;
    }

    /// <summary>
    /// One JSON object from the stream; Code and Data stay raw JsonElement values because code may
    /// be a number or a string and data may be text, an object or an array.
    /// </summary>
    private sealed class AiStreamChunk
    {
        /// <summary>
        /// When the property is absent the default JsonElement has ValueKind Undefined, which
        /// GetCodeValue treats as 0.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public System.Text.Json.JsonElement Code { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("msg")]
        public string Msg { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public System.Text.Json.JsonElement Data { get; set; }

        public bool HasStructuredData => Data.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array;

        /// <summary>
        /// Example: 200 and "200" both give 200; "abc", 1.5 or true give -1; null or a missing code
        /// give 0.
        /// </summary>
        public int GetCodeValue()
        {
            switch (Code.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Number when Code.TryGetInt32(out var number):
                    return number;
                case System.Text.Json.JsonValueKind.String when int.TryParse(Code.GetString(), out var stringNumber):
                    return stringNumber;
                case System.Text.Json.JsonValueKind.Null:
                case System.Text.Json.JsonValueKind.Undefined:
                    return 0;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Only string data counts as text; numbers, objects and arrays all give an empty string.
        /// </summary>
        public string GetDataText()
        {
            return Data.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => Data.GetString() ?? string.Empty,
                System.Text.Json.JsonValueKind.Null => string.Empty,
                System.Text.Json.JsonValueKind.Undefined => string.Empty,
                _ => string.Empty
            };
        }

        public string? GetErrorText()
        {
            if (!string.IsNullOrWhiteSpace(Msg))
            {
                return Msg;
            }

            return ExtractText(Data);
        }

        /// <summary>
        /// Gathers candidate words from msg and data, then trims them, drops blanks, removes
        /// case-insensitive duplicates keeping the first, and keeps at most ten.
        /// </summary>
        public IReadOnlyList<string> GetSensitiveWords()
        {
            var words = new List<string>();
            AddSensitiveWordsFromText(Msg, words);
            AddSensitiveWordsFromJson(Data, words);

            return words
                .Select(word => word.Trim())
                .Where(word => !string.IsNullOrWhiteSpace(word))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(10)
                .ToArray();
        }

        /// <summary>
        /// Finds the first usable text: a string as is; for an object the first non-blank of
        /// message, msg, title, content and reason, then illegalTexts, otherwise its raw JSON; for
        /// an array the first non-blank item or empty; other kinds use ToString.
        /// </summary>
        private static string ExtractText(System.Text.Json.JsonElement element)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    return element.GetString() ?? string.Empty;
                case System.Text.Json.JsonValueKind.Object:
                    foreach (var name in new[] { "message", "msg", "title", "content", "reason" })
                    {
                        if (element.TryGetProperty(name, out var nested))
                        {
                            var text = ExtractText(nested);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                return text;
                            }
                        }
                    }

                    if (element.TryGetProperty("illegalTexts", out var illegalTexts))
                    {
                        var text = ExtractText(illegalTexts);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                    }

                    // Raw JSON is returned so an object with none of the known fields still gives
                    // some detail.
                    return element.GetRawText();
                case System.Text.Json.JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        var text = ExtractText(item);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                    }

                    return string.Empty;
                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// Strings are parsed as text; in an object, properties with a sensitive-word name add
        /// their values directly and message or msg properties are parsed as text; arrays add each
        /// item as values. Numbers, booleans and null add nothing.
        /// </summary>
        private static void AddSensitiveWordsFromJson(
            System.Text.Json.JsonElement element,
            List<string> words)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    AddSensitiveWordsFromText(element.GetString(), words);
                    break;
                case System.Text.Json.JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        if (IsSensitiveWordProperty(property.Name))
                        {
                            AddSensitiveWordValues(property.Value, words);
                            continue;
                        }

                        if (IsMessageProperty(property.Name))
                        {
                            AddSensitiveWordsFromText(ExtractText(property.Value), words);
                        }
                    }
                    break;
                case System.Text.Json.JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        AddSensitiveWordValues(item, words);
                    }
                    break;
            }
        }

        /// <summary>
        /// Collects literal words: strings become candidates, objects contribute their word, text,
        /// name, value and content fields, and arrays recurse per item.
        /// </summary>
        private static void AddSensitiveWordValues(
            System.Text.Json.JsonElement element,
            List<string> words)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    AddSensitiveWordCandidate(element.GetString(), words);
                    break;
                case System.Text.Json.JsonValueKind.Object:
                    foreach (var name in new[] { "word", "text", "name", "value", "content" })
                    {
                        if (element.TryGetProperty(name, out var nested))
                        {
                            AddSensitiveWordValues(nested, words);
                        }
                    }
                    break;
                case System.Text.Json.JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        AddSensitiveWordValues(item, words);
                    }
                    break;
            }
        }

        private static void AddSensitiveWordsFromText(string? text, List<string> words)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var trimmed = text.Trim();
            // Text that looks like a JSON object or array is parsed and walked; if parsing fails
            // it falls through to the plain-text match below.
            if ((trimmed.StartsWith("{") && trimmed.EndsWith("}")) ||
                (trimmed.StartsWith("[") && trimmed.EndsWith("]")))
            {
                try
                {
                    using var document = System.Text.Json.JsonDocument.Parse(trimmed);
                    AddSensitiveWordsFromJson(document.RootElement, words);
                    return;
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }

            // Takes everything after a 敏感词 or 违规词 label and a full-width or ASCII colon, to the
            // end of the text.
            var match = Regex.Match(
                trimmed,
                @"(?:敏感词|违规词)[：:]\s*(?<words>.+)$");
            if (!match.Success)
            {
                return;
            }

            // Splits on whitespace, ASCII and full-width commas, 、 and semicolons; e.g. 违规词: a，b;
            // c gives a, b and c.
            foreach (var word in Regex.Split(match.Groups["words"].Value, @"[\s,，、;；]+"))
            {
                AddSensitiveWordCandidate(word, words);
            }
        }

        private static void AddSensitiveWordCandidate(string? value, List<string> words)
        {
            // Trims whitespace, then strips surrounding quotes and brackets, e.g. ["word"] becomes
            // word; whitespace left inside after stripping is trimmed later in GetSensitiveWords.
            var candidate = value?.Trim().Trim('"', '\'', '[', ']', '{', '}');
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            words.Add(candidate);
        }

        /// <summary>
        /// Names, compared case-insensitively, whose values hold the flagged words themselves.
        /// </summary>
        private static bool IsSensitiveWordProperty(string propertyName)
        {
            return string.Equals(propertyName, "illegalTexts", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "illegalText", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "sensitiveWords", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "sensitiveWord", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "keywords", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "keyword", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "hitWords", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "hitWord", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "riskWords", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "riskWord", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Names whose values are searched as text for a labelled word list.
        /// </summary>
        private static bool IsMessageProperty(string propertyName)
        {
            return string.Equals(propertyName, "message", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "msg", StringComparison.OrdinalIgnoreCase);
        }
    }
}
