/*
 * Three one-way Avalonia binding converters turn an image path into a flag or a loaded bitmap. All
 * three share the static Exists check, so the missing flag, the present flag and the bitmap agree
 * on which paths count. Each exposes one shared Instance for markup, and each ConvertBack throws,
 * so a binding that writes back fails.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace PluginBrowser.Converters;

/// <summary>
/// True when the bound image path is blank or names no file, so the placeholder symbol shows.
/// </summary>
public sealed class ImagePathMissingConverter : IValueConverter
{
    public static ImagePathMissingConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !ImagePathExistsConverter.Exists(value);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class ImagePathExistsConverter : IValueConverter
{
    public static ImagePathExistsConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Exists(value);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Null and non-string values give false, and blank paths are rejected before File.Exists
    /// touches the disk.
    /// </summary>
    internal static bool Exists(object? value)
        => value is string path && !string.IsNullOrWhiteSpace(path) && File.Exists(path);
}

/// <summary>
/// Loads the image file as a bitmap; a missing or unreadable file gives no image.
/// </summary>
public sealed class ImagePathToBitmapConverter : IValueConverter
{
    public static ImagePathToBitmapConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!ImagePathExistsConverter.Exists(value))
        {
            return null;
        }

        try
        {
            // The cast cannot fail because Exists has already proved the value is a non-blank
            // string.
            return new Bitmap((string)value!);
        }
        catch (Exception)
        {
            // A file that exists but cannot be decoded, or vanishes after the check, makes the
            // Bitmap constructor throw; this turns that into no image.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
