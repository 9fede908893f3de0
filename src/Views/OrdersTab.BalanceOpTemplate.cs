/*
 * Builds the balance-operation row template and a selector that picks between header and quote
 * templates. The factory lambda runs each time a row is created and returns a fresh grid whose
 * labels bind by name to BalanceOpRow properties on the row's BindingContext.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>Orders tab code‑behind — balance ops.</summary>
public partial class OrdersTab : ContentPage
{
    // Row layout for a balance operation: type, amount, ticket, time and optional comment.
    internal static DataTemplate CreateBalanceOpTemplate() => new DataTemplate(() =>
    {
        var typeLabel = new Label();
        typeLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.TypeLabel));
        // Colour comes from the row as well as text, so the view holds no type-to-colour mapping.
        typeLabel.SetBinding(Label.TextColorProperty, nameof(BalanceOpRow.TypeColor));

        var amountLabel = new Label { HorizontalOptions = LayoutOptions.End };
        amountLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.AmountStr));
        amountLabel.SetBinding(Label.TextColorProperty, nameof(BalanceOpRow.AmountColor));

        var ticketLabel = new Label();
        ticketLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.TicketStr));

        var timeLabel = new Label { HorizontalOptions = LayoutOptions.End };
        timeLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.TimeStr));

        var commentLabel = new Label();
        commentLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.Comment));
        // When HasComment is false the label is hidden, so its Auto row takes no height and the
        // entry shows two lines.
        commentLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(BalanceOpRow.HasComment));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        // Add takes column, then row: type and amount on the first line, ticket and time on the
        // second.
        grid.Add(typeLabel, 0, 0);
        grid.Add(amountLabel, 1, 0);
        grid.Add(ticketLabel, 0, 1);
        grid.Add(timeLabel, 1, 1);
        grid.Add(commentLabel, 0, 2);
        // Spanning both columns gives a long comment the full width.
        Grid.SetColumnSpan(commentLabel, 2);
        return grid;
    });
}

// Picks the header template for SectionHeaderRow items and the quote
// template for everything else.
public sealed class QuoteRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate QuoteTemplate { get; set; } = null!;
    public DataTemplate HeaderTemplate { get; set; } = null!;

    /// <summary>
    /// Any item that is not a SectionHeaderRow, including null, gets QuoteTemplate.
    /// </summary>
    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        => item is SectionHeaderRow ? HeaderTemplate : QuoteTemplate;
}
