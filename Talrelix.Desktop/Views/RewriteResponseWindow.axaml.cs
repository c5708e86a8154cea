/*
 * Shows a rewritten response held by its view model, copies that text to the clipboard on request,
 * and closes itself when the view model raises CloseRequested. The handler is detached when the
 * window closes, so the view model keeps no reference to it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Talrelix.Desktop.ViewModels;
using System.Diagnostics;

namespace Talrelix.Desktop.Views;

public sealed partial class RewriteResponseWindow : Window
{
    public RewriteResponseWindow()
    {
        InitializeComponent();
    }

    public RewriteResponseWindow(RewriteResponseViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private async void OnCopyClick(object sender, RoutedEventArgs eventArgs)
    {
        // With no view model or clipboard, the click does nothing.
        if (DataContext is not RewriteResponseViewModel viewModel || Clipboard is null)
        {
            return;
        }

        try
        {
            // MarkCopied runs only after the text is set, continuing on the captured UI context.
            await Clipboard.SetTextAsync(viewModel.ResponseText).ConfigureAwait(true);
            viewModel.MarkCopied();
        }
        catch (Exception exception)
        {
            // On failure, the response is not marked as copied and the error is only traced.
            Trace.TraceWarning("The Talrelix response could not be copied: {0}", exception.Message);
        }
    }

    private void OnCloseRequested(object? sender, EventArgs eventArgs) => Close();
}
