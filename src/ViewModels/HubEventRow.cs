namespace DorlaZo.Mobile.ViewModels;

/// <summary>One economic-calendar line of the hub's explore preview.</summary>
public sealed class HubEventRow
{
    public string TimeStr { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>1-3, coloured by ImportanceColorConverter.</summary>
    public int Importance { get; init; }
}
