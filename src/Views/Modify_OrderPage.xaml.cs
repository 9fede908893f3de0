/*
 * Builds the order-edit screen entirely in code. InitializeComponent assembles a header, an order
 * summary, price rows, stop-loss and take-profit editors, a risk/reward row, error text and action
 * buttons. It binds each control by property name to ModifyOrderViewModel members. InfoRow and
 * EditSection are static helpers that build the repeated row and editor layouts. All bindings
 * resolve against the page's binding context, which child controls inherit.
 */
using DorlaZo.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Mobile.Views;

/// <summary>
/// Edits the stop loss / take profit of an open or pending order.
/// Opened through Shell navigation with the order's ticket passed as
/// the "ticket" query parameter.
/// </summary>
public partial class ModifyOrderPage : ContentPage
{
    /// <summary>
    /// The parameterless constructor resolves ModifyOrderViewModel from the running app's service
    /// provider and passes it to the constructor overload. It needs Application.Current and its
    /// handler's MauiContext to exist; otherwise the null-forgiving accesses throw.
    /// </summary>
    public ModifyOrderPage() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<ModifyOrderViewModel>()) { }

    private void InitializeComponent()
    {
        var closeButton = new Button { Text = "✕", BackgroundColor = Colors.Transparent };
        closeButton.SetBinding(Button.CommandProperty, nameof(ModifyOrderViewModel.CancelCommand));

        var title = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        title.SetBinding(Label.TextProperty, nameof(ModifyOrderViewModel.Title));

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        header.Add(title, 0);
        header.Add(closeButton, 1);

        var orderType = new Label { FontAttributes = FontAttributes.Bold };
        orderType.SetBinding(Label.TextProperty, nameof(ModifyOrderViewModel.OrderType));
        orderType.SetBinding(Label.TextColorProperty, nameof(ModifyOrderViewModel.TypeColor));

        var symbol = new Label { FontAttributes = FontAttributes.Bold };
        symbol.SetBinding(Label.TextProperty, nameof(ModifyOrderViewModel.Symbol));

        var lots = new Label();
        lots.SetBinding(Label.TextProperty, nameof(ModifyOrderViewModel.LotsStr));

        var profit = new Label { FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.End };
        profit.SetBinding(Label.TextProperty, nameof(ModifyOrderViewModel.ProfitStr));
        profit.SetBinding(Label.TextColorProperty, nameof(ModifyOrderViewModel.ProfitColor));

        var summary = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        summary.Add(new HorizontalStackLayout { Spacing = 8, Children = { orderType, symbol, lots } }, 0);
        summary.Add(profit, 1);

        var trigger = InfoRow("Trigger", nameof(ModifyOrderViewModel.TriggerPrice), editable: true);
        trigger.SetBinding(IsVisibleProperty, nameof(ModifyOrderViewModel.IsPending));

        var prices = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                InfoRow("Open", nameof(ModifyOrderViewModel.OpenPriceStr)),
                InfoRow("Current", nameof(ModifyOrderViewModel.CurrentPriceStr)),
                trigger,
            },
        };

        var stopLossSection = EditSection(
            "Stop Loss",
            nameof(ModifyOrderViewModel.StopDistanceStr),
            nameof(ModifyOrderViewModel.NudgeSlDownCommand),
            nameof(ModifyOrderViewModel.StopLoss),
            nameof(ModifyOrderViewModel.NudgeSlUpCommand),
            ("BE", "sl:be"), ("0.5R", "sl:0.5"), ("1R", "sl:1"), ("Clear", "sl:clear"));

        var takeProfitSection = EditSection(
            "Take Profit",
            nameof(ModifyOrderViewModel.ProfitDistanceStr),
            nameof(ModifyOrderViewModel.NudgeTpDownCommand),
            nameof(ModifyOrderViewModel.TakeProfit),
            nameof(ModifyOrderViewModel.NudgeTpUpCommand),
            ("1R", "tp:1"), ("2R", "tp:2"), ("3R", "tp:3"), ("Clear", "tp:clear"));

        var riskReward = InfoRow("R:R", nameof(ModifyOrderViewModel.RiskRewardStr));

        var error = new Label { TextColor = Colors.Red };
        error.SetBinding(Label.TextProperty, nameof(ModifyOrderViewModel.ErrorMessage));
        error.SetBinding(IsVisibleProperty, nameof(ModifyOrderViewModel.HasError));

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.SetBinding(Button.CommandProperty, nameof(ModifyOrderViewModel.CancelCommand));

        var busy = new ActivityIndicator { VerticalOptions = LayoutOptions.Center };
        busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ModifyOrderViewModel.IsBusy));

        var saveButton = new Button { Text = "Save" };
        saveButton.SetBinding(Button.CommandProperty, nameof(ModifyOrderViewModel.SaveCommand));
        saveButton.SetBinding(IsEnabledProperty, nameof(ModifyOrderViewModel.IsNotBusy));

        var actions = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
        };
        actions.Add(cancelButton, 0);
        actions.Add(busy, 1);
        actions.Add(saveButton, 2);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 12,
                Children =
                {
                    header,
                    summary,
                    prices,
                    stopLossSection,
                    takeProfitSection,
                    riskReward,
                    error,
                    actions,
                },
            },
        };
    }

    /// <summary>
    /// Builds a caption on the left and a right-aligned bound value (an entry when editable).
    /// </summary>
    private static Grid InfoRow(string caption, string path, bool editable = false)
    {
        // The pending order's trigger price is edited in place; the other rows only show a value.
        View value = editable ? new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.End }
                              : new Label { HorizontalOptions = LayoutOptions.End };
        // Entry and Label expose different text properties, so the bound property has to match the
        // control chosen above.
        value.SetBinding(editable ? Entry.TextProperty : Label.TextProperty, path);

        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        row.Add(new Label { Text = caption, TextColor = Colors.Gray }, 0);
        row.Add(value, 1);
        return row;
    }

    private static View EditSection(
        string caption,
        string distancePath,
        string downCommandPath,
        string valuePath,
        string upCommandPath,
        params (string Text, string Parameter)[] quickButtons)
    {
        var distance = new Label { TextColor = Colors.Gray, HorizontalOptions = LayoutOptions.End };
        distance.SetBinding(Label.TextProperty, distancePath);

        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        head.Add(new Label { Text = caption, FontAttributes = FontAttributes.Bold }, 0);
        head.Add(distance, 1);

        var down = new Button { Text = "−", WidthRequest = 48 };
        down.SetBinding(Button.CommandProperty, downCommandPath);

        var value = new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.Center };
        value.SetBinding(Entry.TextProperty, valuePath);

        var up = new Button { Text = "+", WidthRequest = 48 };
        up.SetBinding(Button.CommandProperty, upCommandPath);

        var editor = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        editor.Add(down, 0);
        editor.Add(value, 1);
        editor.Add(up, 2);

        // Each quick button gets its own equal-width star column, so four buttons share the row in
        // quarters; with no buttons the grid stays empty.
        var quick = new Grid { ColumnSpacing = 6 };
        for (int i = 0; i < quickButtons.Length; i++)
        {
            quick.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var button = new Button
            {
                Text = quickButtons[i].Text,
                CommandParameter = quickButtons[i].Parameter,
                FontSize = 12,
            };
            // Every quick button in both sections binds the same QuickCommand, so only the
            // CommandParameter tells them apart. For example, the Take Profit "2R" button sends
            // "tp:2" and the Stop Loss "Clear" button sends "sl:clear".
            button.SetBinding(Button.CommandProperty, nameof(ModifyOrderViewModel.QuickCommand));
            quick.Add(button, i);
        }

        return new VerticalStackLayout { Spacing = 6, Children = { head, editor, quick } };
    }
}
