namespace DorlaZo.Mobile.Branding;

/// <summary>
/// Fetches all three whitelabel documents for the selected broker and hands back a
/// <see cref="BrandSet"/>.
///
/// <para>
/// Three concurrent reads against the broker's gateway: <c>/api/branding/current</c>,
/// <c>/api/terminal-config</c> and <c>/api/client-features</c>.
/// </para>
///
/// <para>
/// Error policy: when every read fails at the transport layer the result is null — "nothing
/// new, keep what you have". A non-200 response or a body that fails to parse leaves that
/// document at its stock value while the others still apply.
/// </para>
/// </summary>
public sealed class WhitelabelClient
{
    private const int StatusOk = 200;

    private readonly System.Net.Http.HttpClient _http;

    /// <summary>Creates the client, optionally over a custom handler; the timeout defaults to 20 seconds.</summary>
    public WhitelabelClient(System.Net.Http.HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        _http = handler is null ? new System.Net.Http.HttpClient() : new System.Net.Http.HttpClient(handler);
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Reads all three documents. Null when every read failed at the network level;
    /// otherwise exactly one <see cref="BrandSet"/> whose documents are whatever parsed — a
    /// non-200 or a malformed body leaves that document on its stock end while the rest
    /// still apply, so one broken document can't take the others down with it.
    /// </summary>
    public async Task<BrandSet?> FetchAsync(string gatewayUrl, CancellationToken ct = default)
    {
        var baseUrl = gatewayUrl.TrimEnd('/');

        // Three independent reads. One failing does not void the others: a deployment that
        // hasn't published TerminalConfig yet must still get its branding, and vice versa.
        var brandingTask = GetAsync(baseUrl + "/api/branding/current", ct);
        var configTask   = GetAsync(baseUrl + "/api/terminal-config", ct);
        var featuresTask = GetAsync(baseUrl + "/api/client-features", ct);

        // GetAsync catches its own exceptions, so WhenAll completes and .Result below can't block
        // or throw.
        await Task.WhenAll(brandingTask, configTask, featuresTask);

        var (bStatus, bBody) = brandingTask.Result;
        var (tStatus, tBody) = configTask.Result;
        var (fStatus, fBody) = featuresTask.Result;

        // Every read failed at the transport layer: nothing new this round, so let the
        // caller keep what it has and try again later.
        if (bStatus == 0 && tStatus == 0 && fStatus == 0) return null;

        BrandingDocument? branding = null;
        // A 200 with a body is required; other 2xx codes leave the document stock.
        if (bStatus == StatusOk && bBody is not null)
        {
            // An unparseable body leaves branding stock — never an exception on the
            // network path.
            try { branding = BrandingDocument.Parse(bBody); } catch { branding = null; }
        }

        // A non-200 or an unparseable body leaves that section stock — the other sections
        // still apply.
        var config = TerminalConfigDocument.Stock;
        if (tStatus == StatusOk && tBody is not null)
        {
            try { config = TerminalConfigDocument.Parse(tBody); } catch { config = TerminalConfigDocument.Stock; }
        }

        var features = ClientFeaturesDocument.None;
        if (fStatus == StatusOk && fBody is not null)
        {
            try { features = ClientFeaturesDocument.Parse(fBody); } catch { features = ClientFeaturesDocument.None; }
        }

        return new BrandSet
        {
            Branding  = branding,
            Config    = config,
            Features  = features,
            FetchedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Transport-level outcome of one GET. <c>Status</c> is 0 for "no usable response"
    /// (network failure, timeout, cancellation) and <c>Body</c> is then null; otherwise
    /// the HTTP status code and the response body.
    /// </summary>
    private async Task<(int Status, string? Body)> GetAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return ((int)resp.StatusCode, body);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (0, null); }
        catch (System.Net.Http.HttpRequestException) { return (0, null); }
        catch (Exception) { return (0, null); }
    }
}
