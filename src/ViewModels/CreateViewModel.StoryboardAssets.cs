/*
 * Manages the character, scene and prop images linked to storyboard shots: it adds them through a
 * picker dialog, removes them, caps each shot at five, and checks before video generation that
 * every linked image has a confirmed image. Edits to the selected shot are saved into
 * storyboardEditStates, keyed by shot id or index. After each save, SelectedStoryboard is replaced
 * with a fresh item built from the three type collections. ApplyStoryboardEditState,
 * ApplyStoryboardHistoryMediaOverride and ApplyLatestRelationAssetImages return a changed copy of
 * a shot, or the same instance when there is nothing to change. Shots marked pending have their
 * history reloaded once polling has seen generation run and end, or after 24 polls that never saw
 * it.
 */
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel : ViewModelBase
{
    /// <summary>
    /// The parameter selects the asset type, either as an int or as a numeric string: 1 is role, 2
    /// is scene and 3 is prop, matching GetStoryboardAssetCollection and GetAssetTypeName.
    /// </summary>
    private async Task AddStoryboardAssetAsync(object parameter)
    {
        if (SelectedStoryboard == null)
        {
            System.Windows.MessageBox.Show("请先选择一个分镜。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Anything else becomes 0. For example, "2" parses to 2 (scene), while null or a
        // non-numeric string becomes 0 and is rejected just below.
        var assetType = parameter is int intValue
            ? intValue
            : parameter is string textValue && int.TryParse(textValue, out var parsedValue)
                ? parsedValue
                : 0;
        if (assetType is < 1 or > 3)
        {
            return;
        }
        // The limit is checked before the picker opens, so a shot that already has five links
        // never shows the dialog. AddStoryboardRelationAssetIfMissing checks the limit again
        // before adding.
        if (BuildSelectedStoryboardRelationAssets().Count >= 5)
        {
            System.Windows.MessageBox.Show("最多只能关联 5 个素材。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The owner is the first active window, or null when no window is active, in which case
        // the dialog has no owner.
        var dialog = new AssetPickerWindow(assetType, ScriptId, true, false)
        {
            Owner = System.Windows.Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(window => window.IsActive)
        };
        // A pick is used only when the dialog returns true and the chosen image URL is not blank.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedImageUrl))
        {
            // A non-numeric id becomes 0. Zero turns off id-based duplicate matching and
            // FindCreateAssetByRelation lookups, so such an asset is matched by image URL only.
            var assetId = long.TryParse(dialog.SelectedAssetId, out var assetIdValue) ? assetIdValue : 0L;
            var assetName = string.IsNullOrWhiteSpace(dialog.SelectedAssetName) ? "未命名" : dialog.SelectedAssetName;
            // Only a newly added asset appends the reference, saves the edit state (which also
            // rebuilds SelectedStoryboard) and raises the name notifications, in that order.
            if (AddStoryboardRelationAssetIfMissing(new StoryboardRelationAsset
            {
                Id = assetId,
                AssetName = assetName,
                AffirmAssetImg = dialog.SelectedImageUrl,
                AssetType = assetType
            }))
            {
                AppendStoryboardAssetReference(assetName);
                SaveSelectedStoryboardEditState();
                NotifySelectedStoryboardAssetNamesChanged();
            }
        }
    }

    /// <summary>
    /// An asset counts as a duplicate when its type's collection already holds the same positive
    /// Id, or the same image URL ignoring case. Duplicates return false without any message, and
    /// assets of other types are not compared.
    /// </summary>
    private bool AddStoryboardRelationAssetIfMissing(StoryboardRelationAsset asset)
    {
        var collection = GetStoryboardAssetCollection(asset.AssetType);
        if (collection.Any(item => item.Id == asset.Id && asset.Id > 0) ||
            collection.Any(item => string.Equals(item.AffirmAssetImg, asset.AffirmAssetImg, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        // The limit of five counts the role, scene and prop collections together, not each type on
        // its own.
        if (BuildSelectedStoryboardRelationAssets().Count >= 5)
        {
            System.Windows.MessageBox.Show("最多只能关联 5 个素材。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        collection.Add(asset);
        return true;
    }

    private void DeleteStoryboardAsset(object parameter)
    {
        // Nothing is saved or notified unless the asset was actually removed from the collection
        // for its own type.
        if (parameter is StoryboardRelationAsset asset && GetStoryboardAssetCollection(asset.AssetType).Remove(asset))
        {
            SaveSelectedStoryboardEditState();
            NotifySelectedStoryboardAssetNamesChanged();
        }
    }

    /// <summary>
    /// Type 2 maps to scenes and 3 to props; every other value, including 0, falls back to the role
    /// collection.
    /// </summary>
    private ObservableCollection<StoryboardRelationAsset> GetStoryboardAssetCollection(int assetType)
    {
        return assetType switch
        {
            2 => SelectedStoryboardSceneAssets,
            3 => SelectedStoryboardPropAssets,
            _ => SelectedStoryboardRoleAssets
        };
    }

    /// <summary>
    /// Combines the links in role, scene, prop order, with each entry replaced by a refreshed copy.
    /// The Count therefore equals the total of the three collections, and the live collections are
    /// never changed here.
    /// </summary>
    private IReadOnlyList<StoryboardRelationAsset> BuildSelectedStoryboardRelationAssets()
    {
        return SelectedStoryboardRoleAssets
            .Concat(SelectedStoryboardSceneAssets)
            .Concat(SelectedStoryboardPropAssets)
            .Select(RefreshStoryboardRelationAssetImage)
            .ToArray();
    }

    /// <summary>
    /// Batch check for a list of shots. Each shot's images are refreshed first, so assets finished
    /// after the shots were loaded are not reported. A shot with no links passes here, unlike in
    /// EnsureRelationAssetsReady.
    /// </summary>
    private bool EnsureStoryboardsHaveReadyRelationAssets(IReadOnlyList<StoryboardSceneItem> storyboards, string title)
    {
        // The refreshed copies are used only for this check and its logs; the caller's list and
        // items stay as they were.
        storyboards = storyboards.Select(ApplyLatestRelationAssetImages).ToArray();
        var invalidMessages = storyboards
            .Select(item => BuildUnreadyStoryboardRelationAssetMessage(BuildStoryboardContextText(item), item.RelationAssets))
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .ToArray();
        if (invalidMessages.Length == 0)
        {
            return true;
        }
        // One log line carries the readable messages; the next one carries the raw relation data
        // for every checked shot.
        AppLogger.Info($"CreatePage.StoryboardVideo blocked unfinished relation assets. scriptId={ScriptId}, count={invalidMessages.Length}, detail={string.Join("|", invalidMessages)}");
        AppLogger.Info($"CreatePage.StoryboardVideo blocked relation asset raw. scriptId={ScriptId}, storyboards={string.Join("|", storyboards.Select(item => $"storyboardId={item.StoryboardId},index={item.Index},relations={BuildRelationAssetLogText(item.RelationAssets)}"))}");
        System.Windows.MessageBox.Show(BuildStoryboardRelationAssetBlockedMessage(invalidMessages), title, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Single-shot check. It blocks a shot with no links at all, then blocks any shot whose links
    /// still lack a confirmed image.
    /// </summary>
    private bool EnsureRelationAssetsReady(IReadOnlyList<StoryboardRelationAsset> relationAssets, string title, string context)
    {
        if (relationAssets.Count == 0)
        {
            AppLogger.Info($"CreatePage.StoryboardVideo blocked empty relation assets. scriptId={ScriptId}, context={context}");
            System.Windows.MessageBox.Show(BuildStoryboardRelationAssetMissingMessage(context), title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var invalidMessage = BuildUnreadyStoryboardRelationAssetMessage(context, relationAssets);
        if (string.IsNullOrWhiteSpace(invalidMessage))
        {
            return true;
        }
        AppLogger.Info($"CreatePage.StoryboardVideo blocked unfinished relation assets. scriptId={ScriptId}, detail={invalidMessage}, relations={BuildRelationAssetLogText(relationAssets)}");
        System.Windows.MessageBox.Show(BuildStoryboardRelationAssetBlockedMessage(new[] { invalidMessage }), title, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Collects one text per unready asset and drops repeats ignoring case. For example, context
    /// "分镜3" with an unfinished role A and an unmatched prop B gives "分镜3：角色：A（未定稿）、道具：B（待生成）".
    /// When every asset is ready, the result is empty.
    /// </summary>
    private string BuildUnreadyStoryboardRelationAssetMessage(string context, IReadOnlyList<StoryboardRelationAsset> relationAssets)
    {
        var invalidTexts = relationAssets
            .Select(GetUnreadyStoryboardRelationAssetText)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return invalidTexts.Length == 0 ? string.Empty : context + "：" + string.Join("、", invalidTexts);
    }

    /// <summary>
    /// Any non-blank AffirmAssetImg counts as ready, without comparing it to the current asset
    /// state.
    /// </summary>
    private string GetUnreadyStoryboardRelationAssetText(StoryboardRelationAsset relationAsset)
    {
        if (!string.IsNullOrWhiteSpace(relationAsset.AffirmAssetImg))
        {
            return string.Empty;
        }
        // For a matched asset, the status label follows a fixed order: no image URL gives 未生成,
        // IsAssetReady gives 已生成, and anything else gives 未定稿.
        var createAsset = FindCreateAssetByRelation(relationAsset);
        if (createAsset != null)
        {
            var status = string.IsNullOrWhiteSpace(createAsset.ImageUrl) ? "未生成" : IsAssetReady(createAsset) ? "已生成" : "未定稿";
            return $"{GetAssetTypeName(relationAsset.AssetType)}：{GetAssetDisplayName(createAsset)}（{status}）";
        }
        // An unmatched asset (id 0 or below, or not in the lists) falls back to its stored name,
        // or 未命名, with the 待生成 label.
        var assetName = string.IsNullOrWhiteSpace(relationAsset.AssetName) ? "未命名" : relationAsset.AssetName;
        return $"{GetAssetTypeName(relationAsset.AssetType)}：{assetName}（待生成）";
    }

    /// <summary>
    /// Ids of 0 or below never match. The type picks the list to search, and unknown types search
    /// the character list.
    /// </summary>
    private CreateAssetItem? FindCreateAssetByRelation(StoryboardRelationAsset relationAsset)
    {
        if (relationAsset.Id <= 0)
        {
            return null;
        }
        return relationAsset.AssetType switch
        {
            2 => SceneItems.FirstOrDefault(item => item.Id == relationAsset.Id),
            3 => PropItems.FirstOrDefault(item => item.Id == relationAsset.Id),
            _ => CharacterItems.FirstOrDefault(item => item.Id == relationAsset.Id)
        };
    }

    private static string BuildRelationAssetLogText(IEnumerable<StoryboardRelationAsset> relationAssets)
    {
        return string.Join(";", relationAssets.Select(asset => $"id={asset.Id},type={asset.AssetType},name={asset.AssetName},affirmAssetImg={asset.AffirmAssetImg}"));
    }

    /// <summary>
    /// Shows at most eight messages. For example, 11 messages show the first 8 plus a suffix line
    /// giving the total of 11.
    /// </summary>
    private static string BuildStoryboardRelationAssetBlockedMessage(IReadOnlyList<string> messages)
    {
        var detailMessages = messages.Take(8).ToArray();
        var suffix = messages.Count > detailMessages.Length ? $"\n等{messages.Count} 个分镜..." : string.Empty;
        return "角色/场景/道具存在未生成或未定稿项，暂不能生成分镜视频。\n" + string.Join("\n", detailMessages) + suffix;
    }

    private static string BuildStoryboardRelationAssetMissingMessage(string context)
    {
        return context + "缺少角色/场景/道具素材，请至少添加一个关联素材后再生成。";
    }

    private static string BuildStoryboardContextText(StoryboardSceneItem storyboard)
    {
        // A null shot or an Index of 0 or below gets the generic label instead of a numbered one.
        return storyboard != null && storyboard.Index > 0 ? $"分镜{storyboard.Index}" : "当前分镜";
    }

    private static string GetAssetTypeName(int assetType)
    {
        return assetType switch
        {
            2 => "场景",
            3 => "道具",
            _ => "角色"
        };
    }

    /// <summary>
    /// Stores the prompt and copies of the current links under the shot's key. Copies are stored so
    /// that later changes to the live collections don't alter the saved state. A blank key means
    /// the shot has neither id nor positive index, and nothing is stored.
    /// </summary>
    private void SaveSelectedStoryboardEditState()
    {
        if (SelectedStoryboard == null)
        {
            return;
        }
        var key = BuildStoryboardEditStateKey(SelectedStoryboard);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        storyboardEditStates[key] = new StoryboardEditState(
            SelectedStoryboardPrompt,
            BuildSelectedStoryboardRelationAssets().Select(CloneStoryboardRelationAsset).ToArray());
        // Rebuilding SelectedStoryboard after every save keeps its prompt and name texts in line
        // with the collections.
        SyncSelectedStoryboardFromEditState();
    }

    /// <summary>
    /// Replaces SelectedStoryboard with a new item instead of changing the current one. Shot fields
    /// come from the old item, while the prompt, names and links come from the editor state.
    /// </summary>
    private void SyncSelectedStoryboardFromEditState()
    {
        if (SelectedStoryboard == null)
        {
            return;
        }
        var relationAssets = BuildSelectedStoryboardRelationAssets().Select(CloneStoryboardRelationAsset).ToArray();
        var current = SelectedStoryboard;
        // The flag stays true only while the assignment and the selection update run, and the
        // finally block clears it even if either one throws.
        isSyncingSelectedStoryboard = true;
        try
        {
            SelectedStoryboard = new StoryboardSceneItem
            {
                StoryboardId = current.StoryboardId,
                Index = current.Index,
                Prompt = SelectedStoryboardPrompt,
                Description = current.Description,
                Status = current.Status,
                CoverImage = current.CoverImage,
                VideoUrl = current.VideoUrl,
                FailureMessage = current.FailureMessage,
                RoleNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 1)),
                SceneNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 2)),
                PropNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 3)),
                RelationAssets = relationAssets,
                DurationSeconds = current.DurationSeconds,
                IsSelected = true
            };
            UpdateStoryboardSelectionState(SelectedStoryboard);
        }
        finally
        {
            isSyncingSelectedStoryboard = false;
        }
    }

    /// <summary>
    /// Reapplies a saved prompt and saved links to an item from a reloaded list. Status, media and
    /// duration still come from the item, and IsSelected is not set.
    /// </summary>
    private StoryboardSceneItem ApplyStoryboardEditState(StoryboardSceneItem item)
    {
        var key = BuildStoryboardEditStateKey(item);
        if (string.IsNullOrWhiteSpace(key) || !storyboardEditStates.TryGetValue(key, out var state))
        {
            return item;
        }
        // Saved links are refreshed so that images finished after the save are picked up.
        var relationAssets = state.RelationAssets.Select(RefreshStoryboardRelationAssetImage).ToArray();
        return new StoryboardSceneItem
        {
            StoryboardId = item.StoryboardId,
            Index = item.Index,
            Prompt = state.Prompt,
            Description = item.Description,
            Status = item.Status,
            CoverImage = item.CoverImage,
            VideoUrl = item.VideoUrl,
            FailureMessage = item.FailureMessage,
            RoleNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 1)),
            SceneNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 2)),
            PropNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 3)),
            RelationAssets = relationAssets,
            DurationSeconds = item.DurationSeconds
        };
    }

    /// <summary>
    /// Takes the cover and video from the stored override field by field, but only where the
    /// override value is not blank.
    /// </summary>
    private StoryboardSceneItem ApplyStoryboardHistoryMediaOverride(StoryboardSceneItem item)
    {
        if (string.IsNullOrWhiteSpace(item.StoryboardId) || !storyboardHistoryMediaOverrides.TryGetValue(item.StoryboardId, out var media))
        {
            return item;
        }
        var coverImage = string.IsNullOrWhiteSpace(media.CoverImage) ? item.CoverImage : media.CoverImage;
        var videoUrl = string.IsNullOrWhiteSpace(media.VideoUrl) ? item.VideoUrl : media.VideoUrl;
        // When both values end up equal to the item's own, the same instance is returned and no
        // copy is made.
        if (string.Equals(coverImage, item.CoverImage, StringComparison.Ordinal) && string.Equals(videoUrl, item.VideoUrl, StringComparison.Ordinal))
        {
            return item;
        }
        return new StoryboardSceneItem
        {
            StoryboardId = item.StoryboardId,
            Index = item.Index,
            Prompt = item.Prompt,
            Description = item.Description,
            Status = item.Status,
            CoverImage = coverImage,
            VideoUrl = videoUrl,
            FailureMessage = item.FailureMessage,
            RoleNames = item.RoleNames,
            SceneNames = item.SceneNames,
            PropNames = item.PropNames,
            RelationAssets = item.RelationAssets,
            DurationSeconds = item.DurationSeconds
        };
    }

    /// <summary>
    /// Compares the refreshed links with the old ones using StoryboardRelationAssetComparer. When
    /// nothing differs, the original item is returned and nothing is logged.
    /// </summary>
    private StoryboardSceneItem ApplyLatestRelationAssetImages(StoryboardSceneItem item)
    {
        var relationAssets = item.RelationAssets.Select(RefreshStoryboardRelationAssetImage).ToArray();
        if (relationAssets.SequenceEqual(item.RelationAssets, StoryboardRelationAssetComparer.Instance))
        {
            return item;
        }
        AppLogger.Info($"CreatePage.Storyboard relation assets refreshed. scriptId={ScriptId}, storyboardId={item.StoryboardId}, index={item.Index}, before={BuildRelationAssetLogText(item.RelationAssets)}, after={BuildRelationAssetLogText(relationAssets)}");
        return new StoryboardSceneItem
        {
            StoryboardId = item.StoryboardId,
            Index = item.Index,
            Prompt = item.Prompt,
            Description = item.Description,
            Status = item.Status,
            CoverImage = item.CoverImage,
            VideoUrl = item.VideoUrl,
            FailureMessage = item.FailureMessage,
            RoleNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 1)),
            SceneNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 2)),
            PropNames = BuildStoryboardAssetNames(relationAssets.Where(asset => asset.AssetType == 3)),
            RelationAssets = relationAssets,
            DurationSeconds = item.DurationSeconds
        };
    }

    /// <summary>
    /// Always returns a new object. The image is replaced only when the matching asset is ready,
    /// has an image URL, and that URL differs, ignoring case, from the stored one. For example, a
    /// stored blank image plus a ready asset with a URL yields a copy holding that URL, which then
    /// passes the readiness check.
    /// </summary>
    private StoryboardRelationAsset RefreshStoryboardRelationAssetImage(StoryboardRelationAsset asset)
    {
        var cloned = CloneStoryboardRelationAsset(asset);
        var createAsset = FindCreateAssetByRelation(asset);
        if (createAsset == null || !IsAssetReady(createAsset) || string.IsNullOrWhiteSpace(createAsset.ImageUrl))
        {
            return cloned;
        }
        if (!string.IsNullOrWhiteSpace(cloned.AffirmAssetImg) && string.Equals(cloned.AffirmAssetImg, createAsset.ImageUrl, StringComparison.OrdinalIgnoreCase))
        {
            return cloned;
        }
        return new StoryboardRelationAsset
        {
            Id = cloned.Id,
            AssetName = string.IsNullOrWhiteSpace(cloned.AssetName) ? GetAssetDisplayName(createAsset) : cloned.AssetName,
            AffirmAssetImg = createAsset.ImageUrl,
            AssetType = cloned.AssetType
        };
    }

    /// <summary>
    /// A non-blank StoryboardId is used as it is. Otherwise a positive Index gives, for example,
    /// "index:4", and a shot with neither gives an empty key, which callers treat as "not stored".
    /// </summary>
    private static string BuildStoryboardEditStateKey(StoryboardSceneItem item)
    {
        return string.IsNullOrWhiteSpace(item.StoryboardId)
            ? item.Index > 0 ? $"index:{item.Index}" : string.Empty
            : item.StoryboardId;
    }

    private static StoryboardRelationAsset CloneStoryboardRelationAsset(StoryboardRelationAsset asset)
    {
        return new StoryboardRelationAsset
        {
            Id = asset.Id,
            AssetName = asset.AssetName,
            AffirmAssetImg = asset.AffirmAssetImg,
            AssetType = asset.AssetType
        };
    }

    private static string BuildStoryboardAssetNames(IEnumerable<StoryboardRelationAsset> assets)
    {
        var names = assets
            .Select(item => item.AssetName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        // For example, names A and B give "A | B", and no names give 无. Blank names are skipped.
        return names.Length == 0 ? "无" : string.Join(" | ", names);
    }

    /// <summary>
    /// Raises change notifications for the three name properties so their bindings read the values
    /// again.
    /// </summary>
    private void NotifySelectedStoryboardAssetNamesChanged()
    {
        OnPropertyChanged(nameof(SelectedStoryboardRoleNames));
        OnPropertyChanged(nameof(SelectedStoryboardSceneNames));
        OnPropertyChanged(nameof(SelectedStoryboardPropNames));
    }

    /// <summary>
    /// Starts a fresh tracking round for the shot: pending, not yet seen generating, and zero
    /// polls.
    /// </summary>
    private void MarkStoryboardHistoryRefreshPending(string storyboardId)
    {
        if (string.IsNullOrWhiteSpace(storyboardId))
        {
            return;
        }
        storyboardHistoryRefreshPendingIds.Add(storyboardId);
        storyboardHistoryRefreshObservedGeneratingIds.Remove(storyboardId);
        storyboardHistoryRefreshPendingPollAttempts[storyboardId] = 0;
    }

    /// <summary>
    /// Each call counts one poll for the selected shot only. While the shot is generating, it
    /// records that generation was seen and resets the count. Once generation has been seen and
    /// ended, the next call reloads the history; if generation is never seen, the 24th idle poll
    /// reloads it.
    /// </summary>
    private async Task RefreshSelectedStoryboardHistoryIfPendingAsync()
    {
        var selectedStoryboardId = SelectedStoryboard?.StoryboardId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(selectedStoryboardId) || !storyboardHistoryRefreshPendingIds.Contains(selectedStoryboardId))
        {
            return;
        }
        if (SelectedStoryboard?.IsGenerating == true)
        {
            storyboardHistoryRefreshObservedGeneratingIds.Add(selectedStoryboardId);
            storyboardHistoryRefreshPendingPollAttempts[selectedStoryboardId] = 0;
            return;
        }
        var pollAttempts = storyboardHistoryRefreshPendingPollAttempts.TryGetValue(selectedStoryboardId, out var currentAttempts)
            ? currentAttempts + 1
            : 1;
        storyboardHistoryRefreshPendingPollAttempts[selectedStoryboardId] = pollAttempts;
        if (!storyboardHistoryRefreshObservedGeneratingIds.Contains(selectedStoryboardId) && pollAttempts < 24)
        {
            return;
        }
        // Tracking is cleared before the await, so a call made during the load finds the id no
        // longer pending and does not reload it again.
        storyboardHistoryRefreshPendingIds.Remove(selectedStoryboardId);
        storyboardHistoryRefreshObservedGeneratingIds.Remove(selectedStoryboardId);
        storyboardHistoryRefreshPendingPollAttempts.Remove(selectedStoryboardId);
        await LoadStoryboardHistoryAsync(selectedStoryboardId);
    }
}
