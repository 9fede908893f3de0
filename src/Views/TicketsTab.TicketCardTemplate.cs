/*
 * Builds, in code, the visual card for one support ticket in the tickets list, so each created
 * card takes a SupportTicket as its binding context. LoadDataTemplate creates a fresh tree on each
 * call: a styled Border that holds a three-row grid with the subject and status, then reference,
 * category and priority, then the created and updated times. Tapping a card runs the page's
 * open-ticket command with that ticket as the parameter.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views {
    public partial class TicketsTab : ContentPage {
        private sealed partial class TicketCardTemplate {
            /// <summary>
            /// Returns a new Border on every call, so no view is shared between list items.
            /// </summary>
            internal object LoadDataTemplate() {
                var card = new Border();
                // The style is read from the app resources once, when the card is built, so later
                // changes to "HpCard" do not reach existing cards, unlike the SetDynamicResource
                // colors below.
                card.Style = (Style)Application.Current.Resources["HpCard"];
                card.Padding = new Thickness(14, 11);

                var tap = new TapGestureRecognizer();
                // The card's own binding context is the ticket, so the command is found by walking
                // up to the nearest ContentPage ancestor and reading OpenTicketCommand from that
                // page's BindingContext.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenTicketCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
                // "." binds the whole ticket, so the command receives the tapped SupportTicket
                // itself.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                card.GestureRecognizers.Add(tap);

                var grid = new Grid();
                // The star column takes whatever width the auto-sized status column leaves.
                grid.ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto));
                grid.RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto));
                grid.RowSpacing = 4;

                var subjectLabel = new Label();
                Grid.SetRow(subjectLabel, 0);
                Grid.SetColumn(subjectLabel, 0);
                subjectLabel.SetBinding(Label.TextProperty, nameof(SupportTicket.Subject));
                subjectLabel.FontSize = 14;
                subjectLabel.FontAttributes = FontAttributes.Bold;
                subjectLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
                // Tail truncation keeps a long subject inside the star column, so the status label
                // stays fully visible.
                subjectLabel.LineBreakMode = LineBreakMode.TailTruncation;
                grid.Children.Add(subjectLabel);

                var statusLabel = new Label();
                Grid.SetRow(statusLabel, 0);
                Grid.SetColumn(statusLabel, 1);
                statusLabel.SetBinding(Label.TextProperty, nameof(SupportTicket.StatusLabel));
                statusLabel.FontSize = 11;
                statusLabel.FontAttributes = FontAttributes.Bold;
                // The status color comes from the ticket's StatusColor property instead of a theme
                // resource, so it changes with each ticket's state.
                statusLabel.SetBinding(Label.TextColorProperty, nameof(SupportTicket.StatusColor));
                grid.Children.Add(statusLabel);

                var infoRow = new HorizontalStackLayout();
                Grid.SetRow(infoRow, 1);
                Grid.SetColumn(infoRow, 0);
                // Spans both columns so the reference, category and priority can use the full card
                // width.
                Grid.SetColumnSpan(infoRow, 2);
                infoRow.Spacing = 10;

                var refLabel = new Label();
                refLabel.SetBinding(Label.TextProperty, nameof(SupportTicket.TicketRef));
                refLabel.FontSize = 11;
                refLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
                infoRow.Children.Add(refLabel);

                var categoryLabel = new Label();
                categoryLabel.SetBinding(Label.TextProperty, nameof(SupportTicket.CategoryLabel));
                categoryLabel.FontSize = 11;
                categoryLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
                infoRow.Children.Add(categoryLabel);

                var priorityLabel = new Label();
                priorityLabel.SetBinding(Label.TextProperty, nameof(SupportTicket.PriorityLabel));
                priorityLabel.FontSize = 11;
                priorityLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
                infoRow.Children.Add(priorityLabel);

                grid.Children.Add(infoRow);

                var datesRow = new HorizontalStackLayout();
                Grid.SetRow(datesRow, 2);
                Grid.SetColumn(datesRow, 0);
                Grid.SetColumnSpan(datesRow, 2);
                datesRow.Spacing = 10;

                var createdRow = new HorizontalStackLayout();
                createdRow.Spacing = 4;

                var createdCaption = new Label();
                createdCaption.SetBinding(Label.TextProperty,
                    ((IMarkupExtension<BindingBase>)new TrExtension { Key = "tickets.created" }).ProvideValue(null));
                createdCaption.FontSize = 10;
                createdCaption.SetDynamicResource(Label.TextColorProperty, "Muted2");
                createdRow.Children.Add(createdCaption);

                var createdValue = new Label();
                createdValue.SetBinding(Label.TextProperty,
                    new Binding(nameof(SupportTicket.CreatedAtLocal), stringFormat: "{0:dd/MM/yyyy HH:mm}"));
                createdValue.FontSize = 10;
                createdValue.SetDynamicResource(Label.TextColorProperty, "Muted");
                createdRow.Children.Add(createdValue);

                datesRow.Children.Add(createdRow);

                var updatedRow = new HorizontalStackLayout();
                updatedRow.Spacing = 4;

                var updatedCaption = new Label();
                updatedCaption.SetBinding(Label.TextProperty,
                    ((IMarkupExtension<BindingBase>)new TrExtension { Key = "tickets.updated" }).ProvideValue(null));
                updatedCaption.FontSize = 10;
                updatedCaption.SetDynamicResource(Label.TextColorProperty, "Muted2");
                updatedRow.Children.Add(updatedCaption);

                var updatedValue = new Label();
                updatedValue.SetBinding(Label.TextProperty,
                    new Binding(nameof(SupportTicket.UpdatedAtLocal), stringFormat: "{0:dd/MM/yyyy HH:mm}"));
                updatedValue.FontSize = 10;
                updatedValue.SetDynamicResource(Label.TextColorProperty, "Muted");
                updatedRow.Children.Add(updatedValue);

                datesRow.Children.Add(updatedRow);

                grid.Children.Add(datesRow);

                // The grid becomes the Border's single child only after every row has been filled
                // in.
                card.Content = grid;
                return card;
            }
        }
    }
}
