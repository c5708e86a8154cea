/*
 * Tests the settings window through DesktopHarness in four ways: opening on each section and
 * switching with SelectSection, exporting actions from one harness and importing them into
 * another, refusing a damaged import file, and retranslating an already open window when the
 * language changes. Each test waits for ReadySettingsAsync before it touches the view model's
 * sections.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;

namespace Talrelix.Desktop.Tests;

public sealed class SettingsWindowTests
{
    [AvaloniaTheory]
    [InlineData("Settings")]
    [InlineData("Actions")]
    [InlineData("License")]
    [InlineData("About")]
    public async Task Settings_window_opens_on_the_requested_section_and_SelectSection_switches_it(string sectionId)
    {
        using var harness = new DesktopHarness();

        harness.Get<IWindowManager>().ShowSettings(sectionId);
        var viewModel = await harness.ReadySettingsAsync();
        var window = Assert.IsType<SettingsWindow>(harness.Lifetime.MainWindow);
        AssertShows(window, viewModel, sectionId);

        // The test switches to a section different from the one it opened. About goes to Actions,
        // and every other section goes to About.
        var other = sectionId == "About" ? "Actions" : "About";
        viewModel.SelectSection(other);
        AssertShows(window, viewModel, other);
    }

    [AvaloniaFact]
    public async Task Actions_exported_from_one_settings_window_import_into_another()
    {
        using var source = new DesktopHarness();
        await source.SaveActionsAsync("Polish", "Translate");
        var exporter = await source.ReadySettingsAsync();
        using var file = new MemoryStream();
        await exporter.ExportActionsToFileAsync(file);

        using var target = new DesktopHarness();
        await target.SaveActionsAsync("Shorten");
        var importer = await target.ReadySettingsAsync();
        // The export stream is rewound, and the import reads a separate stream over a copy of its
        // bytes.
        file.Position = 0;
        await importer.ImportActionsAsync(new MemoryStream(file.ToArray()));

        var saved = (await target.Settings.LoadAsync()).Actions.OrderBy(action => action.Order).Select(action => action.Name);
        // Imported actions follow the target's existing action, in the order they were exported,
        // giving three in all.
        Assert.Equal(["Shorten", "Polish", "Translate"], saved);
        Assert.Equal(3, ActionsPage(importer).Actions.Count);
    }

    [AvaloniaFact]
    public async Task Importing_a_damaged_file_reports_it_and_keeps_the_actions()
    {
        using var harness = new DesktopHarness();
        await harness.SaveActionsAsync("Shorten");
        var viewModel = await harness.ReadySettingsAsync();

        await viewModel.ImportActionsAsync(new MemoryStream(Encoding.UTF8.GetBytes("{ damaged")));

        // Formatting the message with an empty detail leaves its fixed prefix, so the check holds
        // whatever the parse error says.
        Assert.StartsWith(AppLocalizer.Format("Actions_ImportFailed", string.Empty), ActionsPage(viewModel).TransferStatusMessage);
        // The failed import leaves the saved actions unchanged.
        Assert.Equal(["Shorten"], (await harness.Settings.LoadAsync()).Actions.Select(action => action.Name));
    }

    [AvaloniaFact]
    public async Task Choosing_a_language_in_settings_retranslates_an_open_window()
    {
        using var harness = new DesktopHarness();
        var viewModel = await harness.ReadySettingsAsync();
        var window = new TextSelectionPermissionWindow(
            new TextSelectionPermissionViewModel(DesktopHarness.Unavailable<Talrelix.Core.Abstractions.ITextSelectionPermissionSettings>()));
        window.Show();
        const string key = "Mac_AccessibilityRequiredTitle";
        var english = AppLocalizer.Get(key, "en");
        var french = AppLocalizer.Get(key, "fr");
        Assert.NotEqual(english, french);
        // Single requires exactly one TextBlock showing the English title. That block is the one
        // whose text must change.
        var title = window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == english);

        try
        {
            // The language is changed through the General page of the settings, which must also
            // reach a window the settings window does not own.
            viewModel.General!.SelectedLanguage = LanguagePreference.French;
            await DesktopHarness.WaitForAsync(() => title.Text == french ? title : null);
            Assert.Equal(AppLocalizer.Get("Navigation_About", "fr"), viewModel.Sections.Single(section => section.Id == "About").Title);
        }
        finally
        {
            // English is restored in the finally block because the language change reaches other
            // windows and would otherwise carry over into later tests.
            harness.Get<IApplicationLanguageService>().Apply(LanguagePreference.English);
            window.Close();
        }
    }

    private static ActionsSettingsViewModel ActionsPage(SettingsWindowViewModel viewModel) =>
        Assert.IsType<ActionsSettingsViewModel>(viewModel.Sections.Single(section => section.Id == "Actions").Content);

    private static void AssertShows(SettingsWindow window, SettingsWindowViewModel viewModel, string sectionId)
    {
        // Draining the dispatcher lets the bindings catch up with the selection before the visual
        // tree is inspected.
        Dispatcher.UIThread.RunJobs();
        var section = viewModel.SelectedSection;
        Assert.Equal(sectionId, section?.Id);
        // The navigation list's selected item must be the very same section object.
        Assert.Same(section, window.GetVisualDescendants().OfType<ListBox>().Single().SelectedItem);
        // The content control that holds this section's content must have a presenter child, which
        // shows the page was actually built into the tree.
        var host = window.GetVisualDescendants().OfType<ContentControl>().Single(control => ReferenceEquals(control.Content, section!.Content));
        Assert.NotNull(host.Presenter?.Child);
    }
}
