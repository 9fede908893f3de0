/*
 * Builds the item template for spec rows in the quotes page, binding each control to a
 * SpecDisplayRow. Every row creates all three pieces, and IsHeader decides which ones show: a bold
 * header label, or a name and value grid with a thin separator beneath it.
 */
using CommunityToolkit.Maui.Converters;
using DorlaZo.Mobile.ViewModels;
using System.Runtime.CompilerServices;

namespace DorlaZo.Mobile.Views
{
    public partial class QuotesTab : ContentPage
    {
        /// <summary>
        /// The factory lambda runs once per displayed item, so each row gets its own controls.
        /// </summary>
        private static DataTemplate CreateSpecRowTemplate()
        {
            return new DataTemplate(() =>
            {
                var headerLabel = new Label { FontAttributes = FontAttributes.Bold };
                headerLabel.SetBinding(Label.TextProperty, nameof(SpecDisplayRow.Label));
                // Bound directly to IsHeader, while the grid and separator are bound through the
                // inverted converter, so a row shows either the header or the detail pieces.
                headerLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SpecDisplayRow.IsHeader));

                // The star column takes the remaining width and the auto column fits the value,
                // keeping values flush right.
                var rowGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    }
                };
                rowGrid.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding(nameof(SpecDisplayRow.IsHeader), converter: new InvertedBoolConverter()));

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(SpecDisplayRow.Label));
                // LabelMargin comes from the row, so names can be offset per row.
                nameLabel.SetBinding(View.MarginProperty, nameof(SpecDisplayRow.LabelMargin));
                rowGrid.Add(nameLabel, 0, 0);

                var valueLabel = new Label { HorizontalTextAlignment = TextAlignment.End };
                valueLabel.SetBinding(Label.TextProperty, nameof(SpecDisplayRow.Value));
                valueLabel.SetBinding(Label.TextColorProperty, nameof(SpecDisplayRow.ValueColor));
                rowGrid.Add(valueLabel, 1, 0);

                // A one-unit-high line drawn under each non-header row.
                var separator = new BoxView { HeightRequest = 1 };
                separator.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding(nameof(SpecDisplayRow.IsHeader), converter: new InvertedBoolConverter()));

                // Hidden children stay in the stack.
                return new VerticalStackLayout
                {
                    Children = { headerLabel, rowGrid, separator }
                };
            });
        }
    }
}
