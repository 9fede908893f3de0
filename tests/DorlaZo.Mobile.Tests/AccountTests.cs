/*
 * Drives the running app through its pages and ViewModels to check the account-side features end
 * to end: sign-in with and without two-factor, registration, settings that survive a restart,
 * withdrawals and deposit details, price alerts and the inbox, support tickets, news and the hub.
 * Tests navigate the Shell, take the ViewModel from the page's BindingContext, set properties and
 * run commands inside TheApp.Ui, then poll with TheApp.Until for results that arrive
 * asynchronously. All tests share the app through the "app" collection, so those that sign out or
 * change settings put the signed-in seeded account or the old values back in finally blocks.
 */
using System.Reflection;
using System.Security.Cryptography;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;

namespace DorlaZo.Mobile.Tests;

/// <summary>Sign-in, registration, settings, funds, alerts, tickets, news and the hub.</summary>
[Collection("app")]
public class AccountTests(TheApp app)
{
    /// <summary>Pushes a route over the markets tab and gives its page.</summary>
    static async Task<T> Open<T>(string route) where T : Page
    {
        // Going to the absolute markets route first gives every pushed route the same root,
        // whatever page the previous test left on top.
        await TheApp.Go("//dashboard/markets");
        await TheApp.Go(route);
        return Shown<T>();
    }

    /// <summary>The page on top: a route pushed while the licence notice is up lands on the modal stack above it.</summary>
    static T Shown<T>() where T : Page => Shell.Current.Navigation.ModalStack.LastOrDefault() as T ?? TheApp.Page<T>();

    /// <summary>
    /// Assert.IsType checks the exact type, so a BindingContext of a derived or different class
    /// fails the test here instead of in a later cast.
    /// </summary>
    static T Vm<T>(Page p) => Assert.IsType<T>(p.BindingContext);

    /// <summary>Taps a label as the user does: through its TapGestureRecognizer.</summary>
    static void Tap(View v)
    {
        // First throws if the view carries no TapGestureRecognizer, so only tappable views may be
        // passed in.
        var g = v.GestureRecognizers.OfType<TapGestureRecognizer>().First();
        // SendTapped is not public, so reflection calls it directly; the recognizer then runs its
        // Tapped handlers and command as for a real tap, with no need to fake a touch.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(g, [v, null]);
    }

    /// <summary>
    /// Lists the element and then, depth first, all its logical descendants, parents before
    /// children; the tests search this flat list for labels and pickers by type.
    /// </summary>
    static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

    /// <summary>
    /// Counts under the same lock that the hub test takes when it copies the list, so the count
    /// taken before the taps lines up with the entries it skips afterwards.
    /// </summary>
    static int DialogCount() { lock (PhonePlatform.Dialogs) return PhonePlatform.Dialogs.Count; }

    /// <summary>RFC 6238 code (SHA-1, 30 s, 6 digits), as an authenticator app shows it.</summary>
    static string Totp(string base32)
    {
        // Characters outside the alphabet (spaces, padding) give -1 and are dropped; each kept
        // character adds its 5 bits, most significant first.
        var bits = base32.ToUpperInvariant().Select(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c)).Where(v => v >= 0)
            .SelectMany(v => Enumerable.Range(0, 5).Select(i => (v >> (4 - i)) & 1)).ToArray();
        // Bits are packed eight at a time into bytes and any leftover under 8 is dropped; a
        // 16-character secret gives 80 bits, which is 10 key bytes.
        var key = Enumerable.Range(0, bits.Length / 8).Select(b => (byte)Enumerable.Range(0, 8).Aggregate(0, (a, i) => a << 1 | bits[b * 8 + i])).ToArray();
        // The counter is the number of whole 30-second steps since the Unix epoch, as an 8-byte
        // big-endian value, hence the reverse on little-endian hosts.
        var msg = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30); if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        // The low 4 bits of the last hash byte choose where the 4 bytes used for the code start,
        // so o ranges from 0 to 15 and o + 3 stays within the 20-byte SHA-1 hash.
        var h = HMACSHA1.HashData(key, msg); int o = h[^1] & 15;
        // Masking the top bit gives a non-negative 31-bit number; its last six decimal digits are
        // the code, with zero padding so 4321 becomes "004321".
        return ((((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Signing out first clears the token, so the page starts with no session and the first test's
    /// HasToken check means something.
    /// </summary>
    async Task<LoginViewModel> LoginScreen()
    {
        await app.Get<ApiService>().LogoutAsync();
        await TheApp.Go("//login");
        return Vm<LoginViewModel>(TheApp.Page<LoginPage>());
    }

    // ---------------------------------------------------------------- sign-in

    [Fact]
    public async Task Login_page_refuses_a_wrong_password_with_the_servers_reason_then_signs_in_with_email_without_offering_biometrics()
    {
        // Biometrics are checked before any sign-in, then a refused attempt by account number,
        // then a successful one by email.
        var vm = await LoginScreen();
        try
        {
            Assert.False(vm.IsBiometricAvailable);
            // A wrong password must leave the error text the server sent and give no token.
            await TheApp.Ui(() => { vm.UseEmail = false; vm.Login = TheApp.Login.ToString(); vm.Password = "wrong#pass"; return vm.SignInCommand.ExecuteAsync(null); });
            Assert.Equal("Invalid account number or password", vm.ErrorMessage);
            Assert.False(app.Get<ApiService>().HasToken);

            // EnableBiometric is requested even though IsBiometricAvailable is false; the last
            // check expects the service to stay disabled.
            await TheApp.Ui(() => { vm.UseEmail = true; vm.Email = "alice@example.com"; vm.Password = "Alice#2024"; vm.EnableBiometric = true; return vm.SignInCommand.ExecuteAsync(null); });
            // Navigation to the dashboard after sign-in is asynchronous, so the test polls the
            // Shell location instead of checking it at once.
            await TheApp.Until(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//dashboard"));
            Assert.Equal("", vm.ErrorMessage);
            Assert.Equal(TheApp.Login, app.Get<DashboardViewModel>().Account?.Login);
            Assert.False(await app.Get<BiometricService>().IsEnabledAsync());
        }
        finally { await TheApp.Ui(() => vm.UseEmail = false); await app.SignedIn(); }
    }

    [Fact]
    public async Task Two_factor_set_up_in_settings_then_sign_in_needs_the_code()
    {
        // A fresh account of its own, so the seeded ones keep signing in without a code.
        var api = app.Get<ApiService>();
        // The "N" format gives 32 hex digits without dashes, so each run registers an address that
        // no earlier run on the same backend has taken.
        var email = $"totp{Guid.NewGuid():N}@example.com";
        await api.RegisterAsync(email, "Totp#2024x", "Totp Tester");
        // The verification code is read back from the mail the backend recorded for this address,
        // which completes registration and returns a session.
        var session = await api.VerifyAsync(email, app.Backend.LastMailCode(email)!);
        var login = session.Account!.Login;
        try
        {
            var settings = Vm<SettingsViewModel>(await Open<SettingsPage>("settings"));
            // Starting setup moves the page to its verify step and exposes the Secret that the
            // local Totp helper turns into a code.
            await TheApp.Ui(() => settings.StartSetupCommand.ExecuteAsync(null));
            Assert.True(settings.ShowVerify);
            // A wrong code must keep the verify step open, so 2FA is not enabled by a failed
            // attempt.
            await TheApp.Ui(() => { settings.VerifyCode = "000000"; return settings.VerifyCommand.ExecuteAsync(null); });
            Assert.True(settings.ShowVerify);
            // The code is computed from the current time, so a check made right at a 30-second
            // boundary could still see an earlier step's code.
            await TheApp.Ui(() => { settings.VerifyCode = Totp(settings.Secret); return settings.VerifyCommand.ExecuteAsync(null); });
            Assert.False(settings.ShowVerify);
            Assert.Equal(Loc.T("settings.totpEnabledBadge"), settings.TotpStatus);

            var vm = await LoginScreen();
            // The first attempt sends no code at all, which the server must refuse with a distinct
            // message before a wrong code is tried.
            await TheApp.Ui(() => { vm.UseEmail = false; vm.Login = login.ToString(); vm.Password = "Totp#2024x"; return vm.SignInCommand.ExecuteAsync(null); });
            Assert.Equal("Two-factor code required", vm.ErrorMessage);
            // Password is set again before each attempt, so the result does not depend on whether
            // a refused attempt leaves the field filled.
            await TheApp.Ui(() => { vm.Password = "Totp#2024x"; vm.TotpCode = "123456"; return vm.SignInCommand.ExecuteAsync(null); });
            Assert.Equal("Invalid two-factor code", vm.ErrorMessage);
            await TheApp.Ui(() => { vm.Password = "Totp#2024x"; vm.TotpCode = Totp(settings.Secret); return vm.SignInCommand.ExecuteAsync(null); });
            // The dashboard must show the new account's login, not a seeded one, which proves the
            // code-bearing sign-in replaced the session.
            await TheApp.Until(() => app.Get<DashboardViewModel>().Account?.Login == login);
            Assert.Equal("", vm.ErrorMessage);
        }
        finally { await api.LogoutAsync(); await app.SignedIn(); }
    }

    // ---------------------------------------------------------------- registration

    [Fact]
    public async Task Register_form_loads_the_crm_form_refuses_missing_fields_and_consents_submits_and_opens_legal_links()
    {
        var page = await Open<RegisterPage>("register");
        var vm = Vm<RegisterViewModel>(page);
        // Consents, countries and account types come from the loaded form, so the test waits until
        // consents arrive before checking them.
        await TheApp.Until(() => vm.Consents.Count > 0);
        Assert.Contains(vm.Countries, c => c.Name == "France");
        Assert.Equal(["Standard", "Pro", "Islamic"], vm.AccountTypes);
        // Exactly two consents are required; the others are optional.
        Assert.Equal(2, vm.Consents.Count(c => c.Required));
        Assert.Equal("I accept the Terms & Conditions", vm.Consents[0].Text);

        // Phone and country are still empty, so the form's own check fails before consent is
        // considered.
        await TheApp.Ui(() => { vm.FirstName = "Eve"; vm.LastName = "Martin"; vm.Email = "eve@example.com"; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal(Loc.T("register.missingField"), vm.ErrorMessage);
        await TheApp.Ui(() => { vm.Phone = "+33 6 12 34 56 78"; vm.SelectedCountry = vm.Countries.First(c => c.Name == "France"); return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal(Loc.T("register.needConsent"), vm.ErrorMessage);
        // Only the required consents and the "sub-news" one are accepted; the malformed email is
        // then the only thing wrong.
        await TheApp.Ui(() => { foreach (var c in vm.Consents) c.Accepted = c.Required || c.Value == "sub-news"; vm.Email = "not-an-email"; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal("Enter a valid email address", vm.ErrorMessage);
        await TheApp.Ui(() => { vm.Email = "eve@example.com"; return vm.SubmitCommand.ExecuteAsync(null); });
        // The error text is passed as the failure message, so a refused submit shows why.
        Assert.True(vm.IsSubmitted, vm.ErrorMessage);

        // In the tree's parent-first order, the first label with a gesture recognizer is taken as
        // the terms link.
        var terms = Tree(page).OfType<Label>().First(l => l.GestureRecognizers.Count > 0);
        await TheApp.Ui(() => Tap(terms));
        Assert.Equal("https://www.broker.example/legal-documents/terms-and-conditions", PhonePlatform.LastOpenedUri?.ToString());
    }

    // ---------------------------------------------------------------- settings

    [Fact]
    public async Task Settings_changes_are_kept_across_a_restart()
    {
        await app.SignedIn();
        var vm = Vm<SettingsViewModel>(await Open<SettingsPage>("settings"));
        // The current values are kept so the finally block can restore them for the other tests.
        var (lots, light, lang, tz, num, news) = (vm.DefaultLotsText, vm.IsLightTheme, vm.LanguageIndex, vm.ChartTimezoneIndex, vm.NumberFormatIndex, vm.NotifyNews);
        try
        {
            await TheApp.Ui(() =>
            {
                // LanguageIndex 5 switches the UI language; the check after the restart expects it
                // to be "es".
                vm.DefaultLotsText = "0.37"; vm.MaxDeviationText = "1.5"; vm.IsLightTheme = !light; vm.LanguageIndex = 5;
                // 1 - tz flips between the first two time-zone choices: 0 becomes 1 and 1 becomes
                // 0.
                vm.ChartTimezoneIndex = 1 - tz; vm.NumberFormatIndex = 2; vm.NotifyNews = !news;
            });
            // Stopping the platform and starting the app again means the values read next must
            // come from storage, not from live objects.
            await PhonePlatform.Stop();
            await app.StartAsync();
            await app.SignedIn();
            var again = Vm<SettingsViewModel>(await Open<SettingsPage>("settings"));
            Assert.Equal(("0.37", !light, 5, 1 - tz, 2, !news), (again.DefaultLotsText, again.IsLightTheme, again.LanguageIndex, again.ChartTimezoneIndex, again.NumberFormatIndex, again.NotifyNews));
            Assert.Equal("es", Loc.Code);
            // After the restart the old ViewModel no longer drives the page, so the restore in
            // finally must go to the new one.
            vm = again;
        }
        finally
        {
            await TheApp.Ui(() => { vm.DefaultLotsText = lots; vm.IsLightTheme = light; vm.LanguageIndex = lang; vm.ChartTimezoneIndex = tz; vm.NumberFormatIndex = num; vm.NotifyNews = news; });
        }
    }

    // ---------------------------------------------------------------- funds

    [Fact]
    public async Task Funds_withdrawal_goes_through_review_and_confirm_into_the_history_and_deposit_details_are_copied()
    {
        await app.SignedIn();
        var page = await Open<FundsTab>("funds");
        var vm = Vm<FundsViewModel>(page);
        await TheApp.Ui(() => vm.RefreshAsync());
        // "—" is the placeholder shown until the balance arrives, so its change marks the end of
        // the refresh.
        await TheApp.Until(() => vm.BalanceStr != "—");
        // The history length is taken before the withdrawal so a single new row can be detected.
        var before = vm.Items.Count;

        await TheApp.Ui(() => vm.ShowWithdrawSectionCommand.ExecuteAsync(null));
        Assert.True(vm.IsWithdrawSection && vm.IsWdForm);
        await TheApp.Ui(() =>
        {
            // Sets the amount to 25% of the available funds and chooses the bank method before the
            // details are filled in.
            vm.SetWdPct25Command.Execute(null);
            vm.SelectWdBankCommand.Execute(null);
            // The destination is typed in lower case; the review step is expected to show it in
            // upper case with its grouping kept.
            vm.WdBankName = "Example Bank"; vm.WdBeneficiary = "Alice Moreau"; vm.WdDest = "fr76 3000 6000 0112 3456 7890 189"; vm.WdSwift = "EXMPFRPP";
            vm.WdReviewCommand.Execute(null);
        });
        // The review must reach the confirm step and issue a "WD-" reference; on failure the
        // form's error text is shown.
        Assert.True(vm.IsWdConfirm, vm.WdErrorText);
        Assert.StartsWith("WD-", vm.WdReference);
        Assert.Equal("FR76 3000 6000 0112 3456 7890 189", vm.WdDestText);
        await TheApp.Ui(() => vm.WdConfirmSendCommand.ExecuteAsync(null));
        Assert.True(vm.IsWdDone, vm.WdErrorText);
        // The new request is expected as the first history row, marked pending and carrying the
        // same reference.
        await TheApp.Until(() => vm.Items.Count == before + 1);
        Assert.Contains(vm.WdReference, vm.Items[0]);
        Assert.Contains("pending", vm.Items[0]);
        await TheApp.Ui(() => vm.WdCloseCommand.Execute(null));
        Assert.True(vm.IsOverviewSection);

        await TheApp.Ui(() => vm.ShowDepositSectionCommand.ExecuteAsync(null));
        Assert.True(vm.IsDepositSection);
        Assert.Equal("GB00EXMP00000000000000", vm.Iban);
        Assert.StartsWith("DP-", vm.DepPaymentReference);
        // Single fails if no picker or more than one picker is bound to the account list.
        var chooser = Tree(page).OfType<Picker>().Single(p => p.ItemsSource == vm.Accounts);
        Assert.Equal(new[] { "#100001 · USD", "#100002 · USD" }, chooser.Items);
        var labels = Tree(page).OfType<View>().Where(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()).ToList();
        // Tapping the label that shows the IBAN must copy exactly that text to the clipboard; the
        // payment reference is checked the same way.
        await TheApp.Ui(() => Tap(labels.First(l => l is Label { Text: var t } && t == vm.Iban)));
        Assert.Equal(vm.Iban, PhonePlatform.ClipboardText);
        await TheApp.Ui(() => Tap(labels.First(l => l is Label { Text: var t } && t == vm.DepPaymentReference)));
        Assert.Equal(vm.DepPaymentReference, PhonePlatform.ClipboardText);
        await TheApp.Ui(() => vm.DepCloseCommand.Execute(null));
    }

    // ---------------------------------------------------------------- alerts and inbox

    [Fact]
    public async Task Price_alert_is_created_listed_fires_into_the_inbox_which_is_read_and_is_deleted()
    {
        await app.SignedIn();
        var vm = Vm<AlertsViewModel>(await Open<AlertsTab>("alerts"));
        var inbox = app.Get<NotificationInbox>();
        // Switches to the alert list before adding, so the new row can be found in Items.
        await TheApp.Ui(() => vm.ShowAlertsCommand.Execute(null));
        // "Below" a level far over the market: the next quote crosses it.
        await TheApp.Ui(() => { vm.NewSymbol = " us30 "; vm.DirectionIndex = 1; vm.NewPrice = "99999"; vm.NewNote = "Dow check"; return vm.AddCommand.ExecuteAsync(null); });
        // An empty error means the server accepted the alert.
        Assert.Equal("", vm.ErrorMessage);
        await TheApp.Until(() => vm.Items.Any(r => r.Note == "Dow check"));
        var row = vm.Items.First(r => r.Note == "Dow check");
        // The symbol typed as " us30 " is listed trimmed and in upper case, and DirectionIndex 1
        // is shown as "below".
        Assert.Equal(("US30", $"{Loc.T("alerts.below")} 99999"), (row.Symbol, row.Line));

        // Waits for the inbox entry the fired alert produces; it must be unread until the
        // notifications view is opened.
        await TheApp.Until(() => inbox.Items.Any(i => i.Kind == "price_alert" && i.Message.Contains("US30") && i.Message.Contains("Dow check") && !i.IsRead));
        await TheApp.Ui(() => vm.ShowNotificationsCommand.Execute(null));
        // Opening the notifications view marks every inbox item as read.
        Assert.Equal(0, inbox.UnreadCount);
        // Reloads from the server so the row reports the triggered state.
        await TheApp.Ui(() => vm.LoadCommand.ExecuteAsync(null));
        row = vm.Items.First(r => r.Note == "Dow check");
        Assert.True(row.Triggered);

        await TheApp.Ui(() => vm.DeleteCommand.ExecuteAsync(row));
        Assert.DoesNotContain(vm.Items, r => r.Note == "Dow check");
        // The deletion is checked against the server as well as the list, so a row only hidden
        // locally would fail.
        Assert.DoesNotContain(await app.Get<ApiService>().GetAlertsAsync(), a => a.Note == "Dow check");
    }

    // ---------------------------------------------------------------- tickets

    [Fact]
    public async Task Ticket_is_opened_from_the_chips_listed_with_stats_shown_in_detail_and_replied_to()
    {
        await app.SignedIn();
        var vm = Vm<TicketsViewModel>(await Open<TicketsTab>("tickets"));
        // Waits for both the seeded ticket and the response statistic, which load separately.
        await TheApp.Until(() => vm.Tickets.Any(t => t.Subject == "Deposit not showing") && vm.AvgResponseStr != "—");
        Assert.Equal("47m", vm.AvgResponseStr);

        // A random 6-hex-digit suffix keeps the subject unique among tickets from earlier runs.
        var subject = "Card declined " + Guid.NewGuid().ToString("N")[..6];
        await TheApp.Ui(() =>
        {
            // The chips take display names, and the ticket is expected to carry them in lower
            // case.
            vm.SelectCategoryCommand.Execute("Funding"); vm.SelectPriorityCommand.Execute("High");
            vm.NewSubject = subject; vm.NewBody = "My card deposit was declined twice.";
            return vm.SubmitCommand.ExecuteAsync(null);
        });
        Assert.Equal("", vm.ErrorMessage);
        var t = vm.Tickets[0];
        Assert.Equal((subject, "funding", "high", "open"), (t.Subject, t.Category, t.Priority, t.Status));
        // After a successful submit the form resets: no category and "medium" priority.
        Assert.Equal(("", "medium"), (vm.NewCategory, vm.NewPriority));
        // The open count must catch up with the list, which now includes the new ticket.
        await TheApp.Until(() => vm.OpenCountStr == vm.Tickets.Count.ToString());

        await TheApp.Ui(() => vm.OpenTicketCommand.ExecuteAsync(t));
        var detail = Vm<TicketDetailViewModel>(Shown<TicketDetailPage>());
        // The detail page loads asynchronously; it must show this ticket with only its first
        // message.
        await TheApp.Until(() => detail.Ticket?.Id == t.Id && detail.Messages.Count == 1);
        await TheApp.Ui(() => { detail.ReplyText = "Here is the card's last four: 4242."; return detail.ReplyCommand.ExecuteAsync(null); });
        await TheApp.Until(() => detail.Messages.Count == 2);
        // The reply is appended as the second message and marked as coming from the customer, not
        // an agent.
        Assert.Equal(("Here is the card's last four: 4242.", false), (detail.Messages[1].Body, detail.Messages[1].FromAgent));
        Assert.Equal("", detail.ReplyText);
    }

    // ---------------------------------------------------------------- news

    [Fact]
    public async Task News_lists_by_category_and_opens_an_item()
    {
        await app.SignedIn();
        var vm = Vm<NewsViewModel>(await Open<NewsTab>("news"));
        await TheApp.Until(() => vm.Items.Count >= 2);
        // The empty key is the "all" category, listed first.
        Assert.Equal(["", "Commodities", "Forex"], vm.Categories.Select(c => c.Key));
        await TheApp.Ui(() => vm.SelectCategoryCommand.Execute("Commodities"));
        // Single fails unless the Commodities filter leaves exactly one item.
        var row = Assert.Single(vm.Items);
        Assert.Equal("Gold holds near record", row.Title);
        Assert.Equal("Commodities", vm.Categories.Single(c => c.IsActive).Key);
        await TheApp.Ui(() => vm.OpenCommand.ExecuteAsync(row));
        // Opening an item hands its link to the platform instead of showing it inside the app.
        Assert.Equal("https://example.com/news/2", PhonePlatform.LastOpenedUri?.ToString());
        await TheApp.Ui(() => vm.SelectCategoryCommand.Execute(""));
        // Choosing the empty key again brings back both items.
        Assert.Equal(2, vm.Items.Count);
    }

    // ---------------------------------------------------------------- hub

    [Fact]
    public async Task Hub_loads_its_previews_and_the_licence_refuses_copy_and_social_without_navigating()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/explore/hub");
        var vm = Vm<HubViewModel>(TheApp.Page<HubTab>());
        // Waits for the news preview and for the refresh to finish, so the headline is final.
        await TheApp.Until(() => vm.HasNewsPreview && !vm.IsRefreshing);
        Assert.Equal("Dollar slips ahead of payrolls", vm.NewsHeadline);
        Assert.True(vm.HasExplorePreview);
        // With the licence off, both the copy and the social feature are reported as disabled.
        Assert.False(vm.CopyEnabled || vm.SocialEnabled);

        var where = Shell.Current.CurrentState.Location.OriginalString;
        // The dialog count before the taps lets the test pick out only the dialogs these two
        // commands show.
        var n = DialogCount();
        await TheApp.Ui(() => vm.OpenCopyCommand.ExecuteAsync(null));
        await TheApp.Ui(() => vm.OpenSocialCommand.ExecuteAsync(null));
        // The location must not change: a refused feature shows a dialog and stays on the hub.
        Assert.Equal(where, Shell.Current.CurrentState.Location.OriginalString);
        DialogRecord[] shown;
        // The new dialogs are copied under the lock, so the check works on a fixed array.
        lock (PhonePlatform.Dialogs) shown = PhonePlatform.Dialogs.Skip(n).ToArray();
        Assert.Equal([(Loc.T("nav.copy"), Loc.T("hubLic.featureOff")), (Loc.T("nav.social"), Loc.T("hubLic.featureOff"))], shown.Select(d => (d.Title, d.Message)));
    }

    // ---------------------------------------------------------------- rules

    [Fact]
    public async Task Withdraw_limit_takes_off_pending_withdrawals_and_the_review_refuses_bad_amounts_and_details()
    {
        await app.SignedIn();
        var api = app.Get<ApiService>();
        // A pending withdrawal of 100 is made through the API first, so the available amount must
        // already take it off.
        await api.RequestFundsAsync(new FundsRequestDto { Kind = "withdraw", Method = "bank", Amount = 100, Destination = "GB00EXMP00000000000000", Login = TheApp.Login });
        var vm = Vm<FundsViewModel>(await Open<FundsTab>("funds"));
        await TheApp.Ui(() => vm.RefreshAsync());
        await TheApp.Ui(() => vm.ShowWithdrawSectionCommand.ExecuteAsync(null));
        await TheApp.Ui(() => vm.SetWdPctMaxCommand.Execute(null));
        // The amount is parsed with the invariant culture to match the dot-decimal text the form
        // writes.
        var max = double.Parse(vm.WdAmount, System.Globalization.CultureInfo.InvariantCulture);
        var server = await api.GetFundsAsync();
        Assert.InRange(max, server.Available - 1, server.Available + 1); // quotes move a little between the two reads
        Assert.True(server.Pending >= 100);

        // Each call fills the form, runs the review, keeps its error text and goes back to the
        // form, so the next call starts from the same step.
        string Review(string amount, string method, string bank, string dest)
        {
            vm.WdAmount = amount; vm.WdMethod = method; vm.WdBankName = bank; vm.WdBeneficiary = "Alice Moreau"; vm.WdDest = dest;
            vm.WdReviewCommand.Execute(null);
            var err = vm.WdErrorText;
            vm.WdBackToFormCommand.Execute(null);
            return err;
        }
        // One cent over the maximum, formatted with two decimals; a maximum of 250.4 gives
        // "250.41".
        var over = (max + 0.01).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // All six reviews run in one UI call, in the same order as the expected messages.
        var r = await TheApp.Ui(() => new[]
        {
            Review("0", "bank", "Bank", "GB00EXMP00000000000000"), Review(over, "bank", "Bank", "GB00EXMP00000000000000"),
            Review("10", "bank", " ", "GB00EXMP00000000000000"), Review("10", "bank", "Bank", "GB00 12"),
            Review("10", "crypto", "", "0xabc"), Review("10", "crypto", "", "TXyz1234567890abcdefghijK"),
        });
        // Expected, in order: a zero amount, an over-limit amount, a blank bank name and a short
        // IBAN are refused, the first crypto address is refused, and the last one is accepted with
        // no error.
        Assert.Equal(new[] { Loc.T("funds.needAmount"), Loc.T("funds.overLimit", ("max", vm.AvailableStr)), Loc.T("funds.needBank"), Loc.T("funds.badDest"), Loc.T("funds.badDest"), "" }, r);
        await TheApp.Ui(() => vm.WdCloseCommand.Execute(null));
    }

    [Fact]
    public async Task Alert_form_needs_a_symbol_and_a_positive_price_and_an_unknown_symbol_adds_nothing()
    {
        await app.SignedIn();
        var vm = Vm<AlertsViewModel>(await Open<AlertsTab>("alerts"));
        // Sets the symbol and price, runs the add command and returns the error text it leaves.
        async Task<string> Add(string symbol, string price)
        {
            await TheApp.Ui(() => { vm.NewSymbol = symbol; vm.NewPrice = price; return vm.AddCommand.ExecuteAsync(null); });
            return vm.ErrorMessage;
        }
        var count = vm.Items.Count;
        // A symbol of only spaces counts as missing.
        Assert.Equal(Loc.T("alerts.needSymbol"), await Add("  ", "1.1"));
        // Text that is not a number, a negative price and zero are all refused with the same
        // message.
        foreach (var bad in new[] { "abc", "-1", "0" }) Assert.Equal(Loc.T("alerts.needPrice"), await Add("EURUSD", bad));
        // An unknown symbol passes the form's own checks and must be refused with some message.
        Assert.NotEqual("", await Add("NOSUCH", "1.1"));
        await TheApp.Ui(() => vm.LoadCommand.ExecuteAsync(null));
        // Reloading from the server must show the same count, so none of the refused attempts
        // created an alert.
        Assert.Equal(count, vm.Items.Count);
    }

    [Fact]
    public async Task Ticket_form_needs_category_subject_and_body_and_shows_the_servers_refusal_keeping_the_form()
    {
        await app.SignedIn();
        var vm = Vm<TicketsViewModel>(await Open<TicketsTab>("tickets"));
        // The form's message joins the three required field names with " / ".
        var required = $"{Loc.T("tickets.category")} / {Loc.T("tickets.subject")} / {Loc.T("tickets.description")}";
        await TheApp.Ui(() => { vm.NewCategory = ""; vm.NewSubject = "Login issue"; vm.NewBody = "I cannot sign in."; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal(required, vm.ErrorMessage);
        // A body of one space counts as empty, so the category alone does not satisfy the form.
        await TheApp.Ui(() => { vm.SelectCategoryCommand.Execute("Technical"); vm.NewBody = " "; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal(required, vm.ErrorMessage);
        // A two-letter subject passes the form's check but is refused with a different message.
        await TheApp.Ui(() => { vm.NewSubject = "Hi"; vm.NewBody = "I cannot sign in."; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal("Enter a subject", vm.ErrorMessage);
        // After the refusal the form keeps the subject and the lower-case category, and the
        // technical chip stays selected.
        Assert.Equal(("Hi", "technical", true), (vm.NewSubject, vm.NewCategory, vm.IsCatTechnical));
        // Clears the form so later tests on this page start empty.
        await TheApp.Ui(() => { vm.NewSubject = ""; vm.NewCategory = ""; vm.NewBody = ""; vm.ErrorMessage = ""; });
    }
}
