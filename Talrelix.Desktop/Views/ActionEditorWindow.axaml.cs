/*
 * Code-behind for a dialog that edits an action: each click handler forwards to the
 * ActionEditorViewModel found in DataContext, and the window closes with a result the caller
 * reads. Save closes with a saved result only when the view model builds an action; cancel closes
 * with null. Deletion takes two clicks: the first asks the view model to request it, and only the
 * confirm handler closes with the deleted result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class ActionEditorWindow : Window
{
    public ActionEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the view model is
    /// bound.
    /// </summary>
    public ActionEditorWindow(ActionEditorViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs eventArgs)
    {
        // If building fails, the window stays open so the input can be corrected.
        if (DataContext is ActionEditorViewModel viewModel &&
            viewModel.TryBuildAction(out var action))
        {
            Close(ActionEditorResult.Saved(action));
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close(null);
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ActionEditorViewModel viewModel)
            viewModel.RequestDelete();
    }

    private void OnCancelDeleteClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ActionEditorViewModel viewModel)
            viewModel.CancelDelete();
    }

    private void OnConfirmDeleteClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close(ActionEditorResult.Deleted);
    }

    /// <summary>
    /// Event handlers must return void, so the awaited work continues after the handler hands
    /// control back to the UI loop.
    /// </summary>
    private async void OnImprovePromptClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ActionEditorViewModel viewModel)
            await viewModel.ImprovePromptAsync();
    }

    private async void OnContinueImprovementClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ActionEditorViewModel viewModel)
            await viewModel.ContinuePromptImprovementAsync();
    }

    private void OnApplyImprovementClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ActionEditorViewModel viewModel)
            viewModel.ApplyPromptSuggestion();
    }

    private void OnDismissImprovementClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ActionEditorViewModel viewModel)
            viewModel.DismissPromptImprovement();
    }
}
