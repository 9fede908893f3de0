/*
 * Builds the visual tree for one history entry: a styled Border holding a two-row grid whose
 * labels bind to properties of an Order item. Row 0 shows symbol, type and lot size on the left
 * and the profit text in an auto-sized column on the right. Row 1 spans both columns with open and
 * close prices, ticket number and close time. Fixed colors come from dynamic resources, while the
 * type and profit colors are bound to values the Order supplies.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.Models;

namespace DorlaZo.Mobile.Views {
	public partial class HistoryTab : global::Microsoft.Maui.Controls.ContentPage {
		
		private sealed partial class DealCardTemplate {
			
			/// <summary>
			/// Each call returns a fresh Border whose bindings have no source of their own, so they
			/// resolve against the BindingContext the hosting list assigns, expected to be an
			/// Order.
			/// </summary>
			internal object LoadDataTemplate() {
				var card = new Border();
				card.Margin = new Thickness(10d, 5d);
				card.Padding = new Thickness(14d, 12d);
				// A dynamic resource rather than a static lookup, so a later change to the HpCard
				// style entry is applied to cards already shown.
				card.SetDynamicResource(VisualElement.StyleProperty, "HpCard");

				var grid = new Grid();
				grid.RowSpacing = 4d;
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				// The Star column takes whatever width is left after the Auto column has been
				// sized to the profit label.
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var headerStack = new HorizontalStackLayout();
				Grid.SetRow(headerStack, 0);
				Grid.SetColumn(headerStack, 0);
				headerStack.Spacing = 8d;

				var symbolLabel = new Label();
				symbolLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.Symbol)));
				symbolLabel.FontSize = 15d;
				symbolLabel.FontAttributes = FontAttributes.Bold;
				symbolLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
				headerStack.Children.Add(symbolLabel);

				var typeLabel = new Label();
				typeLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.Type)));
				typeLabel.FontSize = 12d;
				typeLabel.FontAttributes = FontAttributes.Bold;
				// Unlike the theme colors, this color is read from the bound item, so it can
				// differ card by card.
				typeLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(Order.TypeColor)));
				headerStack.Children.Add(typeLabel);

				var lotsLabel = new Label();
				// F2 always shows two decimals, so a Lots value of 0.1 renders as "0.10 lots".
				lotsLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.Lots), stringFormat: "{0:F2} lots"));
				lotsLabel.FontSize = 12d;
				lotsLabel.SetDynamicResource(Label.TextColorProperty, "Muted");
				headerStack.Children.Add(lotsLabel);

				grid.Children.Add(headerStack);

				var profitLabel = new Label();
				Grid.SetRow(profitLabel, 0);
				Grid.SetColumn(profitLabel, 1);
				profitLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.ProfitStr)));
				profitLabel.FontSize = 15d;
				profitLabel.FontAttributes = FontAttributes.Bold;
				profitLabel.FontFamily = "Courier";
				profitLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(Order.ProfitColor)));
				profitLabel.HorizontalOptions = LayoutOptions.End;
				// Forcing left-to-right keeps the sign and digits of the profit in reading order
				// even if the page itself runs right-to-left.
				profitLabel.FlowDirection = FlowDirection.LeftToRight;
				grid.Children.Add(profitLabel);

				var detailStack = new HorizontalStackLayout();
				Grid.SetRow(detailStack, 1);
				Grid.SetColumn(detailStack, 0);
				// Spanning both columns lets the detail row use the full card width rather than
				// only the Star column.
				Grid.SetColumnSpan(detailStack, 2);
				detailStack.Spacing = 12d;
				detailStack.FlowDirection = FlowDirection.LeftToRight;

				var openPriceLabel = new Label();
				// The pattern shows up to five decimals and drops trailing zeros, so 1.23400
				// becomes "Open: 1.234".
				openPriceLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.OpenPrice), stringFormat: "Open: {0:0.#####}"));
				openPriceLabel.FontSize = 11d;
				openPriceLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
				openPriceLabel.FontFamily = "Courier";
				detailStack.Children.Add(openPriceLabel);

				var closePriceLabel = new Label();
				closePriceLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.ClosePrice), stringFormat: "Close: {0:0.#####}"));
				closePriceLabel.FontSize = 11d;
				closePriceLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
				closePriceLabel.FontFamily = "Courier";
				detailStack.Children.Add(closePriceLabel);

				var ticketLabel = new Label();
				ticketLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.Ticket), stringFormat: "#{0}"));
				ticketLabel.FontSize = 11d;
				ticketLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
				detailStack.Children.Add(ticketLabel);

				var closeTimeLabel = new Label();
				// The pattern puts day before month and omits the year.
				closeTimeLabel.SetBinding(Label.TextProperty, new Binding(nameof(Order.CloseTime), stringFormat: "{0:dd/MM HH:mm}"));
				closeTimeLabel.FontSize = 11d;
				closeTimeLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
				detailStack.Children.Add(closeTimeLabel);

				grid.Children.Add(detailStack);
				card.Content = grid;
				return card;
			}
		}
	}
}
