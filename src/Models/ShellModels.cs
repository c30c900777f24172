/*
 * Shell models: navigation entries, home quick actions, profile shortcut cards, AI script
 * options and results, update info, feature flags and the membership-changed event.
 */
using System.Text.Json.Serialization;

namespace CyteVel.Models;

/// <summary>
/// Key identifies the entry. The three paths supply the normal icon, the selected icon and the
/// selected background, and IsSelected picks between them.
/// </summary>
public sealed class NavItem : SelectableItem
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string IconPath { get; init; } = string.Empty;
    public string SelectedIconPath { get; init; } = string.Empty;
    public string SelectedBackgroundPath { get; init; } = string.Empty;
}

/// <summary>
/// ActionKey names the action to run, while Title and IconSource are display-only; quick actions
/// carry no selection state.
/// </summary>
public sealed class QuickAction
{
    public string ActionKey { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string IconSource { get; init; } = string.Empty;
}

public sealed class ProfileShortcutCard
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string IconImagePath { get; init; } = string.Empty;
}

/// <summary>
/// Theme options carry both a shown Name and a sent Value. Style options carry only a Name, and
/// word-count options only an int Value.
/// </summary>
public sealed class AiScriptThemeOption : SelectableItem
{
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

public sealed class AiScriptStyleOption : SelectableItem
{
    public string Name { get; init; } = string.Empty;
}

public sealed class AiScriptWordCountOption : SelectableItem
{
    public int Value { get; init; }
}

public sealed class AiScriptCreationOptions
{
    public string ScriptTheme { get; init; } = string.Empty;
    public string Style { get; init; } = string.Empty;
    public int WordCount { get; init; }
    public string MainPlot { get; init; } = string.Empty;
}

/// <summary>
/// Options defaults to a new empty options object rather than null. CreatedAt is default(DateTime)
/// unless it is set.
/// </summary>
public sealed class AiScriptGenerationResult
{
    public AiScriptCreationOptions Options { get; init; } = new();
    public string ScriptContent { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
}

public sealed class AppUpdateInfo
{
    public string VersionText { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public bool IsForced { get; init; }
}

/// <summary>Feature flags from the GrayControl command; data.isShowWechatPay "0" hides WeChat Pay.</summary>
public sealed class GrayControlConfig
{
    /// <summary>
    /// Data is nullable and settable so deserialization can fill it. A reply without a data object
    /// leaves it null, so check it before reading IsShowWechatPay.
    /// </summary>
    public GrayControlData? Data { get; set; }
}

public sealed class GrayControlData
{
    /// <summary>
    /// The attribute binds the exact JSON name whatever the serializer's naming policy is. The
    /// value stays a string, so it is compared as text, not as a bool.
    /// </summary>
    [JsonPropertyName("isShowWechatPay")]
    public string? IsShowWechatPay { get; set; }
}

public sealed class MembershipRightsChangedEventArgs : EventArgs
{
    /// <summary>
    /// UserId, IsMember and MembershipText travel together so handlers need no further lookup.
    /// </summary>
    public string UserId { get; init; } = string.Empty;
    public bool IsMember { get; init; }
    public string MembershipText { get; init; } = string.Empty;
}
