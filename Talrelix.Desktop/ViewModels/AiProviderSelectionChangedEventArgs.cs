/*
 * Event data naming the chosen AI provider and whether the user picked it explicitly.
 */
namespace Talrelix.Desktop.ViewModels;

public sealed class AiProviderSelectionChangedEventArgs(
    string providerId,
    bool wasExplicitlySelected) : EventArgs
{
    public string ProviderId { get; } = providerId;

    public bool WasExplicitlySelected { get; } = wasExplicitlySelected;
}
