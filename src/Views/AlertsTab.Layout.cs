/*
 * Builds the alerts page's view tree in code: a two-button tab switcher, a form for adding a price
 * alert, and two lists that share the bottom row. Controls bind by property name to an
 * AlertsViewModel-shaped binding context, and colors come from dynamic resources so theme changes
 * apply without rebuilding. The IsAlertsTab and IsNotifTab flags set which of the form with the
 * alert list, or the notification list, is visible. Visible text comes from translation keys
 * through TrBinding.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using Plugin.LocalNotification;

namespace DorlaZo.Mobile.Views;

public partial class AlertsTab : ContentPage
{
    /// <summary>
    /// Both Auto rows size to the switcher and the form, and the Star row gives the lists all
    /// remaining height.
    /// </summary>
    private void InitializeComponent()
    {
        SetBinding(TitleProperty, TrBinding("alerts.title"));
        SetDynamicResource(BackgroundColorProperty, "Bg");

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        // Tab switcher
        var tabs = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 10)
        };
        tabs.Add(CreateTabButton("alerts.tabNotifications", nameof(AlertsViewModel.ShowNotificationsCommand), nameof(AlertsViewModel.IsNotifTab)), 0);
        tabs.Add(CreateTabButton("alerts.tabAlerts", nameof(AlertsViewModel.ShowAlertsCommand), nameof(AlertsViewModel.IsAlertsTab)), 1);
        root.Add(tabs, 0, 0);

        // New alert form
        var form = new Border { Padding = new Thickness(12) };
        form.SetDynamicResource(BackgroundColorProperty, "Surface");
        form.SetDynamicResource(Border.StrokeProperty, "Line2");
        form.SetBinding(IsVisibleProperty, nameof(AlertsViewModel.IsAlertsTab));

        var formStack = new VerticalStackLayout { Spacing = 6 };

        var inputs = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        inputs.Add(CreateField(nameof(AlertsViewModel.NewSymbol), "order.symbol"), 0);

        var directionPicker = new Picker { FontSize = 12 };
        directionPicker.SetBinding(Picker.ItemsSourceProperty, nameof(AlertsViewModel.Directions));
        directionPicker.SetBinding(Picker.SelectedIndexProperty, nameof(AlertsViewModel.DirectionIndex));
        directionPicker.SetDynamicResource(BackgroundColorProperty, "Field");
        directionPicker.SetDynamicResource(Picker.TextColorProperty, "Txt");
        inputs.Add(directionPicker, 1);

        var priceEntry = CreateField(nameof(AlertsViewModel.NewPrice), "alerts.price");
        priceEntry.Keyboard = Keyboard.Numeric;
        inputs.Add(priceEntry, 2);

        formStack.Children.Add(inputs);
        formStack.Children.Add(CreateField(nameof(AlertsViewModel.NewNote), "common.optional"));

        var addButton = new Button { FontSize = 12, HeightRequest = 36 };
        addButton.SetBinding(Button.TextProperty, TrBinding("alerts.add"));
        addButton.SetBinding(Button.CommandProperty, nameof(AlertsViewModel.AddCommand));
        addButton.SetDynamicResource(BackgroundColorProperty, "Accent");
        addButton.SetDynamicResource(Button.TextColorProperty, "OnAccent");
        formStack.Children.Add(addButton);

        var errorLabel = new Label { FontSize = 11 };
        errorLabel.SetBinding(Label.TextProperty, nameof(AlertsViewModel.ErrorMessage));
        errorLabel.SetDynamicResource(Label.TextColorProperty, "Down");
        errorLabel.SetBinding(IsVisibleProperty, nameof(AlertsViewModel.HasError));
        formStack.Children.Add(errorLabel);

        form.Content = formStack;
        root.Add(form, 0, 1);

        // Alerts list
        var refresh = new RefreshView();
        refresh.SetBinding(RefreshView.CommandProperty, nameof(AlertsViewModel.LoadCommand));
        refresh.SetBinding(RefreshView.IsRefreshingProperty, nameof(AlertsViewModel.IsLoading));
        refresh.SetBinding(IsVisibleProperty, nameof(AlertsViewModel.IsAlertsTab));

        var alertsList = new CollectionView
        {
            ItemTemplate = new DataTemplate(LoadAlertItemTemplate),
            EmptyView = CreateEmptyView("alerts.empty")
        };
        alertsList.SetBinding(ItemsView.ItemsSourceProperty, nameof(AlertsViewModel.Items));
        alertsList.SetDynamicResource(BackgroundColorProperty, "Bg");

        refresh.Content = alertsList;
        root.Add(refresh, 0, 2);

        // Notifications list
        var notificationsList = new CollectionView
        {
            ItemTemplate = CreateInboxItemTemplate(),
            EmptyView = CreateEmptyView("alerts.noNotifications")
        };
        Grid.SetRowSpan(notificationsList, 1);
        notificationsList.SetBinding(ItemsView.ItemsSourceProperty, nameof(AlertsViewModel.Notifications));
        notificationsList.SetDynamicResource(BackgroundColorProperty, "Bg");
        notificationsList.SetBinding(IsVisibleProperty, nameof(AlertsViewModel.IsNotifTab));
        root.Add(notificationsList, 0, 2);

        Content = root;
    }

    /// <summary>
    /// Calls the translation markup extension directly, outside XAML, with no service provider, to
    /// turn a key into a binding.
    /// </summary>
    private static BindingBase TrBinding(string key) =>
        ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null!);

    private static Button CreateTabButton(string textKey, string commandPath, string activePath)
    {
        var button = new Button { FontSize = 12, HeightRequest = 34, CornerRadius = 11 };
        button.SetBinding(Button.TextProperty, TrBinding(textKey));
        button.SetBinding(Button.CommandProperty, commandPath);
        button.SetDynamicResource(BackgroundColorProperty, "Surface3");
        button.SetDynamicResource(Button.TextColorProperty, "Muted");

        // The trigger compares the bound flag with the string "True". While it matches, the button
        // takes the accent colors, and it falls back to Surface3 and Muted when the flag turns
        // false.
        var active = new DataTrigger(typeof(Button))
        {
            Binding = new Binding(activePath),
            Value = "True"
        };
        active.Setters.Add(new Setter { Property = BackgroundColorProperty, Value = new DynamicResource("Accent") });
        active.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("OnAccent") });
        button.Triggers.Add(active);

        return button;
    }

    /// <summary>
    /// Entry text binds two-way by default, so typing writes back to the named view-model property.
    /// </summary>
    private static Entry CreateField(string textPath, string placeholderKey)
    {
        var entry = new Entry { FontSize = 12 };
        entry.SetBinding(Entry.TextProperty, textPath);
        entry.SetBinding(Entry.PlaceholderProperty, TrBinding(placeholderKey));
        entry.SetDynamicResource(BackgroundColorProperty, "Field");
        entry.SetDynamicResource(Entry.TextColorProperty, "Txt");
        entry.SetDynamicResource(Entry.PlaceholderColorProperty, "Muted2");
        return entry;
    }

    /// <summary>
    /// One price-alert row: symbol, direction and price, note, active/triggered state and a delete
    /// button that runs the page's DeleteCommand with the row.
    /// </summary>
    private static object LoadAlertItemTemplate()
    {
        var symbol = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold };
        symbol.SetBinding(Label.TextProperty, nameof(PriceAlertRow.Symbol));
        symbol.SetDynamicResource(Label.TextColorProperty, "Txt");
        var line = new Label { FontSize = 12 };
        line.SetBinding(Label.TextProperty, nameof(PriceAlertRow.Line));
        line.SetDynamicResource(Label.TextColorProperty, "Txt");
        var note = new Label { FontSize = 11 };
        note.SetBinding(Label.TextProperty, nameof(PriceAlertRow.Note));
        note.SetDynamicResource(Label.TextColorProperty, "Muted2");
        var status = new Label { FontSize = 11 };
        status.SetBinding(Label.TextProperty, nameof(PriceAlertRow.StatusText));
        status.SetDynamicResource(Label.TextColorProperty, "Muted");

        var delete = new Button { Text = "✕", FontSize = 12, HeightRequest = 32, VerticalOptions = LayoutOptions.Center };
        // A row's binding context is its PriceAlertRow, so the command is looked up on the nearest
        // ancestor ContentPage's BindingContext. The row itself, through the "." path, becomes the
        // command parameter.
        delete.SetBinding(Button.CommandProperty, new Binding("BindingContext.DeleteCommand",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
        delete.SetBinding(Button.CommandParameterProperty, new Binding("."));

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(12, 8)
        };
        grid.Add(new VerticalStackLayout { Spacing = 2, Children = { symbol, line, note, status } }, 0);
        grid.Add(delete, 1);
        return grid;
    }

    /// <summary>
    /// The grid wrapper holds the label, and its margin places the message 40 units below the top.
    /// </summary>
    private static Grid CreateEmptyView(string textKey)
    {
        var label = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(24, 40, 24, 0)
        };
        label.SetBinding(Label.TextProperty, TrBinding(textKey));
        label.SetDynamicResource(Label.TextColorProperty, "Muted2");
        return new Grid { Children = { label } };
    }
}
