using System;
using Avalonia.Controls.ApplicationLifetimes;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop;

/// <summary>
/// Forwards Avalonia activation events to the custom protocol activation queue.
/// </summary>
internal sealed class AvaloniaApplicationActivationSource(
    IActivatableLifetime lifetime) : IApplicationActivationSource
{
    public event EventHandler<ActivatedEventArgs>? Activated
    {
        add => lifetime.Activated += value;
        remove => lifetime.Activated -= value;
    }
}
