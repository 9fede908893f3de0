using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.Views;

namespace DorlaZo.Mobile;

/// <summary>
/// The app's navigation: the login screen, the dashboard's tab bar, and the pages pushed over
/// them by route. Pages come from DI.
/// </summary>
public partial class AppShell : Shell
{
    private static readonly string[] Tabs = { "markets", "chart", "orders", "explore", "more" };

    /// <summary>Pushed routes: the name the code navigates to, and its page.</summary>
    private static readonly (string Route, Type Page)[] Routes =
    {
        ("register", typeof(RegisterPage)),
        ("orderentry", typeof(OrderEntryPage)),
        ("closeposition", typeof(ClosePositionPage)),
        ("modifyorder", typeof(ModifyOrderPage)),
        ("depth", typeof(DepthPage)),
        ("addsymbol", typeof(AddSymbolPage)),
        ("analysis", typeof(AnalysisPage)),
        ("news", typeof(NewsTab)),
        ("alerts", typeof(AlertsTab)),
        ("funds", typeof(FundsTab)),
        ("settings", typeof(SettingsPage)),
        ("profile", typeof(AccountTab)),
        ("tickets", typeof(TicketsTab)),
        ("ticketdetail", typeof(TicketDetailPage)),
        ("copy", typeof(CopyTab)),
        ("copymaster", typeof(CopyMasterPage)),
        ("copyorigin", typeof(CopyOriginPage)),
        ("social", typeof(SocialTab)),
        ("socialcompose", typeof(SocialComposePage)),
        ("socialprofile", typeof(SocialProfilePage)),
        ("socialimage", typeof(SocialImagePage)),
        ("socialcomments", typeof(SocialCommentsPage)),
        ("socialmessages", typeof(SocialMessagesPage)),
        ("dmconversation", typeof(DmConversationPage)),
        ("socialstats", typeof(SocialStatsPage)),
        ("socialportfolio", typeof(SocialPortfolioPage)),
    };

    public AppShell()
    {
        InitializeComponent();
        foreach (var (route, page) in Routes)
            Routing.RegisterRoute(route, page);
    }

    /// <summary>Preferences key of the dashboard tab a login was last on.</summary>
    public static string ActiveTabKey(long login) => $"active_tab_{login}";

    /// <summary>Only the dashboard's own tabs may be restored; anything else opens markets.</summary>
    public static string SanitizeTabRoute(string route) => Tabs.Contains(route) ? route : "markets";

    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);
        var services = Handler?.MauiContext?.Services;
        var api = services?.GetService<ApiService>();
        // The tab the user is on is kept per login, for the next sign-in.
        var parts = args.Current?.Location.OriginalString.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (api is { HasToken: true } && parts is ["dashboard", var tab, ..] && Tabs.Contains(tab))
            Preferences.Default.Set(ActiveTabKey(api.CurrentLogin), tab);
        // Each page shown re-checks the licence (a fetch at most every 15 s).
        services?.GetService<HubLicenseService>()?.Poke();
    }
}
