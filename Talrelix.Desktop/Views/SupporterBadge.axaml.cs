/*
 * A sealed user control whose content is built from its matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrelix.Desktop.Views
{
    public sealed partial class SupporterBadge : UserControl
    {
        public SupporterBadge()
        {
            // Fills this control with the elements declared in that markup.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
