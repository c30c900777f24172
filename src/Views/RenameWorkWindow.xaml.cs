/*
 * Shows a modal rename dialog with a text box prefilled with a cleaned-up form of the current
 * name. Enter or the confirm button accept a non-blank result, and Escape or either cancel button
 * decline it. Callers read ResultName after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyteVel.Views;

public partial class RenameWorkWindow : Window
{
    public RenameWorkWindow(string currentName)
    {
        InitializeComponent();
        NameTextBox.Text = NormalizeEditableName(currentName);

        Loaded += RenameWorkWindow_OnLoaded;
        PreviewKeyDown += RenameWorkWindow_OnPreviewKeyDown;
    }

    /// <summary>
    /// Recomputed from the box on every read, so callers get the same cleaned form that Confirm
    /// validated.
    /// </summary>
    public string ResultName => NormalizeEditableName(NameTextBox.Text);

    private void RenameWorkWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void RenameWorkWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled at preview level on the window, so Enter is taken before the text box can act on
        // it.
        if (e.Key == Key.Enter)
        {
            Confirm();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(ResultName))
        {
            MessageBox.Show("作品名称不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    private static string NormalizeEditableName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Example: "  My\r\nWork\t " becomes "  My  Work  ", trims to "My  Work", and the loop
        // collapses it to "My Work". Anything longer than 60 characters is then cut to the first
        // 60.
        var compact = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        while (compact.Contains("  ", StringComparison.Ordinal))
        {
            compact = compact.Replace("  ", " ", StringComparison.Ordinal);
        }

        return compact.Length <= 60 ? compact : compact.Substring(0, 60);
    }
}
