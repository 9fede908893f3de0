using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Another trader's profile: identity, follower count and follow state, plus a
/// bounded posts surface reused through <see cref="SocialFeedListViewModel"/>.
/// </summary>
public partial class SocialProfileViewModel : SocialFeedListViewModel, IThemeRefresh
{
    private SocialProfile? _profile;
    private bool _following;
    private bool _followBusy;

    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private bool _headerLoading;
    [ObservableProperty] private bool _profileUnavailable;

    /// <summary>True when the trader runs a copy service.</summary>
    [ObservableProperty] private bool _isMaster;

    public SocialProfileViewModel(ApiService api) : base(api)
    {
        // The Following pill carries theme-derived fills that a DataTrigger cannot
        // refresh on a palette change, so rebind it explicitly.
        ThemeService.Register(this);
    }

    public void RefreshThemeColors()
    {
        // Raising Following makes the pill re-read its theme-derived fills.
        OnPropertyChanged(nameof(Following));
    }

    /// <summary>The profiled trader's login (0 until LoadAsync runs).</summary>
    public long Login { get; private set; }

    public string Name => _profile is { Name.Length: > 0 } ? _profile.Name : SocialFormat.Trader(Login);
    public bool HasLogo => !string.IsNullOrEmpty(_profile?.LogoUrl);
    // Market assets are site-relative (/api/…). Same rule as directory rows.
    public string LogoUrl => CopyAvatar.Absolute(_profile?.LogoUrl);
    public string AvatarText => CopyAvatar.Initial(Name);
    public Microsoft.Maui.Graphics.Color AvatarColor => CopyAvatar.ColorFor(Login);
    public bool Verified => _profile?.Verified == true;
    public string PostsStr => (_profile?.PostCount ?? 0).ToString();
    public string ReadersStr => (_profile?.Followers ?? 0).ToString();

    /// <summary>Wired to the Following pill's DataTrigger and the button label.</summary>
    public bool Following => _following;
    public string FollowLabel => _following ? Loc.T("social.followReading") : Loc.T("social.followRead");

    /// <summary>
    /// Loads the header (and whether the login runs a live copy service),
    /// then the first page of posts. A missing profile publication and a feed
    /// outage are different statements: one says the page does not exist, the
    /// other says the bounded read could not be answered.
    /// </summary>
    public async Task LoadAsync(long login)
    {
        // Reopening the same loaded login keeps the current header and feed instead of fetching
        // again.
        if (Loaded && Login == login) return;
        Login = login;
        HeaderLoading = true;
        try
        {
            var profile = await Api.GetSocialProfileAsync(login);
            var master = await Api.GetCopyMasterAsync(login);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A null profile leaves _profile, _following and IsMaster as they were; only the
                // unavailable flag and Loaded change.
                if (profile is null)
                {
                    // No publication row — the dead-end state, not the error band.
                    ProfileUnavailable = true;
                    Loaded = true;
                    return;
                }
                _profile = profile;
                _following = profile.Following;
                // Any non-null copy-master reply counts as running a copy service.
                IsMaster = master is not null;
                ProfileUnavailable = false;
                Loaded = true;
                // An empty name raises change for every property, since Name, counts, avatar and
                // Following all derive from _profile.
                OnPropertyChanged(string.Empty);
            });
        }
        finally { HeaderLoading = false; }
        // Runs after the finally so HeaderLoading clears before posts load. ProfileUnavailable is
        // only set inside the posted main-thread callback, so this check may see it before that
        // callback runs.
        if (!ProfileUnavailable)
            await ReloadAsync();
    }

    protected override Task<FeedItem[]> FetchPageAsync(long? beforeId, int limit)
        => Api.GetSocialFeedAsync("person", Login, beforeId, limit);

    /// <summary>
    /// Tapping this trader's own name on their profile does nothing rather than push a duplicate
    /// page.
    /// </summary>
    protected override Task OpenProfileLogin(long login)
    {
        // From a profile, an author can only be this trader or someone engaged
        // on this feed; another login's posts belong in the lobby feed.
        return login == Login ? Task.CompletedTask : base.OpenProfileLogin(login);
    }

    // ---- copy ------------------------------------------------------------

    [RelayCommand]
    private Task OpenCopy() => Shell.Current.GoToAsync($"copymaster?login={Login}");

    /// <summary>
    /// Login 0 means LoadAsync has not run yet, so no profile counts as self before then.
    /// </summary>
    public bool IsSelf => Login != 0 && Login == Api.CurrentLogin;
    public bool CanMessage => !IsSelf;

    [RelayCommand]
    // Open the conversation composer with this trader selected, so a chat can
    // be started straight from their profile.
    private Task OpenMessage() =>
        Shell.Current.GoToAsync($"dmconversation?login={Login}&name={Uri.EscapeDataString(_profile?.Name ?? "")}&verified={(Verified ? 1 : 0)}");

    [RelayCommand]
    private Task OpenStats() => Shell.Current.GoToAsync($"socialstats?login={Login}");

    /// <summary>Opens the social portfolio page.</summary>
    [RelayCommand]
    private Task OpenPortfolio() => Shell.Current.GoToAsync("socialportfolio");

    [RelayCommand]
    private async Task ToggleFollow()
    {
        // _followBusy drops taps while a request is in flight; a null profile means the header
        // never loaded, so there is nothing to toggle.
        if (_followBusy || _profile is null) return;
        if (_following)
        {
            if (!await Shell.Current.DisplayAlert(
                    Loc.T("social.unfollowConfirmTitle", ("name", Name)),
                    Loc.T("social.unfollowConfirmBody"),
                    Loc.T("social.unfollowConfirmCta"), Loc.T("common.cancel")))
                return;
        }
        else if (!await Shell.Current.DisplayAlert(
                     Loc.T("social.followConfirmTitle", ("name", Name)),
                     Loc.T("social.followConfirmBody"),
                     Loc.T("social.followConfirmCta"), Loc.T("common.cancel")))
            return;
        _followBusy = true;
        // The prior state and count are kept so an error reply can restore both exactly.
        bool was = _following; int wasFollowers = _profile.Followers;
        // Optimistic update: flip the state and adjust the count before the request, clamping at
        // zero so an unfollow from 0 never shows -1.
        _following = !was; _profile.Followers = Math.Max(0, wasFollowers + (_following ? 1 : -1));
        RaiseFollowChanged();
        try
        {
            // _following was already flipped, so true here means the user asked to follow.
            var (result, error) = _following ? await Api.FollowAsync(Login) : await Api.UnfollowAsync(Login);
            if (error is not null)
            {
                _following = was; _profile.Followers = wasFollowers; RaiseFollowChanged();
                await Shell.Current.DisplayAlert(Name, error, Loc.T("common.ok"));
                return;
            }
            if (result is not null)
            {
                // A server reply overrides the optimistic guess, so the shown count matches the
                // server even if others followed meanwhile.
                _following = result.Following; _profile.Followers = result.Followers; RaiseFollowChanged();
            }
        }
        finally { _followBusy = false; }
    }

    /// <summary>
    /// Following, label and reader count all move together, so each change to follow state raises
    /// all three.
    /// </summary>
    private void RaiseFollowChanged()
    {
        OnPropertyChanged(nameof(Following));
        OnPropertyChanged(nameof(FollowLabel));
        OnPropertyChanged(nameof(ReadersStr));
    }
}
