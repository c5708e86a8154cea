/*
 * Avalonia window that loads its XAML layout and can take a processing view model as its data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class ProcessingWindow : Window
{
    public ProcessingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the layout before the view model becomes the data context.
    /// </summary>
    public ProcessingWindow(ProcessingViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
