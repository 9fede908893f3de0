/*
 * Builds the inbox row template for the alerts page. Each item becomes a bordered card whose grid
 * holds a direction dot, a message-and-kind column and a time label. Text comes from bindings to
 * the item's Message, KindLabel and TimeStr. Colors are dynamic theme resources, so a theme change
 * recolors cards already on screen. The dot starts muted, and two data triggers swap in the Up or
 * Down color based on the item's IsUp and IsDown values.
 */
using Microsoft.Maui.Controls.Internals;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>
/// Alerts &amp; Notes tab.
///
///   * notification inbox: one card per <see cref="InboxItem"/> with a
///     direction dot (Up / Down colours), message, kind label and time.
///   * Colors: theme DynamicResources (Up / Down, and base palette
///     Txt / Muted2 / Line2 / Surface)
/// </summary>
public partial class AlertsTab : ContentPage
{
    /// <summary>
    /// The lambda runs each time the template creates content, so every card gets its own controls
    /// and triggers rather than sharing instances.
    /// </summary>
    private static DataTemplate CreateInboxItemTemplate() => new DataTemplate(() =>
    {
        var card = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            Margin = new Thickness(12, 4),
            Padding = new Thickness(14)
        };
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "Surface");
        card.SetDynamicResource(Border.StrokeProperty, "Line2");

        // Column 0 is fixed at 16 units for the dot, column 1 takes the remaining width for the
        // wrapped text, and column 2 sizes itself to the time.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(16)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        var dot = new Label
        {
            Text = "●",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(dot, 0);
        // Muted2 is the dot's color whenever neither trigger below matches.
        dot.SetDynamicResource(Label.TextColorProperty, "Muted2");

        var upTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("IsUp"),
            Value = "True"
        };
        upTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("Up") });
        dot.Triggers.Add(upTrigger);

        var downTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("IsDown"),
            Value = "True"
        };
        downTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("Down") });
        dot.Triggers.Add(downTrigger);

        grid.Children.Add(dot);

        var body = new VerticalStackLayout { Spacing = 2 };
        Grid.SetColumn(body, 1);

        var message = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap
        };
        message.SetBinding(Label.TextProperty, nameof(InboxItem.Message));
        message.SetDynamicResource(Label.TextColorProperty, "Txt");
        body.Children.Add(message);

        var kind = new Label { FontSize = 11 };
        kind.SetBinding(Label.TextProperty, nameof(InboxItem.KindLabel));
        kind.SetDynamicResource(Label.TextColorProperty, "Muted2");
        body.Children.Add(kind);

        grid.Children.Add(body);

        // Left-to-right flow keeps the time string in its written order even when the page
        // inherits a right-to-left direction.
        var time = new Label
        {
            FontSize = 11,
            FontFamily = "Courier",
            VerticalOptions = LayoutOptions.Start,
            FlowDirection = FlowDirection.LeftToRight
        };
        Grid.SetColumn(time, 2);
        time.SetBinding(Label.TextProperty, nameof(InboxItem.TimeStr));
        time.SetDynamicResource(Label.TextColorProperty, "Muted2");
        grid.Children.Add(time);

        card.Content = grid;
        return card;
    });
}
