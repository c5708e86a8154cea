/*
 * Builds the settings window entirely in code. The window has a custom title row with a drag
 * region and Windows-only caption buttons, a sidebar with logo, section list and status cards, and
 * a content area that renders the page for the selected section. Controls bind by path against the
 * window's DataContext, which the input handlers expect to be a SettingsWindowViewModel, and some
 * cards rebind to its child objects such as License, General or Shortcut. After building the tree,
 * the constructor hooks a tunnelling key handler for shortcut recording and a property handler.
 * That property handler swaps the icon on theme changes and keeps a "maximized" class and root
 * margin in step with the window state. Window-level styles hide full-screen buttons, size caption
 * buttons to the 44-pixel title row, and recolour hover, selection and usage states.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;
using Talrelix.Core.Models;
using Talrelix.Desktop.Localization;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The box shadow specification that CreateCard(double, Control) parses for every sidebar card.
    /// </summary>
    private const string CardShadow = "0 5 18 0 #12000000";

    public SettingsWindow()
    {
        InitializeComponent();
        // Registering for the tunnel phase means the window sees KeyDown before the focused
        // descendant does. A keystroke captured while recording can then be marked handled before
        // a text box or button reacts to it.
        AddHandler(KeyDownEvent, OnShortcutRecordingKeyDown, RoutingStrategies.Tunnel);

        // SettingsInitialSectionNavigator.TryApply is called each time the window raises Opened.
        Opened += (_, _) => SettingsInitialSectionNavigator.TryApply(this);

        void RefreshWindowIcon()
        {
            // AppIconFactory.Create is called again on each change of ActualThemeVariant, not just
            // once.
            Icon = AppIconFactory.Create();
        }

        void UpdateMaximizedState()
        {
            Classes.Set("maximized", WindowState == WindowState.Maximized);
            // Only the class is updated if Content is not a Grid. With the root grid from
            // InitializeComponent, the margin is 4 when maximized and 0 otherwise.
            if (Content is Grid rootGrid)
            {
                if (WindowState == WindowState.Maximized)
                {
                    rootGrid.Margin = new Thickness(4);
                }
                else
                {
                    rootGrid.Margin = new Thickness(0);
                }
            }
        }

        PropertyChanged += (_, args) =>
        {
            if (args.Property == ActualThemeVariantProperty)
            {
                RefreshWindowIcon();
            }
            else if (args.Property == WindowStateProperty)
            {
                UpdateMaximizedState();
            }
        };
        
        // Property-changed events don't fire for values the window starts with. Posting at Render
        // priority applies the icon and the maximized state once after construction has finished.
        Dispatcher.UIThread.Post(() =>
        {
            RefreshWindowIcon();
            UpdateMaximizedState(); // Apply initial state just in case
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Controls are registered in a fresh NameScope while the tree is built. The scope is attached
    /// to the window and completed only after all four root children exist. The 44-pixel first row
    /// matches ExtendClientAreaTitleBarHeightHint, and the 226-pixel first column holds the
    /// sidebar.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Classes.Add("settings-window");
        Title = "";
        Width = 1100;
        Height = 780;
        MinWidth = 900;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = 44;
        BindResource(this, BackgroundProperty, "AppBackgroundBrush");

        AddWindowStyles();

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("44,*"),
            ColumnDefinitions = new ColumnDefinitions("226,*")
        };
        BindResource(rootGrid, Panel.BackgroundProperty, "AppBackgroundBrush");
        rootGrid.Children.Add(CreateSidebar(nameScope));
        rootGrid.Children.Add(CreateTitleBarDragArea());
        rootGrid.Children.Add(CreateCaptionButtons(nameScope));
        rootGrid.Children.Add(CreateContentArea());
        Content = rootGrid;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddWindowStyles()
    {
        // These two selector helpers find template buttons by part name. One looks in this
        // window's own template, restricted to the "settings-window" class, and the other in the
        // WindowDrawnDecorations template, so the styles apply whichever decoration path the
        // platform uses.
        static Selector SettingsWindowPart(Selector? x, string partName) =>
            x.OfType<Window>().Class("settings-window").Template().OfType<Button>().Name(partName);

        static Selector DrawnDecorationsPart(Selector? x, string partName) =>
            x.OfType<WindowDrawnDecorations>().Template().OfType<Button>().Name(partName);

        // The full-screen and popover full-screen part buttons are hidden in both templates.
        Styles.Add(new Style(x => Selectors.Or(
            SettingsWindowPart(x, "PART_FullScreenButton"),
            SettingsWindowPart(x, "PART_PopoverFullScreenButton"),
            DrawnDecorationsPart(x, "PART_FullScreenButton"),
            DrawnDecorationsPart(x, "PART_PopoverFullScreenButton")))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false)
            }
        });

        // The system caption buttons are stretched to 44 pixels to match the title row height set
        // in InitializeComponent.
        Styles.Add(new Style(x => Selectors.Or(
            SettingsWindowPart(x, "PART_MinimizeButton"),
            SettingsWindowPart(x, "PART_MaximizeButton"),
            SettingsWindowPart(x, "PART_CloseButton"),
            DrawnDecorationsPart(x, "PART_MinimizeButton"),
            DrawnDecorationsPart(x, "PART_MaximizeButton"),
            DrawnDecorationsPart(x, "PART_CloseButton")))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 44.0),
                new Setter(Layoutable.MinHeightProperty, 44.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)
            }
        });

        // The custom caption buttons are made flat and square-cornered, 45 by 44 pixels with no
        // padding, border or background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("caption-button"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 45.0),
                new Setter(Layoutable.MinWidthProperty, 45.0),
                new Setter(Layoutable.HeightProperty, 44.0),
                new Setter(Layoutable.MinHeightProperty, 44.0),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });

        // The hover background targets the ContentPresenter inside the Button template because
        // that presenter paints the button's background; a setter on the Button itself would not
        // show.
        Styles.Add(new Style(x => x.OfType<Button>().Class("caption-button").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "CardHoverBrush"),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(0))
            }
        });

        // The close button's hover colour is a fixed brush rather than a theme resource, so it is
        // the same in every theme.
        Styles.Add(new Style(x => x.OfType<Button>().Class("close-caption-button").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#E81123")))
            }
        });

        // The glyph stroke turns white on close-button hover. This relies on every glyph carrying
        // the "caption-glyph" class set by CreateCaptionGlyph.
        Styles.Add(new Style(x => x.OfType<Button>().Class("close-caption-button").Class(":pointerover").Descendant().OfType<Path>().Class("caption-glyph"))
        {
            Setters =
            {
                new Setter(Shape.StrokeProperty, Brushes.White)
            }
        });

        // The restore glyph is hidden by default. The two styles below match only while the window
        // carries the "maximized" class, which UpdateMaximizedState sets, and swap which of the
        // maximize button's two stacked glyphs is shown.
        Styles.Add(new Style(x => x.OfType<Path>().Class("restore-caption-glyph"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false)
            }
        });

        Styles.Add(new Style(x => x.OfType<Window>().Class("settings-window").Class("maximized").Descendant().OfType<Path>().Class("maximize-caption-glyph"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false)
            }
        });

        Styles.Add(new Style(x => x.OfType<Window>().Class("settings-window").Class("maximized").Descendant().OfType<Path>().Class("restore-caption-glyph"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true)
            }
        });

        // Is<Button> matches Button and any derived type, so this row style also covers
        // HyperlinkButton rows. The style further down removes the hyperlink underline from their
        // text.
        Styles.Add(new Style(x => x.Is<Button>().Class("about-menu-row"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 48.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 11)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SurfaceBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "HairlineBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(11)),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)
            }
        });

        Styles.Add(new Style(x => x.Is<Button>().Class("about-menu-row").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "CardHoverBrush")
            }
        });

        Styles.Add(new Style(x => x.OfType<HyperlinkButton>().Class("about-menu-row").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.TextDecorationsProperty, null)
            }
        });

        Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("cloud-usage"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.ForegroundProperty, "AccentBrush")
            }
        });

        // The "warning" and "critical" classes are toggled by the BindClass calls in
        // CreateUsageProgressBar. The critical style comes later, so its foreground takes effect
        // when both classes are set.
        Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("cloud-usage").Class("warning"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.ForegroundProperty, "CloudUsageWarningBrush")
            }
        });

        Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("cloud-usage").Class("critical"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.ForegroundProperty, "CloudUsageCriticalBrush")
            }
        });

        // The "cloud-offer" border style only sets the border brush; other properties come from
        // whatever builds that border.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cloud-offer"))
        {
            Setters =
            {
                ResourceSetter(Border.BorderBrushProperty, "AccentSoftBrush")
            }
        });
    }

    private Border CreateSidebar(INameScope nameScope)
    {
        // The asset stream is disposed when the method returns, after the Bitmap has been created
        // from it.
        using var logoStream = AssetLoader.Open(new Uri("avares://Talrelix.Desktop/Assets/Talrelix.png"));
        var logo = new Image
        {
            Width = 40,
            Height = 40,
            Source = new Bitmap(logoStream)
        };
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

        var productName = new TextBlock
        {
            Text = "Talrelix",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = -0.3
        };
        Grid.SetColumn(productName, 1);

        // The top margin of 50 places the logo below the 44-pixel title row, which the sidebar
        // also covers.
        var brandGrid = new Grid
        {
            Margin = new Thickness(22, 50, 20, 24),
            ColumnDefinitions = new ColumnDefinitions("42,*"),
            ColumnSpacing = 12
        };
        brandGrid.Children.Add(logo);
        brandGrid.Children.Add(productName);

        // The rows are "Auto,*,Auto": brand at the top, the section list in the middle row, and
        // the status cards pinned to the bottom.
        var sidebarGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };
        sidebarGrid.Children.Add(brandGrid);
        sidebarGrid.Children.Add(CreateSectionList());
        sidebarGrid.Children.Add(CreateSidebarCards(nameScope));

        var sidebar = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = sidebarGrid
        };
        // Spanning both root rows lets the sidebar background run up under the title bar area.
        Grid.SetRowSpan(sidebar, 2);
        BindResource(sidebar, Border.BackgroundProperty, "SidebarBrush");
        BindResource(sidebar, Border.BorderBrushProperty, "HairlineBrush");
        return sidebar;
    }

    /// <summary>
    /// The item template ignores the item it is given. CreateNavigationCard builds a fresh grid
    /// whose bindings resolve against each item through the inherited DataContext.
    /// </summary>
    private ListBox CreateSectionList()
    {
        var sectionList = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateNavigationCard())
        };
        Grid.SetRow(sectionList, 1);
        BindTo(sectionList, ItemsControl.ItemsSourceProperty, "Sections");
        // SelectedSection also drives the content area through the "SelectedSection.Content"
        // binding, so changing the selection swaps the page.
        BindTo(sectionList, SelectingItemsControl.SelectedItemProperty, "SelectedSection");

        // These styles are scoped to this ListBox. Item padding is zero because the navigation
        // card supplies its own 13 by 11 margin, and stretched content alignment lets that card
        // fill the row.
        sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });

        sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "CardHoverBrush")
            }
        });

        sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "SelectedBrush")
            }
        });

        // For the selected item, the label text and the glyph stroke switch to the accent brush,
        // matched through the "nav-label" and "nav-glyph" classes from CreateNavigationCard.
        sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>().Class("nav-label"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "AccentTextBrush")
            }
        });

        sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Path>().Class("nav-glyph"))
        {
            Setters =
            {
                ResourceSetter(Shape.StrokeProperty, "AccentTextBrush")
            }
        });

        return sectionList;
    }

    /// <summary>
    /// The order of the Add calls sets the vertical order of the cards. Each card hides itself
    /// through its own visibility binding.
    /// </summary>
    private StackPanel CreateSidebarCards(INameScope nameScope)
    {
        var cards = new StackPanel
        {
            Margin = new Thickness(16, 18, 16, 20),
            Spacing = 10
        };
        Grid.SetRow(cards, 2);

        cards.Children.Add(CreateUpdateCard(nameScope));
        cards.Children.Add(CreateCloudUsageCard(nameScope));
        cards.Children.Add(CreateLaunchAtLoginCard(nameScope));
        cards.Children.Add(CreateShortcutCard());
        return cards;
    }

    private static Border CreateUpdateCard(INameScope nameScope)
    {
        var message = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // The AppUpdate.* paths resolve against the window's DataContext, because this card does
        // not rebind its context.
        BindTo(message, TextBlock.TextProperty, "AppUpdate.Message");

        var openStoreButton = CreateCardButton("primary");
        BindTranslation(openStoreButton, ContentControl.ContentProperty, "Update_OpenStore");
        BindTo(openStoreButton, Button.CommandProperty, "AppUpdate.OpenStoreCommand");

        var card = CreateCard(12, new StackPanel
        {
            Spacing = 8,
            Children = { message, openStoreButton }
        });
        // The name is registered before the scope is completed in InitializeComponent, so the card
        // can be found under "SettingsUpdateCard".
        Register(nameScope, "SettingsUpdateCard", card);
        BindTo(card, Visual.IsVisibleProperty, "AppUpdate.IsUpdateAvailable");
        return card;
    }

    private static Border CreateCloudUsageCard(INameScope nameScope)
    {
        var cloudUsageText = CreateCardHeading();
        BindTo(cloudUsageText, TextBlock.TextProperty, "CloudUsageDescription");

        // Both bars use a 0–100 range, and the warning or critical class is chosen from the usage
        // flags on License.
        var cloudUsageBar = CreateUsageProgressBar("IsCloudUsageWarning", "IsCloudUsageCritical", "CloudUsagePercent");
        Register(nameScope, "SidebarCloudUsageProgressBar", cloudUsageBar);

        var topUpUsageText = CreateCardHeading();
        BindTo(topUpUsageText, TextBlock.TextProperty, "TopUpUsageDescription");

        var topUpUsageBar = CreateUsageProgressBar("IsTopUpUsageWarning", "IsTopUpUsageCritical", "TopUpUsagePercent");
        Register(nameScope, "SidebarTopUpUsageProgressBar", topUpUsageBar);
        // The top-up bar and the panel around it are both bound to HasTopUpCredit, so the heading
        // and the meter hide together.
        BindTo(topUpUsageBar, Visual.IsVisibleProperty, "HasTopUpCredit");

        var topUpPanel = new StackPanel
        {
            Spacing = 6,
            Children = { topUpUsageText, CreateUsageMeter(topUpUsageBar) }
        };
        BindTo(topUpPanel, Visual.IsVisibleProperty, "HasTopUpCredit");

        var card = CreateCard(14, new StackPanel
        {
            Spacing = 9,
            Children = { cloudUsageText, CreateUsageMeter(cloudUsageBar), topUpPanel }
        });
        // Once DataContext is License, the card's own ShowCloudUsage visibility and every binding
        // inside it resolve against License, not the window's view model.
        BindTo(card, StyledElement.DataContextProperty, "License");
        BindTo(card, Visual.IsVisibleProperty, "ShowCloudUsage");
        return card;
    }

    private static Border CreateLaunchAtLoginCard(INameScope nameScope)
    {
        var title = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        BindTranslation(title, TextBlock.TextProperty, "Startup_OptInTitle");

        var description = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        BindTranslation(description, TextBlock.TextProperty, "Startup_OptInDescription");

        var enableButton = CreateCardButton("primary");
        BindTranslation(enableButton, ContentControl.ContentProperty, "Startup_OptInEnable");
        BindTo(enableButton, Button.CommandProperty, "EnableLaunchAtLoginCommand");
        // The enable button and the open-login-items button use opposite
        // RequiresLaunchAtLoginApproval bindings, so exactly one of them is visible.
        BindTo(enableButton, Visual.IsVisibleProperty, "!RequiresLaunchAtLoginApproval");
        BindTo(enableButton, InputElement.IsEnabledProperty, "!IsLaunchAtLoginBusy");

        var openLoginItemsButton = CreateCardButton("secondary");
        BindTranslation(openLoginItemsButton, ContentControl.ContentProperty, "Settings_OpenLoginItems");
        BindTo(openLoginItemsButton, Button.CommandProperty, "OpenLoginItemsSettingsCommand");
        BindTo(openLoginItemsButton, Visual.IsVisibleProperty, "RequiresLaunchAtLoginApproval");

        var card = CreateCard(12, new StackPanel
        {
            Spacing = 8,
            Children = { title, description, enableButton, openLoginItemsButton }
        });
        Register(nameScope, "LaunchAtLoginSuggestionCard", card);
        // The card is rebound to General, the same object the launch-at-login section on the
        // overview page uses.
        BindTo(card, StyledElement.DataContextProperty, "General");
        BindTo(card, Visual.IsVisibleProperty, "ShouldShowLaunchAtLoginSuggestion");
        return card;
    }

    private Border CreateShortcutCard()
    {
        var heading = CreateCardHeading();
        BindTranslation(heading, TextBlock.TextProperty, "Settings_GlobalShortcut");

        var shortcutText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        BindTo(shortcutText, TextBlock.TextProperty, "DisplayText");
        BindResource(shortcutText, TextBlock.ForegroundProperty, "AccentTextBrush");

        var shortcutChip = new Border
        {
            Classes = { "shortcut-chip" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = shortcutText
        };

        var recordButton = CreateCardButton("secondary");
        BindTo(recordButton, ContentControl.ContentProperty, "RecordButtonText");
        // This uses the same handler as the shortcut page's record button, so either one starts
        // recording.
        recordButton.Click += OnRecordShortcutClick;

        var card = CreateCard(14, new StackPanel
        {
            Spacing = 9,
            Children = { heading, shortcutChip, recordButton }
        });
        BindTo(card, Visual.IsVisibleProperty, "HasShortcut");
        // With DataContext set to Shortcut, DisplayText and RecordButtonText resolve against that
        // object.
        BindTo(card, StyledElement.DataContextProperty, "Shortcut");
        return card;
    }

    private static Border CreateTitleBarDragArea()
    {
        // A transparent background, unlike a null one, makes the border hit-testable, so it
        // receives pointer input across the whole title row.
        var dragArea = new Border
        {
            Height = 44,
            Background = Brushes.Transparent
        };
        Grid.SetColumnSpan(dragArea, 2);
        // Marking the element with the TitleBar decoration role lets the platform treat the title
        // row as a window drag region.
        WindowDecorationProperties.SetElementRole(dragArea, WindowDecorationsElementRole.TitleBar);
        return dragArea;
    }

    private StackPanel CreateCaptionButtons(INameScope nameScope)
    {
        var captionButtons = new StackPanel
        {
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            ZIndex = 100,
            IsVisible = OperatingSystem.IsWindows()
        };
        Register(nameScope, "WindowsCaptionButtons", captionButtons);
        Grid.SetColumnSpan(captionButtons, 2);
        // The DecorationsElement role marks the button strip as part of the window decorations,
        // separate from the drag region.
        WindowDecorationProperties.SetElementRole(captionButtons, WindowDecorationsElementRole.DecorationsElement);

        captionButtons.Children.Add(CreateCaptionButton(
            "Common_Minimize",
            OnMinimizeWindowClick,
            CreateCaptionGlyph("M 0,5 L 10,5")));

        // The maximize button holds two stacked glyphs in one canvas; the "maximized" styles
        // decide which one is visible.
        captionButtons.Children.Add(CreateCaptionButton(
            "Common_Maximize",
            OnMaximizeWindowClick,
            CreateCaptionGlyph("M 0.5,0.5 L 9.5,0.5 L 9.5,9.5 L 0.5,9.5 Z", "maximize-caption-glyph"),
            CreateCaptionGlyph("M 2.5,0.5 L 9.5,0.5 L 9.5,7.5 M 7.5,2.5 L 0.5,2.5 L 0.5,9.5 L 7.5,9.5 Z", "restore-caption-glyph")));

        var closeButton = CreateCaptionButton(
            "Common_Close",
            OnCloseWindowClick,
            CreateCaptionGlyph("M 1,1 L 9,9 M 9,1 L 1,9"));
        closeButton.Classes.Add("close-caption-button");
        captionButtons.Children.Add(closeButton);

        return captionButtons;
    }

    private Grid CreateContentArea()
    {
        // The loading panel and the section host share row 0 of the content grid; IsLoading and
        // IsReady decide which one shows.
        var loadingText = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 11
        };
        BindTranslation(loadingText, TextBlock.TextProperty, "Common_Loading");

        var loadingPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Children =
            {
                new ProgressBar { IsIndeterminate = true, Width = 150, Height = 4 },
                loadingText
            }
        };
        BindTo(loadingPanel, Visual.IsVisibleProperty, "IsLoading");

        // The data template is chosen by the runtime type of SelectedSection.Content, with each
        // FuncDataTemplate<T> matching instances of T. The page builders run each time a page is
        // materialized, and only the license page receives the template's name scope.
        var sectionHost = new ContentControl
        {
            Margin = new Thickness(36, 18, 38, 24),
            DataTemplates =
            {
                new FuncDataTemplate<SettingsOverviewViewModel>((_, _) => BuildSettingsContent()),
                new FuncDataTemplate<ActionsSettingsViewModel>((_, _) => BuildActionsPage(null!)),
                new FuncDataTemplate<LicenseSettingsViewModel>((_, nameScope) => BuildLicensePage(nameScope)),
                new FuncDataTemplate<AboutSettingsViewModel>((_, _) => BuildAboutPage(null!))
            }
        };
        BindTo(sectionHost, ContentControl.ContentProperty, "SelectedSection.Content");
        BindTo(sectionHost, Visual.IsVisibleProperty, "IsReady");

        // The status bar sits in the Auto row below the page and hides when HasStatusMessage is
        // false.
        var statusText = new TextBlock
        {
            Classes = { "secondary" },
            FontSize = 9
        };
        BindTo(statusText, TextBlock.TextProperty, "StatusMessage");

        var statusBar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(36, 9),
            Child = statusText
        };
        Grid.SetRow(statusBar, 1);
        BindTo(statusBar, Visual.IsVisibleProperty, "HasStatusMessage");
        BindResource(statusBar, Border.BackgroundProperty, "SurfaceElevatedBrush");
        BindResource(statusBar, Border.BorderBrushProperty, "HairlineBrush");

        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        Grid.SetRow(contentGrid, 1);
        Grid.SetColumn(contentGrid, 1);
        contentGrid.Children.Add(loadingPanel);
        contentGrid.Children.Add(sectionHost);
        contentGrid.Children.Add(statusBar);
        return contentGrid;
    }

    /// <summary>
    /// This overload, used by the sidebar cards, applies the caller's padding and parses CardShadow
    /// on every call.
    /// </summary>
    private static Border CreateCard(double padding, Control child) =>
        new()
        {
            Classes = { "card" },
            Padding = new Thickness(padding),
            BoxShadow = BoxShadows.Parse(CardShadow),
            Child = child
        };

    private static TextBlock CreateCardHeading() =>
        new()
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };

    private static Button CreateCardButton(string buttonClass) =>
        new()
        {
            Classes = { buttonClass },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 7)
        };

    /// <summary>
    /// With a 0–100 range, the bound percentage maps directly onto the bar; for example, a value of
    /// 75 fills three quarters of its 150-pixel width.
    /// </summary>
    private static ProgressBar CreateUsageProgressBar(string warningPath, string criticalPath, string valuePath)
    {
        var progressBar = new ProgressBar
        {
            Width = 150,
            Height = 6,
            Classes = { "cloud-usage" },
            Minimum = 0,
            Maximum = 100
        };
        progressBar.BindClass("warning", new ReflectionBinding(warningPath), null);
        progressBar.BindClass("critical", new ReflectionBinding(criticalPath), null);
        BindTo(progressBar, RangeBase.ValueProperty, valuePath);
        return progressBar;
    }

    /// <summary>
    /// The wrapper has the same 150 by 6 size as the bar. Its corner radius of 3, combined with
    /// ClipToBounds, rounds both ends of the bar.
    /// </summary>
    private static Border CreateUsageMeter(ProgressBar progressBar) =>
        new()
        {
            Width = 150,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = progressBar
        };

    /// <summary>
    /// The glyphs are drawn inside a fixed 10 by 10 canvas, so their path coordinates use that
    /// space, and glyphs passed together overlap.
    /// </summary>
    private static Button CreateCaptionButton(string toolTipKey, EventHandler<RoutedEventArgs> onClick, params Path[] glyphs)
    {
        var canvas = new Canvas
        {
            Width = 10,
            Height = 10
        };
        canvas.Children.AddRange(glyphs);

        var button = new Button
        {
            Classes = { "caption-button" },
            Content = canvas
        };
        BindTranslation(button, ToolTip.TipProperty, toolTipKey);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The "caption-glyph" class ties the glyph to the close-hover style. Extra classes such as
    /// "maximize-caption-glyph" tie it to the "maximized" visibility styles.
    /// </summary>
    private static Path CreateCaptionGlyph(string data, params string[] extraClasses)
    {
        var glyph = new Path
        {
            Classes = { "caption-glyph" },
            Data = Geometry.Parse(data),
            StrokeThickness = 1
        };
        glyph.Classes.AddRange(extraClasses);
        BindResource(glyph, Shape.StrokeProperty, "TextPrimaryBrush");
        return glyph;
    }

    /// <summary>
    /// Setting Name as well as registering the control keeps the Name property consistent with the
    /// scope lookup.
    /// </summary>
    private static void Register(INameScope nameScope, string name, Control control)
    {
        control.Name = name;
        nameScope.Register(name, control);
    }

    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new ReflectionBinding(path));

    /// <summary>
    /// The setter wraps the key in a DynamicResourceExtension, so the styled value follows resource
    /// changes such as a theme switch.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// This does the same as SetTranslated but without a target service provider: a binding result
    /// is bound, and any other value is set once.
    /// </summary>
    private static void BindTranslation(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TranslateExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private void OnRecordShortcutClick(object? sender, RoutedEventArgs e)
    {
        // The click is ignored unless the DataContext is the window view model, and nothing is
        // recorded if its Shortcut is null.
        if (DataContext is SettingsWindowViewModel viewModel)
        {
            viewModel.Shortcut?.BeginRecording();
            SettingsWindowFocusCoordinator.RequestFocus(this);
        }
    }

    private async void OnShortcutRecordingKeyDown(object? sender, KeyEventArgs e)
    {
        // The pattern passes only while a Shortcut object exists and is recording; otherwise the
        // key continues to its normal target.
        if (DataContext is not SettingsWindowViewModel { Shortcut: { IsRecording: true } shortcut })
        {
            return;
        }

        // Handled is set first, so Escape, bare modifiers and unsupported keys are also kept from
        // other controls while recording.
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            shortcut.CancelRecording();
            return;
        }

        // A press of a modifier alone returns without reporting, so the user can hold modifiers
        // and then press the main key. The modifiers are read from KeyModifiers on that final key.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        // Letters, F1–F24 and Space use the enum name, for example Key.F5 gives "F5". Digits are
        // offset from D0, so Key.D7 gives 7 − 0 = "7". This relies on the Key members in each
        // range being contiguous.
        var key = e.Key switch
        {
            >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F24 or Key.Space => e.Key.ToString(),
            >= Key.D0 and <= Key.D9 => (e.Key - Key.D0).ToString(),
            _ => null
        };
        if (key is null)
        {
            // Any other key, such as an arrow, is reported as unsupported and recording stays
            // active.
            shortcut.ReportUnsupportedKey();
            return;
        }

        // Each held modifier adds its flag; for example, Ctrl+Shift+K yields Control | Shift with
        // the key "K".
        var modifiers = (e.KeyModifiers.HasFlag(KeyModifiers.Control) ? ShortcutModifiers.Control : ShortcutModifiers.None)
            | (e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? ShortcutModifiers.Alt : ShortcutModifiers.None)
            | (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? ShortcutModifiers.Shift : ShortcutModifiers.None)
            | (e.KeyModifiers.HasFlag(KeyModifiers.Meta) ? ShortcutModifiers.Meta : ShortcutModifiers.None);

        // The handler is async void, and Handled is already set before the await, so routing has
        // finished with the event by the time the shortcut is applied.
        await shortcut.ApplyCapturedShortcutAsync(new KeyboardShortcut { Modifiers = modifiers, Key = key });
    }

    private void OnCloseWindowClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnMinimizeWindowClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeWindowClick(object? sender, RoutedEventArgs e)
    {
        // Toggling WindowState raises the property change that runs UpdateMaximizedState, which
        // swaps the caption glyph and the root margin.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
