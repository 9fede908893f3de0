/*
 * Builds a data template that shows each item as a label whose text and text color bind to the
 * item's Text and Color properties.
 */
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui;

namespace DorlaZo.Mobile.Views
{
    public partial class AnalysisPage : ContentPage
    {
        #region Finding template

        private static DataTemplate CreateFindingTemplate()
        {
            // The factory runs once per item, so each item gets its own label bound to that item's
            // context.
            return new DataTemplate(() =>
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, nameof(FindingRow.Text));
                label.SetBinding(Label.TextColorProperty, nameof(FindingRow.Color));
                return label;
            });
        }

        #endregion
    }
}
