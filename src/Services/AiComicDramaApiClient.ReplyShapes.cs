/*
 * Holds the private reply shapes into which AiComicDramaApiClient reads the service's JSON with
 * System.Text.Json. JsonPropertyName attributes bind each JSON key to a property, sometimes under
 * a different name. The shapes nest. List replies wrap item lists, and the asset store reply
 * carries character, scene and prop lists plus storyboard scenes. Each scene holds an optional
 * info object and role, scene and prop asset lists. Lists start empty and strings start empty or
 * null, so a missing key leaves a usable default. Status, index and duration numbers also read
 * from quoted strings, and several id and progress fields go through FlexibleStringJsonConverter.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.ViewModels;
using CyteVel.Views;

namespace CyteVel.Services;

public static partial class AiComicDramaApiClient
{
    /// <summary>
    /// Category reply wrapper: the list sits under "types", and a reply without that key leaves an
    /// empty list rather than null.
    /// </summary>
    private sealed class CategoryResponseData
    {
        [JsonPropertyName("types")]
        public List<CategoryResponseItem> Types { get; set; } = new();
    }

    private sealed class CategoryResponseItem
    {
        [JsonPropertyName("typeid")]
        public string TypeId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sample clip page: items come under "list", and an absent key yields an empty list.
    /// </summary>
    private sealed class SampleResponseData
    {
        [JsonPropertyName("list")]
        public List<SampleResponseItem> List { get; set; } = new();
    }

    private sealed class SampleResponseItem
    {
        /// <summary>
        /// Id is a long with no number-handling attribute, unlike the storyboard asset Id further
        /// down, which also accepts a quoted number.
        /// </summary>
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("coverurl")]
        public string CoverUrl { get; set; } = string.Empty;

        [JsonPropertyName("videourl")]
        public string VideoUrl { get; set; } = string.Empty;

        /// <summary>
        /// ViewCount, VideoRatio, IsHot and IsNew are kept as strings, so any counting or flag test
        /// has to parse them from text.
        /// </summary>
        [JsonPropertyName("viewcount")]
        public string ViewCount { get; set; } = string.Empty;

        [JsonPropertyName("videoratio")]
        public string VideoRatio { get; set; } = string.Empty;

        [JsonPropertyName("prompt")]
        public string Prompt { get; set; } = string.Empty;

        [JsonPropertyName("styleid")]
        public string StyleId { get; set; } = string.Empty;

        [JsonPropertyName("ishot")]
        public string IsHot { get; set; } = string.Empty;

        [JsonPropertyName("isnew")]
        public string IsNew { get; set; } = string.Empty;
    }

    /// <summary>
    /// Here styleid is an int, while SampleResponseItem keeps the same key as a string, so matching
    /// a sample to a style needs a conversion.
    /// </summary>
    private sealed class AiComicStyleItem
    {
        [JsonPropertyName("styleid")]
        public int StyleId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Image and description are nullable, so a style without them reads as null rather than an
        /// empty string.
        /// </summary>
        [JsonPropertyName("image")]
        public string? ImageUrl { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }
    }

    /// <summary>
    /// Every subtitle style field is nullable, so a partial entry still deserializes and its
    /// missing colors stay null.
    /// </summary>
    private sealed class SubtitleStyleDictItem
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("icon")]
        public string? Icon { get; set; }

        [JsonPropertyName("color")]
        public string? Color { get; set; }

        [JsonPropertyName("bordercolor")]
        public string? BorderColor { get; set; }

        /// <summary>
        /// The "srtcolor" key is bound to HighlightColor, so code reading this entry finds that
        /// color under the new name.
        /// </summary>
        [JsonPropertyName("srtcolor")]
        public string? HighlightColor { get; set; }
    }

    /// <summary>
    /// The font page may carry its entries under "record", "records" or "list", and each key gets
    /// its own list. urlPrefix is read separately.
    /// </summary>
    private sealed class SubtitleFontListResponseData
    {
        [JsonPropertyName("urlPrefix")]
        public string? UrlPrefix { get; set; }

        [JsonPropertyName("record")]
        public List<SubtitleFontResponseItem> Record { get; set; } = new();

        [JsonPropertyName("records")]
        public List<SubtitleFontResponseItem> Records { get; set; } = new();

        [JsonPropertyName("list")]
        public List<SubtitleFontResponseItem> List { get; set; } = new();

        /// <summary>
        /// Picks the first non-empty list in the order record, records, list. If record is empty
        /// and records holds 2 fonts, Items returns those 2. If all three are empty, it returns the
        /// empty list.
        /// </summary>
        public IReadOnlyList<SubtitleFontResponseItem> Items =>
            Record.Count > 0 ? Record : Records.Count > 0 ? Records : List;
    }

    private sealed class SubtitleFontResponseItem
    {
        /// <summary>
        /// Code goes through FlexibleStringJsonConverter rather than plain string reading, but only
        /// for this property.
        /// </summary>
        [JsonPropertyName("code")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? Code { get; set; }

        [JsonPropertyName("fontName")]
        public string? FontName { get; set; }

        [JsonPropertyName("previewUrl")]
        public string? PreviewUrl { get; set; }

        [JsonPropertyName("imageUrl")]
        public string? ImageUrl { get; set; }
    }

    /// <summary>
    /// Resource type reply: "types" and "categories" use the same item class and are kept as two
    /// separate lists. "genders" is a plain list of strings.
    /// </summary>
    private sealed class ComicDramaResourceTypeResponseData
    {
        [JsonPropertyName("genders")]
        public List<string> Genders { get; set; } = new();

        [JsonPropertyName("types")]
        public List<ComicDramaResourceCategoryItem> Types { get; set; } = new();

        [JsonPropertyName("categories")]
        public List<ComicDramaResourceCategoryItem> Categories { get; set; } = new();
    }

    private sealed class ComicDramaResourceCategoryItem
    {
        [JsonPropertyName("typeid")]
        public string TypeId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    private sealed class ComicDramaResourceListResponseData
    {
        /// <summary>
        /// Total is read as its own number and is not derived from List, so it can differ from
        /// List.Count.
        /// </summary>
        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("list")]
        public List<ComicDramaResourceListItem> List { get; set; } = new();
    }

    private sealed class ComicDramaResourceListItem
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("coverurl")]
        public string? CoverUrl { get; set; }

        [JsonPropertyName("typeid")]
        public string? TypeId { get; set; }

        [JsonPropertyName("gender")]
        public string? Gender { get; set; }

        /// <summary>
        /// IsCollect is an int that reads as 0 when the key is absent.
        /// </summary>
        [JsonPropertyName("iscollect")]
        public int IsCollect { get; set; }
    }

    /// <summary>
    /// Reply carrying only a script id; if the key is missing, ScriptId stays null.
    /// </summary>
    private sealed class ScriptIdResponseData
    {
        [JsonPropertyName("scriptId")]
        public string? ScriptId { get; set; }
    }

    /// <summary>
    /// Asset store for one script: characters, scenes and props share the AssetItemResponseData
    /// shape. Storyboards holds full storyboard scenes with their own asset lists.
    /// </summary>
    private sealed class AssetStoreResponseData
    {
        [JsonPropertyName("scriptId")]
        public string? ScriptId { get; set; }

        [JsonPropertyName("characters")]
        public List<AssetItemResponseData> Characters { get; set; } = new();

        [JsonPropertyName("scenes")]
        public List<AssetItemResponseData> Scenes { get; set; } = new();

        [JsonPropertyName("props")]
        public List<AssetItemResponseData> Props { get; set; } = new();

        [JsonPropertyName("storyboards")]
        public List<StoryboardSceneResponseData> Storyboards { get; set; } = new();
    }

    /// <summary>
    /// Script list page: Total comes straight from the reply, and items sit under "list".
    /// </summary>
    private sealed class ScriptListResponseData
    {
        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("list")]
        public List<ScriptListItem> List { get; set; } = new();
    }

    private sealed class ScriptListItem
    {
        /// <summary>
        /// id, scriptId and taskId are three separate keys, each kept in its own property and left
        /// null when absent.
        /// </summary>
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

        [JsonPropertyName("createTime")]
        public string? CreateTime { get; set; }

        /// <summary>
        /// Status also accepts a quoted number, so "3" and 3 both read as 3. An absent status reads
        /// as 0, the same as a sent 0.
        /// </summary>
        [JsonPropertyName("status")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Status { get; set; }

        /// <summary>
        /// mergedUrl, result and videoUrl are separate URL keys; "result" is bound to ResultUrl.
        /// </summary>
        [JsonPropertyName("mergedUrl")]
        public string? MergedUrl { get; set; }

        [JsonPropertyName("result")]
        public string? ResultUrl { get; set; }

        [JsonPropertyName("videoUrl")]
        public string? VideoUrl { get; set; }

        [JsonPropertyName("coverUrl")]
        public string? CoverUrl { get; set; }

        /// <summary>
        /// The reply's "message" lands in FailureReason and "errorMsg" in ErrorMessage, so the two
        /// texts stay apart.
        /// </summary>
        [JsonPropertyName("message")]
        public string? FailureReason { get; set; }

        [JsonPropertyName("errorMsg")]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// TaskProgress, QueueNum, NewEstimatedDuration and VideoSize are stored as strings and
        /// read through FlexibleStringJsonConverter rather than plain string reading.
        /// </summary>
        [JsonPropertyName("taskProgress")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? TaskProgress { get; set; }

        [JsonPropertyName("queueNum")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? QueueNum { get; set; }

        [JsonPropertyName("newEstimatedDuration")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? NewEstimatedDuration { get; set; }

        [JsonPropertyName("videoSize")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? VideoSize { get; set; }

        [JsonPropertyName("fcode")]
        public string? FCode { get; set; }

        /// <summary>
        /// Script text may arrive under scriptContent, scriptText, text, content or prompt. Each
        /// key has its own property, and the keys not sent stay null.
        /// </summary>
        [JsonPropertyName("scriptContent")]
        public string? ScriptContent { get; set; }

        [JsonPropertyName("scriptText")]
        public string? ScriptText { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("prompt")]
        public string? Prompt { get; set; }
    }

    /// <summary>
    /// A works page can carry items under "records" in the LegacyWorkRecordData shape or under
    /// "list" in the ScriptListItem shape, and both lists are kept.
    /// </summary>
    private sealed class LegacyWorkPageResponseData
    {
        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("records")]
        public List<LegacyWorkRecordData> Records { get; set; } = new();

        [JsonPropertyName("list")]
        public List<ScriptListItem> List { get; set; } = new();
    }

    /// <summary>
    /// Mostly the same keys as ScriptListItem, but it keeps "result" as Result and "message" as
    /// Message. It adds "code" through the converter and has no scriptName, mergedUrl, videoUrl or
    /// errorMsg.
    /// </summary>
    private sealed class LegacyWorkRecordData
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("scriptId")]
        public string? ScriptId { get; set; }

        [JsonPropertyName("taskId")]
        public string? TaskId { get; set; }

        [JsonPropertyName("taskName")]
        public string? TaskName { get; set; }

        [JsonPropertyName("coverUrl")]
        public string? CoverUrl { get; set; }

        [JsonPropertyName("result")]
        public string? Result { get; set; }

        [JsonPropertyName("fcode")]
        public string? FCode { get; set; }

        [JsonPropertyName("createTime")]
        public string? CreateTime { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("code")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? Code { get; set; }

        [JsonPropertyName("taskProgress")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? TaskProgress { get; set; }

        [JsonPropertyName("queueNum")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? QueueNum { get; set; }

        [JsonPropertyName("newEstimatedDuration")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? NewEstimatedDuration { get; set; }

        [JsonPropertyName("videoSize")]
        [JsonConverter(typeof(FlexibleStringJsonConverter))]
        public string? VideoSize { get; set; }

        /// <summary>
        /// Like ScriptListItem, status accepts a quoted number and reads as 0 when absent.
        /// </summary>
        [JsonPropertyName("status")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Status { get; set; }

        /// <summary>
        /// Uses the same five candidate script text keys as ScriptListItem; only those the reply
        /// sends are non-null.
        /// </summary>
        [JsonPropertyName("scriptContent")]
        public string? ScriptContent { get; set; }

        [JsonPropertyName("scriptText")]
        public string? ScriptText { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("prompt")]
        public string? Prompt { get; set; }
    }

    /// <summary>
    /// One storyboard scene as it appears in the asset store's storyboards list, with scene-level
    /// fields, an optional nested info object and three asset lists.
    /// </summary>
    private sealed class StoryboardSceneResponseData
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        /// <summary>
        /// Both "storyboardId" and "storyboradId" are bound, each to its own property, so whichever
        /// key the reply sends is kept and the other stays null.
        /// </summary>
        [JsonPropertyName("storyboardId")]
        public string? StoryboardId { get; set; }

        [JsonPropertyName("storyboradId")]
        public string? StoryboradId { get; set; }

        [JsonPropertyName("assetName")]
        public string? AssetName { get; set; }

        /// <summary>
        /// The index key is "storyboradIndex" and also reads from a quoted number, so "2" gives 2.
        /// An absent index reads as 0.
        /// </summary>
        [JsonPropertyName("storyboradIndex")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int StoryboardIndex { get; set; }

        /// <summary>
        /// The description and prompt keys use the "storyborad" spelling, and changing these
        /// strings would leave the properties null.
        /// </summary>
        [JsonPropertyName("storyboradDesciption")]
        public string? StoryboardDescription { get; set; }

        [JsonPropertyName("storyboradPrompt")]
        public string? StoryboardPrompt { get; set; }

        [JsonPropertyName("coverImage")]
        public string? CoverImage { get; set; }

        [JsonPropertyName("affirmAssetImg")]
        public string? AffirmAssetImg { get; set; }

        [JsonPropertyName("affirmVideo")]
        public string? AffirmVideo { get; set; }

        [JsonPropertyName("originalVideo")]
        public string? OriginalVideo { get; set; }

        [JsonPropertyName("modelName")]
        public string? ModelName { get; set; }

        [JsonPropertyName("bgMusicUrl")]
        public string? BackgroundMusicUrl { get; set; }

        [JsonPropertyName("bgMusicName")]
        public string? BackgroundMusicName { get; set; }

        /// <summary>
        /// Volume and coordinate are nullable ints, so an absent value stays null and is not
        /// confused with a sent 0. A quoted "80" reads as 80.
        /// </summary>
        [JsonPropertyName("bgMusicVolume")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? BackgroundMusicVolume { get; set; }

        [JsonPropertyName("bgMusicCoordinate")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? BackgroundMusicCoordinate { get; set; }

        [JsonPropertyName("status")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Status { get; set; }

        /// <summary>
        /// message, msg and statusDesc are three separate text keys, each kept and left null when
        /// absent.
        /// </summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }

        [JsonPropertyName("statusDesc")]
        public string? StatusDescription { get; set; }

        /// <summary>
        /// Duration reads from a number or a quoted number and is 0 when absent.
        /// </summary>
        [JsonPropertyName("duration")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Duration { get; set; }

        /// <summary>
        /// The nested info object repeats many scene-level keys. It is null when the reply has no
        /// storyBoardInfo, so reading its fields needs a null check.
        /// </summary>
        [JsonPropertyName("storyBoardInfo")]
        public StoryboardInfoResponseData? StoryBoardInfo { get; set; }

        /// <summary>
        /// Role, scene and prop assets share one item class, and each list is empty rather than
        /// null when its key is missing.
        /// </summary>
        [JsonPropertyName("roleAssets")]
        public List<StoryboardAssetResponseData> RoleAssets { get; set; } = new();

        [JsonPropertyName("sceneAssets")]
        public List<StoryboardAssetResponseData> SceneAssets { get; set; } = new();

        [JsonPropertyName("propAssets")]
        public List<StoryboardAssetResponseData> PropAssets { get; set; } = new();
    }

    /// <summary>
    /// Nested storyboard info carries mostly the same keys as the scene. It adds videoUrl and has
    /// no assetName, affirmAssetImg or asset lists.
    /// </summary>
    private sealed class StoryboardInfoResponseData
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("storyboardId")]
        public string? StoryboardId { get; set; }

        /// <summary>
        /// Like the scene, it binds both id spellings to separate properties.
        /// </summary>
        [JsonPropertyName("storyboradId")]
        public string? StoryboradId { get; set; }

        [JsonPropertyName("storyboradIndex")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int StoryboardIndex { get; set; }

        [JsonPropertyName("storyboradDesciption")]
        public string? StoryboardDescription { get; set; }

        [JsonPropertyName("storyboradPrompt")]
        public string? StoryboardPrompt { get; set; }

        [JsonPropertyName("coverImage")]
        public string? CoverImage { get; set; }

        [JsonPropertyName("videoUrl")]
        public string? VideoUrl { get; set; }

        [JsonPropertyName("affirmVideo")]
        public string? AffirmVideo { get; set; }

        [JsonPropertyName("duration")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Duration { get; set; }

        [JsonPropertyName("originalVideo")]
        public string? OriginalVideo { get; set; }

        [JsonPropertyName("modelName")]
        public string? ModelName { get; set; }

        [JsonPropertyName("bgMusicUrl")]
        public string? BackgroundMusicUrl { get; set; }

        [JsonPropertyName("bgMusicName")]
        public string? BackgroundMusicName { get; set; }

        /// <summary>
        /// Volume and coordinate stay null when absent, as on the scene.
        /// </summary>
        [JsonPropertyName("bgMusicVolume")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? BackgroundMusicVolume { get; set; }

        [JsonPropertyName("bgMusicCoordinate")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? BackgroundMusicCoordinate { get; set; }

        [JsonPropertyName("status")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Status { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }

        [JsonPropertyName("statusDesc")]
        public string? StatusDescription { get; set; }
    }

    /// <summary>
    /// One asset attached to a storyboard. Its name may come as assetName, name or nickName, and
    /// its image as affirmAssetImg or imageUrl; each key is kept apart.
    /// </summary>
    private sealed class StoryboardAssetResponseData
    {
        /// <summary>
        /// This Id is a long that also accepts a quoted number, so "42" and 42 both give 42, while
        /// the scene Id is a string.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long Id { get; set; }

        [JsonPropertyName("assetName")]
        public string? AssetName { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("nickName")]
        public string? NickName { get; set; }

        [JsonPropertyName("affirmAssetImg")]
        public string? AffirmAssetImg { get; set; }

        [JsonPropertyName("imageUrl")]
        public string? ImageUrl { get; set; }

        /// <summary>
        /// AssetType reads from a number or a quoted number and is 0 when absent.
        /// </summary>
        [JsonPropertyName("assetType")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int AssetType { get; set; }
    }

    /// <summary>
    /// Reply to a storyboard video regeneration, carrying a script id and an id, both null when
    /// absent.
    /// </summary>
    private sealed class RegenerateStoryboardVideoResponseData
    {
        [JsonPropertyName("scriptId")]
        public string? ScriptId { get; set; }

        [JsonPropertyName("id")]
        public string? Id { get; set; }
    }

    /// <summary>
    /// Script status reply: status reads from a number or a quoted number and is 0 when absent. The
    /// status text, merged URL and script name are kept as strings.
    /// </summary>
    private sealed class ScriptStatusResponseData
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("scriptId")]
        public string? ScriptId { get; set; }

        [JsonPropertyName("taskId")]
        public string? TaskId { get; set; }

        [JsonPropertyName("status")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Status { get; set; }

        [JsonPropertyName("statusDesc")]
        public string? StatusDescription { get; set; }

        [JsonPropertyName("mergedUrl")]
        public string? MergedUrl { get; set; }

        [JsonPropertyName("scriptName")]
        public string? ScriptName { get; set; }

        /// <summary>
        /// The same five candidate script text keys appear here as in the list items, each nullable
        /// and independent.
        /// </summary>
        [JsonPropertyName("scriptContent")]
        public string? ScriptContent { get; set; }

        [JsonPropertyName("scriptText")]
        public string? ScriptText { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("prompt")]
        public string? Prompt { get; set; }
    }
}
