using System;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class WorkflowMessageWindow : Window
{
    /// <summary>
    /// Creates the designer preview or placeholder window shell.
    /// </summary>
    public WorkflowMessageWindow()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Creates a workflow message popup bound to a message view model.
    /// </summary>
    public WorkflowMessageWindow(WorkflowMessageViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += this.OnCloseRequested;
        Closed += (_, _) => viewModel.CloseRequested -= this.OnCloseRequested;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Closes the popup when its view model requests dismissal.
    /// </summary>
    private void OnCloseRequested(object? sender, EventArgs eventArgs)
    {
        Close();
    }
}
