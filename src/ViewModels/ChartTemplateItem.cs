using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// A saved chart look: a name, a timeframe and the indicators that were on. Deleting takes two
/// taps: the first one turns the delete text into the confirmation.
/// </summary>
public partial class ChartTemplateItem : ObservableObject
{
    [ObservableProperty] private string _name = "";
    public string Timeframe { get; set; } = "H1";
    public List<string> Indicators { get; set; } = new();

    [JsonIgnore] public string Subtitle => Indicators.Count == 0 ? Timeframe : Timeframe + " · " + string.Join(", ", Indicators);
    [JsonIgnore] public bool ConfirmingDelete { get; private set; }
    [JsonIgnore] public string DeleteText => Loc.T(ConfirmingDelete ? "chart.templates.confirmDelete" : "chart.templates.delete");

    public void AskDelete()
    {
        ConfirmingDelete = true;
        OnPropertyChanged(nameof(DeleteText));
    }
}
