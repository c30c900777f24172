/*
 * Declares the private reply shapes for script, video-batch, asset and asset-image calls, and
 * fetches one works page. GetWorkPageAsync builds a form body, logs it, and sends it through
 * SendWorksLegacyAsync as endpoint 1031 "getTaskPage". It then logs the raw reply, turns it into
 * items with ExtractWorkItems, and works out the total. Any exception is logged with the request
 * values and then rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CyteVel.Models;

namespace CyteVel.Services
{
    public static partial class AiComicDramaApiClient
    {
        /// <summary>
        /// Reply for a script call. Status is read from either a JSON number or a numeric string,
        /// so either form fills the int.
        /// </summary>
        private sealed class ScriptFlashResponseData
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("scriptId")]
            public string? ScriptId { get; set; }

            [JsonPropertyName("taskId")]
            public string? TaskId { get; set; }

            [JsonPropertyName("taskName")]
            public string? TaskName { get; set; }

            [JsonPropertyName("scriptName")]
            public string? ScriptName { get; set; }

            [JsonPropertyName("status")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int Status { get; set; }
        }

        /// <summary>
        /// Reply for a batch video submission. Code is read through FlexibleStringJsonConverter
        /// instead of plain string reading. The two counts accept numbers or numeric strings.
        /// </summary>
        private sealed class BatchSubmitVideoGenerationResponseData
        {
            [JsonPropertyName("code")]
            [JsonConverter(typeof(FlexibleStringJsonConverter))]
            public string? Code { get; set; }

            [JsonPropertyName("msg")]
            public string? Message { get; set; }

            [JsonPropertyName("totalCount")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int TotalCount { get; set; }

            [JsonPropertyName("successCount")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int SuccessCount { get; set; }
        }

        /// <summary>
        /// One asset entry. Id is a long that also accepts a quoted number, and Status uses the
        /// same number-or-string rule.
        /// </summary>
        private sealed class AssetItemResponseData
        {
            [JsonPropertyName("code")]
            [JsonConverter(typeof(FlexibleStringJsonConverter))]
            public string? Code { get; set; }

            [JsonPropertyName("id")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public long Id { get; set; }

            [JsonPropertyName("assetName")]
            public string? AssetName { get; set; }

            [JsonPropertyName("affirmAssetImg")]
            public string? AffirmAssetImg { get; set; }

            [JsonPropertyName("status")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int Status { get; set; }

            [JsonPropertyName("message")]
            public string? Message { get; set; }

            [JsonPropertyName("nickName")]
            public string? NickName { get; set; }

            [JsonPropertyName("assetAlias")]
            public string? AssetAlias { get; set; }

            [JsonPropertyName("voiceName")]
            public string? VoiceName { get; set; }

            [JsonPropertyName("imageUrl")]
            public string? ImageUrl { get; set; }

            [JsonPropertyName("coverImage")]
            public string? CoverImage { get; set; }

            [JsonPropertyName("assetPrompt")]
            public string? AssetPrompt { get; set; }

            [JsonPropertyName("prompt")]
            public string? Prompt { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }
        }

        /// <summary>
        /// Asset-image reply; only the picUrl field is mapped, so any other fields are ignored on
        /// read.
        /// </summary>
        private sealed class OnlyDrawAssetImageResponseData
        {
            [JsonPropertyName("picUrl")]
            public string? PicUrl { get; set; }
        }

        /// <summary>
        /// Returns the page total and its items. page and pageSize are passed through as given,
        /// with no range check here.
        /// </summary>
        public static async Task<WorkPageResult> GetWorkPageAsync(int page, int pageSize, string fcodes, bool mergeTask = false, CancellationToken cancellationToken = default)
        {
            AppLogger.Info($"WORKS_PAGE_REQUEST_BEGIN. page={page}, pageSize={pageSize}, fcodes={fcodes}, mergeTask={mergeTask}");
            var formBody = new Dictionary<string, object?>
            {
                ["currentPage"] = page,
                ["pageSize"] = pageSize,
                ["fcodes"] = fcodes,
            };
            // When mergeTask is false the key is left out entirely rather than sent as 0.
            if (mergeTask)
            {
                formBody["mergeTask"] = 1;
            }

            try
            {
                // The request is logged before sending, with the same endpoint number and action
                // as the send, so a failed call still leaves its request in the log.
                LogWorksLegacyRequest(1031, "getTaskPage", formBody);
                var response = await SendWorksLegacyAsync<LegacyWorkPageResponseData>(
                    1031,
                    "getTaskPage",
                    formBody,
                    cancellationToken).ConfigureAwait(false);
                LogWorksLegacyResponse(1031, "getTaskPage", response.Data);

                var items = ExtractWorkItems(response.Data);
                // If Data is null or Total is zero or negative, the comparison is false and the
                // item count is used. For example, Total 0 with 12 items gives 12, while Total 40
                // with 12 items gives 40.
                var total = response.Data?.Total > 0 ? response.Data.Total : items.Count;
                var firstItem = items.FirstOrDefault();
                // With an empty page firstItem is null, so each first* field logs as an empty
                // string.
                AppLogger.Info($"WORKS_PAGE_REQUEST_SUCCESS. page={page}, pageSize={pageSize}, fcodes={fcodes}, total={total}, itemCount={items.Count}, firstId={firstItem?.Id ?? string.Empty}, firstTaskName={firstItem?.TaskName ?? string.Empty}, firstStatus={firstItem?.Status.ToString(CultureInfo.InvariantCulture) ?? string.Empty}, firstResultUrl={firstItem?.ResultUrl ?? string.Empty}");
                return new WorkPageResult
                {
                    Total = total,
                    Items = items
                };
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original exception and stack for the caller, including
                // cancellation, after it has been logged once here.
                AppLogger.Error($"WORKS_PAGE_REQUEST_FAILED. page={page}, pageSize={pageSize}, fcodes={fcodes}, mergeTask={mergeTask}", ex);
                throw;
            }
        }
    }
}
