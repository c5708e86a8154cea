/*
 * Code-behind for a rating prompt dialog that forwards button clicks to the RatingPromptViewModel
 * in DataContext and closes with a RatingPromptResult for the caller. Liked and disliked answers
 * leave the window open, while postpone and opt-out close it once the view model call finishes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Views;

public sealed partial class RatingPromptWindow : Window
{
    public RatingPromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before DataContext is set.
    /// </summary>
    public RatingPromptWindow(RatingPromptViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private async void OnLikedClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is RatingPromptViewModel viewModel)
        {
            await viewModel.AnswerAsync(true);
        }
    }

    private async void OnDislikedClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is RatingPromptViewModel viewModel)
        {
            await viewModel.AnswerAsync(false);
        }
    }

    private async void OnPostponeClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is RatingPromptViewModel viewModel)
        {
            await viewModel.PostponeAsync();
        }

        // Runs even when DataContext holds no view model, so the dialog still closes.
        Close(RatingPromptResult.Closed);
    }

    private async void OnOptOutClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is RatingPromptViewModel viewModel)
        {
            await viewModel.OptOutAsync();
        }

        Close(RatingPromptResult.Closed);
    }

    private void OnOpenFeedbackClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Skips the view model and leaves the caller to act on the OpenFeedback result.
        Close(RatingPromptResult.OpenFeedback);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close(RatingPromptResult.Closed);
    }
}
