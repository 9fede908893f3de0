/*
 * Builds the row template for an order list: each row is a swipe view whose right-side actions
 * call the enclosing page's close and modify commands. The row content binds to Order properties,
 * and some parts are shown only for positions or only for pending orders.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

public partial class OrdersTab : ContentPage
{
    /// <summary>
    /// The lambda runs each time the list creates a row, so every row gets its own controls and
    /// bindings.
    /// </summary>
    private static DataTemplate CreateOrderItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // The actions are the page's commands, reached through the enclosing ContentPage.
            var pageSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage));
            // Shown only when the row's order is a position. The "." parameter binding passes the
            // row's Order itself to the command.
            var closeItem = new SwipeItem();
            closeItem.SetBinding(MenuItem.CommandProperty, new Binding("BindingContext.OpenCloseCommand", source: pageSource));
            closeItem.SetBinding(SwipeItem.IsVisibleProperty, nameof(Order.IsPosition));
            closeItem.SetBinding(MenuItem.CommandParameterProperty, ".");

            // Has no visibility binding, so every row, position or pending, offers the modify
            // action.
            var editItem = new SwipeItem();
            editItem.SetBinding(MenuItem.CommandProperty, new Binding("BindingContext.OpenModifyCommand", source: pageSource));
            editItem.SetBinding(MenuItem.CommandParameterProperty, ".");

            var symbolLabel = new Label();
            symbolLabel.SetBinding(Label.TextProperty, nameof(Order.Symbol));

            var badgeLabel = new Label();
            badgeLabel.SetBinding(Label.TextProperty, nameof(Order.BadgeText));

            var badge = new Border { Content = badgeLabel };
            badge.SetBinding(VisualElement.BackgroundColorProperty, nameof(Order.BadgeColor));

            var lotsLabel = new Label();
            lotsLabel.SetBinding(Label.TextProperty, nameof(Order.Lots));

            var profitLabel = new Label();
            // Profit text and its colour apply only to positions, matching the close action's
            // visibility rule.
            profitLabel.SetBinding(Label.TextProperty, nameof(Order.ProfitStr));
            profitLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(Order.IsPosition));
            profitLabel.SetBinding(Label.TextColorProperty, nameof(Order.ProfitColor));

            var detailLabel = new Label();
            // Shown only for pending orders, so a row shows either profit or this detail line,
            // depending on the two flags.
            detailLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(Order.IsPending));
            detailLabel.SetBinding(Label.TextProperty, nameof(Order.DetailLine));

            var ticketLabel = new Label();
            ticketLabel.SetBinding(Label.TextProperty, nameof(Order.Ticket));

            var content = new VerticalStackLayout
            {
                Children =
                {
                    new HorizontalStackLayout { Children = { symbolLabel, badge, lotsLabel, profitLabel } },
                    detailLabel,
                    ticketLabel
                }
            };

            // The close item is listed before the edit item among the right-side swipe actions.
            return new SwipeView
            {
                RightItems = new SwipeItems { closeItem, editItem },
                Content = content
            };
        });
    }
}
