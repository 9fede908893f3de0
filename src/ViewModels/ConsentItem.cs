/*
 * Describes one consent option with its form field name, label, required flag and submitted value,
 * plus an observable accepted state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One legal consent checkbox on the Register page.</summary>
public partial class ConsentItem : ObservableObject
{
    public string InputName { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Required { get; init; } = true;
    public string Value { get; init; } = "true";
    /// <summary>
    /// The toolkit generates a public Accepted property from this field that raises change
    /// notifications for binding.
    /// </summary>
    [ObservableProperty] private bool accepted;
}
