/*
 * Runs each user job through the client's static API clients, view models and services against the
 * stub server, whose state lives on between tests. Scripts, works, records and points build up
 * across tests, so checks either compare before-and-after values or look for the test's own script
 * or work id, never absolute counts. The constructor signs in before each test, and each test that
 * clears the session signs in again, so later tests still find one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CyteVel.Models;
using CyteVel.Commands;
using CyteVel.Services;
using CyteVel.ViewModels;
using Xunit;

namespace CyteVel.Tests;

/// <summary>One test per user job, through the client's own services, against the stubs/ server.</summary>
[Collection("stub server")]
public class BackendJobsTests
{
    /// <summary>
    /// The script's first line starts with "场景：", the other lines with a speaker and "：", and one
    /// line also carries "道具：". The tests expect two characters (阿明, 小雨), one scene (江边小镇), one
    /// prop (铜钥匙) and four storyboard scenes from it. Its Length, 7 + 1 + 14 + 1 + 16 + 1 + 8 = 48,
    /// is the first argument of the storyboard quote in Points_ChargedAsQuoted.
    /// </summary>
    private const string Script = "场景：江边小镇\n阿明：今天一定要找到那把钥匙。\n小雨：道具：铜钥匙，就藏在桥下。\n阿明：我们走吧！";
    private readonly StubServerFixture server;

    /// <summary>
    /// xUnit builds a new instance for every test, so this sign-in runs before each one, and a
    /// constructor cannot await, so it blocks.
    /// </summary>
    public BackendJobsTests(StubServerFixture server)
    {
        this.server = server;
        AuthSessionService.EnsureLoggedInAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each call extracts assets from Script again, so a test gets its own script id instead of
    /// touching another test's script.
    /// </summary>
    private static async Task<ComicAssetBundle> CreateScriptAsync() =>
        await AiComicDramaApiClient.ExtractScriptAssetsAsync(Script, "日漫", "日式动画", "9:16", 1);

    /// <summary>
    /// Reads the first NumberDetail entry; int.Parse throws if RemainingFree is not a whole number.
    /// </summary>
    private static async Task<int> PointsLeftAsync() =>
        int.Parse((await LegacyLoginApiClient.GetUserRightsAsync()).NumberDetail[0].RemainingFree);

    [Fact]
    public async Task Home_ListsCategoriesAndMapsSamples()
    {
        var categories = await AiComicDramaApiClient.GetCategoriesAsync();
        var samples = await AiComicDramaApiClient.GetSamplesAsync(categories[0].TypeId, 1, 2);

        Assert.Equal(2, samples.Count);
        Assert.Equal("热门", samples[0].BadgeText);
        Assert.True(samples[0].ShowBadgeText);
        // The expected heights are 220 × 16 / 9 + 64 ≈ 391.1, rounded to 391, for the first sample
        // and 220 × 9 / 16 + 64 = 187.75, rounded to 188, for the second, so the two samples must
        // come back with opposite ratios.
        Assert.Equal(Math.Round(220d * 16 / 9 + 64), samples[0].EstimatedCardHeight);
        Assert.Equal(Math.Round(220d * 9 / 16 + 64), samples[1].EstimatedCardHeight);
        Assert.StartsWith(categories[0].Name, samples[0].PromptPreview);
    }

    [Fact]
    public async Task ResourceLibrary_FiltersAndCollects()
    {
        var types = await AiComicDramaApiClient.GetComicDramaResourceTypesAsync(1);
        var page = await AiComicDramaApiClient.GetComicDramaResourcesAsync(1, 1, 5, typeId: types.Categories[0].TypeId);
        var resource = page.Items[0];

        await AiComicDramaApiClient.UpdateComicDramaResourceCollectionAsync("add", 1, resource.Id);
        var collected = await AiComicDramaApiClient.GetComicDramaResourceCollectionsAsync(1);
        // Cancelling before the assertions means a failed check still leaves the resource
        // uncollected for later tests.
        await AiComicDramaApiClient.UpdateComicDramaResourceCollectionAsync("cancel", 1, resource.Id);

        Assert.Equal(3, types.Genders.Count);
        Assert.All(page.Items, item => Assert.Equal(types.Categories[0].TypeId, item.TypeId));
        Assert.Contains(collected.Items, item => item.Id == resource.Id && item.IsCollected);
        Assert.DoesNotContain((await AiComicDramaApiClient.GetComicDramaResourceCollectionsAsync(1)).Items, item => item.Id == resource.Id);
    }

    [Fact]
    public async Task AssetPicker_PagesTheLibraryAndAsksAgainForAPageThatFailed()
    {
        var picker = new AssetPickerViewModel(1, string.Empty);
        await picker.InitializeAsync();
        var firstPage = picker.Items.Count;
        // With the session cleared, the next page request fails. The picker must keep its page
        // position, so the retry after signing in fetches only the rest: 20 first, 25 distinct ids
        // after, and no further page.
        AuthSessionService.Clear();
        await ((AsyncRelayCommand)picker.LoadMoreCommand).ExecuteAsync(null);
        await AuthSessionService.EnsureLoggedInAsync();
        await ((AsyncRelayCommand)picker.LoadMoreCommand).ExecuteAsync(null);

        Assert.Equal(20, firstPage);
        Assert.Equal(25, picker.Items.Select(item => item.Id).Distinct().Count());
        Assert.False(picker.CanLoadMore);
    }

    [Fact]
    public async Task AssetCenter_OpensAFolderAndGoesBackToTheList()
    {
        var bundle = await CreateScriptAsync();
        var center = new MyAssetsViewModel();
        // The view model can still be busy right after construction. This polls every 20 ms with
        // no upper bound, so a load that never ends hangs the test.
        while (center.IsBusy)
        {
            await Task.Delay(20);
        }

        // A folder holding only the script id is enough to open its assets.
        await ((AsyncRelayCommand)center.OpenAssetFolderCommand).ExecuteAsync(new ScriptAssetFolder { Id = bundle.ScriptId });
        var characters = center.DetailAssets.Count;
        center.SelectDetailTabCommand.Execute(center.DetailTabs.Single(tab => tab.Key == "storyboard"));
        // The script was only extracted and has no storyboards yet, so this tab is expected to
        // show the empty state.
        var emptyStoryboards = center.ShowDetailEmptyState;
        var raised = new List<string?>();
        // Subscribing after the tab switch records only the notifications raised by going back.
        center.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        center.BackToFoldersCommand.Execute(null);

        Assert.Equal(bundle.Characters.Count, characters);
        Assert.True(emptyStoryboards);
        Assert.True(center.ShowAssetFolderList);
        Assert.False(center.ShowDetailEmptyState);
        Assert.Contains(nameof(MyAssetsViewModel.ShowDetailEmptyState), raised);
    }

    [Fact]
    public async Task AiScript_StreamsTextFromPromptAndRefusesAnEmptyOne()
    {
        var chunks = new List<string>();
        // The stub sends the text in pieces of 24 characters, so a script of this length reaches
        // the callback more than once.
        var script = await AiScriptGenerationService.GenerateScriptAsync(new AiScriptCreationOptions { ScriptTheme = "星际旅行", MainPlot = "飞船迷航", Style = "科幻", WordCount = 300 }, chunks.Add);

        Assert.Contains("星际旅行", script);
        Assert.True(chunks.Count > 1);
        Assert.StartsWith("红色灯笼，", await AiScriptGenerationService.ExpandAssetPromptAsync("红色灯笼"));
        // Options with a word count but no theme or plot are refused, and the refusal surfaces as
        // ApiBusinessException.
        await Assert.ThrowsAsync<ApiBusinessException>(() => AiScriptGenerationService.GenerateScriptAsync(new AiScriptCreationOptions { WordCount = 300 }));
    }

    [Fact]
    public async Task AiScriptDialog_SendsTheChosenOptionsAndRestoresACustomStyle()
    {
        var dialog = new CyteVel.ViewModels.AiScriptCreationDialogViewModel();
        dialog.SelectThemeCommand.Execute(dialog.ThemeOptions[2]);
        // The spaces around the plot and custom style are expected to be trimmed by BuildOptions.
        dialog.MainPlot = " 侦探追查失踪案 ";
        // The last style option is the custom one, which ApplyOptions is expected to reselect from
        // a style not in the list.
        dialog.SelectStyleCommand.Execute(dialog.StyleOptions.Last());
        dialog.CustomStyleText = " 黑色电影 ";
        dialog.SelectWordCountCommand.Execute(dialog.WordCountOptions[1]);
        var options = dialog.BuildOptions();
        var script = await AiScriptGenerationService.GenerateScriptAsync(options);
        var restored = new CyteVel.ViewModels.AiScriptCreationDialogViewModel();
        restored.ApplyOptions(options);

        Assert.Equal(dialog.ThemeOptions[2].Value, options.ScriptTheme);
        Assert.Equal("侦探追查失踪案", options.MainPlot);
        Assert.Equal("黑色电影", options.Style);
        Assert.Equal(1000, options.WordCount);
        // The trimmed custom style reaches the generated text in full-width brackets.
        Assert.Contains("（黑色电影）", script);
        Assert.True(restored.IsCustomStyleSelected);
        Assert.Equal("黑色电影", restored.CustomStyleText);
        Assert.Equal(1000, restored.SelectedWordCount);
    }

    [Fact]
    public async Task CreateScript_ExtractsAssetsAndReportsStatus()
    {
        var bundle = await CreateScriptAsync();
        var status = await AiComicDramaApiClient.GetScriptStatusAsync(bundle.ScriptId);
        var folders = await AiComicDramaApiClient.GetScriptAssetFoldersAsync(1, 50);

        Assert.Equal(new[] { "阿明", "小雨" }, bundle.Characters.Select(item => item.Name));
        Assert.Equal("江边小镇", Assert.Single(bundle.Scenes).Name);
        Assert.Equal("铜钥匙", Assert.Single(bundle.Props).Name);
        // A script straight after extraction reports 3, and its stored content is the text exactly
        // as sent.
        Assert.Equal(3, status.Status);
        Assert.Equal(Script, status.ScriptContent);
        Assert.Contains(folders.Items, folder => folder.Id == bundle.ScriptId);
    }

    [Fact]
    public async Task Assets_AddRenameDrawAndDelete()
    {
        var bundle = await CreateScriptAsync();
        // Type 3 is the type that GetAssetStoreListAsync returns under Props below.
        var added = await AiComicDramaApiClient.AddAssetAsync(bundle.ScriptId, 3, "灯笼", null, "红色灯笼");
        await AiComicDramaApiClient.UpdateAssetAsync(added.Id, "宫灯", "", "红色宫灯");
        var drawn = await AiComicDramaApiClient.DrawAssetImageAsync(added.Id);
        var props = (await AiComicDramaApiClient.GetAssetStoreListAsync(bundle.ScriptId, 3)).Props;
        var folder = (await AiComicDramaApiClient.GetScriptAssetFoldersAsync(1, 50)).Items.First(item => item.Id == bundle.ScriptId);
        // The delete runs before the checks so the prop does not stay in the shared script list;
        // the last check asks without a type filter to see it gone everywhere.
        await AiComicDramaApiClient.DeleteAssetAsync(added.Id);

        Assert.Equal("Pending", added.Status);
        Assert.Equal("Ready", drawn.Status);
        Assert.Equal("宫灯", drawn.Name);
        Assert.StartsWith(server.ServerUrl + "/images/", drawn.ImageUrl);
        Assert.Contains(props, item => item.Name == "宫灯" && item.ImageUrl == drawn.ImageUrl);
        // This script has one drawn asset, so the folder cover is expected to be that image.
        Assert.Equal(drawn.ImageUrl, folder.CoverUrl);
        Assert.DoesNotContain((await AiComicDramaApiClient.GetAssetStoreListAsync(bundle.ScriptId)).Props, item => item.Id == added.Id);
    }

    [Fact]
    public async Task Storyboard_GeneratesScenesVideosAndHistory()
    {
        var scriptId = (await CreateScriptAsync()).ScriptId;
        await AiComicDramaApiClient.GenerateStoryboardAsync(scriptId, "1");
        var generated = await AiComicDramaApiClient.GetScriptStatusAsync(scriptId);
        var scenes = await AiComicDramaApiClient.GetStoryboardVideoListAsync(scriptId);
        var submitted = await AiComicDramaApiClient.BatchSubmitVideoGenerationAsync(scenes.Select(scene => scene.StoryboardId).ToArray());
        // Reading the list once after submitting is expected to show every scene ready.
        var ready = await AiComicDramaApiClient.GetStoryboardVideoListAsync(scriptId);
        await AiComicDramaApiClient.RegenerateStoryboardVideoAsync(ready[0].StoryboardId, "新的画面", ready[0].Description, ready[0].RelationAssets);
        // History holds one entry, the video from before the regeneration, whose address equals
        // the ready list's.
        var history = await AiComicDramaApiClient.GetStoryboardHistoryVideoListAsync(ready[0].StoryboardId);

        Assert.Equal(ScriptGenerationStage.StoryboardGenerated, generated.Status);
        Assert.Equal(4, scenes.Count);
        Assert.Equal(4, submitted.TotalCount);
        Assert.All(ready, scene => Assert.True(scene.IsReady));
        // The second scene is the line spoken by 阿明, so character 阿明 is linked to it with asset
        // type 1.
        Assert.Contains(ready[1].RelationAssets, asset => asset.AssetName == "阿明" && asset.AssetType == 1);
        Assert.Equal("江边小镇", ready[0].SceneNames);
        Assert.Equal(ready[0].VideoUrl, Assert.Single(history).VideoUrl);
    }

    [Fact]
    public async Task FinalVideo_MergesThenBecomesAWorkThatCanBeRenamedAndDeleted()
    {
        var scriptId = (await CreateScriptAsync()).ScriptId;
        await AiComicDramaApiClient.GenerateStoryboardAsync(scriptId, "1");
        var storyboarded = await AiComicDramaApiClient.GetScriptStatusAsync(scriptId);
        var scenes = await AiComicDramaApiClient.GetStoryboardVideoListAsync(scriptId);
        await AiComicDramaApiClient.BatchSubmitVideoGenerationAsync(scenes.Select(scene => scene.StoryboardId).ToArray());
        // The result is unused; this is the same read after submitting that the Storyboard test
        // finds every scene ready on, and it comes before the merge.
        await AiComicDramaApiClient.GetStoryboardVideoListAsync(scriptId);

        // The create page reads 8 as "merged" and then skips the merge request.
        Assert.NotEqual(8, storyboarded.Status);
        // Submitting before the merge is refused with a message naming the merge state, which the
        // first assertion checks.
        var early = await Assert.ThrowsAsync<ApiBusinessException>(() => AiComicDramaApiClient.SubmitFinalVideoAsync(scriptId, "江边", false, null));
        await AiComicDramaApiClient.MergeStoryboardVideoAsync(scriptId);
        var merged = await AiComicDramaApiClient.GetScriptStatusAsync(scriptId);
        await AiComicDramaApiClient.SubmitFinalVideoAsync(scriptId, "江边", true, new { fontCode = "10011" });
        // The first page of 80 is searched by script id, since works from other tests share the
        // list; right after submitting, the work is still in progress.
        var work = (await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201")).Items.First(item => item.ScriptId == scriptId);
        await AiComicDramaApiClient.RenameWorkAsync(work.Id, "江边夜话");
        var before = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201");
        var renamed = before.Items.First(item => item.Id == work.Id);
        // The rename is read back first, so the delete passes the new name.
        await AiComicDramaApiClient.DeleteWorkAsync(work.Id, renamed.TaskName);
        var after = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201");

        Assert.Contains("剧本状态不是合并完成", early.Message);
        Assert.Equal(8, merged.Status);
        Assert.EndsWith("-merged.mp4", merged.MergedUrl);
        Assert.True(work.IsInProgress);
        Assert.True(renamed.IsReady);
        Assert.Equal("江边夜话", renamed.TaskName);
        Assert.DoesNotContain(after.Items, item => item.ScriptId == scriptId);
        // Total drops by one rather than reaching a fixed number, since other tests add works to
        // the same list.
        Assert.Equal(before.Total - 1, after.Total);
    }

    [Fact]
    public async Task AutoCreation_SubmitsScriptAsRunningWorkThatCanBeDeleted()
    {
        var result = await AiComicDramaApiClient.SubmitAutoComicCreationAsync(Script, "日漫", "日式动画", "9:16", 1);
        var running = await AiComicDramaApiClient.GetRunningWorksAsync(new[] { result.TaskId });
        var before = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201");
        var listed = before.Items.Single(item => item.ScriptId == result.ScriptId);
        var raised = new List<string?>();
        listed.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Setting progress on a listed item must raise a change for OverlayText as well, so the
        // overlay redraws without reloading the page.
        listed.TaskProgress = "45%";
        await AiComicDramaApiClient.DeleteWorkAsync(listed.Id, listed.TaskName);
        var after = await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201");

        // The work name is the script's first line, 场景：江边小镇.
        Assert.Equal("场景：江边小镇", result.WorkName);
        Assert.Equal(result.ScriptId, Assert.Single(running).ScriptId);
        Assert.Equal(result.TaskId, listed.TaskId);
        // An auto-created work is not open for editing, unlike a script created step by step in
        // ContinueEditing_ListsAScriptWithoutFinalVideoAndReopensIt.
        Assert.False(listed.CanContinueEdit);
        Assert.Contains(nameof(WorkListItem.OverlayText), raised);
        Assert.DoesNotContain(after.Items, item => item.ScriptId == result.ScriptId);
        Assert.Equal(before.Total - 1, after.Total);
    }

    [Fact]
    public async Task ContinueEditing_ListsAScriptWithoutFinalVideoAndReopensIt()
    {
        var bundle = await CreateScriptAsync();
        var work = (await AiComicDramaApiClient.GetWorkPageAsync(1, 80, "fvid1201")).Items.Single(item => item.ScriptId == bundle.ScriptId);
        var detail = await AiComicDramaApiClient.GetScriptDetailByTaskIdAsync(work.TaskId);
        // A null type asks for every asset type, and the character ids must come back in
        // extraction order.
        var assets = await AiComicDramaApiClient.GetAssetStoreListAsync(detail.Id, null);

        Assert.True(work.CanContinueEdit);
        Assert.Equal(bundle.ScriptId, detail.Id);
        Assert.Equal(bundle.Characters.Select(item => item.Id), assets.Characters.Select(item => item.Id));
    }

    [Fact]
    public async Task Upload_PutsImageAndReturnsItsAddress()
    {
        var path = Path.Combine(Path.GetTempPath(), $"upload-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(path, new byte[] { 1, 2, 3, 4 });

        var url = await AiComicDramaApiClient.UploadLocalImageAsync(path);

        // The upload lands under /android/image/ on the stub, and a plain GET of that address
        // returns the four bytes written.
        Assert.StartsWith(server.ServerUrl + "/android/image/", url);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, await new HttpClient().GetByteArrayAsync(url));
    }

    [Fact]
    public async Task Subtitles_ListFontsAndPreviewText()
    {
        var fonts = await AiComicDramaApiClient.GetSubtitleFontOptionsAsync();
        var preview = await AiComicDramaApiClient.PreviewSubtitleAsync("你好", new { fontCode = "10011" });

        // The font code 10011 is also the one Subtitles_ListFontsAndPreviewText previews with and
        // the one the final-video test submits.
        Assert.Equal(server.ServerUrl + "/images/font-10011.png", fonts[0].ImageUrl);
        Assert.Equal("思源黑体, Microsoft YaHei UI", fonts[0].PreviewFontFamily);
        Assert.StartsWith(server.ServerUrl + "/images/subtitle-", preview);
    }

    [Fact]
    public async Task VideoSettings_ListStylesAndSubtitleStyles()
    {
        var styles = await AiComicDramaApiClient.GetAiComicStyleTemplatesAsync();
        var subtitleStyles = await AiComicDramaApiClient.GetSubtitleStyleOptionsAsync();

        Assert.Equal(new[] { "1", "2" }, styles.Select(style => style.StyleId));
        Assert.True(subtitleStyles[0].IsSelected);
        Assert.Equal(0.2, subtitleStyles[0].OutlineRatio);
    }

    [Fact]
    public async Task Settings_ReadsThePrivacyPolicyAddress()
    {
        var address = await AiComicDramaApiClient.GetPrivacyPolicyUrlAsync();

        Assert.Equal(server.ServerUrl + "/privacy.html", address);
        Assert.Contains("隐私政策", await new HttpClient().GetStringAsync(address));
    }

    [Fact]
    public async Task CustomerService_GivesItsQrCodeAddress()
    {
        Assert.Equal(server.ServerUrl + "/images/customer-service.png", await AppLauncherService.GetCustomerServiceQrCodeAsync());
    }

    [Fact]
    public async Task Points_ChargedAsQuoted()
    {
        var bundle = await CreateScriptAsync();
        // Storyboards are made and the status read first, so the charged storyboard call below is
        // a second generation on a script that already has them.
        await AiComicDramaApiClient.GenerateStoryboardAsync(bundle.ScriptId, "1");
        await AiComicDramaApiClient.GetScriptStatusAsync(bundle.ScriptId);
        var spent = new List<int>();
        // Measures the drop in free points around one action; tests in this collection run one at
        // a time, so no other test spends points in between.
        async Task ChargeAsync(Func<Task> action)
        {
            var before = await PointsLeftAsync();
            await action();
            spent.Add(before - await PointsLeftAsync());
        }

        var image = server.ServerUrl + "/images/ref.png";
        // Drawing with two reference images is expected to cost the quote with 2 in the third
        // slot.
        await ChargeAsync(() => AiComicDramaApiClient.DrawAssetImageWithReferencesAsync(bundle.Characters[0].Id, "少年", new[] { image, image }));
        // For this script the quote has 48, the script's length, in the first slot.
        await ChargeAsync(() => AiComicDramaApiClient.GenerateStoryboardAsync(bundle.ScriptId, "1"));
        await AiComicDramaApiClient.GetScriptStatusAsync(bundle.ScriptId);
        var scenes = await AiComicDramaApiClient.GetStoryboardVideoListAsync(bundle.ScriptId);
        // The video charge is quoted from the sum of the scene durations together with the script
        // id.
        await ChargeAsync(() => AiComicDramaApiClient.BatchSubmitVideoGenerationAsync(scenes.Select(scene => scene.StoryboardId).ToArray()));

        Assert.Equal(new[]
        {
            await AiComicDramaApiClient.CalculatePointsAsync(0, 0, 2, 0, 0, ""),
            await AiComicDramaApiClient.CalculatePointsAsync(Script.Length, 0, 0, 0, 0, ""),
            await AiComicDramaApiClient.CalculatePointsAsync(0, 0, 0, 0, scenes.Sum(scene => scene.DurationSeconds), bundle.ScriptId)
        }, spent);
    }

    [Fact]
    public async Task Session_VisitorLoginIsKeptAndLogoutEndsIt()
    {
        var session = await AuthSessionService.EnsureLoggedInAsync();
        // The session file must hold the same token that EnsureLoggedInAsync returned.
        var saved = JsonSerializer.Deserialize<AuthSession>(await File.ReadAllTextAsync(AuthSessionService.SessionFilePath))!;
        await LegacyLoginApiClient.UserLogoutAsync();
        var refused = await Assert.ThrowsAsync<ApiBusinessException>(() => LegacyLoginApiClient.GetUserRightsAsync());
        AuthSessionService.Clear();
        // Signing in after Clear is expected to give a new token for the same user id.
        var again = await AuthSessionService.EnsureLoggedInAsync();

        Assert.True(session.IsLoggedIn);
        Assert.Equal(session.Token, saved.Token);
        Assert.Equal("请先登录", refused.Message);
        Assert.Equal(session.UserId, again.UserId);
        Assert.NotEqual(session.Token, again.Token);
    }

    [Fact]
    public async Task Rights_ShowNoMembershipAndRecordSpentPoints()
    {
        var bundle = await CreateScriptAsync();
        var before = await LegacyLoginApiClient.GetUserRightsAsync();
        // One image drawing takes 2 points, which the check on RemainingFree expects.
        await AiComicDramaApiClient.DrawAssetImageAsync(bundle.Characters[0].Id, "少年");
        var after = await LegacyLoginApiClient.GetUserRightsAsync();
        var spent = await LegacyLoginApiClient.GetUserRightRecordsAsync("expend", 1, 50);
        var granted = await LegacyLoginApiClient.GetUserRightRecordsAsync("add", 1, 50);
        // Other tests spend points earlier, yet both the first record of 50 and a page of 1 are
        // this test's spend, so records come newest first.
        var firstOnly = await LegacyLoginApiClient.GetUserRightRecordsAsync("expend", 1, 1);

        Assert.False(MembershipStatusService.IsMember(after));
        Assert.False(await MembershipStatusService.IsCurrentUserMemberAsync());
        Assert.Equal("未开通会员", MembershipStatusService.BuildMembershipText(after));
        Assert.Equal(int.Parse(before.NumberDetail[0].RemainingFree) - 2, int.Parse(after.NumberDetail[0].RemainingFree));
        Assert.Equal("AI生图：阿明", spent.Records[0].Desc);
        // Exactly one grant of 500 exists for the user.
        Assert.Equal("500", Assert.Single(granted.Records).Quantity);
        Assert.Equal("AI生图：阿明", Assert.Single(firstOnly.Records).Desc);
    }

    [Fact]
    public async Task Orders_AreCreatedUnpaidAndCouponIsOffered()
    {
        var products = await LegacyLoginApiClient.GetProductInfoAsync();
        var coupon = await LegacyLoginApiClient.GetCouponInfoAsync();
        // The test needs a coupon to be offered; the ! means a null coupon fails with
        // NullReferenceException before any assertion.
        var wechat = await LegacyLoginApiClient.CreateWxUnifiedOrderAsync(products[0].ProductId, coupon!.Id);
        var alipay = await LegacyLoginApiClient.CreateAliUnifiedOrderAsync(products[2].ProductId, "");
        var list = await LegacyLoginApiClient.GetOrderStatusListAsync();

        Assert.StartsWith("weixin://", wechat.PayData.EffectiveQrText);
        Assert.EndsWith(alipay.OutTradeNo, alipay.PayData.EffectiveQrText);
        // "1" is the code the orders window shows as unpaid (待支付).
        Assert.Contains(list, order => order.OutTradeNo == wechat.OutTradeNo && order.Status == "1" && order.Fee == "0");
        // No order in the list is paid, since the stub never completes a payment, and so no
        // membership follows from them.
        Assert.All(list, order => Assert.Equal("1", order.Status));
        Assert.False(await MembershipStatusService.IsCurrentUserMemberAsync());
        await Assert.ThrowsAsync<ApiBusinessException>(() => LegacyLoginApiClient.CreateWxUnifiedOrderAsync("no-such-product", ""));
    }

    [Fact]
    public async Task Feedback_IsSubmittedAndAnEmptyOneRefused()
    {
        // An image address padded with spaces and an empty entry are accepted together with the
        // text.
        await AiComicDramaApiClient.SubmitComplaintAsync("按钮点不动", "13800000000", new[] { " http://a/1.png ", "" });

        // Blank text with no contact and no images is refused.
        await Assert.ThrowsAsync<ApiBusinessException>(() => AiComicDramaApiClient.SubmitComplaintAsync(" ", null, Array.Empty<string>()));
    }

    [Fact]
    public async Task GrayControl_RefreshKeepsTheFlags()
    {
        await GrayControlService.RefreshAsync();

        Assert.Equal("1", GrayControlService.Current?.Data?.IsShowWechatPay);
    }

    [Fact]
    public async Task Update_NoneUntilAForcedReleaseIsPublished()
    {
        // Only this test publishes a release, so no update exists here whatever order the tests
        // run in; the published one stays in the stub afterwards.
        Assert.Null(await AppUpdateService.CheckForUpdateAsync());
        await new HttpClient().PostAsJsonAsync(server.ServerUrl + "/stub/release", new { version = "99.0.0", force = true });

        var update = await AppUpdateService.CheckForUpdateAsync();
        var target = AppUpdateService.GetDefaultUpdatePackagePath(update!);
        await AppUpdateService.DownloadUpdateAsync(target);

        Assert.True(update!.IsForced);
        Assert.Equal("99.0.0", update.VersionText);
        // The stub serves 4096 'x' bytes followed by the file name, so any non-empty name gives
        // more than 4096 bytes.
        Assert.True(new FileInfo(target).Length > 4096);
    }
}
