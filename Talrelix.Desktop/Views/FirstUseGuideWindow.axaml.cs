/*
 * Avalonia window whose markup is loaded by the parameterless constructor; the other constructor
 * chains to it first, then sets the given view model as DataContext.
 */
using Avalonia.Controls;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class FirstUseGuideWindow : Window
{
    public FirstUseGuideWindow()
    {
        InitializeComponent();
    }

    public FirstUseGuideWindow(FirstUseGuideViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
