/*
 * Builds the whole license settings page in code as one static tree whose content is driven by
 * bindings to the window's view model. BuildLicensePage lays out a header and a scrolling column
 * with a loading state and a ready state. The ready state stacks cards for access, account
 * sign-in, cloud subscription and usage, a card gated by UsesAppleIntelligence, one-time
 * purchases, restore, and debug tools; each card sets its own visibility from a view-model flag.
 * Small helpers create translated or bound texts and buttons, and Translate uses ValueTarget to
 * tell TranslateExtension which object and property it fills. Controls that other code finds by
 * name are registered in the caller's name scope while the tree is built.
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
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Talrelix.Core.Localization;
using Talrelix.Desktop.Localization;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// nameScope must be the scope that later lookups search. The card builders register the cloud
    /// usage bars, the refresh button and the debug preview controls in it.
    /// </summary>
    private static Control BuildLicensePage(INameScope nameScope)
    {
        // Row 0 sizes to the header and row 1 takes the rest, so only the content below the header
        // scrolls.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var header = new StackPanel { Spacing = 5 };
        header.Children.Add(TranslatedText("Navigation_License", "page-title"));
        header.Children.Add(TranslatedText("License_Subtitle", "page-subtitle"));
        root.Children.Add(header);

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 20, 0, 0)
        };
        Grid.SetRow(scrollViewer, 1);
        root.Children.Add(scrollViewer);

        // Content is capped at 760 wide and centred, with a 10-unit gap on the right next to the
        // vertical scroll bar.
        var content = new StackPanel
        {
            Spacing = 16,
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        scrollViewer.Content = content;

        // Loading and ready states are separate panels, each shown by its own flag (IsBusy,
        // IsReady). The tree is built once, and these flags switch what is visible.
        var busyPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10,
            Margin = new Thickness(0, 50, 0, 50)
        };
        BindTo(busyPanel, Visual.IsVisibleProperty, "IsBusy");
        busyPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 150, Height = 4 });
        busyPanel.Children.Add(TranslatedText("Common_Loading", "secondary"));
        content.Children.Add(busyPanel);

        var readyPanel = new StackPanel { Spacing = 16 };
        BindTo(readyPanel, Visual.IsVisibleProperty, "IsReady");
        content.Children.Add(readyPanel);

        // The same StatusMessage feeds both this banner and the info text beside the restore
        // button. HasErrorStatusMessage and HasInfoStatusMessage decide which of the two shows it.
        var errorBanner = new ErrorBanner();
        BindTo(errorBanner, Visual.IsVisibleProperty, "HasErrorStatusMessage");
        BindTo(errorBanner, ErrorBanner.TextProperty, "StatusMessage");
        readyPanel.Children.Add(errorBanner);

        // Cards are stacked in this order and each hides itself through its own binding, so this
        // order is the visual order of whatever is visible.
        readyPanel.Children.Add(BuildAccessCard());
        readyPanel.Children.Add(BuildAccountCard());
        readyPanel.Children.Add(BuildCloudCard(nameScope));
        readyPanel.Children.Add(BuildAppleCard());
        readyPanel.Children.Add(BuildPermanentUnlockOptions());

        // Shown only when ShowDirectPurchaseCurrencyNote is true, placed below the one-time
        // purchase options.
        var currencyNote = TranslatedText("License_DirectPurchaseCurrencyNote", "secondary");
        BindTo(currencyNote, Visual.IsVisibleProperty, "ShowDirectPurchaseCurrencyNote");
        currencyNote.FontSize = 10;
        currencyNote.TextWrapping = TextWrapping.Wrap;
        currencyNote.TextAlignment = TextAlignment.Center;
        readyPanel.Children.Add(currencyNote);

        // Star column for the status text and auto column for the restore button, so wrapping text
        // never pushes the button out of view.
        var restoreRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            IsVisible = true
        };
        var infoStatus = BoundText("StatusMessage", "secondary");
        BindTo(infoStatus, Visual.IsVisibleProperty, "HasInfoStatusMessage");
        infoStatus.FontSize = 10;
        infoStatus.TextWrapping = TextWrapping.Wrap;
        infoStatus.VerticalAlignment = VerticalAlignment.Center;
        restoreRow.Children.Add(infoStatus);
        var restoreButton = TranslatedButton("License_Restore", "secondary", "RestoreCommand");
        Grid.SetColumn(restoreButton, 1);
        restoreRow.Children.Add(restoreButton);
        readyPanel.Children.Add(restoreRow);

        // Debug tools come last. Both cards stay hidden unless their flags (IsDebugBuild,
        // IsDebugResetAvailable) are true.
        readyPanel.Children.Add(BuildDebugPreviewPanel(nameScope));
        readyPanel.Children.Add(BuildDebugResetCard());

        return root;
    }

    /// <summary>
    /// Always-present summary card holding an icon badge, a bound title and description, and a
    /// supporter badge on the right.
    /// </summary>
    private static Control BuildAccessCard()
    {
        var card = Card(22);
        BindResource(card, Border.BorderBrushProperty, "AccentSoftBrush");
        card.BorderThickness = new Thickness(1);

        // Columns are 48 fixed for the 46-square icon badge, star for the texts, and auto for the
        // supporter badge, which shows only when IsSupporter is true.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,Auto"), ColumnSpacing = 16 };
        card.Child = grid;

        var iconBadge = new Border { Width = 46, Height = 46 };
        iconBadge.Classes.Add("icon-badge");
        iconBadge.Child = new PathIcon
        {
            Width = 21,
            Height = 21,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M18,8H17V6A5,5 0 0,0 7,6V8H6A2,2 0 0,0 4,10V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V10A2,2 0 0,0 18,8M12,17A2,2 0 1,1 12,13A2,2 0 0,1 12,17M9,8V6A3,3 0 0,1 15,6V8H9Z")
        };
        grid.Children.Add(iconBadge);

        var texts = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        var title = BoundText("AccessTitle");
        title.FontSize = 17;
        title.FontWeight = FontWeight.SemiBold;
        texts.Children.Add(title);
        var description = BoundText("AccessDescription", "secondary");
        description.FontSize = 11;
        description.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(description);
        grid.Children.Add(texts);

        var supporterBadge = new SupporterBadge();
        Grid.SetColumn(supporterBadge, 2);
        BindTo(supporterBadge, Visual.IsVisibleProperty, "IsSupporter");
        supporterBadge.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(supporterBadge);

        return card;
    }

    /// <summary>
    /// Shown only when IsAccountRequired is true. Inside it, the sign-in panel and the signed-in
    /// row each have their own flag, ShowAccountSignIn and IsAccountSignedIn.
    /// </summary>
    private static Control BuildAccountCard()
    {
        var card = Card(20);
        BindTo(card, Visual.IsVisibleProperty, "IsAccountRequired");

        var panel = new StackPanel { Spacing = 10 };
        card.Child = panel;

        var title = TranslatedText("Account_Title");
        title.FontSize = 15;
        title.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(title);

        var description = BoundText("AccountDescription", "secondary");
        description.FontSize = 10;
        description.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(description);

        var signInPanel = new StackPanel { Spacing = 8 };
        BindTo(signInPanel, Visual.IsVisibleProperty, "ShowAccountSignIn");
        panel.Children.Add(signInPanel);

        // The email box takes the star column and the send-link button the auto column beside it.
        var emailRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        var emailBox = new TextBox();
        BindTo(emailBox, TextBox.TextProperty, "AccountEmail");
        // The placeholder goes through the same Translate helper as visible text, so it accepts
        // either a binding or a plain value.
        Translate(emailBox, TextBox.PlaceholderTextProperty, "Account_EmailPlaceholder");
        emailRow.Children.Add(emailBox);
        var sendLinkButton = TranslatedButton("Account_SendLink", "primary", "SendAccountSignInLinkCommand");
        Grid.SetColumn(sendLinkButton, 1);
        emailRow.Children.Add(sendLinkButton);
        signInPanel.Children.Add(emailRow);

        // Shown below the email row only while HasAccountStatusMessage is true.
        var accountStatus = BoundText("AccountStatusMessage", "secondary");
        BindTo(accountStatus, Visual.IsVisibleProperty, "HasAccountStatusMessage");
        accountStatus.FontSize = 10;
        accountStatus.TextWrapping = TextWrapping.Wrap;
        signInPanel.Children.Add(accountStatus);

        var signedInRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        BindTo(signedInRow, Visual.IsVisibleProperty, "IsAccountSignedIn");
        var signedInDescription = BoundText("SignedInAccountDescription");
        signedInDescription.FontSize = 10;
        signedInDescription.VerticalAlignment = VerticalAlignment.Center;
        signedInRow.Children.Add(signedInDescription);
        var signOutButton = TranslatedButton("Account_SignOut", "secondary", "SignOutAccountCommand");
        Grid.SetColumn(signOutButton, 1);
        signedInRow.Children.Add(signOutButton);
        panel.Children.Add(signedInRow);

        return card;
    }

    /// <summary>
    /// Cloud offer card laid out in three grid rows. Row 0 holds the offer with its trial and
    /// subscribe buttons, row 1 the usage details shown only with cloud access, and row 2 the
    /// top-up and manage buttons for paid subscriptions.
    /// </summary>
    private static Control BuildCloudCard(INameScope nameScope)
    {
        var card = Card(20);
        card.Classes.Add("cloud-offer");

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), RowSpacing = 12 };
        card.Child = grid;

        var offerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        grid.Children.Add(offerRow);

        var offerTexts = new StackPanel { Spacing = 5 };
        offerRow.Children.Add(offerTexts);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var subscriptionTitle = BoundText("CloudSubscriptionTitle");
        subscriptionTitle.FontSize = 15;
        subscriptionTitle.FontWeight = FontWeight.SemiBold;
        subscriptionTitle.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(subscriptionTitle);
        // Badge background and text colour come from live accent resources through BindResource.
        var recommendedBadge = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 3, 8, 3) };
        BindResource(recommendedBadge, Border.BackgroundProperty, "AccentSoftBrush");
        var recommendedText = TranslatedText("Common_Recommended");
        recommendedText.FontSize = 9;
        recommendedText.FontWeight = FontWeight.SemiBold;
        BindResource(recommendedText, TextBlock.ForegroundProperty, "AccentBrush");
        recommendedBadge.Child = recommendedText;
        titleRow.Children.Add(recommendedBadge);
        offerTexts.Children.Add(titleRow);

        var choiceDescription = TranslatedText("License_CloudChoiceDescription", "secondary");
        choiceDescription.FontSize = 10;
        choiceDescription.TextWrapping = TextWrapping.Wrap;
        offerTexts.Children.Add(choiceDescription);

        // The trial description and the start-trial button share IsTrialNotStarted, so they appear
        // and disappear together.
        var trialDescription = BoundText("TrialNotStartedDescription", "secondary");
        BindTo(trialDescription, Visual.IsVisibleProperty, "IsTrialNotStarted");
        trialDescription.FontSize = 10;
        trialDescription.TextWrapping = TextWrapping.Wrap;
        offerTexts.Children.Add(trialDescription);

        // The start-trial and subscribe buttons share one column, each with its own visibility
        // flag. The subscribe label comes from CloudSubscriptionButtonText rather than a
        // translation key.
        var offerButtons = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(offerButtons, 1);
        var startTrialButton = TranslatedButton("License_StartTrial", "primary", "StartTrialCommand");
        BindTo(startTrialButton, Visual.IsVisibleProperty, "IsTrialNotStarted");
        offerButtons.Children.Add(startTrialButton);
        var subscribeButton = BoundButton("CloudSubscriptionButtonText", "primary", "PurchaseCloudSubscriptionCommand");
        BindTo(subscribeButton, Visual.IsVisibleProperty, "ShowCloudSubscriptionButton");
        offerButtons.Children.Add(subscribeButton);
        offerRow.Children.Add(offerButtons);

        // Row 1 of the card. When HasCloudAccess is false the whole panel is hidden, taking the
        // notice, the usage texts and both bars with it.
        var accessPanel = new StackPanel { Spacing = 6 };
        Grid.SetRow(accessPanel, 1);
        BindTo(accessPanel, Visual.IsVisibleProperty, "HasCloudAccess");
        grid.Children.Add(accessPanel);

        // Notice with a button that runs UseTalrelixCloudCommand, shown when
        // ShowCloudInactiveNotice is true.
        var inactiveNotice = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 4)
        };
        BindTo(inactiveNotice, Visual.IsVisibleProperty, "ShowCloudInactiveNotice");
        BindResource(inactiveNotice, Border.BackgroundProperty, "SurfaceMutedBrush");
        var inactiveRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var inactiveDescription = BoundText("CloudInactiveDescription", "secondary");
        inactiveDescription.FontSize = 10;
        inactiveDescription.TextWrapping = TextWrapping.Wrap;
        inactiveDescription.VerticalAlignment = VerticalAlignment.Center;
        inactiveRow.Children.Add(inactiveDescription);
        var useCloudButton = TranslatedButton("License_UseTalrelixCloud", "secondary", "UseTalrelixCloudCommand");
        Grid.SetColumn(useCloudButton, 1);
        useCloudButton.VerticalAlignment = VerticalAlignment.Center;
        inactiveRow.Children.Add(useCloudButton);
        inactiveNotice.Child = inactiveRow;
        accessPanel.Children.Add(inactiveNotice);

        var usageDescription = BoundText("CloudUsageDescription", "secondary");
        usageDescription.FontSize = 10;
        accessPanel.Children.Add(usageDescription);

        var usageLevel = BoundText("CloudUsageLevelText", "secondary");
        usageLevel.FontSize = 10;
        usageLevel.FontWeight = FontWeight.SemiBold;
        accessPanel.Children.Add(usageLevel);

        var periodDescription = BoundText("CloudPeriodDescription", "secondary");
        BindTo(periodDescription, Visual.IsVisibleProperty, "HasCloudPeriod");
        periodDescription.FontSize = 10;
        accessPanel.Children.Add(periodDescription);

        var usageRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        // The Name set here and the string passed to Register must match for lookups through the
        // page's scope to find the bar.
        var usageBar = new ProgressBar { Name = "CloudUsageProgressBar" };
        nameScope.Register("CloudUsageProgressBar", usageBar);
        usageBar.Classes.Add("cloud-usage");
        // BindClass adds the warning or critical class while the bound value is true and removes
        // it otherwise. The cloud-usage styles decide how those classes look.
        usageBar.BindClass("warning", new ReflectionBinding("IsCloudUsageWarning"), null);
        usageBar.BindClass("critical", new ReflectionBinding("IsCloudUsageCritical"), null);
        // The range is 0–100, so CloudUsagePercent is a percentage; 75 fills three quarters of the
        // bar. RangeBase coerces values outside the range to its ends.
        usageBar.Minimum = 0;
        usageBar.Maximum = 100;
        BindTo(usageBar, RangeBase.ValueProperty, "CloudUsagePercent");
        usageBar.Height = 7;
        usageBar.VerticalAlignment = VerticalAlignment.Center;
        usageRow.Children.Add(usageBar);

        var refreshButton = new Button { Name = "CloudUsageRefreshButton" };
        nameScope.Register("CloudUsageRefreshButton", refreshButton);
        Grid.SetColumn(refreshButton, 1);
        refreshButton.Classes.Add("icon-button");
        // Width and MinWidth, and likewise the heights, are set as local values, which take
        // priority over style values, so class styles cannot change the 26 size.
        refreshButton.Width = 26;
        refreshButton.MinWidth = 26;
        refreshButton.Height = 26;
        refreshButton.MinHeight = 26;
        refreshButton.CornerRadius = new CornerRadius(7);
        // The refresh button appears only when IsDebugBuild is true.
        BindTo(refreshButton, Visual.IsVisibleProperty, "IsDebugBuild");
        BindTo(refreshButton, Button.CommandProperty, "RefreshCloudUsageCommand");
        // The button shows only an icon, so the same key supplies both the tooltip and the
        // automation name read by assistive tools.
        Translate(refreshButton, ToolTip.TipProperty, "License_CloudRefresh");
        Translate(refreshButton, AutomationProperties.NameProperty, "License_CloudRefresh");
        var refreshIcon = new PathIcon { Width = 13, Height = 13 };
        BindResource(refreshIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
        refreshIcon.Data = Geometry.Parse("M17.65,6.35 C16.2,4.9 14.21,4 12,4 C7.58,4 4,7.58 4,12 C4,16.42 7.58,20 12,20 C15.73,20 18.84,17.45 19.73,14 L17.65,14 C16.83,16.33 14.61,18 12,18 C8.69,18 6,15.31 6,12 C6,8.69 8.69,6 12,6 C13.66,6 15.14,6.69 16.22,7.78 L13,11 L20,11 L20,4 Z");
        refreshButton.Content = refreshIcon;
        usageRow.Children.Add(refreshButton);
        accessPanel.Children.Add(usageRow);

        // The top-up section appears only when HasTopUpCredit is true.
        var topUpPanel = new StackPanel { Spacing = 6 };
        BindTo(topUpPanel, Visual.IsVisibleProperty, "HasTopUpCredit");
        var topUpDescription = BoundText("TopUpUsageDescription", "secondary");
        topUpDescription.FontSize = 10;
        topUpPanel.Children.Add(topUpDescription);
        // Uses the same 0–100 range and class toggling as the cloud bar, driven by the top-up
        // properties instead.
        var topUpBar = new ProgressBar { Name = "TopUpUsageProgressBar" };
        nameScope.Register("TopUpUsageProgressBar", topUpBar);
        BindTo(topUpBar, Visual.IsVisibleProperty, "HasTopUpCredit");
        topUpBar.Classes.Add("cloud-usage");
        topUpBar.BindClass("warning", new ReflectionBinding("IsTopUpUsageWarning"), null);
        topUpBar.BindClass("critical", new ReflectionBinding("IsTopUpUsageCritical"), null);
        topUpBar.Minimum = 0;
        topUpBar.Maximum = 100;
        BindTo(topUpBar, RangeBase.ValueProperty, "TopUpUsagePercent");
        topUpBar.Height = 7;
        topUpPanel.Children.Add(topUpBar);
        accessPanel.Children.Add(topUpPanel);

        var subscriptionButtons = new StackPanel { Spacing = 8 };
        Grid.SetRow(subscriptionButtons, 2);
        // Both buttons share the IsPaidCloudSubscription flag. They are left-aligned so they keep
        // their natural width in the stretching panel.
        var topUpButton = BoundButton("TopUpButtonText", "secondary", "PurchaseTopUpCommand");
        BindTo(topUpButton, Visual.IsVisibleProperty, "IsPaidCloudSubscription");
        topUpButton.HorizontalAlignment = HorizontalAlignment.Left;
        subscriptionButtons.Children.Add(topUpButton);
        var manageButton = TranslatedButton("License_ManageSubscription", "secondary", "ManageSubscriptionCommand");
        BindTo(manageButton, Visual.IsVisibleProperty, "IsPaidCloudSubscription");
        manageButton.HorizontalAlignment = HorizontalAlignment.Left;
        subscriptionButtons.Children.Add(manageButton);
        grid.Children.Add(subscriptionButtons);

        return card;
    }

    /// <summary>
    /// Shown only when UsesAppleIntelligence is true. Apart from the icon, its content is fixed
    /// translated text plus an included badge.
    /// </summary>
    private static Control BuildAppleCard()
    {
        var card = Card(20);
        BindTo(card, Visual.IsVisibleProperty, "UsesAppleIntelligence");

        // Fixed 42 column for the 40-square icon frame and a star column for the texts.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("42,*"), ColumnSpacing = 14 };
        card.Child = grid;

        var iconFrame = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(11) };
        BindResource(iconFrame, Border.BackgroundProperty, "SurfaceMutedBrush");
        var icon = new PathIcon { Width = 19, Height = 19 };
        BindResource(icon, TemplatedControl.ForegroundProperty, "AccentBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Data = Geometry.Parse("M9.94,15.5A2,2 0 0,0 8.5,14.06L2.37,12.48A.5,.5 0 0,1 2.37,11.52L8.5,9.94A2,2 0 0,0 9.94,8.5L11.52,2.37A.5,.5 0 0,1 12.48,2.37L14.06,8.5A2,2 0 0,0 15.5,9.94L21.63,11.52A.5,.5 0 0,1 21.63,12.48L15.5,14.06A2,2 0 0,0 14.06,15.5L12.48,21.63A.5,.5 0 0,1 11.52,21.63L9.94,15.5");
        iconFrame.Child = icon;
        grid.Children.Add(iconFrame);

        var texts = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        var title = TranslatedText("License_AppleTitle");
        title.FontSize = 15;
        title.FontWeight = FontWeight.SemiBold;
        titleRow.Children.Add(title);
        var includedBadge = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 4, 9, 4) };
        Grid.SetColumn(includedBadge, 1);
        BindResource(includedBadge, Border.BackgroundProperty, "SurfaceMutedBrush");
        var includedText = TranslatedText("License_AppleIncludedBadge");
        includedText.FontSize = 9;
        includedText.FontWeight = FontWeight.SemiBold;
        BindResource(includedText, TextBlock.ForegroundProperty, "AccentBrush");
        includedBadge.Child = includedText;
        titleRow.Children.Add(includedBadge);
        texts.Children.Add(titleRow);

        var description = TranslatedText("License_AppleDescription", "secondary");
        description.FontSize = 10;
        description.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(description);

        return card;
    }

    /// <summary>
    /// The whole group is hidden unless ShowPermanentUnlockOptions is true. The two product cards
    /// sit in a "*,*" grid, so each gets half the width.
    /// </summary>
    private static Control BuildPermanentUnlockOptions()
    {
        var panel = new StackPanel { Spacing = 12 };
        BindTo(panel, Visual.IsVisibleProperty, "ShowPermanentUnlockOptions");

        var intro = new StackPanel { Spacing = 4 };
        var title = TranslatedText("License_OneTimeChoiceTitle");
        title.FontSize = 15;
        title.FontWeight = FontWeight.SemiBold;
        intro.Children.Add(title);
        var description = TranslatedText("License_OneTimeChoiceDescription", "secondary");
        description.FontSize = 10;
        description.TextWrapping = TextWrapping.Wrap;
        intro.Children.Add(description);
        panel.Children.Add(intro);

        var products = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
        panel.Children.Add(products);

        var standardCard = Card(20);
        standardCard.Child = BuildProductOption(
            "StandardProductTitle",
            "StandardProductDescription",
            BoundButton("StandardPurchaseButtonText", "secondary", "PurchaseStandardCommand"));
        products.Children.Add(standardCard);

        // The supporter card gets an accent border and a primary-styled button. The standard card
        // keeps the plain card look with a secondary button.
        var supporterCard = Card(20);
        Grid.SetColumn(supporterCard, 1);
        BindResource(supporterCard, Border.BorderBrushProperty, "AccentSoftBrush");
        supporterCard.BorderThickness = new Thickness(1);
        supporterCard.Child = BuildProductOption(
            "SupporterProductTitle",
            "SupporterProductDescription",
            BoundButton("SupporterPurchaseButtonText", "primary", "PurchaseSupporterCommand"));
        products.Children.Add(supporterCard);

        var explanation = TranslatedText("License_StandardSupporterExplanation", "secondary");
        explanation.FontSize = 10;
        explanation.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(explanation);

        return panel;
    }

    /// <summary>
    /// titlePath and descriptionPath are binding paths on the DataContext, not translation keys.
    /// The caller builds the purchase button, and this method only places it.
    /// </summary>
    private static Control BuildProductOption(string titlePath, string descriptionPath, Button purchaseButton)
    {
        // Rows are Auto, *, Auto with a 190 minimum height. The star row absorbs spare height, so
        // the button sits at the bottom even when descriptions differ in length.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), MinHeight = 190 };

        var texts = new StackPanel { Spacing = 7 };
        var title = BoundText(titlePath);
        title.FontSize = 15;
        title.FontWeight = FontWeight.SemiBold;
        texts.Children.Add(title);
        var description = BoundText(descriptionPath, "secondary");
        description.FontSize = 10;
        description.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(description);
        grid.Children.Add(texts);

        Grid.SetRow(purchaseButton, 2);
        purchaseButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(purchaseButton);

        return grid;
    }

    /// <summary>
    /// Card shown only when IsDebugBuild is true, for previewing license states. Each preview
    /// button runs the same command with a different parameter, and the restore button is enabled
    /// only while a preview is active.
    /// </summary>
    private static Control BuildDebugPreviewPanel(INameScope nameScope)
    {
        var card = Card(16);
        card.Name = "DebugLicensePreviewPanel";
        nameScope.Register("DebugLicensePreviewPanel", card);
        BindTo(card, Visual.IsVisibleProperty, "IsDebugBuild");
        BindResource(card, Border.BorderBrushProperty, "AccentSoftBrush");
        card.BorderThickness = new Thickness(1);

        var panel = new StackPanel { Spacing = 10 };
        card.Child = panel;

        var intro = new StackPanel { Spacing = 4 };
        var title = TranslatedText("License_DebugPreviewTitle");
        title.FontSize = 13;
        title.FontWeight = FontWeight.SemiBold;
        intro.Children.Add(title);
        var description = TranslatedText("License_DebugPreviewDescription", "secondary");
        description.FontSize = 10;
        description.TextWrapping = TextWrapping.Wrap;
        intro.Children.Add(description);
        panel.Children.Add(intro);

        // Shown while IsDebugViewPreviewActive is true, the same flag that enables the restore
        // button below.
        var activeText = TranslatedText("License_DebugPreviewActive");
        BindTo(activeText, Visual.IsVisibleProperty, "IsDebugViewPreviewActive");
        BindResource(activeText, TextBlock.ForegroundProperty, "AccentTextBrush");
        activeText.FontSize = 10;
        activeText.FontWeight = FontWeight.SemiBold;
        activeText.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(activeText);

        var purchaseRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        // The last argument is the grid column. Both rows use columns 0 and 1 here, and the
        // three-column row below puts the restore button in column 2.
        purchaseRow.Children.Add(DebugPreviewButton(nameScope, "DebugPreviewStandardPurchaseButton", "License_DebugPreviewStandardButton", "StandardPurchase", 0));
        purchaseRow.Children.Add(DebugPreviewButton(nameScope, "DebugPreviewSupporterPurchaseButton", "License_DebugPreviewSupporterButton", "SupporterPurchase", 1));
        panel.Children.Add(purchaseRow);

        var cloudRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 8 };
        cloudRow.Children.Add(DebugPreviewButton(nameScope, "DebugPreviewCloudSubscriptionButton", "License_DebugPreviewSubscriptionButton", "CloudSubscription", 0));
        cloudRow.Children.Add(DebugPreviewButton(nameScope, "DebugPreviewCloudTopUpButton", "License_DebugPreviewTopUpButton", "CloudTopUp", 1));

        // Built inline rather than through DebugPreviewButton because it runs its own command,
        // carries no parameter, and is disabled while no preview is active.
        var restoreButton = new Button { Name = "DebugPreviewRestoreButton" };
        nameScope.Register("DebugPreviewRestoreButton", restoreButton);
        Grid.SetColumn(restoreButton, 2);
        Translate(restoreButton, ContentControl.ContentProperty, "License_DebugPreviewRestoreButton");
        restoreButton.Classes.Add("secondary");
        restoreButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        BindTo(restoreButton, InputElement.IsEnabledProperty, "IsDebugViewPreviewActive");
        BindTo(restoreButton, Button.CommandProperty, "RestoreDebugLicenseViewCommand");
        cloudRow.Children.Add(restoreButton);
        panel.Children.Add(cloudRow);

        var topUpNote = TranslatedText("License_DebugPreviewTopUpNote", "secondary");
        topUpNote.FontSize = 9;
        topUpNote.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(topUpNote);

        return card;
    }

    /// <summary>
    /// Creates, names and registers one preview button. The name must be unique in the scope, since
    /// NameScope.Register rejects a second control under an existing name.
    /// </summary>
    private static Button DebugPreviewButton(INameScope nameScope, string name, string key, string parameter, int column)
    {
        var button = new Button { Name = name };
        nameScope.Register(name, button);
        Grid.SetColumn(button, column);
        Translate(button, ContentControl.ContentProperty, key);
        button.Classes.Add("secondary");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        BindTo(button, Button.CommandProperty, "PreviewDebugLicenseViewCommand");
        // The parameter string tells PreviewDebugLicenseViewCommand which state to preview, for
        // example "CloudTopUp" for the top-up button.
        button.CommandParameter = parameter;
        return button;
    }

    /// <summary>
    /// Shown only when IsDebugResetAvailable is true; its button runs ResetDebugDataCommand.
    /// </summary>
    private static Control BuildDebugResetCard()
    {
        var card = Card(16);
        BindTo(card, Visual.IsVisibleProperty, "IsDebugResetAvailable");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        card.Child = grid;

        var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var title = TranslatedText("License_DebugResetTitle");
        title.FontSize = 13;
        title.FontWeight = FontWeight.SemiBold;
        texts.Children.Add(title);
        var description = TranslatedText("License_DebugResetDescription", "secondary");
        description.FontSize = 10;
        description.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(description);
        grid.Children.Add(texts);

        var resetButton = TranslatedButton("License_DebugResetButton", "secondary", "ResetDebugDataCommand");
        Grid.SetColumn(resetButton, 1);
        resetButton.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(resetButton);

        return card;
    }

    /// <summary>
    /// Shared card shell that applies uniform padding from the argument. Its remaining look comes
    /// from styles that target the card class.
    /// </summary>
    private static Border Card(double padding)
    {
        var border = new Border { Padding = new Thickness(padding) };
        border.Classes.Add("card");
        return border;
    }

    /// <summary>
    /// classes may be empty, in which case AddRange adds nothing. Otherwise each name becomes a
    /// style class, such as "secondary" or "page-title".
    /// </summary>
    private static TextBlock TranslatedText(string key, params string[] classes)
    {
        var textBlock = new TextBlock();
        Translate(textBlock, TextBlock.TextProperty, key);
        textBlock.Classes.AddRange(classes);
        return textBlock;
    }

    /// <summary>
    /// Like TranslatedText, except the text comes from a binding path on the DataContext instead of
    /// a translation key.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var textBlock = new TextBlock();
        BindTo(textBlock, TextBlock.TextProperty, path);
        textBlock.Classes.AddRange(classes);
        return textBlock;
    }

    /// <summary>
    /// Content comes from a translation key and Command from a binding path. className is a single
    /// style class such as primary or secondary.
    /// </summary>
    private static Button TranslatedButton(string key, string className, string commandPath)
    {
        var button = new Button();
        Translate(button, ContentControl.ContentProperty, key);
        button.Classes.Add(className);
        BindTo(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Variant whose label is a bound view-model property, used where the view model computes the
    /// button text.
    /// </summary>
    private static Button BoundButton(string contentPath, string className, string commandPath)
    {
        var button = new Button();
        BindTo(button, ContentControl.ContentProperty, contentPath);
        button.Classes.Add(className);
        BindTo(button, Button.CommandProperty, commandPath);
        return button;
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // Binds to a live resource lookup that starts at target, so the value follows later
        // resource changes instead of being read once.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ValueTarget tells the extension which object and property it is filling. A returned
        // binding is attached; any other value is set directly as a local value.
        var value = new TranslateExtension(key).ProvideValue(new ValueTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Minimal service provider for calling a markup extension from code. It answers only
    /// IProvideValueTarget, with itself, and returns null for every other service type.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        /// <summary>
        /// The object receiving the value, as passed from Translate.
        /// </summary>
        public object TargetObject { get; }

        /// <summary>
        /// The AvaloniaProperty being set, typed object because the IProvideValueTarget interface
        /// declares it that way.
        /// </summary>
        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
