/*
 * Edits a comma-separated alias list as a stack of rows built in code, each with a numbered label,
 * a text box and a remove button. The constructor splits the incoming string into rows. The Loaded
 * handler makes sure there is at least one row and focuses the first. Confirm joins the trimmed
 * texts back into ResultAliases. Two structures are kept in step: aliasTextBoxes in row order, and
 * the rows inside AliasPanel, whose positions drive the label numbers. A nested model supplies the
 * header name, image and one-character fallback through DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyteVel.Views;

public partial class RoleAliasWindow : Window
{
    /// <summary>
    /// Parallel to AliasPanel.Children: row i's box sits at index i, which lets Confirm name the
    /// offending alias by number.
    /// </summary>
    private readonly List<TextBox> aliasTextBoxes = new List<TextBox>();

    public RoleAliasWindow(string roleName, string roleImage, string currentAliases)
    {
        InitializeComponent();
        DataContext = new RoleAliasWindowModel(roleName, roleImage);

        Loaded += RoleAliasWindow_OnLoaded;
        PreviewKeyDown += RoleAliasWindow_OnPreviewKeyDown;

        // Empty and whitespace-only pieces are dropped, so "A, ,B," gives two rows, A and B. An
        // empty input gives no rows until Loaded adds a blank one.
        foreach (var alias in currentAliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray())
        {
            AddAliasInput(alias);
        }
    }

    /// <summary>
    /// Stays empty unless Confirm succeeds, so it only carries a result after the dialog returns
    /// true.
    /// </summary>
    public string ResultAliases { get; private set; } = string.Empty;

    private void RoleAliasWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (aliasTextBoxes.Count == 0)
        {
            AddAliasInput(string.Empty);
        }

        // Index 0 exists here because the check above adds a row when the list is empty.
        aliasTextBoxes[0].Focus();
    }

    private void RoleAliasWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void AddAliasButton_OnClick(object sender, RoutedEventArgs e)
    {
        AddAliasInput(string.Empty);
        aliasTextBoxes[aliasTextBoxes.Count - 1].Focus();
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void AddAliasInput(string value)
    {
        var row = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

        var field = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = (Brush)new BrushConverter().ConvertFromString("#29446F")!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 0, 12, 0)
        };

        var fieldGrid = new Grid();
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#9CB0D6")!
        };

        var textBox = new TextBox
        {
            Height = 42,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CaretBrush = Brushes.White,
            FontSize = 14,
            Foreground = Brushes.White,
            Text = value,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textBox, 1);

        fieldGrid.Children.Add(label);
        fieldGrid.Children.Add(textBox);
        field.Child = fieldGrid;
        row.Children.Add(field);

        var removeButton = new Button
        {
            Width = 36,
            Height = 36,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 14,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#EA3C3C")!,
            Content = "×"
        };
        // The handler captures this row's own grid and box, so it removes the right row even after
        // other rows are removed. Labels are then renumbered so the remaining rows count 1, 2, 3
        // without gaps.
        removeButton.Click += (_, _) =>
        {
            AliasPanel.Children.Remove(row);
            aliasTextBoxes.Remove(textBox);
            RefreshAliasLabels();
        };
        Grid.SetColumn(removeButton, 2);
        row.Children.Add(removeButton);

        AliasPanel.Children.Add(row);
        aliasTextBoxes.Add(textBox);
        RefreshAliasLabels();
    }

    /// <summary>
    /// Walks the nesting built by AddAliasInput (row grid, Border, inner grid, TextBlock) and skips
    /// any child that does not match, so a change to that layout must be mirrored here.
    /// </summary>
    private void RefreshAliasLabels()
    {
        for (var index = 0; index < AliasPanel.Children.Count; index++)
        {
            if (AliasPanel.Children[index] is not Grid row)
            {
                continue;
            }

            if (row.Children.OfType<Border>().FirstOrDefault()?.Child is not Grid fieldGrid)
            {
                continue;
            }

            if (fieldGrid.Children.OfType<TextBlock>().FirstOrDefault() is not TextBlock label)
            {
                continue;
            }

            // Numbers come from panel position: after the second of three rows is removed, the old
            // third row is relabelled 别名2.
            label.Text = $"别名{index + 1}";
        }
    }

    private void Confirm()
    {
        // Stops at the first blank box, reports its one-based number, focuses it and leaves the
        // dialog open. With zero rows the loop is skipped and the result is an empty string.
        for (var index = 0; index < aliasTextBoxes.Count; index++)
        {
            if (string.IsNullOrWhiteSpace(aliasTextBoxes[index].Text))
            {
                MessageBox.Show($"别名{index + 1}没输入名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                aliasTextBoxes[index].Focus();
                return;
            }
        }

        ResultAliases = string.Join(",", aliasTextBoxes
            .Select((item) => item.Text.Trim())
            .Where((item) => !string.IsNullOrWhiteSpace(item)));

        DialogResult = true;
    }

    private sealed class RoleAliasWindowModel
    {
        public RoleAliasWindowModel(string roleName, string roleImage)
        {
            // A blank name falls back to a default label, which also supplies the first-character
            // initials shown when there is no image.
            RoleName = string.IsNullOrWhiteSpace(roleName) ? "角色" : roleName;
            RoleImage = roleImage;
            RoleInitials = RoleName.Length > 0 ? RoleName.Substring(0, 1) : "角";
        }

        public string RoleName { get; }

        public string RoleImage { get; }

        public string RoleInitials { get; }

        public bool HasRoleImage => !string.IsNullOrWhiteSpace(RoleImage);
    }
}
