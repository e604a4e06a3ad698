using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PelvaDex.App.Services;

/// <summary>
/// XAML value converters. Covers are remote URLs that can be malformed
/// (relative, protocol-relative and blank all fall through to no image).
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string? language)
    {
        // Only a boxed true gives Visible; null and non-bool values give Collapsed.
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string? language)
    {
        return value is Visibility.Visible;
    }
}

/// <summary>Visible when a string has content (eg. an entitlement message).</summary>
public sealed class EmptyToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string? language)
    {
        // Non-string values and whitespace-only strings collapse the element.
        return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string? language)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Turns an absolute http(s) URL into a BitmapImage, anything else into null.
/// </summary>
public sealed class SafeImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, string? language)
    {
        if (value is not string url || string.IsNullOrWhiteSpace(url)) return null;
        // Relative and protocol-relative URLs fail the absolute parse and give no image.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return null;
        // Absolute non-web schemes such as file are also rejected.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        return new BitmapImage(uri);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string? language)
    {
        throw new NotSupportedException();
    }
}
