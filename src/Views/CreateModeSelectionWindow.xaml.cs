/*
 * Shows a full-size translucent overlay over the owner window, or over the desktop work area when
 * there is no owner, with a centred sheet that offers professional or automatic agent creation.
 * SelectedMode starts as Cancel and is changed by the two mode buttons, the close button or a
 * click on the overlay, each of which then closes the dialog. The static ShowDialog runs the modal
 * loop and returns that value.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CyteVel.Models;

namespace CyteVel.Views
{
    public partial class CreateModeSelectionWindow : Window
    {
        public CreateModeSelectionWindow(Window owner = null)
        {
            InitializeComponent();

            if (owner != null)
            {
                Owner = owner;
            }

            SelectedMode = ComicCreationMode.Cancel;
            Loaded += CreateModeSelectionWindow_OnLoaded;
        }

        /// <summary>
        /// The constructor sets this to Cancel, so a dialog closed without a choice reports Cancel.
        /// </summary>
        public ComicCreationMode SelectedMode { get; private set; }

        public static ComicCreationMode ShowDialog(Window owner)
        {
            var dialog = new CreateModeSelectionWindow(owner);
            dialog.ShowDialog();
            return dialog.SelectedMode;
        }

        private void CreateModeSelectionWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            PositionOverOwner();
        }

        private void PositionOverOwner()
        {
            var owner = Owner;
            if (owner != null)
            {
                // PointToScreen returns device pixels. TransformFromDevice converts them to the
                // device-independent units that Left and Top use, so the overlay lines up with the
                // owner on scaled displays.
                var topLeft = owner.PointToScreen(new Point(0, 0));
                var source = PresentationSource.FromVisual(owner);
                if (source?.CompositionTarget != null)
                {
                    topLeft = source.CompositionTarget.TransformFromDevice.Transform(topLeft);
                }

                Left = topLeft.X;
                Top = topLeft.Y;
                // ActualWidth and ActualHeight are zero before the owner has been laid out, so the
                // declared size is used instead.
                Width = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
                Height = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
                // The sheet width is Width minus 96, clamped to the range 360–560. An 800-wide
                // owner gives 704, which is capped at 560; a 400-wide owner gives 304, which is
                // raised to 360.
                Sheet.Width = Math.Min(560, Math.Max(360, Width - 96));
            }
            else
            {
                Left = SystemParameters.WorkArea.Left;
                Top = SystemParameters.WorkArea.Top;
                Width = SystemParameters.WorkArea.Width;
                Height = SystemParameters.WorkArea.Height;
                Sheet.Width = Math.Min(560, Math.Max(360, Width - 96));
            }
        }

        private void ProfessionalButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectedMode = ComicCreationMode.Professional;
            DialogResult = true;
            Close();
        }

        private void AutoAgentButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectedMode = ComicCreationMode.AutoAgent;
            DialogResult = true;
            Close();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectedMode = ComicCreationMode.Cancel;
            DialogResult = false;
            Close();
        }

        private void Overlay_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectedMode = ComicCreationMode.Cancel;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Marking the event handled stops it bubbling up to the overlay Border, whose handler
        /// would otherwise cancel the dialog on any click inside the sheet.
        /// </summary>
        private void Sheet_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
