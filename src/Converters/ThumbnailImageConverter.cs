/*
 * Turns a URL or path string into a downscaled BitmapImage for thumbnail bindings, using the
 * binding parameter as the decode width. Non-string or blank input yields null. A string that is
 * not a valid URI, or that throws during bitmap setup, is returned unchanged.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CyteVel.Converters;

public sealed class ThumbnailImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string source || string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        // The width defaults to 240 and accepts a positive number as a string or an int; e.g.
        // "120" gives 120, while "0" or "abc" keeps 240.
        var decodeWidth = 240;
        if (parameter is string text && int.TryParse(text, out var parsedWidth) && parsedWidth > 0)
        {
            decodeWidth = parsedWidth;
        }
        else if (parameter is int directWidth && directWidth > 0)
        {
            decodeWidth = directWidth;
        }

        try
        {
            if (!Uri.TryCreate(source, UriKind.RelativeOrAbsolute, out var sourceUri))
            {
                return source;
            }

            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = sourceUri;
            image.DecodePixelWidth = decodeWidth;
            // Ignoring color profiles and loading on demand keep decoding light while the gallery
            // scrolls.
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.CacheOption = BitmapCacheOption.OnDemand;
            image.EndInit();
            return image;
        }
        catch
        {
            return source;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
