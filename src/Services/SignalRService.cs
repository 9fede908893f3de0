using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Real-time connection to the quote and trading hubs over plain
/// <see cref="ClientWebSocket"/>s. Each invocation goes out as one JSON text
/// message, and each received message is one JSON object carrying a
/// 'target' and its 'args'.
/// </summary>
public class SignalRService
{
    private readonly ApiService _api;
    private ClientWebSocket? _quoteWs;
    private ClientWebSocket? _tradeWs;
    private CancellationTokenSource? _cts;
    private bool _intentionalStop;
    private bool _reconnecting;

    /// <summary>
    /// Two sends on the same ClientWebSocket from two threads is undefined
    /// behaviour, so trading, subscribing and re-subscribing all queue behind
    /// the gate of the socket they use.
    /// </summary>
    private readonly SemaphoreSlim _quoteSend = new(1, 1);
    private readonly SemaphoreSlim _tradeSend = new(1, 1);

    private readonly HashSet<string> _subscribed = new();

    public SignalRService(ApiService api)
    {
        _api = api;
    }

    private string WsBase()
    {
        var b = _api.BaseUrl;
        if (b.StartsWith("https")) return "wss" + b[5..];
        if (b.StartsWith("http")) return "ws" + b[4..];
        return b;
    }

    /// <summary>Last connect failure, surfaced on Diagnostics so it is never silent.</summary>
    public string? LastConnectError { get; private set; }

    public async Task ConnectAsync()
    {
        try
        {
            await ConnectCoreAsync();
            LastConnectError = null;
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps to the innermost exception, so Diagnostics shows the root
            // cause rather than a wrapper's message.
            LastConnectError = (ex.GetBaseException()).Message;
            ConnectionChanged?.Invoke(false);
            // Keep trying so quotes resume once the hub/token is healthy.
            if (!_intentionalStop) _ = ReconnectAsync();
        }
    }

    private async Task ConnectCoreAsync()
    {
        // Clearing the flag here means any successful connect, including one started from
        // SendAsync, re-arms automatic reconnection after a DisconnectAsync.
        _intentionalStop = false;
        // Cancelling the previous source ends pending receives on the earlier sockets before new
        // ones replace them.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        // A live socket can never be refreshed, so the token is renewed first.
        await _api.EnsureFreshTokenAsync(90);

        var token = _api.AccessToken ?? "";
        // If either hub fails to open, the exception propagates and ConnectionChanged(true) is
        // never raised.
        _quoteWs = await OpenAsync("quotes", token);
        _tradeWs = await OpenAsync("trading", token);

        _ = ReceiveLoop(_quoteWs, isQuote: true);
        _ = ReceiveLoop(_tradeWs, isQuote: false);

        ConnectionChanged?.Invoke(true);

        // The set is copied before the await, so a SubscribeAsync running meanwhile cannot change
        // it mid-enumeration. The cast to object sends the array as one argument instead of
        // spreading it into params.
        var symbols = _subscribed.ToArray();
        if (symbols.Length > 0)
            await SendAsync(true, "Subscribe", (object)symbols);
    }

    /// <summary>Connects one hub and hands the open socket back.</summary>
    private async Task<ClientWebSocket> OpenAsync(string hub, string token)
    {
        var ws = new ClientWebSocket();
        // The hub reads the access token from the query string.
        var uri = new Uri($"{WsBase()}/hubs/{hub}?access_token={Uri.EscapeDataString(token)}");
        // _cts is always assigned by ConnectCoreAsync before OpenAsync runs.
        await ws.ConnectAsync(uri, _cts!.Token);

        return ws;
    }

    /// <summary>
    /// Serialises and sends one invocation. Goes through the right gate for
    /// the socket it is about to use: trading and quotes never contend.
    /// </summary>
    private async Task SendAsync(bool quote, string method, params object[] args)
    {
        var ws = quote ? _quoteWs : _tradeWs;
        if (ws == null || ws.State != WebSocketState.Open)
        {
            // Try to bring the hub back and fail loudly if not, so a trade
            // never vanishes without an error.
            try { await ConnectCoreAsync(); }
            catch (Exception ex) { throw new InvalidOperationException($"{method}: hub not connected ({ex.Message})"); }
            // Re-read because ConnectCoreAsync replaced both socket fields.
            ws = quote ? _quoteWs : _tradeWs;
        }
        if (ws == null || ws.State != WebSocketState.Open)
            throw new InvalidOperationException($"{method}: hub not connected");

        // Outgoing shape is {"target":"PlaceOrder","arguments":[req]}. Incoming messages are read
        // from 'args' instead.
        var json = JsonSerializer.Serialize(new { target = method, arguments = args });
        var bytes = Encoding.UTF8.GetBytes(json);
        // Serialisation happens outside the gate, so the gate is held only for the send itself.
        var gate = quote ? _quoteSend : _tradeSend;
        await gate.WaitAsync();
        try
        {
            await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true,
                cancellationToken: _cts?.Token ?? CancellationToken.None);
        }
        finally { gate.Release(); }
    }

    // ONE receive loop per socket; concurrent ReceiveAsync calls on the same
    // socket are undefined behaviour.
    private async Task ReceiveLoop(ClientWebSocket ws, bool isQuote)
    {
        // Messages over 16 KB arrive in several chunks and are joined in sb until EndOfMessage.
        var buffer = new byte[16 * 1024];
        var sb = new StringBuilder();
        // The source of this connection: cancelled when a new connect replaces these sockets or on DisconnectAsync.
        var cts = _cts;
        try
        {
            // A null source counts as cancelled, so the loop stops.
            while (ws.State == WebSocketState.Open && !(cts?.IsCancellationRequested ?? true))
            {
                sb.Clear();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, cts!.Token);
                    // Returning still runs the finally block, so a Close frame on the trade socket
                    // starts a reconnect.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);

                Dispatch(sb.ToString());
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // Only the trade hub drives reconnection: it is the one whose
            // silence means orders cannot be sent. Reconnecting restores
            // both sockets. A loop ended by its own cancellation was replaced, not dropped.
            if (!isQuote && !_intentionalStop && cts?.IsCancellationRequested != true)
            {
                ConnectionChanged?.Invoke(false);
                _ = ReconnectAsync();
            }
        }
    }

    /// <summary>
    /// Turns one received message into an event. Only messages with a
    /// 'target' (the server's push methods) are handled.
    /// </summary>
    private void Dispatch(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("target", out var targetEl)) return;

            var method = targetEl.GetString() ?? "";
            var hasArgs = root.TryGetProperty("args", out var args)
                          && args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0;
            // Only the first argument is used. Without one, arg is a default JsonElement.
            var arg = hasArgs ? args[0] : default;

            switch (method)
            {
                case "Quote":
                {
                    var quote = JsonSerializer.Deserialize<Models.Quote>(arg, JsonOpts);
                    if (quote != null) QuoteReceived?.Invoke(quote);
                    break;
                }
                // A new subscription arrives as a BATCH of quotes, and
                // they must all be delivered.
                case "Snapshot":
                {
                    var quotes = JsonSerializer.Deserialize<List<Models.Quote>>(arg, JsonOpts);
                    if (quotes != null)
                        foreach (var q in quotes) QuoteReceived?.Invoke(q);
                    break;
                }
                case "AccountSnapshot":
                {
                    var account = JsonSerializer.Deserialize<Models.Account>(arg, JsonOpts);
                    if (account != null) AccountSnapshot?.Invoke(account);
                    break;
                }
                case "AccountUpdate":
                {
                    var account = JsonSerializer.Deserialize<Models.Account>(arg, JsonOpts);
                    if (account != null) AccountUpdated?.Invoke(account);
                    break;
                }
                // Replaces the order list wholesale.
                case "OrdersSnapshot":
                {
                    var orders = JsonSerializer.Deserialize<List<Models.Order>>(arg, JsonOpts);
                    if (orders != null) OrdersSnapshot?.Invoke(orders);
                    break;
                }
                // Incremental push for a single order: an action and the order.
                case "OrderUpdate":
                {
                    if (!hasArgs) break;
                    // A missing "action" or "order" property throws, and the catch below drops the
                    // message.
                    var action  = arg.GetProperty("action").GetString() ?? "";
                    var order   = JsonSerializer.Deserialize<Models.Order>(arg.GetProperty("order"), JsonOpts);
                    if (order == null) break;
                    // "opened" raises OrderOpened and then OrderUpdated. An unrecognised action
                    // raises nothing.
                    if (action == "opened") OrderOpened?.Invoke(order);
                    if (action is "opened" or "modified" or "updated") OrderUpdated?.Invoke(order);
                    else if (action == "closed") OrderClosed?.Invoke(order);
                    else if (action == "deleted") OrderDeleted?.Invoke(order);
                    break;
                }
                case "TradeError":
                {
                    // A missing or non-string argument falls back to the generic text.
                    var msg = hasArgs && arg.ValueKind == JsonValueKind.String ? arg.GetString() : null;
                    TradeError?.Invoke(msg ?? "Trade error");
                    break;
                }
                case "PriceAlert":
                {
                    var fired = JsonSerializer.Deserialize<Models.PriceAlertFired>(arg, JsonOpts);
                    if (fired != null) PriceAlertFired?.Invoke(fired);
                    break;
                }
            }
        }
        catch
        {
            // A malformed payload must never kill the receive loop.
        }
    }


    /// <summary>
    /// Case-insensitive, so camelCase payload fields bind to PascalCase model properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public event Action<Models.Quote>? QuoteReceived;
    public event Action<Models.Account>? AccountUpdated;
    public event Action<Models.Order>? OrderUpdated;
    public event Action<Models.Order>? OrderClosed;
    public event Action<Models.Order>? OrderDeleted;
    public event Action<List<Models.Order>>? OrdersSnapshot;
    public event Action<Models.Account>? AccountSnapshot;
    public event Action<string>? TradeError;
    public event Action<bool>? ConnectionChanged;
    public event Action<Models.Order>? OrderOpened;
    public event Action<Models.PriceAlertFired>? PriceAlertFired;

    /// <summary>
    /// Reflects only the quote socket, not the trade socket.
    /// </summary>
    public bool IsConnected => _quoteWs?.State == WebSocketState.Open;

    private async Task ReconnectAsync()
    {
        // Keeps a single backoff loop running at a time.
        if (_reconnecting || _intentionalStop) return;
        _reconnecting = true;
        try
        {
            var attempt = 0;
            while (!_intentionalStop)
            {
                // The wait comes before every attempt: 1s, 2s, 4s, 8s, 16s, then 30s from then on
                // (32s is capped).
                await Task.Delay(Math.Min(30000, 1000 * (int)Math.Pow(2, Math.Min(attempt, 5))));
                if (_intentionalStop) return;
                // Failures here do not update LastConnectError.
                try { await ConnectCoreAsync(); return; } catch { }
                attempt++;
            }
        }
        finally { _reconnecting = false; }
    }

    public Task SubscribeAsync(string symbol) => SubscribeAsync(new[] { symbol });

    public async Task SubscribeAsync(string[] symbols)
    {
        // Remembered so a reconnect can resubscribe — the server forgets
        // per socket.
        foreach (var s in symbols) _subscribed.Add(s);
        if (_quoteWs?.State == WebSocketState.Open && symbols.Length > 0)
            await SendAsync(quote: true, "Subscribe", (object)symbols);
    }

    public Task PlaceOrderAsync(object req) => SendAsync(false, "PlaceOrder", req);
    public Task CloseOrderAsync(int ticket, double price, int slippage = 5, double? lotsToClose = null)
        => SendAsync(false, "CloseOrder", ticket, new { price, slippage, lotsToClose });
    public Task CloseByAsync(int ticket, int oppositeTicket)
        => SendAsync(false, "CloseBy", ticket, oppositeTicket);
    public Task ModifyOrderAsync(int ticket, double stopLoss, double takeProfit, double price = 0, int trailingStop = 0)
        => SendAsync(false, "ModifyOrder", ticket, new { price, stopLoss, takeProfit, trailingStop });

    /// <summary>Cancels a pending order over the trade socket.</summary>
    public Task DeletePendingOrderAsync(int ticket) => SendAsync(false, "DeletePendingOrder", ticket);

    public async Task DisconnectAsync()
    {
        // Set before cancelling, so the trade loop's finally sees it and does not schedule a
        // reconnect.
        _intentionalStop = true;
        _cts?.Cancel();
        await CloseQuietlyAsync(_quoteWs);
        await CloseQuietlyAsync(_tradeWs);
        _quoteWs = null;
        _tradeWs = null;
    }

    internal static async Task CloseQuietlyAsync(ClientWebSocket? ws)
    {
        if (ws == null) return;
        try
        {
            // Only an open socket gets a close handshake. Dispose always runs, even if CloseAsync
            // fails.
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch { }
        ws.Dispose();
    }
}
