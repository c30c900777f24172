/*
 * Shows a non-modal overlay over the owner window, or over the work area if there is no owner,
 * while a progress fill grows over two seconds; the window then closes. ShowUntilCompletedAsync
 * returns a task that completes when the animation ends or when the window is closed some other
 * way. Both paths call TrySetResult, so whichever runs first completes the task and the second
 * call does nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyteVel.Views
{
    public partial class AutoCreationSubmittedWindow : Window
    {
        /// <summary>
        /// The non-generic TaskCompletionSource completes only once; this is what callers of
        /// ShowUntilCompletedAsync await.
        /// </summary>
        private readonly TaskCompletionSource completionSource = new();

        public AutoCreationSubmittedWindow(Window? owner = null)
        {
            InitializeComponent();
            Owner = owner;
            Loaded += AutoCreationSubmittedWindow_OnLoaded;
            Closed += AutoCreationSubmittedWindow_OnClosed;
        }

        /// <summary>
        /// Show is used instead of ShowDialog, so the caller's UI thread keeps running and the
        /// caller resumes only once the task completes.
        /// </summary>
        public static async Task ShowUntilCompletedAsync(Window owner)
        {
            var window = new AutoCreationSubmittedWindow(owner);
            window.Show();
            await window.completionSource.Task;
        }

        private void AutoCreationSubmittedWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            PositionOverOwner();
            StartProgressAnimation();
        }

        private void PositionOverOwner()
        {
            if (Owner is not Window owner)
            {
                Left = SystemParameters.WorkArea.Left;
                Top = SystemParameters.WorkArea.Top;
                Width = SystemParameters.WorkArea.Width;
                Height = SystemParameters.WorkArea.Height;
                return;
            }

            // PointToScreen returns device pixels, while Left and Top expect device-independent
            // units; at 150% scaling, device point (300, 150) becomes (200, 100).
            var topLeft = owner.PointToScreen(new Point(0, 0));
            var source = PresentationSource.FromVisual(owner);
            if (source?.CompositionTarget is { } compositionTarget)
            {
                topLeft = compositionTarget.TransformFromDevice.Transform(topLeft);
            }

            Left = topLeft.X;
            Top = topLeft.Y;
            // ActualWidth is 0 before the owner has been laid out, so the declared Width is used
            // then.
            Width = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
            Height = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
        }

        private void StartProgressAnimation()
        {
            var animation = new DoubleAnimation
            {
                From = 0,
                To = ProgressTrack.Width,
                Duration = TimeSpan.FromSeconds(2),
                FillBehavior = FillBehavior.HoldEnd
            };
            animation.Completed += (_, _) =>
            {
                // The task completes before Close; the Closed handler's own TrySetResult then has
                // no effect.
                completionSource.TrySetResult();
                Close();
            };
            ProgressFill.BeginAnimation(WidthProperty, animation);
        }

        private void AutoCreationSubmittedWindow_OnClosed(object? sender, EventArgs e)
        {
            completionSource.TrySetResult();
            Loaded -= AutoCreationSubmittedWindow_OnLoaded;
            Closed -= AutoCreationSubmittedWindow_OnClosed;
        }
    }
}
