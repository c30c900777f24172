/*
 * Holds the AI script dialog's inputs and switches the dialog between an editor state and a result
 * state. Preset theme, style and word-count options are built in the constructor. The select
 * commands mark the passed option as the only selected one and raise notifications for the
 * computed properties that read that selection back. BuildOptions turns the current state into
 * AiScriptCreationOptions, and ApplyOptions fills the state from one. A generation run calls
 * ShowResultLoading, then AppendResultChunk for each streamed piece, and ShowEditor returns to
 * editing. The clear commands report their outcome through NotificationRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;

namespace CyteVel.ViewModels;

/// <summary>
/// AI创作弹窗状态。
///
/// 这个视图模型一方面持有用户输入，另一方面集中管理编辑态与结果态之间的切换，
/// 包括标题、按钮文字和流式生成的结果内容。
/// </summary>
public sealed class AiScriptCreationDialogViewModel : ViewModelBase
{
    /// <summary>
    /// This is the style selected at start and the fallback name whenever no style is selected.
    /// </summary>
    private const string DefaultStyleName = "默认";
    /// <summary>
    /// Matched by IsCustomStyleSelected and ApplyOptions, so the style list must keep an entry with
    /// this name.
    /// </summary>
    private const string CustomStyleName = "自定义";
    private bool isGenerating;
    private bool isShowingResult;
    /// <summary>
    /// Collects streamed chunks; only ShowResultLoading empties it, so each run starts from blank
    /// text.
    /// </summary>
    private readonly StringBuilder resultBuilder = new();
    private string customStyleText = string.Empty;
    /// <summary>
    /// These starting texts match what ShowEditor sets, so a new dialog opens in the editor state.
    /// </summary>
    private string headerTitle = "AI创作";
    private string leftActionText = "取消";
    private string mainPlot = string.Empty;
    private string resultScript = string.Empty;
    private string rightActionText = "立即生成";
    private string scriptTheme = string.Empty;
    private string statusMessage = string.Empty;

    public AiScriptCreationDialogViewModel()
    {
        // Each select command takes the option object as its parameter; any other parameter type
        // is ignored.
        SelectThemeCommand = new RelayCommand(SelectTheme);
        SelectStyleCommand = new RelayCommand(SelectStyle);
        SelectWordCountCommand = new RelayCommand(SelectWordCount);
        ClearThemeCommand = new RelayCommand(_ => ClearScriptTheme());
        ClearPlotCommand = new RelayCommand(_ => ClearMainPlot());

        ThemeOptions = new ObservableCollection<AiScriptThemeOption>
        {
            new() { Name = "逆袭成长", Value = "小人物在绝境中破局成长，最终完成命运逆转。" },
            new() { Name = "甜虐情感", Value = "以高强度情感拉扯为核心，描写爱恨纠葛与误会和解。" },
            new() { Name = "悬疑反转", Value = "围绕真相追查展开，通过多次反转制造张力。" },
            new() { Name = "都市现实", Value = "结合都市生活与现实困境，刻画普通人的选择与挣扎。" },
            new() { Name = "修仙热血", Value = "以修行升级和宗门纷争为主线，突出热血成长。" },
            new() { Name = "末世生存", Value = "在灾变环境下围绕生存、资源与人性展开故事。" },
            new() { Name = "喜剧脑洞", Value = "用夸张设定和反差人物制造轻快密集的笑点。" },
            new() { Name = "古风权谋", Value = "围绕家国、朝局与身份博弈展开故事。" }
        };

        StyleOptions = new ObservableCollection<AiScriptStyleOption>
        {
            new() { Name = DefaultStyleName, IsSelected = true },
            new() { Name = "末世求生" },
            new() { Name = "玄幻修仙" },
            new() { Name = "沙雕搞笑" },
            new() { Name = "系统流" },
            new() { Name = "穿越进化" },
            new() { Name = "都市高武" },
            new() { Name = "甜宠恋爱" },
            new() { Name = "古风言情" },
            new() { Name = "悬疑推理" },
            new() { Name = CustomStyleName }
        };

        // 500 starts selected, the same value SelectedWordCount falls back to.
        WordCountOptions = new ObservableCollection<AiScriptWordCountOption>
        {
            new() { Value = 500, IsSelected = true },
            new() { Value = 1000 },
            new() { Value = 3000 },
            new() { Value = 5000 }
        };
    }

    /// <summary>
    /// 触发非模态提示。
    ///
    /// 清空主题、清空剧情之类的反馈属于弹窗内部的次级提示，不应打断用户当前输入，
    /// 因此只通过事件交给订阅方显示。
    /// </summary>
    public event Action<string>? NotificationRequested;

    public ObservableCollection<AiScriptThemeOption> ThemeOptions { get; }

    public ObservableCollection<AiScriptStyleOption> StyleOptions { get; }

    public ObservableCollection<AiScriptWordCountOption> WordCountOptions { get; }

    public ICommand SelectThemeCommand { get; }

    public ICommand SelectStyleCommand { get; }

    public ICommand SelectWordCountCommand { get; }

    public ICommand ClearThemeCommand { get; }

    public ICommand ClearPlotCommand { get; }

    public string HeaderTitle
    {
        get => headerTitle;
        set => SetProperty(ref headerTitle, value);
    }

    public bool IsShowingResult
    {
        get => isShowingResult;
        set => SetProperty(ref isShowingResult, value);
    }

    public string LeftActionText
    {
        get => leftActionText;
        set => SetProperty(ref leftActionText, value);
    }

    public string RightActionText
    {
        get => rightActionText;
        set => SetProperty(ref rightActionText, value);
    }

    public string ResultScript
    {
        get => resultScript;
        private set => SetProperty(ref resultScript, value);
    }

    /// <summary>
    /// 脚本主题。
    /// 主题一旦改变就立即刷新字数并同步主题选项的选中状态。
    /// </summary>
    public string ScriptTheme
    {
        get => scriptTheme;
        set
        {
            // ThemeLength and the preset highlight are refreshed only when SetProperty reports a
            // change.
            if (SetProperty(ref scriptTheme, value))
            {
                OnPropertyChanged(nameof(ThemeLength));
                SyncThemeSelection(value);
            }
        }
    }

    /// <summary>
    /// 剧情摘要。
    /// 这里除了保存用户输入，还会立刻刷新计数，避免输入框底部字数延后才跳动。
    /// </summary>
    public string MainPlot
    {
        get => mainPlot;
        set
        {
            if (SetProperty(ref mainPlot, value))
            {
                OnPropertyChanged(nameof(MainPlotLength));
            }
        }
    }

    public string CustomStyleText
    {
        get => customStyleText;
        set => SetProperty(ref customStyleText, value);
    }

    public bool IsGenerating
    {
        get => isGenerating;
        set => SetProperty(ref isGenerating, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public bool IsCustomStyleSelected => SelectedStyleName == CustomStyleName;

    /// <summary>
    /// 当前选中的风格名。
    /// 如果集合里没有明确的选中项，就默认返回“默认”，保证始终提交一个有效 style 值。
    /// </summary>
    public string SelectedStyleName =>
        StyleOptions.FirstOrDefault(item => item.IsSelected)?.Name ?? DefaultStyleName;

    /// <summary>
    /// 当前选中的目标字数；没有选中项时返回 500。
    /// </summary>
    public int SelectedWordCount =>
        WordCountOptions.FirstOrDefault(item => item.IsSelected)?.Value ?? 500;

    public int ThemeLength => ScriptTheme.Length;

    public int MainPlotLength => MainPlot.Length;

    /// <summary>
    /// 从当前界面状态组装一份完整参数。
    /// 选择“自定义”后提交输入框中的文本，选择预设项时则直接使用预设名称。
    /// </summary>
    public AiScriptCreationOptions BuildOptions()
    {
        // Theme, plot and custom text are trimmed, while preset names pass as they are. With the
        // custom style chosen and a blank box, Style becomes an empty string.
        return new AiScriptCreationOptions
        {
            ScriptTheme = ScriptTheme.Trim(),
            MainPlot = MainPlot.Trim(),
            Style = IsCustomStyleSelected ? CustomStyleText.Trim() : SelectedStyleName,
            WordCount = SelectedWordCount
        };
    }

    /// <summary>
    /// 把外部传入的参数回填到当前 UI。
    /// 未匹配到预设的风格会还原为“自定义”并写入输入框；未匹配到的字数保持当前选中项不变。
    /// </summary>
    public void ApplyOptions(AiScriptCreationOptions options)
    {
        // Assigning the theme runs SyncThemeSelection, so text equal to a preset's value lights
        // that preset up.
        ScriptTheme = options.ScriptTheme;
        MainPlot = options.MainPlot;
        // Cleared first so a preset style does not keep custom text left over from earlier.
        CustomStyleText = string.Empty;

        // Style names are compared exactly: a preset name selects that preset, and any other text
        // selects the custom entry and goes into CustomStyleText.
        var matchedStyle = StyleOptions.FirstOrDefault(item => item.Name == options.Style);
        if (matchedStyle is not null)
        {
            SelectStyle(matchedStyle);
        }
        else
        {
            // First requires the custom entry to exist in StyleOptions, otherwise it throws.
            var customStyle = StyleOptions.First(item => item.Name == CustomStyleName);
            SelectStyle(customStyle);
            CustomStyleText = options.Style;
        }

        // A count not in the list, such as 2000, leaves the current selection unchanged.
        var matchedWordCount = WordCountOptions.FirstOrDefault(item => item.Value == options.WordCount);
        if (matchedWordCount is not null)
        {
            SelectWordCount(matchedWordCount);
        }
    }

    /// <summary>
    /// 切回“编辑参数”状态。
    /// 这不是仅切个标题那么简单，而是把按钮语义一起重置到生成前状态。
    /// </summary>
    public void ShowEditor()
    {
        IsShowingResult = false;
        HeaderTitle = "AI创作";
        LeftActionText = "取消";
        RightActionText = "立即生成";
    }

    /// <summary>
    /// 切换到“结果生成中”状态。
    /// 先清空旧结果，再切换顶部和底部按钮，是为了让从“再次生成”进入的过程也一致，
    /// 不会出现沿用上一次结果或沿用“取消/立即生成”按钮的半成品状态。
    /// </summary>
    public void ShowResultLoading()
    {
        // The builder is emptied before ResultScript so the first new chunk is not appended to the
        // previous result.
        resultBuilder.Clear();
        ResultScript = string.Empty;
        IsShowingResult = true;
        HeaderTitle = "AI创作";
        LeftActionText = "返回编辑";
        RightActionText = "一键使用";
    }

    /// <summary>
    /// 逐段追加模型返回的流式内容。
    /// 这里统一用 StringBuilder 聚合，比反复字符串拼接更稳。
    /// </summary>
    public void AppendResultChunk(string text)
    {
        // Null or empty chunks change nothing and raise no notification.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        resultBuilder.Append(text);
        // The whole accumulated text is republished, so ResultScript always holds everything
        // received so far.
        ResultScript = resultBuilder.ToString();
    }

    /// <summary>
    /// 选择主题并把主题文案写入脚本主题输入框。
    /// </summary>
    private void SelectTheme(object? parameter)
    {
        if (parameter is not AiScriptThemeOption selected)
        {
            return;
        }

        foreach (var item in ThemeOptions)
        {
            // Selection is by instance, so the parameter must be an item of ThemeOptions to end up
            // highlighted.
            item.IsSelected = ReferenceEquals(item, selected);
        }

        // Writing the preset's text triggers SyncThemeSelection, which re-derives the highlight
        // from the text by value.
        ScriptTheme = selected.Value;
        // Notifies under the collection's name so bindings that read the collection re-evaluate
        // after the IsSelected flags changed.
        OnPropertyChanged(nameof(ThemeOptions));
    }

    /// <summary>
    /// 切换剧本风格。
    /// 历史值回填与用户点击切换两条路径共享同一套选中逻辑。
    /// </summary>
    private void SelectStyle(object? parameter)
    {
        if (parameter is not AiScriptStyleOption selected)
        {
            return;
        }

        foreach (var item in StyleOptions)
        {
            item.IsSelected = ReferenceEquals(item, selected);
        }

        // The computed style properties have no setter, so their change is raised by hand after
        // the flags move.
        OnPropertyChanged(nameof(StyleOptions));
        OnPropertyChanged(nameof(SelectedStyleName));
        OnPropertyChanged(nameof(IsCustomStyleSelected));
    }

    /// <summary>
    /// 切换预计字数。
    /// 这里只改视图选中态，下游消费以 SelectedWordCount 为准。
    /// </summary>
    private void SelectWordCount(object? parameter)
    {
        if (parameter is not AiScriptWordCountOption selected)
        {
            return;
        }

        foreach (var item in WordCountOptions)
        {
            item.IsSelected = ReferenceEquals(item, selected);
        }

        // SelectedWordCount is computed from the flags, so it is announced here for the code that
        // reads it.
        OnPropertyChanged(nameof(WordCountOptions));
        OnPropertyChanged(nameof(SelectedWordCount));
    }

    /// <summary>
    /// 把当前绑定值和界面中的主题选择态保持一致。
    /// 外部代码如果直接改绑定文本，这里也需要同步高亮，否则用户会看到“实际选项”和
    /// “高亮按钮”两套状态不同步。
    /// </summary>
    private void SyncThemeSelection(string value)
    {
        // The text is trimmed and compared ordinally with each preset value. At most one of the
        // distinct preset texts can match, and text matching no preset clears every highlight.
        var normalizedValue = value.Trim();
        var hasChanged = false;

        foreach (var item in ThemeOptions)
        {
            var shouldSelect = string.Equals(item.Value, normalizedValue, StringComparison.Ordinal);
            if (item.IsSelected == shouldSelect)
            {
                continue;
            }

            item.IsSelected = shouldSelect;
            hasChanged = true;
        }

        // The notification is raised only if some flag actually flipped.
        if (hasChanged)
        {
            OnPropertyChanged(nameof(ThemeOptions));
        }
    }

    private void ClearScriptTheme()
    {
        // An already empty theme is left alone, and only the empty-text notice is sent.
        if (string.IsNullOrEmpty(ScriptTheme))
        {
            NotificationRequested?.Invoke("文本为空");
            return;
        }

        ScriptTheme = string.Empty;
        NotificationRequested?.Invoke("文本已清空");
    }

    private void ClearMainPlot()
    {
        // Same rule as the theme: an empty plot yields the empty-text notice without any change.
        if (string.IsNullOrEmpty(MainPlot))
        {
            NotificationRequested?.Invoke("文本为空");
            return;
        }

        MainPlot = string.Empty;
        NotificationRequested?.Invoke("文本已清空");
    }
}
