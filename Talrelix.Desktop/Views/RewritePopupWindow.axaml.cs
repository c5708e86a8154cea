/*
 * Hosts the rewrite popup and turns keyboard input into calls on its view model: shortcuts, list
 * navigation, running the selected item and submitting a custom prompt. Escape or losing
 * activation hides the window and then raises Dismissed. When the view model's custom prompt
 * section opens or closes, the window resizes and moves focus between the search box and the
 * prompt box.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class RewritePopupWindow : Window
{
    private TextBox? _searchBox;
    private TextBox? _customPromptBox;

    public event EventHandler? Dismissed;

    public RewritePopupWindow()
    {
        InitializeComponent();
        _searchBox = this.FindControl<TextBox>("SearchBox");
        _customPromptBox = this.FindControl<TextBox>("CustomPromptBox");
        Activated += OnActivated;
    }

    /// <summary>
    /// Only this constructor wires deactivation to dismissal. Unsubscribing on Closed stops the
    /// view model's event from keeping a closed window referenced.
    /// </summary>
    public RewritePopupWindow(RewritePopupViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += (_, _) => viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        Deactivated += OnDeactivated;
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        if (DataContext is not RewritePopupViewModel viewModel)
        {
            base.OnKeyDown(eventArgs);
            return;
        }

        // While the prompt box has focus, plain Enter and typed characters stay with the text box.
        // Only Ctrl+Enter submits and Escape dismisses, so typed letters are never taken as
        // shortcuts.
        if (_customPromptBox?.IsKeyboardFocusWithin == true)
        {
            if (eventArgs.Key == Key.Enter && eventArgs.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                viewModel.SubmitCustomPrompt();
                eventArgs.Handled = true;
                return;
            }

            if (eventArgs.Key == Key.Escape)
            {
                Dismiss();
                eventArgs.Handled = true;
                return;
            }

            base.OnKeyDown(eventArgs);
            return;
        }

        // A shortcut fires only with no Ctrl, Alt or Meta held, when the mapper recognises the key
        // symbol and the view model accepts the index. Otherwise the key falls through to
        // navigation; for example, Ctrl+1 skips the shortcut path.
        if (HasNoCommandModifiers(eventArgs.KeyModifiers)
            && PopupShortcutInputMapper.TryMap(eventArgs.KeySymbol, out var shortcutIndex)
            && viewModel.ExecuteShortcut(shortcutIndex))
        {
            eventArgs.Handled = true;
            return;
        }

        switch (eventArgs.Key)
        {
            case Key.Enter:
                viewModel.ExecuteSelected();
                eventArgs.Handled = true;
                break;
            case Key.Escape:
                Dismiss();
                eventArgs.Handled = true;
                break;
            case Key.Down:
                viewModel.MoveSelection(1);
                eventArgs.Handled = true;
                break;
            case Key.Up:
                viewModel.MoveSelection(-1);
                eventArgs.Handled = true;
                break;
            default:
                base.OnKeyDown(eventArgs);
                break;
        }
    }

    /// <summary>
    /// Shift is not in the mask, so Shift plus a key still counts as unmodified.
    /// </summary>
    private static bool HasNoCommandModifiers(KeyModifiers modifiers) =>
        (modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) == 0;

    private void OnDeactivated(object? sender, EventArgs eventArgs) => Dismiss();

    private void OnActivated(object? sender, EventArgs eventArgs)
    {
        // Reactivation leaves focus in the prompt box if it already has it.
        if (_customPromptBox?.IsFocused != true)
            _searchBox?.Focus();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(RewritePopupViewModel.IsCustomPromptExpanded)
            || sender is not RewritePopupViewModel viewModel)
        {
            return;
        }

        Height = viewModel.IsCustomPromptExpanded ? 620 : 500;
        // Posting runs the focus change after this notification handler returns, not during it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (viewModel.IsCustomPromptExpanded)
                _customPromptBox?.Focus();
            else
                _searchBox?.Focus();
        });
    }

    private void Dismiss()
    {
        // After Hide, IsVisible is false, so repeat calls such as Escape followed by deactivation
        // raise Dismissed once.
        if (!IsVisible)
            return;

        Hide();
        Dismissed?.Invoke(this, EventArgs.Empty);
    }
}
