/*
 * Formats the localized title and message shown while an action runs, once, in the constructor,
 * from the action name and source description.
 */
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.ViewModels;

public sealed class ProcessingViewModel : ViewModelBase
{
    public ProcessingViewModel(string actionName, string sourceDescription)
    {
        Title = AppLocalizer.Format("Processing_Applying", actionName);
        Message = AppLocalizer.Format("Processing_Source", sourceDescription);
    }

    public string Title { get; }

    public string Message { get; }
}
