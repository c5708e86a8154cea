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
using Talrelix.Core.Settings;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    private static Control CreateNavigationCard()
    {
        var icon = new Avalonia.Controls.Shapes.Path
        {
            [!Avalonia.Controls.Shapes.Path.DataProperty] = new ReflectionBinding(nameof(NavigationItem.IconPath)),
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
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetResourceObservable("TextSecondaryBrush"));

        var label = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            FontWeight = FontWeight.Medium,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            [!Avalonia.Controls.TextBlock.TextProperty] = new ReflectionBinding(nameof(NavigationItem.Title)),
            Classes = { "nav-label" }
        };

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
        Grid.SetColumn(label, 1);
        panel.Children.Add(label);

        return panel;
    }

    private void HandleActionCardPointerMoved(PointerEventArgs e)
    {
        if (_draggedCard is null)
            return;

        var point = e.GetCurrentPoint(this);

        Canvas.SetLeft(_dragGhost, point.Position.X - _dragOffset.X);
        Canvas.SetTop(_dragGhost, point.Position.Y - _dragOffset.Y);
        _dragGhost.IsVisible = true;

        var cards = _settings.Bindings.List.Select(b => b.Card);

        var pointerPosition = point.Position;

        var closestToPointer = cards
            .Where(card => card.Classes.Contains("action-card") && card != _draggedCard)
            .Select(card => new { Card = card, Center = card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 2), this) })
            .OrderBy(candidate => Math.Abs(candidate.Center!.Value.Y - pointerPosition.Y))
            .First();

        var isAbove = closestToPointer.Center!.Value.Y < pointerPosition.Y;

        Canvas.SetTop(_dragGhost, isAbove ? closestToPointer.Center!.Value.Y : closestToPointer.Center!.Value.Y - 70);
    }
}
