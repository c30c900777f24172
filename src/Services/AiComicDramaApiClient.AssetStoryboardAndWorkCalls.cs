/*
 * Wraps the comic-drama service's commands as static async calls for drawing and editing assets,
 * storyboards, script status and detail, final videos and subtitles, works, feedback, the privacy
 * link, feature flags and account closing. Many methods fill a RequestPayload with a command name
 * and numeric code, pass its Cmd, C and Param to SendNewAsync, and map the reply, replacing
 * missing strings with the input id or an empty string. The works calls go through legacy senders
 * that log the request and the response. The privacy link and account closing go through the SSL
 * business sender, and feature flags go through a private sender that encrypts and posts the body
 * itself. Local images are sent by a direct signed HTTP PUT after path and size checks, while the
 * feedback text goes through LegacyLoginApiClient.
 */
using CyteVel.Models;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace CyteVel.Services;

public static partial class AiComicDramaApiClient
{
    /// <summary>
    /// Asks the service to draw an image for one asset of a script and returns the picture URL, or
    /// an empty string when the reply carries none.
    /// </summary>
    public static async Task<string> OnlyDrawAssetImageAsync(
        string scriptId,
        int assetType,
        string? prompt,
        IReadOnlyList<string> referenceImageUrls,
        CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped and the rest trimmed, so a list of blanks counts as having no
        // references; for example [" a ", "", " "] becomes ["a"].
        var referenceUrls = referenceImageUrls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url.Trim())
            .ToArray();

        // Type is 2 when at least one reference URL survives the filter and 1 otherwise, and a
        // blank prompt is sent as null rather than as whitespace.
        var payload = new RequestPayload<OnlyDrawAssetImageRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13224,
            Cmd = "onlyDraw",
            Base = CreateBaseInfo(),
            Param = new OnlyDrawAssetImageRequest
            {
                ScriptId = scriptId,
                Prompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt,
                AssetType = assetType,
                Type = referenceUrls.Length > 0 ? 2 : 1,
                RefImageUrls = referenceUrls
            }
        };

        var data = await SendNewAsync<OnlyDrawAssetImageResponseData, OnlyDrawAssetImageRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
        // A missing PicUrl becomes an empty string, so callers never get null and must test for
        // empty to detect that no image came back.
        return data.PicUrl ?? string.Empty;
    }

    /// <summary>
    /// Creates an asset on a script. The name is sent as given, while the optional alias, prompt
    /// and confirmed image are each sent as null when blank.
    /// </summary>
    public static async Task<CreateAssetItem> AddAssetAsync(
        string scriptId,
        int assetType,
        string assetName,
        string? assetAlias,
        string? assetPrompt,
        string? affirmAssetImg = null,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<AddAssetRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13205,
            Cmd = "addAsset",
            Base = CreateBaseInfo(),
            Param = new AddAssetRequest
            {
                ScriptId = scriptId,
                AssetType = assetType,
                AssetName = assetName,
                AssetAlias = string.IsNullOrWhiteSpace(assetAlias) ? null : assetAlias,
                AssetPrompt = string.IsNullOrWhiteSpace(assetPrompt) ? null : assetPrompt,
                AffirmAssetImg = string.IsNullOrWhiteSpace(affirmAssetImg) ? null : affirmAssetImg
            }
        };

        var data = await SendNewAsync<AssetItemResponseData, AddAssetRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
        // MapAssetItem turns the reply into the CreateAssetItem returned here, and
        // UploadAssetImageAsync uses the same mapping.
        return MapAssetItem(data);
    }

    /// <summary>
    /// Attaches an image URL to an existing asset by id and returns the asset mapped from the
    /// reply.
    /// </summary>
    public static async Task<CreateAssetItem> UploadAssetImageAsync(
        long assetId,
        string imageUrl,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<UploadAssetImageRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13204,
            Cmd = "uploadAssetImg",
            Base = CreateBaseInfo(),
            Param = new UploadAssetImageRequest
            {
                AssetId = assetId,
                ImgUrl = imageUrl
            }
        };

        var data = await SendNewAsync<AssetItemResponseData, UploadAssetImageRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
        return MapAssetItem(data);
    }

    /// <summary>
    /// Edits an asset's name, alias and prompt, sending a blank alias or prompt as null. The reply
    /// is read only as raw JSON and then dropped.
    /// </summary>
    public static async Task UpdateAssetAsync(
        long assetId,
        string assetName,
        string? assetAlias,
        string? assetPrompt,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<UpdateAssetRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13202,
            Cmd = "updateAsset",
            Base = CreateBaseInfo(),
            Param = new UpdateAssetRequest
            {
                AssetId = assetId,
                AssetName = assetName,
                AssetAlias = string.IsNullOrWhiteSpace(assetAlias) ? null : assetAlias,
                AssetPrompt = string.IsNullOrWhiteSpace(assetPrompt) ? null : assetPrompt
            }
        };

        await SendNewAsync<JsonElement, UpdateAssetRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
    }

    /// <summary>
    /// Deletes one asset by id and returns no data, so the caller learns only whether the awaited
    /// call completed or threw.
    /// </summary>
    public static async Task DeleteAssetAsync(
        long assetId,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<DeleteAssetRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13206,
            Cmd = "deleteAsset",
            Base = CreateBaseInfo(),
            Param = new DeleteAssetRequest
            {
                AssetId = assetId
            }
        };

        await SendNewAsync<JsonElement, DeleteAssetRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
    }

    /// <summary>
    /// Starts storyboard generation of the given type for a script. The result holds the script id
    /// from the reply, or the input id when the reply has none.
    /// </summary>
    public static async Task<StoryboardTaskResult> GenerateStoryboardAsync(
        string scriptId,
        string type,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<StoryboardRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13218,
            Cmd = "scriptStoryboard",
            Base = CreateBaseInfo(),
            Param = new StoryboardRequest
            {
                Id = scriptId,
                Type = type
            }
        };

        var data = await SendNewAsync<ScriptIdResponseData, StoryboardRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
        return new StoryboardTaskResult
        {
            ScriptId = data.ScriptId ?? scriptId
        };
    }

    /// <summary>
    /// Reads the per-scene storyboard video list and maps each entry with MapStoryboardScene into
    /// an array in the order the reply gives.
    /// </summary>
    public static async Task<IReadOnlyList<StoryboardSceneItem>> GetStoryboardVideoListAsync(
        string scriptId,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<StoryboardVideoListRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13210,
            Cmd = "getStoryboardVideoList",
            Base = CreateBaseInfo(),
            Param = new StoryboardVideoListRequest
            {
                ScriptId = scriptId
            }
        };

        var data = await SendNewAsync<List<StoryboardSceneResponseData>, StoryboardVideoListRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);

        return data.Select(MapStoryboardScene).ToArray();
    }

    /// <summary>
    /// Reads a script's processing status; the task id comes only from the reply and stays empty if
    /// the reply has none.
    /// </summary>
    public static async Task<ScriptStatusResult> GetScriptStatusAsync(
        string scriptId,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<ScriptStatusRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13219,
            Cmd = "getScriptStatus",
            Base = CreateBaseInfo(),
            Param = new ScriptStatusRequest
            {
                Id = scriptId
            }
        };

        var data = await SendNewAsync<ScriptStatusResponseData, ScriptStatusRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);

        // Missing strings fall back to the input id or to empty strings. The content is picked by
        // FirstNotEmpty from five candidate fields, passed in the order ScriptContent, ScriptText,
        // Text, Content, Prompt.
        return new ScriptStatusResult
        {
            Id = data.Id ?? scriptId,
            TaskId = data.TaskId ?? string.Empty,
            Status = data.Status,
            StatusDescription = data.StatusDescription ?? string.Empty,
            MergedUrl = data.MergedUrl ?? string.Empty,
            ScriptName = data.ScriptName ?? string.Empty,
            ScriptContent = FirstNotEmpty(data.ScriptContent, data.ScriptText, data.Text, data.Content, data.Prompt)
        };
    }

    /// <summary>
    /// Looks up the works still running for a set of task ids. An empty list returns an empty array
    /// at once without any request.
    /// </summary>
    public static async Task<IReadOnlyList<WorkListItem>> GetRunningWorksAsync(
        IReadOnlyList<string> taskIds,
        CancellationToken cancellationToken = default)
    {
        if (taskIds.Count == 0)
        {
            return Array.Empty<WorkListItem>();
        }

        LogWorksLegacyRequest(13034, "getRunningTask", taskIds);
        // The task ids go out as a plain array parameter, and the request and response are logged
        // around the call under the same code and command.
        var response = await SendLegacyAsync<List<LegacyWorkRecordData>>(
            13034,
            "getRunningTask",
            taskIds.ToArray(),
            cancellationToken);
        LogWorksLegacyResponse(13034, "getRunningTask", response.Data);
        // A null Data is treated as an empty list, so the caller gets an empty array instead of a
        // failure inside Select.
        var data = response.Data ?? new List<LegacyWorkRecordData>();
        return data.Select(MapWorkListItem).ToArray();
    }

    /// <summary>
    /// Renames a work through the works legacy sender, sending the id and the new name as a
    /// dictionary. The reply data is only logged.
    /// </summary>
    public static async Task RenameWorkAsync(string id, string taskName, CancellationToken cancellationToken = default)
    {
        var param = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["taskName"] = taskName
        };
        LogWorksLegacyRequest(1037, "editTaskName", param);
        var response = await SendWorksLegacyAsync<JsonElement>(1037, "editTaskName", param, cancellationToken);
        LogWorksLegacyResponse(1037, "editTaskName", response.Data);
    }

    /// <summary>
    /// Sends the same id and name pair as RenameWorkAsync under another code and command. The reply
    /// is only logged.
    /// </summary>
    public static async Task DeleteWorkAsync(string id, string taskName, CancellationToken cancellationToken = default)
    {
        var param = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["taskName"] = taskName
        };
        LogWorksLegacyRequest(1038, "deleteTask", param);
        var response = await SendWorksLegacyAsync<JsonElement>(1038, "deleteTask", param, cancellationToken);
        LogWorksLegacyResponse(1038, "deleteTask", response.Data);
    }

    /// <summary>
    /// Deletes a script through SendNewAsync with the command and code passed directly rather than
    /// through a RequestPayload. The returned JSON is serialized into the log, and nothing is
    /// returned.
    /// </summary>
    public static async Task DeleteComicScriptCascadeAsync(
        string scriptId,
        CancellationToken cancellationToken = default)
    {
        var param = new DeleteScriptCascadeRequest
        {
            Id = scriptId
        };
        var data = await SendNewAsync<JsonElement, DeleteScriptCascadeRequest>(
            "deleteScriptCascade",
            13229,
            param,
            cancellationToken);
        AppLogger.Info($"WORKS_DELETE_SCRIPT_CASCADE_RESPONSE. c=13229, cmd=deleteScriptCascade, scriptId={scriptId}, data={JsonSerializer.Serialize(data, JsonOptions)}");
    }

    /// <summary>
    /// Uploads a local image with a signed HTTP PUT and returns the URL it was put to. An empty
    /// path throws ArgumentException, and a missing file throws FileNotFoundException before any
    /// network call.
    /// </summary>
    public static async Task<string> UploadComplaintImageAsync(string localFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(localFilePath))
        {
            throw new ArgumentException("图片路径不能为空。", nameof(localFilePath));
        }

        if (!File.Exists(localFilePath))
        {
            throw new FileNotFoundException("未找到要上传的图片。", localFilePath);
        }

        // The size is checked before the file is read into memory, so an oversized file is
        // rejected without being loaded.
        EnsureLocalImageUploadSizeAllowed(localFilePath);

        // The key, URL, content type and date are computed first because the Authorization value
        // is built from the method, content type, date and key. The same date string must then go
        // in the Date header.
        var objectKey = BuildComplaintUploadKey(localFilePath);
        var requestUrl = BuildComplaintUploadUrl(objectKey);
        var contentType = GetComplaintImageContentType(localFilePath);
        // The "r" specifier gives the RFC 1123 form used by HTTP Date headers, taken here from
        // UTC.
        var requestDate = DateTimeOffset.UtcNow.ToString("r", CultureInfo.InvariantCulture);
        var authorization = BuildOssAuthorization("PUT", contentType, requestDate, objectKey);
        var content = await File.ReadAllBytesAsync(localFilePath, cancellationToken);

        AppLogger.Info($"COMPLAINT_UPLOAD_REQUEST. url={requestUrl}, file={localFilePath}, objectKey={objectKey}, contentType={contentType}, contentLength={content.Length}");

        using var request = new HttpRequestMessage(HttpMethod.Put, requestUrl);
        // TryAddWithoutValidation keeps both header strings exactly as computed, so the Date sent
        // matches the date that was signed.
        request.Headers.TryAddWithoutValidation("Date", requestDate);
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Content = new ByteArrayContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        // The body is read and logged before EnsureSuccessStatusCode so that a failed upload's
        // reply still reaches the log. A non-success status then throws HttpRequestException.
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        AppLogger.Info($"COMPLAINT_UPLOAD_RESPONSE. url={requestUrl}, status={(int)response.StatusCode} {response.StatusCode}, body={responseText}");
        response.EnsureSuccessStatusCode();

        // On success the request URL itself is returned, and no address is read from the response
        // body.
        return requestUrl;
    }

    /// <summary>
    /// Delegates to UploadComplaintImageAsync, so it has the same checks, the same upload target
    /// and the same return value.
    /// </summary>
    public static Task<string> UploadLocalImageAsync(string localFilePath, CancellationToken cancellationToken = default)
    {
        return UploadComplaintImageAsync(localFilePath, cancellationToken);
    }

    /// <summary>
    /// Throws InvalidOperationException with a size message when the file is larger than
    /// MaxLocalImageUploadBytes, while a file exactly at the limit passes. FileInfo.Length throws
    /// FileNotFoundException for a missing file.
    /// </summary>
    public static void EnsureLocalImageUploadSizeAllowed(string localFilePath)
    {
        var fileSize = new FileInfo(localFilePath).Length;
        if (fileSize > MaxLocalImageUploadBytes)
        {
            throw new InvalidOperationException(BuildLocalImageUploadSizeLimitMessage(fileSize));
        }
    }

    /// <summary>
    /// Combines the configured megabyte limit with the actual size formatted by FormatFileSize.
    /// </summary>
    public static string BuildLocalImageUploadSizeLimitMessage(long fileSizeBytes)
    {
        return $"图片文件大小不能超过 {MaxLocalImageUploadMegabytes}MB，当前文件约 {FormatFileSize(fileSizeBytes)}。";
    }

    /// <summary>
    /// Divides by 1024 twice and keeps up to two decimals, so 5,767,168 bytes prints 5.5MB and
    /// 1,048,576 prints 1MB. The current culture decides the decimal separator.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        return $"{bytes / 1024d / 1024d:0.##}MB";
    }

    /// <summary>
    /// Submits the feedback text, an optional contact and image URLs through LegacyLoginApiClient.
    /// Blank URLs are dropped and the rest trimmed before both the log line and the send.
    /// </summary>
    public static async Task SubmitComplaintAsync(
        string advice,
        string? contact,
        IReadOnlyList<string> imageUrls,
        CancellationToken cancellationToken = default)
    {
        var item = imageUrls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url.Trim())
            .ToArray();

        // The anonymous object feeds only the request log line, and the same values are passed one
        // by one to SubmitFeedbackAsync.
        var payload = new
        {
            title = "意见反馈",
            type = "意见反馈",
            advice,
            contact,
            url = item
        };
        AppLogger.Info($"COMPLAINT_SUBMIT_REQUEST. route=LoginApiService.SendAdvice, c=10501, cmd=SendAdvice, payload={JsonSerializer.Serialize(payload, JsonOptions)}");
        await LegacyLoginApiClient.SubmitFeedbackAsync("意见反馈", "意见反馈", advice, contact, item, cancellationToken);
        // This line is written whenever SubmitFeedbackAsync returns. If that call throws, the
        // exception propagates and no response line is logged.
        AppLogger.Info($"COMPLAINT_SUBMIT_RESPONSE. route=LoginApiService.SendAdvice, code=0, status=success");
    }

    /// <summary>
    /// Fetches policy info through the SSL business sender with an empty parameter set, then
    /// searches the reply for a privacy URL under several key spellings.
    /// </summary>
    public static async Task<string> GetPrivacyPolicyUrlAsync(
        CancellationToken cancellationToken = default)
    {
        var data = await SendSslBizAsync<JsonElement>(
            1180,
            "UserPolicyInfo",
            new Dictionary<string, object?>(),
            cancellationToken);

        AppLogger.Info($"SETTINGS_PRIVACY_POLICY_RESPONSE. c=1180, cmd=UserPolicyInfo, data={data}");

        var privacyKeys = new[]
        {
            "privacyurl",
            "privacyUrl",
            "privacy_url",
            "policyurl",
            "policyUrl",
            "policy_url",
            "privacyagreementurl",
            "privacyAgreementUrl",
            "ysurl",
            "privateurl",
            "privateUrl",
            "h5privacyurl",
            "h5PrivacyUrl"
        };

        // The keys are tried first with the "data" path argument and then directly on the reply.
        // If neither yields a value, an empty string is returned instead of throwing.
        if (TryReadString(data, "data", privacyKeys, out var url)
            || TryReadString(data, privacyKeys, out url))
        {
            return url;
        }

        return string.Empty;
    }

    /// <summary>
    /// Fetches the feature-flag configuration, throws when the reply carries a code other than "0",
    /// and otherwise deserializes the whole reply into GrayControlConfig.
    /// </summary>
    public static async Task<GrayControlConfig> GetGrayControlAsync(CancellationToken cancellationToken = default)
    {
        // The timestamp is in Unix seconds. It goes both into the URL and into EncryptNew, so one
        // value has to serve both.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var data = await SendGrayControlAsync<JsonElement>(
            10301,
            "GrayControl",
            timestamp,
            cancellationToken);

        AppLogger.Info($"GRAY_CONTROL_RESPONSE. c=10301, cmd={"GrayControl"}, data={data.GetRawText()}");
        // A reply with no readable code passes, as does "0" compared ignoring case. For any other
        // code, the message comes from msg or message, or is a text with the code when those are
        // missing or blank.
        if (TryReadString(data, new[] { "code" }, out var code) && !string.Equals(code, "0", StringComparison.OrdinalIgnoreCase))
        {
            var message = TryReadString(data, new[] { "msg", "message" }, out var errorMessage)
                ? errorMessage
                : "GrayControl failed. code=" + code;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "GrayControl failed. code=" + code : message);
        }

        // A null deserialization result yields a default GrayControlConfig rather than null.
        return JsonSerializer.Deserialize<GrayControlConfig>(data.GetRawText(), JsonOptions)
            ?? new GrayControlConfig();
    }

    /// <summary>
    /// Builds a query-style URL and encrypts a cmd/base/param payload with EncryptNew using the
    /// code, app id and timestamp. It then posts the result as JSON text and deserializes the
    /// trimmed reply as TData.
    /// </summary>
    private static async Task<TData> SendGrayControlAsync<TData>(
        int cCode,
        string commandName,
        long timestamp,
        CancellationToken cancellationToken)
    {
        var url = AppConfig.ResolveServerUrl($"https://biz.service.example/biz/base/api/c={cCode}&v=9.0&a={AppConfig.AppId}&t={timestamp}");
        var urlParams = BuildUrlParams(url);

        var payload = new Dictionary<string, object?>
        {
            ["cmd"] = commandName,
            ["base"] = CreateNewBaseInfo(),
            ["param"] = new Dictionary<string, object?>()
        };
        // Base and param are serialized again on their own only for the log line.
        var payloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        var baseJson = JsonSerializer.Serialize(payload["base"], JsonOptions);
        var paramJson = JsonSerializer.Serialize(payload["param"], JsonOptions);
        var encryptedBody = EncryptNew(payloadJson, cCode, AppConfig.AppId, timestamp);
        AppLogger.Info($"GRAY_CONTROL_REQUEST. c={cCode}, cmd={commandName}, url={url}, urlParams={urlParams}, timestamp={timestamp}, base={baseJson}, param={paramJson}, payload={payloadJson}, body={encryptedBody}");
        using var content = new StringContent(encryptedBody, Encoding.UTF8, "application/json");
        using var response = await HttpClient.PostAsync(url, content, cancellationToken);
        // The reply is trimmed before the emptiness check and before parsing, so a reply of only
        // whitespace counts as empty.
        var rawResponse = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        AppLogger.Info($"GRAY_CONTROL_RESPONSE_RAW. c={cCode}, cmd={commandName}, url={url}, urlParams={urlParams}, status={(int)response.StatusCode} {response.StatusCode}, rawLength={rawResponse.Length}, raw={rawResponse}");
        // The raw reply is logged before the status check, so failed calls still leave their body
        // in the log.
        response.EnsureSuccessStatusCode();

        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            throw new InvalidOperationException("GrayControl returned an empty response.");
        }

        try
        {
            // A JSON literal null deserializes to null and becomes an InvalidOperationException.
            // Malformed JSON is logged with a preview built with length 160 and rethrown
            // unchanged.
            var data = JsonSerializer.Deserialize<TData>(rawResponse, JsonOptions)
                ?? throw new InvalidOperationException("GrayControl returned an empty payload.");
            AppLogger.Info($"GRAY_CONTROL_RESPONSE_DATA. c={cCode}, cmd={commandName}, data={JsonSerializer.Serialize(data, JsonOptions)}");
            return data;
        }
        catch (JsonException ex)
        {
            AppLogger.Error($"GRAY_CONTROL_DESERIALIZE_FAILED. c={cCode}, cmd={commandName}, rawPreview={CreatePreview(rawResponse, 160)}", ex);
            throw;
        }
    }

    /// <summary>
    /// Closes the account through the SSL business sender with unregister type "unified". A reply
    /// that IsSslBizSuccess rejects becomes an InvalidOperationException whose text comes from
    /// GetSslBizErrorMessage, which is given a fallback message.
    /// </summary>
    public static async Task UnregisterUserAsync(
        CancellationToken cancellationToken = default)
    {
        var data = await SendSslBizAsync<JsonElement>(
            1037,
            "UserUnregister",
            new Dictionary<string, object?>
            {
                ["unregistertype"] = "unified"
            },
            cancellationToken);

        AppLogger.Info($"SETTINGS_UNREGISTER_RESPONSE. c=1037, cmd=UserUnregister, data={data}");

        if (IsSslBizSuccess(data))
        {
            return;
        }

        var message = GetSslBizErrorMessage(data, "账号注销失败。");
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Requests the merge of a script's storyboard clips and returns the script id from the reply,
    /// or the input id when the reply has none.
    /// </summary>
    public static async Task<StoryboardTaskResult> MergeStoryboardVideoAsync(
        string scriptId,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<ScriptIdRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13211,
            Cmd = "mergeStoryboardVideo",
            Base = CreateBaseInfo(),
            Param = new ScriptIdRequest
            {
                ScriptId = scriptId
            }
        };

        var data = await SendNewAsync<ScriptIdResponseData, ScriptIdRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
        return new StoryboardTaskResult
        {
            ScriptId = data.ScriptId ?? scriptId
        };
    }

    /// <summary>
    /// Reads a script by id with an optional task id, sending a blank task id as null. Id prefers
    /// ScriptId, then Id, then the input, and a missing TaskId falls back to the task id sent, or
    /// empty.
    /// </summary>
    public static async Task<ScriptStatusResult> GetScriptDetailAsync(
        string scriptId,
        string? taskId = null,
        CancellationToken cancellationToken = default)
    {
        var requestTaskId = !string.IsNullOrWhiteSpace(taskId) ? taskId : null;
        var payload = new RequestPayload<ScriptStatusRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13200,
            Cmd = "getScript",
            Base = CreateBaseInfo(),
            Param = new ScriptStatusRequest
            {
                Id = scriptId,
                TaskId = requestTaskId
            }
        };

        var data = await SendNewAsync<ScriptStatusResponseData, ScriptStatusRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);

        return new ScriptStatusResult
        {
            Id = data.ScriptId ?? data.Id ?? scriptId,
            TaskId = data.TaskId ?? requestTaskId ?? string.Empty,
            Status = data.Status,
            StatusDescription = data.StatusDescription ?? string.Empty,
            MergedUrl = data.MergedUrl ?? string.Empty,
            ScriptName = data.ScriptName ?? string.Empty,
            ScriptContent = FirstNotEmpty(data.ScriptContent, data.ScriptText, data.Text, data.Content, data.Prompt)
        };
    }

    /// <summary>
    /// Uses the same command and code as GetScriptDetailAsync but queries by task id alone, with Id
    /// null. A missing id in the reply becomes an empty string, and a missing TaskId becomes the
    /// given task id.
    /// </summary>
    public static async Task<ScriptStatusResult> GetScriptDetailByTaskIdAsync(
        string taskId,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<ScriptStatusRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13200,
            Cmd = "getScript",
            Base = CreateBaseInfo(),
            Param = new ScriptStatusRequest
            {
                Id = null,
                TaskId = taskId
            }
        };

        var data = await SendNewAsync<ScriptStatusResponseData, ScriptStatusRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);

        return new ScriptStatusResult
        {
            Id = data.ScriptId ?? data.Id ?? string.Empty,
            TaskId = data.TaskId ?? taskId,
            Status = data.Status,
            StatusDescription = data.StatusDescription ?? string.Empty,
            MergedUrl = data.MergedUrl ?? string.Empty,
            ScriptName = data.ScriptName ?? string.Empty,
            ScriptContent = FirstNotEmpty(data.ScriptContent, data.ScriptText, data.Text, data.Content, data.Prompt)
        };
    }

    /// <summary>
    /// Submits the final video job with subtitles switched on or off and an untyped font parameter
    /// object passed through as is. It returns the script id from the reply or the input one.
    /// </summary>
    public static async Task<FinalVideoSubmitResult> SubmitFinalVideoAsync(
        string scriptId,
        string scriptName,
        bool enableSrt,
        object? fontParam,
        CancellationToken cancellationToken = default)
    {
        var payload = new RequestPayload<FinalVideoSubmitRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0m,
            C = 13215,
            Cmd = "scriptAddSrt",
            Base = CreateBaseInfo(),
            Param = new FinalVideoSubmitRequest
            {
                ScriptId = scriptId,
                ScriptName = scriptName,
                EnableSrt = enableSrt,
                FontParam = fontParam
            }
        };

        var data = await SendNewAsync<ScriptIdResponseData, FinalVideoSubmitRequest>(
            payload.Cmd,
            payload.C,
            payload.Param,
            cancellationToken);
        return new FinalVideoSubmitResult
        {
            ScriptId = data.ScriptId ?? scriptId
        };
    }

    /// <summary>
    /// Asks for a subtitle preview of the text with the given font parameters and returns the
    /// server path, or an empty string when the reply has none.
    /// </summary>
    public static async Task<string> PreviewSubtitleAsync(
        string text,
        object? fontParam,
        CancellationToken cancellationToken = default)
    {
        var data = await SendNewAsync<SubtitlePreviewResponseData, SubtitlePreviewRequest>(
            "previewSubtitle",
            13006,
            new SubtitlePreviewRequest
            {
                Text = text,
                FontParam = fontParam
            },
            cancellationToken);
        return data.ServerPath ?? string.Empty;
    }
}
