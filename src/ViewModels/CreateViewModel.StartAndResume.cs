/*
 * Moves the create page into a working state in one of three ways: resuming a saved work, loading
 * a sample template, or starting from typed content. It also holds the option-selection helpers
 * and the asset readiness checks. Resuming runs in a fixed order: check the ids, stop polling and
 * clear merge state, fetch the script detail with retries, load assets and storyboards, then let
 * ApplyContinueStep choose the step. The style, ratio and clarity selectors each mark only the
 * passed instance as selected. Asset tab numbers 1, 2 and 3 match CharacterItems, SceneItems and
 * PropItems in GetFirstUnfinishedAssetTab, ApplyContinueStep and
 * EnsureAllAssetsReadyBeforeStoryboard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels
{
    /// <summary>
    /// 创作页视图模型
    /// </summary>
    public sealed partial class CreateViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns true only when a script id resolves and at least one character, scene, prop or
        /// storyboard item loads. Every failure shows a dialog and returns false, including thrown
        /// exceptions, which are also logged. On success the passed work item is updated with the
        /// resolved ScriptId and, when the detail has one, its TaskId.
        /// </summary>
        public async Task<bool> ContinueComicWorkAsync(WorkListItem work)
        {
            var hasScriptId = !string.IsNullOrWhiteSpace(work.ScriptId);
            // A work with no TaskId can still go through the task-id path, because its own Id
            // stands in.
            var hasTaskId = !string.IsNullOrWhiteSpace(work.TaskId) || !string.IsNullOrWhiteSpace(work.Id);
            if (!hasScriptId && !hasTaskId)
            {
                MessageBox.Show("作品数据暂未同步完成，请稍后刷新作品列表后再编辑。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "正在加载创作数据，请稍候...";
                // Both timers are stopped before the state is replaced, so no earlier storyboard
                // or merge poll keeps running against the work being loaded.
                storyboardPollTimer.Stop();
                mergePollTimer.Stop();
                SetStoryboardWaiting(false);
                IsStoryboardVideoWaiting = false;
                IsMergeWaiting = false;
                FinalVideoStatus = 7;
                FinalVideoFailureReason = string.Empty;
                FinalMergedVideoUrl = string.Empty;

                var scriptId = work.ScriptId;
                // TaskId wins, then ScriptId, then Id. For example, TaskId empty and ScriptId "s1"
                // gives "s1". Equal ids later make the detail call pass a null task id.
                var continueTaskId = !string.IsNullOrWhiteSpace(work.TaskId)
                    ? work.TaskId
                    : hasScriptId ? work.ScriptId : work.Id;
                ScriptId = scriptId;
                ScriptContent = string.Empty;
                FinalWorkName = string.IsNullOrWhiteSpace(work.TaskName) ? work.Id : work.TaskName;
                AppLogger.Info($"CreatePage.ContinueComicWork start. id={work.Id}, scriptId={scriptId}, taskId={continueTaskId}, name={FinalWorkName}, workStatus={work.Status}, sourceStatus={work.SourceStatus}");
                var detail = await LoadScriptDetailForContinueAsync(scriptId, continueTaskId);
                // The id from the server detail is preferred. When the detail is null or has no
                // Id, the work's own ScriptId, already stored in ScriptId, is used.
                var resolvedScriptId = !string.IsNullOrWhiteSpace(detail?.Id) ? detail!.Id : ScriptId;
                if (string.IsNullOrWhiteSpace(resolvedScriptId))
                {
                    // Busy is cleared before the dialog so the overlay is not shown behind it. The
                    // finally block clears it again.
                    IsBusy = false;
                    MessageBox.Show("作品脚本数据暂未就绪，请稍后刷新后再编辑。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                ScriptId = resolvedScriptId;
                work.ScriptId = resolvedScriptId;
                if (!string.IsNullOrWhiteSpace(detail?.TaskId))
                {
                    work.TaskId = detail.TaskId;
                }
                // Script text from the detail wins. The work's own text is used only when the
                // detail has none.
                ScriptContent = !string.IsNullOrWhiteSpace(detail?.ScriptContent) ? detail.ScriptContent : work.ScriptContent;
                // Assets are fetched with the resolved id, not the possibly empty id the work
                // arrived with.
                var bundle = await AiComicDramaApiClient.GetAssetStoreListAsync(resolvedScriptId, null);
                ReplaceAssets(bundle);
                await LoadStoryboardListAsync();

                // All four lists empty counts as a failed resume, even though the script detail
                // loaded.
                if (CharacterItems.Count == 0 && SceneItems.Count == 0 && PropItems.Count == 0 && StoryboardItems.Count == 0)
                {
                    IsBusy = false;
                    MessageBox.Show("作品创作数据为空，请刷新作品列表后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // Runs only after assets and storyboards are loaded, because the step it picks
                // depends on those lists.
                ApplyContinueStep(work, detail);
                AppLogger.Info($"CreatePage.ContinueComicWork completed. scriptId={ScriptId}, taskId={detail?.TaskId ?? continueTaskId}, step={CurrentStep}, assetTab={CurrentAssetTab}, assetCounts={CharacterItems.Count}/{SceneItems.Count}/{PropItems.Count}, storyboardCount={StoryboardItems.Count}, detailStatus={detail?.Status}");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateViewModel.ContinueComicWorkAsync failed.", ex);
                MessageBox.Show(ex.Message, "继续创作失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A null sample does nothing. The page is reset first, so the earlier script, assets and
        /// selections do not carry into the template.
        /// </summary>
        public async Task ApplySampleTemplateAsync(ComicDramaSample sample)
        {
            if (sample == null)
            {
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "正在载入示例模板，请稍候...";
                ResetToCreateHome();
                FinalWorkName = sample.Name;
                ScriptContent = sample.Prompt ?? string.Empty;
                // The ratio is matched by label, ignoring case. If no option matches, SelectRatio
                // receives null and leaves the reset selection unchanged.
                SelectRatio(RatioOptions.FirstOrDefault(item => string.Equals(item.Label, sample.VideoRatio, StringComparison.OrdinalIgnoreCase)));
                SelectClarity(ClarityOptions.FirstOrDefault(item => string.Equals(item.Subtitle, "720P", StringComparison.OrdinalIgnoreCase)));
                // An empty bundle clears the asset lists. Assets are not extracted here.
                ReplaceAssets(new ComicAssetBundle());
                await LoadStyleOptionsAsync();
                // Selection runs after the style options load, so the sample's style id is matched
                // against the loaded list.
                SelectStyleById(sample.StyleId);
                AppLogger.Info($"CreatePage.ApplySampleTemplate completed. sampleId={sample.Id}, name={sample.Name}, styleId={sample.StyleId}, ratio={sample.VideoRatio}, scriptLength={ScriptContent.Length}, pendingExtract=true");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"CreateViewModel.ApplySampleTemplateAsync failed. sampleId={sample.Id}, name={sample.Name}", ex);
                MessageBox.Show(ex.Message, "载入协议失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Blank content is rejected with a dialog before the login check. AutoAgent mode hands off
        /// before the busy state is set. Professional mode returns true only if generation reached
        /// step 2 or later and produced at least one character.
        /// </summary>
        public async Task<bool> StartFromHomeAsync(
            string content,
            VideoSettingsOptions? settings = null,
            ComicCreationMode mode = ComicCreationMode.Professional)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                MessageBox.Show("内容不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var session = AuthSessionService.Current;
            if (session == null || !session.IsLoggedIn)
            {
                await AuthSessionService.EnsureLoggedInAsync();
            }

            if (mode == ComicCreationMode.AutoAgent)
            {
                return await StartAutoComicCreationAsync(content, settings);
            }

            try
            {
                IsBusy = true;
                BusyMessage = "正在创建创作任务并初始化素材，请稍候...";
                ResetToCreateHome();
                ScriptContent = content.Trim();
                ApplyVideoSettings(settings);
                await GenerateAssetsFromCurrentScriptAsync(true);
                return CurrentStep >= CreationStep.Assets && CharacterItems.Count > 0;
            }
            catch (ApiBusinessException)
            {
                // Business errors go back to the caller without a dialog. The finally block still
                // clears busy.
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateViewModel.StartFromHomeAsync failed.", ex);
                MessageBox.Show(ex.Message, "打开创作失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void ShowStepOne()
        {
            CurrentStep = CreationStep.Script;
            CurrentAssetTab = 1;
        }

        public void ResetToCreateHomeView()
        {
            ResetToCreateHome();
        }

        /// <summary>
        /// When nothing is selected, the first ratio and first style are used, and clarity falls
        /// back to "720P". This assumes both lists have at least one item. Only the exact string
        /// "1080P" chooses Resolution1080P. Any other clarity uses Resolution720P.
        /// </summary>
        public VideoSettingsOptions BuildVideoSettingsOptions()
        {
            var ratioOption = RatioOptions.FirstOrDefault(item => item.IsSelected) ?? RatioOptions[0];
            var clarity = ClarityOptions.FirstOrDefault(item => item.IsSelected)?.Subtitle ?? "720P";
            var styleOption = StyleOptions.FirstOrDefault(item => item.IsSelected) ?? StyleOptions[0];
            return new VideoSettingsOptions
            {
                ScriptStyle = styleOption.Name,
                ScriptStylePrompt = string.IsNullOrWhiteSpace(styleOption.Description) ? styleOption.Name : styleOption.Description,
                Clarity = clarity,
                Ratio = ratioOption.Label,
                Resolution = clarity == "1080P" ? ratioOption.Resolution1080P : ratioOption.Resolution720P
            };
        }

        /// <summary>
        /// Maps a ratio label to its API code, for example "16:9" gives "2". Any unlisted label,
        /// such as "21:9", is returned unchanged.
        /// </summary>
        private static string MapRatioToApiValue(string ratio)
        {
            return ratio switch
            {
                "9:16" => "1",
                "16:9" => "2",
                "1:1" => "3",
                "3:4" => "4",
                "4:3" => "5",
                _ => ratio
            };
        }

        /// <summary>
        /// Builds ten fallback styles. None has a style id, cover or description, so
        /// SelectStyleById can never match them.
        /// </summary>
        private static VideoScriptStyleOption[] CreateDefaultStyles()
        {
            return new[]
            {
                CreateStyle("现代都市", "#355C7D", "#0F1C2F"),
                CreateStyle("悬疑剧情", "#4E6E81", "#142A38"),
                CreateStyle("古风传奇", "#7B5E57", "#251913"),
                CreateStyle("田园治愈", "#8D8A63", "#2F2A1C"),
                CreateStyle("浪漫言情", "#B86E7E", "#371B24"),
                CreateStyle("热血冒险", "#315B95", "#101D33"),
                CreateStyle("黑白电影", "#3E454D", "#12161B"),
                CreateStyle("AI创意", "#8A7C71", "#251F1A"),
                CreateStyle("赛博未来", "#56606A", "#181D22"),
                CreateStyle("青春校园", "#6B7D8C", "#18212A")
            };
        }

        /// <summary>
        /// The gradient runs at 45 degrees between the two colours. ColorConverter throws if either
        /// colour string cannot be parsed.
        /// </summary>
        private static VideoScriptStyleOption CreateStyle(string name, string startColor, string endColor, string coverUrl = "", string styleId = "", string description = "")
        {
            return new VideoScriptStyleOption
            {
                StyleId = styleId,
                Name = name,
                Description = description,
                CoverUrl = coverUrl,
                PreviewBrush = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString(startColor),
                    (Color)ColorConverter.ConvertFromString(endColor),
                    45)
            };
        }

        /// <summary>
        /// Returns the text after the first 【角色】 marker, up to the next double space. For example,
        /// "【角色】A  rest" gives "A". With no marker, or blank input, it returns an empty string.
        /// </summary>
        private static string ExtractVoiceName(string? description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return string.Empty;
            }

            var index = description.IndexOf("【角色】", StringComparison.Ordinal);
            if (index < 0)
            {
                return string.Empty;
            }

            var remainder = description[(index + "【角色】".Length)..];
            var stopIndex = remainder.IndexOf("  ", StringComparison.Ordinal);
            return stopIndex >= 0 ? remainder[..stopIndex] : remainder;
        }

        /// <summary>
        /// Keeps the trimmed text before 【场景】 and drops the scene value, which ends at the first
        /// double space after the marker. It keeps whatever follows that value. For example, "x
        /// 【场景】park  rain" gives "x  rain".
        /// </summary>
        private static string StripVoiceNameFromDescription(string? description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return string.Empty;
            }

            const string dividerText = "【场景】";
            var dividerIndex = description.IndexOf(dividerText, StringComparison.Ordinal);
            if (dividerIndex < 0)
            {
                // Without the divider, the description is returned untouched.
                return description;
            }

            var characterPart = description[..dividerIndex].Trim();
            var scenePart = description[(dividerIndex + dividerText.Length)..];
            var spaceIndex = scenePart.IndexOf("  ", StringComparison.Ordinal);
            // When no double space follows the scene value, everything after the divider is
            // dropped.
            scenePart = spaceIndex >= 0 ? scenePart[(spaceIndex + 2)..].Trim() : string.Empty;
            // Empty parts are skipped, so no stray double-space separator is left.
            return string.Join("  ", new[] { characterPart, scenePart }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// Anything other than a style option is ignored. Selection uses reference equality, so
        /// only the passed instance ends up selected.
        /// </summary>
        private void SelectStyle(object? parameter)
        {
            if (parameter is not VideoScriptStyleOption selected)
            {
                return;
            }

            foreach (var item in StyleOptions)
            {
                item.IsSelected = ReferenceEquals(item, selected);
            }

            // SelectedStyleIndex is raised by hand because it is read from the IsSelected flags
            // set in the loop above.
            OnPropertyChanged(nameof(SelectedStyleIndex));
        }

        /// <summary>
        /// The id is matched ignoring case. A blank or unknown id leaves the current selection as
        /// it is.
        /// </summary>
        private void SelectStyleById(string styleId)
        {
            if (string.IsNullOrWhiteSpace(styleId))
            {
                return;
            }

            var selected = StyleOptions.FirstOrDefault(item => string.Equals(item.StyleId, styleId, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                SelectStyle(selected);
            }
        }

        private void SelectClarity(object? parameter)
        {
            if (parameter is not VideoClarityOption selected)
            {
                return;
            }

            foreach (var item in ClarityOptions)
            {
                item.IsSelected = ReferenceEquals(item, selected);
            }
        }

        private void SelectRatio(object? parameter)
        {
            if (parameter is not VideoRatioOption selected)
            {
                return;
            }

            foreach (var item in RatioOptions)
            {
                item.IsSelected = ReferenceEquals(item, selected);
            }
        }

        private void SelectAssetTab(object? parameter)
        {
            if (parameter is CreateAssetTabOption tab)
            {
                CurrentAssetTab = tab.Index;
            }
        }

        /// <summary>
        /// Makes up to three attempts, waiting 800 ms between them. A detail with a non-empty Id
        /// returns at once. On the last attempt the detail is returned even without an Id. If the
        /// last attempt throws, the method returns null. A non-blank ScriptName from any successful
        /// attempt also updates FinalWorkName.
        /// </summary>
        private async Task<ScriptStatusResult?> LoadScriptDetailForContinueAsync(string continueScriptId, string continueTaskId)
        {
            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    ScriptStatusResult detail;
                    // With no script id, the lookup is by task id. With no task id, or a task id
                    // equal to the script id, it is by script id alone. Otherwise both ids are
                    // sent.
                    if (string.IsNullOrWhiteSpace(continueScriptId) && !string.IsNullOrWhiteSpace(continueTaskId))
                    {
                        detail = await AiComicDramaApiClient.GetScriptDetailByTaskIdAsync(continueTaskId);
                    }
                    else if (string.IsNullOrWhiteSpace(continueTaskId) || string.Equals(continueScriptId, continueTaskId, StringComparison.OrdinalIgnoreCase))
                    {
                        detail = await AiComicDramaApiClient.GetScriptDetailAsync(continueScriptId, null);
                    }
                    else
                    {
                        detail = await AiComicDramaApiClient.GetScriptDetailAsync(continueScriptId, continueTaskId);
                    }
                    AppLogger.Info($"CreatePage.LoadScriptDetailForContinue success. requestScriptId={continueScriptId}, requestTaskId={continueTaskId}, responseScriptId={detail.Id}, responseTaskId={detail.TaskId}, status={detail.Status}, attempt={attempt}");
                    if (!string.IsNullOrWhiteSpace(detail.ScriptName))
                    {
                        FinalWorkName = detail.ScriptName!;
                    }
                    // A response with no Id is retried, unless it is the last attempt.
                    if (!string.IsNullOrWhiteSpace(detail.Id) || attempt == maxAttempts)
                    {
                        return detail;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"CreateViewModel.LoadScriptDetailForContinueAsync failed. scriptId={continueScriptId}, taskId={continueTaskId}, attempt={attempt}", ex);
                    if (attempt == maxAttempts)
                    {
                        return null;
                    }
                }

                await Task.Delay(800);
            }

            return null;
        }

        /// <summary>
        /// The checks run in priority order. A merged URL from the detail or the work goes to step
        /// 4. Detail status 7 goes to merge waiting. Any storyboard items go to step 3. Otherwise
        /// the method picks step 2 and the first unfinished asset tab, or the props tab when every
        /// list is ready.
        /// </summary>
        private void ApplyContinueStep(WorkListItem work, ScriptStatusResult? detail)
        {
            var mergedUrl = !string.IsNullOrWhiteSpace(detail?.MergedUrl) ? detail.MergedUrl : work.ResultUrl;
            if (!string.IsNullOrWhiteSpace(mergedUrl))
            {
                CurrentStep = CreationStep.FinalVideo;
                FinalVideoStatus = 8;
                FinalMergedVideoUrl = mergedUrl;
                IsMergeWaiting = false;
                return;
            }

            if (detail != null && detail.Status == 7)
            {
                EnterMergeWaitingState();
                return;
            }

            if (StoryboardItems.Count > 0)
            {
                CurrentStep = CreationStep.Storyboard;
                SetStoryboardWaiting(false);
                if (StoryboardItems.Any(item => item.IsGenerating))
                {
                    // Polling restarts only while some storyboard item is still generating.
                    StartStoryboardPolling();
                }
                return;
            }

            var firstUnfinishedTab = GetFirstUnfinishedAssetTab();
            if (firstUnfinishedTab > 0)
            {
                CurrentStep = CreationStep.Assets;
                CurrentAssetTab = firstUnfinishedTab;
                return;
            }

            CurrentStep = CreationStep.Assets;
            CurrentAssetTab = 3;
            SetStoryboardWaiting(false);
        }

        /// <summary>
        /// Items that are not ready are checked across all three lists before any empty list is
        /// checked. For example, with characters ready, scenes empty and one prop not ready, it
        /// returns 3. It returns 0 only when all three lists are non-empty and fully ready.
        /// </summary>
        private int GetFirstUnfinishedAssetTab()
        {
            if (CharacterItems.Any(item => !IsAssetReady(item)))
            {
                return 1;
            }

            if (SceneItems.Any(item => !IsAssetReady(item)))
            {
                return 2;
            }

            if (PropItems.Any(item => !IsAssetReady(item)))
            {
                return 3;
            }

            if (CharacterItems.Count == 0)
            {
                return 1;
            }

            if (SceneItems.Count == 0)
            {
                return 2;
            }

            if (PropItems.Count == 0)
            {
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// Returns true when every list is non-empty and ready. Otherwise it switches to the first
        /// problem tab, logs the items there that are not ready, and shows a dialog.
        /// </summary>
        private bool EnsureAllAssetsReadyBeforeStoryboard()
        {
            var firstUnfinishedTab = GetFirstUnfinishedAssetTab();
            if (firstUnfinishedTab == 0)
            {
                return true;
            }

            CurrentAssetTab = firstUnfinishedTab;
            // The tab is switched first because CurrentAssetItems is read after it. When the tab
            // was chosen only because its list is empty, this array is empty.
            var unfinishedItems = CurrentAssetItems.Where(item => !IsAssetReady(item)).ToArray();
            AppLogger.Info($"CreatePage.MoveNext blocked storyboard unfinished assets. assetTab={CurrentAssetTab}, assetTitle={CurrentAssetTitle}, unfinishedCount={unfinishedItems.Length}, unfinished={string.Join("|", unfinishedItems.Select(item => $"id={item.Id},name={item.Name},status={item.Status},imageUrl={item.ImageUrl},alias={item.Alias}"))}");
            // Busy state is cleared before the modal dialog opens.
            ClearBusyStateBeforePrompt();
            MessageBox.Show(BuildUnfinishedAssetMessage(unfinishedItems), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }
}
