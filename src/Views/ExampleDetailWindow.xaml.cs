/*
 * Dialog that shows one sample and lets the user reuse it as a template through a delegate
 * supplied by the caller. A private wrapper passes the sample's fields through for binding. The
 * use-template button awaits the delegate; on success it sets DialogResult to true and closes, and
 * on failure it shows the error and stays open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CyteVel.Models;

namespace CyteVel.Views;

public partial class ExampleDetailWindow : Window
{
    private readonly Func<ComicDramaSample, Task> useTemplateAsync;
    /// <summary>
    /// Set across the await so repeated clicks don't call the delegate again while one call is
    /// still running.
    /// </summary>
    private bool isUsingTemplate;

    public ExampleDetailWindow(ComicDramaSample sample, Func<ComicDramaSample, Task> useTemplateAsync)
    {
        InitializeComponent();
        DataContext = new ExampleDetailWindowModel(sample);
        this.useTemplateAsync = useTemplateAsync;
    }

    private ExampleDetailWindowModel ViewModel => (ExampleDetailWindowModel)DataContext;

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void UseTemplateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (isUsingTemplate)
        {
            return;
        }

        try
        {
            isUsingTemplate = true;
            await useTemplateAsync(ViewModel.Sample);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "做同款失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Reset in finally so the user can try again after a failure.
            isUsingTemplate = false;
        }
    }

    private sealed class ExampleDetailWindowModel(ComicDramaSample sample)
    {
        public ComicDramaSample Sample { get; } = sample;

        public string Name => Sample.Name;

        public string CoverUrl => Sample.CoverUrl;

        public string? VideoUrl => Sample.VideoUrl;

        public string VideoRatio => Sample.VideoRatio;

        public string? BadgeText => Sample.BadgeText;

        public bool ShowBadgeText => Sample.ShowBadgeText;

        public string Prompt => Sample.Prompt;
    }
}
