/*
 * Turns a bound local file path into a fully decoded, frozen bitmap, or returns null when there is
 * nothing loadable. The bitmap is built from a file stream and decoded completely before the
 * stream is closed. Binding back is rejected.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace DravaFen.Desktop;

/// <summary>Converts a file system path to a frozen <see cref="BitmapImage"/> source using stream decoding.</summary>
public sealed class ImagePathConverter : IValueConverter
{
    /// <summary>Converts a file path to a frozen bitmap suitable for cross-thread UI reuse.</summary>
    /// <param name="value">The file path value.</param>
    /// <param name="targetType">The unused target type.</param>
    /// <param name="parameter">The unused converter parameter.</param>
    /// <param name="culture">The unused culture value.</param>
    /// <returns>A decoded frozen bitmap, or <see langword="null"/> when no valid local image can be decoded.</returns>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a string, or a path with no existing file, yields null before any
        // stream is opened.
        if (value is not string path || !File.Exists(path)) return null;
        try
        {
            // The share flags let the file open even while another process has it open for writing
            // or deleting. GetFullPath resolves a relative path against the current directory.
            using var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes all pixels during EndInit, so the bitmap stays usable after the using
            // statement disposes the stream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap immutable, so it can be used from threads other than the
            // one that created it.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Decode failures (a corrupt or truncated file included), access and bad-path failures give
            // the same null as a missing file. Any other exception type propagates to the caller.
            return null;
        }
    }

    /// <summary>Always throws because image loading is one-way only.</summary>
    /// <param name="value">The unused source value.</param>
    /// <param name="targetType">The unused target type.</param>
    /// <param name="parameter">The unused converter parameter.</param>
    /// <param name="culture">The unused culture value.</param>
    /// <returns>This method never returns and always throws.</returns>
    /// <exception cref="NotSupportedException">Always thrown because conversion back to a path is unsupported.</exception>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
