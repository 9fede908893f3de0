/*
 * Builds parts of the tickets page in code: a High priority button, a form for a new ticket, and
 * the ticket list with its empty state and load-more footer. Every binding names a
 * TicketsViewModel property and has no explicit source, so it resolves against the page's
 * inherited BindingContext.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Views/TicketsTab.xaml")]
public partial class TicketsTab : ContentPage
{
    /// <summary>
    /// Sends "High" to SelectPriorityCommand, and turns red with white text while IsPrioHigh is
    /// true; once it turns false, the triggers restore the default colours.
    /// </summary>
    private View BuildHighPriorityButton()
    {
        var button = new Button { Text = "High", CommandParameter = "High" };
        button.SetBinding(Button.CommandProperty, nameof(TicketsViewModel.SelectPriorityCommand));

        // Both triggers watch the same condition, and each applies one setter.
        button.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding(nameof(TicketsViewModel.IsPrioHigh)),
            Value = true,
            Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Red } }
        });
        button.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding(nameof(TicketsViewModel.IsPrioHigh)),
            Value = true,
            Setters = { new Setter { Property = Button.TextColorProperty, Value = Colors.White } }
        });

        return button;
    }

    /// <summary>
    /// The two-way bindings write typed text back to NewSubject and NewBody. The error label is
    /// shown only while HasError is true.
    /// </summary>
    private View BuildNewTicketForm()
    {
        var subject = new Entry { Placeholder = "Subject" };
        subject.SetBinding(Entry.TextProperty, nameof(TicketsViewModel.NewSubject), BindingMode.TwoWay);

        // TextChanges makes the editor grow as the message wraps onto more lines.
        var body = new Editor { Placeholder = "Message", AutoSize = EditorAutoSizeOption.TextChanges };
        body.SetBinding(Editor.TextProperty, nameof(TicketsViewModel.NewBody), BindingMode.TwoWay);

        var submit = new Button { Text = "Submit" };
        submit.SetBinding(Button.CommandProperty, nameof(TicketsViewModel.SubmitCommand));

        var error = new Label { TextColor = Colors.Red };
        error.SetBinding(Label.TextProperty, nameof(TicketsViewModel.ErrorMessage));
        error.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.HasError));

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children = { subject, body, submit, error }
        };
    }

    /// <summary>
    /// Each of the three stacked parts is hidden unless IsTicketsTab is true. The empty label also
    /// needs IsEmpty, so it shows only when both are true, because a hidden parent hides its child.
    /// </summary>
    private View BuildTicketList()
    {
        // The factory creates a new TicketCardTemplate each time the CollectionView asks for an
        // item view.
        var tickets = new CollectionView { ItemTemplate = new DataTemplate(() => new TicketCardTemplate().LoadDataTemplate()) };
        tickets.SetBinding(ItemsView.ItemsSourceProperty, nameof(TicketsViewModel.Tickets));
        tickets.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.IsTicketsTab));

        var emptyLabel = new Label { Text = "No tickets", HorizontalOptions = LayoutOptions.Center };
        var emptyLayout = new VerticalStackLayout { Children = { emptyLabel } };
        emptyLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.IsTicketsTab));
        emptyLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.IsEmpty));

        var loadMore = new Button { Text = "Load more" };
        loadMore.SetBinding(Button.CommandProperty, nameof(TicketsViewModel.LoadMoreCommand));
        loadMore.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.HasMore), BindingMode.TwoWay);

        var spinner = new ActivityIndicator();
        spinner.SetBinding(ActivityIndicator.IsRunningProperty, nameof(TicketsViewModel.IsLoadingMore), BindingMode.TwoWay);

        // The spinner sits under the button and runs while IsLoadingMore is true.
        var footer = new VerticalStackLayout { Children = { loadMore, spinner } };
        footer.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.IsTicketsTab));

        return new VerticalStackLayout
        {
            Children = { tickets, emptyLayout, footer }
        };
    }
}
