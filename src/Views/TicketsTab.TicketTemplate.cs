/*
 * Tickets page code: appearing starts a load on the page's TicketsViewModel, and a static template
 * renders each ticket as a vertical stack of labels bound to its properties.
 */
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class TicketsTab : ContentPage
{
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // The null-conditional skips the load when BindingContext is not a TicketsViewModel; the
        // task is discarded, so the page does not wait for loading.
        _ = (BindingContext as TicketsViewModel)?.LoadAsync();          // fire-and-forget
    }

    private static DataTemplate CreateTicketTemplate()
    {
        // The factory runs for each item it renders and makes new labels each time; each binding
        // is a property-name path resolved against that item's BindingContext.
        return new DataTemplate(() =>
        {
            var subject = new Label { FontAttributes = FontAttributes.Bold };
            subject.SetBinding(Label.TextProperty, nameof(SupportTicket.Subject));

            var status = new Label();
            status.SetBinding(Label.TextProperty, nameof(SupportTicket.StatusLabel));
            // Text and colour both bind from the status, so they change together.
            status.SetBinding(Label.TextColorProperty, nameof(SupportTicket.StatusColor));

            var ticketRef = new Label();
            ticketRef.SetBinding(Label.TextProperty, nameof(SupportTicket.TicketRef));

            var category = new Label();
            category.SetBinding(Label.TextProperty, nameof(SupportTicket.CategoryLabel));

            var priority = new Label();
            priority.SetBinding(Label.TextProperty, nameof(SupportTicket.PriorityLabel));

            var created = new Label();
            created.SetBinding(Label.TextProperty, nameof(SupportTicket.CreatedAtLocal));

            var updated = new Label();
            updated.SetBinding(Label.TextProperty, nameof(SupportTicket.UpdatedAtLocal));

            // Child order fixes top-to-bottom display order.
            return new VerticalStackLayout
            {
                Children =
                {
                    subject,
                    status,
                    ticketRef,
                    category,
                    priority,
                    created,
                    updated
                }
            };
        });
    }
}
