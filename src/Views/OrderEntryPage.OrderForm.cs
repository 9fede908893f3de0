/*
 * Builds the order-entry screen in code as a vertical stack of sections, each made by its own
 * helper and returned as a View. No control sets a BindingContext, so every binding path, taken by
 * nameof from OrderEntryViewModel, resolves against the context the page passes down. Taps and
 * buttons call view-model commands, often with a fixed string parameter. The highlighted order
 * type and lot chip come from DataTriggers built by ActiveTrigger, keyed on boolean view-model
 * properties.
 */
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class OrderEntryPage : ContentPage
{
    /// <summary>
    /// ActiveSurface and ActiveText are always used as a pair: the card or chip background gets the
    /// surface colour and its label gets the text colour.
    /// </summary>
    private static readonly Color ActiveSurface = Color.FromArgb("#D3E3FD");
    private static readonly Color ActiveText = Color.FromArgb("#041E49");
    /// <summary>
    /// Each side colour is used for the card's stroke, its caption and its price text, so the sell
    /// and buy cards differ by colour alone.
    /// </summary>
    private static readonly Color SellColor = Color.FromArgb("#B3261E");
    private static readonly Color BuyColor = Color.FromArgb("#3F5F90");

    /// <summary>
    /// The order of the Add calls is the top-to-bottom order on screen, with 12 units between
    /// sections.
    /// </summary>
    private View BuildOrderForm()
    {
        var layout = new VerticalStackLayout { Padding = 16, Spacing = 12 };
        layout.Children.Add(BuildHeader());
        layout.Children.Add(BuildQuoteRow());
        layout.Children.Add(BuildSideButtons());
        layout.Children.Add(BuildOrderTypeSection());
        layout.Children.Add(BuildPendingSection());
        layout.Children.Add(BuildLotsSection());
        layout.Children.Add(BuildProtectionSection());
        return layout;
    }

    private View BuildHeader()
    {
        // The star column takes all width the close button does not need, and the auto column is
        // sized to the button.
        var header = new Grid
        {
            HeightRequest = 64,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var titles = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center };
        titles.Children.Add(new Label { Text = "Order Entry", FontSize = 21, FontAttributes = FontAttributes.Bold });
        var symbolLabel = new Label { FontSize = 14 };
        // The label shows nothing until the inherited context supplies Symbol.
        symbolLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.Symbol));
        titles.Children.Add(symbolLabel);
        header.Add(titles, 0, 0);

        // The transparent background leaves only the glyph visible; with a bound command the
        // button's enabled state follows the command's CanExecute.
        var closeButton = new Button { Text = "×", FontSize = 22, BackgroundColor = Colors.Transparent };
        closeButton.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.CancelCommand));
        header.Add(closeButton, 1, 0);

        return header;
    }

    private View BuildQuoteRow()
    {
        // The two star columns split the width equally between bid and ask; the spread sits in an
        // auto column at the right.
        var row = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        row.Add(BuildQuoteCell("BID", nameof(OrderEntryViewModel.BidStr)), 0, 0);
        row.Add(BuildQuoteCell("ASK", nameof(OrderEntryViewModel.AskStr)), 1, 0);

        // End alignment drops the small spread text to the bottom of the row, level with the large
        // price values.
        var spreadLabel = new Label { FontSize = 12, VerticalOptions = LayoutOptions.End };
        spreadLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.SpreadStr));
        row.Add(spreadLabel, 2, 0);

        return row;
    }

    /// <summary>
    /// The caption is fixed text and only the value is bound; for example ("BID", "BidStr") puts a
    /// small BID caption above the bold bid text.
    /// </summary>
    private static View BuildQuoteCell(string caption, string valuePath)
    {
        var cell = new VerticalStackLayout();
        cell.Children.Add(new Label { Text = caption, FontSize = 12 });
        var value = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold };
        value.SetBinding(Label.TextProperty, valuePath);
        cell.Children.Add(value);
        return cell;
    }

    private View BuildSideButtons()
    {
        var row = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };

        // The sell card shows the bid and the buy card shows the ask, the prices at which each
        // side fills.
        row.Add(BuildSideButton("SELL", SellColor, nameof(OrderEntryViewModel.SelectSellCommand), nameof(OrderEntryViewModel.BidStr)), 0, 0);
        row.Add(BuildSideButton("BUY", BuyColor, nameof(OrderEntryViewModel.SelectBuyCommand), nameof(OrderEntryViewModel.AskStr)), 1, 0);

        return row;
    }

    /// <summary>
    /// A Border with a tap recognizer is used so the card can hold a caption and a price. The tap
    /// sets no CommandParameter, so the bound command receives null.
    /// </summary>
    private static View BuildSideButton(string caption, Color color, string commandPath, string pricePath)
    {
        var card = new Border { Stroke = color, StrokeThickness = 1, Padding = 12 };
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        card.GestureRecognizers.Add(tap);

        var content = new VerticalStackLayout { HorizontalOptions = LayoutOptions.Center };
        content.Children.Add(new Label { Text = caption, TextColor = color, FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center });
        var price = new Label { TextColor = color, FontSize = 18, HorizontalOptions = LayoutOptions.Center };
        price.SetBinding(Label.TextProperty, pricePath);
        content.Children.Add(price);
        card.Content = content;

        return card;
    }

    private View BuildOrderTypeSection()
    {
        var section = new VerticalStackLayout { Spacing = 8 };

        var symbolLabel = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold };
        symbolLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.Symbol));
        section.Children.Add(symbolLabel);

        var row = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        row.Add(BuildOrderTypeCard("Market", "market", nameof(OrderEntryViewModel.IsMarketType)), 0, 0);
        row.Add(BuildOrderTypeCard("Limit", "limit", nameof(OrderEntryViewModel.IsLimitType)), 1, 0);
        row.Add(BuildOrderTypeCard("Stop", "stop", nameof(OrderEntryViewModel.IsStopType)), 2, 0);
        section.Children.Add(row);

        return section;
    }

    /// <summary>
    /// While the activePath property is true, the trigger gives the card ActiveSurface and the
    /// label ActiveText, and both revert when it turns false. Tapping sends orderType to
    /// SelectOrderTypeCommand; for example the Limit card sends "limit". Whether only one card is
    /// highlighted depends on the view model's flags.
    /// </summary>
    private static View BuildOrderTypeCard(string caption, string orderType, string activePath)
    {
        var card = new Border { StrokeThickness = 1, Padding = 10 };
        card.Triggers.Add(ActiveTrigger(typeof(Border), activePath, VisualElement.BackgroundColorProperty, ActiveSurface));

        var tap = new TapGestureRecognizer { CommandParameter = orderType };
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(OrderEntryViewModel.SelectOrderTypeCommand));
        card.GestureRecognizers.Add(tap);

        var label = new Label { Text = caption, FontSize = 14, HorizontalOptions = LayoutOptions.Center };
        label.Triggers.Add(ActiveTrigger(typeof(Label), activePath, Label.TextColorProperty, ActiveText));
        card.Content = label;

        return card;
    }

    private View BuildPendingSection()
    {
        var container = new VerticalStackLayout { Spacing = 4 };
        // The whole section, label and entry, is shown only while IsPending is true.
        container.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderEntryViewModel.IsPending));

        container.Children.Add(new Label { Text = "Pending price", FontSize = 12 });
        // Keyboard.Numeric only picks the on-screen keyboard and does not stop other characters,
        // so PendingPrice must cope with any text.
        var priceEntry = new Entry { Keyboard = Keyboard.Numeric };
        priceEntry.SetBinding(Entry.TextProperty, nameof(OrderEntryViewModel.PendingPrice));
        container.Children.Add(priceEntry);

        return container;
    }

    private View BuildLotsSection()
    {
        var section = new VerticalStackLayout { Spacing = 8 };
        section.Children.Add(new Label { Text = "Volume", FontSize = 12 });

        var chips = new HorizontalStackLayout { Spacing = 8 };
        // The chip text doubles as the command parameter, so tapping "0.10" sends that exact
        // string to SetLotsCommand; IsLots10 decides its highlight.
        chips.Children.Add(BuildLotChip("0.01", nameof(OrderEntryViewModel.IsLots01)));
        chips.Children.Add(BuildLotChip("0.10", nameof(OrderEntryViewModel.IsLots10)));
        chips.Children.Add(BuildLotChip("1.00", nameof(OrderEntryViewModel.IsLots100)));
        section.Children.Add(chips);

        // The auto columns fit the minus and plus buttons, and the star column between them gives
        // the rest of the row to the lots entry.
        var stepper = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var stepDown = new Button { Text = "−" };
        stepDown.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.StepDownCommand));
        stepper.Add(stepDown, 0, 0);

        var lotsEntry = new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.Center };
        // Typed text goes to Lots through the binding, which is separate from the chip and stepper
        // commands.
        lotsEntry.SetBinding(Entry.TextProperty, nameof(OrderEntryViewModel.Lots));
        stepper.Add(lotsEntry, 1, 0);

        var stepUp = new Button { Text = "+" };
        stepUp.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.StepUpCommand));
        stepper.Add(stepUp, 2, 0);

        section.Children.Add(stepper);
        return section;
    }

    private static View BuildLotChip(string lots, string activePath)
    {
        // A thinner stroke and 12 by 6 padding make the chips smaller than the order-type cards.
        var chip = new Border { StrokeThickness = 0.5, Padding = new Thickness(12, 6) };
        chip.Triggers.Add(ActiveTrigger(typeof(Border), activePath, VisualElement.BackgroundColorProperty, ActiveSurface));

        var tap = new TapGestureRecognizer { CommandParameter = lots };
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(OrderEntryViewModel.SetLotsCommand));
        chip.GestureRecognizers.Add(tap);

        var label = new Label { Text = lots, FontSize = 14 };
        label.Triggers.Add(ActiveTrigger(typeof(Label), activePath, Label.TextColorProperty, ActiveText));
        chip.Content = label;

        return chip;
    }

    private View BuildProtectionSection()
    {
        var section = new VerticalStackLayout { Spacing = 8 };

        section.Children.Add(new Label { Text = "Stop loss", FontSize = 12 });
        var stopLossEntry = new Entry { Keyboard = Keyboard.Numeric };
        stopLossEntry.SetBinding(Entry.TextProperty, nameof(OrderEntryViewModel.StopLoss));
        section.Children.Add(stopLossEntry);

        section.Children.Add(new Label { Text = "Take profit", FontSize = 12 });
        var takeProfitEntry = new Entry { Keyboard = Keyboard.Numeric };
        takeProfitEntry.SetBinding(Entry.TextProperty, nameof(OrderEntryViewModel.TakeProfit));
        section.Children.Add(takeProfitEntry);

        var quickRow = new HorizontalStackLayout { Spacing = 8 };
        // Each button passes its action string, such as "sl20" or "clear", to the shared
        // QuickCommand; what each string does is decided there.
        quickRow.Children.Add(BuildQuickButton("SL 20", "sl20"));
        quickRow.Children.Add(BuildQuickButton("SL 50", "sl50"));
        quickRow.Children.Add(BuildQuickButton("TP 20", "tp20"));
        quickRow.Children.Add(BuildQuickButton("TP 50", "tp50"));
        quickRow.Children.Add(BuildQuickButton("Clear", "clear"));
        section.Children.Add(quickRow);

        return section;
    }

    private static View BuildQuickButton(string caption, string action)
    {
        // CommandParameter is set before the command binding, so the parameter is in place when
        // the command is first attached.
        var button = new Button { Text = caption, FontSize = 12, CommandParameter = action };
        button.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.QuickCommand));
        return button;
    }

    /// <summary>
    /// The trigger applies its one setter only while the bound value equals true, and restores the
    /// property's previous value when that stops. The binding has no source, so it reads path from
    /// the target element's BindingContext. Callers pass targetType as the type of the element the
    /// trigger is added to.
    /// </summary>
    private static DataTrigger ActiveTrigger(Type targetType, string path, BindableProperty property, object value)
    {
        var trigger = new DataTrigger(targetType) { Binding = new Binding(path), Value = true };
        trigger.Setters.Add(new Setter { Property = property, Value = value });
        return trigger;
    }
}
