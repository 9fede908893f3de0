using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.ViewModels;
using System.Text.Json;

namespace DorlaZo.Mobile.Views
{
    public partial class ChartPage : ContentPage
    {
        /// <summary>
        /// Write-only; assigns Symbol, and reloads bars only when the view model already finished
        /// loading.
        /// </summary>
        public string SymbolParam { set
        {
            // Ignored if the binding context isn't a ChartViewModel yet.
            if (BindingContext is not ChartViewModel vm) return;
            vm.Symbol = value;
            // Fire-and-forget reload.
            if (vm.IsLoaded) _ = vm.LoadBarsAsync();
        } }
    }
}
