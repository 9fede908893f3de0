/*
 * Builds the settings screen in code, not markup. The constructor sets the injected view model as
 * the binding context and then replaces the page content with a scrolling stack from BuildLayout.
 * Small factory helpers create each control and bind it to a view-model property by name, and Row
 * pairs a caption with a value control in a two-column grid. Some boolean properties feed both a
 * switch and the visibility or enabled state of a dependent control, such as the one-click volume
 * entry and the stop-loss/take-profit group.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage(SettingsViewModel vm)
    {
        // InitializeComponent runs first, so the Content assignment below replaces anything the
        // markup declared.
        InitializeComponent();
        // The context is set on the page, and the controls built below inherit it once they are
        // attached, so each binding needs only a property path.
        BindingContext = vm;
        Content = new ScrollView { Content = BuildLayout() };
    }

    /// <summary>
    /// Static and instance-free: bindings here carry only paths, and they resolve against the
    /// page's BindingContext when the tree is assigned as Content.
    /// </summary>
    private static View BuildLayout()
    {
        var root = new VerticalStackLayout { Padding = 16, Spacing = 12 };

        // Profile header
        var initials = BoundLabel(nameof(SettingsViewModel.ProfileInitials), 22);
        initials.HorizontalOptions = LayoutOptions.Center;
        initials.VerticalOptions = LayoutOptions.Center;
        // Fixed 56 by 56 frame holding the initials label, which is centred both ways inside it.
        var avatar = new Border
        {
            WidthRequest = 56,
            HeightRequest = 56,
            Content = initials
        };
        var headerText = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                BoundLabel(nameof(SettingsViewModel.ProfileName), 18),
                BoundLabel(nameof(SettingsViewModel.ProfileAccountNo), 13)
            }
        };
        root.Children.Add(new HorizontalStackLayout { Spacing = 12, Children = { avatar, headerText } });

        // Account
        root.Children.Add(Header("Account"));
        root.Children.Add(Row("Name", BoundLabel(nameof(SettingsViewModel.ProfileName))));
        root.Children.Add(Row("Email", BoundLabel(nameof(SettingsViewModel.ProfileEmail))));
        root.Children.Add(Row("Group", BoundLabel(nameof(SettingsViewModel.ProfileGroup))));
        root.Children.Add(Row("Currency", BoundLabel(nameof(SettingsViewModel.ProfileCurrency))));

        // Trading
        root.Children.Add(Header("Trading"));
        root.Children.Add(Row("Default lots", BoundEntry(nameof(SettingsViewModel.DefaultLotsText))));
        root.Children.Add(Row("Max deviation", BoundEntry(nameof(SettingsViewModel.MaxDeviationText))));
        root.Children.Add(SwitchRow("One-click trading", nameof(SettingsViewModel.OneClickEnabled)));
        root.Children.Add(BoundLabel(nameof(SettingsViewModel.OneClickHint), 12));
        var oneClickVolume = BoundEntry(nameof(SettingsViewModel.OneClickVolumeText));
        // When OneClickEnabled is false, the volume entry stays visible but cannot be edited,
        // unlike the SL/TP group below, which is hidden.
        oneClickVolume.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.OneClickEnabled));
        root.Children.Add(Row("One-click volume", oneClickVolume));
        root.Children.Add(SwitchRow("Confirm orders", nameof(SettingsViewModel.ConfirmOrders)));
        root.Children.Add(SwitchRow("Attach SL/TP automatically", nameof(SettingsViewModel.AutoAttachSlTp)));
        var slTp = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                Row("Stop loss", BoundEntry(nameof(SettingsViewModel.AutoSlText))),
                Row("Take profit", BoundEntry(nameof(SettingsViewModel.AutoTpText)))
            }
        };
        // The switch above and this group bind to the same property. Because IsToggled binds
        // two-way by default, flipping the switch shows or hides the stop-loss and take-profit
        // rows at once.
        slTp.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.AutoAttachSlTp));
        root.Children.Add(slTp);

        // Appearance
        root.Children.Add(Header("Appearance"));
        root.Children.Add(SwitchRow("Light theme", nameof(SettingsViewModel.IsLightTheme)));
        // Each picker is index-based, so the index property must match an item's position in its
        // list. A value of -1 shows no selection.
        root.Children.Add(Row("Language", BoundPicker(nameof(SettingsViewModel.Languages), nameof(SettingsViewModel.LanguageIndex))));
        root.Children.Add(Row("Chart timezone", BoundPicker(nameof(SettingsViewModel.ChartTimezones), nameof(SettingsViewModel.ChartTimezoneIndex))));
        root.Children.Add(Row("Number format", BoundPicker(nameof(SettingsViewModel.NumberFormats), nameof(SettingsViewModel.NumberFormatIndex))));

        // Notifications
        root.Children.Add(Header("Notifications"));
        root.Children.Add(SwitchRow("Trades", nameof(SettingsViewModel.NotifyTrades)));
        root.Children.Add(SwitchRow("Pending orders", nameof(SettingsViewModel.NotifyPending)));
        root.Children.Add(SwitchRow("Price alerts", nameof(SettingsViewModel.NotifyAlerts)));
        root.Children.Add(SwitchRow("News", nameof(SettingsViewModel.NotifyNews)));
        root.Children.Add(SwitchRow("Sound on fill", nameof(SettingsViewModel.SoundOnFill)));

        // Security
        root.Children.Add(Header("Two-factor authentication"));
        root.Children.Add(BoundLabel(nameof(SettingsViewModel.TotpStatus)));
        var setupButton = new Button { Text = "Set up" };
        setupButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.StartSetupCommand));
        // Set up and the verify block use separate flags, ShowEnable and ShowVerify, so the view
        // model alone decides whether one, both or neither appear.
        setupButton.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.ShowEnable));
        root.Children.Add(setupButton);
        var verifyButton = new Button { Text = "Verify" };
        verifyButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.VerifyCommand));
        var verify = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                BoundLabel(nameof(SettingsViewModel.ProvisioningUri), 12),
                BoundLabel(nameof(SettingsViewModel.Secret), 14),
                BoundEntry(nameof(SettingsViewModel.VerifyCode)),
                verifyButton
            }
        };
        verify.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.ShowVerify));
        root.Children.Add(verify);
        // Status text sits below the whole two-factor section and is not hidden with it.
        root.Children.Add(BoundLabel(nameof(SettingsViewModel.StatusMessage), 12));

        return root;
    }

    /// <summary>
    /// The top margin of 8 separates each section from the rows above it.
    /// </summary>
    private static Label Header(string text) =>
        new Label { Text = text, FontSize = 16, FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Text binds one-way by default, so these labels only display view-model values.
    /// </summary>
    private static Label BoundLabel(string path, double fontSize = 14)
    {
        var label = new Label { FontSize = fontSize };
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    private static Entry BoundEntry(string path)
    {
        // Every entry gets a numeric keyboard, including the verification code. Entry.Text binds
        // two-way by default, so typed text is written back to the bound property as a string.
        var entry = new Entry { Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.Fill };
        entry.SetBinding(Entry.TextProperty, path);
        return entry;
    }

    private static Picker BoundPicker(string itemsPath, string indexPath)
    {
        var picker = new Picker();
        picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
        picker.SetBinding(Picker.SelectedIndexProperty, indexPath);
        return picker;
    }

    private static View SwitchRow(string caption, string path)
    {
        // End alignment pins the switch to the right edge of the value column.
        var toggle = new Switch { HorizontalOptions = LayoutOptions.End };
        toggle.SetBinding(Switch.IsToggledProperty, path);
        return Row(caption, toggle);
    }

    /// <summary>
    /// The two equal star columns split the width evenly. On a 360-wide page, the root padding
    /// leaves 328, the spacing leaves 320, and each column gets 160.
    /// </summary>
    private static View Row(string caption, View value)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        grid.Add(new Label { Text = caption, VerticalOptions = LayoutOptions.Center }, 0, 0);
        grid.Add(value, 1, 0);
        return grid;
    }
}
