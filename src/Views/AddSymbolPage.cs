using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>Adds a symbol to the favourites: the server's symbols not yet among them, filtered by the typed text; a tap adds it.</summary>
public sealed class AddSymbolPage : ContentPage
{
    private readonly DashboardViewModel _vm;
    private readonly ApiService _api;
    private Symbol[] _all = Array.Empty<Symbol>();
    private readonly Entry _search = new() { Placeholder = "EURUSD" };
    private readonly CollectionView _list = new() { SelectionMode = SelectionMode.Single };

    public AddSymbolPage(DashboardViewModel vm, ApiService api)
    {
        _vm = vm;
        _api = api;
        SetDynamicResource(BackgroundColorProperty, "Bg");
        _list.ItemTemplate = new DataTemplate(() =>
        {
            var name = new Label { FontAttributes = FontAttributes.Bold };
            name.SetBinding(Label.TextProperty, nameof(Symbol.Name));
            name.SetDynamicResource(Label.TextColorProperty, "Txt");
            var description = new Label { FontSize = 11 };
            description.SetBinding(Label.TextProperty, nameof(Symbol.Description));
            description.SetDynamicResource(Label.TextColorProperty, "Muted");
            return new VerticalStackLayout { Padding = new Thickness(14, 8), Children = { name, description } };
        });
        _search.TextChanged += (_, _) => ApplyFilter();
        _list.SelectionChanged += OnPicked;
        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { _search, _list },
        };
        // The search entry stays in row 0 by default, and only the list is moved.
        Grid.SetRow(_list, 1);
    }

    /// <summary>
    /// Symbols are fetched again each time the page appears, and the filter runs only after they
    /// arrive.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _all = await _api.GetSymbolsAsync();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var s = _search.Text?.Trim() ?? "";
        // The favourites are read on every filter pass, ignoring case, so a symbol added elsewhere
        // disappears from the list.
        var favourites = DashboardViewModel.Favourites.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty search shows every symbol that is not a favourite.
        _list.ItemsSource = _all.Where(x => !favourites.Contains(x.Name) &&
            (s.Length == 0 || x.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                           || x.Description.Contains(s, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private async void OnPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not Symbol picked) return;
        // On success the page goes back. On failure the selection is cleared so tapping the same
        // symbol raises SelectionChanged again.
        if (await _vm.AddSymbolAsync(picked.Name)) await Shell.Current.GoToAsync("..");
        else _list.SelectedItem = null;
    }
}
