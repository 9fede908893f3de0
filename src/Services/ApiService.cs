using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorlaZo.Mobile.Models;
using Microsoft.Maui.Storage;

namespace DorlaZo.Mobile.Services;

public class ApiService
{
    // Fixed backend endpoint.
    public static readonly string FixedBaseUrl = Environment.GetEnvironmentVariable("DORLAZO_API_BASE") ?? "https://mt5srv.trading-hub.example";

    /// <summary>
    /// RestoreTokensAsync resets this to FixedBaseUrl, and SetServer leaves it unchanged, so every
    /// request goes to the fixed endpoint.
    /// </summary>
    private string _baseUrl = FixedBaseUrl;

    /// <summary>
    /// Read a per-user setting from the server (Settings documents key).
    /// Returns the value, "" if the server has none for this user, or null when
    /// the call fails (offline / 404) so the caller can keep its local value
    /// rather than treating "server unavailable" as "no setting".
    /// </summary>
    public async Task<string?> GetUserSettingAsync(string key)
    {
        try
        {
            // The key is escaped so that characters such as '/' or '?' stay within a single path
            // segment.
            var resp = await SendWithRefreshAsync(h =>
                h.GetAsync("/api/settings/" + Uri.EscapeDataString(key)));
            // A 404 means "not set". It must stay distinct from null, which callers use to keep
            // their local value.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return "";
            if (!resp.IsSuccessStatusCode) return null;
            var dto = await resp.Content.ReadFromJsonAsync<UserSettingDto>();
            return dto?.Value ?? "";
        }
        catch { return null; }
    }

    /// <summary>Save a per-user setting to the server. True on success.</summary>
    public async Task<bool> PutUserSettingAsync(string key, string value)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h =>
                h.PutAsJsonAsync("/api/settings/" + Uri.EscapeDataString(key),
                    new { value }));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Key is deserialised but not read; only Value is returned.
    /// </summary>
    private sealed class UserSettingDto
    {
        public string? Key { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>The current backend URL (always the fixed endpoint).</summary>
    public string BaseUrl => _baseUrl;
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }

    /// <summary>
    /// Each client takes the token as it stands at the moment it is created. Changing AccessToken
    /// later does not affect a client that already exists.
    /// </summary>
    private HttpClient CreateClient()
    {
        var http = new HttpClient { BaseAddress = new Uri(_baseUrl) };
        if (AccessToken != null)
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", AccessToken);
        return http;
    }

    /// <summary>The endpoint is fixed; kept so each call re-asserts it cheaply.</summary>
    public void SetServer(string url) { }

    // -- Token lifecycle: refresh before expiry + retry 401 via /api/auth/refresh.

    /// <summary>
    /// Ensures a valid access token: if the access token is missing/expired and we have a
    /// refresh token, fetch a new pair. False when the session is unrecoverable.
    /// </summary>
    public async Task<bool> EnsureFreshTokenAsync(int skewSeconds = 90)
    {
        if (string.IsNullOrEmpty(AccessToken))
            return !string.IsNullOrEmpty(RefreshToken) && await RefreshNowAsync();
        if (!Expired(AccessToken, skewSeconds)) return true;
        return await RefreshNowAsync();
    }

    /// <summary>The numeric `sub` claim (this device's MT login) from the access token, 0 if unavailable.</summary>
    public long CurrentLogin
    {
        get
        {
            if (string.IsNullOrEmpty(AccessToken)) return 0;
            try
            {
                var parts = AccessToken.Split('.');
                if (parts.Length < 2) return 0;
                // JWT segments use the base64url alphabet, so '-' and '_' are mapped back to '+'
                // and '/' before Convert.FromBase64String will accept them.
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Base64 needs a length that is a multiple of 4, and JWT segments drop the '='
                // padding. A 10-character segment gets (4 - 10 % 4) % 4 = 2 pad characters, making
                // 12. A 12-character segment gets (4 - 0) % 4 = 0, so the outer % 4 keeps an
                // aligned segment from gaining four extra '='.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
                // Only a string "sub" that parses as a long counts. A numeric JSON "sub" makes
                // GetString throw, and the catch turns that into 0, the same as a missing claim.
                if (doc.RootElement.TryGetProperty("sub", out var sub) && long.TryParse(sub.GetString(), out var v)) return v;
            }
            catch { }
            return 0;
        }
    }

    /// <summary>
    /// A payload with no "exp" claim counts as never expiring. A token that cannot be split,
    /// decoded or parsed counts as expired, so a bad token leads to a refresh rather than a call
    /// that would be rejected.
    /// </summary>
    private static bool Expired(string jwt, int skewSeconds)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return true;
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            if (!doc.RootElement.TryGetProperty("exp", out var exp)) return false;
            // With the default skew of 90, a token whose exp is 60 seconds away already counts as
            // expired. It is refreshed early so it does not lapse while a request is in flight.
            return DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()) <= DateTimeOffset.UtcNow.AddSeconds(skewSeconds);
        }
        catch { return true; }
    }

    /// <summary>
    /// Proactive refresh, used by EnsureFreshTokenAsync. It uses a bare client with no
    /// Authorization header, because the access token may already be stale. Every failure,
    /// including exceptions, comes back as false.
    /// </summary>
    private async Task<bool> RefreshNowAsync()
    {
        if (string.IsNullOrEmpty(RefreshToken)) return false;
        // One refresh at a time: the server spends a refresh token on use, so a second caller
        // holding the same one would be refused. A caller that waited takes the new pair.
        var used = RefreshToken;
        await _refreshGate.WaitAsync();
        try
        {
            if (RefreshToken != used) return !string.IsNullOrEmpty(AccessToken);
            using var http = new HttpClient { BaseAddress = new Uri(_baseUrl) };
            var resp = await http.PostAsJsonAsync("/api/auth/refresh", new { refreshToken = RefreshToken });
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadFromJsonAsync<TokenResponse>();
            if (body == null || string.IsNullOrEmpty(body.AccessToken)) return false;
            AccessToken = body.AccessToken;
            // The server may rotate the refresh token or leave it out. When it is left out, the
            // current refresh token is kept rather than cleared.
            if (!string.IsNullOrEmpty(body.RefreshToken)) RefreshToken = body.RefreshToken;
            await StoreAsync("access_token", AccessToken);
            // Stores "" rather than null so the SecureStorage write always gets a string.
            await StoreAsync("refresh_token", RefreshToken ?? "");
            return true;
        }
        catch { return false; }
        finally { _refreshGate.Release(); }
    }

    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>Send the (built) request; on 401, refresh once and retry with the new token.</summary>
    private async Task<HttpResponseMessage> SendWithRefreshAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        using var http = CreateClient();
        var resp = await send(http);
        // Anything other than a 401, or a 401 with no refresh token to try, is returned as-is for
        // the caller to handle.
        if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized || string.IsNullOrEmpty(RefreshToken))
            return resp;
        // The first response is disposed before the retry, so callers only ever see the second
        // response.
        resp.Dispose();
        // When the refresh fails, the request is still sent once more with the old token. The
        // caller then gets that second response, usually another 401, rather than an exception.
        await RefreshNowAsync();
        // The retry goes through SendNoRefresh, so a second 401 does not start another refresh.
        // This caps the loop at one refresh per call.
        return await SendNoRefresh(send);
    }

    /// <summary>
    /// Builds a new client so that the Authorization header reflects the current AccessToken, which
    /// may have just been replaced by a refresh.
    /// </summary>
    private async Task<HttpResponseMessage> SendNoRefresh(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        using var http = CreateClient();
        return await send(http);
    }

    public async Task<LoginResponse> LoginAsync(long login, string password, string server, string? totpCode = null)
    {
        SetServer(server);
        using var http = CreateClient();
        // The two anonymous types differ, so one branch is cast to object to give the conditional
        // a common type. totpCode is only sent when the caller provides it.
        var body = totpCode == null
            ? (object)new { login, password, server }
            : new { login, password, server, totpCode };
        var resp = await http.PostAsJsonAsync("/api/auth/login", body);
        // Like the other sign-in paths, a failure throws with the server's problem text.
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadProblemAsync(resp));
        var result = await resp.Content.ReadFromJsonAsync<LoginResponse>()
            ?? throw new Exception("Invalid response");
        AccessToken = result.AccessToken;
        RefreshToken = result.RefreshToken;
        await StoreAsync("access_token", AccessToken);
        await StoreAsync("refresh_token", RefreshToken ?? "");
        // Only this sign-in path records server_url. Nothing in this class reads it back;
        // RestoreTokensAsync ignores it.
        await StoreAsync("server_url", _baseUrl);
        return result;
    }

    /// <summary>Email + password sign-in (portal users). Returns the token pair.</summary>
    public Task<LoginResponse> LoginWithEmailAsync(string email, string password) =>
        PostSessionAsync("/api/auth/login", new { email, password });

    /// <summary>Switch the account bound to this device (needs a current MT token). Returns a fresh pair.</summary>
    public Task<LoginResponse> SwitchAccountAsync(long login) =>
        PostSessionAsync("/api/auth/switch", new { login });

    /// <summary>
    /// Shared by email sign-in, account switch and code verification. Sending the current bearer
    /// token is what lets /api/auth/switch identify the device. On success, both tokens are
    /// replaced and persisted.
    /// </summary>
    private async Task<LoginResponse> PostSessionAsync(string path, object body)
    {
        SetServer(FixedBaseUrl);
        using var http = CreateClient();
        if (!string.IsNullOrEmpty(AccessToken))
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", AccessToken);
        var resp = await http.PostAsJsonAsync(path, body);
        // Failures throw with the ProblemDetails "detail" text, so the UI can show the server's
        // reason.
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadProblemAsync(resp));
        var result = await resp.Content.ReadFromJsonAsync<LoginResponse>()
            ?? throw new Exception("Invalid response");
        AccessToken = result.AccessToken;
        RefreshToken = result.RefreshToken;
        await StoreAsync("access_token", AccessToken);
        await StoreAsync("refresh_token", RefreshToken ?? "");
        return result;
    }

    /// <summary>POST and deserialise; throws with the server's problem message on failure.</summary>
    private async Task<T> PostJsonAsync<T>(string path, object body)
    {
        SetServer(FixedBaseUrl);
        using var http = CreateClient();
        var resp = await http.PostAsJsonAsync(path, body);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadProblemAsync(resp));
        return await resp.Content.ReadFromJsonAsync<T>()
            ?? throw new Exception("Invalid response");
    }

    /// <summary>
    /// Register a new account. The server emails a 6-digit code; no session is
    /// issued until VerifyAsync confirms it.
    /// </summary>
    public Task<RegisterOtpResponse> RegisterAsync(string email, string password, string name) =>
        PostJsonAsync<RegisterOtpResponse>("/api/auth/register", new { email, password, name });

    /// <summary>Finish registration / sign-in with the emailed code. Returns a session.</summary>
    public Task<LoginResponse> VerifyAsync(string email, string code) =>
        PostSessionAsync("/api/auth/verify", new { email, code });

    /// <summary>Request a fresh verification code for a pending login/registration.</summary>
    public Task<RegisterOtpResponse> ResendCodeAsync(string email) =>
        PostJsonAsync<RegisterOtpResponse>("/api/auth/resend", new { email });

    /// <summary>Ask for a password-reset code. Always succeeds (no enumeration).</summary>
    public Task<ForgotResponse> ForgotPasswordAsync(string email) =>
        PostJsonAsync<ForgotResponse>("/api/auth/forgot", new { email });

    /// <summary>Reset a forgotten password using the emailed code.</summary>
    public Task<ResetResponse> ResetPasswordWithCodeAsync(string email, string code, string newPassword) =>
        PostJsonAsync<ResetResponse>("/api/auth/reset", new { email, code, newPassword });

    /// <summary>Pull a human message out of a ProblemDetails body, else a generic one.</summary>
    private static async Task<string> ReadProblemAsync(HttpResponseMessage resp)
    {
        try
        {
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // A "detail" that is present but null, or not a string, falls back to the generic
            // text. A non-string value throws in GetString and is caught.
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.GetString() is { } s)
                return s;
        }
        catch { /* not JSON, fall through */ }
        // For example, a 502 with an HTML body gives "Request failed (502)".
        return $"Request failed ({(int)resp.StatusCode})";
    }

    public async Task<AccountsResponse?> GetAccountsAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/auth/accounts"));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<AccountsResponse>();
    }

    /// <summary>
    /// Loads whatever SecureStorage holds. When storage is unavailable, both tokens end up null and
    /// the app behaves as signed out.
    /// </summary>
    public async Task RestoreTokensAsync()
    {
        _baseUrl = FixedBaseUrl;
        AccessToken = await ReadStoredAsync("access_token");
        RefreshToken = await ReadStoredAsync("refresh_token");
    }

    /// <summary>
    /// Storage failures are swallowed. The tokens stay in memory for the current run but will not
    /// survive a restart.
    /// </summary>
    private static async Task StoreAsync(string key, string value)
    {
        try { await SecureStorage.SetAsync(key, value); }
        catch (Exception) { /* SecureStorage unavailable (desktop/web) */ }
    }

    private static async Task<string?> ReadStoredAsync(string key)
    {
        try { return await SecureStorage.GetAsync(key); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// True even for an expired token. Call EnsureFreshTokenAsync when validity matters.
    /// </summary>
    public bool HasToken => !string.IsNullOrEmpty(AccessToken);

    public async Task<Order[]> GetOpenOrdersAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/orders/open"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Order>();
        return await resp.Content.ReadFromJsonAsync<Order[]>() ?? Array.Empty<Order>();
    }

    public async Task<Order[]> GetHistoryAsync(DateTime from, DateTime to)
    {
        // Both dates are sent in round-trip "O" format. The server receives whatever Kind the
        // caller's DateTime carries: Utc ends in Z, Local adds an offset.
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/orders/history?from={Uri.EscapeDataString(from.ToString("O"))}&to={Uri.EscapeDataString(to.ToString("O"))}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Order>();
        return await resp.Content.ReadFromJsonAsync<Order[]>() ?? Array.Empty<Order>();
    }

    // Server capabilities from the health endpoint; defaults if unavailable.
    public async Task<ServerCapabilities> GetCapabilitiesAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/health"));
            if (!resp.IsSuccessStatusCode) return ServerCapabilities.Default;
            var h = await resp.Content.ReadFromJsonAsync<HealthDto>();
            return h?.Capabilities ?? ServerCapabilities.Default;
        }
        catch { return ServerCapabilities.Default; }
    }

    /// <summary>Close a buy and a sell that offset each other on the same symbol.
    /// Returns null on success, or a human message from the server.</summary>
    public async Task<string?> CloseByAsync(int ticket, int oppositeTicket)
    {
        var resp = await SendWithRefreshAsync(h =>
            h.PostAsJsonAsync($"/api/orders/{ticket}/close-by", new { oppositeTicket }));
        if (resp.IsSuccessStatusCode) return null;
        // If the error body is not JSON, deserialising throws, and the catch gives the same
        // status-code message as a missing Detail.
        try { return (await resp.Content.ReadFromJsonAsync<ErrorDto>())?.Detail ?? $"Close by failed ({(int)resp.StatusCode})"; }
        catch { return $"Close by failed ({(int)resp.StatusCode})"; }
    }

    public async Task<EconomicEvent[]> GetEconomicAsync(string range = "today", int importance = 0)
    {
        // range is inserted into the query unescaped, so callers should pass plain tokens such as
        // "today".
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/calendar/economic?range={range}&importance={importance}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<EconomicEvent>();
        return await resp.Content.ReadFromJsonAsync<EconomicEvent[]>() ?? Array.Empty<EconomicEvent>();
    }

    public async Task<Holiday[]> GetHolidaysAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/calendar/holidays"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Holiday>();
        return await resp.Content.ReadFromJsonAsync<Holiday[]>() ?? Array.Empty<Holiday>();
    }

    public async Task<Expiration[]> GetExpirationsAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/calendar/expirations"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Expiration>();
        return await resp.Content.ReadFromJsonAsync<Expiration[]>() ?? Array.Empty<Expiration>();
    }

    //  Market data

    public async Task<SentimentSnapshot> GetSentimentAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/sentiment"));
        if (!resp.IsSuccessStatusCode) return SentimentSnapshot.Empty;
        return await resp.Content.ReadFromJsonAsync<SentimentSnapshot>() ?? SentimentSnapshot.Empty;
    }

    public async Task<Symbol[]> GetSymbolsAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/symbols"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Symbol>();
        return await resp.Content.ReadFromJsonAsync<Symbol[]>() ?? Array.Empty<Symbol>();
    }

    public async Task<Mover[]> GetMoversAsync(int limit = 15)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/market/movers?limit={limit}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Mover>();
        return await resp.Content.ReadFromJsonAsync<Mover[]>() ?? Array.Empty<Mover>();
    }

    // Per-symbol day/month change. Empty on failure (caller keeps prior values).
    public async Task<ChangeDto[]> GetChangesAsync(IEnumerable<string> symbols)
    {
        // Blank names are dropped. If nothing is left, no request is made and an empty array is
        // returned.
        var list = string.Join(",", symbols.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (list.Length == 0) return Array.Empty<ChangeDto>();
        // The whole list is escaped, so the commas go out as %2C inside a single symbols
        // parameter.
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/changes?symbols=" + Uri.EscapeDataString(list)));
        if (!resp.IsSuccessStatusCode) return Array.Empty<ChangeDto>();
        return await resp.Content.ReadFromJsonAsync<ChangeDto[]>() ?? Array.Empty<ChangeDto>();
    }

    // Group-filtered watchlist; empty on failure (caller keeps all symbols).
    public async Task<string[]> GetGroupWatchlistAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/watchlist"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<string>();
        return await resp.Content.ReadFromJsonAsync<string[]>() ?? Array.Empty<string>();
    }

    public async Task<Quote[]> GetQuotesAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/quotes"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Quote>();
        return await resp.Content.ReadFromJsonAsync<Quote[]>() ?? Array.Empty<Quote>();
    }

    public async Task<Quote?> GetQuoteAsync(string symbol)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/quotes/" + Uri.EscapeDataString(symbol)));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<Quote>();
    }

    /// <summary>
    /// Returns the raw JSON text for the caller to parse. On failure it returns "[]", which parses
    /// as an empty bar list, rather than null.
    /// </summary>
    public async Task<string> GetBarsRawAsync(string symbol, string timeframe, int limit = 300)
    {
        var resp = await SendWithRefreshAsync(h =>
            h.GetAsync($"/api/market/history/{Uri.EscapeDataString(symbol)}/{timeframe}?limit={limit}"));
        if (!resp.IsSuccessStatusCode) return "[]";
        return await resp.Content.ReadAsStringAsync();
    }

    // Latest market news from the backend
    public async Task<NewsItem[]> GetNewsAsync(int take = 30)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/news?take={take}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<NewsItem>();
        return await resp.Content.ReadFromJsonAsync<NewsItem[]>() ?? Array.Empty<NewsItem>();
    }

    // Price notifications
    public async Task<PriceAlertDto[]> GetAlertsAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/alerts"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<PriceAlertDto>();
        return await resp.Content.ReadFromJsonAsync<PriceAlertDto[]>() ?? Array.Empty<PriceAlertDto>();
    }

    public async Task CreateAlertAsync(PriceAlertCreate req)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/alerts", req));
        // Throws HttpRequestException on any failure, including a 401 that the refresh retry could
        // not fix.
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteAlertAsync(int id)
    {
        var resp = await SendWithRefreshAsync(h => h.DeleteAsync($"/api/alerts/{id}"));
        resp.EnsureSuccessStatusCode();
    }

    public async Task<CopyAlertDto[]> GetCopyAlertsAsync(long sinceMs)
    {
        // The page size is fixed at 50. sinceMs is read as a Unix time in milliseconds.
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/copy/alerts?sinceMs={sinceMs}&limit=50"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<CopyAlertDto>();
        return await resp.Content.ReadFromJsonAsync<CopyAlertDto[]>() ?? Array.Empty<CopyAlertDto>();
    }

    //  Drawings sync

    public async Task<DrawingsDto?> GetDrawingsAsync(string symbol, string timeframe)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => 
                h.GetAsync($"/api/drawings?symbol={Uri.EscapeDataString(symbol)}&tf={Uri.EscapeDataString(timeframe)}"));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<DrawingsDto>();
        }
        catch { return null; }
    }

    public async Task<bool> SaveDrawingsAsync(string symbol, string timeframe, string drawingsJson)
    {
        try
        {
            // drawingsJson is sent as a JSON string field, so the server receives it escaped
            // inside the body and not as a nested object.
            var resp = await SendWithRefreshAsync(h => 
                h.PutAsJsonAsync("/api/drawings", new { symbol, tf = timeframe, drawingsJson }));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    //  Funds / transactions

    /// <summary>The user's own cash-funding transfers (most recent first). Empty on an error status.</summary>
    public async Task<FundsSummaryDto> GetFundsAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/funds"));
        if (!resp.IsSuccessStatusCode) return new FundsSummaryDto();
        return await resp.Content.ReadFromJsonAsync<FundsSummaryDto>() ?? new FundsSummaryDto();
    }

    /// <summary>File a deposit/withdrawal for approval. Throws with a server message on failure.</summary>
    public async Task<FundsTransactionDto> RequestFundsAsync(FundsRequestDto req)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/funds/request", req));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadProblemAsync(resp));
        // On success with an empty or null body, an empty DTO is returned rather than an
        // exception.
        return await resp.Content.ReadFromJsonAsync<FundsTransactionDto>() ?? new FundsTransactionDto();
    }

    //  Order modification

    public async Task ModifyOrderAsync(int ticket, ModifyOrderRequest req)
    {
        var resp = await SendWithRefreshAsync(h => h.PutAsJsonAsync($"/api/orders/{ticket}", req));
        resp.EnsureSuccessStatusCode();
    }

    //  Account management

    /// <summary>Change the caller's portal password (signed in). 200 on success, 400 on a wrong old password.</summary>
    public async Task ChangePasswordAsync(string? oldPassword, string newPassword)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/accounts/change-password",
            new { oldPassword, newPassword }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not change password"));
    }

    /// <summary>Auto-generate a new password (returned by the server); ends other sessions. Needs the current one if set.</summary>
    public async Task<string> ResetPasswordAsync(string? oldPassword)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/accounts/reset-password",
            new { oldPassword }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not reset password"));
        // A missing or null Password throws, so a caller never gets an empty string back as a new
        // password.
        var doc = await resp.Content.ReadFromJsonAsync<GeneratedPasswordResult>();
        return doc?.Password ?? throw new Exception("Server returned no password");
    }

    /// <summary>
    /// Used only by the password endpoints, which report errors in a "message" field rather than in
    /// ProblemDetails.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            var doc = await resp.Content.ReadFromJsonAsync<JsonElement>();
            if (doc.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString() ?? fallback;
        }
        catch { /* not JSON */ }
        return fallback;
    }

    //  Google Authenticator (2FA)

    public async Task<TwoFactorSetup?> Setup2FAAsync()
    {
        // Sends an empty JSON object rather than no body.
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/auth/2fa/setup", new { }));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<TwoFactorSetup>();
    }

    public async Task<bool> Verify2FAAsync(string code)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/auth/2fa/verify", new { code }));
        return resp.IsSuccessStatusCode;
    }

    //  Copy trading (masters + my subscriptions)

    public async Task<CopyMaster[]?> GetCopyMastersAsync()
    {
        // curves=1 asks for the board together with the chart curves.
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/copy/masters?curves=1"));
        // A 404 means copy trading is not available and gives null. Any other error throws, unlike
        // the subscription, history and fee reads, which return an empty array.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) throw new System.Net.Http.HttpRequestException($"copy board: HTTP {(int)resp.StatusCode}");
        return await resp.Content.ReadFromJsonAsync<CopyMaster[]>() ?? Array.Empty<CopyMaster>();
    }

    public async Task<CopyMaster?> GetCopyMasterAsync(long master)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/copy/masters/{master}"));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<CopyMaster>();
    }

    public async Task<CopySubscription[]?> GetCopySubscriptionsAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/copy/subscriptions"));
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) return Array.Empty<CopySubscription>();
        return await resp.Content.ReadFromJsonAsync<CopySubscription[]>() ?? Array.Empty<CopySubscription>();
    }

    public async Task<CopyAttempt[]?> GetCopyHistoryAsync(int limit = 200)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/copy/history?limit={limit}"));
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) return Array.Empty<CopyAttempt>();
        return await resp.Content.ReadFromJsonAsync<CopyAttempt[]>() ?? Array.Empty<CopyAttempt>();
    }

    public async Task<CopyFeeState[]?> GetCopyFeesAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/copy/fees"));
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) return Array.Empty<CopyFeeState>();
        return await resp.Content.ReadFromJsonAsync<CopyFeeState[]>() ?? Array.Empty<CopyFeeState>();
    }

    public async Task<CopyFeeStatement[]?> GetCopyFeeStatementsAsync(int limit = 1000)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/copy/fee-statements?limit={limit}"));
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) return Array.Empty<CopyFeeStatement>();
        return await resp.Content.ReadFromJsonAsync<CopyFeeStatement[]>() ?? Array.Empty<CopyFeeStatement>();
    }

    public async Task<CopyMyFollowers?> GetCopyMyFollowersAsync()
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/copy/my-followers"));
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        // Here a 404 and other errors both give null, so the caller cannot tell them apart.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<CopyMyFollowers>();
    }

    /// <summary>Subscribe this account to a master. Returns null on success or a server message on failure.</summary>
    public Task<string?> SubscribeCopyAsync(object request) =>
        CopyWriteAsync(h => h.PostAsJsonAsync("/api/copy/subscriptions", request));

    /// <summary>PATCH a subscription (mode/amount/sl/closeExisting). Null on success or a message.</summary>
    public Task<string?> UpdateCopySubscriptionAsync(long master, object changes) =>
        CopyWriteAsync(h => h.PatchAsync($"/api/copy/subscriptions/{master}",
            JsonContent.Create(changes)));

    public Task<string?> ResumeCopySubscriptionAsync(long master) =>
        CopyWriteAsync(h => h.PostAsJsonAsync($"/api/copy/subscriptions/{master}/resume", new { }));

    public Task<string?> UnsubscribeCopyAsync(long master, bool closePositions) =>
        CopyWriteAsync(h => h.DeleteAsync($"/api/copy/subscriptions/{master}?closePositions={(closePositions ? "true" : "false")}"));

    /// <summary>
    /// Null means success. Exceptions, including network failures, become their message text, so
    /// copy write paths never throw.
    /// </summary>
    private async Task<string?> CopyWriteAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        try
        {
            var resp = await SendWithRefreshAsync(send);
            return resp.IsSuccessStatusCode ? null : await ReadProblemAsync(resp);
        }
        catch (Exception ex) { return ex.Message; }
    }

    //  Social (feed + profiles + follow + comment)

    /// <summary>One page of the social feed (scope "all" | "masters" | "following" | "person", newest first). Null when feature off (404): caller hides the tab.</summary>
    public async Task<FeedItem[]?> GetSocialFeedAsync(string scope, long? master = null, long? beforeId = null, int limit = 8)
    {
        // scope is inserted unescaped. beforeId pages backwards: pass the oldest loaded id to get
        // older items.
        var qs = $"scope={scope}&limit={limit}";
        if (master.HasValue) qs += $"&master={master.Value}";
        if (beforeId.HasValue) qs += $"&beforeId={beforeId.Value}";
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/social/feed?" + qs));
        // A 404 means the feature is off and gives null. Other errors give an empty page, so the
        // tab stays visible.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) return Array.Empty<FeedItem>();
        return await resp.Content.ReadFromJsonAsync<FeedItem[]>() ?? Array.Empty<FeedItem>();
    }

    public async Task<SocialComment[]?> GetSocialCommentsAsync(long postId)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/social/posts/{postId}/comments"));
        // Unlike the feed, any error here gives null.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<SocialComment[]>() ?? Array.Empty<SocialComment>();
    }

    /// <summary>Returns (comment, null) on success, (null, error) on failure (e.g. 429 cooldown / duplicate).</summary>
    public async Task<(SocialComment? comment, string? error)> PostSocialCommentAsync(long postId, string text)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync($"/api/social/posts/{postId}/comments", new { text }));
        if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<SocialComment>(), null);
    }

    public Task<string?> LikePostAsync(long postId) =>
        SocialWriteAsync(h => h.PostAsJsonAsync($"/api/social/posts/{postId}/like", new { }));

    public Task<string?> UnlikePostAsync(long postId) =>
        SocialWriteAsync(h => h.DeleteAsync($"/api/social/posts/{postId}/like"));

    /// <summary>Public profile of another trader (404 when unknown/invisible: caller shows "not available").</summary>
    public async Task<SocialProfile?> GetSocialProfileAsync(long login)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/social/profile/{login}"));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<SocialProfile>();
    }

    /// <summary>Follow; (result, null) on success, (null, message) e.g. "not visible" / follow limit (403/400).</summary>
    public async Task<(FollowResult? result, string? error)> FollowAsync(long login)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync($"/api/social/follow/{login}", new { }));
        if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<FollowResult>(), null);
    }

    public async Task<(FollowResult? result, string? error)> UnfollowAsync(long login)
    {
        var resp = await SendWithRefreshAsync(h => h.DeleteAsync($"/api/social/follow/{login}"));
        if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<FollowResult>(), null);
    }

    /// <summary>Create a post (text with optional $cashtags, optional ticket = trade chip).
    /// Null error on success; (null, message) on failure (e.g. 429 cooldown).</summary>
    public async Task<(FeedItem? item, string? error)> CreatePostAsync(string text, long? ticket = null, string? image = null, long? mention = null, string? link = null, PostAttachment? attachment = null)
    {
        // Optional fields left null are omitted from the body because of ComposeJsonOptions.
        var body = new CreatePostRequest { Text = text, Ticket = ticket, Image = image, Mention = mention, Link = link, Attachment = attachment };
        var resp = await SendWithRefreshAsync(h =>
            h.PostAsJsonAsync("/api/social/posts", body, ComposeJsonOptions));
        if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<FeedItem>(), null);
    }

    /// <summary>
    /// Web defaults give camelCase names. WhenWritingNull omits unset optional fields rather than
    /// sending explicit nulls.
    /// </summary>
    private static readonly JsonSerializerOptions ComposeJsonOptions =
        new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public async Task<(string? Image, string? Error)> UploadSocialImageAsync(byte[] bytes, string fileName, string? contentType)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h =>
            {
                // The form and part are created inside the lambda so that a retry after a 401
                // sends a fresh, unconsumed body.
                var form = new MultipartFormDataContent();
                var part = new ByteArrayContent(bytes);
                part.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
                form.Add(part, "image", fileName);
                return h.PostAsync("/api/social/images", form);
            });
            if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
            var body = await resp.Content.ReadFromJsonAsync<SocialImageUploadResponse>();
            // A 2xx without an image reference is reported as an error, because the caller needs
            // the reference to attach it to a post.
            return body?.Image is { } img ? (img, null) : (null, "Upload succeeded but no image reference came back");
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Run a write and surface server problem text. Null = success.</summary>
    private async Task<string?> SocialWriteAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        try
        {
            var resp = await SendWithRefreshAsync(send);
            return resp.IsSuccessStatusCode ? null : await ReadProblemAsync(resp);
        }
        catch (Exception ex) { return ex.Message; }
    }

    //  Support tickets (mobile reply center)

    /// <summary>The caller's own tickets, newest first (paged; offset 0, limit 50).</summary>
    public async Task<TicketPageDto> GetTicketsAsync(int offset = 0, int limit = 50)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/tickets?offset={offset}&limit={limit}"));
        if (!resp.IsSuccessStatusCode) return new TicketPageDto();
        // A malformed body gives an empty page rather than an exception.
        try { return await resp.Content.ReadFromJsonAsync<TicketPageDto>() ?? new TicketPageDto(); }
        catch { return new TicketPageDto(); }
    }

    /// <summary>Full thread. Null if unreachable.</summary>
    public async Task<SupportTicket?> GetTicketAsync(string id)
    {
        var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/tickets/" + Uri.EscapeDataString(id)));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<SupportTicket>();
    }

    /// <summary>New ticket. (ticket, null) or (null, message).</summary>
    public async Task<(SupportTicket? ticket, string? error)> CreateTicketAsync(TicketCreateRequest req)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/tickets", req));
        if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<SupportTicket>(), null);
    }

    /// <summary>Public reply. (ticket, null) or (null, message).</summary>
    public async Task<(SupportTicket? ticket, string? error)> ReplyTicketAsync(string id, string body)
    {
        var resp = await SendWithRefreshAsync(h => h.PostAsJsonAsync("/api/tickets/" + Uri.EscapeDataString(id) + "/reply", new { body }));
        if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<SupportTicket>(), null);
    }

    public async Task LogoutAsync()
    {
        // The server logout is best-effort, and its result and exceptions are ignored. Local
        // tokens are cleared whatever happens.
        if (RefreshToken != null)
        {
            using var http = CreateClient();
            try { await http.PostAsJsonAsync("/api/auth/logout", new { refreshToken = RefreshToken }); }
            catch { }
        }
        AccessToken = null;
        RefreshToken = null;
        try
        {
            // Only the token entries are removed. server_url stays in storage.
            SecureStorage.Remove("access_token");
            SecureStorage.Remove("refresh_token");
        }
        catch (Exception) { }
    }

    /// <summary>Deposit/withdrawal prefill. Null when unavailable; callers then leave the form empty.</summary>
    public async Task<FundsPrefillDto?> GetFundsPrefillAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/funds/prefill"));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<FundsPrefillDto>();
        }
        catch { return null; }
    }

    /// <summary>Hub-level license state.</summary>
    public sealed class HubLicenseDto
    {
        /// <summary>
        /// The "unlicensed" defaults apply when the server leaves these fields out.
        /// </summary>
        public string Mode { get; set; } = "unlicensed";
        public string State { get; set; } = "unlicensed";
        [JsonPropertyName("broker_id")] public string? BrokerId { get; set; }
        public List<string> Features { get; set; } = new();
        [JsonPropertyName("valid_until")] public string? ValidUntil { get; set; }
    }

    /// <summary>Public branding profile.</summary>
    public sealed class HubBrandingDto
    {
        public string? BrokerName { get; set; }
        public string? ServerName { get; set; }
        public string? LogoUrl { get; set; }
        public string? LogoLightUrl { get; set; }
        public string? FaviconUrl { get; set; }
        public string? PrimaryColor { get; set; }
    }

    /// <summary>Hub license state. Null when the endpoint is unreachable.</summary>
    public async Task<HubLicenseDto?> GetHubLicenseAsync()
    {
        try
        {
            // Uses SendNoRefresh, so a 401 is not retried and simply gives null.
            var resp = await SendNoRefresh(h => h.GetAsync("/api/hub/license"));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<HubLicenseDto>();
        }
        catch { return null; }
    }

    /// <summary>Public branding read; no session refresh. Null on any failure.</summary>
    public async Task<HubBrandingDto?> GetBrandingAsync()
    {
        try
        {
            // Uses SendNoRefresh: a 401 here does not trigger a token refresh.
            var resp = await SendNoRefresh(h => h.GetAsync("/api/branding/current"));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<HubBrandingDto>();
        }
        catch { return null; }
    }

    /// <summary>One DOM snapshot for <paramref name="symbol"/>; empty on any failure.</summary>
    public async Task<BookSnapshotDto> GetBookAsync(string symbol)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/book/" + Uri.EscapeDataString(symbol)));
            if (!resp.IsSuccessStatusCode) return BookSnapshotDto.Empty(symbol);
            return await resp.Content.ReadFromJsonAsync<BookSnapshotDto>() ?? BookSnapshotDto.Empty(symbol);
        }
        catch { return BookSnapshotDto.Empty(symbol); }
    }

    /// <summary>Live spec for a symbol; null when unknown.</summary>
    public async Task<SymbolSpecDto?> GetSymbolSpecAsync(string name)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/market/symbols/" + Uri.EscapeDataString(name)));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<SymbolSpecDto>();
        }
        catch { return null; }
    }

    /// <summary>Per-status ticket counts for the caller. Null on failure.</summary>
    public async Task<TicketStatsDto?> GetTicketStatsAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/tickets/stats"));
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<TicketStatsDto>() : null;
        }
        catch { return null; }
    }

    /// <summary>Total count for a single ticket status, via the paged endpoint's
    /// server-side total. Null on failure.</summary>
    public async Task<int?> GetTicketCountAsync(string status)
    {
        try
        {
            // limit=1 keeps the payload to one row, because only the server's Total is read.
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/tickets?status=" + Uri.EscapeDataString(status) + "&offset=0&limit=1"));
            if (!resp.IsSuccessStatusCode) return null;
            return (await resp.Content.ReadFromJsonAsync<TicketPageDto>())?.Total;
        }
        catch { return null; }
    }

    //  Direct messages. 404 = DMs disabled.

    /// <summary>The caller's conversations (most recent first). Null when DMs are not enabled on this hub (404).</summary>
    public async Task<DmThread[]?> GetDmThreadsAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/social/dm/threads"));
            // A 404 means DMs are disabled and gives null. Other HTTP errors give an empty list,
            // but exceptions give null.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
            if (!resp.IsSuccessStatusCode) return Array.Empty<DmThread>();
            return await resp.Content.ReadFromJsonAsync<DmThread[]>() ?? Array.Empty<DmThread>();
        }
        catch { return null; }
    }

    /// <summary>One page of a conversation (newest first). Pass the oldest loaded id as beforeId for older pages.</summary>
    public async Task<DmMessage[]?> GetDmMessagesAsync(long login, long? beforeId = null, int limit = 30)
    {
        try
        {
            var qs = $"limit={limit}";
            if (beforeId.HasValue) qs += $"&beforeId={beforeId.Value}";
            var resp = await SendWithRefreshAsync(h => h.GetAsync($"/api/social/dm/with/{login}?{qs}"));
            // The mapping is the reverse of the thread list: a 404 gives an empty page, and other
            // errors or exceptions give null.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return Array.Empty<DmMessage>();
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<DmMessage[]>() ?? Array.Empty<DmMessage>();
        }
        catch { return null; }
    }

    /// <summary>Send a DM. Returns (message, null) on success, or (null, error): 403 = policy (blocked/closed/not-follower), 400 = too long.</summary>
    public async Task<(DmMessage? message, string? error)> SendDmAsync(long login, string text)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h =>
                h.PostAsJsonAsync($"/api/social/dm/with/{login}", new { text }));
            if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
            return (await resp.Content.ReadFromJsonAsync<DmMessage>(), null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Mark the thread as read on the caller's side. Best-effort (no user-visible failure).</summary>
    public async Task MarkDmReadAsync(long login)
    {
        // The response is ignored, whatever its status.
        try { await SendWithRefreshAsync(h => h.PostAsJsonAsync($"/api/social/dm/with/{login}/read", new { })); }
        catch { }
    }

    /// <summary>Total unread DM count for the profile-nav badge. Null on failure (badge stays as-is).</summary>
    public async Task<DmUnread?> GetDmUnreadAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/social/dm/unread"));
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<DmUnread>() : null;
        }
        catch { return null; }
    }

    /// <summary>Who may DM this user: everyone/followers. Null when DMs are off or unreachable.</summary>
    public async Task<string?> GetDmPolicyAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/social/dm/policy"));
            if (!resp.IsSuccessStatusCode) return null;
            // A successful response with no body or a null policy also gives null.
            return (await resp.Content.ReadFromJsonAsync<DmPolicy>())?.Policy;
        }
        catch { return null; }
    }

    /// <summary>Set the DM policy. Null on success; a message on failure (e.g. DMs disabled).</summary>
    public Task<string?> SetDmPolicyAsync(string policy) =>
        SocialWriteAsync(h => h.PostAsJsonAsync("/api/social/dm/policy", new { policy }));

    /// <summary>Who I follow, newest first. Empty on failure or when nobody is followed.</summary>
    public async Task<SocialAuthor[]> GetSocialFollowingAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/social/following"));
            if (!resp.IsSuccessStatusCode) return Array.Empty<SocialAuthor>();
            return await resp.Content.ReadFromJsonAsync<SocialAuthor[]>() ?? Array.Empty<SocialAuthor>();
        }
        catch { return Array.Empty<SocialAuthor>(); }
    }

    /// <summary>Delete own post. Null on success, message on failure.</summary>
    public Task<string?> DeleteSocialPostAsync(long postId) =>
        SocialWriteAsync(h => h.DeleteAsync($"/api/social/posts/{postId}"));

    /// <summary>Delete own comment. Same contract as DeleteSocialPostAsync.</summary>
    public Task<string?> DeleteSocialCommentAsync(long commentId) =>
        SocialWriteAsync(h => h.DeleteAsync($"/api/social/comments/{commentId}"));

    //  Master profile + copy-statement + master conversations

    /// <summary>Copy history of the master profile.
    /// Null on failure, so the caller shows "not available" instead of a misleading empty list.</summary>
    public async Task<MasterCopyRecord[]?> GetCopyMasterHistoryAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/copy/master-history"));
            // An error gives null, but a successful response with a null body gives an empty
            // array. This keeps "unavailable" separate from "no records".
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<MasterCopyRecord[]>() ?? Array.Empty<MasterCopyRecord>();
        }
        catch { return null; }
    }

    /// <summary>This user's full master profile. Null on failure.</summary>
    public async Task<MasterProfile?> GetCopyProfileAsync()
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.GetAsync("/api/copy/profile"));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<MasterProfile>();
        }
        catch { return null; }
    }

    /// <summary>Save the whole profile form. Returns (profile, null) or (null, message).</summary>
    public async Task<(MasterProfile? profile, string? error)> SaveCopyProfileAsync(MasterProfileUpdate update)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h => h.PutAsJsonAsync("/api/copy/profile", update));
            if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
            return (await resp.Content.ReadFromJsonAsync<MasterProfile>(), null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Upload the master profile logo (multipart). Returns (relative
    /// url, null) or (null, message); caller saves the profile after.</summary>
    public async Task<(string? url, string? error)> UploadCopyLogoAsync(byte[] bytes, string fileName, string? contentType)
    {
        try
        {
            var resp = await SendWithRefreshAsync(h =>
            {
                // As with social images, the form is built per send so a retry has a fresh body.
                var form = new MultipartFormDataContent();
                var part = new ByteArrayContent(bytes);
                part.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
                form.Add(part, "logo", fileName);
                return h.PostAsync("/api/copy/profile/logo", form);
            });
            if (!resp.IsSuccessStatusCode) return (null, await ReadProblemAsync(resp));
            var body = await resp.Content.ReadFromJsonAsync<CopyLogoUploadResponse>();
            // Returns the relative URL as the server gave it. A 2xx without one counts as an
            // error.
            return body?.LogoUrl is { } url ? (url, null) : (null, "Upload succeeded but no logo reference came back");
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Stop sharing as a master. Null on success.</summary>
    public Task<string?> ResignCopyMasterAsync() =>
        CopyWriteAsync(h => h.PostAsJsonAsync("/api/copy/profile/resign", new { }));
}
