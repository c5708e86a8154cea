/*
 * Shows a confirmation window bound to a view model; when the view model raises
 * CompletionRequested, the window records the boolean in Result and closes.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class WorkflowConfirmationWindow : Window
{
    public WorkflowConfirmationWindow()
    {
        InitializeComponent();
    }

    public WorkflowConfirmationWindow(WorkflowConfirmationViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.CompletionRequested += OnCompletionRequested;
        // Detaching on Closed stops the view model's event from keeping the closed window
        // referenced.
        Closed += (_, _) => viewModel.CompletionRequested -= OnCompletionRequested;
    }

    /// <summary>
    /// Stays null if the window closes without a completion request.
    /// </summary>
    public bool? Result { get; private set; }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnCompletionRequested(bool result)
    {
        Result = result;
        Close();
    }
}
