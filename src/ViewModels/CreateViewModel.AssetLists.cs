/*
 * Keeps the character, scene and prop lists of the create page in step with server results while
 * keeping local work. Refreshed bundles pass through ApplyDefaultDescriptions, then
 * PreserveLocalAssetStates, then ReplaceCollection, after which EnsureSelectedAsset and the
 * property notifications update the view. The selected asset's editable fields are copied into the
 * original* snapshot fields so that cancel can roll them back; callers re-capture after each
 * accepted change. Predicates on Id, IsDraft, Status, ImageUrl and ServerCode decide whether an
 * asset needs generation, finalizing or manual setup. The file also covers script import and
 * length limits, the AI creation dialog, and the step list and timer for the busy overlay.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.Views;

namespace CyteVel.ViewModels;

public sealed partial class CreateViewModel
{
    /// <summary>
    /// Silently ignores a blank URL, a missing selection, a list already holding five images, or a
    /// URL already present, so the reference list stays unique and has at most five entries.
    /// </summary>
    private void AddReferenceImage(string imageUrl)
    {
        if (SelectedAsset == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return;
        }

        if (SelectedAsset.ReferenceImages.Count >= 5)
        {
            return;
        }

        if (!SelectedAsset.ReferenceImages.Contains(imageUrl))
        {
            SelectedAsset.ReferenceImages.Add(imageUrl);
        }
    }

    private void DeleteReferenceImage(object? parameter)
    {
        if (SelectedAsset == null)
        {
            return;
        }

        if (parameter is not string imageUrl)
        {
            return;
        }

        // Remove returns false when the URL is not in the list, so nothing is refreshed or logged
        // for an unknown parameter.
        if (SelectedAsset.ReferenceImages.Remove(imageUrl))
        {
            RefreshSelectedAssetBindings();
            // Re-capturing after the delete makes the deletion part of the baseline, so a later
            // cancel does not bring the image back.
            CaptureSelectedAssetSnapshot();
            AppLogger.Info($"CreatePage.LocalReferenceImage deleted. assetId={SelectedAsset.Id}, assetTab={CurrentAssetTab}, imageUrl={imageUrl}, count={SelectedAsset.ReferenceImages.Count}");
        }
    }
    private void OpenRoleAliasWindow()
    {
        // Only the tab with value 1 offers aliases. Other tabs, or no selection, make this a
        // no-op.
        if (CurrentAssetTab != 1 || SelectedAsset == null)
        {
            return;
        }

        var window = new Views.RoleAliasWindow(AssetName, SelectedAsset.ImageUrl, AssetAlias)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(item => item.IsActive)
        };
        if (window.ShowDialog() == true)
        {
            AssetAlias = window.ResultAliases;
            CaptureSelectedAssetSnapshot();
            AppLogger.Info($"CreatePage.RoleAlias updated. assetId={SelectedAsset.Id}, alias={AssetAlias}");
        }
    }

    /// <summary>
    /// Reverts the selected asset to the values saved by the last CaptureSelectedAssetSnapshot.
    /// Image URL and status are set on the item itself because they have no separate editor
    /// property.
    /// </summary>
    private void HandleCancelAssetEdit()
    {
        if (SelectedAsset == null)
        {
            return;
        }

        AssetName = originalAssetName;
        AssetAlias = originalAssetAlias;
        AssetDescription = originalAssetDescription;
        SelectedAsset.ImageUrl = originalAssetImageUrl;
        SelectedAsset.Status = originalAssetStatus;
        RestoreSelectedAssetReferenceImages();
        VoiceName = originalVoiceName;
        RefreshSelectedAssetBindings();
        // The restored status and image can change how the list and summary look, so the
        // collection-level properties are raised as well as the selected-item bindings.
        OnAssetCollectionChanged();
    }

    /// <summary>
    /// The order matters: placeholder descriptions are cleared first, then local images, aliases
    /// and statuses are copied onto the refreshed items, and only then are the live collections
    /// rebuilt, because ReplaceCollection clears them.
    /// </summary>
    private void ReplaceAssets(ComicAssetBundle bundle)
    {
        ApplyDefaultDescriptions(1, bundle.Characters);
        ApplyDefaultDescriptions(2, bundle.Scenes);
        ApplyDefaultDescriptions(3, bundle.Props);

        PreserveLocalAssetStates(CharacterItems, bundle.Characters);
        PreserveLocalAssetStates(SceneItems, bundle.Scenes);
        PreserveLocalAssetStates(PropItems, bundle.Props);

        ReplaceCollection(CharacterItems, bundle.Characters);
        ReplaceCollection(SceneItems, bundle.Scenes);
        ReplaceCollection(PropItems, bundle.Props);
        EnsureSelectedAsset();
        OnAssetCollectionChanged();
    }

    /// <summary>
    /// Refreshes only the one asset type given and leaves the other two collections untouched. An
    /// unknown type only re-checks the selection and raises notifications.
    /// </summary>
    private void MergeAssets(int assetType, ComicAssetBundle bundle)
    {
        switch (assetType)
        {
            case 1:
                ApplyDefaultDescriptions(assetType, bundle.Characters);
                PreserveLocalAssetStates(CharacterItems, bundle.Characters);
                ReplaceCollection(CharacterItems, bundle.Characters);
                break;
            case 2:
                ApplyDefaultDescriptions(assetType, bundle.Scenes);
                PreserveLocalAssetStates(SceneItems, bundle.Scenes);
                ReplaceCollection(SceneItems, bundle.Scenes);
                break;
            case 3:
                ApplyDefaultDescriptions(assetType, bundle.Props);
                PreserveLocalAssetStates(PropItems, bundle.Props);
                ReplaceCollection(PropItems, bundle.Props);
                break;
        }

        EnsureSelectedAsset();
        OnAssetCollectionChanged();
    }

    /// <summary>
    /// The result is every refreshed item in server order, followed by the local items that
    /// ShouldPreserveLocalAsset keeps. The old items are read into an array first because the
    /// target is cleared before it is refilled.
    /// </summary>
    private static void ReplaceCollection(ObservableCollection<CreateAssetItem> target, IReadOnlyList<CreateAssetItem> source)
    {
        var localItems = target.ToArray();
        var refreshedIds = source.Where(item => item.Id > 0).Select(item => item.Id).ToHashSet();
        var merged = source.ToList();

        foreach (var localItem in localItems)
        {
            // Example: local items are a server asset with Id 7, a draft with Id 9 and a
            // user-added "角色3" with Id 0, and the source holds Id 9. Id 7 is dropped as
            // server-owned, Id 9 is dropped because the source carries it, and "角色3" is appended
            // unless a source item has that exact name.
            if (ShouldPreserveLocalAsset(localItem, source, refreshedIds))
            {
                merged.Add(localItem);
            }
        }

        target.Clear();
        foreach (var item in merged)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Keeps a local item only if it is user-added, a draft or without a positive Id, and the
    /// refresh neither carries its Id nor matches it through IsSameAsset.
    /// </summary>
    private static bool ShouldPreserveLocalAsset(
        CreateAssetItem current,
        IReadOnlyList<CreateAssetItem> refreshedItems,
        ISet<long> refreshedIds)
    {
        if (!current.IsUserAdded && !current.IsDraft && current.Id > 0)
        {
            return false;
        }

        if (current.Id > 0 && refreshedIds.Contains(current.Id))
        {
            return false;
        }

        return !refreshedItems.Any(item => IsSameAsset(item, current));
    }

    private static bool IsSameAsset(CreateAssetItem left, CreateAssetItem right)
    {
        // Two positive Ids are compared by value alone, so differing names do not matter then.
        if (left.Id > 0 && right.Id > 0)
        {
            return left.Id == right.Id;
        }

        // Without two positive Ids the match falls back to an ordinal, case-sensitive name
        // comparison. A blank name on either side never matches.
        return !string.IsNullOrWhiteSpace(left.Name)
               && !string.IsNullOrWhiteSpace(right.Name)
               && string.Equals(left.Name, right.Name, StringComparison.Ordinal);
    }

    /// <summary>
    /// Fills gaps in refreshed items from the current item with the same positive Id, so a refresh
    /// does not wipe local progress. Items without a positive Id are skipped. ToDictionary throws
    /// if two current items share a positive Id.
    /// </summary>
    private static void PreserveLocalAssetStates(IEnumerable<CreateAssetItem> currentItems, IReadOnlyList<CreateAssetItem> refreshedItems)
    {
        var currentById = currentItems.Where(item => item.Id > 0).ToDictionary(item => item.Id);
        foreach (var refreshed in refreshedItems)
        {
            if (refreshed.Id <= 0 || !currentById.TryGetValue(refreshed.Id, out var current))
            {
                continue;
            }

            // Image and alias are copied only when the server sent a blank value, so non-blank
            // server values always win.
            if (!string.IsNullOrWhiteSpace(current.ImageUrl) && string.IsNullOrWhiteSpace(refreshed.ImageUrl))
            {
                refreshed.ImageUrl = current.ImageUrl;
            }

            if (!string.IsNullOrWhiteSpace(current.Alias) && string.IsNullOrWhiteSpace(refreshed.Alias))
            {
                refreshed.Alias = current.Alias;
            }

            // A current item that has an image but is not Ready keeps its local status. For
            // example, an image still waiting to be finalized keeps "Pending" instead of taking
            // the server's status.
            if (!IsAssetReady(current) && !string.IsNullOrWhiteSpace(current.ImageUrl))
            {
                refreshed.Status = current.Status;
            }

            // Reference images are copied only into an empty refreshed list, so lists are never
            // merged entry by entry.
            if (current.ReferenceImages.Count > 0 && refreshed.ReferenceImages.Count == 0)
            {
                foreach (var image in current.ReferenceImages)
                {
                    refreshed.ReferenceImages.Add(image);
                }
            }
        }
    }

    private void OnAssetCollectionChanged()
    {
        OnPropertyChanged(nameof(CurrentAssetItems));
        OnPropertyChanged(nameof(CurrentAssetSummary));
    }

    /// <summary>
    /// Clears descriptions that equal the placeholder prompt for the type after trimming, so the
    /// hint text is never treated as a real description.
    /// </summary>
    private void ApplyDefaultDescriptions(int assetType, IEnumerable<CreateAssetItem> items)
    {
        foreach (var item in items)
        {
            if (IsDefaultAssetDescription(item.Description, assetType))
            {
                item.Description = string.Empty;
            }
        }
    }

    /// <summary>
    /// Raises change notifications for the computed properties that depend on the selected asset,
    /// after the asset or its image lists change in place.
    /// </summary>
    private void RefreshSelectedAssetBindings()
    {
        OnPropertyChanged(nameof(PreviewImage));
        OnPropertyChanged(nameof(HasPreviewImage));
        OnPropertyChanged(nameof(SelectedReferenceImages));
        OnPropertyChanged(nameof(CanAddReferenceImage));
        OnPropertyChanged(nameof(SelectedAssetDescriptionLength));
    }

    private static void EnsureReferenceImages(CreateAssetItem? item)
    {
        if (item == null)
        {
            return;
        }

        SyncReferenceImagesFromImageUrl(item);
    }

    /// <summary>
    /// Seeds the reference list with the main image URL only when that list is still empty, so
    /// existing references are never replaced.
    /// </summary>
    private static void SyncReferenceImagesFromImageUrl(CreateAssetItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.ImageUrl) && item.ReferenceImages.Count == 0)
        {
            item.ReferenceImages.Add(item.ImageUrl);
        }
    }

    private static bool IsAssetReady(CreateAssetItem item)
    {
        // Ready needs a positive server Id, no draft flag and status "Ready" in any letter case.
        // Local items with Id 0 are never ready, whatever their status.
        return item.Id > 0 && !item.IsDraft && string.Equals(item.Status, "Ready", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finalizing is needed for a saved asset with an image that is either not yet Ready or has an
    /// image URL that differs from the snapshot. Example: a Ready asset whose URL changed from
    /// a.png to b.png after the snapshot returns true.
    /// </summary>
    private bool NeedsAssetImageFinalize(CreateAssetItem item)
    {
        return item.Id > 0
               && !string.IsNullOrWhiteSpace(item.ImageUrl)
               && (!IsAssetReady(item) || !string.Equals(item.ImageUrl, originalAssetImageUrl, StringComparison.Ordinal));
    }

    /// <summary>
    /// Generation is requested only for saved, not-ready assets that have no image yet. Assets that
    /// already have an image go to finalizing instead.
    /// </summary>
    private static bool NeedsAssetImageGeneration(CreateAssetItem item)
    {
        return item.Id > 0 && !IsAssetReady(item) && string.IsNullOrWhiteSpace(item.ImageUrl);
    }

    private static bool NeedsManualAssetImageSetup(CreateAssetItem item)
    {
        // Unsaved or draft items with no image cannot be generated by the server, so the user has
        // to provide the image.
        return (item.Id <= 0 || item.IsDraft) && string.IsNullOrWhiteSpace(item.ImageUrl);
    }

    private static bool IsAssetGenerating(CreateAssetItem item)
    {
        return string.Equals(item.Status, "Generating", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits the unfinished items into those with no image and those whose image was not
    /// finalized. Each non-empty group becomes a line of names joined with the Chinese enumeration
    /// comma, under a heading that uses the current tab title.
    /// </summary>
    private string BuildUnfinishedAssetMessage(IEnumerable<CreateAssetItem> unfinishedItems)
    {
        var withoutImage = unfinishedItems.Where(item => string.IsNullOrWhiteSpace(item.ImageUrl)).Select(GetAssetDisplayName).ToArray();
        var imageNotFinalized = unfinishedItems.Where(item => !string.IsNullOrWhiteSpace(item.ImageUrl)).Select(GetAssetDisplayName).ToArray();
        var sections = new List<string>();

        if (withoutImage.Length > 0)
        {
            sections.Add("还没有生成图片：" + string.Join("、", withoutImage));
        }

        if (imageNotFinalized.Length > 0)
        {
            sections.Add("定稿失败或未定稿：" + string.Join("、", imageNotFinalized));
        }

        return "以下" + CurrentAssetTitle + "还没有完成：" + string.Join("\n", sections);
    }

    private static string GetAssetDisplayName(CreateAssetItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            return item.Name;
        }

        // Falls back to the Id, then to a fixed placeholder label, so every item gets a non-empty
        // display name.
        return item.Id > 0 ? item.Id.ToString() : "未命名";
    }

    private string GetAssetImageNoun()
    {
        return CurrentAssetTab == 1 ? "形象" : "图片";
    }

    /// <summary>
    /// The reference images are stored as an array copy, so later edits to the live collection
    /// leave the snapshot unchanged. Without a selection, the image, status and reference snapshots
    /// become empty.
    /// </summary>
    private void CaptureSelectedAssetSnapshot()
    {
        originalAssetName = AssetName;
        originalAssetAlias = AssetAlias;
        originalAssetDescription = AssetDescription;
        originalAssetImageUrl = SelectedAsset?.ImageUrl ?? string.Empty;
        originalAssetStatus = SelectedAsset?.Status ?? string.Empty;
        originalVoiceName = VoiceName;
        originalAssetReferenceImages = SelectedAsset?.ReferenceImages.ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Refreshes only the text fields and voice. The image, status and reference snapshot stay as
    /// they were, so a cancel still reverts those to the earlier capture.
    /// </summary>
    private void CaptureSelectedAssetTextSnapshot()
    {
        originalAssetName = AssetName;
        originalAssetAlias = AssetAlias;
        originalAssetDescription = AssetDescription;
        originalVoiceName = VoiceName;
    }

    private void RestoreSelectedAssetReferenceImages()
    {
        if (SelectedAsset == null)
        {
            return;
        }

        // The list is cleared and refilled instead of replaced, so the same collection instance
        // stays bound to the view.
        SelectedAsset.ReferenceImages.Clear();
        foreach (var image in originalAssetReferenceImages)
        {
            SelectedAsset.ReferenceImages.Add(image);
        }
    }

    /// <summary>
    /// Merges a server response into a local item: each non-blank source field wins, and blank ones
    /// keep the target's value. The description always has the voice name stripped.
    /// </summary>
    private static void ApplyServerAsset(CreateAssetItem target, CreateAssetItem source)
    {
        target.Id = source.Id > 0 ? source.Id : target.Id;
        target.Name = string.IsNullOrWhiteSpace(source.Name) ? target.Name : source.Name;
        target.Alias = string.IsNullOrWhiteSpace(source.Alias) ? target.Alias : source.Alias;
        target.Description = string.IsNullOrWhiteSpace(source.Description)
            ? StripVoiceNameFromDescription(target.Description)
            : StripVoiceNameFromDescription(source.Description);
        target.ImageUrl = string.IsNullOrWhiteSpace(source.ImageUrl) ? target.ImageUrl : source.ImageUrl;
        target.Status = string.IsNullOrWhiteSpace(source.Status) ? target.Status : source.Status;
        // The server code and message are always overwritten, even with blank values, so an error
        // left over from an earlier call is cleared by a successful response.
        target.ServerCode = source.ServerCode;
        target.ServerMessage = source.ServerMessage;
        target.IsDraft = false;
        // An image with no server error forces Ready whatever status came back. With ServerCode
        // "500", for example, the returned status is kept instead.
        if (!string.IsNullOrWhiteSpace(target.ImageUrl) && !HasAssetImageGenerationServerError(target))
        {
            target.Status = "Ready";
        }
    }

    private static string BuildAssetImageGenerationFailureMessage(CreateAssetItem item)
    {
        var message = string.IsNullOrWhiteSpace(item.ServerMessage) ? "服务端返回生图失败" : item.ServerMessage.Trim();
        var imageUrl = string.IsNullOrWhiteSpace(item.ImageUrl) ? "无" : item.ImageUrl;
        // The message lists the server text (or a default), the status, a fixed request label and
        // the image URL (or a placeholder), one per line.
        return $"素材状态异常：{message}{Environment.NewLine}状态：{item.Status}{Environment.NewLine}接口：13203 drawAssetImg{Environment.NewLine}图片：{imageUrl}";
    }

    private static bool IsAssetImageGenerationFailed(CreateAssetItem? item)
    {
        // A missing item counts as failed, so callers can pass a lookup result straight in.
        if (item == null)
        {
            return true;
        }

        return string.Equals(item.Status, "Failed", StringComparison.OrdinalIgnoreCase)
            || HasAssetImageGenerationServerError(item)
            || (string.IsNullOrWhiteSpace(item.ImageUrl) && !string.IsNullOrWhiteSpace(item.ServerMessage));
    }

    private static bool HasAssetImageGenerationServerError(CreateAssetItem item)
    {
        // A blank code counts as success. Only codes other than "0" and "200", after trimming, are
        // errors.
        if (string.IsNullOrWhiteSpace(item.ServerCode))
        {
            return false;
        }

        var code = item.ServerCode.Trim();
        return !string.Equals(code, "0", StringComparison.OrdinalIgnoreCase)
               && !string.Equals(code, "200", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same merge rules as ApplyServerAsset, limited to the image, status and server result. Id,
    /// name, alias and description are left alone.
    /// </summary>
    private static void ApplyServerImageFinalize(CreateAssetItem target, CreateAssetItem source)
    {
        target.ImageUrl = string.IsNullOrWhiteSpace(source.ImageUrl) ? target.ImageUrl : source.ImageUrl;
        target.Status = string.IsNullOrWhiteSpace(source.Status) ? target.Status : source.Status;
        target.ServerCode = source.ServerCode;
        target.ServerMessage = source.ServerMessage;
        target.IsDraft = false;
        if (!string.IsNullOrWhiteSpace(target.ImageUrl) && !HasAssetImageGenerationServerError(target))
        {
            target.Status = "Ready";
        }
    }

    /// <summary>
    /// Keeps the selection valid after the list changes. An empty list clears it, a selection
    /// missing from the current tab moves to the first item, and otherwise only the IsSelected
    /// flags are re-synced.
    /// </summary>
    private void EnsureSelectedAsset()
    {
        var items = CurrentAssetItems;
        if (items.Count == 0)
        {
            SelectedAsset = null;
            return;
        }

        if (SelectedAsset == null || !items.Contains(SelectedAsset))
        {
            SelectAsset(items[0]);
            return;
        }

        foreach (var item in items)
        {
            item.IsSelected = item == SelectedAsset;
        }
    }

    /// <summary>
    /// The IsSelected flags are set only on the current tab's items, so items on other tabs keep
    /// whatever flag they had.
    /// </summary>
    private void SelectAsset(CreateAssetItem item)
    {
        foreach (var asset in CurrentAssetItems)
        {
            asset.IsSelected = asset == item;
        }

        SelectedAsset = item;
        RefreshSelectedAssetBindings();
    }

    private static string GetDefaultAssetDescription(int assetType)
    {
        return assetType switch
        {
            1 => "请输入角色的性别、年龄、发型、五官、穿搭、气质等形象描述",
            2 => "请输入场景的环境、时间、地点、氛围、构图等描述",
            3 => "请输入道具的材质、用途、外观、细节等描述",
            _ => "请输入描述"
        };
    }

    /// <summary>
    /// Trim runs on the argument directly, so description must not be null. A blank value or the
    /// type's placeholder both count as missing.
    /// </summary>
    private static bool IsMissingAssetDescriptionForGeneration(string description, int assetType)
    {
        var normalized = description.Trim();
        return string.IsNullOrWhiteSpace(normalized) || IsDefaultAssetDescription(normalized, assetType);
    }

    private static string NormalizeAssetDescriptionForSave(string description, int assetType)
    {
        return IsDefaultAssetDescription(description, assetType) ? string.Empty : description;
    }

    private static bool IsDefaultAssetDescription(string? description, int assetType)
    {
        return string.Equals(description?.Trim(), GetDefaultAssetDescription(assetType), StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a blank Pending asset named after the type with the given number, using a colour pair
    /// picked by type.
    /// </summary>
    private CreateAssetItem CreateManualAsset(int type, int index)
    {
        return type switch
        {
            1 => CreateAsset($"角色{index}", string.Empty, string.Empty, "#5A7FCC", "#38518C", "Pending"),
            2 => CreateAsset($"场景{index}", string.Empty, string.Empty, "#6C88B1", "#3B4D6E", "Pending"),
            3 => CreateAsset($"道具{index}", string.Empty, string.Empty, "#8E8AB2", "#4E4A73", "Pending"),
            _ => CreateAsset($"素材{index}", string.Empty, string.Empty, "#5A7FCC", "#38518C", "Pending")
        };
    }

    /// <summary>
    /// Returns the smallest positive number whose prefixed name is not taken, compared exactly
    /// after trimming. With 角色1 and 角色3 present the result is 2; with 角色1 and 角色2 it is 3.
    /// </summary>
    private static int GetNextManualAssetIndex(int type, IEnumerable<CreateAssetItem> items)
    {
        string prefix = type switch
        {
            1 => "角色",
            2 => "场景",
            3 => "道具",
            _ => "资产"
        };

        var existingNames = items
            .Select(item => item.Name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.Ordinal);

        var index = 1;
        while (existingNames.Contains($"{prefix}{index}"))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Builds assets locally from the script's bracketed fields. Any type that yields no names gets
    /// one numbered placeholder, so each list has at least one item. The script id stays empty.
    /// </summary>
    private ComicAssetBundle BuildLocalAssetFallback(string script)
    {
        var characters = ParseAssets(script, "角色");
        var scenes = ParseAssets(script, "场景");
        var props = ParseAssets(script, "道具");

        if (characters.Count == 0)
        {
            characters.Add(CreateManualAsset(1, 1));
        }

        if (scenes.Count == 0)
        {
            scenes.Add(CreateManualAsset(2, 1));
        }

        if (props.Count == 0)
        {
            props.Add(CreateManualAsset(3, 1));
        }

        return new ComicAssetBundle
        {
            ScriptId = string.Empty,
            Characters = characters,
            Scenes = scenes,
            Props = props
        };
    }

    private List<CreateAssetItem> ParseAssets(string script, string fieldName)
    {
        // Carriage returns are removed before splitting on line feeds, so CRLF and LF text split
        // alike. Blank lines are dropped.
        var lines = script.Replace("\r", string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var match = BracketFieldRegex.Match(line);
            if (!match.Success)
            {
                continue;
            }

            var field = match.Groups["field"].Value;
            if (!string.Equals(field, fieldName, StringComparison.Ordinal))
            {
                continue;
            }

            var rawValue = match.Groups["value"].Value;
            var parts = rawValue.Split(AssetSeparators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Names are cleaned, blanks are dropped, and exact duplicates after cleanup are
            // removed before one-based numbering.
            var assets = parts
                .Select(CleanupAssetName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .Select((name, index) => CreateParsedAsset(fieldName, name, index + 1))
                .ToList();

            // The first matching line that yields at least one name decides the result. Later
            // lines with the same field are ignored.
            if (assets.Count > 0)
            {
                return assets;
            }
        }

        return [];
    }

    /// <summary>
    /// Parsed assets start with status "Ready" and no description. Only an unknown field name uses
    /// the index, as a generated name.
    /// </summary>
    private CreateAssetItem CreateParsedAsset(string fieldName, string name, int index)
    {
        return fieldName switch
        {
            "角色" => CreateAsset(name, string.Empty, string.Empty, "#5A7FCC", "#38518C", "Ready"),
            "场景" => CreateAsset(name, string.Empty, string.Empty, "#6C88B1", "#3B4D6E", "Ready"),
            "道具" => CreateAsset(name, string.Empty, string.Empty, "#8E8AB2", "#4E4A73", "Ready"),
            _ => CreateAsset($"{fieldName}{index}", string.Empty, string.Empty, "#5A7FCC", "#38518C", "Ready")
        };
    }

    private static string CleanupAssetName(string value)
    {
        var cleaned = value.Trim();
        // The name is cut at the first '】', or if there is none at the first ASCII '('. "小明(主角)"
        // becomes "小明".
        var aliasIndex = cleaned.IndexOf('】');
        if (aliasIndex < 0)
        {
            aliasIndex = cleaned.IndexOf('(');
        }

        // A delimiter at position 0 is not cut, so that value keeps its full text.
        if (aliasIndex > 0)
        {
            cleaned = cleaned[..aliasIndex].Trim();
        }

        return cleaned;
    }

    /// <summary>
    /// The two hex colours form a linear gradient at a 45-degree angle, used as the item's accent.
    /// </summary>
    private static CreateAssetItem CreateAsset(string name, string alias, string description, string startColor, string endColor, string status)
    {
        return new CreateAssetItem
        {
            Name = name,
            Alias = alias,
            Description = description,
            AccentBrush = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(startColor),
                (Color)ColorConverter.ConvertFromString(endColor),
                45),
            Status = status
        };
    }

    private void UpdateStepState()
    {
        foreach (var step in Steps)
        {
            step.IsActive = step.Number == CurrentStep;
        }
    }

    /// <summary>
    /// Null or empty gives an empty string. Longer text is cut to the first ScriptLimit characters.
    /// </summary>
    private static string LimitScriptContent(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length <= ScriptLimit ? value : value[..ScriptLimit];
    }

    private void ImportDocument()
    {
        if (!DocumentImportService.TryImport(out var importedText, out var previewPath, out var errorMessage))
        {
            // A failed import with no error text, such as a dismissed file picker, returns without
            // any dialog.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                MessageBox.Show(errorMessage, "导入文档失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        // The length is measured on the raw imported text before it is assigned, so the notice
        // depends on that raw length compared with ScriptLimit.
        var wasTruncated = importedText.Length > ScriptLimit;
        ScriptContent = importedText;
        if (wasTruncated)
        {
            MessageBox.Show("文档内容超过5000字，已自动截取前5000字。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        AppLogger.Info($"CreateViewModel imported document. file={previewPath}, fileName={Path.GetFileName(previewPath)}");
    }

    private void ClearScriptContent()
    {
        ScriptContent = string.Empty;
    }

    /// <summary>
    /// Async void, so the whole body is wrapped in try/catch. Any failure, including in the login
    /// step, is logged and shown instead of reaching the dispatcher.
    /// </summary>
    private async void OpenAiCreationDialog()
    {
        try
        {
            var session = AuthSessionService.Current;
            if (session is null || !session.IsLoggedIn)
            {
                await AuthSessionService.EnsureLoggedInAsync(default);
            }

            var window = new AiScriptCreationWindow(null)
            {
                Owner = Application.Current.MainWindow
            };

            // The result is applied only when the dialog returns true with non-blank script text.
            if (window.ShowDialog() == true && window.GeneratedResult is { } result && !string.IsNullOrWhiteSpace(result.ScriptContent))
            {
                // The page is reset before the script is assigned, so the reset does not wipe the
                // new content.
                ResetToCreateHome();
                ScriptContent = result.ScriptContent;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("CreateViewModel.OpenAiCreationDialog crashed.", ex);
            MessageBox.Show(ex.Message, "打开AI创作失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks run in priority order: merge, then storyboard waits, then image generation,
    /// re-extraction, upload and save. The last three are found by keywords in BusyMessage. The
    /// first match picks the step labels, and the last list is the general fallback.
    /// </summary>
    private IReadOnlyList<string> BuildGlobalOverlayProgressSteps()
    {
        if (IsMergeWaiting)
        {
            return ["视频拼接", "转场优化", "音质优化", "画质优化", "细节优化"];
        }

        if (IsStoryboardWaiting || IsStoryboardVideoWaiting)
        {
            return ["角色融合", "场景融合", "道具融合", "分镜视频生成", "细节优化"];
        }

        var assetTitle = string.IsNullOrWhiteSpace(CurrentAssetTitle) ? "素材" : CurrentAssetTitle;
        if (isBatchGeneratingAssetImages
            || isGeneratingSelectedAssetImage
            || ContainsMessage(BusyMessage, "生图")
            || ContainsMessage(BusyMessage, "生成图片"))
        {
            return [$"{assetTitle}图生成中", "细节优化"];
        }

        if (ContainsMessage(BusyMessage, "重新提取") || ContainsMessage(BusyMessage, "整理"))
        {
            return [$"{assetTitle}提取", $"{assetTitle}剧本优化", "细节优化"];
        }

        if (ContainsMessage(BusyMessage, "上传"))
        {
            return ["参考图上传", "素材整理"];
        }

        if (ContainsMessage(BusyMessage, "保存"))
        {
            return ["数据校验", "保存设置"];
        }

        return ["任务提交", "数据处理", "细节优化"];
    }

    private void RefreshGlobalOverlayProgressState()
    {
        if (ShowGlobalOverlay)
        {
            // The timer is created once and reused. It is stopped before its interval changes, and
            // the handler is removed before it is added so that it is attached exactly once.
            globalOverlayProgressTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            globalOverlayProgressTimer.Stop();
            // Merge waits advance every 500 ms. All other overlays advance every 200 ms.
            globalOverlayProgressTimer.Interval = TimeSpan.FromMilliseconds(IsMergeWaiting ? 500 : 200);
            globalOverlayProgressTimer.Tick -= GlobalOverlayProgressTimerOnTick;
            globalOverlayProgressTimer.Tick += GlobalOverlayProgressTimerOnTick;
            globalOverlayProgressTimer.Start();
        }
        else
        {
            // Hiding the overlay stops the timer and resets progress and step index, so the next
            // overlay starts from zero.
            globalOverlayProgressTimer?.Stop();
            globalOverlayProgress = 0d;
            globalOverlayProgressStepIndex = 0;
        }

        NotifyGlobalOverlayProgressChanged(true);
    }
}
