/*
 * Builds a MAUI page with two lists whose item cards are built in code, backed by a view model
 * that comes either from the constructor or from the running app's service container. The
 * constructor binds the page to that view model and installs both list templates, and each time
 * the page appears the view model's load command runs. Balance operation cards bind to row
 * properties by name, so those names must match the row type.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;
namespace DorlaZo.Mobile.Views;
public partial class HistoryTab : ContentPage {
    private readonly HistoryViewModel _vm;

    public HistoryTab(HistoryViewModel vm) {
        InitializeComponent();
        // Assigning both in one statement keeps the bindings and OnAppearing working on the same
        // view model instance.
        BindingContext = _vm = vm;
        // The factory lambda runs once per item container, so every row gets its own fresh card
        // instead of sharing one visual tree.
        DealsList.ItemTemplate = new DataTemplate(() => new DealCardTemplate().LoadDataTemplate());
        OpsList.ItemTemplate = new DataTemplate(() => new BalanceOpCardTemplate().LoadDataTemplate());
    }

    /// <summary>
    /// Resolves the view model from the current app's services; the null-forgiving operators only
    /// silence warnings, so this throws if no application or handler exists yet, and
    /// GetRequiredService throws if the type is not registered.
    /// </summary>
    public HistoryTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<HistoryViewModel>()) { }

    protected override void OnAppearing() {
        base.OnAppearing();
        // Runs on every appearance, not just the first, so returning to this tab reloads the data.
        _vm.LoadCommand.Execute(null);
    }

    private sealed partial class BalanceOpCardTemplate {
        internal object? LoadDataTemplate() {
            var card = new Border {
                Margin = new Thickness(10d, 5d),
                Padding = new Thickness(14d, 12d),
            };
            // The card gets the HpCard style only when that resource exists; a non-Style value
            // becomes null through the as cast.
            if (Application.Current != null && Application.Current.Resources.TryGetValue("HpCard", out var cardStyle))
                card.Style = cardStyle as Style;

            // The star column takes leftover width for the type label, while the auto column fits
            // the amount to its text.
            var grid = new Grid {
                RowSpacing = 4d,
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };

            var typeLabel = new Label {
                FontSize = 15d,
                FontAttributes = FontAttributes.Bold,
            };
            typeLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.TypeLabel));
            typeLabel.SetBinding(Label.TextColorProperty, nameof(BalanceOpRow.TypeColor));
            Grid.SetRow(typeLabel, 0);
            Grid.SetColumn(typeLabel, 0);
            grid.Children.Add(typeLabel);

            // Left-to-right flow keeps the amount's sign and digits in order even when the page
            // itself lays out right to left.
            var amountLabel = new Label {
                FontSize = 15d,
                FontAttributes = FontAttributes.Bold,
                FontFamily = "Courier",
                HorizontalOptions = LayoutOptions.End,
                FlowDirection = FlowDirection.LeftToRight,
            };
            amountLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.AmountStr));
            amountLabel.SetBinding(Label.TextColorProperty, nameof(BalanceOpRow.AmountColor));
            Grid.SetRow(amountLabel, 0);
            Grid.SetColumn(amountLabel, 1);
            grid.Children.Add(amountLabel);

            var details = new HorizontalStackLayout {
                Spacing = 12d,
                FlowDirection = FlowDirection.LeftToRight,
            };
            Grid.SetRow(details, 1);
            Grid.SetColumn(details, 0);
            Grid.SetColumnSpan(details, 2);

            var ticketLabel = new Label { FontSize = 11d };
            ticketLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.TicketStr));
            // A dynamic resource rather than a fixed colour, so the text follows later changes to
            // Muted2.
            ticketLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
            details.Children.Add(ticketLabel);

            var timeLabel = new Label { FontSize = 11d };
            timeLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.TimeStr));
            timeLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
            details.Children.Add(timeLabel);

            var commentLabel = new Label {
                FontSize = 11d,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            commentLabel.SetBinding(Label.TextProperty, nameof(BalanceOpRow.Comment));
            // Hidden when HasComment is false, so an empty comment adds no extra spacing to the
            // row.
            commentLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(BalanceOpRow.HasComment));
            commentLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
            details.Children.Add(commentLabel);

            grid.Children.Add(details);
            card.Content = grid;
            return card;
        }
    }
}
