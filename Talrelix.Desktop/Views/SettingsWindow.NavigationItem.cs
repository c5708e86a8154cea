/*
 * Builds the visual for each entry in the settings sidebar list. It is a stroked vector glyph next
 * to a title, laid out in a two-column grid, and both bindings resolve against the list item that
 * the template is applied to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Static and parameterless because it reads no data itself. The returned grid inherits the
    /// list item as its DataContext, and the IconPath and Title reflection bindings are resolved
    /// against that item at runtime.
    /// </summary>
    private static Control CreateNavigationCard()
    {
        var icon = new Avalonia.Controls.Shapes.Path
        {
            [!Avalonia.Controls.Shapes.Path.DataProperty] = new ReflectionBinding(nameof(NavigationSection.IconPath)),
            Classes = { "nav-glyph" },
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Fill = Brushes.Transparent,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The stroke is bound to a resource observable rather than set once, so the glyph's colour
        // follows changes to the TextSecondaryBrush resource, such as a theme switch.
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetResourceObservable("TextSecondaryBrush"));

        var label = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            FontWeight = FontWeight.Medium,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            [!Avalonia.Controls.TextBlock.TextProperty] = new ReflectionBinding(nameof(NavigationSection.Title)),
            Classes = { "nav-label" }
        };

        // The fixed 27-pixel first column gives every 16-pixel glyph the same slot, so titles line
        // up across items whatever the icon's shape. The star column gives the label the rest of
        // the width.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(27, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            },
            Margin = new Thickness(13, 11)
        };

        panel.Children.Add(icon);
        // Only the label needs an explicit column; the icon stays in the default column 0.
        Grid.SetColumn(label, 1);
        panel.Children.Add(label);

        return panel;
    }
}
