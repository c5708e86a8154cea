using System;
using Avalonia.Data;

namespace Talrelix.Desktop.Localization;

/// <summary><c>{loc:Translate Key}</c>: a one-way binding to the translated text that follows language changes.</summary>
public sealed class TranslateExtension
{
    public TranslateExtension()
    {
    }

    public TranslateExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider? serviceProvider) =>
        new ReflectionBinding($"[{Key}]")
        {
            Source = LocalizationBindingSource.Instance,
            Mode = BindingMode.OneWay
        };
}
