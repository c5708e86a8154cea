/*
 * Holds a finished response for display: a title, the response text, a localized source line, and
 * a copy button label that MarkCopied switches to a "copied" text. Closing is left to the host,
 * because CloseCommand only raises CloseRequested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class RewriteResponseViewModel : ViewModelBase
{
    [ObservableProperty] private string copyButtonText = AppLocalizer.Get("Response_Copy");

    public RewriteResponseViewModel(string title, string responseText, string sourceDescription)
    {
        // A null argument throws ArgumentNullException, and an empty or whitespace argument throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(responseText);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDescription);
        Title = title;
        ResponseText = responseText;
        SourceLabel = AppLocalizer.Format("Processing_Source", sourceDescription);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
    }

    public string Title { get; }
    public string ResponseText { get; }
    public string SourceLabel { get; }
    public IRelayCommand CloseCommand { get; }
    public event EventHandler? CloseRequested;

    public void MarkCopied() => CopyButtonText = AppLocalizer.Get("Response_Copied");
}
