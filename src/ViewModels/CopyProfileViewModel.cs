/*
 * Edits the signed-in user's own master profile and shows how their trades were copied.
 * RefreshAsync fetches the profile and the copy history together, and Seed copies the profile into
 * the form fields. The commands change those fields locally until Save sends them all, then the
 * form is re-seeded from the server's answer. A logo is uploaded separately first and only becomes
 * part of the profile when Save sends its URL. Resign asks for confirmation and then reloads
 * everything.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>The copy centre's Profile section: my own master profile and the copies of my trades.</summary>
public partial class CopyProfileViewModel(ApiService api) : ObservableObject
{
    /// <summary>
    /// Set after the first refresh that completes without an exception.
    /// </summary>
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private MasterProfile? _profile;
    /// <summary>The profile could not be read from the server.</summary>
    [ObservableProperty] private bool _unavailable;
    /// <summary>
    /// ShowForm and ShowBecome both depend on IsMaster and Becoming, so each flag notifies both.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowForm), nameof(ShowBecome))] private bool _isMaster;
    /// <summary>A non-master tapped "Set up a profile", so the form shows before the first save.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowForm), nameof(ShowBecome))] private bool _becoming;

    // ── The form ──
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AvatarText), nameof(PreviewName))] private string _name = "";
    [ObservableProperty] private string _bio = "";
    /// <summary>The logo as the server stores it (relative). Null = initials.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogo), nameof(AbsLogoUrl))] private string? _logoUrl;
    [ObservableProperty] private bool _isOpen = true;
    [ObservableProperty] private bool _isPublic;
    [ObservableProperty] private string _feePercentText = "";
    /// <summary>0 = monthly, 1 = weekly (the order of FeePeriods).</summary>
    [ObservableProperty] private int _feePeriodIndex;
    [ObservableProperty] private string _allowedDraft = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLink))] private string? _link;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))] private string _status = "";
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isUploadingLogo;

    /// <summary>
    /// Changes to this collection don't raise AllowedEmpty, so each method that edits it raises
    /// that property by hand.
    /// </summary>
    public ObservableCollection<long> AllowedLogins { get; } = [];
    public ObservableCollection<ReachRow> Reach { get; } = [];
    [ObservableProperty] private bool _reachMissing;
    [ObservableProperty] private bool _reachEmpty;
    [ObservableProperty] private string _reachTally = "";
    [ObservableProperty] private bool _reachNoFollower;

    /// <summary>
    /// Values sent to the server, in the same order as the localized FeePeriods labels, so
    /// FeePeriodIndex picks from both arrays.
    /// </summary>
    private static readonly string[] FeePeriodWire = ["monthly", "weekly"];
    public string[] FeePeriods { get; } = [Loc.T("copy.fee.monthly"), Loc.T("copy.fee.weekly")];

    public bool ShowForm => IsMaster || Becoming;
    public bool ShowBecome => !IsMaster && !Becoming;
    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasStatus => !string.IsNullOrEmpty(Status);
    public bool HasLink => !string.IsNullOrEmpty(Link);
    public bool AllowedEmpty => AllowedLogins.Count == 0;

    // ── Preview header: what followers see, following the edits ──
    public string LoginStr => $"#{api.CurrentLogin}";
    public string PreviewName => string.IsNullOrWhiteSpace(Name) ? LoginStr : Name.Trim();
    public string AvatarText => CopyAvatar.Initial(PreviewName);
    public Color AvatarColor => CopyAvatar.ColorFor(api.CurrentLogin);
    public bool HasLogo => !string.IsNullOrEmpty(LogoUrl);
    public string? AbsLogoUrl => CopyAvatar.Absolute(LogoUrl);

    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var profileTask = api.GetCopyProfileAsync();
            var reachTask = api.GetCopyMasterHistoryAsync();
            Profile = await profileTask;
            // A missing profile marks the section unavailable and leaves the form as it was.
            Unavailable = Profile == null;
            if (Profile != null) Seed(Profile);
            var reach = await reachTask;
            // Null = the server cannot answer, which is not the same as no records.
            ReachMissing = reach == null;
            Reach.Clear();
            foreach (var r in reach ?? []) Reach.Add(new ReachRow(r));
            // Empty only when the server answered with no rows; a null answer counts as missing,
            // not as empty.
            ReachEmpty = reach != null && Reach.Count == 0;
            ReachTally = Loc.T("copy.reach.tally",
                ("copied", (reach?.Count(r => r.Copied) ?? 0).ToString()),
                ("skipped", (reach?.Count(r => !r.Copied) ?? 0).ToString()));
            // True when at least one history row has no follower.
            ReachNoFollower = reach?.Any(r => r.Follower == null) == true;
            Loaded = true;
        }
        finally { IsLoading = false; }
    }

    private void Seed(MasterProfile p)
    {
        // Seeding clears Becoming, so after a save the form stays visible only because IsMaster is
        // now set.
        IsMaster = p.IsMaster;
        Becoming = false;
        Name = p.Name ?? "";
        Bio = p.Bio ?? "";
        LogoUrl = p.LogoUrl;
        IsOpen = p.Open;
        IsPublic = p.Public;
        // A missing, zero or negative fee leaves the field blank, which Num later reads as 0.
        FeePercentText = p.FeePercent is > 0 ? p.FeePercent.Value.ToString("G") : "";
        // Any period other than "weekly", including none, selects monthly.
        FeePeriodIndex = p.FeePeriod == "weekly" ? 1 : 0;
        Link = p.Link;
        AllowedLogins.Clear();
        foreach (var l in p.AllowedLogins) AllowedLogins.Add(l);
        OnPropertyChanged(nameof(AllowedEmpty));
    }

    [RelayCommand]
    private void Become() { Error = ""; Status = ""; Becoming = true; }

    [RelayCommand]
    private void AddAllowed()
    {
        Error = "";
        // "#12345 " becomes 12345. Text that isn't a positive whole number is ignored silently and
        // stays in the draft.
        if (!long.TryParse(AllowedDraft.Trim().TrimStart('#'), out var login) || login <= 0) return;
        // A login already in the list is not added; the draft stays and an error is shown instead.
        if (AllowedLogins.Contains(login)) { Error = Loc.T("copy.prof.allowedDup", ("login", login.ToString())); return; }
        AllowedLogins.Add(login);
        AllowedDraft = "";
        OnPropertyChanged(nameof(AllowedEmpty));
    }

    [RelayCommand]
    private void RemoveAllowed(long login)
    {
        AllowedLogins.Remove(login);
        OnPropertyChanged(nameof(AllowedEmpty));
    }

    /// <summary>Picks an image (2 MB cap) and uploads it; the profile keeps it once saved.</summary>
    [RelayCommand]
    private async Task PickLogo()
    {
        // A second tap during an upload does nothing.
        if (IsUploadingLogo) return;
        Error = "";
        try
        {
            var photo = await MediaPicker.Default.PickPhotoAsync();
            // Cancelling the picker keeps the current logo.
            if (photo == null) return;
            using var stream = await photo.OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The whole image is read into memory before the size check. A 3 MB picture is refused
            // with "3.0" as its size, and nothing is uploaded.
            if (ms.Length > 2 * 1024 * 1024)
            {
                Error = Loc.T("copy.prof.logoTooBig", ("size", (ms.Length / 1024d / 1024d).ToString("F1")));
                return;
            }
            // Set only after the size check; the finally block resets it on every exit path.
            IsUploadingLogo = true;
            var ext = Path.GetExtension(photo.FileName).ToLowerInvariant();
            // The content type comes from the file extension alone; unknown extensions are sent as
            // JPEG.
            var contentType = ext switch { ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg" };
            var (url, err) = await api.UploadCopyLogoAsync(ms.ToArray(), photo.FileName, contentType);
            if (err != null) { Error = Loc.T("copy.prof.saveFailed", ("reason", err)); return; }
            // Only the form changes here; the profile keeps the old logo until Save sends this
            // URL.
            LogoUrl = url;
        }
        catch (Exception ex) { Error = Loc.T("copy.prof.saveFailed", ("reason", ex.Message)); }
        finally { IsUploadingLogo = false; }
    }

    [RelayCommand]
    private void ClearLogo() => LogoUrl = null;

    /// <summary>A comma is read as a decimal point; anything that doesn't parse gives 0 (free).</summary>
    private static double Num(string? text)
        => double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    [RelayCommand]
    private async Task Save()
    {
        // Ignores a repeated tap while a save is running.
        if (IsSaving) return;
        Error = ""; Status = "";
        // A blank name stops the save before any request is made.
        if (string.IsNullOrWhiteSpace(Name)) { Error = Loc.T("copy.prof.nameNeeded"); return; }
        IsSaving = true;
        try
        {
            var (p, err) = await api.SaveCopyProfileAsync(new MasterProfileUpdate
            {
                Name = Name.Trim(),
                Bio = Bio.Trim(),
                LogoUrl = LogoUrl,
                Open = IsOpen,
                Public = IsPublic,
                FeePercent = Num(FeePercentText),
                FeePeriod = FeePeriodWire[FeePeriodIndex is 1 ? 1 : 0],
                AllowedLogins = AllowedLogins.ToList(),
            });
            if (err != null) { Error = Loc.T("copy.prof.saveFailed", ("reason", err)); return; }
            // When a profile comes back, the form is re-seeded from it. With no profile and no
            // error, the user is treated as a master, so the form stays open.
            if (p != null) { Profile = p; Seed(p); }
            else IsMaster = true;
            Status = Loc.T("copy.prof.saved");
        }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private async Task CopyLink()
    {
        if (string.IsNullOrEmpty(Link)) return;
        try
        {
            // Any clipboard failure is caught and shown as a localized error.
            await Clipboard.Default.SetTextAsync(Link);
            Status = Loc.T("copy.prof.linkCopied");
        }
        catch { Error = Loc.T("copy.prof.linkCopyFailed"); }
    }

    /// <summary>My own master page: my followers and fee income.</summary>
    [RelayCommand]
    private Task OpenMyPage() => Shell.Current.GoToAsync($"copymaster?login={api.CurrentLogin}");

    [RelayCommand]
    private async Task Resign()
    {
        Error = ""; Status = "";
        // DisplayAlert returns true for the confirm button and false for the keep button.
        var ok = await Shell.Current.DisplayAlert(Loc.T("copy.prof.resign"), "",
            Loc.T("copy.prof.resignConfirm"), Loc.T("copy.prof.resignKeep"));
        if (!ok) return;
        var err = await api.ResignCopyMasterAsync();
        if (err != null) { Error = Loc.T("copy.prof.resignFailed", ("reason", err)); return; }
        // Reloads the profile and history so IsMaster and the form follow the server's new state.
        await RefreshAsync();
        Status = Loc.T("copy.prof.resigned");
    }
}
