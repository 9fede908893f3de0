using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using static DorlaZo.Mobile.Services.CopyProvenance;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// VM de <c>CopyOriginPage</c> (P3 Handoff V2). Construye el resumen del trader origen
/// a partir de los datos ya locales/remotos: la ficha (<see cref="CopyProvenance.OriginOf"/>),
/// el detalle del master (<see cref="ApiService.GetCopyMasterAsync"/>) y la tarjeta de la
/// orden (<see cref="ApiService.GetOpenOrdersAsync"/> → <see cref="ApiService.GetHistoryAsync"/>).
/// No posee <see cref="ZT5ConnectionState"/> (se cablea desde el code-behind, como ManageCopy).
/// </summary>
public partial class CopyOriginViewModel : ObservableObject
{
    private readonly ApiService _api;

    public CopyOriginViewModel(ApiService api)
    {
        _api = api;
    }

    public long Ticket { get; private set; }

    [ObservableProperty] bool _isLoading;
    [ObservableProperty] bool _loaded;

    CopyOrigin? _origin;
    CopyMaster? _master;
    Order? _live;
    Order? _closed;

    /// <summary>
    /// NoOrigin and HasOrigin are both false until Loaded, so neither state shows during the load.
    /// </summary>
    public bool NoOrigin => Loaded && _origin is null;
    public bool HasOrigin => Loaded && _origin is not null;

    // ─────────── Trader ───────────

    public string MasterName => _master?.Name is { Length: > 0 } n
        ? n
        : (_origin is not null ? CopyProvenance.LabelOf(_origin) : "");

    public string MasterLoginStr => _origin is not null ? $"#{_origin.Master}" : "";

    public bool MasterVerified => _master?.Verified == true;

    public bool HasMasterLogo => !string.IsNullOrEmpty(_master?.LogoUrl);
    public string? MasterLogoUrl => CopyAvatar.Absolute(_master?.LogoUrl);

    /// <summary>
    /// This comes from MasterName, so it falls back to the origin label when the master detail is
    /// missing.
    /// </summary>
    public string MasterAvatarText => CopyAvatar.Initial(MasterName);
    /// <summary>
    /// The colour is keyed by the master login. With no origin, 0 is used.
    /// </summary>
    public Color MasterAvatarColor => CopyAvatar.ColorFor(_origin?.Master ?? 0L);

    public bool MasterDetailUnavailable => HasOrigin && _master is null;

    public bool HasMasterDetail => _master is not null;

    public string MasterStatusTag => _master is null
        ? ""
        : Loc.T(_master.Open ? "copy.origin.openTag" : "copy.masters.closed");

    public string MasterBio => !string.IsNullOrWhiteSpace(_master?.Bio)
        ? _master!.Bio!
        : Loc.T("copy.origin.bioMissing");

    public string MasterFollowersStr => (_master?.Followers ?? 0).ToString();

    // ─────────── Tarjeta de la orden origen ───────────

    public string OrderTicketStr => _origin?.MasterTicket is { } t ? $"#{t}" : "—";

    public bool OrderHasSide => _origin?.Side is "buy" or "sell";
    public string OrderSideStr => _origin?.Side switch
    {
        "buy" => Loc.T("order.buy"),
        "sell" => Loc.T("order.sell"),
        _ => "—",
    };
    public Color OrderSideColor => _origin?.Side switch
    {
        "buy" => Tok.Get("Up", "#26D0A5"),
        "sell" => Tok.Get("Down", "#FF5D6C"),
        _ => Tok.Get("Muted2", "#606E86"),
    };

    public string OrderSymbolStr => _origin?.Symbol is { Length: > 0 } s
        ? s
        : (_live?.Symbol ?? _closed?.Symbol ?? "—");

    public string OrderLotsStr => _origin is not null
        ? _origin.MasterLots.ToString("F2")
        : "—";

    // El master nunca publica el precio de apertura: no hay valor que mostrar, nunca se inventa.
    public string OrderOpenStr => "—";

    /// <summary>
    /// TimeMs is Unix milliseconds, shown in the device's local time.
    /// </summary>
    public string CopiedAtStr => _origin?.TimeMs is { } m
        ? DateTimeOffset.FromUnixTimeMilliseconds(m).ToLocalTime().ToString("yyyy.MM.dd HH:mm:ss")
        : "—";

    // ─────────── Nuestra copia ───────────

    public bool NoMasterTicket => HasOrigin && _origin!.MasterTicket is null;
    public bool NoSide => HasOrigin && _origin!.Side is null;

    /// <summary>
    /// This is our own copy's ticket. The master's ticket is MasterTicket.
    /// </summary>
    public string CopyTicketStr => _origin is not null ? $"#{_origin.Ticket}" : "—";

    public string CopyLotsStr => _origin is not null ? _origin.Lots.ToString("F2") : "—";

    public bool IsOpen => _live is not null;
    /// <summary>
    /// A live order takes precedence, so IsOpen and IsClosed are never true together.
    /// </summary>
    public bool IsClosed => _live is null && _closed is not null;
    /// <summary>
    /// An origin was found but the copy is neither among the open orders nor in the recent history.
    /// </summary>
    public bool NotLoaded => HasOrigin && _live is null && _closed is null;

    /// <summary>
    /// A zero price is shown as "—". Digits are clamped to 0..8, so 5 gives "F5", 12 gives "F8" and
    /// -1 gives "F0".
    /// </summary>
    static string Px(double price, int digits)
        => price != 0 ? price.ToString("F" + Math.Max(0, Math.Min(8, digits))) : "—";

    public string CopyOpenStr => _live is not null
        ? Px(_live.OpenPrice, _live.Digits)
        : _closed is not null ? Px(_closed.OpenPrice, _closed.Digits) : "—";

    public string CopyCloseStr => _closed is not null
        ? Px(_closed.ClosePrice, _closed.Digits)
        : "—";

    /// <summary>
    /// Zero counts as a gain, so 0 shows "+0.00" in the Up colour.
    /// </summary>
    static (string text, Color color) Signed(double v)
        => ((v >= 0 ? "+" : "") + v.ToString("F2"),
            v >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C"));

    public string LivePnlStr => _live is null ? "—" : Signed(_live.Profit).text;

    public Color LivePnlColor => _live is null
        ? Tok.Get("Muted2", "#606E86")
        : Signed(_live.Profit).color;

    public string ResultStr => _closed is null ? "—" : Signed(_closed.Profit).text;

    public Color ResultColor => _closed is null
        ? Tok.Get("Muted2", "#606E86")
        : Signed(_closed.Profit).color;

    // ─────────── Carga ───────────

    public async Task LoadAsync(long ticket)
    {
        Ticket = ticket;
        IsLoading = true;
        try
        {
            await CopyProvenance.EnsureAsync(_api);
            // EnsureAsync has to finish first, so OriginOf reads the prepared provenance data.
            _origin = CopyProvenance.OriginOf(ticket);
            if (_origin is not null)
            {
                // ficha del master; null con validación directa (Pro) — el bloque degrada solo
                _master = await _api.GetCopyMasterAsync(_origin.Master);

                // la orden aún abierta viene del cache local (sin red)…
                var open = await _api.GetOpenOrdersAsync();
                _live = open.FirstOrDefault(o => o.Ticket == ticket);
                if (_live is null)
                {
                    // …y, ya cerrada, se busca en el historial reciente (ventana de 90 días)
                    var to = DateTime.UtcNow;
                    // A copy closed more than 90 days ago is not found, so it ends with NotLoaded.
                    var hist = await _api.GetHistoryAsync(to.AddDays(-90), to);
                    // The `or` pattern belongs to `is`, so this reads as Ticket match AND (Type is
                    // "Buy" or "Sell"). Entries with the same ticket but another type are skipped.
                    _closed = hist.FirstOrDefault(o => o.Ticket == ticket
                                                    && o.Type is "Buy" or "Sell");
                }
            }
        }
        catch { /* tarjeta vacía y copia sin sello: la página nunca falla por esto */ }
        finally
        {
            // Loaded/IsLoading y TODAS las notificaciones de los bindings
            // se publican en una sola pasada del hilo principal, cuando la carga ya resolvió.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Loaded = true;
                IsLoading = false;
                // An empty property name tells bindings that every property changed. All the
                // getters here read plain fields, so this one call refreshes them all.
                OnPropertyChanged(string.Empty);
            });
        }
    }
}
