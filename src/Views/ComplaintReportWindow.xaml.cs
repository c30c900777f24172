/*
 * Collects a problem description, contact details and up to three local images, with the window
 * acting as its own binding source so the XAML reads and writes the properties below directly.
 * Images are picked through a file dialog and previewed from fully loaded, frozen bitmaps. Each
 * one can be removed through the button that carries its item in Tag. On submit the two text
 * fields are checked, every image is uploaded in list order through AiComicDramaApiClient, and the
 * returned URLs are sent with the trimmed text in one report. A submitting flag drives the submit
 * button's text and enabled state and is cleared whether the sequence succeeds or fails.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyteVel.Services;
using Microsoft.Win32;

namespace CyteVel.Views
{
    public partial class ComplaintReportWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The cap is enforced twice: the add button is disabled through CanAddMoreImages, and each
        /// file-dialog selection is cut down to the free slots.
        /// </summary>
        private const int MaxImageCount = 3;

        /// <summary>
        /// Blocks re-entry into SubmitButton_OnClick while its awaits are pending. Change it only
        /// through SetSubmitting so the bound IsNotSubmitting and SubmitButtonText are re-raised.
        /// </summary>
        private bool isSubmitting;
        private string writing = string.Empty;
        private string contactInformation = string.Empty;
        private string statusMessage = string.Empty;

        public ComplaintReportWindow()
        {
            InitializeComponent();
            DataContext = this;
            Images = new ObservableCollection<ComplaintImageItem>();
            Loaded += ComplaintReportWindow_OnLoaded;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ComplaintImageItem> Images { get; }

        public string Writing
        {
            get => writing;
            set
            {
                if (writing == value)
                {
                    return;
                }

                writing = value;
                OnPropertyChanged();
            }
        }

        public string ContactInformation
        {
            get => contactInformation;
            set
            {
                if (contactInformation == value)
                {
                    return;
                }

                contactInformation = value;
                OnPropertyChanged();
            }
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                if (statusMessage == value)
                {
                    return;
                }

                statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is computed from the collection and raises no notification of its own, so any code
        /// that changes Images must call RefreshImageState for the add button's IsEnabled binding
        /// to update.
        /// </summary>
        public bool CanAddMoreImages => Images.Count < MaxImageCount;

        public bool IsNotSubmitting => !isSubmitting;

        public string SubmitButtonText => isSubmitting ? "提交中..." : "提交";

        private void AddImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Images.Count >= MaxImageCount)
            {
                StatusMessage = $"最多只能上传 {MaxImageCount} 张图片。";
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "选择问题图片",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Example: with one image already added there are 2 free slots. If the user selects
            // three files, the first two that exist and are distinct ignoring case are added, and
            // since 3 is greater than 2 the limit message is shown. The comparison uses the raw
            // selection count, so files dropped for not existing or for being duplicates also
            // count toward it.
            var remainingSlots = MaxImageCount - Images.Count;
            var selectedFiles = dialog.FileNames
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(remainingSlots)
                .ToArray();

            var unreadableCount = 0;
            foreach (var filePath in selectedFiles)
            {
                // Each preview is decoded here, before its item is added to the collection; a file
                // that cannot be decoded is skipped and the rest are still added.
                try
                {
                    Images.Add(new ComplaintImageItem(filePath, LoadImage(filePath)));
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"ComplaintReportWindow image load failed. path={filePath}", ex);
                    unreadableCount++;
                }
            }

            if (dialog.FileNames.Length > remainingSlots)
            {
                StatusMessage = $"已达到最多 {MaxImageCount} 张限制，其余图片未加入。";
            }
            else if (unreadableCount > 0)
            {
                StatusMessage = $"{unreadableCount} 张图片无法读取，未加入。";
            }
            else
            {
                StatusMessage = string.Empty;
            }

            RefreshImageState();
        }

        private void RemoveImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The item template binds each remove button's Tag to its own data item, which is how
            // the clicked image is identified.
            if (sender is not FrameworkElement { Tag: ComplaintImageItem item })
            {
                return;
            }

            Images.Remove(item);
            StatusMessage = string.Empty;
            RefreshImageState();
        }

        /// <summary>
        /// This is async void because it is an event handler. Exceptions raised after validation
        /// are caught below, so they do not reach the dispatcher.
        /// </summary>
        private async void SubmitButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (isSubmitting)
            {
                return;
            }

            // Clears the previous message so only the result of this attempt is shown.
            StatusMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(Writing))
            {
                StatusMessage = "请输入问题描述。";
                return;
            }

            if (string.IsNullOrWhiteSpace(ContactInformation))
            {
                StatusMessage = "请输入联系方式。";
                return;
            }

            try
            {
                // Set before the first await so that a second click returns early above, and the
                // submit button is disabled through IsNotSubmitting.
                SetSubmitting(true);

                var imageUrls = new System.Collections.Generic.List<string>(Images.Count);
                // Uploads run one at a time in list order, so imageUrls matches the preview order.
                // If any upload throws, the loop stops and no report is sent.
                foreach (var image in Images)
                {
                    var imageUrl = await AiComicDramaApiClient.UploadComplaintImageAsync(image.LocalPath);
                    imageUrls.Add(imageUrl);
                }

                await AiComicDramaApiClient.SubmitComplaintAsync(
                    Writing.Trim(),
                    ContactInformation.Trim(),
                    imageUrls);

                MessageBox.Show(this, "投诉举报已提交。", "提交成功", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Falls back to a fixed text when the exception carries a blank message.
                StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "投诉举报提交失败。" : ex.Message;
                AppLogger.Error("ComplaintReportWindow submit failed.", ex);
            }
            finally
            {
                // Also runs after Close on success. On failure it re-enables submit so the user
                // can retry with the same inputs.
                SetSubmitting(false);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetSubmitting(bool submitting)
        {
            isSubmitting = submitting;
            OnPropertyChanged(nameof(IsNotSubmitting));
            OnPropertyChanged(nameof(SubmitButtonText));
        }

        private void RefreshImageState()
        {
            OnPropertyChanged(nameof(CanAddMoreImages));
        }

        private void ComplaintReportWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // A window shown without an owner is maximized once it has loaded.
            if (Owner is null)
            {
                WindowState = WindowState.Maximized;
            }
        }

        private static ImageSource LoadImage(string path)
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // With OnLoad the whole file is read during EndInit, so no file handle stays open.
            // Freeze then makes the bitmap immutable and usable from any thread.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Pairs the path used for upload with its preview. Remove matches by item instance, so
        /// selecting the same path in two separate picks produces two independent items.
        /// </summary>
        public sealed class ComplaintImageItem
        {
            public ComplaintImageItem(string localPath, ImageSource previewImage)
            {
                LocalPath = localPath;
                PreviewImage = previewImage;
            }

            public string LocalPath { get; }

            public ImageSource PreviewImage { get; }
        }
    }
}
