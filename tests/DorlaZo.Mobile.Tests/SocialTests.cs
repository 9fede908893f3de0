/*
 * End-to-end tests for the social screens, run against a live backend through the app's Shell.
 * Each test signs in, opens a screen by route through Open or Vm, drives its view model through
 * Run, and polls state with TheApp.Until. Results are then checked against the server through
 * ApiService, or through As, which gives a separate HTTP session for another seeded trader. Tests
 * that create posts, messages or settings undo them in finally blocks or before asserting, because
 * every test shares one signed-in account and one backend.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;

namespace DorlaZo.Mobile.Tests;

/// <summary>The social screens, opened by their routes behind the licence notice (the hub tile stays refused).</summary>
[Collection("app")]
public class SocialTests(TheApp app)
{
    /// <summary>
    /// Logins of seeded traders that these tests rely on for existing posts, comments,
    /// conversations and master statistics.
    /// </summary>
    private const long Keller = 100003, Nguyen = 100004, Dave = 100005;
    /// <summary>
    /// Resolved from the app's container on each access, so every call goes through the signed-in
    /// app's own client.
    /// </summary>
    private ApiService Api => app.Get<ApiService>();
    /// <summary>
    /// The full current Shell route, used to check which tab a command switched to.
    /// </summary>
    private static string Where => Shell.Current.CurrentState.Location.OriginalString;

    /// <summary>
    /// Returns the page once Shell shows a page of type T, and throws if the page is never reached.
    /// </summary>
    private static async Task<T> Open<T>(string route) where T : Page
    {
        // Resetting to the markets tab first means every route is applied from the same starting
        // point, whatever an earlier test left on the stack.
        await TheApp.Go("//dashboard/markets");
        await TheApp.Go(route);
        await TheApp.Until(() => Shell.Current.CurrentPage is T);
        return (T)Shell.Current.CurrentPage;
    }

    /// <summary>
    /// Like Open, but waits on the page's BindingContext instead of the page type and returns it
    /// cast to TVm.
    /// </summary>
    private static async Task<TVm> Vm<TVm>(string route) where TVm : class
    {
        await TheApp.Go("//dashboard/markets");
        await TheApp.Go(route);
        TVm? vm = null;
        // The assignment inside the lambda keeps the last context that matched, so the poll and
        // the result come from the same read.
        await TheApp.Until(() => (vm = Shell.Current.CurrentPage.BindingContext as TVm) != null);
        return vm!;
    }

    /// <summary>
    /// Executes the command on the UI thread; this overload awaits the command's own task, so its
    /// work has finished when Run returns.
    /// </summary>
    private static async Task Run(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand c, object? arg = null) => await TheApp.Ui(() => c.ExecuteAsync(arg));
    /// <summary>
    /// A plain ICommand can only be waited on until Execute returns, so the tests that use this
    /// overload poll for any later state.
    /// </summary>
    private static async Task Run(System.Windows.Input.ICommand c, object? arg = null) => await TheApp.Ui(() => c.Execute(arg));

    /// <summary>
    /// Fetches up to 50 feed items from the start, with a null cursor; a null response counts as an
    /// empty feed.
    /// </summary>
    private async Task<FeedItem[]> Feed(string scope, long? who = null) => await Api.GetSocialFeedAsync(scope, who, null, 50) ?? [];

    /// <summary>
    /// Creates a post as the signed-in user and returns its id; the null-forgiving access expects
    /// the server to return the item.
    /// </summary>
    private async Task<long> MyPost(string text) => (await Api.CreatePostAsync(text)).item!.Id;

    /// <summary>Another trader's session, straight over HTTP (the app stays signed in as 100001).</summary>
    private async Task<HttpClient> As(long login)
    {
        // A new client for each call, independent of the app's session; callers dispose it with
        // using.
        var h = new HttpClient { BaseAddress = new Uri(app.Backend.BaseUrl) };
        // The password is computed from the login number, so any seeded login can sign in without
        // a lookup.
        var r = await h.PostAsJsonAsync("/api/auth/login", new { login, password = $"Demo#{login - 99000}" });
        var tok = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        // Later requests on this client carry the returned access token as a Bearer header.
        h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tok);
        return h;
    }

    /// <summary>
    /// Image bytes given to the upload call in A_posts_image_opens_full_screen.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    // ---------- feed ----------

    [Fact]
    public async Task Feed_shows_all_or_mine_pages_on_when_scrolled_and_refreshes()
    {
        // Nine own posts is one more than the page size of 8 checked below, so the Mine scope
        // needs a second page to show them all.
        await app.SignedIn();
        var mine = new List<long>();
        for (int i = 0; i < 9; i++) mine.Add(await MyPost($"paging {i}"));
        try
        {
            var tab = await Open<SocialTab>("social");
            var vm = Assert.IsType<SocialViewModel>(tab.BindingContext);
            await Run(vm.RefreshCommand);
            // The first page holds exactly PageSize rows and reports that more exist.
            await TheApp.Until(() => vm.Items.Count == SocialFeedListViewModel.PageSize && vm.HasMore);
            // The All scope shows the same first eight ids, in the same order, as the server's All
            // feed.
            Assert.Equal((await Feed("all")).Take(8).Select(p => p.Id), vm.Items.Select(r => r.Id));

            await Run(vm.ShowMineCommand);
            await TheApp.Until(() => vm.IsMine && vm.Items.Count == 8);
            // Every row in Mine is the signed-in user's, so each can be deleted.
            Assert.All(vm.Items, r => Assert.True(r.CanDelete));
            await Run(vm.LoadMoreCommand);
            await TheApp.Until(() => vm.Items.Count >= 9);
            // Every id shown under Mine after paging is one of the nine posts created above.
            Assert.Subset(vm.Items.Select(r => r.Id).ToHashSet(), mine.ToHashSet());
            // Loading a second page adds no row that is already shown.
            Assert.Equal(vm.Items.Count, vm.Items.Select(r => r.Id).Distinct().Count());

            await Run(vm.ShowAllCommand);
            await TheApp.Until(() => vm.IsAll && vm.Items.Count == 8);
            await Run(vm.LoadMoreCommand);
            // The nine new posts push the Keller posts back, so they only appear after paging
            // further in All.
            await TheApp.Until(() => vm.Items.Any(r => r.AuthorLogin == Keller));
        }
        finally { foreach (var id in mine) await Api.DeleteSocialPostAsync(id); }
    }

    /// <summary>
    /// Liking changes the row before the server answers, and a refused like restores the row's
    /// earlier state.
    /// </summary>
    [Fact]
    public async Task Like_and_unlike_a_post_and_a_failed_like_rolls_back()
    {
        await app.SignedIn();
        var vm = await Vm<SocialViewModel>("social");
        await Run(vm.RefreshCommand);
        // Picks a Keller-free row by Nguyen that is not yet liked, so the first tap is a like.
        var row = vm.Items.First(r => r.AuthorLogin == Nguyen && !r.Liked);
        Assert.True(row.IsPost && row.HasTrade && !row.ShowTradeVerb); // "Bought the dip.": a written post that carries a trade
        var before = row.Likes;

        await Run(vm.LikeCommand, row);
        // The heart and the count change on the row itself: for example, 4 likes become 5.
        Assert.Equal((true, before + 1), (row.Liked, row.Likes));
        // The server now reports the post as liked for this user.
        Assert.True((await Feed("person", Nguyen)).Single(p => p.Id == row.Id).Liked);
        await Run(vm.LikeCommand, row);
        Assert.Equal((false, before), (row.Liked, row.Likes));
        Assert.False((await Feed("person", Nguyen)).Single(p => p.Id == row.Id).Liked);

        // A post deleted meanwhile: the server refuses, the heart and count go back.
        var gone = await MyPost("soon gone");
        // Refreshing after creating the post puts it in the list, and deleting it only on the
        // server leaves a row whose like must fail.
        await Run(vm.RefreshCommand);
        var ghost = vm.Items.Single(r => r.Id == gone);
        await Api.DeleteSocialPostAsync(gone);
        await Run(vm.LikeCommand, ghost);
        // A fresh post has no likes, so rolling back leaves (false, 0).
        Assert.Equal((false, 0), (ghost.Liked, ghost.Likes));
    }

    [Fact]
    public async Task Delete_my_post_after_confirming()
    {
        await app.SignedIn();
        var id = await MyPost("to be deleted");
        var vm = await Vm<SocialViewModel>("social");
        await Run(vm.RefreshCommand);
        var row = vm.Items.Single(r => r.Id == id);
        // Posts by other traders cannot be deleted.
        Assert.False(vm.Items.First(r => r.AuthorLogin == Keller).CanDelete);

        // PhonePlatform.Answers feeds queued answers to the confirmation dialog; false cancels, so
        // the row stays.
        PhonePlatform.Answers.Enqueue(false);
        await Run(vm.DeletePostCommand, row);
        Assert.Contains(row, vm.Items);

        PhonePlatform.Answers.Enqueue(true);
        await Run(vm.DeletePostCommand, row);
        // After confirming, the row leaves the list and the post is gone from the server's feed.
        await TheApp.Until(() => !vm.Items.Contains(row));
        Assert.DoesNotContain(await Feed("all"), p => p.Id == id);
    }

    [Fact]
    public async Task A_post_opens_its_comments_link_chart_and_the_profiles_of_author_and_mention()
    {
        await app.SignedIn();
        // One post carrying a mention, a link and an instrument attachment, so each of the row's
        // commands has a target.
        var (item, _) = await Api.CreatePostAsync("see", mention: Keller, link: "https://example.com/a?b=1",
            attachment: new PostAttachment { Kind = "instrument", Symbol = "EURUSD", Price = 1.08 });
        try
        {
            var vm = await Vm<SocialViewModel>("social");
            await Run(vm.RefreshCommand);
            var row = vm.Items.Single(r => r.Id == item!.Id);

            await Run(vm.OpenCommentsCommand, row);
            // The comments page must be bound to this post's id.
            await TheApp.Until(() => Shell.Current.CurrentPage is SocialCommentsPage { BindingContext: SocialCommentsViewModel c } && c.PostId == item!.Id);
            // Going back with ".." returns to the feed before the next command.
            await TheApp.Go("..");
            await Run(vm.OpenProfileCommand, row);
            // The author of the post is the signed-in user, so the author profile opens on
            // TheApp.Login.
            await TheApp.Until(() => Shell.Current.CurrentPage.BindingContext is SocialProfileViewModel { Login: TheApp.Login });
            await TheApp.Go("..");
            await Run(vm.OpenMentionCommand, row);
            await TheApp.Until(() => Shell.Current.CurrentPage.BindingContext is SocialProfileViewModel { Login: Keller });
            await TheApp.Go("..");

            await Run(vm.OpenLinkCommand, row);
            // Opening the link goes through the platform, which records the last URI it was asked
            // to open.
            Assert.Equal("https://example.com/a?b=1", PhonePlatform.LastOpenedUri?.AbsoluteUri);

            await Run(vm.OpenAttachmentCommand, row);
            // The instrument attachment switches to the chart tab instead of pushing a page on the
            // social stack.
            await TheApp.Until(() => Where.StartsWith("//dashboard/chart"));
            // The chart is a tab's content, so its page is read through the current Shell content,
            // and it must be showing the attached symbol.
            await TheApp.Until(() => ((IShellContentController)Shell.Current.CurrentItem.CurrentItem.CurrentItem).Page is ChartPage { SymbolParam: "EURUSD" });
        }
        finally { await Api.DeleteSocialPostAsync(item!.Id); }
    }

    [Fact]
    public async Task Trader_strip_opens_a_trader_a_copy_and_all_traders()
    {
        await app.SignedIn();
        var vm = await Vm<SocialViewModel>("social");
        // Loading with true also fills the strip of traders, which RefreshCommand is not relied on
        // for here.
        await TheApp.Ui(() => vm.LoadSocialAsync(true));
        await TheApp.Until(() => vm.HasStrip);
        var keller = vm.StripTraders.Single(r => r.Login == Keller);

        await Run(vm.OpenStripProfileCommand, keller);
        // Checked at once: each strip command has navigated by the time the awaited command
        // returns.
        Assert.IsType<SocialProfilePage>(Shell.Current.CurrentPage);
        await TheApp.Go("..");
        await Run(vm.OpenStripCopyCommand, keller);
        Assert.IsType<CopyMasterPage>(Shell.Current.CurrentPage);
        await TheApp.Go("..");
        await Run(vm.OpenAllTradersCommand);
        Assert.IsType<CopyTab>(Shell.Current.CurrentPage);
    }

    [Fact]
    public async Task Unread_direct_messages_badge_the_messages_button_capped_at_nine()
    {
        await app.SignedIn();
        // A second session for Dave's login, used to send messages to the signed-in user.
        using var dave = await As(Dave);
        try
        {
            var vm = await Vm<SocialViewModel>("social");
            await TheApp.Ui(() => vm.LoadDmUnreadAsync());
            // Earlier tests may leave unread messages, so the count is taken as a baseline and not
            // assumed to be zero.
            var base0 = vm.DmUnread;
            await dave.PostAsJsonAsync($"/api/social/dm/with/{TheApp.Login}", new { text = "ping" });
            await TheApp.Ui(() => vm.LoadDmUnreadAsync());
            await TheApp.Until(() => vm.DmUnread == base0 + 1 && vm.HasDmUnread);
            // Ten more messages bring the unread count to at least eleven, above the display cap.
            for (int i = 0; i < 10; i++) await dave.PostAsJsonAsync($"/api/social/dm/with/{TheApp.Login}", new { text = $"ping {i}" });
            await TheApp.Ui(() => vm.LoadDmUnreadAsync());
            // Counts above nine read "9+".
            await TheApp.Until(() => vm.DmUnreadStr == "9+");

            await Run(vm.OpenMessagesCommand);
            Assert.IsType<SocialMessagesPage>(Shell.Current.CurrentPage);
        }
        finally { await Api.MarkDmReadAsync(Dave); }
    }

    // ---------- composer ----------

    [Fact]
    public async Task Publish_a_text_post_back_to_a_reloaded_feed_and_over_long_text_is_refused()
    {
        await app.SignedIn();
        var vm = await Vm<SocialComposeViewModel>("socialcompose");
        // One character over MaxLength sets OverLimit and disables posting.
        await TheApp.Ui(() => vm.Draft = new string('x', SocialComposeViewModel.MaxLength + 1));
        Assert.True(vm.OverLimit);
        Assert.False(vm.CanPost);
        // Whitespace alone cannot be posted.
        await TheApp.Ui(() => vm.Draft = "   ");
        Assert.False(vm.CanPost);

        var text = "Hello feed " + Guid.NewGuid().ToString("N")[..6];
        // Two leading spaces plus the text, padded with "!" to exactly MaxLength characters, so
        // the draft is at the limit but not over it.
        await TheApp.Ui(() => vm.Draft = "  " + text + new string('!', SocialComposeViewModel.MaxLength - text.Length - 2));
        Assert.True(vm.CanPost);
        await Run(vm.PostCommand);
        // The signed-in user's newest post comes first in the person feed.
        var post = (await Feed("person", TheApp.Login)).First();
        try
        {
            Assert.StartsWith(text, post.Text);
            // The server stores the trimmed text, so the two leading spaces are gone: MaxLength -
            // 2 characters.
            Assert.Equal(SocialComposeViewModel.MaxLength - 2, post.Text!.Length);
            var feed = app.Get<SocialViewModel>();
            // Posting closes the composer and the feed view model, taken from the container, shows
            // the new post.
            await TheApp.Until(() => Shell.Current.CurrentPage is not SocialComposePage && feed.Items.Any(r => r.Id == post.Id));
        }
        finally { await Api.DeleteSocialPostAsync(post.Id); }
    }

    [Fact]
    public async Task Attach_a_chart_snapshot_uploaded_and_previewed_from_the_server()
    {
        await app.SignedIn();
        // The symbol and timeframe passed in the route become the chart that gets attached.
        var vm = await Vm<SocialComposeViewModel>("socialcompose?symbol=XAUUSD&tf=M15");
        Assert.Equal("XAUUSD · M15", vm.ChartSourceLabel);
        await Run(vm.AttachChartCommand);
        // If attaching fails, vm.Error is shown as the assertion message.
        Assert.True(vm.HasChartAttachment, vm.Error);

        // The preview (the page's first image) loads the upload from the server.
        var preview = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Image>().First();
        using var http = new HttpClient();
        (await http.GetAsync(Assert.IsType<UriImageSource>(preview.Source).Uri)).EnsureSuccessStatusCode();

        await TheApp.Ui(() => vm.Draft = "gold chart");
        await Run(vm.PostCommand);
        var post = (await Feed("person", TheApp.Login)).First();
        // Deleted before the assertions so the post is removed even if one of them fails.
        await Api.DeleteSocialPostAsync(post.Id);
        // The post carries the chart attachment with the same image URL the composer received from
        // the upload.
        Assert.Equal(("chart", "XAUUSD", "M15", vm.ChartAttachmentImageUrl), (post.Attachment?.Kind, post.Attachment?.Symbol, post.Attachment?.Tf, post.Attachment?.ImageUrl));
    }

    [Fact]
    public async Task Attach_a_trade_an_instrument_a_mention_and_a_link()
    {
        await app.SignedIn();
        var vm = await Vm<SocialComposeViewModel>("socialcompose");
        await Run(vm.TogglePickTradeCommand);
        // Trade candidates load after the picker opens, so the test waits for them.
        await TheApp.Until(() => vm.TradeCandidates.Count > 0);
        var trade = vm.TradeCandidates.First(t => t.Label.Contains("EURUSD"));
        await Run(vm.PickTradeCommand, trade);

        await Run(vm.TogglePickInstrumentCommand);
        // The instrument search is filtered by the query text and must give exactly one GBPUSD
        // match.
        await TheApp.Ui(() => vm.InstrumentQuery = "gbp");
        var gbp = Assert.Single(vm.InstrumentResults, q => q.Symbol == "GBPUSD");
        await Run(vm.PickInstrumentCommand, gbp);

        await Run(vm.TogglePickMentionCommand);
        await TheApp.Ui(() => vm.MentionQuery = "keller");
        // The mention search for "keller" must match exactly one trader.
        await Run(vm.PickMentionCommand, Assert.Single(vm.MentionResults));

        await Run(vm.ToggleAddLinkCommand);
        // Surrounding spaces in the link draft are trimmed before the link is stored, as checked
        // at the end.
        await TheApp.Ui(() => vm.LinkDraft = " https://example.com/news ");
        await Run(vm.AddLinkCommand);

        await TheApp.Ui(() => vm.Draft = "all attached");
        await Run(vm.PostCommand);
        // An empty Error means the post with every attachment was accepted.
        Assert.Equal("", vm.Error);
        var post = (await Feed("person", TheApp.Login)).First();
        await Api.DeleteSocialPostAsync(post.Id);
        Assert.Equal(trade.Ticket, post.Trade?.Ticket);
        // A post that carries a trade is still the author's post, so a row built with the author's
        // login can be deleted.
        Assert.True(new SocialFeedRow(post, TheApp.Login).CanDelete); // still a post: like, comment and delete
        Assert.Equal(("instrument", "GBPUSD"), (post.Attachment?.Kind, post.Attachment?.Symbol));
        Assert.Equal(Keller, post.Mention?.Login);
        Assert.Equal("https://example.com/news", post.Link?.Url);
    }

    [Fact]
    public async Task A_posts_image_opens_full_screen()
    {
        await app.SignedIn();
        // The upload returns the image path that the post then refers to.
        var (image, _) = await Api.UploadSocialImageAsync(Png, "p.png", "image/png");
        var (item, _) = await Api.CreatePostAsync("photo", image: image);
        try
        {
            var feed = await Vm<SocialViewModel>("social");
            await Run(feed.RefreshCommand);
            var row = feed.Items.Single(r => r.Id == item!.Id);
            await Run(feed.OpenImageCommand, row);
            var page = Assert.IsType<SocialImagePage>(Shell.Current.CurrentPage);
            var src = Assert.IsType<UriImageSource>(page.FindByName<Image>("Photo").Source);
            // The full-screen image is the uploaded path resolved against the backend's base URL.
            Assert.Equal(new Uri(new Uri(app.Backend.BaseUrl), image), src.Uri);
        }
        finally { await Api.DeleteSocialPostAsync(item!.Id); }
    }

    // ---------- comments ----------

    [Fact]
    public async Task Read_write_and_delete_my_comment()
    {
        await app.SignedIn();
        // A seeded Keller post with a known seeded comment under it.
        var post = (await Feed("person", Keller)).Single(p => p.Text!.StartsWith("Dollar looks heavy"));
        var vm = await Vm<SocialCommentsViewModel>($"socialcomments?postId={post.Id}");
        await TheApp.Until(() => vm.Comments.Any(c => c.Text == "Same view here."));
        // A comment can only be deleted by its author.
        Assert.DoesNotContain(vm.Comments, c => c.CanDelete && c.AuthorLogin != TheApp.Login);

        await TheApp.Ui(() => vm.Draft = "  mine  ");
        await Run(vm.SendCommand);
        // Read on the UI thread, since the collection is changed there.
        var mine = await TheApp.Ui(() => vm.Comments.Last());
        // The sent comment is trimmed, deletable by its author, and the draft is cleared.
        Assert.Equal(("mine", true, ""), (mine.Text, mine.CanDelete, vm.Draft));
        Assert.Contains(await Api.GetSocialCommentsAsync(post.Id) ?? [], c => c.Id == mine.Id);

        // Confirms the deletion dialog that DeleteCommentCommand shows.
        PhonePlatform.Answers.Enqueue(true);
        await Run(vm.DeleteCommentCommand, mine);
        await TheApp.Until(() => !vm.Comments.Contains(mine));
        Assert.DoesNotContain(await Api.GetSocialCommentsAsync(post.Id) ?? [], c => c.Id == mine.Id);
    }

    // ---------- profiles ----------

    [Fact]
    public async Task A_profile_shows_the_traders_posts_and_follows_then_unfollows()
    {
        await app.SignedIn();
        var vm = await Vm<SocialProfileViewModel>($"socialprofile?login={Nguyen}");
        // Waits both for the profile to load and for its posts, which may arrive separately.
        await TheApp.Until(() => vm.Loaded && vm.Items.Count > 0);
        Assert.Equal(("Nguyen Scalps", true), (vm.Name, vm.IsMaster));
        Assert.All(vm.Items, r => Assert.Equal(Nguyen, r.AuthorLogin));
        Assert.False(vm.Following);
        // The readers count is shown as a string and is parsed to compare before and after
        // following.
        var readers = int.Parse(vm.ReadersStr);

        // Following asks for confirmation, and so does unfollowing below; each needs its own
        // queued answer.
        PhonePlatform.Answers.Enqueue(true);
        await Run(vm.ToggleFollowCommand);
        // Following adds one reader at once, and the server confirms it.
        Assert.Equal((true, readers + 1), (vm.Following, int.Parse(vm.ReadersStr)));
        Assert.True((await Api.GetSocialProfileAsync(Nguyen))!.Following);

        PhonePlatform.Answers.Enqueue(true);
        await Run(vm.ToggleFollowCommand);
        Assert.Equal((false, readers), (vm.Following, int.Parse(vm.ReadersStr)));
        Assert.False((await Api.GetSocialProfileAsync(Nguyen))!.Following);
    }

    [Fact]
    public async Task A_profile_opens_copy_message_stats_and_my_portfolio()
    {
        await app.SignedIn();
        var vm = await Vm<SocialProfileViewModel>($"socialprofile?login={Keller}");
        await TheApp.Until(() => vm.Loaded);

        await Run(vm.OpenCopyCommand);
        // Each command opens a page bound to the Keller login, then ".." returns to the profile
        // for the next one.
        await TheApp.Until(() => Shell.Current.CurrentPage is CopyMasterPage { BindingContext: CopyMasterViewModel { Login: Keller } });
        await TheApp.Go("..");
        await Run(vm.OpenMessageCommand);
        // The conversation also receives the peer's display name and verified flag from the
        // profile.
        await TheApp.Until(() => Shell.Current.CurrentPage.BindingContext is DmConversationViewModel { Login: Keller, PeerName: "Keller Macro", Verified: true });
        await TheApp.Go("..");
        await Run(vm.OpenStatsCommand);
        await TheApp.Until(() => Shell.Current.CurrentPage.BindingContext is SocialStatsViewModel { Login: Keller });
        await TheApp.Go("..");
        await Run(vm.OpenPortfolioCommand);
        // Checked at once: the portfolio page is showing by the time the awaited command returns.
        Assert.IsType<SocialPortfolioPage>(Shell.Current.CurrentPage);
    }

    // ---------- direct messages ----------

    [Fact]
    public async Task Inbox_lists_and_searches_threads_sets_who_may_message_me_and_opens_one()
    {
        await app.SignedIn();
        var vm = await Vm<DmThreadsViewModel>("socialmessages");
        await TheApp.Until(() => vm.Threads.Any(t => t.Login == Keller));
        Assert.Equal("Keller Macro", vm.Threads.First(t => t.Login == Keller).PeerName);
        // The search filters the threads; a query that matches nothing sets EmptyFiltered.
        await TheApp.Ui(() => vm.Search = "kel");
        Assert.All(vm.Threads, t => Assert.Equal(Keller, t.Login));
        await TheApp.Ui(() => vm.Search = "zzz");
        Assert.True(vm.EmptyFiltered);
        await TheApp.Ui(() => vm.Search = "");

        try
        {
            // Only followers may now start a conversation; the policy is read back from the server
            // as well.
            await Run(vm.SetPolicyCommand, "followers");
            Assert.Equal(("followers", "followers"), (vm.Policy, await Api.GetDmPolicyAsync()));
            // neither follows me: Keller, in our conversation, may still reply; Nguyen may not start one
            using var keller = await As(Keller);
            using var nguyen = await As(Nguyen);
            // 201 for Keller, who already has a conversation with the signed-in user, and 403 for
            // Nguyen, who would be starting one.
            Assert.Equal(201, (int)(await keller.PostAsJsonAsync($"/api/social/dm/with/{TheApp.Login}", new { text = "still open" })).StatusCode);
            Assert.Equal(403, (int)(await nguyen.PostAsJsonAsync($"/api/social/dm/with/{TheApp.Login}", new { text = "hi" })).StatusCode);
        }
        finally { await Run(vm.SetPolicyCommand, "everyone"); }
        Assert.Equal("everyone", await Api.GetDmPolicyAsync());

        await Run(vm.OpenThreadCommand, vm.Threads.First(t => t.Login == Keller));
        await TheApp.Until(() => Shell.Current.CurrentPage.BindingContext is DmConversationViewModel { Login: Keller, Verified: true });
    }

    [Fact]
    public async Task A_conversation_reads_newest_last_loads_older_sends_and_marks_read()
    {
        await app.SignedIn();
        using var dave = await As(Dave);
        // 31 sent plus one reply makes at least 32 messages, more than one page of 30.
        for (int i = 0; i < 31; i++) await Api.SendDmAsync(Dave, $"m{i:00}");
        await dave.PostAsJsonAsync($"/api/social/dm/with/{TheApp.Login}", new { text = "reply" });
        // Ids in ascending order are the order the conversation is expected to show, oldest first.
        var all = (await Api.GetDmMessagesAsync(Dave, null, 200))!.Select(m => m.Id).Order().ToList();

        var vm = await Vm<DmConversationViewModel>($"dmconversation?login={Dave}&name=Dave%20Osei&verified=0");
        // The first load shows one page, the newest 30, ending with the reply.
        await TheApp.Until(() => vm.Messages.Count == DmConversationViewModel.PageSize);
        Assert.Equal(("Dave Osei", true), (vm.PeerName, vm.HasOlder));
        Assert.Equal(all.TakeLast(30), vm.Messages.Select(m => m.Id));
        Assert.Equal("reply", vm.Messages[^1].Text);
        // Opening the conversation marks it read on the server once the app is idle.
        await TheApp.Idle();
        Assert.Equal(0, (await Api.GetDmThreadsAsync())!.Single(t => t.Peer.Login == Dave).Unread);

        // Loading older adds the remaining messages ahead of the page, giving the full ordered
        // list.
        await Run(vm.LoadOlderCommand);
        await TheApp.Until(() => vm.Messages.Count == all.Count);
        Assert.Equal(all, vm.Messages.Select(m => m.Id));

        await TheApp.Ui(() => vm.Draft = "latest");
        await Run(vm.SendCommand);
        // A sent message is appended last and marked as the user's own.
        await TheApp.Until(() => vm.Messages[^1].Text == "latest" && vm.Messages[^1].FromMe);
        Assert.Equal("latest", (await Api.GetDmThreadsAsync())!.Single(t => t.Peer.Login == Dave).LastMessage.Text);
    }

    // ---------- stats, portfolio ----------

    [Fact]
    public async Task Stats_of_a_master_and_my_own()
    {
        await app.SignedIn();
        var vm = await Vm<SocialStatsViewModel>($"socialstats?login={Keller}");
        await TheApp.Until(() => vm.Loaded);
        Assert.True(vm.IsMaster);
        Assert.False(vm.IsSelf);
        Assert.NotEmpty(vm.CurvePoints);
        var trades = (await Api.GetCopyMasterAsync(Keller))!.RecentTrades!;
        // The stats count the same trades as the master's recent trades from the copy API.
        Assert.Equal(trades.Length.ToString(), vm.TradesCountStr);
        var best = trades.Max(t => t.Profit);
        // The best profit gets a "+" when not negative, with two decimals: 12.5 becomes "+12.50",
        // -3 becomes "-3.00".
        Assert.Equal((best >= 0 ? "+" : "") + best.ToString("F2"), vm.BestStr);
        // closed trades only (Keller's XAUUSD short is still open), each with its side and close time; his closed longs show as Buy
        Assert.DoesNotContain(trades, t => t.Symbol == "XAUUSD" && t.Side == "sell" || t.TimeMs <= 0 || t.TimeMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Contains(vm.BySymbol, r => r.SideStr == Loc.T("order.buy"));

        var me = await Vm<SocialStatsViewModel>($"socialstats?login={TheApp.Login}");
        await TheApp.Until(() => me.Loaded);
        Assert.Equal((true, false), (me.IsSelf, me.IsMaster));
        // my closed trades of the last 90 days (the seeded EURUSD win among them); the win rate leaves out flat ones
        var closed = (await Api.GetHistoryAsync(DateTime.UtcNow.AddDays(-90), DateTime.UtcNow)).Where(o => o.Type is "Buy" or "Sell" && o.CloseTime != null).ToArray();
        Assert.True(me.HasOwnStats);
        Assert.Equal(closed.Length.ToString(), me.OwnTradesStr);
        // Wins over trades with a non-zero profit: 3 wins among 4 such trades gives "75.0%".
        Assert.Equal($"{100.0 * closed.Count(o => o.Profit > 0) / closed.Count(o => o.Profit != 0):F1}%", me.OwnWinRateStr);
    }

    [Fact]
    public async Task My_portfolio_loads_and_opens_a_profile()
    {
        await app.SignedIn();
        var vm = await Vm<SocialPortfolioViewModel>("socialportfolio");
        await TheApp.Until(() => vm.Loaded);
        // The subscription count matches the server's list of copy subscriptions.
        Assert.Equal((await Api.GetCopySubscriptionsAsync())!.Length.ToString(), vm.SubsCountStr);
        Assert.Equal(vm.ICopy.Count == 0, vm.ICopyEmpty);
        await Run(vm.OpenProfileCommand, Keller);
        await TheApp.Until(() => Shell.Current.CurrentPage.BindingContext is SocialProfileViewModel { Login: Keller });
    }

    // ---------- rules ----------

    [Fact]
    public async Task Links_must_be_http_and_at_most_500_characters()
    {
        await app.SignedIn();
        var vm = app.Get<SocialComposeViewModel>();
        // A non-http scheme, no scheme, a script scheme, and 14 + 490 = 504 characters, over the
        // 500 limit.
        foreach (var bad in new[] { "ftp://example.com/x", "example.com", "javascript:alert(1)", "https://e.com/" + new string('a', 490) })
        {
            await TheApp.Ui(() => { vm.LinkDraft = bad; vm.AddLinkCommand.Execute(null); });
            Assert.True(vm.HasLinkError, bad);
            Assert.False(vm.HasLink, bad);
        }
        // 19 + 481 = exactly 500 characters, with an upper-case scheme and host, is accepted.
        await TheApp.Ui(() => { vm.LinkDraft = "HTTP://Example.com/" + new string('a', 481); vm.AddLinkCommand.Execute(null); });
        // The host shown is lower-cased, after a link symbol.
        Assert.Equal((true, false, "🔗 example.com"), (vm.HasLink, vm.HasLinkError, vm.LinkHost));
    }

    [Fact]
    public void Relative_times_read_just_now_minutes_hours_days_then_a_date()
    {
        // Builds a row whose time lies the given span in the past and returns its relative label.
        string At(TimeSpan ago) => new SocialFeedRow(new FeedItem { Author = new SocialAuthor { Login = 1 }, TimeMs = DateTimeOffset.UtcNow.Add(-ago).ToUnixTimeMilliseconds() }).TimeStr;
        Assert.Equal(Loc.T("social.justNow"), At(TimeSpan.FromSeconds(10)));
        // A time in the future also reads as just now.
        Assert.Equal(Loc.T("social.justNow"), At(TimeSpan.FromMinutes(-3)));
        // Fifty seconds already reads as one minute.
        Assert.Equal("1m", At(TimeSpan.FromSeconds(50)));
        // Partial units are dropped: 59.5 minutes reads 59m, 3.9 hours 3h, 6.9 days 6d.
        Assert.Equal("59m", At(TimeSpan.FromMinutes(59.5)));
        Assert.Equal("3h", At(TimeSpan.FromHours(3.9)));
        Assert.Equal("6d", At(TimeSpan.FromDays(6.9)));
        var old = DateTimeOffset.Now.AddDays(-30);
        // At 30 days the label becomes the local date in day/month/year form.
        Assert.Equal(old.ToString("dd/MM/yy"), At(TimeSpan.FromDays(30)));
    }
}
