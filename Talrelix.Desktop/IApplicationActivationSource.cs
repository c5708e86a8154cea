/*
 * Abstracts a source of Avalonia application activation events for subscribers.
 */
using Avalonia.Controls.ApplicationLifetimes;

namespace Talrelix.Desktop;

internal interface IApplicationActivationSource
{
    event EventHandler<ActivatedEventArgs>? Activated;
}
