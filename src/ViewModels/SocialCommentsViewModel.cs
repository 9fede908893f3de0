using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>A post's comments: read them, write one, delete my own.</summary>
public partial class SocialCommentsViewModel : ObservableObject
{
    private readonly ApiService _api;

    public SocialCommentsViewModel(ApiService api) => _api = api;

    public long PostId { get; private set; }
    public ObservableCollection<SocialCommentRow> Comments { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _unavailable;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string _draft = "";
    [ObservableProperty] private string _error = "";

    /// <summary>
    /// Empty stays false while loading or when the comments could not be read, so the empty state
    /// never shows over a spinner or an unavailable message.
    /// </summary>
    public bool Empty => !IsLoading && !Unavailable && Comments.Count == 0;
    public bool CanSend => !IsSending && Draft.Trim().Length > 0;
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// Empty, CanSend and HasError are computed, so each change to a backing field raises the
    /// computed names that read it.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(Empty));
    partial void OnUnavailableChanged(bool value) => OnPropertyChanged(nameof(Empty));
    partial void OnIsSendingChanged(bool value) => OnPropertyChanged(nameof(CanSend));
    partial void OnDraftChanged(string value) => OnPropertyChanged(nameof(CanSend));
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));

    public Task LoadAsync(long postId)
    {
        PostId = postId;
        return RefreshAsync();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Null: the comments could not be read (feature off / error).
            var rows = await _api.GetSocialCommentsAsync(PostId);
            // Comments is bound to the list, so it is replaced on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Unavailable = rows == null;
                Comments.Clear();
                // A null result leaves the list empty and sets Unavailable, which keeps Empty
                // false.
                foreach (var c in rows ?? []) Comments.Add(new SocialCommentRow(c, _api.CurrentLogin));
                OnPropertyChanged(nameof(Empty));
            });
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task Send()
    {
        // The command has no CanExecute, so this guard is what stops blank drafts and a second
        // send while one is running.
        if (!CanSend) return;
        IsSending = true;
        Error = "";
        try
        {
            var (comment, err) = await _api.PostSocialCommentAsync(PostId, Draft.Trim());
            // On error the draft is kept, so the user can send it again.
            if (err != null) { Error = Loc.T("social.actionFailed", ("reason", err)); return; }
            Draft = "";
            // A null comment with no error still clears the draft but adds nothing until the next
            // refresh.
            if (comment != null)
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Comments.Add(new SocialCommentRow(comment, _api.CurrentLogin));
                    OnPropertyChanged(nameof(Empty));
                });
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task DeleteComment(SocialCommentRow row)
    {
        if (!row.CanDelete) return;
        if (!await Shell.Current.DisplayAlert(Loc.T("common.delete"), Loc.T("social.deleteCommentConfirm"), Loc.T("common.delete"), Loc.T("common.cancel")))
            return;
        var err = await _api.DeleteSocialCommentAsync(row.Id);
        if (err != null)
        {
            await Shell.Current.DisplayAlert(Loc.T("common.delete"), Loc.T("social.actionFailed", ("reason", err)), Loc.T("common.ok"));
            return;
        }
        MainThread.BeginInvokeOnMainThread(() => { Comments.Remove(row); OnPropertyChanged(nameof(Empty)); });
    }

    [RelayCommand]
    private Task OpenProfile(SocialCommentRow row) => Shell.Current.GoToAsync($"socialprofile?login={row.AuthorLogin}");
}

/// <summary>One comment under a post.</summary>
public class SocialCommentRow
{
    private readonly SocialComment _c;
    private readonly long _myLogin;

    /// <summary>
    /// The viewer's login is fixed when the row is built, so CanDelete follows the login at load
    /// time.
    /// </summary>
    public SocialCommentRow(SocialComment c, long myLogin) { _c = c; _myLogin = myLogin; }

    public long Id => _c.Id;
    public long AuthorLogin => _c.Author.Login;
    public string AuthorName => SocialFormat.AuthorName(_c.Author);
    public bool Verified => _c.Author.Verified == true;
    public bool HasLogo => !string.IsNullOrEmpty(_c.Author.LogoUrl);
    public string? LogoUrl => CopyAvatar.Absolute(_c.Author.LogoUrl);
    public string AvatarText => CopyAvatar.Initial(AuthorName);
    public Microsoft.Maui.Graphics.Color AvatarColor => CopyAvatar.ColorFor(AuthorLogin);
    public string TimeStr => SocialFormat.RelativeTime(_c.TimeMs);
    public string Text => _c.Text;
    /// <summary>Only my own comments can be deleted (login 0 = viewer unknown).</summary>
    public bool CanDelete => _myLogin != 0 && _c.Author.Login == _myLogin;
}
