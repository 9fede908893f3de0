using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

public partial class OrdersTab : ContentPage
{
    private sealed partial class PositionRowTemplate
    {
        /// <summary>
        /// Builds one row: a swipe wrapper whose right-side item closes a position, around a
        /// four-row grid of symbol line, detail line, copy origin and separator.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // The row lives inside a list whose own BindingContext is the row item, so page-level
            // commands are reached by walking up to the enclosing ContentPage and binding through
            // its BindingContext.
            var pageSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage));

            var swipeView = new SwipeView();

            var swipeItems = new SwipeItems();
            // Execute mode runs the command as soon as the swipe completes, without leaving the
            // item shown for a second tap.
            swipeItems.SetValue(SwipeItems.ModeProperty, SwipeMode.Execute);

            var swipeItemView = new SwipeItemView();
            // Only open positions get the close action; for pending orders the swipe item is
            // hidden, so a swipe reveals nothing to execute.
            swipeItemView.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPosition"));
            // Bound through the page rather than the row, so the close command is shared by every
            // row and receives the row item as its parameter.
            swipeItemView.SetBinding(SwipeItemView.CommandProperty, new Binding("BindingContext.OpenCloseCommand", source: pageSource));
            // The "." path passes the whole row item, not one of its properties, so the command
            // can tell which position to close.
            swipeItemView.SetBinding(SwipeItemView.CommandParameterProperty, new Binding("."));

            var grid = new Grid();
            grid.SetDynamicResource(VisualElement.BackgroundColorProperty, "Down");
            // Fixed width for the revealed close item; the swipe distance needed to reach it
            // follows from this value.
            grid.SetValue(VisualElement.WidthRequestProperty, 86d);

            var verticalStackLayout = new VerticalStackLayout();
            verticalStackLayout.SetValue(StackBase.SpacingProperty, 2d);
            verticalStackLayout.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            verticalStackLayout.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);

            var label = new Label();
            label.SetValue(Label.TextProperty, "✖");
            label.SetValue(Label.TextColorProperty, new Color(1f, 1f, 1f, 1f));
            label.SetValue(Label.FontSizeProperty, 15d);
            label.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            verticalStackLayout.Children.Add(label);

            var closeLabel = new Label();
            closeLabel.SetBinding(Label.TextProperty, Tr("common.close"));
            closeLabel.SetValue(Label.TextColorProperty, new Color(1f, 1f, 1f, 1f));
            closeLabel.SetValue(Label.FontSizeProperty, 11d);
            closeLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            closeLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            verticalStackLayout.Children.Add(closeLabel);

            grid.Children.Add(verticalStackLayout);
            swipeItemView.SetValue(ContentView.ContentProperty, grid);
            swipeItems.Add(swipeItemView);
            swipeView.SetValue(SwipeView.RightItemsProperty, swipeItems);

            var grid2 = new Grid();
            grid2.SetValue(Microsoft.Maui.Controls.Layout.PaddingProperty, new Thickness(14d, 10d));
            grid2.SetValue(Grid.RowSpacingProperty, 3d);
            grid2.SetDynamicResource(VisualElement.BackgroundColorProperty, "Bg");
            var rowDefinition = new RowDefinition();
            rowDefinition.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            grid2.RowDefinitions.Add(rowDefinition);
            var rowDefinition2 = new RowDefinition();
            rowDefinition2.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            grid2.RowDefinitions.Add(rowDefinition2);
            var rowDefinition3 = new RowDefinition();
            rowDefinition3.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            grid2.RowDefinitions.Add(rowDefinition3);
            var rowDefinition4 = new RowDefinition();
            rowDefinition4.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            grid2.RowDefinitions.Add(rowDefinition4);

            var tapGestureRecognizer = new TapGestureRecognizer();
            // The tap sits on the content grid, not the swipe wrapper, so it opens the order sheet
            // for both positions and pending orders.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenOrderSheetCommand", source: pageSource));
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            grid2.GestureRecognizers.Add(tapGestureRecognizer);

            var grid3 = new Grid();
            grid3.SetValue(Grid.RowProperty, 0);
            // The star column takes the remaining width, leaving the auto column just wide enough
            // for the profit or pending text at the right edge.
            grid3.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)));

            var stackLayout = new HorizontalStackLayout();
            stackLayout.SetValue(Grid.ColumnProperty, 0);
            stackLayout.SetValue(StackBase.SpacingProperty, 6d);

            var label2 = new Label();
            label2.SetBinding(Label.TextProperty, new Binding("Symbol"));
            label2.SetValue(Label.FontSizeProperty, 13.5);
            label2.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            label2.SetDynamicResource(Label.TextColorProperty, "Txt");
            stackLayout.Children.Add(label2);

            var label3 = new Label();
            label3.SetBinding(Label.TextProperty, new Binding("BadgeText"));
            label3.SetValue(Label.FontSizeProperty, 10d);
            label3.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            label3.SetBinding(Label.TextColorProperty, new Binding("BadgeColor"));
            label3.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            stackLayout.Children.Add(label3);

            var label4 = new Label();
            // Two decimal places, so a volume of 0.1 shows as "0.10 lots".
            label4.SetBinding(Label.TextProperty, new Binding("Lots", stringFormat: "{0:F2} lots"));
            label4.SetValue(Label.FontSizeProperty, 11.5);
            label4.SetDynamicResource(Label.TextColorProperty, "Muted");
            label4.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            stackLayout.Children.Add(label4);
            grid3.Children.Add(stackLayout);

            var profitLabel = new Label();
            profitLabel.SetValue(Grid.ColumnProperty, 1);
            profitLabel.SetBinding(Label.TextProperty, new Binding("ProfitStr"));
            // The profit label and the pending note share column 1; the two visibility bindings
            // are meant to show one of them per row.
            profitLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPosition"));
            profitLabel.SetValue(Label.FontSizeProperty, 14d);
            profitLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            profitLabel.SetValue(Label.FontFamilyProperty, "Courier");
            profitLabel.SetBinding(Label.TextColorProperty, new Binding("ProfitColor"));
            profitLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
            // Forced left to right so a signed number keeps its sign and digits in order under a
            // right-to-left language.
            profitLabel.SetValue(VisualElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            grid3.Children.Add(profitLabel);

            var label5 = new Label();
            label5.SetValue(Grid.ColumnProperty, 1);
            label5.SetBinding(Label.TextProperty, Tr("trades.pending"));
            label5.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPending"));
            label5.SetValue(Label.FontSizeProperty, 12d);
            label5.SetDynamicResource(Label.TextColorProperty, "Muted");
            label5.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
            grid3.Children.Add(label5);
            grid2.Children.Add(grid3);

            var label6 = new Label();
            label6.SetValue(Grid.RowProperty, 1);
            label6.SetBinding(Label.TextProperty, new Binding("DetailLine"));
            label6.SetValue(Label.FontSizeProperty, 10.5);
            label6.SetValue(Label.FontFamilyProperty, "Courier");
            label6.SetDynamicResource(Label.TextColorProperty, "Muted");
            // Same reason as the profit label: the monospaced detail text must read left to right
            // whatever the page direction.
            label6.SetValue(VisualElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            label6.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Start);
            grid2.Children.Add(label6);

            var copyOriginChip = new CopyOriginChip();
            copyOriginChip.SetValue(Grid.RowProperty, 2);
            // The chip receives only the ticket number and works out the copy origin itself.
            copyOriginChip.SetBinding(CopyOriginChip.TicketProperty, new Binding("Ticket"));
            copyOriginChip.SetValue(View.MarginProperty, new Thickness(0d, 3d, 0d, 0d));
            grid2.Children.Add(copyOriginChip);

            // One-pixel separator in the last row; its top margin adds space below the chip before
            // the line.
            var boxView = new BoxView();
            boxView.SetValue(Grid.RowProperty, 3);
            boxView.SetValue(VisualElement.HeightRequestProperty, 1d);
            boxView.SetValue(View.MarginProperty, new Thickness(0d, 10d, 0d, 0d));
            boxView.SetDynamicResource(BoxView.ColorProperty, "Line");
            boxView.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
            grid2.Children.Add(boxView);

            swipeView.SetValue(ContentView.ContentProperty, grid2);
            return swipeView;
        }

        /// <summary>
        /// Turns a translation key into a binding, so labels update when the language changes
        /// instead of holding a one-off string.
        /// </summary>
        private static BindingBase Tr(string key)
        {
            // ProvideValue is called with no service provider; this relies on the extension not
            // needing one for a plain key.
            return ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null);
        }
    }
}
