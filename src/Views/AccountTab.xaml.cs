/*
 * Builds the account page in code and binds every control to the DashboardViewModel passed to the
 * constructor. Cards come from CreateCard and CreateStatCard, localized text from Tr bindings, and
 * theme colors from dynamic resources, so colors follow resource changes. A dimmed overlay is
 * layered over the scroll view and shows while IsSwitchingAccount is true.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class AccountTab : ContentPage
{
    public AccountTab(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private void InitializeComponent()
    {
        SetBinding(TitleProperty, Tr("nav.profile"));
        SetDynamicResource(BackgroundColorProperty, "Bg");

        // Account header card
        var nameLabel = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold };
        nameLabel.SetBinding(Label.TextProperty, "Account.Name");
        nameLabel.SetDynamicResource(Label.TextColorProperty, "Txt");

        var loginLabel = new Label { FontSize = 13 };
        loginLabel.SetBinding(Label.TextProperty, new Binding("Account.Login", stringFormat: "Account #{0}"));
        loginLabel.SetDynamicResource(Label.TextColorProperty, "Muted");

        var groupLabel = new Label { FontSize = 12 };
        groupLabel.SetBinding(Label.TextProperty, "Account.Group");
        groupLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");

        var separator = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 4) };
        separator.SetDynamicResource(BackgroundColorProperty, "Line2");

        var serverLabel = new Label { FontSize = 11 };
        serverLabel.SetBinding(Label.TextProperty, "Account.Server");
        serverLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");

        var headerStack = new VerticalStackLayout { Spacing = 8 };
        headerStack.Children.Add(nameLabel);
        headerStack.Children.Add(loginLabel);
        headerStack.Children.Add(groupLabel);
        headerStack.Children.Add(separator);
        headerStack.Children.Add(serverLabel);
        var headerCard = CreateCard(headerStack, 12, new Thickness(16));

        // Balance / equity / free margin / leverage
        var statsGrid = new Grid
        {
            ColumnSpacing = 8,
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
        };

        var balanceCard = CreateStatCard("account.balance", new Binding("Account.BalanceStr"));
        Grid.SetColumn(balanceCard, 0);
        statsGrid.Children.Add(balanceCard);

        var equityCard = CreateStatCard("account.equity", new Binding("Account.EquityStr"));
        Grid.SetColumn(equityCard, 1);
        statsGrid.Children.Add(equityCard);

        var freeMarginCard = CreateStatCard("account.freeMargin", new Binding("Account.FreeMarginStr"));
        Grid.SetRow(freeMarginCard, 1);
        Grid.SetColumn(freeMarginCard, 0);
        statsGrid.Children.Add(freeMarginCard);

        var leverageCard = CreateStatCard("account.leverage", new Binding("Account.Leverage", stringFormat: "1:{0}"));
        Grid.SetRow(leverageCard, 1);
        Grid.SetColumn(leverageCard, 1);
        statsGrid.Children.Add(leverageCard);

        // Open profit / loss
        var pnlTitle = new Label { FontSize = 11 };
        pnlTitle.SetBinding(Label.TextProperty, Tr("account.openPnl"));
        pnlTitle.SetDynamicResource(Label.TextColorProperty, "Muted2");

        var pnlValue = new Label
        {
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            FontFamily = "Courier",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        pnlValue.SetBinding(Label.TextProperty, "TotalPnlStr");
        pnlValue.SetBinding(Label.TextColorProperty, "TotalPnlColor");

        var pnlGrid = new Grid();
        pnlGrid.Children.Add(pnlTitle);
        pnlGrid.Children.Add(pnlValue);
        var pnlCard = CreateCard(pnlGrid, 10, new Thickness(14, 12));

        // Connection status
        var statusBrush = new SolidColorBrush();
        statusBrush.SetBinding(SolidColorBrush.ColorProperty,
            new Binding("IsConnected", converter: (IValueConverter?)StaticResource("BoolToColor")));
        var statusDot = new Ellipse
        {
            WidthRequest = 8,
            HeightRequest = 8,
            VerticalOptions = LayoutOptions.Center,
            Fill = statusBrush,
        };

        var statusLabel = new Label { FontSize = 13, VerticalOptions = LayoutOptions.Center };
        statusLabel.SetBinding(Label.TextProperty, "StatusText");
        statusLabel.SetDynamicResource(Label.TextColorProperty, "Muted");

        var statusRow = new HorizontalStackLayout { Spacing = 8 };
        statusRow.Children.Add(statusDot);
        statusRow.Children.Add(statusLabel);
        var statusCard = CreateCard(statusRow, 10, new Thickness(14, 12));

        // Linked accounts
        var linkedSection = new VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 4, 0, 16) };
        linkedSection.SetBinding(IsVisibleProperty, "HasLinkedAccounts");

        var linkedHeader = new Label();
        linkedHeader.SetBinding(Label.TextProperty, new Binding("Email", stringFormat: "ACCOUNTS · {0}"));
        linkedHeader.Style = (Style)StaticResource("HpColumnHeader")!;
        linkedSection.Children.Add(linkedHeader);

        var linkedList = new VerticalStackLayout { Spacing = 6 };
        linkedList.SetBinding(BindableLayout.ItemsSourceProperty, "LinkedAccounts");
        BindableLayout.SetItemTemplate(linkedList, new DataTemplate(LoadDataTemplate));
        linkedSection.Children.Add(linkedList);

        // Logout
        var logoutButton = new Button
        {
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
            HeightRequest = 44,
            CornerRadius = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        logoutButton.SetBinding(Button.TextProperty, Tr("account.logout"));
        logoutButton.SetBinding(Button.CommandProperty, "LogoutCommand");
        logoutButton.SetDynamicResource(Button.TextColorProperty, "Down");
        logoutButton.SetDynamicResource(Button.BorderColorProperty, "Down");

        var contentStack = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 12 };
        contentStack.Children.Add(headerCard);
        contentStack.Children.Add(statsGrid);
        contentStack.Children.Add(pnlCard);
        contentStack.Children.Add(statusCard);
        contentStack.Children.Add(linkedSection);
        contentStack.Children.Add(logoutButton);

        var scroll = new ScrollView { Content = contentStack };

        // Account switching overlay
        var overlay = new Grid { BackgroundColor = new Color(0f, 0f, 0f, 0.6f) };
        overlay.SetBinding(IsVisibleProperty, "IsSwitchingAccount");

        var spinner = new ActivityIndicator { HeightRequest = 40, WidthRequest = 40 };
        spinner.SetBinding(ActivityIndicator.IsRunningProperty, "IsSwitchingAccount");
        spinner.SetDynamicResource(ActivityIndicator.ColorProperty, "Accent");

        var overlayText = new Label
        {
            FontSize = 13,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
        };
        overlayText.SetBinding(Label.TextProperty, "StatusText");

        var overlayStack = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 12,
        };
        overlayStack.Children.Add(spinner);
        overlayStack.Children.Add(overlayText);
        overlay.Children.Add(overlayStack);

        var root = new Grid();
        root.Children.Add(scroll);
        root.Children.Add(overlay);
        Content = root;
    }

    private static Frame CreateCard(View content, float cornerRadius, Thickness padding)
    {
        var frame = new Frame
        {
            CornerRadius = cornerRadius,
            Padding = padding,
            HasShadow = false,
            Content = content,
        };
        // Dynamic resources let card colors update when the app's "Surface" or "Line2" entries are
        // replaced.
        frame.SetDynamicResource(BackgroundColorProperty, "Surface");
        frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Line2");
        return frame;
    }

    private static Frame CreateStatCard(string titleKey, BindingBase valueBinding)
    {
        var title = new Label { FontSize = 11 };
        title.SetBinding(Label.TextProperty, Tr(titleKey));
        title.SetDynamicResource(Label.TextColorProperty, "Muted2");

        var value = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold, FontFamily = "Courier" };
        value.SetBinding(Label.TextProperty, valueBinding);
        value.SetDynamicResource(Label.TextColorProperty, "Txt");

        var stack = new VerticalStackLayout();
        stack.Children.Add(title);
        stack.Children.Add(value);
        return CreateCard(stack, 10, new Thickness(14, 12));
    }

    /// <summary>
    /// The markup extension gets a null service provider, so it must not need one here.
    /// </summary>
    private static BindingBase Tr(string key) =>
        ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null!);

    /// <summary>
    /// Returns null when there is no current application or the key is absent.
    /// </summary>
    private static object? StaticResource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value : null;
}
