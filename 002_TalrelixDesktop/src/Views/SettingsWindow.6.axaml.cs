using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Talrelix.Desktop.ViewModels;
using System;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    private bool isReordering;
    private Point? reorderStartPoint;

    private SettingsWindow()
    {
#pragma warning disable AVLN3001
        AvaloniaXamlLoader.Load(this);
#pragma warning restore AVLN3001
    }

    private void OnReorderHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Avalonia.Visual);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        isReordering = true;
        reorderStartPoint = e.GetPosition(sender as Avalonia.Visual);

        if (sender is Border handle)
        {
            handle.Cursor = new Cursor(StandardCursorType.Hand);
        }

        e.Handled = true;
    }

    private void OnReorderHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!isReordering || reorderStartPoint is not { } startPoint)
        {
            return;
        }

        var currentPoint = e.GetPosition(sender as Avalonia.Visual);
        var delta = currentPoint - startPoint;

        if (Math.Abs(delta.Y) > 20)
        {
            var context = GetRowActionContext(sender as Avalonia.StyledElement);
            if (context != null)
            {
                if (delta.Y < 0)
                {
                    MoveRowActionUp(context);
                }
                else
                {
                    MoveRowActionDown(context);
                }
            }

            reorderStartPoint = currentPoint;
        }

        e.Handled = true;
    }

    private void OnReorderHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        isReordering = false;
        reorderStartPoint = null;

        if (sender is Border handle)
        {
            handle.Cursor = new Cursor(StandardCursorType.SizeAll);
        }

        e.Handled = true;
    }

    private void OnReorderHandlePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        isReordering = false;
        reorderStartPoint = null;

        if (sender is Border handle)
        {
            handle.Cursor = new Cursor(StandardCursorType.SizeAll);
        }
    }

    private static SettingsActionItemViewModel? GetRowActionContext(Avalonia.StyledElement? element)
    {
        while (element != null)
        {
            if (element.DataContext is SettingsActionItemViewModel context)
            {
                return context;
            }

            element = element.Parent;
        }

        return null;
    }
}
