/*
 * Builds, in code, the item visuals for two settings combo boxes: accent colours appear as a small
 * round swatch beside a name, and providers appear as a display name with an optional recommended
 * badge. The two factory methods wrap the builders in FuncDataTemplate instances, so each item
 * gets a fresh control tree. The builders never read the item directly. They attach reflection
 * bindings by property name, so text, colour and visibility come from whatever object becomes the
 * control's DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talrelix.Desktop.Localization;

namespace Talrelix.Desktop.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The template's arguments (the item and a name scope) are discarded. The returned panel
    /// reaches the item only through its DataContext bindings, and this builder never uses its
    /// provider argument.
    /// </summary>
    private static IDataTemplate CreateAccentColorItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => (Control)ComboBoxItemTemplates.BuildAccentColorItem(null!));

    /// <summary>
    /// Same pattern as the accent template, except that here the provider argument is passed on to
    /// TranslateExtension for the badge text.
    /// </summary>
    private static IDataTemplate CreateProviderItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => (Control)ComboBoxItemTemplates.BuildProviderItem(null!));

    private partial class ComboBoxItemTemplates
    {
        public static object BuildAccentColorItem(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };

            var swatch = new Ellipse
            {
                Width = 11.0,
                Height = 11.0
            };
            panel.Children.Add(swatch);
            // Reflection binding resolved by name at run time. The item type must expose a
            // PreviewBrush property, or the swatch has no fill.
            swatch.Bind(Shape.FillProperty, new ReflectionBinding("PreviewBrush"));

            var nameText = new TextBlock();
            panel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            nameText.VerticalAlignment = VerticalAlignment.Center;

            return panel;
        }

        public static object BuildProviderItem(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };

            var displayNameText = new TextBlock();
            panel.Children.Add(displayNameText);
            displayNameText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
            displayNameText.VerticalAlignment = VerticalAlignment.Center;

            var badge = new Border();
            panel.Children.Add(badge);
            // The badge is shown only for items whose IsRecommended is true.
            badge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsRecommended"));
            badge.CornerRadius = new CornerRadius(7.0, 7.0, 7.0, 7.0);
            badge.Padding = new Thickness(7.0, 2.0, 7.0, 2.0);
            // Binds to a resource observable rather than doing a one-time lookup, so the
            // background follows later changes to AccentSoftBrush.
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentSoftBrush"));

            var badgeText = new TextBlock();
            badge.Child = badgeText;

            object recommendedText = new TranslateExtension("Common_Recommended").ProvideValue(serviceProvider);
            // The extension may return a binding, which is attached so the text follows its
            // source, or a plain value. Any non-string value ends up as null text.
            if (recommendedText is BindingBase recommendedBinding)
            {
                badgeText.Bind(TextBlock.TextProperty, recommendedBinding);
            }
            else
            {
                badgeText.Text = recommendedText as string;
            }

            badgeText.FontSize = 9.0;
            badgeText.FontWeight = FontWeight.SemiBold;
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("AccentBrush"));

            return panel;
        }
    }
}
