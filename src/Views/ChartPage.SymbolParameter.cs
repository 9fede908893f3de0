using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.ViewModels;
using System.Text.Json;

namespace DorlaZo.Mobile.Views
{
    public partial class ChartPage : ContentPage
    {
        /// <summary>
        /// Assigns Symbol, and reloads bars only when the view model already finished loading.
        /// </summary>
        private void ApplySymbolParam(string value)
        {
            // Ignored if the binding context isn't a ChartViewModel yet.
            if (BindingContext is not ChartViewModel vm) return;
            vm.Symbol = value;
            // Fire-and-forget reload.
            if (vm.IsLoaded) _ = vm.LoadBarsAsync();
        }
    }
}
