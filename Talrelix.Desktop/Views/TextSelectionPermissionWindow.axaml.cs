/*
 * A dialog window for text-selection permission that passes each of its four button clicks to the
 * view model in DataContext. The view model decides what each action does. If DataContext is null
 * or holds another type, a click does nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class TextSelectionPermissionWindow : global::Avalonia.Controls.Window
{
    public TextSelectionPermissionWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent runs before the view model is
    /// assigned.
    /// </summary>
    public TextSelectionPermissionWindow(TextSelectionPermissionViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    /// <summary>
    /// DataContext is looked up again on every click, so a later replacement of it takes effect.
    /// </summary>
    private void OnOpenSettingsClick(object? sender, RoutedEventArgs eventArgs)
    {
        (DataContext as TextSelectionPermissionViewModel)?.OpenPermissionSettings();
    }

    private void OnRecheckClick(object? sender, RoutedEventArgs eventArgs)
    {
        (DataContext as TextSelectionPermissionViewModel)?.RecheckPermission();
    }

    private void OnPostponeClick(object? sender, RoutedEventArgs eventArgs)
    {
        (DataContext as TextSelectionPermissionViewModel)?.Postpone();
    }

    private void OnContinueClick(object? sender, RoutedEventArgs eventArgs)
    {
        (DataContext as TextSelectionPermissionViewModel)?.Continue();
    }
}
