/*
 * Shows one direct-message conversation and lets the user send in it. LoadAsync sets the peer,
 * loads the newest page through RefreshAsync, and marks the thread read only if the server
 * returned a list. LoadOlder pages backwards, using the id of the oldest shown message as the
 * cursor. Send appends the server's echo of the new message at the bottom. Changes to the list are
 * made on the main thread. Derived flags such as Empty and CanSend are re-raised by hand whenever
 * the values they read change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One DM conversation: read it (paged back by the oldest id), send, mark as read.</summary>
public partial class DmConversationViewModel : ObservableObject
{
    /// <summary>
    /// Page length for every fetch; a page that comes back shorter than this means no older
    /// messages remain.
    /// </summary>
    public const int PageSize = 30;

    private readonly ApiService _api;

    public DmConversationViewModel(ApiService api) => _api = api;

    public long Login { get; private set; }

    /// <summary>Oldest first, as shown.</summary>
    public ObservableCollection<DmMessageRow> Messages { get; } = [];

    [ObservableProperty] private string _peerName = "";
    [ObservableProperty] private bool _verified;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _unavailable;
    [ObservableProperty] private bool _hasOlder;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string _draft = "";
    [ObservableProperty] private string _error = "";

    /// <summary>
    /// Computed from other state, so the On…Changed hooks below raise these by hand.
    /// </summary>
    public string AvatarText => CopyAvatar.Initial(PeerName);
    public Microsoft.Maui.Graphics.Color AvatarColor => CopyAvatar.ColorFor(Login);
    public bool Empty => !IsLoading && !Unavailable && Messages.Count == 0;
    public bool CanSend => !IsSending && Draft.Trim().Length > 0;
    public bool HasError => !string.IsNullOrEmpty(Error);

    partial void OnPeerNameChanged(string value) => OnPropertyChanged(nameof(AvatarText));
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(Empty));
    partial void OnUnavailableChanged(bool value) => OnPropertyChanged(nameof(Empty));
    partial void OnIsSendingChanged(bool value) => OnPropertyChanged(nameof(CanSend));
    partial void OnDraftChanged(string value) => OnPropertyChanged(nameof(CanSend));
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>Opens the conversation with <paramref name="login"/>: the newest page, then marks it read.</summary>
    public async Task LoadAsync(long login, string? name, bool verified)
    {
        Login = login;
        // With no name supplied, the peer is shown as SocialFormat.Trader(login).
        PeerName = string.IsNullOrEmpty(name) ? SocialFormat.Trader(login) : name;
        Verified = verified;
        // Login is not observable, so the colour derived from it is raised here.
        OnPropertyChanged(nameof(AvatarColor));
        await RefreshAsync();
        // Skipped when the fetch returned null, which marks the conversation as unavailable.
        if (!Unavailable) await _api.MarkDmReadAsync(login);
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // A null cursor asks for the newest page.
            var rows = await _api.GetDmMessagesAsync(Login, null, PageSize);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Unavailable = rows == null;
                Messages.Clear();
                // The server sends newest first; the list shows oldest first.
                foreach (var m in (rows ?? []).Reverse()) Messages.Add(new DmMessageRow(m));
                // Example: 30 rows gives true; 12 rows, or null, gives false.
                HasOlder = rows?.Length == PageSize;
                OnPropertyChanged(nameof(Empty));
            });
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task LoadOlder()
    {
        // Runs only when a refresh or earlier page is not in progress, and only when there is a
        // message to page back from.
        if (IsLoading || !HasOlder || Messages.Count == 0) return;
        IsLoading = true;
        try
        {
            // Messages[0] is the oldest shown message, so its id marks where the older page
            // starts.
            var rows = await _api.GetDmMessagesAsync(Login, Messages[0].Id, PageSize);
            if (rows == null) { HasOlder = false; return; }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Newest of the older page goes just above the current oldest.
                foreach (var m in rows) Messages.Insert(0, new DmMessageRow(m));
                HasOlder = rows.Length == PageSize;
            });
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task Send()
    {
        if (!CanSend) return;
        IsSending = true;
        Error = "";
        try
        {
            var (msg, err) = await _api.SendDmAsync(Login, Draft.Trim());
            // The draft is kept on failure so it can be sent again.
            if (err != null) { Error = Loc.T("dm.sendFailed", ("reason", err)); return; }
            Draft = "";
            if (msg != null)
                MainThread.BeginInvokeOnMainThread(() => { Messages.Add(new DmMessageRow(msg)); OnPropertyChanged(nameof(Empty)); });
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private Task OpenProfile() => Shell.Current.GoToAsync($"socialprofile?login={Login}");
}

/// <summary>One message bubble.</summary>
public class DmMessageRow
{
    private readonly DmMessage _m;
    public DmMessageRow(DmMessage m) => _m = m;

    public long Id => _m.Id;
    public string Text => _m.Text;
    public bool FromMe => _m.FromMe;
    public string TimeStr => DmFormat.ShortTime(_m.TimeMs);
}
