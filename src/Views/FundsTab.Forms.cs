/*
 * Builds the withdraw and deposit parts of the funds tab in code, binding each control by property
 * name to the page's binding context, using FundsViewModel member names. Each step and notice is
 * shown or hidden through a bool binding set by BoundVisible, so the view model moves the user
 * between the form, confirm and done steps just by changing flags. Buttons and deposit-method
 * cards run view-model commands, while the IBAN and reference labels call page event handlers.
 * Paths are plain strings resolved at runtime, and nameof keeps them in step with renames.
 */
using System.Timers;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Models;

namespace DorlaZo.Mobile.Views
{
    public partial class FundsTab : ContentPage
    {
        /// <summary>
        /// Binds IsVisible to the given path and returns the same view, so a control can be wrapped
        /// inline inside a collection initializer; the bound property should be a bool for the
        /// binding to take effect.
        /// </summary>
        private static View BoundVisible(View view, string path)
        {
            view.SetBinding(VisualElement.IsVisibleProperty, path);
            return view;
        }

        private View BuildWithdrawFormFooter()
        {
            // BoundVisible returns View, so the cast back to Border is needed before Content can
            // be set; the whole bordered box hides while WdHasError is false.
            var error = BoundVisible(new Border { Padding = new Thickness(10) }, nameof(FundsViewModel.WdHasError));
            ((Border)error).Content = BoundLabel(nameof(FundsViewModel.WdErrorText));

            var cancel = new Button { Text = "Cancel" };
            cancel.SetBinding(Button.CommandProperty, nameof(FundsViewModel.WdCloseCommand));

            var review = new Button { Text = "Review" };
            review.SetBinding(Button.CommandProperty, nameof(FundsViewModel.WdReviewCommand));

            // Two equal star columns split the width evenly, so Cancel and Review each get half of
            // the width left after the 10-unit gap.
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10
            };
            footer.Add(cancel, 0, 0);
            footer.Add(review, 1, 0);

            // The error box sits above the buttons; while it is hidden the stack gives it no
            // space, so the buttons move up.
            return new VerticalStackLayout
            {
                Spacing = 10,
                Children = { error, footer }
            };
        }

        /// <summary>
        /// The confirm step is visible only while IsWdConfirm is true; it shows the chosen amount
        /// and method again before the send.
        /// </summary>
        private View BuildWithdrawConfirm()
        {
            var bankDetail = BoundVisible(new VerticalStackLayout
            {
                Children = { BoundLabel(nameof(FundsViewModel.WdBankDetailText)) }
            }, nameof(FundsViewModel.WdHasBankDetail));

            var reference = new Entry { Placeholder = "Reference" };
            // TwoWay sends the typed reference back to WdReference, which the done step later
            // shows as a read-only label.
            reference.SetBinding(Entry.TextProperty, nameof(FundsViewModel.WdReference), BindingMode.TwoWay);

            // The risk notice shows only while WdRisky is true, with text from WdRiskAfterText.
            var risk = BoundVisible(new Border
            {
                Padding = new Thickness(10),
                Content = BoundLabel(nameof(FundsViewModel.WdRiskAfterText))
            }, nameof(FundsViewModel.WdRisky));

            // Unlike the form footer, the error here is a bare label with no border, hidden while
            // WdHasError is false.
            var error = BoundVisible(BoundLabel(nameof(FundsViewModel.WdErrorText)), nameof(FundsViewModel.WdHasError));

            var back = new Button { Text = "Back" };
            back.SetBinding(Button.CommandProperty, nameof(FundsViewModel.WdBackToFormCommand));

            var send = new Button();
            // The send button's caption comes from the view model, so the button text can change
            // with view-model state.
            send.SetBinding(Button.TextProperty, nameof(FundsViewModel.WdSendLabel));
            send.SetBinding(Button.CommandProperty, nameof(FundsViewModel.WdConfirmSendCommand));

            var busy = new ActivityIndicator();
            // IsRunning and IsVisible share the WdBusy flag, so the spinner both stops and
            // disappears when the flag clears.
            busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(FundsViewModel.WdBusy));
            busy.SetBinding(VisualElement.IsVisibleProperty, nameof(FundsViewModel.WdBusy));

            return BoundVisible(new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    BoundLabel(nameof(FundsViewModel.WdAmountDisplay)),
                    BoundLabel(nameof(FundsViewModel.WdMethodName)),
                    BoundLabel(nameof(FundsViewModel.WdMethodTimeStr)),
                    BoundLabel(nameof(FundsViewModel.WdMethodFeeStr)),
                    BoundLabel(nameof(FundsViewModel.WdDestText)),
                    bankDetail,
                    reference,
                    risk,
                    error,
                    back,
                    send,
                    busy
                }
            }, nameof(FundsViewModel.IsWdConfirm));
        }

        /// <summary>
        /// The done step appears while IsWdDone is true; Done runs the same WdCloseCommand as
        /// Cancel on the form.
        /// </summary>
        private View BuildWithdrawDone()
        {
            var bankDetail = BoundVisible(new VerticalStackLayout
            {
                Children = { BoundLabel(nameof(FundsViewModel.WdBankDetailText)) }
            }, nameof(FundsViewModel.WdHasBankDetail));

            var close = new Button { Text = "Done" };
            close.SetBinding(Button.CommandProperty, nameof(FundsViewModel.WdCloseCommand));

            return BoundVisible(new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    BoundLabel(nameof(FundsViewModel.WdReference)),
                    BoundLabel(nameof(FundsViewModel.WdFiledAmountStr)),
                    BoundLabel(nameof(FundsViewModel.WdDestText)),
                    bankDetail,
                    BoundLabel(nameof(FundsViewModel.WdFiledDateStr)),
                    BoundLabel(nameof(FundsViewModel.WdTlStep1Desc)),
                    BoundLabel(nameof(FundsViewModel.WdTlStep3Desc)),
                    close
                }
            }, nameof(FundsViewModel.IsWdDone));
        }

        /// <summary>
        /// Static, so it uses no page state. It builds one selectable card in which the check mark
        /// and the 3-unit bar both follow selectedPath. For example, the "Bank" card shows them
        /// only while IsDepBank is true.
        /// </summary>
        private static View BuildDepositMethod(string title, string commandPath, string selectedPath)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);

            var highlight = BoundVisible(new BoxView { HeightRequest = 3 }, selectedPath);
            var check = BoundVisible(new Label { Text = "\u2713" }, selectedPath);

            var card = new Border
            {
                Padding = new Thickness(10),
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        new HorizontalStackLayout
                        {
                            Spacing = 6,
                            Children = { new Label { Text = title }, check }
                        },
                        highlight
                    }
                }
            };
            // The recognizer is on the outer Border, so a tap anywhere on the card, padding
            // included, runs the bound command.
            card.GestureRecognizers.Add(tap);
            return card;
        }

        private View BuildDepositForm()
        {
            var cap = BoundVisible(new Border
            {
                Padding = new Thickness(10),
                Content = BoundLabel(nameof(FundsViewModel.DepCapText))
            }, nameof(FundsViewModel.DepCapVisible));

            // Three equal columns hold the Card, Crypto and Bank cards in columns 0, 1 and 2 of a
            // single row.
            var methods = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };
            methods.Add(BuildDepositMethod("Card", nameof(FundsViewModel.SelectDepCardCommand), nameof(FundsViewModel.IsDepCard)), 0, 0);
            methods.Add(BuildDepositMethod("Crypto", nameof(FundsViewModel.SelectDepCryptoCommand), nameof(FundsViewModel.IsDepCrypto)), 1, 0);
            methods.Add(BuildDepositMethod("Bank", nameof(FundsViewModel.SelectDepBankCommand), nameof(FundsViewModel.IsDepBank)), 2, 0);

            var accounts = new Picker();
            accounts.SetBinding(Picker.ItemsSourceProperty, nameof(FundsViewModel.Accounts));

            // The account picker is shown only when HasMultipleAccounts is true.
            var accountChooser = BoundVisible(new VerticalStackLayout
            {
                Children = { accounts }
            }, nameof(FundsViewModel.HasMultipleAccounts));

            // Tapping the IBAN or the payment reference copies it to the clipboard.
            var iban = BoundVisible(BoundLabel(nameof(FundsViewModel.Iban)), nameof(FundsViewModel.IsDepBank));
            // The IBAN label is visible only for the bank method, and its tap is wired to a page
            // handler rather than a command.
            var ibanTap = new TapGestureRecognizer();
            ibanTap.Tapped += OnCopyIbanTapped;
            iban.GestureRecognizers.Add(ibanTap);
            var reference = BoundLabel(nameof(FundsViewModel.DepPaymentReference));
            var referenceTap = new TapGestureRecognizer();
            referenceTap.Tapped += OnCopyRefTapped;
            reference.GestureRecognizers.Add(referenceTap);

            // The form needs IsDepForm, and its wrapper needs IsDepositSection, so the form is
            // seen only while both are true.
            var form = BoundVisible(new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    cap,
                    methods,
                    BoundLabel(nameof(FundsViewModel.DepMethodTimeStr)),
                    accountChooser,
                    BoundLabel(nameof(FundsViewModel.DepAccountSummary)),
                    iban,
                    reference
                }
            }, nameof(FundsViewModel.IsDepForm));

            return BoundVisible(new VerticalStackLayout
            {
                Children = { form }
            }, nameof(FundsViewModel.IsDepositSection));
        }
    }
}
