/*
 * Builds the general settings page in code as a scrolling stack of header, appearance, startup, AI
 * provider and shortcut sections. Each section is assembled from small factory helpers for cards,
 * rows, separators, labels and combo boxes. Values reach the controls through reflection bindings
 * by property path or through translation keys, so the page works against whatever DataContext it
 * inherits. Sections may rebind that context to a child object such as "General", "AiProvider" or
 * "Shortcut", and every binding inside them then resolves against that object. Validation and
 * visibility come from boolean paths, some negated with a leading "!".
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Talrelix.Desktop.Localization;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Vector path data for the inline model refresh button's icon. CreateIcon parses it each time
    /// the page is built.
    /// </summary>
    private const string RefreshIconData = "M17.65,6.35 C16.2,4.9 14.21,4 12,4 C7.58,4 4,7.58 4,12 C4,16.42 7.58,20 12,20 C15.73,20 18.84,17.45 19.73,14 L17.65,14 C16.83,16.33 14.61,18 12,18 C8.69,18 6,15.31 6,12 C6,8.69 8.69,6 12,6 C13.66,6 15.14,6.69 16.22,7.78 L13,11 L20,11 L20,4 Z";
    /// <summary>
    /// Path data for the icon in the provider information banner, also parsed by CreateIcon.
    /// </summary>
    private const string InfoIconData = "M11,17H13V11H11V17M12,2A10,10 0 1,0 12,22A10,10 0 0,0 12,2M12,20A8,8 0 1,1 12,4A8,8 0 0,1 12,20M11,7H13V9H11V7Z";

    /// <summary>
    /// The order of the calls below is the on-screen order of the sections. The stack is wrapped in
    /// a ScrollViewer whose Auto visibility shows the vertical bar only when the sections are
    /// taller than the viewport.
    /// </summary>
    private Control BuildSettingsContent()
    {
        var page = new StackPanel
        {
            Spacing = 24,
            Margin = new Thickness(0, 0, 10, 0)
        };
        page.Children.Add(BuildHeaderSection());
        page.Children.Add(BuildAppearanceSection());
        page.Children.Add(BuildStartupSection());
        page.Children.Add(BuildProviderSection());
        page.Children.Add(BuildShortcutSection());

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = page
        };
    }

    /// <summary>
    /// Static and with no DataContext rebinding, because the header shows only translated text.
    /// </summary>
    private static Control BuildHeaderSection()
    {
        var header = new StackPanel { Spacing = 5 };
        header.Children.Add(CreateTranslatedText("Settings_Title", "page-title"));
        header.Children.Add(CreateTranslatedText("Settings_Subtitle", "page-subtitle"));
        return header;
    }

    private Control BuildAppearanceSection()
    {
        // The section's DataContext is rebound to the General object, so all three combo boxes
        // below bind their option lists and selected options against it.
        var section = CreateSection("Settings_Appearance", "General");

        var themeComboBox = CreateOptionComboBox("ThemeOptions", "SelectedThemeOption");
        themeComboBox.VerticalAlignment = VerticalAlignment.Center;
        // With the column spec "*,190", the label fills the remaining width and the combo box gets
        // a fixed 190 pixels. CreateOptionComboBox has already placed the combo box in column 1.
        var themeRow = CreateSettingRow("*,190");
        themeRow.Children.Add(CreateSettingLabel("Settings_Theme", "Settings_ThemeDescription"));
        themeRow.Children.Add(themeComboBox);

        var accentComboBox = CreateOptionComboBox("AccentColorOptions", "SelectedAccentColorOption");
        accentComboBox.VerticalAlignment = VerticalAlignment.Center;
        // Unlike the theme and language lists, accent options are drawn with a custom item
        // template.
        accentComboBox.ItemTemplate = CreateAccentColorItemTemplate();
        var accentRow = CreateSettingRow("*,190");
        accentRow.Children.Add(CreateSettingLabel("Settings_AccentColor", "Settings_AccentColorDescription"));
        accentRow.Children.Add(accentComboBox);

        var languageComboBox = CreateOptionComboBox("LanguageOptions", "SelectedLanguageOption");
        languageComboBox.VerticalAlignment = VerticalAlignment.Center;
        var languageRow = CreateSettingRow("*,190");
        languageRow.Children.Add(CreateSettingLabel("Settings_Language", "Settings_LanguageDescription"));
        languageRow.Children.Add(languageComboBox);

        var rows = new StackPanel();
        rows.Children.Add(themeRow);
        // Separators created with a null path have no visibility binding, which matches the three
        // rows here, none of which can hide.
        rows.Children.Add(CreateSeparator(null));
        rows.Children.Add(accentRow);
        rows.Children.Add(CreateSeparator(null));
        rows.Children.Add(languageRow);

        section.Children.Add(CreateCard(rows));
        return section;
    }

    private static Control BuildStartupSection()
    {
        var section = CreateSection("Settings_Startup", "General");
        // IsVisible is bound on the section itself. Its DataContext is already General, so the
        // path resolves there, and the whole section, title included, disappears when launch at
        // login is unavailable.
        BindPath(section, IsVisibleProperty, "IsLaunchAtLoginAvailable");

        var openLoginItemsButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };
        SetTranslated(openLoginItemsButton, ContentControl.ContentProperty, "Settings_OpenLoginItems");
        BindPath(openLoginItemsButton, Button.CommandProperty, "OpenLoginItemsSettingsCommand");
        // The button for opening the system login items appears only while approval is still
        // required.
        BindPath(openLoginItemsButton, IsVisibleProperty, "RequiresLaunchAtLoginApproval");
        openLoginItemsButton.Classes.Add("secondary");

        var label = new StackPanel { Spacing = 3 };
        label.Children.Add(CreateTranslatedText("Settings_LaunchAtLogin", "setting-name"));
        label.Children.Add(CreateTranslatedText("Settings_LaunchAtLoginDescription", "secondary", "setting-description"));
        // CreateBoundText pairs the message with its Has… flag, so the status line is hidden and
        // takes no space when there is nothing to report.
        label.Children.Add(CreateBoundText("LaunchAtLoginStatusMessage", "HasLaunchAtLoginStatusMessage", "secondary", "setting-description"));
        label.Children.Add(openLoginItemsButton);

        var launchToggle = new ToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(launchToggle, 1);
        BindPath(launchToggle, ToggleButton.IsCheckedProperty, "IsLaunchAtLoginEnabled");
        // The leading "!" negates the bound boolean, so the toggle is disabled while a
        // launch-at-login change is in progress.
        BindPath(launchToggle, IsEnabledProperty, "!IsLaunchAtLoginBusy");

        // With "*,Auto", the label column stretches and the toggle takes only its own width at the
        // right.
        var row = CreateSettingRow("*,Auto");
        row.Children.Add(label);
        row.Children.Add(launchToggle);

        section.Children.Add(CreateCard(row));
        return section;
    }

    private Control BuildProviderSection()
    {
        // This section is rebound to the AiProvider object. Every path in the provider rows, the
        // information banner and the action buttons resolves against it.
        var section = CreateSection("Settings_AIProvider", "AiProvider");

        var providerName = CreateTranslatedText("Settings_Provider", "setting-name");
        providerName.VerticalAlignment = VerticalAlignment.Center;

        var providerComboBox = CreateOptionComboBox("ProviderOptions", "SelectedProviderOption");
        // The translated placeholder shows only while no provider option is selected.
        SetTranslated(providerComboBox, ComboBox.PlaceholderTextProperty, "Provider_SelectProvider");
        providerComboBox.ItemTemplate = CreateProviderItemTemplate();

        var providerRow = CreateSettingRow("*,245");
        providerRow.Children.Add(providerName);
        providerRow.Children.Add(providerComboBox);

        // PasswordChar masks the stored key as it is typed. The placeholder is a literal string,
        // not a translation key.
        var apiKeyBox = new TextBox
        {
            PasswordChar = '●',
            PlaceholderText = "sk-…"
        };
        BindPath(apiKeyBox, TextBox.TextProperty, "ApiKey");
        BindInvalidClass(apiKeyBox, "IsApiKeyInvalid");

        var endpointBox = new TextBox { PlaceholderText = "http://localhost:1234/v1/" };
        BindPath(endpointBox, TextBox.TextProperty, "Endpoint");
        BindInvalidClass(endpointBox, "IsEndpointInvalid");

        var modelBox = new TextBox();
        BindPath(modelBox, TextBox.TextProperty, "Model");
        // The plain text box shows only when the provider has no model catalog.
        // BuildModelCatalogEditor shows exactly when it does, and both bind Model, so a value
        // entered in one remains when the other takes its place.
        BindPath(modelBox, IsVisibleProperty, "!UsesModelCatalog");
        BindInvalidClass(modelBox, "IsModelInvalid");
        BindPath(modelBox, TextBox.PlaceholderTextProperty, "ModelPlaceholder");

        var rows = new StackPanel();
        rows.Children.Add(providerRow);
        // Each separator is bound to the same path as the row after it, so a hidden row doesn't
        // leave a stray line.
        rows.Children.Add(CreateSeparator("UsesApiKey"));
        rows.Children.Add(CreateProviderRow("UsesApiKey", "Settings_APIKey", "IsApiKeyInvalid", "Provider_EnterKey", apiKeyBox));
        rows.Children.Add(CreateSeparator("UsesEndpoint"));
        rows.Children.Add(CreateProviderRow("UsesEndpoint", "Settings_Endpoint", "IsEndpointInvalid", "Provider_EnterEndpoint", endpointBox));
        rows.Children.Add(CreateSeparator("UsesModel"));
        // The model row receives two editors, and their opposite UsesModelCatalog bindings ensure
        // only one is visible at a time.
        rows.Children.Add(CreateProviderRow("UsesModel", "Settings_Model", "IsModelInvalid", "Provider_EnterModel", modelBox, BuildModelCatalogEditor()));

        section.Children.Add(CreateCard(rows));
        // The information banner and the action bar are added after the card, so they sit below it
        // but still inside the AiProvider context.
        section.Children.Add(BuildProviderInformation());
        section.Children.Add(BuildProviderActions());
        return section;
    }

    /// <summary>
    /// The combo box is editable, so the user can pick an entry from AvailableModels or type a
    /// name. Either way the value lands in Model through the Text binding.
    /// </summary>
    private static Control BuildModelCatalogEditor()
    {
        var modelComboBox = new ComboBox { IsEditable = true };
        BindPath(modelComboBox, ItemsControl.ItemsSourceProperty, "AvailableModels");
        BindPath(modelComboBox, ComboBox.TextProperty, "Model");
        BindInvalidClass(modelComboBox, "IsModelInvalid");
        BindPath(modelComboBox, ComboBox.PlaceholderTextProperty, "ModelPlaceholder");

        var refreshButton = new Button
        {
            Width = 30,
            MinWidth = 30,
            Height = 30,
            MinHeight = 30,
            CornerRadius = new CornerRadius(7),
            Content = CreateIcon(13, "TextSecondaryBrush", RefreshIconData)
        };
        Grid.SetColumn(refreshButton, 1);
        refreshButton.Classes.Add("icon-button");
        // This uses the same TestConfigurationCommand as the bottom test button.
        // ShowsInlineModelRefresh and ShowsBottomConnectionTest decide which of the two buttons
        // appears.
        BindPath(refreshButton, Button.CommandProperty, "TestConfigurationCommand");
        BindPath(refreshButton, IsVisibleProperty, "ShowsInlineModelRefresh");
        BindPath(refreshButton, IsEnabledProperty, "CanTestConfiguration");
        SetTranslated(refreshButton, ToolTip.TipProperty, "Provider_RefreshModels");
        // The button shows only an icon, so the translated tooltip and the automation name are its
        // only label.
        SetTranslated(refreshButton, AutomationProperties.NameProperty, "Provider_RefreshModels");

        var editor = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 7
        };
        // The whole editor, including the refresh button, is hidden when the provider has no model
        // catalog.
        BindPath(editor, IsVisibleProperty, "UsesModelCatalog");
        editor.Children.Add(modelComboBox);
        editor.Children.Add(refreshButton);
        return editor;
    }

    /// <summary>
    /// The banner is hidden when HasProviderInformation is false. Its background and border come
    /// from resource bindings, so they follow theme changes.
    /// </summary>
    private static Control BuildProviderInformation()
    {
        var infoIcon = CreateIcon(15, "AccentTextBrush", InfoIconData);
        infoIcon.HorizontalAlignment = HorizontalAlignment.Center;
        infoIcon.VerticalAlignment = VerticalAlignment.Center;

        var infoText = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(infoText, 1);
        BindPath(infoText, TextBlock.TextProperty, "ProviderInformation");
        infoText.Classes.Add("secondary");

        // The "18,*" spec gives the 15-pixel icon a fixed slot, and the wrapped text takes the
        // rest.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*"),
            ColumnSpacing = 9
        };
        content.Children.Add(infoIcon);
        content.Children.Add(infoText);

        var infoBorder = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = content
        };
        BindPath(infoBorder, IsVisibleProperty, "HasProviderInformation");
        BindResource(infoBorder, Border.BackgroundProperty, "SelectedBrush");
        BindResource(infoBorder, Border.BorderBrushProperty, "AccentSoftBrush");
        return infoBorder;
    }

    /// <summary>
    /// The grid uses the spec "*,Auto,Auto,Auto". Messages stretch in column 0, and the test,
    /// remove-key and save buttons take columns 1 to 3 through the column argument of
    /// CreateActionButton.
    /// </summary>
    private static Control BuildProviderActions()
    {
        var testMessage = CreateBoundText("ConfigurationTestMessage", "HasConfigurationTestMessage", "secondary");
        testMessage.FontSize = 10;
        var statusMessage = CreateBoundText("StatusMessage", "HasStatusMessage", "secondary");
        statusMessage.FontSize = 10;

        var messages = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        messages.Children.Add(testMessage);
        messages.Children.Add(statusMessage);

        var testButton = CreateActionButton("Provider_TestConnection", "secondary", "TestConfigurationCommand", 1);
        BindPath(testButton, IsVisibleProperty, "ShowsBottomConnectionTest");
        BindPath(testButton, IsEnabledProperty, "CanTestConfiguration");

        // The remove-key button is visible only for providers that use an API key, and enabled
        // only when a credential is already stored.
        var removeKeyButton = CreateActionButton("Settings_RemoveKey", "secondary", "DeleteCredentialCommand", 2);
        BindPath(removeKeyButton, IsVisibleProperty, "UsesApiKey");
        BindPath(removeKeyButton, IsEnabledProperty, "HasStoredCredential");

        var saveButton = CreateActionButton("Settings_SaveProvider", "primary", "SaveCommand", 3);
        // Saving is gated only by CanSave; the validation flags used by the rows above do not
        // disable it directly.
        BindPath(saveButton, IsEnabledProperty, "CanSave");

        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 9
        };
        actions.Children.Add(messages);
        actions.Children.Add(testButton);
        actions.Children.Add(removeKeyButton);
        actions.Children.Add(saveButton);
        return actions;
    }

    private Control BuildShortcutSection()
    {
        // A null path keeps the inherited DataContext for the section. The card below rebinds to
        // Shortcut instead, so the title stays outside that object.
        var section = CreateSection("Settings_Shortcut", null);

        var label = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Children.Add(CreateTranslatedText("Settings_GlobalShortcut", "setting-name"));
        // Unlike CreateBoundText, these two message lines carry no visibility binding; they wrap
        // at a 480-pixel maximum width.
        label.Children.Add(CreateShortcutMessage("StatusMessage"));
        label.Children.Add(CreateShortcutMessage("CaptureMessage"));

        var shortcutText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };
        BindPath(shortcutText, TextBlock.TextProperty, "DisplayText");
        BindResource(shortcutText, TextBlock.ForegroundProperty, "AccentTextBrush");

        var shortcutChip = new Border { Child = shortcutText };
        shortcutChip.Classes.Add("shortcut-chip");

        var resetButton = new Button();
        SetTranslated(resetButton, ContentControl.ContentProperty, "Shortcut_ResetDefault");
        resetButton.Classes.Add("secondary");
        BindPath(resetButton, Button.CommandProperty, "ResetToDefaultCommand");

        var recordButton = new Button();
        BindPath(recordButton, ContentControl.ContentProperty, "RecordButtonText");
        recordButton.Classes.Add("secondary");
        // Recording is started by the window's click handler, not by a bound command, because that
        // handler also requests keyboard focus for the window.
        recordButton.Click += OnRecordShortcutClick;

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(controls, 1);
        controls.Children.Add(shortcutChip);
        controls.Children.Add(resetButton);
        controls.Children.Add(recordButton);

        var row = CreateSettingRow("*,Auto");
        row.Children.Add(label);
        row.Children.Add(controls);

        var card = CreateCard(row);
        // The binding on DataContext resolves against the section's inherited context. Everything
        // inside the card then resolves against the Shortcut object, including DisplayText,
        // RecordButtonText and ResetToDefaultCommand.
        BindPath(card, DataContextProperty, "Shortcut");
        section.Children.Add(card);
        return section;
    }

    /// <summary>
    /// The translated title is added first, so it sits above whatever the caller appends. A null
    /// path leaves the inherited DataContext untouched.
    /// </summary>
    private static StackPanel CreateSection(string titleKey, string? dataContextPath)
    {
        var section = new StackPanel { Spacing = 10 };
        if (dataContextPath is not null)
        {
            BindPath(section, DataContextProperty, dataContextPath);
        }

        section.Children.Add(CreateTranslatedText(titleKey, "group-title"));
        return section;
    }

    /// <summary>
    /// This overload sets zero padding and no shadow, unlike CreateCard(double, Control) used for
    /// the sidebar. The "card" class supplies the rest of the look.
    /// </summary>
    private static Border CreateCard(Control child)
    {
        var card = new Border
        {
            Padding = new Thickness(0),
            Child = child
        };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// With a path, the separator hides whenever that boolean is false; with null, it is always
    /// shown.
    /// </summary>
    private static Border CreateSeparator(string? visibilityPath)
    {
        var separator = new Border();
        separator.Classes.Add("separator");
        if (visibilityPath is not null)
        {
            BindPath(separator, IsVisibleProperty, visibilityPath);
        }

        return separator;
    }

    /// <summary>
    /// The column spec is parsed by ColumnDefinitions; for example, "*,245" means a stretching
    /// label column and a fixed 245-pixel editor column. Callers must set the column of any child
    /// that belongs in column 1.
    /// </summary>
    private static Grid CreateSettingRow(string columns)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(columns),
            ColumnSpacing = 24
        };
        row.Classes.Add("setting-row");
        return row;
    }

    private static StackPanel CreateSettingLabel(string nameKey, string descriptionKey)
    {
        var label = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Children.Add(CreateTranslatedText(nameKey, "setting-name"));
        label.Children.Add(CreateTranslatedText(descriptionKey, "secondary", "setting-description"));
        return label;
    }

    /// <summary>
    /// The combo box is always placed in column 1 of a setting row; the caller adds the label for
    /// column 0.
    /// </summary>
    private static ComboBox CreateOptionComboBox(string itemsPath, string selectedPath)
    {
        var comboBox = new ComboBox();
        Grid.SetColumn(comboBox, 1);
        BindPath(comboBox, ItemsControl.ItemsSourceProperty, itemsPath);
        BindPath(comboBox, SelectingItemsControl.SelectedItemProperty, selectedPath);
        return comboBox;
    }

    /// <summary>
    /// The editors go into column 1 in the order given, followed by the validation message. The
    /// name turns "invalid" and the message appears from the same invalidPath, and the whole row
    /// hides when visibilityPath is false.
    /// </summary>
    private static Grid CreateProviderRow(string visibilityPath, string nameKey, string invalidPath, string messageKey, params Control[] editors)
    {
        var row = CreateSettingRow("*,245");
        BindPath(row, IsVisibleProperty, visibilityPath);

        var name = CreateTranslatedText(nameKey, "setting-name");
        BindInvalidClass(name, invalidPath);
        name.VerticalAlignment = VerticalAlignment.Center;

        var message = CreateTranslatedText(messageKey, "validation-message");
        BindPath(message, IsVisibleProperty, invalidPath);
        message.TextWrapping = TextWrapping.Wrap;

        var editorPanel = new StackPanel { Spacing = 4 };
        Grid.SetColumn(editorPanel, 1);
        editorPanel.Children.AddRange(editors);
        editorPanel.Children.Add(message);

        row.Children.Add(name);
        row.Children.Add(editorPanel);
        return row;
    }

    /// <summary>
    /// The column index positions the button in the action grid, whose first column holds the
    /// messages.
    /// </summary>
    private static Button CreateActionButton(string contentKey, string className, string commandPath, int column)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        SetTranslated(button, ContentControl.ContentProperty, contentKey);
        button.Classes.Add(className);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// The foreground is a resource binding so the icon recolours with the theme. Geometry.Parse
    /// runs on every call, so each icon gets its own geometry.
    /// </summary>
    private static PathIcon CreateIcon(double size, string foregroundKey, string data)
    {
        var icon = new PathIcon
        {
            Width = size,
            Height = size
        };
        BindResource(icon, TemplatedControl.ForegroundProperty, foregroundKey);
        icon.Data = Geometry.Parse(data);
        return icon;
    }

    /// <summary>
    /// The style classes are added in the order given, for example "secondary" and then
    /// "setting-description".
    /// </summary>
    private static TextBlock CreateTranslatedText(string key, params string[] classes)
    {
        var textBlock = new TextBlock();
        SetTranslated(textBlock, TextBlock.TextProperty, key);
        textBlock.Classes.AddRange(classes);
        return textBlock;
    }

    private static TextBlock CreateBoundText(string textPath, string visibilityPath, params string[] classes)
    {
        var textBlock = new TextBlock();
        BindPath(textBlock, TextBlock.TextProperty, textPath);
        BindPath(textBlock, IsVisibleProperty, visibilityPath);
        textBlock.Classes.AddRange(classes);
        textBlock.TextWrapping = TextWrapping.Wrap;
        return textBlock;
    }

    private static TextBlock CreateShortcutMessage(string textPath)
    {
        var textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 480
        };
        BindPath(textBlock, TextBlock.TextProperty, textPath);
        textBlock.Classes.Add("secondary");
        textBlock.Classes.Add("setting-description");
        return textBlock;
    }

    /// <summary>
    /// TranslateExtension is given a service provider that exposes the target and property. If it
    /// returns a binding, the property is bound to it. Any other result is set once as a plain
    /// value.
    /// </summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TranslateExtension(key).ProvideValue(new ValueTargetProvider(target, property));
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        target.Bind(property, new ReflectionBinding(path));
    }

    /// <summary>
    /// BindClass adds the "invalid" style class while the path is true and removes it while false.
    /// </summary>
    private static void BindInvalidClass(StyledElement element, string path)
    {
        element.BindClass("invalid", new ReflectionBinding(path), null);
    }

    /// <summary>
    /// A minimal service provider for markup extensions. It answers only requests for
    /// IProvideValueTarget, returning itself, and returns null for any other service type.
    /// </summary>
    private sealed class ValueTargetProvider : IServiceProvider, IProvideValueTarget
    {
        public ValueTargetProvider(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType)
        {
            return serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }
}
