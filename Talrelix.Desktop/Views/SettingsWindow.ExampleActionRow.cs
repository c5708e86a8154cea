/*
 * Builds the row used in lists of items that can be added: a bold name and a one-line summary on
 * the left, and a fixed square action cell on the right holding either an add button or an added
 * indicator. Every dynamic part is a reflection binding against the row's DataContext, so the item
 * must expose Name, Summary, AddCommand and IsAdded. SetTranslatedTip turns a localization key
 * into a tooltip and accepts either a binding or a fixed value from TranslateExtension.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Talrelix.Desktop.Localization;

namespace Talrelix.Desktop.Views
{
    public sealed partial class SettingsWindow : Window
    {
        private partial class RowTemplates
        {
            /// <summary>
            /// Returns the outer Border. Its look comes from the compact-row class plus the local
            /// margin and padding; the 7-unit bottom margin spaces consecutive rows.
            /// </summary>
            public static object? BuildAddableRow(IServiceProvider? serviceProvider)
            {
                var row = new Border
                {
                    Margin = new Thickness(0.0, 0.0, 0.0, 7.0),
                    Padding = new Thickness(11.0, 9.0, 11.0, 9.0)
                };
                row.Classes.Add("compact-row");

                // The star column gives the texts the remaining width, and the auto column is
                // sized by the 34-wide action cell. Long names therefore shrink the text area
                // instead of pushing the button out.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                    },
                    ColumnSpacing = 11.0
                };
                row.Child = grid;

                var texts = new StackPanel
                {
                    Spacing = 2.0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(texts);

                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 11.0
                };
                nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
                texts.Children.Add(nameText);

                // Limited to one line with a trailing ellipsis, so a long summary cannot change
                // the row's height.
                var summaryText = new TextBlock
                {
                    FontSize = 9.0,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1
                };
                summaryText.Bind(TextBlock.TextProperty, new ReflectionBinding("Summary"));
                summaryText.Classes.Add("secondary");
                texts.Children.Add(summaryText);

                // Fixed 34×34 cell. The button and the indicator are both placed in it and
                // overlap, which keeps the row width the same when the state flips.
                var actionCell = new Grid
                {
                    Width = 34.0,
                    Height = 34.0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(actionCell, 1);
                grid.Children.Add(actionCell);

                var addButton = new Button();
                addButton.Classes.Add("icon-button");
                SetTranslatedTip(addButton, "Common_Add", serviceProvider);
                addButton.Bind(Button.CommandProperty, new ReflectionBinding("AddCommand"));
                // The ! prefix negates the bound value, so the button shows only while IsAdded is
                // false. The indicator below binds the plain value, so for a boolean IsAdded
                // exactly one of the two is visible.
                addButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsAdded"));
                addButton.Content = new PathIcon
                {
                    Width = 14.0,
                    Height = 14.0,
                    Data = Geometry.Parse("M11,5H13V11H19V13H13V19H11V13H5V11H11V5Z")
                };
                actionCell.Children.Add(addButton);

                var addedIndicator = new Border();
                addedIndicator.Classes.Add("added-indicator");
                SetTranslatedTip(addedIndicator, "Common_Added", serviceProvider);
                addedIndicator.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAdded"));
                actionCell.Children.Add(addedIndicator);

                var checkIcon = new PathIcon
                {
                    Width = 14.0,
                    Height = 14.0
                };
                // Bound through a resource observable, so the icon colour updates if
                // AccentTextBrush changes.
                BindResource(checkIcon, TemplatedControl.ForegroundProperty, "AccentTextBrush");
                checkIcon.HorizontalAlignment = HorizontalAlignment.Center;
                checkIcon.VerticalAlignment = VerticalAlignment.Center;
                checkIcon.Data = Geometry.Parse("M9,16.17L4.83,12L3.41,13.41L9,19L21,7L19.59,5.59Z");
                addedIndicator.Child = checkIcon;

                return row;
            }

            /// <summary>
            /// The provider is handed straight to the extension. A returned binding is attached to
            /// TipProperty; any other value is stored with SetTip as the tip content.
            /// </summary>
            private static void SetTranslatedTip(Control target, string key, IServiceProvider? serviceProvider)
            {
                var tip = new TranslateExtension(key).ProvideValue(serviceProvider!);
                if (tip is BindingBase tipBinding)
                {
                    target.Bind(ToolTip.TipProperty, tipBinding);
                }
                else
                {
                    ToolTip.SetTip(target, tip);
                }
            }
        }
    }
}
