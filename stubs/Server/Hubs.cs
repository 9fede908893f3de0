// Stand-in for the broker backend the app talks to; not the real server.
// The two WebSocket "hubs": plain JSON text frames. Client sends {"target":M,"arguments":[...]}, server sends {"target":T,"args":[x]}.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace DorlaZo.StandIn.Server;

using static J;

static class Hubs
{
	public static void Map(WebApplication app, State S)
	{
		app.Map("/hubs/quotes", c => Run(c, S, true));
		app.Map("/hubs/trading", c => Run(c, S, false));
	}

	static async Task Run(HttpContext c, State S, bool quoteHub)
	{
		Conn? conn = null; int id = 0;
		await S.Gate.WaitAsync();
		try
		{
			if (c.WebSockets.IsWebSocketRequest && Auth.Check(S, c.Request.Query["access_token"].ToString() is { Length: > 0 } t ? t : Auth.Bearer(c)) is { } a)
			{
				id = S.AddConn(conn = new Conn { Login = a.Login, QuoteHub = quoteHub });
				if (!quoteHub) { State.Send(conn, "AccountSnapshot", S.AcctDto(a)); State.Send(conn, "OrdersSnapshot", S.OpenOf(a.Login)); }
			}
		}
		finally { S.Gate.Release(); }
		if (conn == null) { c.Response.StatusCode = c.WebSockets.IsWebSocketRequest ? 401 : 400; return; }

		using var ws = await c.WebSockets.AcceptWebSocketAsync();
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, S.Stopping);
		var writer = Task.Run(async () =>
		{
			try { await foreach (var msg in conn.Out.Reader.ReadAllAsync(cts.Token)) await ws.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, cts.Token); }
			catch { cts.Cancel(); }
		});
		try
		{
			var buf = new byte[16 * 1024];
			while (ws.State == WebSocketState.Open)
			{
				using var ms = new MemoryStream();
				WebSocketReceiveResult r;
				do
				{
					r = await ws.ReceiveAsync(buf, cts.Token);
					if (r.MessageType == WebSocketMessageType.Close || ms.Length > 1 << 20) return;
					ms.Write(buf, 0, r.Count);
				} while (!r.EndOfMessage);
				await S.Gate.WaitAsync(cts.Token);
				try { Handle(S, conn, ms.ToArray()); } finally { S.Gate.Release(); }
			}
		}
		catch { }
		finally
		{
			await S.Gate.WaitAsync();
			try { S.Conns.Remove(id); } finally { S.Gate.Release(); }
			conn.Out.Writer.TryComplete();
			try { await writer.WaitAsync(TimeSpan.FromSeconds(2)); if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
		}
	}

	static void Handle(State S, Conn conn, byte[] raw)
	{
		string target; JsonElement[] args;
		try
		{
			var root = JsonDocument.Parse(raw).RootElement;
			target = Str(root, "target") ?? "";
			args = (P(root, "arguments") ?? P(root, "args")) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
		}
		catch { return; } // malformed frames are ignored
		var acct = S.Accts[conn.Login];
		JsonElement Arg(int i) => i < args.Length ? args[i] : default;
		Ord? Find(JsonElement e) => S.Open.FirstOrDefault(o => o.Login == conn.Login && o.Ticket.ToString() == (e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()));
		string? NotFound(JsonElement e, Func<Ord, string?> act) => Find(e) is { } o ? act(o) : "Order not found";
		var err = target switch
		{
			"Subscribe" or "Unsubscribe" => Subscribe(S, conn, target == "Subscribe", args),
			"PlaceOrder" => Arg(0).ValueKind == JsonValueKind.Object ? S.PlaceFromJson(acct, Arg(0), out _) : "PlaceOrder needs an order object",
			"CloseOrder" => NotFound(Arg(0), o => S.Close(acct, o, Num(Arg(1), "lotsToClose", "lots", "volume"))),
			"CloseBy" => NotFound(Arg(0), o => NotFound(Arg(1), b => S.CloseBy(acct, o, b))),
			"ModifyOrder" => NotFound(Arg(0), o => S.Modify(acct, o, Num(Arg(1), "price") ?? 0, Num(Arg(1), "stopLoss", "sl") ?? o.StopLoss, Num(Arg(1), "takeProfit", "tp") ?? o.TakeProfit)),
			"DeletePendingOrder" => NotFound(Arg(0), o => S.DeletePending(acct, o)),
			_ => null
		};
		if (err != null) State.Send(conn, "TradeError", err);
	}

	static string? Subscribe(State S, Conn conn, bool on, JsonElement[] args)
	{   // arguments: [["EURUSD",...]] (or plain strings); answered with one "Snapshot" of the current quotes
		var names = args.SelectMany(x => x.ValueKind == JsonValueKind.Array ? x.EnumerateArray().ToArray() : new[] { x })
			.Select(x => x.ValueKind == JsonValueKind.String && S.Syms.TryGetValue(x.GetString()!, out var s) ? s : null).OfType<Sym>().Distinct().ToList();
		foreach (var s in names) if (on) conn.Subs.Add(s.Name); else conn.Subs.Remove(s.Name);
		if (on && names.Count > 0) State.Send(conn, "Snapshot", names.Select(S.QuoteDto).ToList());
		return null;
	}
}
