/*
 * Wraps the remote comic-drama service as static async calls. Each call builds a numeric command
 * id, a command name and a parameter set, sends them through SendLegacyAsync, SendSynthAsync or
 * SendNewAsync, and maps the reply into app model objects. Legacy and synth replies carry their
 * payload in a wrapper (Data, or Items plus UrlPrefix), while new-protocol calls get the payload
 * type directly. The script and asset calls chain together: extraction may fall back to
 * GetScriptDetailAsync and then GetAssetStoreListAsync, re-extraction ends with an asset-list
 * refetch, and reference drawing drops to plain drawing when no usable references remain.
 */
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyteVel.Models;
using MediaColor = System.Windows.Media.Color;

namespace CyteVel.Services;

public static partial class AiComicDramaApiClient
{
    private static readonly string BaseUrl = AppConfig.ResolveServerUrl("https://bizt.example/api/api.php?v=4.0");
    private static readonly string NewBaseUrl = AppConfig.ResolveServerUrl("https://ser.example/tuiwen/tts/api");
    private static readonly string FeedbackApiBaseUrl = AppConfig.ResolveServerUrl("https://feedback.example");
    private const string ComplaintUploadEndpoint = "https://oss-cn-qingdao.aliyuncs.com";
    private const string ComplaintUploadBucketName = "webtts";
    private const string ComplaintUploadRootDir = "android/image/";
    private const string ComplaintUploadAccessKeyId = "YOUR_ACCESS_KEY_ID";
    private const string ComplaintUploadAccessKeySecret = "YOUR_ACCESS_KEY_SECRET";
    /// <summary>
    /// Public so callers can show the limit in megabytes; the byte value below is derived from it.
    /// </summary>
    public const int MaxLocalImageUploadMegabytes = 24;
    /// <summary>
    /// The 1024L factors force long arithmetic, so 24 becomes 24 × 1024 × 1024 = 25,165,824 bytes
    /// without any int intermediate.
    /// </summary>
    private const long MaxLocalImageUploadBytes = MaxLocalImageUploadMegabytes * 1024L * 1024L;

    /// <summary>
    /// Sends an empty parameter dictionary and keeps only TypeId and Name from each returned type.
    /// </summary>
    public static async Task<IReadOnlyList<ComicDramaCategory>> GetCategoriesAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<CategoryResponseData>(1302, "AiComicDramaType", new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        return response.Data.Types.Select(type => new ComicDramaCategory
        {
            TypeId = type.TypeId,
            Name = type.Name
        }).ToArray();
    }

    /// <summary>
    /// page and pageSize are sent unchanged as "page" and "pagesize"; no range check is done here,
    /// so the server decides what out-of-range values return.
    /// </summary>
    public static async Task<IReadOnlyList<ComicDramaSample>> GetSamplesAsync(string typeId, int page = 1, int pageSize = 10, CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<SampleResponseData>(
            1303,
            "AiComicDrama",
            new Dictionary<string, object?>
            {
                ["typeid"] = typeId,
                ["page"] = page,
                ["pagesize"] = pageSize
            },
            cancellationToken).ConfigureAwait(false);

        // Besides the copied fields, each sample gets three derived presentation values:
        // PromptPreview from the prompt text, BadgeText from the whole item, and
        // EstimatedCardHeight from the video ratio.
        return response.Data.List.Select(item => new ComicDramaSample
        {
            Id = item.Id,
            Name = item.Name,
            CoverUrl = item.CoverUrl,
            VideoUrl = item.VideoUrl,
            ViewCount = item.ViewCount,
            VideoRatio = item.VideoRatio,
            Prompt = item.Prompt,
            PromptPreview = BuildPromptPreview(item.Prompt),
            StyleId = item.StyleId,
            BadgeText = BuildBadgeText(item),
            EstimatedCardHeight = EstimateCardHeight(item.VideoRatio)
        }).ToArray();
    }

    /// <summary>
    /// Uses the same command (1197, GetSampleDict) as GetSubtitleStyleOptionsAsync; only the
    /// "content" value selects which dictionary comes back.
    /// </summary>
    public static async Task<IReadOnlyList<VideoStyleTemplate>> GetAiComicStyleTemplatesAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<List<AiComicStyleItem>>(
            1197,
            "GetSampleDict",
            new Dictionary<string, object?>
            {
                ["content"] = "AiComicStyle",
                ["appid"] = string.Empty
            },
            cancellationToken).ConfigureAwait(false);

        // Entries with a blank name are dropped. The numeric StyleId is turned into a string, the
        // name is trimmed, and a null description or image URL becomes an empty string.
        return response.Data
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .Select(item => new VideoStyleTemplate
            {
                StyleId = item.StyleId.ToString(),
                Name = item.Name!.Trim(),
                Description = item.Description ?? string.Empty,
                ImageUrl = item.ImageUrl ?? string.Empty
            })
            .ToArray();
    }

    /// <summary>
    /// Builds subtitle style choices from the "videoAddSubtitles" dictionary. Entries without an
    /// icon are dropped, and the first remaining entry is marked selected.
    /// </summary>
    public static async Task<IReadOnlyList<SubtitleOptionItem>> GetSubtitleStyleOptionsAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<List<SubtitleStyleDictItem>>(
            1197,
            "GetSampleDict",
            new Dictionary<string, object?>
            {
                ["content"] = "videoAddSubtitles",
                ["appid"] = string.Empty
            },
            cancellationToken).ConfigureAwait(false);

        // The icon filter runs before the indexed Select, so indexes count kept items only. With
        // three entries where the second has no icon, the third gets index 1, Value "style-1" and,
        // if it has no name, the numbered fallback label with 2. A blank color gives white text,
        // and OutlineRatio is 0.2 only when a border color is present.
        return response.Data
            .Where(item => !string.IsNullOrWhiteSpace(item.Icon))
            .Select((item, index) => new SubtitleOptionItem
            {
                Label = string.IsNullOrWhiteSpace(item.Name) ? $"样式{index + 1}" : item.Name!.Trim(),
                Value = $"style-{index}",
                ImageUrl = item.Icon?.Trim() ?? string.Empty,
                Foreground = string.IsNullOrWhiteSpace(item.Color) ? "#FFFFFF" : item.Color!.Trim(),
                OutlineColor = item.BorderColor?.Trim() ?? string.Empty,
                OutlineRatio = string.IsNullOrWhiteSpace(item.BorderColor) ? 0d : 0.2,
                HighlightColor = item.HighlightColor?.Trim() ?? string.Empty,
                IsSelected = index == 0
            })
            .ToArray();
    }

    /// <summary>
    /// Fetches a single page of at most 100 fonts, so fonts beyond the first 100 on the server are
    /// not listed.
    /// </summary>
    public static async Task<IReadOnlyList<SubtitleOptionItem>> GetSubtitleFontOptionsAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendSynthAsync<SubtitleFontListResponseData>(
            1077,
            "listFontFamily",
            new Dictionary<string, object?>
            {
                ["pageNo"] = 1,
                ["pageSize"] = 100
            },
            cancellationToken).ConfigureAwait(false);

        // An item is kept when it has either a font name or a code, so a result may lack one of
        // the two.
        return response.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.FontName) || !string.IsNullOrWhiteSpace(item.Code))
            .Select((item, index) =>
            {
                var fontName = item.FontName?.Trim() ?? string.Empty;
                var fontCode = item.Code?.Trim() ?? string.Empty;
                // The preview URL is preferred over the image URL, and either one is combined with
                // the response-wide UrlPrefix by BuildAbsoluteUrl.
                var imageUrl = BuildAbsoluteUrl(response.UrlPrefix, item.PreviewUrl ?? item.ImageUrl);

                // When the code is blank, Value falls back to "font-{index}" so every option still
                // has a distinct value. The preview font family is resolved from name and code,
                // with Microsoft YaHei UI as the fallback family.
                return new SubtitleOptionItem
                {
                    Label = string.IsNullOrWhiteSpace(fontName) ? $"字体{index + 1}" : fontName,
                    Value = string.IsNullOrWhiteSpace(fontCode) ? $"font-{index}" : fontCode,
                    ImageUrl = imageUrl,
                    FontCode = fontCode,
                    FontName = fontName,
                    PreviewFontFamily = SubtitleFontPreviewResolver.Resolve(fontName, "Microsoft YaHei UI", fontCode),
                    IsSelected = index == 0
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Fetches the gender list and the category list for one resource library, chosen by
    /// belongType.
    /// </summary>
    public static async Task<ComicDramaResourceTypeBundle> GetComicDramaResourceTypesAsync(int belongType, CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<ComicDramaResourceTypeResponseData>(
            1350,
            "ComicDramaResourceType",
            new Dictionary<string, object?>
            {
                ["belongtype"] = belongType
            },
            cancellationToken).ConfigureAwait(false);

        // A null Data is replaced by a fresh instance, so the mapping below runs on that object's
        // defaults instead of dereferencing null.
        var data = response.Data ?? new ComicDramaResourceTypeResponseData();
        // The reply may put categories under either of two lists; Categories wins when it has any
        // entries, otherwise Types is used.
        var categories = (data.Categories.Count > 0 ? data.Categories : data.Types)
            .Select(item => new ComicDramaResourceCategory
            {
                TypeId = item.TypeId,
                Name = item.Name
            })
            .ToArray();

        return new ComicDramaResourceTypeBundle
        {
            Genders = data.Genders.ToArray(),
            Categories = categories
        };
    }

    /// <summary>
    /// All filters are sent on every call, including the empty keyword and typeId and a gender of
    /// 0.
    /// </summary>
    public static async Task<ComicDramaResourcePage> GetComicDramaResourcesAsync(int belongType, int page = 1, int pageSize = 10, string keyword = "", string typeId = "", int gender = 0, CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<ComicDramaResourceListResponseData>(
            1351,
            "ComicDramaResource",
            new Dictionary<string, object?>
            {
                ["belongtype"] = belongType,
                ["page"] = page,
                ["pagesize"] = pageSize,
                ["keyword"] = keyword,
                ["typeid"] = typeId,
                ["gender"] = gender
            },
            cancellationToken).ConfigureAwait(false);

        var data = response.Data ?? new ComicDramaResourceListResponseData();
        var items = data.List.Select(item =>
        {
            // The server sends the id as text; a null or non-numeric id maps to 0, so several
            // items can end up sharing Id 0.
            var resourceId = long.TryParse(item.Id, out var parsedId) ? parsedId : 0L;
            // IsCollected is true only when IsCollect is exactly 1.
            return new ComicDramaResourceItem
            {
                Id = resourceId,
                Name = item.Name,
                CoverUrl = item.CoverUrl ?? string.Empty,
                TypeId = item.TypeId ?? string.Empty,
                Gender = item.Gender ?? string.Empty,
                IsCollected = item.IsCollect == 1
            };
        }).ToArray();

        // The log records the first item's id, name and cover; on an empty page these fall back to
        // 0 and empty strings.
        AppLogger.Info($"AiComicDramaApiClient.GetComicDramaResourcesAsync success. belongType={belongType}, page={page}, pageSize={pageSize}, keyword={keyword}, typeId={typeId}, gender={gender}, total={data.Total}, itemCount={items.Length}, firstId={items.FirstOrDefault()?.Id ?? 0L}, firstTitle={items.FirstOrDefault()?.Name ?? string.Empty}, firstCoverUrl={items.FirstOrDefault()?.CoverUrl ?? string.Empty}");

        return new ComicDramaResourcePage
        {
            Total = data.Total,
            Items = items
        };
    }

    /// <summary>
    /// Shares command 1352 with UpdateComicDramaResourceCollectionAsync; the "list" action makes it
    /// return the user's favourites instead of changing them.
    /// </summary>
    public static async Task<ComicDramaResourcePage> GetComicDramaResourceCollectionsAsync(int belongType, int page = 1, int pageSize = 10, string keyword = "", string typeId = "", int gender = 0, CancellationToken cancellationToken = default)
    {
        var response = await SendLegacyAsync<ComicDramaResourceListResponseData>(
            1352,
            "ComicDramaResourceCollect",
            new Dictionary<string, object?>
            {
                ["action"] = "list",
                ["belongtype"] = belongType,
                ["page"] = page,
                ["pagesize"] = pageSize,
                ["keyword"] = keyword,
                ["typeid"] = typeId,
                ["gender"] = gender
            },
            cancellationToken).ConfigureAwait(false);

        var data = response.Data ?? new ComicDramaResourceListResponseData();
        var items = data.List.Select(item =>
        {
            var resourceId = long.TryParse(item.Id, out var parsedId) ? parsedId : 0L;
            // IsCollected is forced to true because every item in this list comes from the
            // favourites list itself.
            return new ComicDramaResourceItem
            {
                Id = resourceId,
                Name = item.Name,
                CoverUrl = item.CoverUrl ?? string.Empty,
                TypeId = item.TypeId ?? string.Empty,
                Gender = item.Gender ?? string.Empty,
                IsCollected = true
            };
        }).ToArray();

        AppLogger.Info($"AiComicDramaApiClient.GetComicDramaResourceCollectionsAsync success. belongType={belongType}, page={page}, pageSize={pageSize}, keyword={keyword}, typeId={typeId}, gender={gender}, total={data.Total}, itemCount={items.Length}, firstId={items.FirstOrDefault()?.Id ?? 0L}, firstTitle={items.FirstOrDefault()?.Name ?? string.Empty}, firstCoverUrl={items.FirstOrDefault()?.CoverUrl ?? string.Empty}");

        return new ComicDramaResourcePage
        {
            Total = data.Total,
            Items = items
        };
    }

    /// <summary>
    /// action is passed to the server as given, together with the resource id and its library type.
    /// The reply is read as a JsonElement and discarded, so the caller gets no result beyond the
    /// task completing or failing.
    /// </summary>
    public static async Task UpdateComicDramaResourceCollectionAsync(string action, int belongType, long resourceId, CancellationToken cancellationToken = default)
    {
        await SendLegacyAsync<JsonElement>(
            1352,
            "ComicDramaResourceCollect",
            new Dictionary<string, object?>
            {
                ["action"] = action,
                ["resourceid"] = resourceId,
                ["belongtype"] = belongType
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The default statusList asks for status codes 3 through 12 as one comma-separated string.
    /// </summary>
    public static async Task<ScriptAssetFolderPage> GetScriptAssetFoldersAsync(int page = 1, int pageSize = 20, string statusList = "3,4,5,6,7,8,9,10,11,12", CancellationToken cancellationToken = default)
    {
        var request = new RequestPayload<ScriptListRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0M,
            C = 13212,
            Cmd = "getScriptList",
            Base = CreateBaseInfo(),
            Param = new ScriptListRequest
            {
                PageNum = page,
                PageSize = pageSize,
                StatusList = statusList
            }
        };

        AppLogger.Info($"WORKS_SCRIPT_LIST_REQUEST. c=13212, cmd=getScriptList, pageNum={page}, pageSize={pageSize}, statusList={statusList}");

        // Only Cmd, C and Param from the payload object are passed to SendNewAsync.
        var response = await SendNewAsync<ScriptListResponseData, ScriptListRequest>(
            request.Cmd,
            request.C,
            request.Param,
            cancellationToken).ConfigureAwait(false);

        // Logs the whole serialized reply, so large lists make long log lines.
        AppLogger.Info($"WORKS_SCRIPT_LIST_RESPONSE. c=13212, cmd=getScriptList, total={response.Total}, data={JsonSerializer.Serialize(response, JsonOptions)}");

        // Null text fields become empty strings so the UI models never hold null for them.
        return new ScriptAssetFolderPage
        {
            Total = response.Total,
            Items = response.List.Select(item => new ScriptAssetFolder
            {
                Id = item.Id,
                ScriptName = item.ScriptName ?? string.Empty,
                CreateTime = item.CreateTime ?? string.Empty,
                Status = item.Status,
                MergedUrl = item.MergedUrl ?? string.Empty,
                CoverUrl = item.CoverUrl ?? string.Empty,
                FailureReason = item.FailureReason ?? string.Empty
            }).ToArray()
        };
    }

    /// <summary>
    /// The reply can come in two shapes: a finished asset list, or a descriptor of a still-running
    /// script task. Each shape is tried in turn, and an exception is thrown if neither fits.
    /// </summary>
    public static async Task<ComicAssetBundle> ExtractScriptAssetsAsync(string scriptContent, string style, string stylePrompt, string ratio, int videoQuality, string fcode = "fvid1201", CancellationToken cancellationToken = default)
    {
        var request = new RequestPayload<ExtractScriptAssetsRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0M,
            C = 13201,
            Cmd = "extractScriptAssets",
            Base = CreateBaseInfo(),
            Param = new ExtractScriptAssetsRequest
            {
                ScriptContent = scriptContent,
                Style = style,
                StylePrompt = stylePrompt,
                Ratio = ratio,
                VideoQuality = videoQuality,
                FCode = fcode
            }
        };

        // Read as a raw JsonElement because the reply's shape is not known until it has been
        // inspected.
        var response = await SendNewAsync<JsonElement, ExtractScriptAssetsRequest>(
            request.Cmd,
            request.C,
            request.Param,
            cancellationToken).ConfigureAwait(false);
        // An error code inside the payload is checked first, so an error object is never mistaken
        // for either success shape.
        ThrowIfNestedBusinessError(response, request.Cmd);

        try
        {
            var mappedResponse = JsonSerializer.Deserialize<AssetStoreResponseData>(response, JsonOptions);
            // Deserializing succeeding is not enough, because an unrelated object can still map
            // onto the type with default values; LooksLikeAssetStoreResponse must also confirm the
            // shape.
            if (mappedResponse is not null && LooksLikeAssetStoreResponse(response))
            {
                return MapAssetBundle(mappedResponse);
            }
        }
        catch (JsonException)
        {
        }

        // A JsonException in the first attempt is swallowed so that this second shape still gets
        // tried.
        try
        {
            var taskInfo = JsonSerializer.Deserialize<ScriptListItem>(response, JsonOptions);
            // A non-blank Id marks a running task. Its detail is fetched to learn the script id,
            // and the task id is kept when the detail has no id. The assets for that script are
            // then loaded with no type filter.
            if (!string.IsNullOrWhiteSpace(taskInfo?.Id))
            {
                AppLogger.Info($"AiComicDramaApiClient extractScriptAssets returned running task. scriptId={taskInfo.Id}, status={taskInfo.Status}, taskName={taskInfo.TaskName ?? string.Empty}");
                var detail = await GetScriptDetailAsync(taskInfo.Id, null, cancellationToken).ConfigureAwait(false);
                var resolvedScriptId = string.IsNullOrWhiteSpace(detail.Id) ? taskInfo.Id : detail.Id;
                return await GetAssetStoreListAsync(resolvedScriptId, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
        catch (JsonException)
        {
        }

        // Reached when neither the asset-list shape nor a task id was found.
        throw new InvalidOperationException("extractScriptAssets 返回了未兼容的数据结构。");
    }

    /// <summary>
    /// Submits a script for one-step creation with command 13233 and maps the reply into ids, a
    /// work name and a status.
    /// </summary>
    public static async Task<AutoComicCreationResult> SubmitAutoComicCreationAsync(string scriptContent, string style, string stylePrompt, string ratio, int videoQuality, string fcode = "fvid1201", CancellationToken cancellationToken = default)
    {
        var request = new ScriptFlashRequest
        {
            ScriptContent = scriptContent,
            Style = style,
            StylePrompt = stylePrompt,
            Ratio = ratio,
            VideoQuality = videoQuality,
            FCode = fcode
        };

        ScriptFlashResponseData response;
        try
        {
            response = await SendNewAsync<ScriptFlashResponseData, ScriptFlashRequest>(
                "scriptFlash",
                13233,
                request,
                cancellationToken).ConfigureAwait(false);
        }
        catch (ApiBusinessException ex) when (IsScriptFlashSubmittedMessage(ex.Message))
        {
            AppLogger.Info($"AiComicDramaApiClient scriptFlash treated as submitted. code={ex.Code}, message={ex.Message}");
            response = new ScriptFlashResponseData();
        }

        // The script id prefers ScriptId over Id, and the work name prefers ScriptName over
        // TaskName; missing values become empty strings.
        return new AutoComicCreationResult
        {
            ScriptId = response.ScriptId ?? response.Id ?? string.Empty,
            TaskId = response.TaskId ?? string.Empty,
            WorkName = response.ScriptName ?? response.TaskName ?? string.Empty,
            Status = response.Status
        };
    }

    /// <summary>
    /// Case-insensitive check for either of two fixed phrases. A null or whitespace message is
    /// never treated as submitted.
    /// </summary>
    private static bool IsScriptFlashSubmittedMessage(string message)
    {
        return !string.IsNullOrWhiteSpace(message)
               && (message.Contains("提交成功", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("正在生成中", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Raises an error when a payload that is itself a JSON object carries a failing code;
    /// non-object payloads such as arrays pass unchecked.
    /// </summary>
    private static void ThrowIfNestedBusinessError(JsonElement response, string commandName)
    {
        if (response.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var hasNestedCode = TryReadString(response, ["code"], out var nestedCode);
        // status is read only when there is no code, and its value then stands in for the code.
        var hasNestedStatus = !hasNestedCode && TryReadString(response, ["status"], out nestedCode);
        // The message is taken from whichever of the listed keys TryReadString finds.
        var hasNestedMessage = TryReadString(response, ["msg", "message", "descinfo", "descInfo"], out var nestedMessage);

        // Returns silently when there is no code or status, when the value is blank, when it is a
        // success code, or when only a status without a message exists. So {"status":"1"} with no
        // message passes, while {"code":"E1"} throws with the default message unless
        // IsNewApiSuccessCode accepts "E1".
        if ((!hasNestedCode && !hasNestedStatus)
            || string.IsNullOrWhiteSpace(nestedCode)
            || IsNewApiSuccessCode(nestedCode)
            || (hasNestedStatus && !hasNestedMessage))
        {
            return;
        }

        // The fallback text is used when no message key exists; the check below also replaces a
        // message that exists but is blank.
        var effectiveMessage = hasNestedMessage ? nestedMessage! : "请求失败，请稍后重试。";

        AppLogger.Info($"AiComicDramaApiClient nested business error. cmd={commandName}, code={nestedCode}, message={effectiveMessage}");
        throw new ApiBusinessException(nestedCode, string.IsNullOrWhiteSpace(effectiveMessage) ? "请求失败，请稍后重试。" : effectiveMessage, "");
    }

    /// <summary>
    /// assetType is passed through as given, null included, and Status is always sent as an empty
    /// string.
    /// </summary>
    public static async Task<ComicAssetBundle> GetAssetStoreListAsync(string scriptId, int? assetType = null, CancellationToken cancellationToken = default)
    {
        var request = new RequestPayload<AssetStoreListRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0M,
            C = 13209,
            Cmd = "getAssetStoreList",
            Base = CreateBaseInfo(),
            Param = new AssetStoreListRequest
            {
                ScriptId = scriptId,
                AssetType = assetType,
                Status = string.Empty
            }
        };

        var response = await SendNewAsync<AssetStoreResponseData, AssetStoreListRequest>(
            request.Cmd,
            request.C,
            request.Param,
            cancellationToken).ConfigureAwait(false);

        return MapAssetBundle(response);
    }

    /// <summary>
    /// The reply only confirms the script id and is discarded. The method then refetches the asset
    /// list for the same script, filtered to the re-extracted asset type.
    /// </summary>
    public static async Task<ComicAssetBundle> ReExtractAssetsAsync(string scriptId, int assetType, CancellationToken cancellationToken = default)
    {
        var request = new RequestPayload<ReExtractAssetsRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0M,
            C = 13207,
            Cmd = "reExtractAssets",
            Base = CreateBaseInfo(),
            Param = new ReExtractAssetsRequest
            {
                ScriptId = scriptId,
                AssetType = assetType
            }
        };

        await SendNewAsync<ScriptIdResponseData, ReExtractAssetsRequest>(
            request.Cmd,
            request.C,
            request.Param,
            cancellationToken).ConfigureAwait(false);

        return await GetAssetStoreListAsync(scriptId, assetType, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank prompt is sent as null rather than as an empty string, and Cover is always false for
    /// this call.
    /// </summary>
    public static async Task<CreateAssetItem> DrawAssetImageAsync(long assetId, string? prompt = null, CancellationToken cancellationToken = default)
    {
        var request = new RequestPayload<DrawAssetImageRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0M,
            C = 13203,
            Cmd = "drawAssetImg",
            Base = CreateBaseInfo(),
            Param = new DrawAssetImageRequest
            {
                AssetId = assetId,
                Prompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt,
                Cover = false
            }
        };

        var response = await SendNewAsync<AssetItemResponseData, DrawAssetImageRequest>(
            request.Cmd,
            request.C,
            request.Param,
            cancellationToken).ConfigureAwait(false);

        return MapAssetItem(response);
    }

    public static async Task<CreateAssetItem> DrawAssetImageWithReferencesAsync(long assetId, string prompt, IReadOnlyList<string> referenceImageUrls, CancellationToken cancellationToken = default)
    {
        // References are trimmed, and null or whitespace entries are removed before deciding which
        // command to use.
        var normalizedReferences = referenceImageUrls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url.Trim())
            .ToArray();

        // With no usable reference left, for example an input of ["", " "], the call becomes a
        // plain DrawAssetImageAsync with the same prompt.
        if (normalizedReferences.Length == 0)
        {
            return await DrawAssetImageAsync(assetId, prompt, cancellationToken).ConfigureAwait(false);
        }

        // Uses command 13222 with the cleaned reference list. The prompt rule matches
        // DrawAssetImageAsync: blank becomes null, and Cover stays false.
        var request = new RequestPayload<DrawAssetImageWithReferencesRequest>
        {
            BizAppId = AppConfig.AppId,
            Protocol = 4.0M,
            C = 13222,
            Cmd = "drawMultiImageFusion",
            Base = CreateBaseInfo(),
            Param = new DrawAssetImageWithReferencesRequest
            {
                AssetId = assetId,
                Prompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt,
                RefImageUrls = normalizedReferences,
                Cover = false
            }
        };

        var response = await SendNewAsync<AssetItemResponseData, DrawAssetImageWithReferencesRequest>(
            request.Cmd,
            request.C,
            request.Param,
            cancellationToken).ConfigureAwait(false);

        return MapAssetItem(response);
    }
}
