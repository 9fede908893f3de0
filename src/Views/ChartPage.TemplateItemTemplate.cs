/*
 * Builds the view for one chart template item: an editable name, a subtitle and a delete button
 * stacked vertically, all bound to a ChartTemplateItem.
 */
using DorlaZo.Mobile.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace DorlaZo.Mobile.Views;

public partial class ChartPage : ContentPage
{
    private static DataTemplate CreateChartTemplateItemTemplate()
    {
        // The factory runs once for each displayed item, so each item gets its own controls.
        return new DataTemplate(() =>
        {
            var nameEntry = new Entry();
            // TwoWay writes the user's edits back into the item's Name.
            nameEntry.SetBinding(Entry.TextProperty, nameof(ChartTemplateItem.Name), BindingMode.TwoWay);

            var subtitleLabel = new Label();
            subtitleLabel.SetBinding(Label.TextProperty, nameof(ChartTemplateItem.Subtitle));

            var deleteButton = new Button();
            deleteButton.SetBinding(Button.TextProperty, nameof(ChartTemplateItem.DeleteText));
            // The "." path passes the whole bound item as the parameter.
            deleteButton.SetBinding(Button.CommandParameterProperty, ".");

            var tapGesture = new TapGestureRecognizer();
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

            var layout = new VerticalStackLayout
            {
                Children = { nameEntry, subtitleLabel, deleteButton }
            };
            // A tap anywhere on the layout also passes the bound item as the parameter.
            layout.GestureRecognizers.Add(tapGesture);
            return layout;
        });
    }
}
