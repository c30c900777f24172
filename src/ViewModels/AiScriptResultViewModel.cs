/*
 * Holds the display state for one AI-generated script and refreshes it when a generation result
 * arrives. UpdateResult copies the result's options and text into bindable properties, each
 * notifying through SetProperty, and keeps the result so its options can be reused.
 * RegenerateCommand stays disabled until UpdateResult first stores a result. Regenerating calls
 * the injected creation delegate and passes a non-null reply back through UpdateResult.
 */
using System;
using System.Windows.Input;
using CyteVel.Commands;
using CyteVel.Models;

namespace CyteVel.ViewModels;

public sealed class AiScriptResultViewModel : ViewModelBase
{
    private readonly Action navigateHome;
    private readonly Func<AiScriptCreationOptions, AiScriptGenerationResult> requestAiCreation;
    /// <summary>
    /// Null until UpdateResult runs; it gates RegenerateCommand and supplies the options for the
    /// next request.
    /// </summary>
    private AiScriptGenerationResult? currentResult;
    private string createdAtText = string.Empty;
    private string scriptContent = string.Empty;
    private string styleText = string.Empty;
    private string themeText = string.Empty;
    private string wordCountText = string.Empty;

    public AiScriptResultViewModel(
        Action navigateHome,
        Func<AiScriptCreationOptions, AiScriptGenerationResult> requestAiCreation)
    {
        this.navigateHome = navigateHome;
        this.requestAiCreation = requestAiCreation;
        BackHomeCommand = new RelayCommand(_ => this.navigateHome(), null);
        RegenerateCommand = new RelayCommand(_ => Regenerate(), _ => currentResult is not null);
    }

    public ICommand BackHomeCommand { get; }

    public ICommand RegenerateCommand { get; }

    public string ThemeText
    {
        get => themeText;
        private set => SetProperty(ref themeText, value);
    }

    public string StyleText
    {
        get => styleText;
        private set => SetProperty(ref styleText, value);
    }

    public string WordCountText
    {
        get => wordCountText;
        private set => SetProperty(ref wordCountText, value);
    }

    public string CreatedAtText
    {
        get => createdAtText;
        private set => SetProperty(ref createdAtText, value);
    }

    public string ScriptContent
    {
        get => scriptContent;
        private set => SetProperty(ref scriptContent, value);
    }

    public void UpdateResult(AiScriptGenerationResult result)
    {
        currentResult = result;
        ThemeText = string.IsNullOrWhiteSpace(result.Options.ScriptTheme) ? "AI生成结果" : result.Options.ScriptTheme;
        StyleText = string.IsNullOrWhiteSpace(result.Options.Style) ? "默认风格" : result.Options.Style;
        // For example, a WordCount of 800 displays as "800字".
        WordCountText = $"{result.Options.WordCount}字";
        // Minutes are the finest unit shown, so two results from the same minute show identical
        // times.
        CreatedAtText = result.CreatedAt.ToString("yyyy-MM-dd HH:mm");
        ScriptContent = result.ScriptContent;
        // The regenerate predicate depends on currentResult, so the command is told to re-check it
        // after each update.
        if (RegenerateCommand is RelayCommand command)
        {
            command.RaiseCanExecuteChanged();
        }
    }

    private void Regenerate()
    {
        if (currentResult is null)
        {
            return;
        }

        // Reuses the last options unchanged; a null reply leaves the previous result and its
        // display untouched.
        var nextResult = requestAiCreation(currentResult.Options);
        if (nextResult is not null)
        {
            UpdateResult(nextResult);
        }
    }
}
