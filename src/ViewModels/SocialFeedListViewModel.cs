/*
 * Pages a social feed into an observable list for binding and handles taps on its rows. Subclasses
 * supply FetchPageAsync. ReloadAsync replaces the list with the newest page, and LoadMoreAsync
 * appends the page before the last row's id. A shared in-flight flag lets only one fetch run at a
 * time, and list changes are posted to the main thread. Row commands navigate by Shell routes,
 * open links, delete posts and toggle likes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Base for the paged social feed lists. Page size 8, keyset pagination by the
/// last loaded post id.
/// </summary>
public abstract partial class SocialFeedListViewModel : ObservableObject
{
    /// <summary>
    /// A page with exactly this many rows is taken to mean more rows may follow.
    /// </summary>
    public const int PageSize = 8;

    protected readonly ApiService Api;

    public ObservableCollection<SocialFeedRow> Items { get; } = [];

    [ObservablePropertyAttribute] private bool _isLoading;
    [ObservablePropertyAttribute] private bool _isLoadingMore;
    [ObservablePropertyAttribute] private bool _unavailable;
    [ObservablePropertyAttribute] private bool _hasMore;
    /// <summary>
    /// Set by both ReloadAsync and LoadMoreAsync, so a second fetch started while one runs is
    /// dropped, not queued.
    /// </summary>
    private bool _inFlight;

    protected SocialFeedListViewModel(ApiService api) => Api = api;

    /// <summary>
    /// Items changes do not notify this property, so each place that changes the list or the flags
    /// raises it by hand.
    /// </summary>
    public bool Empty => !IsLoading && !Unavailable && Items.Count == 0;

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(Empty));

    partial void OnUnavailableChanged(bool value) => OnPropertyChanged(nameof(Empty));

    /// <summary>Real page fetch; null means the API/session is unavailable
    /// (degrades the page to an empty state rather than an error alert).</summary>
    protected abstract Task<FeedItem[]?> FetchPageAsync(long? beforeId, int limit);

    [RelayCommand]
    public Task RefreshAsync() => ReloadAsync();

    /// <summary>Restart from the newest page (pull-to-refresh).</summary>
    public async Task ReloadAsync()
    {
        if (_inFlight) return;
        _inFlight = true; IsLoading = true;
        try
        {
            var rows = await FetchPageAsync(null, PageSize);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A null result shows the unavailable state with an empty list, so Empty stays
                // false.
                if (rows == null) { Unavailable = true; Items.Clear(); HasMore = false; }
                else
                {
                    Unavailable = false;
                    Items.Clear();
                    foreach (var r in rows) Items.Add(new SocialFeedRow(r, Api.CurrentLogin));
                    // For example, 8 rows set HasMore to true, while 5 rows set it to false and
                    // stop LoadMoreAsync.
                    HasMore = rows.Length == PageSize;
                    OnPropertyChanged(nameof(Empty));
                }
            });
        }
        finally { IsLoading = false; _inFlight = false; OnPropertyChanged(nameof(Empty)); }
    }

    [RelayCommand]
    public async Task LoadMoreAsync()
    {
        // Paging needs an available list that has reported more rows.
        if (_inFlight || !HasMore || Unavailable) return;
        var last = Items.LastOrDefault();
        if (last == null) return;
        _inFlight = true; IsLoadingMore = true;
        try
        {
            // The last row's id is the keyset cursor, so the next page holds posts before it.
            var rows = await FetchPageAsync(last.Id, PageSize);
            // A failed page only stops paging. Rows already shown stay, and Unavailable is not
            // set.
            if (rows == null) { HasMore = false; }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    foreach (var r in rows) Items.Add(new SocialFeedRow(r, Api.CurrentLogin));
                });
                HasMore = rows.Length == PageSize;
            }
        }
        finally { IsLoadingMore = false; _inFlight = false; }
    }

    [RelayCommand] private Task OpenProfile(SocialFeedRow row)
        => OpenProfileLogin(row.AuthorLogin);

    [RelayCommand] private Task OpenMention(SocialFeedRow row)
        => row.MentionLogin is { } m ? OpenProfileLogin(m) : Task.CompletedTask;

    /// <summary>Navigates to the social profile of the given login; overridable
    /// by pages that navigate differently.</summary>
    protected virtual Task OpenProfileLogin(long login)
        => Shell.Current.GoToAsync($"socialprofile?login={login}");

    [RelayCommand] private async Task OpenLink(SocialFeedRow row)
    {
        var u = row.LinkUrl; if (u == null) return;
        // Launch failures are swallowed, so the command never throws.
        try { await Launcher.OpenAsync(u); }
        catch { /* no browser / bad url — ignore */ }
    }

    /// <summary>
    /// The URL is escaped so its own ? and &amp; stay inside the query value.
    /// </summary>
    [RelayCommand] private Task OpenImage(SocialFeedRow row)
        => row.ImageUrl is { } url
            ? Shell.Current.GoToAsync($"socialimage?url={Uri.EscapeDataString(url)}")
            : Task.CompletedTask;

    /// <summary>Opens the post's comment page.</summary>
    [RelayCommand] private Task OpenComments(SocialFeedRow row)
        => Shell.Current.GoToAsync($"socialcomments?postId={row.Id}");

    /// <summary>Opens the dashboard chart page for the attachment's symbol.</summary>
    [RelayCommand] private Task OpenAttachment(SocialFeedRow row)
    {
        if (!row.HasAttachment || string.IsNullOrEmpty(row.AttachmentSymbol))
            return Task.CompletedTask;
        // The leading // makes the route absolute, so it moves to the dashboard chart instead of
        // stacking on this page.
        return Shell.Current.GoToAsync(
            $"//dashboard/chart?symbol={Uri.EscapeDataString(row.AttachmentSymbol)}");
    }

    [RelayCommand] private async Task DeletePost(SocialFeedRow row)
    {
        if (!row.CanDelete) return;
        // Nothing is sent unless the user confirms.
        if (!await Shell.Current.DisplayAlert(Loc.T("common.delete"), Loc.T("social.deleteConfirm"), Loc.T("common.delete"), Loc.T("common.cancel")))
            return;
        var err = await Api.DeleteSocialPostAsync(row.Id);
        if (err != null)
        {
            await Shell.Current.DisplayAlert(Loc.T("common.delete"), Loc.T("social.actionFailed", ("reason", err)), Loc.T("common.ok"));
            return;
        }
        // The row is removed only after the API returns no error.
        MainThread.BeginInvokeOnMainThread(() => { Items.Remove(row); OnPropertyChanged(nameof(Empty)); });
    }

    [RelayCommand] private async Task Like(SocialFeedRow row)
    {
        // LikeBusy blocks repeat taps while a request is pending.
        if (row.LikeBusy) return;
        bool was = row.Liked;
        int wasLikes = row.Likes;
        row.LikeBusy = true;
        // This updates the row before the request. For example, unliked with 3 likes becomes liked
        // with 4, and unliking never goes below 0.
        row.Liked = !was; row.Likes = Math.Max(0, wasLikes + (row.Liked ? 1 : -1));
        var err = row.Liked ? await Api.LikePostAsync(row.Id) : await Api.UnlikePostAsync(row.Id);
        // On failure, the flag and count go back to the values captured before the toggle.
        if (err != null) { row.Liked = was; row.Likes = wasLikes; }
        row.LikeBusy = false;
    }
}
