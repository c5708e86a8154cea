using System.Linq;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

/// <summary>
/// Shows the first settings section when the window opens without one being selected.
/// </summary>
public static class SettingsInitialSectionNavigator
{
    public static bool TryApply(SettingsWindow window)
    {
        if (window.DataContext is not SettingsWindowViewModel { SelectedSection: null } viewModel
            || viewModel.Sections.FirstOrDefault() is not { } section)
        {
            return false;
        }

        viewModel.SelectSection(section.Id);
        return true;
    }
}
