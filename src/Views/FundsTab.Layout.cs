/*
 * Builds the funds page in code. A root grid stacks the overview, the withdrawal scroll, the
 * deposit backdrop and the deposit sheet in one cell, and view-model boolean bindings decide which
 * of them shows. Helper methods create controls bound by property-name strings, which resolve
 * against the page's BindingContext.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class FundsTab : ContentPage
{
    /// <summary>
    /// Order of root.Add sets stacking: later children draw on top, so the backdrop covers the
    /// withdrawal view and the deposit sheet sits above the backdrop.
    /// </summary>
    void InitializeComponent()
    {
        // Overview: account figures, section switches and transaction history
        var overview = new VerticalStackLayout { Spacing = 8, Padding = 12 };
        overview.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.IsOverviewSection));
        overview.Add(BoundLabel(nameof(FundsViewModel.BalanceStr)));
        overview.Add(BoundLabel(nameof(FundsViewModel.FreeMarginStr)));
        overview.Add(BoundLabel(nameof(FundsViewModel.AvailableStr)));
        overview.Add(BoundLabel(nameof(FundsViewModel.PendingStr)));

        var sectionButtons = new HorizontalStackLayout { Spacing = 8 };
        sectionButtons.Add(CommandButton("Withdraw", nameof(FundsViewModel.ShowWithdrawSectionCommand)));
        sectionButtons.Add(CommandButton("Deposit", nameof(FundsViewModel.ShowDepositSectionCommand)));
        overview.Add(sectionButtons);

        var history = new CollectionView();
        history.SetBinding(ItemsView.ItemsSourceProperty, nameof(FundsViewModel.Items));

        var empty = new Label { Text = "No transactions yet", HorizontalOptions = LayoutOptions.Center };
        empty.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.IsEmpty));

        var historyGrid = new Grid();
        historyGrid.Add(history);
        historyGrid.Add(empty);

        var refresh = new RefreshView { Content = historyGrid };
        refresh.SetBinding(RefreshView.CommandProperty, nameof(FundsViewModel.RefreshCommand));
        refresh.SetBinding(RefreshView.IsRefreshingProperty, nameof(FundsViewModel.IsLoading), BindingMode.TwoWay);
        overview.Add(refresh);

        // Withdrawal section
        var withdraw = new VerticalStackLayout { Spacing = 8, Padding = 12 };
        withdraw.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.IsWithdrawSection));

        var form = new VerticalStackLayout { Spacing = 8 };
        form.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.IsWdForm));
        form.Add(BoundLabel(nameof(FundsViewModel.AvailableStr)));
        form.Add(BoundLabel(nameof(FundsViewModel.WdAvailBasisText)));

        var pendingNote = BoundLabel(nameof(FundsViewModel.WdPendingNoteText));
        pendingNote.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.WdShowPendingNote));
        form.Add(pendingNote);

        var methods = new HorizontalStackLayout { Spacing = 8 };
        methods.Add(MethodOption("Bank transfer", nameof(FundsViewModel.SelectWdBankCommand), nameof(FundsViewModel.IsWdBank)));
        methods.Add(MethodOption("Crypto", nameof(FundsViewModel.SelectWdCryptoCommand), nameof(FundsViewModel.IsWdCrypto)));
        form.Add(methods);
        form.Add(BoundLabel(nameof(FundsViewModel.WdMethodTimeStr)));

        var amount = new Entry { Placeholder = "Amount", Keyboard = Keyboard.Numeric };
        amount.SetBinding(Entry.TextProperty, nameof(FundsViewModel.WdAmount), BindingMode.TwoWay);
        form.Add(amount);

        var percentButtons = new HorizontalStackLayout { Spacing = 8 };
        percentButtons.Add(CommandButton("25%", nameof(FundsViewModel.SetWdPct25Command)));
        percentButtons.Add(CommandButton("50%", nameof(FundsViewModel.SetWdPct50Command)));
        percentButtons.Add(CommandButton("75%", nameof(FundsViewModel.SetWdPct75Command)));
        percentButtons.Add(CommandButton("Max", nameof(FundsViewModel.SetWdPctMaxCommand)));
        form.Add(percentButtons);

        var network = new Picker { Title = "Network" };
        network.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.WdShowNetwork));
        network.SetBinding(Picker.ItemsSourceProperty, nameof(FundsViewModel.WdNetworks));
        network.SetBinding(Picker.SelectedItemProperty, nameof(FundsViewModel.WdNetwork), BindingMode.TwoWay);
        form.Add(network);

        var bankFields = new VerticalStackLayout { Spacing = 8 };
        bankFields.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.IsWdBank));
        bankFields.Add(BoundEntry("Bank name", nameof(FundsViewModel.WdBankName)));
        bankFields.Add(BoundEntry("Beneficiary", nameof(FundsViewModel.WdBeneficiary)));
        form.Add(bankFields);

        form.Add(BoundLabel(nameof(FundsViewModel.WdDestLabel)));
        var destination = new Entry();
        destination.SetBinding(Entry.TextProperty, nameof(FundsViewModel.WdDest), BindingMode.TwoWay);
        destination.SetBinding(Entry.PlaceholderProperty, nameof(FundsViewModel.WdDestPlaceholder));
        form.Add(destination);

        var swift = BoundEntry("SWIFT / BIC", nameof(FundsViewModel.WdSwift));
        swift.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.IsWdBank));
        form.Add(swift);

        var prefilled = new CheckBox();
        prefilled.SetBinding(CheckBox.IsCheckedProperty, nameof(FundsViewModel.WdPrefilled), BindingMode.TwoWay);
        var prefilledRow = new HorizontalStackLayout { Spacing = 8 };
        prefilledRow.Add(prefilled);
        prefilledRow.Add(new Label { Text = "Use saved details", VerticalOptions = LayoutOptions.Center });
        form.Add(prefilledRow);

        var risk = new VerticalStackLayout { Spacing = 4 };
        risk.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.WdRisky));
        risk.Add(BoundLabel(nameof(FundsViewModel.WdRiskDescText)));
        risk.Add(BoundLabel(nameof(FundsViewModel.WdRiskAfterText)));
        var veryTight = new Label { Text = "Margin would be very tight after this withdrawal.", TextColor = Colors.OrangeRed };
        veryTight.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.WdVeryTight));
        risk.Add(veryTight);
        form.Add(risk);

        var error = BoundLabel(nameof(FundsViewModel.WdErrorText));
        error.TextColor = Colors.Red;
        form.Add(error);
        form.Add(BuildWithdrawFormFooter());

        withdraw.Add(form);
        withdraw.Add(BuildWithdrawConfirm());
        withdraw.Add(BuildWithdrawDone());

        // Deposit sheet over a backdrop; tapping the backdrop closes it.
        var backdrop = BoundVisible(new BoxView { Color = Colors.Black, Opacity = 0.4 }, nameof(FundsViewModel.IsDepositSection));
        var backdropTap = new TapGestureRecognizer();
        backdropTap.Tapped += OnBackdropTapped;
        backdrop.GestureRecognizers.Add(backdropTap);

        var root = new Grid();
        root.Add(overview);
        root.Add(new ScrollView { Content = withdraw });
        root.Add(backdrop);
        root.Add(new ScrollView { Content = BuildDepositForm(), VerticalOptions = LayoutOptions.End });
        Content = root;
    }

    static Label BoundLabel(string path)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    static Entry BoundEntry(string placeholder, string path)
    {
        var entry = new Entry { Placeholder = placeholder };
        // TwoWay so typed text writes back to the view-model property.
        entry.SetBinding(Entry.TextProperty, path, BindingMode.TwoWay);
        return entry;
    }

    static Button CommandButton(string text, string commandPath)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, commandPath);
        return button;
    }

    static Border MethodOption(string title, string commandPath, string selectedPath)
    {
        var check = new Label { Text = "✓", VerticalOptions = LayoutOptions.Center };
        check.SetBinding(VisualElement.IsVisibleProperty, selectedPath);

        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Add(new Label { Text = title, VerticalOptions = LayoutOptions.Center });
        row.Add(check);

        var option = new Border
        {
            Stroke = new SolidColorBrush(Colors.Gray),
            Padding = 12,
            Content = row
        };

        // While selectedPath is true the stroke turns blue; when it turns false the setter is
        // undone and the gray stroke returns.
        var selected = new DataTrigger(typeof(Border)) { Binding = new Binding(selectedPath), Value = true };
        selected.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Colors.DodgerBlue) });
        option.Triggers.Add(selected);

        var tap = new TapGestureRecognizer();
        // Tapping the tile runs the method's select command.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        option.GestureRecognizers.Add(tap);
        return option;
    }
}
