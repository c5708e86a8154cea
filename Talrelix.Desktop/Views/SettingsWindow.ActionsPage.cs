/*
 * Builds the actions settings page in code and wires its import and export buttons to file
 * pickers. BuildActionsPage lays out a header with preview and add buttons, a scrolling area
 * holding either an empty-state card or the list of action cards plus a list of examples, and a
 * footer with a transfer status line. Its bindings resolve by name against the page's data
 * context, while text is localized through SetTranslated, which binds or sets a value depending on
 * what the translation extension returns. Export and import take the window's
 * SettingsWindowViewModel, show a JSON file picker, and hand the opened stream to the view model.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Talrelix.Core.Localization;
using Talrelix.Desktop.Localization;
using Talrelix.Desktop.ViewModels;
using FluentTheme = Avalonia.Themes.Fluent.FluentTheme;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The returned page does not set its own data context; bound names such as Actions, HasActions
    /// and Examples are looked up on whatever context it inherits.
    /// </summary>
    private Control BuildActionsPage(IServiceProvider serviceProvider)
    {
        // Row 0 holds the header, row 1 is a fixed 20-unit gap, row 2 gives the scroll area all
        // remaining height, and row 3 holds the footer.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,20,*,Auto")
        };

        // The title takes the spare width in column 0, pushing the preview and add buttons to the
        // right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10
        };
        root.Children.Add(header);

        var titlePanel = new StackPanel { Spacing = 5 };
        header.Children.Add(titlePanel);
        titlePanel.Children.Add(CreateTranslatedText("Navigation_Actions", "page-title", serviceProvider));
        titlePanel.Children.Add(CreateTranslatedText("Actions_Subtitle", "page-subtitle", serviceProvider));

        var previewButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(previewButton, 1);
        SetTranslated(previewButton, ContentControl.ContentProperty, "Actions_PreviewPopup", serviceProvider);
        previewButton.Classes.Add("secondary");
        // Reflection bindings resolve the command by name at runtime, so a renamed view model
        // member leaves the button without a command rather than failing to build.
        previewButton.Bind(Button.CommandProperty, new ReflectionBinding("PreviewCommand"));
        header.Children.Add(previewButton);

        var addButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(addButton, 2);
        SetTranslated(addButton, ContentControl.ContentProperty, "Actions_NewAction", serviceProvider);
        addButton.Classes.Add("primary");
        addButton.Bind(Button.CommandProperty, new ReflectionBinding("AddCommand"));
        header.Children.Add(addButton);

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scrollViewer, 2);
        root.Children.Add(scrollViewer);

        // The right margin of 10 keeps the cards clear of the vertical scroll bar.
        var content = new StackPanel
        {
            Spacing = 20,
            Margin = new Thickness(0, 0, 10, 0)
        };
        scrollViewer.Content = content;

        var emptyCard = new Border { Padding = new Thickness(18) };
        emptyCard.Classes.Add("card");
        // The empty card and the action list are shown by the separate HasNoActions and HasActions
        // values, so the view model must keep them opposite to avoid showing both or neither.
        emptyCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasNoActions"));
        content.Children.Add(emptyCard);

        var emptyGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*"),
            ColumnSpacing = 12
        };
        emptyCard.Child = emptyGrid;

        var iconBadge = new Border
        {
            Width = 40,
            Height = 40,
            Child = new TextBlock
            {
                Text = "＋",
                Foreground = Brushes.White,
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        iconBadge.Classes.Add("icon-badge");
        emptyGrid.Children.Add(iconBadge);

        var emptyTextPanel = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(emptyTextPanel, 1);
        emptyGrid.Children.Add(emptyTextPanel);

        var noActionsText = CreateTranslatedText("Actions_NoActions", null, serviceProvider);
        noActionsText.FontWeight = FontWeight.SemiBold;
        noActionsText.FontSize = 12;
        emptyTextPanel.Children.Add(noActionsText);

        var noActionsDescription = CreateTranslatedText("Actions_NoActionsDescription", "secondary", serviceProvider);
        noActionsDescription.FontSize = 10;
        emptyTextPanel.Children.Add(noActionsDescription);

        // The template ignores its item argument and builds a new card per item, which gets its
        // bindings from the item it is created for.
        var actionsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildActionItem(serviceProvider))
        };
        actionsList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Actions"));
        actionsList.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasActions"));
        content.Children.Add(actionsList);

        var examplesPanel = new StackPanel { Spacing = 9 };
        content.Children.Add(examplesPanel);

        var examplesHeader = new StackPanel { Spacing = 4 };
        examplesPanel.Children.Add(examplesHeader);
        examplesHeader.Children.Add(CreateTranslatedText("Actions_Examples", "group-title", serviceProvider));

        var examplesDescription = CreateTranslatedText("Actions_ExamplesDescription", "secondary", serviceProvider);
        examplesDescription.FontSize = 10;
        examplesHeader.Children.Add(examplesDescription);

        // Example rows come from a separate row builder rather than from BuildActionItem, so they
        // do not get the reorder handle or enable switch.
        var examplesList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control?)RowTemplates.BuildAddableRow(serviceProvider))
        };
        examplesList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Examples"));
        examplesPanel.Children.Add(examplesList);

        // Status text takes column 0 and wraps, so a long message grows downward instead of
        // crowding the import and export buttons.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 9,
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        var statusText = new TextBlock
        {
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The message is hidden whenever HasTransferStatusMessage is false, even if the text
        // itself is not empty.
        statusText.Bind(TextBlock.TextProperty, new ReflectionBinding("TransferStatusMessage"));
        statusText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasTransferStatusMessage"));
        statusText.Classes.Add("secondary");
        footer.Children.Add(statusText);

        var importButton = new Button();
        Grid.SetColumn(importButton, 1);
        SetTranslated(importButton, ContentControl.ContentProperty, "Actions_Import", serviceProvider);
        importButton.Classes.Add("secondary");
        // Import and export use click handlers rather than commands because they need the window's
        // storage provider to show pickers.
        importButton.Click += OnImportActionsClick;
        footer.Children.Add(importButton);

        var exportButton = new Button();
        Grid.SetColumn(exportButton, 2);
        SetTranslated(exportButton, ContentControl.ContentProperty, "Actions_Export", serviceProvider);
        exportButton.Classes.Add("secondary");
        exportButton.Click += OnExportActionsClick;
        footer.Children.Add(exportButton);

        return root;
    }

    /// <summary>
    /// Creates a text block with localized text and, when a class name is given, adds that one
    /// style class.
    /// </summary>
    private static TextBlock CreateTranslatedText(string key, string? styleClass, IServiceProvider serviceProvider)
    {
        var textBlock = new TextBlock();
        SetTranslated(textBlock, TextBlock.TextProperty, key, serviceProvider);
        if (styleClass is not null)
        {
            textBlock.Classes.Add(styleClass);
        }

        return textBlock;
    }

    /// <summary>
    /// The translation extension may yield a binding, which is attached so the property follows
    /// whatever that binding tracks; any other value is set once and does not update later.
    /// </summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new TranslateExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Does nothing when the window's data context is not the settings view model or when the user
    /// cancels the save dialog.
    /// </summary>
    private async void OnExportActionsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel viewModel)
        {
            return;
        }

        // The view model's default name is cleaned of invalid characters before the .json suffix
        // is added.
        var suggestedFileName = SanitizeFileName(viewModel.GetDefaultExportFileName()) + ".json";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = AppLocalizer.Get("Actions_ExportDialogTitle"),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "json",
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(AppLocalizer.Get("Actions_ExportFileTypeJson"))
                {
                    Patterns = ["*.json"]
                }
            ]
        });

        // A null result means the dialog was closed without choosing a file.
        if (file is null)
        {
            return;
        }

        // The stream is disposed only after the view model finishes writing, so the export must
        // complete within this call.
        await using var stream = await file.OpenWriteAsync();
        await viewModel.ExportActionsToFileAsync(stream);
    }

    /// <summary>
    /// Lets the user pick a single JSON file and passes its contents to the view model for import.
    /// </summary>
    private async void OnImportActionsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel viewModel)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = AppLocalizer.Get("Actions_ImportDialogTitle"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(AppLocalizer.Get("Actions_ImportFileTypeJson"))
                {
                    Patterns = ["*.json"]
                }
            ]
        });

        // Treats both a null result and an empty selection as a cancelled dialog.
        if (files is not { Count: > 0 })
        {
            return;
        }

        // Only the first file is used, which matches AllowMultiple being false.
        await using var stream = await files[0].OpenReadAsync();
        await viewModel.ImportActionsAsync(stream);
    }

    /// <summary>
    /// Replaces each character that the platform forbids in file names with an underscore, then
    /// trims surrounding whitespace.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // For example "My/Actions " becomes "My_Actions" after replacement and trimming.
        var sanitized = new string(fileName
            .Select(c => invalidChars.Contains(c) ? '_' : c)
            .ToArray())
            .Trim();

        // A name that is empty or only whitespace after cleaning falls back to "transfer_actions",
        // so the picker always gets a usable suggestion.
        return string.IsNullOrWhiteSpace(sanitized)
            ? "transfer_actions"
            : sanitized;
    }

}
