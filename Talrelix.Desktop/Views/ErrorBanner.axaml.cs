using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrelix.Desktop.Views;

/// <summary>
/// Inline strip that shows an error message next to a "!" glyph, drawn
/// with the theme's danger surface and text brushes.
/// </summary>
public sealed partial class ErrorBanner : UserControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ErrorBanner, string?>(nameof(Text));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ErrorBanner()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
