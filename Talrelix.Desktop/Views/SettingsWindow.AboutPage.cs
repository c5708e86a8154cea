/*
 * Builds the About page of the settings window in code: a header row above a scrolling, centered
 * column of cards. Nearly every control takes its text, visibility, enablement or command from
 * BindTo calls naming properties of its data context, which OnShowFeedbackClick expects to be an
 * AboutSettingsViewModel, so the page keeps no state of its own. Fixed labels come from Translate,
 * which resolves localization keys through the given service provider, and colors from theme
 * resources through BindResource. Link rows and feedback category entries are produced by item
 * templates built with BuildAboutLinkItem and BuildFeedbackCategoryItem. The debug panels, crash
 * confirmation and feedback form are always in the tree and appear only when their bound flags are
 * true.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Talrelix.Desktop.Localization;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Click handler for the feedback row; it reads the view model from the clicked control's
    /// DataContext, does nothing when that is not an AboutSettingsViewModel, and executes the
    /// command with a null parameter.
    /// </summary>
    private void OnShowFeedbackClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AboutSettingsViewModel viewModel)
        {
            viewModel.ShowFeedbackCommand.Execute(null);
        }
    }

    private Control BuildAboutPage(IServiceProvider serviceProvider)
    {
        // Row 0 sizes to the header; row 1 takes the remaining height for the scroll area.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        // Gives the page its own name scope, in which the named controls below are registered.
        var nameScope = new NameScope();
        NameScope.SetNameScope(root, nameScope);

        // Header
        var header = new StackPanel { Spacing = 5 };
        var pageTitle = new TextBlock { Classes = { "page-title" } };
        // The title reuses the navigation key, so it matches the section name shown in the
        // window's navigation.
        Translate(pageTitle, TextBlock.TextProperty, "Navigation_About", serviceProvider);
        header.Children.Add(pageTitle);
        var pageSubtitle = new TextBlock { Classes = { "page-subtitle" } };
        Translate(pageSubtitle, TextBlock.TextProperty, "About_Subtitle", serviceProvider);
        header.Children.Add(pageSubtitle);
        root.Children.Add(header);

        // Scrollbar appears only when content overflows; the top margin of 20 separates the scroll
        // area from the header.
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 20, 0, 0)
        };
        Grid.SetRow(scrollViewer, 1);
        root.Children.Add(scrollViewer);

        // All cards share this column, capped at 560 wide and centered, with a right margin of 10.
        var content = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        scrollViewer.Content = content;

        // Application card
        var appCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(24)
        };
        content.Children.Add(appCard);
        var appPanel = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        appCard.Child = appPanel;

        // The asset stream is disposed when the method returns, after the Bitmap has been created
        // from it.
        using var logoStream = AssetLoader.Open(new Uri("avares://Talrelix.Desktop/Assets/Talrelix.png"));
        var logo = new Image
        {
            Width = 88,
            Height = 88,
            VerticalAlignment = VerticalAlignment.Center,
            Source = new Bitmap(logoStream)
        };
        // High-quality interpolation is used when the image is scaled to 88 by 88.
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        appPanel.Children.Add(logo);

        var applicationName = new TextBlock
        {
            FontSize = 25,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = -0.45,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindTo(applicationName, TextBlock.TextProperty, "ApplicationName");
        appPanel.Children.Add(applicationName);

        var versionLabel = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindTo(versionLabel, TextBlock.TextProperty, "VersionLabel");
        appPanel.Children.Add(versionLabel);

        var checkForUpdatesButton = new Button
        {
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 31,
            Padding = new Thickness(12, 5, 12, 5)
        };
        // The label is translated while visibility and command both come from the view model.
        Translate(checkForUpdatesButton, ContentControl.ContentProperty, "Update_CheckNow", serviceProvider);
        BindTo(checkForUpdatesButton, Visual.IsVisibleProperty, "CanCheckForUpdates");
        BindTo(checkForUpdatesButton, Button.CommandProperty, "CheckForUpdatesCommand");
        appPanel.Children.Add(checkForUpdatesButton);

        var updateStatus = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        BindTo(updateStatus, TextBlock.TextProperty, "UpdateStatus");
        BindTo(updateStatus, Visual.IsVisibleProperty, "HasUpdateStatus");
        // Update status text uses the danger brush and is shown only while HasUpdateStatus is
        // true.
        BindResource(updateStatus, TextBlock.ForegroundProperty, "DangerTextBrush");
        appPanel.Children.Add(updateStatus);

        // The badge is shown only while IsSupporter is true.
        var supporterBadge = new SupporterBadge
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindTo(supporterBadge, Visual.IsVisibleProperty, "IsSupporter");
        appPanel.Children.Add(supporterBadge);

        var description = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 460,
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindTo(description, TextBlock.TextProperty, "Description");
        appPanel.Children.Add(description);

        // Links and menu rows
        var menuPanel = new StackPanel { Spacing = 0 };
        content.Children.Add(menuPanel);

        var links = new ItemsControl();
        BindTo(links, ItemsControl.ItemsSourceProperty, "Links");
        // The style targets every ContentPresenter inside the links control, which gives each item
        // a bottom margin of 9, the same spacing used below the rate row.
        links.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 9)) }
        });
        // The template ignores its data and namescope arguments; each row is built fresh and gets
        // its values from bindings to its AboutLinkItem.
        links.ItemTemplate = new FuncDataTemplate<AboutLinkItem>((_, _) => BuildAboutLinkItem(serviceProvider));
        menuPanel.Children.Add(links);

        var rateButton = new Button
        {
            Classes = { "about-menu-row" },
            Margin = new Thickness(0, 0, 0, 9)
        };
        // Visibility and enablement both follow CanRequestStoreReview, so the row is hidden and
        // inert together.
        BindTo(rateButton, Visual.IsVisibleProperty, "CanRequestStoreReview");
        BindTo(rateButton, InputElement.IsEnabledProperty, "CanRequestStoreReview");
        BindTo(rateButton, Button.CommandProperty, "RateCommand");
        // Three columns: 24 for the icon, the text filling the middle, 18 for the trailing icon,
        // with 12 between; the feedback row and link items repeat this layout.
        var rateGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*,18"),
            ColumnSpacing = 12
        };
        rateButton.Content = rateGrid;
        var rateIcon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Data = Geometry.Parse("M12,17.27L18.18,21L16.54,13.97L22,9.24L14.81,8.62L12,2L9.19,8.62L2,9.24L7.45,13.97L5.82,21L12,17.27Z")
        };
        // Icon colors come from theme resources rather than fixed values.
        BindResource(rateIcon, TemplatedControl.ForegroundProperty, "AccentTextBrush");
        rateGrid.Children.Add(rateIcon);
        var rateText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rateText, 1);
        BindTo(rateText, TextBlock.TextProperty, "RateButtonText");
        rateGrid.Children.Add(rateText);
        var rateExternalIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = Geometry.Parse("M14,3H21V10H19V6.41L10.41,15L9,13.59L17.59,5H14V3Z")
        };
        Grid.SetColumn(rateExternalIcon, 2);
        BindResource(rateExternalIcon, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
        rateGrid.Children.Add(rateExternalIcon);
        menuPanel.Children.Add(rateButton);

        // Setting Name alone does not add the button to nameScope; the Register call below is what
        // makes it findable by that name.
        var feedbackButton = new Button
        {
            Classes = { "about-menu-row" },
            Name = "AboutFeedbackButton"
        };
        nameScope.Register("AboutFeedbackButton", feedbackButton);
        // Enabled only while IsDiagnosticsEnabled, the same flag that enables the feedback form it
        // opens.
        BindTo(feedbackButton, InputElement.IsEnabledProperty, "IsDiagnosticsEnabled");
        // Uses a Click handler instead of a command binding; see OnShowFeedbackClick.
        feedbackButton.Click += OnShowFeedbackClick;
        var feedbackGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*,18"),
            ColumnSpacing = 12
        };
        feedbackButton.Content = feedbackGrid;
        var feedbackIcon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Data = Geometry.Parse("M9,22C8.45,22 8,21.55 8,21V18H5C3.34,18 2,16.66 2,15V5C2,3.34 3.34,2 5,2H19C20.66,2 22,3.34 22,5V15C22,16.66 20.66,18 19,18H13.9L10.2,21.7C9.88,21.89 9.5,22 9,22M10,16V19.08L13.08,16H19C19.55,16 20,15.55 20,15V5C20,4.45 19.55,4 19,4H5C4.45,4 4,4.45 4,5V15C4,15.55 4.45,16 5,16H10Z")
        };
        BindResource(feedbackIcon, TemplatedControl.ForegroundProperty, "AccentTextBrush");
        feedbackGrid.Children.Add(feedbackIcon);
        var feedbackText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(feedbackText, 1);
        Translate(feedbackText, TextBlock.TextProperty, "About_SendFeedback", serviceProvider);
        feedbackGrid.Children.Add(feedbackText);
        var feedbackChevron = new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = Geometry.Parse("M9.29,6.71L13.58,11L9.29,15.29L10.7,16.7L16.4,11L10.7,5.3L9.29,6.71Z")
        };
        Grid.SetColumn(feedbackChevron, 2);
        BindResource(feedbackChevron, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
        feedbackGrid.Children.Add(feedbackChevron);
        menuPanel.Children.Add(feedbackButton);

        // Debug tools
        var testRatingButton = new Button
        {
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 31,
            Padding = new Thickness(12, 5, 12, 5)
        };
        // Shown only when IsDebugBuild is true; its command opens the rating prompt.
        Translate(testRatingButton, ContentControl.ContentProperty, "About_TestRatingPrompt", serviceProvider);
        BindTo(testRatingButton, Visual.IsVisibleProperty, "IsDebugBuild");
        BindTo(testRatingButton, Button.CommandProperty, "ShowRatingPromptCommand");
        content.Children.Add(testRatingButton);

        // Named and registered like the feedback button, and visible only while
        // IsDebugAppUpdateAvailable.
        var debugUpdatePanel = new Border
        {
            Name = "DebugUpdatePreviewPanel",
            Classes = { "card" },
            Padding = new Thickness(16)
        };
        nameScope.Register("DebugUpdatePreviewPanel", debugUpdatePanel);
        BindTo(debugUpdatePanel, Visual.IsVisibleProperty, "IsDebugAppUpdateAvailable");
        var debugUpdateStack = new StackPanel { Spacing = 10 };
        debugUpdatePanel.Child = debugUpdateStack;
        var debugUpdateTexts = new StackPanel { Spacing = 4 };
        var debugUpdateTitle = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        Translate(debugUpdateTitle, TextBlock.TextProperty, "About_DebugUpdateTitle", serviceProvider);
        debugUpdateTexts.Children.Add(debugUpdateTitle);
        var debugUpdateDescription = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        Translate(debugUpdateDescription, TextBlock.TextProperty, "About_DebugUpdateDescription", serviceProvider);
        debugUpdateTexts.Children.Add(debugUpdateDescription);
        debugUpdateStack.Children.Add(debugUpdateTexts);

        // Two equal columns hold the two simulate buttons side by side, 8 apart.
        var debugUpdateButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        var simulateUpdateButton = new Button
        {
            Name = "DebugSimulateUpdateButton",
            Classes = { "secondary" }
        };
        nameScope.Register("DebugSimulateUpdateButton", simulateUpdateButton);
        Translate(simulateUpdateButton, ContentControl.ContentProperty, "About_DebugUpdateButton", serviceProvider);
        // Each simulate button binds its own command; the first goes in column 0 by default.
        BindTo(simulateUpdateButton, Button.CommandProperty, "SimulateUpdateCommand");
        debugUpdateButtons.Children.Add(simulateUpdateButton);
        var simulateImportantUpdateButton = new Button
        {
            Name = "DebugSimulateImportantUpdateButton",
            Classes = { "secondary" }
        };
        nameScope.Register("DebugSimulateImportantUpdateButton", simulateImportantUpdateButton);
        Grid.SetColumn(simulateImportantUpdateButton, 1);
        Translate(simulateImportantUpdateButton, ContentControl.ContentProperty, "About_DebugImportantUpdateButton", serviceProvider);
        BindTo(simulateImportantUpdateButton, Button.CommandProperty, "SimulateImportantUpdateCommand");
        debugUpdateButtons.Children.Add(simulateImportantUpdateButton);
        debugUpdateStack.Children.Add(debugUpdateButtons);
        content.Children.Add(debugUpdatePanel);

        // Crash tools are visible only while IsDebugCrashAvailable; the first button only shows a
        // confirmation, and the crash command is bound solely to the confirm button inside it.
        var debugCrashPanel = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16)
        };
        BindTo(debugCrashPanel, Visual.IsVisibleProperty, "IsDebugCrashAvailable");
        var debugCrashStack = new StackPanel { Spacing = 12 };
        debugCrashPanel.Child = debugCrashStack;
        var debugCrashHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16
        };
        var debugCrashTexts = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        var debugCrashTitle = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        Translate(debugCrashTitle, TextBlock.TextProperty, "About_DebugCrashTitle", serviceProvider);
        debugCrashTexts.Children.Add(debugCrashTitle);
        var debugCrashDescription = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        Translate(debugCrashDescription, TextBlock.TextProperty, "About_DebugCrashDescription", serviceProvider);
        debugCrashTexts.Children.Add(debugCrashDescription);
        debugCrashHeader.Children.Add(debugCrashTexts);
        var showCrashButton = new Button
        {
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(showCrashButton, 1);
        Translate(showCrashButton, ContentControl.ContentProperty, "About_DebugCrashButton", serviceProvider);
        // This command is expected to reveal the confirmation box below rather than crash
        // directly.
        BindTo(showCrashButton, Button.CommandProperty, "ShowCrashConfirmationCommand");
        debugCrashHeader.Children.Add(showCrashButton);
        debugCrashStack.Children.Add(debugCrashHeader);

        var crashConfirmation = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1)
        };
        // Confirmation box is shown only while IsCrashConfirmationVisible, on the danger surface
        // with a hairline border.
        BindTo(crashConfirmation, Visual.IsVisibleProperty, "IsCrashConfirmationVisible");
        BindResource(crashConfirmation, Border.BackgroundProperty, "DangerSurfaceBrush");
        BindResource(crashConfirmation, Border.BorderBrushProperty, "HairlineBrush");
        // Message fills the first column; cancel and confirm take only the width they need.
        var crashConfirmationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        crashConfirmation.Child = crashConfirmationGrid;
        var crashConfirmationText = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Translate(crashConfirmationText, TextBlock.TextProperty, "About_DebugCrashConfirmation", serviceProvider);
        BindResource(crashConfirmationText, TextBlock.ForegroundProperty, "DangerTextBrush");
        crashConfirmationGrid.Children.Add(crashConfirmationText);
        var cancelCrashButton = new Button { Classes = { "secondary" } };
        Grid.SetColumn(cancelCrashButton, 1);
        Translate(cancelCrashButton, ContentControl.ContentProperty, "Common_Cancel", serviceProvider);
        BindTo(cancelCrashButton, Button.CommandProperty, "CancelCrashCommand");
        crashConfirmationGrid.Children.Add(cancelCrashButton);
        var confirmCrashButton = new Button { Classes = { "danger" } };
        Grid.SetColumn(confirmCrashButton, 2);
        Translate(confirmCrashButton, ContentControl.ContentProperty, "About_DebugCrashConfirmButton", serviceProvider);
        // Confirm uses the danger class and binds TriggerFatalCrashCommand; cancel binds
        // CancelCrashCommand.
        BindTo(confirmCrashButton, Button.CommandProperty, "TriggerFatalCrashCommand");
        crashConfirmationGrid.Children.Add(confirmCrashButton);
        debugCrashStack.Children.Add(crashConfirmation);
        content.Children.Add(debugCrashPanel);

        // Feedback form
        var feedbackCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(20)
        };
        // The form appears when IsFeedbackFormVisible is true and is enabled only while
        // IsDiagnosticsEnabled.
        BindTo(feedbackCard, Visual.IsVisibleProperty, "IsFeedbackFormVisible");
        BindTo(feedbackCard, InputElement.IsEnabledProperty, "IsDiagnosticsEnabled");
        var feedbackForm = new StackPanel { Spacing = 13 };
        feedbackCard.Child = feedbackForm;

        var feedbackHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        var feedbackHeaderTexts = new StackPanel { Spacing = 4 };
        var feedbackTitle = new TextBlock { Classes = { "section-title" } };
        Translate(feedbackTitle, TextBlock.TextProperty, "About_SendFeedback", serviceProvider);
        feedbackHeaderTexts.Children.Add(feedbackTitle);
        var feedbackDescription = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        Translate(feedbackDescription, TextBlock.TextProperty, "About_FeedbackDescription", serviceProvider);
        feedbackHeaderTexts.Children.Add(feedbackDescription);
        feedbackHeader.Children.Add(feedbackHeaderTexts);
        var hideFeedbackButton = new Button
        {
            Classes = { "secondary" },
            MinHeight = 31,
            Padding = new Thickness(12, 5, 12, 5),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Close sits in the auto-width column, top-aligned against the title and description.
        Grid.SetColumn(hideFeedbackButton, 1);
        Translate(hideFeedbackButton, ContentControl.ContentProperty, "Common_Close", serviceProvider);
        BindTo(hideFeedbackButton, Button.CommandProperty, "HideFeedbackCommand");
        feedbackHeader.Children.Add(hideFeedbackButton);
        feedbackForm.Children.Add(feedbackHeader);

        // Category picker gets a fixed 190 width; the subject box fills the rest.
        var subjectRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("190,*"),
            ColumnSpacing = 12
        };
        var categoryBox = new ComboBox();
        BindTo(categoryBox, ItemsControl.ItemsSourceProperty, "FeedbackCategories");
        BindTo(categoryBox, SelectingItemsControl.SelectedItemProperty, "SelectedFeedbackCategory");
        // The template is typed as object, so any category item works as long as it exposes Label.
        categoryBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFeedbackCategoryItem(serviceProvider));
        subjectRow.Children.Add(categoryBox);
        // MaxLength caps typed input: 200 for the subject, 4000 for the message and 320 for the
        // email.
        var subjectBox = new TextBox { MaxLength = 200 };
        Grid.SetColumn(subjectBox, 1);
        BindTo(subjectBox, TextBox.TextProperty, "FeedbackTitle");
        Translate(subjectBox, TextBox.PlaceholderTextProperty, "About_Subject", serviceProvider);
        subjectRow.Children.Add(subjectBox);
        feedbackForm.Children.Add(subjectRow);

        // AcceptsReturn allows line breaks; text starts at the top of a box at least 96 high.
        var messageBox = new TextBox
        {
            MaxLength = 4000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            MinHeight = 96,
            Padding = new Thickness(12, 10, 12, 10)
        };
        BindTo(messageBox, TextBox.TextProperty, "FeedbackMessage");
        Translate(messageBox, TextBox.PlaceholderTextProperty, "About_MessagePlaceholder", serviceProvider);
        feedbackForm.Children.Add(messageBox);

        var sendRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        var emailBox = new TextBox { MaxLength = 320 };
        BindTo(emailBox, TextBox.TextProperty, "ContactEmail");
        // The placeholder marks the email as optional; it binds to ContactEmail.
        Translate(emailBox, TextBox.PlaceholderTextProperty, "About_EmailOptional", serviceProvider);
        sendRow.Children.Add(emailBox);
        var sendFeedbackButton = new Button
        {
            Classes = { "primary" },
            MinWidth = 122
        };
        Grid.SetColumn(sendFeedbackButton, 1);
        Translate(sendFeedbackButton, ContentControl.ContentProperty, "About_SendFeedback", serviceProvider);
        // Sending goes through SendFeedbackCommand; the button keeps at least 122 width.
        BindTo(sendFeedbackButton, Button.CommandProperty, "SendFeedbackCommand");
        sendRow.Children.Add(sendFeedbackButton);
        feedbackForm.Children.Add(sendRow);

        var feedbackStatus = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        // Status shows only while HasFeedbackStatus, in the accent brush.
        BindTo(feedbackStatus, TextBlock.TextProperty, "FeedbackStatus");
        BindTo(feedbackStatus, Visual.IsVisibleProperty, "HasFeedbackStatus");
        BindResource(feedbackStatus, TextBlock.ForegroundProperty, "AccentTextBrush");
        feedbackForm.Children.Add(feedbackStatus);
        content.Children.Add(feedbackCard);

        // Support ID
        var supportPanel = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 460,
            Margin = new Thickness(20, 4, 20, 0)
        };
        // The whole support block is hidden when HasSupportId is false.
        BindTo(supportPanel, Visual.IsVisibleProperty, "HasSupportId");
        var supportIdLabel = new TextBlock
        {
            Classes = { "tertiary" },
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Translate(supportIdLabel, TextBlock.TextProperty, "License_SupportIdLabel", serviceProvider);
        supportPanel.Children.Add(supportIdLabel);
        // SelectableTextBlock lets the user select and copy the id, shown in a monospace font; it
        // derives from TextBlock, so TextBlock.TextProperty applies.
        var supportId = new SelectableTextBlock
        {
            Classes = { "tertiary" },
            FontFamily = new FontFamily("Monospace"),
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        BindTo(supportId, TextBlock.TextProperty, "SupportId");
        supportPanel.Children.Add(supportId);
        var supportIdDescription = new TextBlock
        {
            Classes = { "tertiary" },
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        Translate(supportIdDescription, TextBlock.TextProperty, "About_SupportIdDescription", serviceProvider);
        supportPanel.Children.Add(supportIdDescription);
        content.Children.Add(supportPanel);

        var copyright = new TextBlock
        {
            Classes = { "tertiary" },
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 2)
        };
        BindTo(copyright, TextBlock.TextProperty, "Copyright");
        content.Children.Add(copyright);

        // Returns the root grid; its named controls resolve through the scope set on it.
        return root;
    }

    /// <summary>
    /// TranslateExtension produces either a binding, attached with Bind so the target follows the
    /// binding's updates, or a plain value, set once with SetValue.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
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
    /// Builds one link row; NavigateUri is bound to the item's Uri, so a click opens that address
    /// through the hyperlink button, while the icon geometry and text come from IconPath and Label.
    /// </summary>
    private static Control BuildAboutLinkItem(IServiceProvider serviceProvider)
    {
        var linkButton = new HyperlinkButton { Classes = { "about-menu-row" } };
        BindTo(linkButton, HyperlinkButton.NavigateUriProperty, "Uri");
        var linkGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*,18"),
            ColumnSpacing = 12
        };
        linkButton.Content = linkGrid;
        var linkIcon = new PathIcon
        {
            Width = 18,
            Height = 18
        };
        BindTo(linkIcon, PathIcon.DataProperty, "IconPath");
        BindResource(linkIcon, TemplatedControl.ForegroundProperty, "AccentTextBrush");
        linkGrid.Children.Add(linkIcon);
        var linkText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(linkText, 1);
        BindTo(linkText, TextBlock.TextProperty, "Label");
        linkGrid.Children.Add(linkText);
        var linkExternalIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = Geometry.Parse("M14,3H21V10H19V6.41L10.41,15L9,13.59L17.59,5H14V3Z")
        };
        Grid.SetColumn(linkExternalIcon, 2);
        BindResource(linkExternalIcon, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
        linkGrid.Children.Add(linkExternalIcon);
        return linkButton;
    }

    /// <summary>
    /// A category entry is just a text block bound to the item's Label.
    /// </summary>
    private static Control BuildFeedbackCategoryItem(IServiceProvider serviceProvider)
    {
        var label = new TextBlock();
        BindTo(label, TextBlock.TextProperty, "Label");
        return label;
    }
}
