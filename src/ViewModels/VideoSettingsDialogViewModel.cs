/*
 * Holds the three selectable option lists of the video settings dialog and turns the current
 * selection into a VideoSettingsOptions. The constructor fills built-in styles, two clarities and
 * five ratios with the first of each selected, then lays any initial options over those defaults.
 * LoadStyleOptionsAsync may later replace the style list with server templates and reselect by
 * name. The Select methods leave one item selected by reference and announce the derived
 * resolution text. Save and cancel only raise CloseRequested with true or false; whoever listens
 * decides what follows.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;
using CyteVel.Services;

namespace CyteVel.ViewModels;

public sealed class VideoSettingsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Kept beyond the constructor so LoadStyleOptionsAsync can restore the initial style name
    /// after replacing the list.
    /// </summary>
    private readonly VideoSettingsOptions? initialOptions;
    private readonly RelayCommand cancelCommand;
    private readonly RelayCommand saveCommand;
    /// <summary>
    /// Set while templates load, so overlapping loads are refused.
    /// </summary>
    private bool isLoadingStyles;

    public VideoSettingsDialogViewModel(VideoSettingsOptions? initialOptions = null)
    {
        this.initialOptions = initialOptions;

        StyleOptions = new ObservableCollection<VideoScriptStyleOption>(CreateDefaultStyles());
        ClarityOptions = new ObservableCollection<VideoClarityOption>
        {
            new VideoClarityOption
            {
                Title = "标清",
                Subtitle = "720P",
                IsSelected = true
            },
            new VideoClarityOption
            {
                Title = "高清",
                Subtitle = "1080P"
            }
        };

        RatioOptions = new ObservableCollection<VideoRatioOption>
        {
            new VideoRatioOption
            {
                Label = "9:16",
                Resolution720P = "720 x 1280",
                Resolution1080P = "1080 x 1920",
                PreviewWidth = 12,
                PreviewHeight = 21,
                IsSelected = true
            },
            new VideoRatioOption
            {
                Label = "16:9",
                Resolution720P = "1280 x 720",
                Resolution1080P = "1920 x 1080",
                PreviewWidth = 21,
                PreviewHeight = 12
            },
            new VideoRatioOption
            {
                Label = "3:4",
                Resolution720P = "768 x 1024",
                Resolution1080P = "1248 x 1664",
                PreviewWidth = 15,
                PreviewHeight = 20
            },
            new VideoRatioOption
            {
                Label = "4:3",
                Resolution720P = "1024 x 768",
                Resolution1080P = "1664 x 1248",
                PreviewWidth = 20,
                PreviewHeight = 15
            },
            new VideoRatioOption
            {
                Label = "1:1",
                Resolution720P = "960 x 960",
                Resolution1080P = "1440 x 1440",
                PreviewWidth = 16,
                PreviewHeight = 16
            }
        };

        // Set directly rather than through SelectStyle; the default style list is never empty
        // here.
        StyleOptions[0].IsSelected = true;

        saveCommand = new RelayCommand((object? _) => RequestClose(true));
        cancelCommand = new RelayCommand((object? _) => RequestClose(false));

        // Runs against the built-in styles only; a style name that exists only among server
        // templates is matched later by LoadStyleOptionsAsync.
        ApplyOptions(initialOptions);
    }

    public event Action<bool>? CloseRequested;

    public ObservableCollection<VideoScriptStyleOption> StyleOptions { get; }

    public ObservableCollection<VideoClarityOption> ClarityOptions { get; }

    public ObservableCollection<VideoRatioOption> RatioOptions { get; }

    public ICommand SaveCommand => saveCommand;

    public ICommand CancelCommand => cancelCommand;

    public bool IsLoadingStyles
    {
        get => isLoadingStyles;
        private set => SetProperty(ref isLoadingStyles, value);
    }

    public string SelectedClaritySubtitle =>
        ClarityOptions.FirstOrDefault(item => item.IsSelected)?.Subtitle ?? "720P";

    /// <summary>
    /// Pairs the selected ratio with the selected clarity: 16:9 with 1080P gives "1920 x 1080"; any
    /// clarity other than 1080P uses the 720P column, and no selected ratio gives an empty string.
    /// </summary>
    public string SelectedResolution
    {
        get
        {
            var ratio = RatioOptions.FirstOrDefault(item => item.IsSelected);
            if (ratio == null)
            {
                return string.Empty;
            }

            return SelectedClaritySubtitle == "1080P"
                ? ratio.Resolution1080P
                : ratio.Resolution720P;
        }
    }

    public async Task LoadStyleOptionsAsync(CancellationToken cancellationToken = default)
    {
        // A second call during a load returns at once rather than waiting for the first.
        if (IsLoadingStyles)
        {
            return;
        }

        try
        {
            IsLoadingStyles = true;
            // Captured before the list is cleared: the initial option's style name wins, otherwise
            // the style currently selected.
            var selectedName = !string.IsNullOrWhiteSpace(initialOptions?.ScriptStyle)
                ? initialOptions.ScriptStyle
                : StyleOptions.FirstOrDefault(item => item.IsSelected)?.Name;

            var list = await AiComicDramaApiClient.GetAiComicStyleTemplatesAsync(cancellationToken);
            // An empty template list leaves the current styles and selection untouched.
            if (list.Count == 0)
            {
                return;
            }

            // Templates are grouped by name ignoring case and only the first of each group is
            // kept, so "Noir" and "noir" become one option built from whichever came first; all
            // server styles get the same gradient.
            var styles = list.GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => CreateStyle(
                    group.First().Name,
                    "#355C7D",
                    "#0F1C2F",
                    group.First().ImageUrl,
                    group.First().StyleId,
                    group.First().Description))
                .ToArray();

            if (styles.Length == 0)
            {
                return;
            }

            // Items are cleared and re-added one by one so bound lists see the change; none is
            // selected until SelectStyle runs below.
            StyleOptions.Clear();
            foreach (var style in styles)
            {
                StyleOptions.Add(style);
            }

            AppLogger.Info($"LoadStyleOptionsAsync applied. count={StyleOptions.Count}, firstName={StyleOptions.FirstOrDefault()?.Name}, firstCoverUrl={StyleOptions.FirstOrDefault()?.CoverUrl}");

            // Matches the remembered name ignoring case and falls back to the first template when
            // it is not found.
            var selectedStyle = StyleOptions.FirstOrDefault(item =>
                                    string.Equals(item.Name, selectedName, StringComparison.OrdinalIgnoreCase)) ??
                                StyleOptions.FirstOrDefault();
            if (selectedStyle != null)
            {
                SelectStyle(selectedStyle);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through the token, is logged and not rethrown.
            AppLogger.Error("LoadStyleOptionsAsync failed.", ex);
        }
        finally
        {
            IsLoadingStyles = false;
        }
    }

    public VideoSettingsOptions BuildOptions()
    {
        // With no style selected, the first style is used.
        var style = StyleOptions.FirstOrDefault(item => item.IsSelected) ?? StyleOptions[0];
        var clarity = ClarityOptions.FirstOrDefault(item => item.IsSelected)?.Subtitle ?? "720P";
        var ratio = RatioOptions.FirstOrDefault(item => item.IsSelected)?.Label ?? "9:16";

        return new VideoSettingsOptions
        {
            ScriptStyle = style.Name,
            ScriptStylePrompt = string.IsNullOrWhiteSpace(style.Description) ? style.Name : style.Description,
            Clarity = clarity,
            Ratio = ratio,
            Resolution = SelectedResolution
        };
    }

    /// <summary>
    /// One item ends up selected, matched by reference; a target that is not in the list leaves
    /// every item unselected.
    /// </summary>
    public void SelectStyle(VideoScriptStyleOption target)
    {
        if (target == null)
        {
            return;
        }

        foreach (var item in StyleOptions)
        {
            item.IsSelected = item == target;
        }
    }

    /// <summary>
    /// Same reference rule as SelectStyle, then announces both derived texts, since the resolution
    /// depends on clarity.
    /// </summary>
    public void SelectClarity(VideoClarityOption target)
    {
        if (target == null)
        {
            return;
        }

        foreach (var item in ClarityOptions)
        {
            item.IsSelected = item == target;
        }

        OnPropertyChanged(nameof(SelectedClaritySubtitle));
        OnPropertyChanged(nameof(SelectedResolution));
    }

    public void SelectRatio(VideoRatioOption target)
    {
        if (target == null)
        {
            return;
        }

        foreach (var item in RatioOptions)
        {
            item.IsSelected = item == target;
        }

        OnPropertyChanged(nameof(SelectedResolution));
    }

    private void ApplyOptions(VideoSettingsOptions? options)
    {
        if (options == null)
        {
            return;
        }

        // Matched exactly and case-sensitively, unlike LoadStyleOptionsAsync; values that match
        // nothing keep the constructor's defaults.
        var selectedStyle = StyleOptions.FirstOrDefault(item => item.Name == options.ScriptStyle);
        if (selectedStyle != null)
        {
            SelectStyle(selectedStyle);
        }

        var selectedClarity = ClarityOptions.FirstOrDefault(item => item.Subtitle == options.Clarity);
        if (selectedClarity != null)
        {
            SelectClarity(selectedClarity);
        }

        var selectedRatio = RatioOptions.FirstOrDefault(item => item.Label == options.Ratio);
        if (selectedRatio != null)
        {
            SelectRatio(selectedRatio);
        }
    }

    private static VideoScriptStyleOption[] CreateDefaultStyles()
    {
        return new[]
        {
            CreateStyle("悬疑", "#355C7D", "#0F1C2F"),
            CreateStyle("仙侠", "#4E6E81", "#142A38"),
            CreateStyle("现代都市", "#7B5E57", "#251913"),
            CreateStyle("轻松搞笑", "#8D8A63", "#2F2A1C"),
            CreateStyle("甜宠恋爱", "#B86E7E", "#371B24"),
            CreateStyle("科幻未来", "#315B95", "#101D33"),
            CreateStyle("惊悚", "#3E454D", "#12161B"),
            CreateStyle("AI仿真", "#8A7C71", "#251F1A"),
            CreateStyle("末法求生", "#56606A", "#181D22"),
            CreateStyle("历史穿越", "#6B7D8C", "#18212A")
        };
    }

    /// <summary>
    /// Builds a 45-degree gradient from two colour strings such as "#355C7D"; server templates pass
    /// their cover, id and description, while built-in styles keep them empty.
    /// </summary>
    private static VideoScriptStyleOption CreateStyle(
        string name,
        string startColor,
        string endColor,
        string coverUrl = "",
        string styleId = "",
        string description = "")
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

    private void RequestClose(bool shouldSave)
    {
        CloseRequested?.Invoke(shouldSave);
    }
}
