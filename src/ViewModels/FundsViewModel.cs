/*
 * Drives the funds screen, which has three sections switched by the Section string: an overview, a
 * withdrawal flow and deposit details. RefreshAsync fetches the summary, and Apply stores it and
 * computes the withdrawal limit and its basis through FundsMath. Every amount check and percentage
 * button works against that limit. A withdrawal goes from form to review to done: WdReview
 * validates the form and creates a reference, WdConfirmSend files the request and then refreshes
 * the overview. The prefill fetched when the withdraw or deposit section opens is kept in one
 * field, so both sections share it. Many boolean and text properties are derived, and the
 * On…Changed hooks raise them by hand through Raise.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Funds tab: the overview with the transfer history, the withdrawal flow (form → review →
/// done) and the deposit details (method, verification cap, account, IBAN and reference).
/// Limits, destinations and references come from <see cref="FundsMath"/>.
/// </summary>
public partial class FundsViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly DashboardViewModel _dash;
    /// <summary>
    /// Last summary from the server; before the first refresh it is an empty object, which the
    /// texts read from.
    /// </summary>
    private FundsSummaryDto _summary = new();
    private FundsPrefillDto? _prefill;
    /// <summary>
    /// Withdrawal limit and its basis, both set together in Apply from FundsMath.WithdrawLimit. The
    /// basis "freeMargin" switches the basis caption; any other value reads as balance.
    /// </summary>
    private double _available;
    private string _driver = "balance";

    public ObservableCollection<string> Items { get; } = new();
    /// <summary>
    /// Fixed network choices for crypto withdrawals; TRC20 is the default.
    /// </summary>
    public IList<string> WdNetworks { get; } = new[] { "TRC20", "ERC20", "BTC" };
    public IList<Account> Accounts => _dash.LinkedAccounts;
    public bool HasMultipleAccounts => _dash.LinkedAccounts.Count > 1;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _section = "overview"; // overview | withdraw | deposit
    [ObservableProperty] private string _wdStep = "form";      // form | confirm | done
    [ObservableProperty] private string _wdMethod = "bank";    // bank | crypto
    [ObservableProperty] private string _depMethod = "bank";   // card | crypto | bank

    [ObservableProperty] private string _balanceStr = "—";
    [ObservableProperty] private string _freeMarginStr = "—";
    [ObservableProperty] private string _availableStr = "—";
    [ObservableProperty] private string _pendingStr = "—";

    [ObservableProperty] private string _wdAmount = "";
    [ObservableProperty] private string _wdNetwork = "TRC20";
    [ObservableProperty] private string _wdBankName = "";
    [ObservableProperty] private string _wdBeneficiary = "";
    [ObservableProperty] private string _wdDest = "";
    [ObservableProperty] private string _wdSwift = "";
    [ObservableProperty] private bool _wdPrefilled;
    [ObservableProperty] private string _wdReference = "";
    [ObservableProperty] private string _wdErrorText = "";
    [ObservableProperty] private bool _wdBusy;
    [ObservableProperty] private string _wdFiledAmountStr = "";
    [ObservableProperty] private string _wdFiledDateStr = "";
    [ObservableProperty] private string _wdTlStep1Desc = "";
    [ObservableProperty] private string _wdTlStep3Desc = "";

    [ObservableProperty] private string _iban = "";
    [ObservableProperty] private string _depPaymentReference = "";

    public FundsViewModel(ApiService api, DashboardViewModel dash)
    {
        _api = api;
        _dash = dash;
    }

    // ── Sections and steps ──────────────────────────────────────────────────
    public bool IsOverviewSection => Section == "overview";
    public bool IsWithdrawSection => Section == "withdraw";
    public bool IsDepositSection => Section == "deposit";
    /// <summary>
    /// The deposit section has one page, so its form shows whenever the section does.
    /// </summary>
    public bool IsDepForm => IsDepositSection;
    public bool IsWdForm => WdStep == "form";
    public bool IsWdConfirm => WdStep == "confirm";
    public bool IsWdDone => WdStep == "done";
    public bool IsWdBank => WdMethod == "bank";
    public bool IsWdCrypto => WdMethod == "crypto";
    public bool WdShowNetwork => IsWdCrypto;
    public bool WdHasBankDetail => IsWdBank;
    public bool IsDepCard => DepMethod == "card";
    public bool IsDepCrypto => DepMethod == "crypto";
    public bool IsDepBank => DepMethod == "bank";
    public bool IsEmpty => !IsLoading && Items.Count == 0;

    /// <summary>
    /// Each hook raises the derived properties that read the changed value, so the view stays in
    /// step.
    /// </summary>
    partial void OnSectionChanged(string value) => Raise(nameof(IsOverviewSection), nameof(IsWithdrawSection), nameof(IsDepositSection), nameof(IsDepForm));
    partial void OnWdStepChanged(string value) => Raise(nameof(IsWdForm), nameof(IsWdConfirm), nameof(IsWdDone));
    partial void OnWdMethodChanged(string value) => Raise(nameof(IsWdBank), nameof(IsWdCrypto), nameof(WdShowNetwork), nameof(WdHasBankDetail),
        nameof(WdMethodTimeStr), nameof(WdMethodName), nameof(WdDestLabel), nameof(WdDestPlaceholder));
    partial void OnDepMethodChanged(string value) => Raise(nameof(IsDepCard), nameof(IsDepCrypto), nameof(IsDepBank), nameof(DepMethodTimeStr));
    partial void OnIsLoadingChanged(bool value) => Raise(nameof(IsEmpty));
    partial void OnWdErrorTextChanged(string value) => Raise(nameof(WdHasError));
    partial void OnWdBusyChanged(bool value) => Raise(nameof(WdSendLabel));
    partial void OnWdAmountChanged(string value) => Raise(nameof(WdRisky), nameof(WdVeryTight), nameof(WdRiskAfterText), nameof(WdAmountDisplay));
    /// <summary>
    /// The toolkit setter fires this only when the value changes, so the prefill is copied into the
    /// form once, on the first false-to-true change.
    /// </summary>
    partial void OnWdPrefilledChanged(bool value) { if (value) ApplyPrefill(); }

    /// <summary>
    /// Raises a change event for each name given.
    /// </summary>
    private void Raise(params string[] names) { foreach (var n in names) OnPropertyChanged(n); }

    // ── Texts ───────────────────────────────────────────────────────────────
    private string Currency => _summary.Currency;
    private string Money(double v) => $"{TradingPrefs.FormatAmount(v)} {Currency}";

    public string WdAvailBasisText => Loc.T(_driver == "freeMargin" ? "funds.basisFreeMargin" : "funds.basisBalance");
    public bool WdShowPendingNote => _summary.Pending > 0;
    public string WdPendingNoteText => Loc.T("funds.pendingNote", ("amount", Money(_summary.Pending)));
    public string WdMethodTimeStr => Loc.T(IsWdBank ? "funds.timeBank" : "funds.timeCrypto");
    public string WdMethodName => Loc.T(IsWdBank ? "funds.methodBank" : "funds.methodCrypto");
    public string WdMethodFeeStr => Loc.T("funds.noFee");
    public string WdDestLabel => Loc.T(IsWdBank ? "funds.iban" : "funds.wallet");
    public string WdDestPlaceholder => IsWdBank ? "DE89 3704 0044 0532 0130 00" : Loc.T("funds.wallet");
    public string WdDestText => FundsMath.DestDisplay(WdMethod, WdDest, IsWdCrypto ? WdNetwork : null);
    /// <summary>
    /// Joins only the filled bank fields, so empty ones leave no stray separators.
    /// </summary>
    public string WdBankDetailText => string.Join(" · ", new[] { WdBankName, WdBeneficiary, WdSwift }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public string WdAmountDisplay => Money(ParseAmount());
    public string WdSendLabel => Loc.T(WdBusy ? "funds.sending" : "funds.send");
    public bool WdHasError => !string.IsNullOrEmpty(WdErrorText);

    /// <summary>Margin level left after the withdrawal; risky under 200 %, very tight under 120 %.</summary>
    private double MarginLevelAfter
    {
        get
        {
            // With no open margin the level is taken as infinite, so the two risk flags stay
            // false.
            var margin = _dash.Account?.Margin ?? 0;
            // Free margin plus margin, less the amount, over margin. Example: free margin 800,
            // margin 200, amount 500 gives (800 + 200 − 500) / 200 × 100 = 250 %, which is neither
            // risky nor tight. An amount of 800 gives 100 %, which is both.
            return margin > 0 ? (_summary.FreeMargin + margin - ParseAmount()) / margin * 100 : double.PositiveInfinity;
        }
    }
    public bool WdRisky => ParseAmount() > 0 && MarginLevelAfter < 200;
    public bool WdVeryTight => ParseAmount() > 0 && MarginLevelAfter < 120;
    public string WdRiskDescText => Loc.T("funds.riskDesc");
    /// <summary>
    /// An infinite level shows as a dash instead of a number.
    /// </summary>
    public string WdRiskAfterText => Loc.T("funds.riskAfter", ("level", double.IsFinite(MarginLevelAfter) ? MarginLevelAfter.ToString("0", CultureInfo.InvariantCulture) + "%" : "—"));

    public string DepMethodTimeStr => Loc.T(IsDepCard ? "funds.timeCard" : IsDepCrypto ? "funds.timeCrypto" : "funds.timeBank");
    public string DepAccountSummary => _dash.AccountLabel;
    public bool DepCapVisible => _summary.DepositCap > 0;
    public string DepCapText
    {
        get
        {
            // Room left under the verification cap, never below zero. Example: cap 5000 and
            // balance 3200 leave 1800 to deposit; a balance of 5000 or more shows the cap-reached
            // notice.
            var allowed = Math.Max(0, _summary.DepositCap - _summary.Balance);
            return allowed > 0
                ? Loc.T("funds.kycCapNotice", ("limit", Money(_summary.DepositCap)), ("allowed", Money(allowed)))
                : Loc.T("funds.kycCapReached", ("limit", Money(_summary.DepositCap)));
        }
    }

    private double ParseAmount()
        => double.TryParse(WdAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;

    // ── Overview ────────────────────────────────────────────────────────────
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            var s = await _api.GetFundsAsync();
            // Applied on the main thread because it rewrites bound properties and the Items
            // collection.
            MainThread.BeginInvokeOnMainThread(() => Apply(s));
        }
        finally { IsLoading = false; }
    }

    private void Apply(FundsSummaryDto s)
    {
        _summary = s;
        (_available, _driver) = FundsMath.WithdrawLimit(s.Balance, s.FreeMargin, s.Pending);
        BalanceStr = Money(s.Balance);
        FreeMarginStr = Money(s.FreeMargin);
        AvailableStr = Money(_available);
        PendingStr = Money(s.Pending);
        Items.Clear();
        foreach (var t in s.Transactions)
            Items.Add($"{t.CreatedAt.ToLocalTime():dd/MM/yyyy} · {t.Kind} · {t.Method} · {Money(t.Amount)} · {t.Status} · {t.Reference}");
        // These read _summary or the dashboard, not any observable property, so they are raised
        // here after the summary is replaced.
        Raise(nameof(IsEmpty), nameof(WdAvailBasisText), nameof(WdShowPendingNote), nameof(WdPendingNoteText),
            nameof(DepCapVisible), nameof(DepCapText), nameof(HasMultipleAccounts), nameof(DepAccountSummary));
    }

    // ── Withdraw ────────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task ShowWithdrawSection()
    {
        // Each visit starts at an empty-error form, even after a finished withdrawal.
        WdStep = "form";
        WdErrorText = "";
        Section = "withdraw";
        _prefill = await _api.GetFundsPrefillAsync();
        // Setting the flag is what triggers ApplyPrefill, through OnWdPrefilledChanged.
        if (_prefill != null) WdPrefilled = true;
    }

    private void ApplyPrefill()
    {
        if (_prefill == null) return;
        // Only the two known methods are copied; other values leave the current method.
        if (_prefill.Method is "bank" or "crypto") WdMethod = _prefill.Method;
        if (!string.IsNullOrEmpty(_prefill.Network)) WdNetwork = _prefill.Network;
        // A prefill destination wins over a prefill IBAN. If both are null, the typed value stays,
        // and the fields below follow the same rule.
        WdDest = _prefill.Destination ?? _prefill.Iban ?? WdDest;
        WdBankName = _prefill.BankName ?? WdBankName;
        WdBeneficiary = _prefill.Beneficiary ?? WdBeneficiary;
        WdSwift = _prefill.Swift ?? WdSwift;
    }

    [RelayCommand] private void SelectWdBank() => WdMethod = "bank";
    [RelayCommand] private void SelectWdCrypto() => WdMethod = "crypto";
    [RelayCommand] private void SetWdPct25() => SetPct(0.25);
    [RelayCommand] private void SetWdPct50() => SetPct(0.50);
    [RelayCommand] private void SetWdPct75() => SetPct(0.75);
    [RelayCommand] private void SetWdPctMax() => SetPct(1);

    private void SetPct(double share)
        => WdAmount = (Math.Floor(_available * share * 100) / 100).ToString("0.00", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void WdReview()
    {
        // Checks run in order and stop at the first failure: a positive amount, the amount within
        // the limit, bank name and beneficiary for bank, then a valid destination.
        WdErrorText = "";
        var amount = ParseAmount();
        if (amount <= 0) { WdErrorText = Loc.T("funds.needAmount"); return; }
        if (amount > _available) { WdErrorText = Loc.T("funds.overLimit", ("max", AvailableStr)); return; }
        if (IsWdBank && (string.IsNullOrWhiteSpace(WdBankName) || string.IsNullOrWhiteSpace(WdBeneficiary)))
        { WdErrorText = Loc.T("funds.needBank"); return; }
        if (!FundsMath.DestValid(WdMethod, WdDest)) { WdErrorText = Loc.T("funds.badDest"); return; }
        // The reference is made at review and sent with the request. A reference returned by the
        // server replaces it.
        WdReference = FundsMath.NewWithdrawRef();
        // Raised before the step changes, so the review page opens with current texts.
        Raise(nameof(WdAmountDisplay), nameof(WdDestText), nameof(WdBankDetailText));
        WdStep = "confirm";
    }

    [RelayCommand]
    private void WdBackToForm() { WdErrorText = ""; WdStep = "form"; }

    [RelayCommand]
    private async Task WdConfirmSend()
    {
        // Stops a second tap from filing twice while a request is in flight.
        if (WdBusy) return;
        WdBusy = true;
        WdErrorText = "";
        try
        {
            var amount = ParseAmount();
            var tx = await _api.RequestFundsAsync(new FundsRequestDto
            {
                Kind = "withdraw",
                Method = WdMethod,
                Amount = amount,
                Login = _dash.Account?.Login ?? _api.CurrentLogin,
                Network = IsWdCrypto ? WdNetwork : null,
                Destination = FundsMath.NormalizeDest(WdMethod, WdDest),
                BankName = IsWdBank ? WdBankName : null,
                Beneficiary = IsWdBank ? WdBeneficiary : null,
                Swift = IsWdBank ? WdSwift : null,
                Reference = WdReference,
            });
            // A blank reference in the reply keeps the one shown at review.
            if (!string.IsNullOrEmpty(tx.Reference)) WdReference = tx.Reference;
            // A reply with no creation time falls back to the local clock.
            var filed = tx.CreatedAt == default ? DateTime.Now : tx.CreatedAt.ToLocalTime();
            // The filed amount falls back to the typed one when the reply carries none.
            WdFiledAmountStr = Money(tx.Amount > 0 ? tx.Amount : amount);
            WdFiledDateStr = filed.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            WdTlStep1Desc = Loc.T("funds.tlStep1", ("date", WdFiledDateStr));
            WdTlStep3Desc = Loc.T("funds.tlStep3", ("time", WdMethodTimeStr));
            WdStep = "done";
            // Not awaited; the done page shows at once while the overview reloads.
            _ = RefreshAsync();
        }
        catch (Exception ex) { WdErrorText = ex.Message; }
        finally { WdBusy = false; }
    }

    [RelayCommand]
    private void WdClose()
    {
        // Closing clears the amount, so the next withdrawal starts empty.
        Section = "overview";
        WdStep = "form";
        WdAmount = "";
        WdErrorText = "";
    }

    // ── Deposit ─────────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task ShowDepositSection()
    {
        // A new deposit reference is made on every visit to the section.
        DepPaymentReference = FundsMath.NewDepositRef();
        Section = "deposit";
        // Reuses a prefill already fetched for the withdraw section; it fetches only when none is
        // held.
        _prefill ??= await _api.GetFundsPrefillAsync();
        Iban = _prefill?.DepositBank?.Iban ?? "";
    }

    [RelayCommand] private void SelectDepCard() => DepMethod = "card";
    [RelayCommand] private void SelectDepCrypto() => DepMethod = "crypto";
    [RelayCommand] private void SelectDepBank() => DepMethod = "bank";
    [RelayCommand] private void DepClose() => Section = "overview";
}
