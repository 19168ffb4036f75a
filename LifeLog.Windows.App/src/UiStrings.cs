using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;
using LifeLog.Windows.Core;

namespace LifeLog.Windows.App;

/// <summary>
/// The window's texts for XAML through its indexer; Refresh makes every binding read them again
/// after a language switch.
/// </summary>
public sealed class UiStrings : INotifyPropertyChanged
{
    public static UiStrings Current { get; } = new();
    public string this[string key] => UiText.Get(key);
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}

/// <summary>
/// {local:Text Key} in XAML: a binding to UiStrings.Current[Key].
/// </summary>
public sealed class TextExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider services) =>
        new Binding($"[{key}]") { Source = UiStrings.Current }.ProvideValue(services);
}
