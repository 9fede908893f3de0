using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>News: Latest / Top, category chips, search, saved marks and load-more.</summary>
public partial class NewsTab : ContentPage
{
    private readonly NewsViewModel _vm;

    public NewsTab(NewsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The singleton keeps its list between visits; only the first visit loads.
        if (_vm.Items.Count == 0) _vm.RefreshCommand.Execute(null);
    }
}
