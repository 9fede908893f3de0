/*
 * Builds in code the visual tree for one row of the orders list: a SwipeView whose content is a
 * four-row grid. The grid shows symbol, badge, lot size, profit or a pending marker, a detail
 * line, a copy-origin chip and a separator. Display values bind to the row item, while both
 * commands are read from the enclosing ContentPage's BindingContext through an ancestor relative
 * source. Swiping reveals a close item that runs OpenCloseCommand, tapping the row runs
 * OpenOrderSheetCommand, and both pass the row item. Each LoadDataTemplate call creates a fresh
 * tree, and Tr turns a key into the text binding used by two labels.
 */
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
        internal object LoadDataTemplate()
        {
            // The commands live on the page's BindingContext, not on the row item, so bindings use
            // this ancestor source with a "BindingContext." path prefix. The same instance is
            // reused by both command bindings in this tree.
            var pageSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage));

            var swipeView = new SwipeView();

            var swipeItems = new SwipeItems();
            // Execute mode runs the item's command as soon as the swipe completes, instead of
            // leaving the item revealed for a second tap.
            swipeItems.SetValue(SwipeItems.ModeProperty, SwipeMode.Execute);

            var swipeItemView = new SwipeItemView();
            // Items whose IsPosition is false get this close item hidden, so only positions offer
            // the swipe-to-close action.
            swipeItemView.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPosition"));
            swipeItemView.SetBinding(SwipeItemView.CommandProperty, new Binding("BindingContext.OpenCloseCommand", source: pageSource));
            // The "." path passes the row's own BindingContext, the item itself, as the command
            // parameter.
            swipeItemView.SetBinding(SwipeItemView.CommandParameterProperty, new Binding("."));

            var closeItemGrid = new Grid();
            // The dynamic resource lookup means the background follows later changes to the "Down"
            // resource, for example a theme switch.
            closeItemGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "Down");
            closeItemGrid.SetValue(VisualElement.WidthRequestProperty, 86d);

            var closeItemStack = new VerticalStackLayout();
            closeItemStack.SetValue(StackBase.SpacingProperty, 2d);
            closeItemStack.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            closeItemStack.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);

            var closeGlyph = new Label();
            // The glyph and caption use fixed opaque white rather than a themed key, so they stay
            // white on whatever color "Down" resolves to.
            closeGlyph.SetValue(Label.TextProperty, "✖");
            closeGlyph.SetValue(Label.TextColorProperty, new Color(1f, 1f, 1f, 1f));
            closeGlyph.SetValue(Label.FontSizeProperty, 15d);
            closeGlyph.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            closeItemStack.Children.Add(closeGlyph);

            var closeLabel = new Label();
            closeLabel.SetBinding(Label.TextProperty, Tr("common.close"));
            closeLabel.SetValue(Label.TextColorProperty, new Color(1f, 1f, 1f, 1f));
            closeLabel.SetValue(Label.FontSizeProperty, 11d);
            closeLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            closeLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            closeItemStack.Children.Add(closeLabel);

            closeItemGrid.Children.Add(closeItemStack);
            swipeItemView.SetValue(ContentView.ContentProperty, closeItemGrid);
            swipeItems.Add(swipeItemView);
            // RightItems appear when the row is swiped from its right edge toward the left.
            swipeView.SetValue(SwipeView.RightItemsProperty, swipeItems);

            // Padding of (14, 10) gives 14 on left and right and 10 on top and bottom. The four
            // Auto rows hold, in order, the header, the detail line, the chip and the separator.
            var rowGrid = new Grid();
            rowGrid.SetValue(Microsoft.Maui.Controls.Layout.PaddingProperty, new Thickness(14d, 10d));
            rowGrid.SetValue(Grid.RowSpacingProperty, 3d);
            rowGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "Bg");
            var rowDefinition = new RowDefinition();
            rowDefinition.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            rowGrid.RowDefinitions.Add(rowDefinition);
            var rowDefinition2 = new RowDefinition();
            rowDefinition2.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            rowGrid.RowDefinitions.Add(rowDefinition2);
            var rowDefinition3 = new RowDefinition();
            rowDefinition3.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            rowGrid.RowDefinitions.Add(rowDefinition3);
            var rowDefinition4 = new RowDefinition();
            rowDefinition4.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            rowGrid.RowDefinitions.Add(rowDefinition4);

            var openSheetTap = new TapGestureRecognizer();
            // The tap recognizer sits on rowGrid, which is the swipe content, so a tap anywhere on
            // the row opens the order sheet. The close item lies outside rowGrid and does not
            // trigger it.
            openSheetTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenOrderSheetCommand", source: pageSource));
            openSheetTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            rowGrid.GestureRecognizers.Add(openSheetTap);

            var headerGrid = new Grid();
            headerGrid.SetValue(Grid.RowProperty, 0);
            // The star column takes whatever width the Auto column leaves, and the Auto column
            // sizes to the profit or pending label.
            headerGrid.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)));

            var symbolStack = new HorizontalStackLayout();
            symbolStack.SetValue(Grid.ColumnProperty, 0);
            symbolStack.SetValue(StackBase.SpacingProperty, 6d);

            var symbolLabel = new Label();
            symbolLabel.SetBinding(Label.TextProperty, new Binding("Symbol"));
            symbolLabel.SetValue(Label.FontSizeProperty, 13.5);
            symbolLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            symbolLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
            symbolStack.Children.Add(symbolLabel);

            var badgeLabel = new Label();
            badgeLabel.SetBinding(Label.TextProperty, new Binding("BadgeText"));
            badgeLabel.SetValue(Label.FontSizeProperty, 10d);
            badgeLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            badgeLabel.SetBinding(Label.TextColorProperty, new Binding("BadgeColor"));
            badgeLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            symbolStack.Children.Add(badgeLabel);

            var lotsLabel = new Label();
            // The format always shows two decimals, so a Lots value of 0.5 renders as "0.50 lots".
            lotsLabel.SetBinding(Label.TextProperty, new Binding("Lots", stringFormat: "{0:F2} lots"));
            lotsLabel.SetValue(Label.FontSizeProperty, 11.5);
            lotsLabel.SetDynamicResource(Label.TextColorProperty, "Muted");
            lotsLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            symbolStack.Children.Add(lotsLabel);
            headerGrid.Children.Add(symbolStack);

            var profitLabel = new Label();
            profitLabel.SetValue(Grid.ColumnProperty, 1);
            profitLabel.SetBinding(Label.TextProperty, new Binding("ProfitStr"));
            // The profit label and the pending label share column 1. IsPosition and IsPending
            // decide which of them is visible.
            profitLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPosition"));
            profitLabel.SetValue(Label.FontSizeProperty, 14d);
            profitLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            // Courier is a monospaced family, so digits line up across rows.
            profitLabel.SetValue(Label.FontFamilyProperty, "Courier");
            profitLabel.SetBinding(Label.TextColorProperty, new Binding("ProfitColor"));
            profitLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
            // Forcing left-to-right keeps the sign and digits in order even when the page itself
            // flows right-to-left.
            profitLabel.SetValue(VisualElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            headerGrid.Children.Add(profitLabel);

            var pendingLabel = new Label();
            pendingLabel.SetValue(Grid.ColumnProperty, 1);
            pendingLabel.SetBinding(Label.TextProperty, Tr("trades.pending"));
            pendingLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPending"));
            pendingLabel.SetValue(Label.FontSizeProperty, 12d);
            pendingLabel.SetDynamicResource(Label.TextColorProperty, "Muted");
            pendingLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
            headerGrid.Children.Add(pendingLabel);
            rowGrid.Children.Add(headerGrid);

            var detailLabel = new Label();
            detailLabel.SetValue(Grid.RowProperty, 1);
            detailLabel.SetBinding(Label.TextProperty, new Binding("DetailLine"));
            detailLabel.SetValue(Label.FontSizeProperty, 10.5);
            detailLabel.SetValue(Label.FontFamilyProperty, "Courier");
            detailLabel.SetDynamicResource(Label.TextColorProperty, "Muted");
            // Start alignment under a forced left-to-right direction keeps the detail text
            // left-aligned whatever the page's flow direction.
            detailLabel.SetValue(VisualElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            detailLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Start);
            rowGrid.Children.Add(detailLabel);

            var copyOriginChip = new CopyOriginChip();
            copyOriginChip.SetValue(Grid.RowProperty, 2);
            // The chip receives the item's Ticket through its own bindable property.
            copyOriginChip.SetBinding(CopyOriginChip.TicketProperty, new Binding("Ticket"));
            copyOriginChip.SetValue(View.MarginProperty, new Thickness(0d, 3d, 0d, 0d));
            rowGrid.Children.Add(copyOriginChip);

            var separator = new BoxView();
            separator.SetValue(Grid.RowProperty, 3);
            // The separator is a 1-unit line with a 10-unit top margin, spanning the row's width.
            separator.SetValue(VisualElement.HeightRequestProperty, 1d);
            separator.SetValue(View.MarginProperty, new Thickness(0d, 10d, 0d, 0d));
            separator.SetDynamicResource(BoxView.ColorProperty, "Line");
            separator.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
            rowGrid.Children.Add(separator);

            swipeView.SetValue(ContentView.ContentProperty, rowGrid);
            // The SwipeView is returned as object, which fits the Func<object> loader shape that
            // DataTemplate accepts.
            return swipeView;
        }

        private static BindingBase Tr(string key)
        {
            // The extension is called through the typed interface so that the result is already a
            // BindingBase. No service provider is passed to ProvideValue.
            return ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null);
        }
    }
}
