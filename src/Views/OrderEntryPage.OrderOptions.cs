/*
 * Builds the order-options panel of the order entry page in code and binds each control by name to
 * a property or command of the page's binding context. The paths use nameof on
 * OrderEntryViewModel, so renaming a view-model member also updates the binding path. Each binding
 * still resolves at runtime against whatever BindingContext the controls inherit. The returned
 * vertical stack shows the controls top to bottom in the order they are listed.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class OrderEntryPage : ContentPage
{
    /// <summary>
    /// Yields null when no binding context is set or when it is not an OrderEntryViewModel, so
    /// callers must check for null.
    /// </summary>
    private OrderEntryViewModel? Vm => BindingContext as OrderEntryViewModel;

    /// <summary>
    /// Each call creates a fresh, independent set of controls. None of the bindings names a source,
    /// so they take the BindingContext inherited from the page once the result is placed in it.
    /// </summary>
    private View BuildOrderOptions()
    {
        var quickButton = new Button { Text = "Quick" };
        quickButton.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.QuickCommand));

        // The numeric keyboard only changes the on-screen keys. The text still reaches RiskPercent
        // as a string through the binding.
        var riskEntry = new Entry { Placeholder = "Risk %", Keyboard = Keyboard.Numeric };
        riskEntry.SetBinding(Entry.TextProperty, nameof(OrderEntryViewModel.RiskPercent));

        var sizeByRiskButton = new Button { Text = "Size by risk" };
        sizeByRiskButton.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.SizeByRiskCommand));

        // Items come from TimeInForceOptions, and the chosen item is written back to TimeInForce.
        // A value of TimeInForce shows as selected only when it is an element of that list.
        var timeInForcePicker = new Picker { Title = "Time in force" };
        timeInForcePicker.SetBinding(Picker.ItemsSourceProperty, nameof(OrderEntryViewModel.TimeInForceOptions));
        timeInForcePicker.SetBinding(Picker.SelectedItemProperty, nameof(OrderEntryViewModel.TimeInForce));

        var resetButton = new Button { Text = "Reset" };
        resetButton.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.ResetCommand));

        var bracketSwitch = new Switch();
        bracketSwitch.SetBinding(Switch.IsToggledProperty, nameof(OrderEntryViewModel.Bracket));

        var trailingPicker = new Picker { Title = "Trailing stop" };
        trailingPicker.SetBinding(Picker.ItemsSourceProperty, nameof(OrderEntryViewModel.TrailingOptions));
        trailingPicker.SetBinding(Picker.SelectedItemProperty, nameof(OrderEntryViewModel.TrailingStop));

        var marginLabel = new Label();
        marginLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.MarginStr));

        var maxRiskLabel = new Label();
        maxRiskLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.MaxRiskStr));

        var riskRewardLabel = new Label();
        riskRewardLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.RiskRewardStr));

        var commentEntry = new Entry { Placeholder = "Comment" };
        commentEntry.SetBinding(Entry.TextProperty, nameof(OrderEntryViewModel.Comment));

        // Text and visibility are bound separately, so the message shows only while HasError is
        // true, even if ErrorMessage holds text.
        var errorLabel = new Label { TextColor = Colors.Red };
        errorLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.ErrorMessage));
        errorLabel.SetBinding(IsVisibleProperty, nameof(OrderEntryViewModel.HasError));

        // This label is bound to the same MarginStr as marginLabel, so both always show the same
        // value.
        var summaryMarginLabel = new Label();
        summaryMarginLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.MarginStr));

        var fundsWarningLabel = new Label { TextColor = Colors.Orange };
        fundsWarningLabel.SetBinding(Label.TextProperty, nameof(OrderEntryViewModel.FundsWarning));
        fundsWarningLabel.SetBinding(IsVisibleProperty, nameof(OrderEntryViewModel.HasFundsWarning));

        // The label, colours and enabled state all come from the view model. Because a command is
        // set, its CanExecute also affects whether the button is enabled.
        var submitButton = new Button();
        submitButton.SetBinding(Button.TextProperty, nameof(OrderEntryViewModel.SubmitLabel));
        submitButton.SetBinding(Button.CommandProperty, nameof(OrderEntryViewModel.SubmitCommand));
        submitButton.SetBinding(IsEnabledProperty, nameof(OrderEntryViewModel.CanSubmit));
        submitButton.SetBinding(BackgroundColorProperty, nameof(OrderEntryViewModel.SubmitBg));
        submitButton.SetBinding(Button.TextColorProperty, nameof(OrderEntryViewModel.SubmitFg));

        // IsRunning and IsVisible both follow IsSwitchingAccount, so the spinner is hidden and
        // takes no space in the stack when no switch is in progress.
        var switchingIndicator = new ActivityIndicator();
        switchingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(OrderEntryViewModel.IsSwitchingAccount));
        switchingIndicator.SetBinding(IsVisibleProperty, nameof(OrderEntryViewModel.IsSwitchingAccount));

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                quickButton,
                new HorizontalStackLayout { Spacing = 8, Children = { riskEntry, sizeByRiskButton } },
                new HorizontalStackLayout { Spacing = 8, Children = { timeInForcePicker, resetButton } },
                new HorizontalStackLayout { Spacing = 8, Children = { new Label { Text = "Bracket", VerticalOptions = LayoutOptions.Center }, bracketSwitch } },
                trailingPicker,
                marginLabel,
                maxRiskLabel,
                riskRewardLabel,
                commentEntry,
                errorLabel,
                summaryMarginLabel,
                fundsWarningLabel,
                submitButton,
                switchingIndicator
            }
        };
    }
}
