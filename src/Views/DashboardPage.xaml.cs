/*
 * Loads the shell's XAML layout, then binds it to the injected dashboard view model.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class DashboardPage : Shell
{
    public DashboardPage(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
