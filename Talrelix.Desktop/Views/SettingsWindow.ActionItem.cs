/*
 * Builds the card shown for each configured action in the settings list and lets the user drag a
 * handle on that card to move the action up or down. BuildActionItem assembles a handle, name,
 * summary and mode texts, an enable switch and an edit button, all bound by name to the card's
 * data context. The four pointer handlers on the handle share the isReordering flag and
 * reorderStartPoint, so a press must come first for moves to take effect. Each vertical drag past
 * a threshold finds the row's item through the parent chain and asks the page's action list to
 * move it by one place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Talrelix.Desktop.ViewModels;
using System;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Drag state shared by every card's handle in this window; set on a left-button press and
    /// cleared on release or capture loss.
    /// </summary>
    private bool isReordering;
    private Point? reorderStartPoint;

    /// <summary>
    /// Creates a fresh card for one list item; the card receives no item argument and relies on the
    /// data context it inherits, so the binding paths Name, Summary, ModeLabel, IsEnabled and
    /// EditCommand must exist on that item.
    /// </summary>
    private Control BuildActionItem(IServiceProvider serviceProvider)
    {
        var handleDots = new Grid
        {
            Width = 11,
            Height = 19,
            RowSpacing = 5,
            ColumnSpacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RowDefinitions = new RowDefinitions("3,3,3"),
            ColumnDefinitions = new ColumnDefinitions("3,3")
        };
        // Lays six dots into the 3-row by 2-column grid: index/2 gives rows 0,0,1,1,2,2 and
        // index%2 gives columns 0,1,0,1,0,1.
        for (var index = 0; index < 6; index++)
        {
            var dot = new Ellipse { Width = 3, Height = 3 };
            Grid.SetRow(dot, index / 2);
            Grid.SetColumn(dot, index % 2);
            BindResource(dot, Shape.FillProperty, "TextTertiaryBrush");
            handleDots.Children.Add(dot);
        }

        // Transparent background makes the whole 28 by 44 area react to the pointer, not just the
        // dots.
        var handle = new Border
        {
            Width = 28,
            Height = 44,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = handleDots
        };
        SetTranslated(handle, ToolTip.TipProperty, "Actions_DragToReorder", serviceProvider);
        // Press starts a drag, move performs the steps, and release or capture loss ends it; all
        // four are needed to keep the shared drag state consistent.
        handle.PointerPressed += OnReorderHandlePointerPressed;
        handle.PointerMoved += OnReorderHandlePointerMoved;
        handle.PointerReleased += OnReorderHandlePointerReleased;
        handle.PointerCaptureLost += OnReorderHandlePointerCaptureLost;

        // The card's grid has columns "28,*,Auto,Auto": handle, the text stack that takes the
        // spare width, the switch, then the edit button.
        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        BindTo(nameText, TextBlock.TextProperty, "Name");
        var summaryText = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        BindTo(summaryText, TextBlock.TextProperty, "Summary");
        var modeText = new TextBlock { FontSize = 9, FontWeight = FontWeight.SemiBold };
        BindTo(modeText, TextBlock.TextProperty, "ModeLabel");
        BindResource(modeText, TextBlock.ForegroundProperty, "AccentTextBrush");
        var texts = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nameText, summaryText, modeText }
        };
        // Column indices here and below must match the order of the card grid's column
        // definitions.
        Grid.SetColumn(texts, 1);

        var enabledToggle = new ToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(enabledToggle, 2);
        BindTo(enabledToggle, ToggleButton.IsCheckedProperty, "IsEnabled");

        var editButton = new Button
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 62
        };
        Grid.SetColumn(editButton, 3);
        SetTranslated(editButton, ContentControl.ContentProperty, "Common_Edit", serviceProvider);
        BindTo(editButton, Button.CommandProperty, "EditCommand");

        // The bottom margin of 10 spaces consecutive cards in the list.
        return new Border
        {
            Classes = { "action-card" },
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(12, 15, 12, 15),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,*,Auto,Auto"),
                ColumnSpacing = 12,
                Children = { handle, texts, enabledToggle, editButton }
            }
        };
    }

    /// <summary>
    /// Begins a drag only for the left button and records the start position relative to the
    /// handle.
    /// </summary>
    private void OnReorderHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Avalonia.Visual);
        // Other buttons leave the drag state untouched and the event unhandled.
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        isReordering = true;
        // The start point is relative to the handle itself, so later moves are measured in the
        // same coordinate space.
        reorderStartPoint = e.GetPosition(sender as Avalonia.Visual);

        if (sender is Border handle)
        {
            handle.Cursor = new Cursor(StandardCursorType.Hand);
        }

        e.Handled = true;
    }

    private void OnReorderHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        // Ignores movement unless a press on a handle started a drag and a start point is
        // recorded.
        if (!isReordering || reorderStartPoint is not { } startPoint)
        {
            return;
        }

        var currentPoint = e.GetPosition(sender as Avalonia.Visual);
        var delta = currentPoint - startPoint;

        // Moves one place per 20-unit vertical step: starting at y=100, a move to y=125 gives
        // delta 25, so the item moves down once; a move to y=90 gives delta -10 and nothing
        // happens.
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

            // Resetting the start point after each step means a further 20 units are needed before
            // the next move, so a long drag moves the item several places.
            reorderStartPoint = currentPoint;
        }

        e.Handled = true;
    }

    private void OnReorderHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Clears the drag so later pointer moves no longer reorder anything.
        isReordering = false;
        reorderStartPoint = null;

        if (sender is Border handle)
        {
            handle.Cursor = new Cursor(StandardCursorType.SizeAll);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag the same way as a release when the pointer is taken away without one.
    /// </summary>
    private void OnReorderHandlePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        isReordering = false;
        reorderStartPoint = null;

        if (sender is Border handle)
        {
            handle.Cursor = new Cursor(StandardCursorType.SizeAll);
        }
    }

    private void MoveRowActionUp(ActionSettingsItemViewModel context) => MoveRowAction(context, -1);

    private void MoveRowActionDown(ActionSettingsItemViewModel context) => MoveRowAction(context, 1);

    /// <summary>
    /// Only acts when the selected settings section holds an ActionsSettingsViewModel; otherwise
    /// the move is ignored.
    /// </summary>
    private void MoveRowAction(ActionSettingsItemViewModel context, int offset)
    {
        if (DataContext is not SettingsWindowViewModel { SelectedSection.Content: ActionsSettingsViewModel actions })
        {
            return;
        }

        // With 3 actions, the item at index 2 moving down gets target 3, which fails the bounds
        // check, so the last item cannot move further down and the first cannot move further up.
        var targetIndex = actions.Actions.IndexOf(context) + offset;
        if (targetIndex >= 0 && targetIndex < actions.Actions.Count)
        {
            // Passes the neighbouring item and whether the move goes downward; the returned task
            // is not awaited, so the handler returns before the move completes.
            _ = context.MoveToAsync(actions.Actions[targetIndex], offset > 0);
        }
    }

    /// <summary>
    /// Walks up the parent chain from the handle until an element whose data context is an action
    /// item is found, or returns null at the top.
    /// </summary>
    private static ActionSettingsItemViewModel? GetRowActionContext(Avalonia.StyledElement? element)
    {
        while (element != null)
        {
            if (element.DataContext is ActionSettingsItemViewModel context)
            {
                return context;
            }

            element = element.Parent;
        }

        return null;
    }
}
