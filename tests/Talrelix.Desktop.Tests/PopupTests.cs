/*
 * Tests the rewrite popup with real keyboard input on the headless platform. Typing into the
 * focused search box narrows the list to the matching actions. A digit key then picks the action
 * at that position in the filtered list and raises ActionSelected.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Talrelix.Core.Models;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;

namespace Talrelix.Desktop.Tests;

public sealed class PopupTests
{
    [AvaloniaFact]
    public async Task Popup_filters_by_search_text_and_runs_the_action_picked_by_digit_key()
    {
        using var harness = new DesktopHarness();
        await harness.SaveActionsAsync("Fix grammar", "Translate to French", "Translate to German");
        var popup = new RewritePopupViewModel(harness.Settings);
        var window = new RewritePopupWindow(popup);
        RewriteAction? chosen = null;
        popup.ActionSelected += (_, action) => chosen = action;
        await popup.LoadAsync("some selected text");
        window.Show();
        // The search box must have focus, because KeyTextInput goes to the focused control.
        window.FindControl<TextBox>("SearchBox")!.Focus();

        window.KeyTextInput("translate");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Translate to French", "Translate to German"], popup.Actions.Select(item => item.Action.Name));

        // Digit 2 picks the second of the two filtered actions, German, not the second saved
        // action.
        window.KeyPress(Key.D2, RawInputModifiers.None, PhysicalKey.Digit2, "2");
        Assert.Equal("Translate to German", chosen?.Name);
        window.Close();
    }
}
