using System.ComponentModel;
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.Localization;

/// <summary>Indexer over <see cref="AppLocalizer"/> that bindings follow when the language changes.</summary>
public sealed class LocalizationBindingSource : INotifyPropertyChanged
{
    public static LocalizationBindingSource Instance { get; } = new();

    private LocalizationBindingSource()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => AppLocalizer.Get(key);

    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
