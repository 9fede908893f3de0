// Stand-in for the broker backend the app talks to; not the real server.
// HTTP endpoints: auth/account, orders, market data, calendar, news, alerts, drawings, funds, tickets, licence, registration CRM.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DorlaZo.StandIn.Server;

using static J;

sealed class FundsTx { public int Id; public long Login; public string Type = "", Method = "", Currency = "USD", Status = "pending", Reference = ""; public double Amount; public string? Destination, Network, BankName, Beneficiary, Swift; public DateTime CreatedAt; public DateTime? CompletedAt; }
sealed class TMsg { public int Id; public string Body = "", Author = ""; public bool FromAgent; public DateTime CreatedAt; }
sealed class Ticket { public string Id = ""; public long Login; public string Subject = "", Body = "", Category = "other", Priority = "medium", Status = "open"; public DateTime CreatedAt, UpdatedAt; public List<TMsg> Messages = new(); }
sealed class News { public int Id; public string Subject = "", Body = "", Author = "Desk", Category = "Markets", Url = ""; public int Priority = 1; public DateTime PublishedAt; public string? Thumbnail; }
sealed class Econ { public DateTime At; public string Currency = "", Event = "", Forecast = "", Previous = "", Actual = ""; public int Importance; }
sealed record Pending(string Email, string Password, string Name, string Code, DateTime Expires) { public int Attempts; }

sealed partial class State
{
	public readonly List<FundsTx> Funds = new();
	public readonly List<Ticket> Tickets = new();
	public readonly List<News> NewsItems = new();
	public readonly List<Econ> Events = new();
	public readonly Dictionary<string, Pending> PendingRegs = new(StringComparer.OrdinalIgnoreCase), ResetCodes = new(StringComparer.OrdinalIgnoreCase);
	public readonly Dictionary<string, string> Drawings = new();
	public readonly List<object> CrmLeads = new();

	public User? UserByEmail(string? e) => Users.FirstOrDefault(u => u.Email.Equals(e ?? "", StringComparison.OrdinalIgnoreCase));
	public string MailCode(string email, string subject)
	{
		var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
		// The six-digit code is kept in Outbox, which /_standin/outbox lists, and is printed to
		// the console instead of reaching the user's mailbox. GetInt32(1_000_000) formatted as D6
		// turns 42 into 000042.
		Outbox.Add(new Mail(email, subject, code, DateTime.UtcNow));
		Console.WriteLine($"[stand-in mail] {email}: {subject}: {code}");
		return code;
	}
	public static IEnumerable<JsonNode> Arr(JsonNode? n) => n?.AsArray().Select(x => x!) ?? Enumerable.Empty<JsonNode>();

	/// <summary>
	/// Seed items carry no fixed times. News and tickets get hoursAgo subtracted from the load
	/// time, and events get today's date plus dayOffset plus a time of day, so the data always
	/// looks recent whenever the server starts.
	/// </summary>
	void LoadMore(DateTime now)
	{
		foreach (var n in Arr(Seed["news"]))
		{
			var x = n.Deserialize<News>(BackendStandIn.Json)!; x.Id = NextId(); x.PublishedAt = now.AddHours(-(double)n["hoursAgo"]!); NewsItems.Add(x);
		}
		foreach (var e in Arr(Seed["events"]))
		{
			var x = e.Deserialize<Econ>(BackendStandIn.Json)!; x.At = now.Date.AddDays((int)e["dayOffset"]!) + TimeSpan.Parse((string)e["time"]!, CultureInfo.InvariantCulture); Events.Add(x);
		}
		foreach (var t in Arr(Seed["tickets"]))
		{
			var tk = t.Deserialize<Ticket>(BackendStandIn.Json)!; tk.Id = NextId().ToString(); tk.CreatedAt = tk.UpdatedAt = now.AddHours(-(double)t["hoursAgo"]!);
			tk.Messages.Add(new TMsg { Id = NextId(), Body = tk.Body, Author = Accts[tk.Login].Name, CreatedAt = tk.CreatedAt });
			// Each seeded agent reply is stamped exactly 47 minutes after its ticket, so
			// /tickets/stats reports 2,820,000 ms for every seeded ticket that has one.
			if ((string?)t["agentReply"] is { } rep) { tk.UpdatedAt = tk.CreatedAt.AddMinutes(47); tk.Messages.Add(new TMsg { Id = NextId(), Body = rep, Author = "Support", FromAgent = true, CreatedAt = tk.UpdatedAt }); }
			Tickets.Add(tk);
		}
		LoadSocial(now);
	}

	public object TicketDto(Ticket t) => new { id = t.Id, ticketRef = "TCK-" + t.Id.PadLeft(6, '0'), login = t.Login, subject = t.Subject, body = t.Body, category = t.Category, priority = t.Priority, status = t.Status, createdAt = t.CreatedAt, updatedAt = t.UpdatedAt, messages = t.Messages };
	public double PendingOut(long login) => Funds.Where(f => f.Login == login && f.Type == "withdrawal" && f.Status == "pending").Sum(f => f.Amount);
	public double Withdrawable(Acct a) { var (eq, m) = Metrics(a); return Math.Floor(Math.Max(0, Math.Min(a.Balance, eq - m) - PendingOut(a.Login)) * 100) / 100; }

	public string? SettleFunds(FundsTx f, bool approve)
	{
		if (f.Status != "pending") return "Request is not pending";
		var a = Accts[f.Login];
		if (approve && f.Type == "withdrawal" && f.Amount > a.Balance) return "Balance too low";
		f.Status = approve ? "completed" : "rejected"; f.CompletedAt = DateTime.UtcNow;
		if (approve) BalanceOp(a, f.Type == "deposit" ? f.Amount : -f.Amount, $"{f.Type} {f.Reference}");
		return null;
	}
	public void BalanceOp(Acct a, double amount, string comment)
	{
		a.Balance = R2(a.Balance + amount);
		var o = new Ord { Ticket = _ticket++, Login = a.Login, Type = "Balance", Profit = R2(amount), OpenTime = DateTime.UtcNow, CloseTime = DateTime.UtcNow, Comment = comment };
		Hist.Add(o); PushOrder(o, "closed"); PushAccount(a);
	}
}

static class Api
{
	static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

	public static void Map(WebApplication app, State S)
	{
		var api = app.MapGroup("/api").AddEndpointFilter(Auth.Filter(S));
		Func<HttpContext, Acct> Me = Auth.Me;
		Ord? Mine(HttpContext c, long t) => S.Open.FirstOrDefault(x => x.Ticket == t && x.Login == Me(c).Login);
		IResult Done(string? err, object? ok) => err != null ? Err(400, err) : Ok(ok);

		// ----- sign-in / registration (public) -----
		app.MapPost("/api/auth/login", async (HttpContext c) =>
		{
			var b = await Body(c); var pw = Str(b, "password") ?? ""; Acct? a;
			if (Str(b, "email") is { } email)
			{
				if (S.UserByEmail(email.Trim()) is not { } u || u.Password != pw || u.Logins.Count == 0) return Err(401, "Wrong email or password");
				a = S.Accts[u.Logins[0]];
			}
			else if (Long(b, "login") is not { } login || !S.Accts.TryGetValue(login, out a) || a.Password != pw) return Err(401, "Invalid account number or password");
			if (a.TwoFa && Str(b, "totpCode", "code") is var code && (string.IsNullOrEmpty(code) || !Auth.Totp(a.Totp!, code)))
				return Err(401, string.IsNullOrEmpty(code) ? "Two-factor code required" : "Invalid two-factor code");
			return Ok(Auth.Session(S, a));
		});
		app.MapPost("/api/auth/refresh", async (HttpContext c) =>
		{
			var rt = Str(await Body(c), "refreshToken") ?? "";
			if (!S.RefreshIdx.Remove(rt, out var sid) || S.Sessions[sid] is not { Revoked: false } ses || ses.RefreshExp < DateTime.UtcNow) return Err(401, "Refresh token is invalid or expired");
			var next = Auth.Random(32); ses.RefreshExp = DateTime.UtcNow + S.RefreshLife; S.RefreshIdx[next] = sid; // rotate: the old one is spent
			return Ok(new { accessToken = Auth.Jwt(S, ses.Login, sid), refreshToken = next, expiresIn = (int)S.AccessLife.TotalSeconds });
		});
		app.MapPost("/api/auth/logout", async (HttpContext c) =>
		{
			if (Str(await Body(c), "refreshToken") is { } rt && S.RefreshIdx.Remove(rt, out var sid)) S.Sessions[sid].Revoked = true;
			return Results.NoContent();
		});
		IResult CodeSent(string email) => Ok(new { email, sent = true, expiresInSeconds = 600, message = "A 6-digit code was sent to " + email });
		app.MapPost("/api/auth/register", async (HttpContext c) =>
		{
			var b = await Body(c); var email = (Str(b, "email") ?? "").Trim(); var pw = Str(b, "password") ?? ""; var name = (Str(b, "name") ?? "").Trim();
			if (!Email.IsMatch(email)) return Err(400, "Enter a valid email address");
			if (pw.Length < 8) return Err(400, "The password needs at least 8 characters");
			if (S.UserByEmail(email) != null) return Err(409, "An account with this email already exists");
			S.PendingRegs[email] = new Pending(email, pw, name == "" ? email.Split('@')[0] : name, S.MailCode(email, "Verify your email"), DateTime.UtcNow.AddMinutes(10));
			return CodeSent(email);
		});
		app.MapPost("/api/auth/resend", async (HttpContext c) =>
		{
			var email = (Str(await Body(c), "email") ?? "").Trim();
			if (!S.PendingRegs.TryGetValue(email, out var p)) return Err(400, "Nothing is waiting for a code at this address");
			S.PendingRegs[email] = p with { Code = S.MailCode(email, "Verify your email"), Expires = DateTime.UtcNow.AddMinutes(10) };
			return CodeSent(email);
		});
		app.MapPost("/api/auth/verify", async (HttpContext c) =>
		{
			var b = await Body(c); var email = (Str(b, "email") ?? "").Trim();
			if (CheckCode(S.PendingRegs, email, Str(b, "code")) is { } err) return err;
			S.PendingRegs.Remove(email, out var p);
			var a = new Acct { Login = S.Accts.Keys.Max() + 1, Password = p!.Password, Email = p.Email, Name = p.Name, Group = "real\\standard", Server = S.ServerName };
			S.Accts[a.Login] = a; S.Users.Add(new User { Email = p.Email, Password = p.Password, Name = p.Name, Logins = { a.Login } });
			return Ok(Auth.Session(S, a));
		});
		app.MapPost("/api/auth/forgot", async (HttpContext c) =>
		{
			var email = (Str(await Body(c), "email") ?? "").Trim();
			if (S.UserByEmail(email) != null) S.ResetCodes[email] = new Pending(email, "", "", S.MailCode(email, "Reset your password"), DateTime.UtcNow.AddMinutes(15));
			return Ok(new { sent = true, message = "If the address is registered, a reset code was sent." });
		});
		app.MapPost("/api/auth/reset", async (HttpContext c) =>
		{
			var b = await Body(c); var email = (Str(b, "email") ?? "").Trim(); var pw = Str(b, "newPassword") ?? "";
			if (CheckCode(S.ResetCodes, email, Str(b, "code")) is { } err) return err;
			if (pw.Length < 8) return Err(400, "The password needs at least 8 characters");
			S.ResetCodes.Remove(email); S.UserByEmail(email)!.Password = pw;
			return Ok(new { ok = true, message = "Password updated" });
		});

		// ----- session / account -----
		api.MapPost("/auth/switch", async (HttpContext c) =>
			S.Accts.TryGetValue(Long(await Body(c), "login") ?? 0, out var a) && a.Email.Equals(Me(c).Email, StringComparison.OrdinalIgnoreCase)
				? Ok(Auth.Session(S, a)) : Err(403, "This account is not linked to your profile"));
		api.MapGet("/auth/accounts", (HttpContext c) => Ok(new
		{
			accounts = S.Accts.Values.Where(a => a.Email.Equals(Me(c).Email, StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Login).Select(S.AcctDto),
			current = Me(c).Login, email = Me(c).Email
		}));
		api.MapPost("/auth/2fa/setup", (HttpContext c) =>
		{
			var me = Me(c); var s = me.PendingTotp = Auth.NewBase32(); var issuer = Uri.EscapeDataString(S.BrokerName);
			return Ok(new { secret = s, provisioningUri = $"otpauth://totp/{issuer}:{me.Login}?secret={s}&issuer={issuer}&digits=6&period=30" });
		});
		api.MapPost("/auth/2fa/verify", async (HttpContext c) =>
		{
			var me = Me(c); var secret = me.PendingTotp ?? me.Totp;
			if (secret == null || !Auth.Totp(secret, Str(await Body(c), "code") ?? "")) return Err(400, "Wrong code");
			me.Totp = secret; me.PendingTotp = null; me.TwoFa = true;
			return Ok(new { enabled = true });
		});
		api.MapPost("/accounts/change-password", async (HttpContext c) =>
		{
			var me = Me(c); var b = await Body(c); var np = Str(b, "newPassword") ?? "";
			if (Str(b, "oldPassword") != me.Password) return Err(400, "The current password is wrong");
			if (np.Length < 8) return Err(400, "The new password needs at least 8 characters");
			me.Password = np; return Ok(new { ok = true });
		});
		api.MapPost("/accounts/reset-password", async (HttpContext c) =>
		{
			var me = Me(c);
			if (Str(await Body(c), "oldPassword") != me.Password) return Err(400, "The current password is wrong");
			me.Password = Auth.Random(8) + "#7";
			return Ok(new { password = me.Password });
		});
		api.MapGet("/settings/{key}", (HttpContext c, string key) => Me(c).Settings.TryGetValue(key, out var v) ? Ok(new { key, value = v }) : Err(404, "No such setting"));
		api.MapPut("/settings/{key}", async (HttpContext c, string key) => Ok(new { key, value = Me(c).Settings[key] = Str(await Body(c), "value") ?? "" }));

		// ----- orders (placing/closing normally goes over the trading hub) -----
		api.MapGet("/orders/open", (HttpContext c) => Ok(S.OpenOf(Me(c).Login)));
		api.MapGet("/orders/history", (HttpContext c) =>
		{
			DateTime? D(string k) => DateTimeOffset.TryParse(c.Request.Query[k].ToString().Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.UtcDateTime : null;
			DateTime from = D("from") ?? DateTime.UtcNow.AddDays(-30), to = D("to") ?? DateTime.UtcNow.AddMinutes(1);
			return Ok(S.Hist.Where(o => o.Login == Me(c).Login && o.CloseTime >= from && o.CloseTime <= to).OrderBy(o => o.CloseTime));
		});
		api.MapPost("/orders", async (HttpContext c) => { var b = await Body(c); return Done(S.PlaceFromJson(Me(c), b, out var o), o); }); // block body: an expression body would bind as a RequestDelegate
		api.MapPost("/orders/{ticket:int}/close", async (HttpContext c, int ticket) =>
			Mine(c, ticket) is { } o ? Done(S.Close(Me(c), o, Num(await Body(c), "lotsToClose", "lots")), new { ok = true }) : Err(404, "Order not found"));
		api.MapPut("/orders/{ticket:int}", async (HttpContext c, int ticket) =>
		{
			var b = await Body(c);
			return Mine(c, ticket) is not { } o ? Err(404, "Order not found")
				: Done(S.Modify(Me(c), o, Num(b, "price") ?? 0, Num(b, "stopLoss", "sl") ?? o.StopLoss, Num(b, "takeProfit", "tp") ?? o.TakeProfit), o);
		});
		api.MapPost("/orders/{ticket:int}/close-by", async (HttpContext c, int ticket) =>
			Mine(c, ticket) is { } a && Mine(c, Long(await Body(c), "oppositeTicket") ?? 0) is { } b ? Done(S.CloseBy(Me(c), a, b), new { ok = true }) : Err(404, "Order not found"));

		// ----- market data -----
		api.MapGet("/market/symbols", () => Ok(S.SymList.Select(s => new { name = s.Name, description = s.Description, category = s.Category, digits = s.Digits, contractSize = s.ContractSize, baseCurrency = s.Base, quoteCurrency = s.Quote, minLot = s.MinLot, maxLot = s.MaxLot, lotStep = s.LotStep })));
		api.MapGet("/market/symbols/{name}", (string name) => !S.Syms.TryGetValue(name, out var s) ? Err(404, "Unknown symbol") : Ok(new
		{
			name = s.Name, description = s.Description, baseCurrency = s.Base, quoteCurrency = s.Quote, marginCurrency = s.Base, category = s.Category, digits = s.Digits, point = s.Point, spread = s.Spread,
			contractSize = s.ContractSize, minLot = s.MinLot, maxLot = s.MaxLot, lotStep = s.LotStep, swapLong = s.SwapLong, swapShort = s.SwapShort, tickSize = s.Point, tickValue = s.ContractSize * s.Point,
			commissions = new[] { new { name = "Standard", description = "USD per lot per side", tiers = new[] { new { value = s.Commission, currency = "USD" } } } }
		}));
		api.MapGet("/market/quotes", () => Ok(S.SymList.Select(S.QuoteDto)));
		api.MapGet("/market/quotes/{symbol}", (string symbol) => S.Syms.TryGetValue(symbol, out var s) ? Ok(S.QuoteDto(s)) : Err(404, "Unknown symbol"));
		api.MapGet("/market/history/{symbol}/{tf}", (string symbol, string tf, int? limit) =>
		{
			if (!S.Syms.TryGetValue(symbol, out var s)) return Err(404, "Unknown symbol");
			var sec = State.TfSeconds(tf);
			return sec == 0 ? Err(400, "Unknown timeframe " + tf)
				: Ok(S.Bars(s, sec, Math.Clamp(limit ?? 300, 1, 5000)).Select(b => new { time = (long)b[0], open = b[1], high = b[2], low = b[3], close = b[4], volume = Math.Round(b[5]) }));
		});
		api.MapGet("/market/book/{symbol}", (string symbol) =>
		{
			if (!S.Syms.TryGetValue(symbol, out var s)) return Err(404, "Unknown symbol");
			// The book is generated, not collected from orders. It has five levels a side,
			// stepping away from bid and ask by Point × max(1, Spread/2), with volumes drawn from
			// a Random seeded by State.Hash of the name and bid. For example, Point 0.0001 and
			// Spread 4 put asks at Ask, Ask+0.0002, Ask+0.0004 and so on.
			var r = new Random(State.Hash(s.Name, s.Bid));
			object Side(double px, int dir) => Enumerable.Range(0, 5).Select(i => new { price = Math.Round(px + dir * i * s.Point * Math.Max(1, s.Spread / 2), s.Digits), volume = Math.Round(0.5 + r.NextDouble() * 5 * (i + 1), 2) }).ToList();
			return Ok(new { symbol = s.Name, bids = Side(s.Bid, -1), asks = Side(s.Ask, 1) });
		});
		object Change(Sym s) => new { symbol = s.Name, description = s.Description, daily = S.ChangePct(s, 1), weekly = S.ChangePct(s, 5), monthly = S.ChangePct(s, 21) };
		api.MapGet("/market/movers", (int? limit) => Ok(S.SymList.OrderByDescending(s => Math.Abs(S.ChangePct(s, 1))).Take(Math.Clamp(limit ?? 15, 1, 100)).Select(Change)));
		api.MapGet("/market/changes", (string? symbols) => Ok((symbols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(S.Syms.ContainsKey).Select(n => Change(S.Syms[n]))));
		api.MapGet("/market/watchlist", (HttpContext c) => Ok(S.Seed["watchlists"]?[Me(c).Group]?.AsArray() ?? new JsonArray(S.SymList.Select(s => (JsonNode)s.Name).ToArray())));
		api.MapGet("/market/sentiment", () => Ok(new
		{   // open client lots on top of a fixed per-symbol base
			source = S.BrokerName + " clients",
			items = S.SymList.Select(s => (s, l: 5 + State.Hash(s.Name, 1) % 20 + 10 * S.Open.Where(o => o.Symbol == s.Name && o.Type == "Buy").Sum(o => o.Lots), sh: 5 + State.Hash(s.Name, 0) % 20 + 10 * S.Open.Where(o => o.Symbol == s.Name && o.Type == "Sell").Sum(o => o.Lots)))
				.Select(x => new { symbol = x.s.Name, longPct = Math.Round(x.l / (x.l + x.sh) * 100, 1), shortPct = Math.Round(x.sh / (x.l + x.sh) * 100, 1) })
		}));

		// ----- calendar / news -----
		api.MapGet("/calendar/economic", (string? range, int? importance) =>
		{
			var d = DateTime.UtcNow.Date; var mon = d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
			var (from, to) = range switch
			{
				"yesterday" => (d.AddDays(-1), d), "tomorrow" => (d.AddDays(1), d.AddDays(2)), "this-week" => (mon, mon.AddDays(7)), "next-week" => (mon.AddDays(7), mon.AddDays(14)), _ => (d, d.AddDays(1))
			};
			return Ok(S.Events.Where(e => e.At >= from && e.At < to && e.Importance >= (importance ?? 0)).OrderBy(e => e.At).Select(e => new
			{
				time = e.At.ToString("HH:mm"), date = e.At.ToString("yyyy-MM-dd"), @event = e.Event, currency = e.Currency, importance = e.Importance,
				forecast = e.Forecast, previous = e.Previous, actual = e.At <= DateTime.UtcNow && e.Actual != "" ? e.Actual : "—"
			}));
		});
		// Seed holidays and expirations hold only a dayOffset, so each request dates them from
		// today: offset 3 on a Monday gives Thursday's date.
		JsonNode Dated(JsonNode n) { var x = n.DeepClone(); x["date"] = DateTime.UtcNow.Date.AddDays((int)n["dayOffset"]!).ToString("yyyy-MM-dd"); return x; }
		api.MapGet("/calendar/holidays", () => Ok(State.Arr(S.Seed["holidays"]).Select(Dated)));
		api.MapGet("/calendar/expirations", () => Ok(State.Arr(S.Seed["expirations"]).Select(Dated)));
		api.MapGet("/news", (int? take) => Ok(S.NewsItems.OrderByDescending(n => n.PublishedAt).Take(Math.Clamp(take ?? 30, 1, 200))));

		// ----- price alerts (fired from the quote feed) -----
		api.MapGet("/alerts", (HttpContext c) => Ok(S.Alerts.Where(a => a.Login == Me(c).Login)));
		api.MapPost("/alerts", async (HttpContext c) =>
		{   // {symbol, direction, price, note} or the quotes list's {symbol, type:"price", condition:{line:"cross_above", price}}
			var b = await Body(c); var cond = P(b, "condition") ?? default;
			if (!S.Syms.TryGetValue(Str(b, "symbol") ?? "", out var s)) return Err(400, "Unknown symbol");
			var price = Num(b, "price", "triggerPrice", "level") ?? Num(cond, "price");
			if (price is not > 0) return Err(400, "A positive price is required");
			var dir = (Str(b, "direction") ?? Str(cond, "line", "direction") ?? "").ToLowerInvariant();
			var al = new Alert
			{
				Id = S.NextId(), Login = Me(c).Login, Symbol = s.Name, Price = Math.Round(price.Value, s.Digits), Note = Str(b, "note"), CreatedAt = DateTime.UtcNow,
				Direction = dir.Contains("above") || dir == "up" ? "Above" : dir.Contains("below") || dir == "down" ? "Below" : price >= s.Bid ? "Above" : "Below"
			};
			S.Alerts.Add(al); return Ok(al, 201);
		});
		api.MapDelete("/alerts/{id:int}", (HttpContext c, int id) => S.Alerts.RemoveAll(a => a.Id == id && a.Login == Me(c).Login) > 0 ? Results.NoContent() : Err(404, "Alert not found"));

		// ----- chart drawings -----
		api.MapGet("/drawings", (HttpContext c, string? symbol, string? tf) => S.Drawings.TryGetValue($"{Me(c).Login}|{symbol}|{tf}", out var d) ? Ok(new { symbol, tf, drawingsJson = d }) : Err(404, "No drawings saved"));
		api.MapPut("/drawings", async (HttpContext c) =>
		{
			var b = await Body(c);
			if (Str(b, "symbol") is not { Length: > 0 } sym || Str(b, "tf") is not { Length: > 0 } tf) return Err(400, "symbol and tf are required");
			S.Drawings[$"{Me(c).Login}|{sym}|{tf}"] = Str(b, "drawingsJson") ?? "[]"; return Ok(new { ok = true });
		});

		// ----- funds: card deposits settle at once; other requests stay pending until /_standin/funds/{id}/approve -----
		api.MapGet("/funds", (HttpContext c) =>
		{
			var me = Me(c); var (eq, m) = S.Metrics(me);
			return Ok(new
			{
				currency = me.Currency, balance = R2(me.Balance), equity = eq, freeMargin = R2(eq - m), available = S.Withdrawable(me), pendingWithdrawals = S.PendingOut(me.Login),
				pendingDeposits = S.Funds.Where(f => f.Login == me.Login && f.Type == "deposit" && f.Status == "pending").Sum(f => f.Amount), transactions = S.Funds.Where(f => f.Login == me.Login).OrderByDescending(f => f.Id)
			});
		});
		api.MapPost("/funds/request", async (HttpContext c) =>
		{
			var me = Me(c); var b = await Body(c); var dest = Str(b, "destination", "iban", "address");
			var dep = (Str(b, "type", "kind") ?? "").StartsWith("dep", StringComparison.OrdinalIgnoreCase); var method = (Str(b, "method") ?? "bank").ToLowerInvariant(); var amount = R2(Num(b, "amount") ?? 0);
			if (amount <= 0) return Err(400, "Enter an amount above zero");
			if (method is not ("bank" or "crypto" or "card") || !dep && method == "card") return Err(400, "Unsupported method " + method);
			if (!dep && amount > S.Withdrawable(me)) return Err(400, $"You can withdraw at most {S.Withdrawable(me):0.00} {me.Currency}");
			if (!dep && string.IsNullOrWhiteSpace(dest)) return Err(400, method == "bank" ? "Enter the IBAN" : "Enter the wallet address");
			var f = new FundsTx { Id = S.NextId(), Login = me.Login, Type = dep ? "deposit" : "withdrawal", Method = method, Amount = amount, Currency = me.Currency, Destination = dest?.Trim(), Network = Str(b, "network"), BankName = Str(b, "bankName"), Beneficiary = Str(b, "beneficiary"), Swift = Str(b, "swift"), Reference = Str(b, "reference") ?? (dep ? "DP-" : "WD-") + S.NextId(), CreatedAt = DateTime.UtcNow };
			S.Funds.Add(f);
			if (dep && method == "card") S.SettleFunds(f, true);
			return Ok(f);
		});
		api.MapGet("/funds/prefill", (HttpContext c) =>
		{
			var me = Me(c); FundsTx? Last(string m) => S.Funds.LastOrDefault(f => f.Login == me.Login && f.Type == "withdrawal" && f.Method == m);
			var bank = Last("bank"); var crypto = Last("crypto");
			return Ok(new { beneficiary = bank?.Beneficiary ?? me.Name, bankName = bank?.BankName, iban = bank?.Destination, swift = bank?.Swift, cryptoAddress = crypto?.Destination, network = crypto?.Network, depositBank = S.Seed["depositBank"], depositReference = "DP-" + me.Login });
		});

		// ----- support tickets -----
		api.MapGet("/tickets", (HttpContext c, int? offset, int? limit, string? status) =>
		{
			var all = S.Tickets.Where(t => t.Login == Me(c).Login && (string.IsNullOrEmpty(status) || t.Status == status)).OrderByDescending(t => t.UpdatedAt).ToList();
			int off = Math.Max(0, offset ?? 0), lim = Math.Clamp(limit ?? 50, 1, 200);
			return Ok(new { total = all.Count, offset = off, limit = lim, hasMore = off + lim < all.Count, items = all.Skip(off).Take(lim).Select(S.TicketDto) });
		});
		api.MapGet("/tickets/stats", (HttpContext c) =>
		{
			var mine = S.Tickets.Where(t => t.Login == Me(c).Login).ToList();
			var waits = mine.SelectMany(t => t.Messages.Where(m => m.FromAgent).Take(1).Select(r => (r.CreatedAt - t.CreatedAt).TotalMilliseconds)).ToList();
			return Ok(new { ticketsCount = mine.Count, ticketsWithReplyCount = waits.Count, averageResponseTimeMs = waits.Count > 0 ? (long?)waits.Average() : null });
		});
		api.MapGet("/tickets/{id}", (HttpContext c, string id) => S.Tickets.FirstOrDefault(t => t.Id == id && t.Login == Me(c).Login) is { } t ? Ok(S.TicketDto(t)) : Err(404, "Ticket not found"));
		api.MapPost("/tickets", async (HttpContext c) =>
		{
			var b = await Body(c); var me = Me(c); var subject = (Str(b, "subject") ?? "").Trim(); var body = (Str(b, "body") ?? "").Trim();
			if (subject.Length < 3 || body.Length < 5) return Err(400, subject.Length < 3 ? "Enter a subject" : "Describe the problem");
			var t = new Ticket { Id = S.NextId().ToString(), Login = me.Login, Subject = subject, Body = body, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
			if (Str(b, "category") is { Length: > 0 } cat) t.Category = cat;
			if (Str(b, "priority") is { Length: > 0 } pr) t.Priority = pr;
			t.Messages.Add(new TMsg { Id = S.NextId(), Body = body, Author = me.Name, CreatedAt = t.CreatedAt });
			S.Tickets.Add(t); return Ok(S.TicketDto(t), 201);
		});
		api.MapPost("/tickets/{id}/reply", async (HttpContext c, string id) =>
		{
			var body = (Str(await Body(c), "body") ?? "").Trim();
			if (S.Tickets.FirstOrDefault(t => t.Id == id && t.Login == Me(c).Login) is not { } t) return Err(404, "Ticket not found");
			if (body.Length == 0) return Err(400, "Write a reply");
			t.UpdatedAt = DateTime.UtcNow; t.Status = "open";
			t.Messages.Add(new TMsg { Id = S.NextId(), Body = body, Author = Me(c).Name, CreatedAt = t.UpdatedAt });
			return Ok(S.TicketDto(t));
		});

		// ----- public: health, branding, licence -----
		app.MapGet("/api/health", () => Ok(new { status = "ok", server = S.ServerName, time = DateTime.UtcNow, capabilities = new { copyTrading = true, social = true, directMessages = true, closeBy = true, partialClose = true } }));
		app.MapGet("/api/branding/current", () => Ok(new { brokerName = S.BrokerName, serverName = S.ServerName, logoUrl = (string?)null, logoLightUrl = (string?)null, faviconUrl = (string?)null, primaryColor = "#3F5F90" }));
		// Project rule: a stand-in for a licence server always refuses.
		app.MapGet("/api/hub/license", () => Ok(new { mode = "licensed", state = "expired", features = Array.Empty<string>(), broker_id = "dorlazo-standin", valid_until = (string?)null }));

		// ----- registration CRM (SaphyteService's paths; point its API base at this server) -----
		app.MapGet("/countries/all", () => Ok(S.Seed["countries"]));
		app.MapGet("/graph", (string? q) =>
		{
			string text = ""; try { text = Encoding.UTF8.GetString(Convert.FromBase64String(q ?? "")); } catch { }
			var slug = Regex.Match(text, "shared_form\\s*\\(\\s*slug\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
			// Only the slug is taken from the decoded query, and every slug gets the same built-in
			// form from CrmForm, with "form-" + slug as its id and an empty config.
			return slug == "" ? Ok(new { errors = new[] { new { message = "Expected a base64 shared_form(slug) query" } } }, 400) : Ok(new { data = new { shared_form = new { config = "{}", form = CrmForm(slug) } } });
		});
		app.MapPost("/form/submit", async (HttpContext c) =>
		{
			if (!c.Request.HasFormContentType) return Ok(new { error = "Expected a form post" }, 415);
			var f = await c.Request.ReadFormAsync(); string F(string k) => f[k].ToString().Trim();
			var err = F("slug") == "" || F("form") != "form-" + F("slug") ? "Unknown form"
				: new[] { "first_name", "last_name", "phone", "country" }.FirstOrDefault(k => F(k) == "") is { } miss ? "Missing field " + miss
				: !Email.IsMatch(F("email")) ? "Enter a valid email address" : !AccountTypes.Contains(F("account_type")) ? "Choose an account type"
				: F("terms") != "true" || F("risk") != "true" ? "Please accept the required consents" : null;
			if (err != null) return Ok(new { error = err }, 422);
			var id = "lead-" + S.NextId(); S.CrmLeads.Add(new { id, fields = f.ToDictionary(x => x.Key, x => x.Value.ToString()) });
			return Ok(new { status = "ok", id });
		});

		// ----- stand-in controls (not used by the app; for tests and manual runs) -----
		app.MapGet("/_standin/outbox", (string? email) => Ok(S.Outbox.Where(m => email == null || m.Email.Equals(email, StringComparison.OrdinalIgnoreCase))));
		app.MapPost("/_standin/price/{symbol}", async (HttpContext c, string symbol) =>
		{
			var bid = Num(await Body(c), "bid");
			if (!S.Syms.ContainsKey(symbol) || bid is not > 0) return Err(400, "Give a known symbol and {\"bid\":number}");
			S.SetPrice(symbol, bid.Value); return Ok(S.QuoteDto(S.Syms[symbol]));
		});
		app.MapPost("/_standin/copy/settle", () => { S.SettleFees(); return Ok(S.FeeStmts); });
		app.MapPost("/_standin/funds/{id:int}/{verb}", (int id, string verb) =>
			S.Funds.FirstOrDefault(f => f.Id == id) is { } f ? Done(S.SettleFunds(f, verb == "approve"), f) : Err(404, "No such request"));
		app.MapPost("/_standin/tickets/{id}/agent-reply", async (HttpContext c, string id) =>
		{
			if (S.Tickets.FirstOrDefault(t => t.Id == id) is not { } t) return Err(404, "Ticket not found");
			var b = await Body(c); t.UpdatedAt = DateTime.UtcNow; t.Status = Str(b, "status") ?? "pending";
			t.Messages.Add(new TMsg { Id = S.NextId(), Body = Str(b, "body") ?? "We are looking into it.", Author = "Support", FromAgent = true, CreatedAt = t.UpdatedAt });
			return Ok(S.TicketDto(t));
		});
	}

	static IResult? CheckCode(Dictionary<string, Pending> map, string email, string? code)
	{
		if (!map.TryGetValue(email, out var p) || p.Expires < DateTime.UtcNow) return Err(400, "No valid code for this address; ask for a new one");
		if (p.Attempts >= 5) return Err(429, "Too many attempts; ask for a new code");
		if ((code ?? "").Trim() != p.Code) { p.Attempts++; return Err(400, "Wrong code"); }
		return null;
	}

	static readonly string[] AccountTypes = { "Standard", "Pro", "Islamic" };
	static object Field(string name, string type, string input, object? options = null, string config = "") => new { name, description = "", type, options, config, input_name = input };
	static object CrmForm(string slug) => new
	{
		_id = "form-" + slug, name = "Open a live account",
		steps = new[]
		{
			new { _id = "step-1", name = "Your details", fields = new[] { Field("First name", "text", "first_name"), Field("Last name", "text", "last_name"), Field("Email", "email", "email"),
				Field("Phone", "phone", "phone"), Field("Country", "country", "country"), Field("Account type", "options", "account_type", AccountTypes) } },
			new { _id = "step-2", name = "Agreements", fields = new[] { Field("I accept the <a href=\"#terms\">Terms &amp; Conditions</a>", "single_option", "terms"),
				Field("<p>I understand that CFDs carry a high risk of losing money</p>", "single_option", "risk"),
				Field("Keep me informed", "subscriptions_lists", "subscriptions", null, "{\"checkboxes\":[{\"uid\":\"sub-news\",\"display_text\":\"Market news\"},{\"uid\":\"sub-offers\",\"display_text\":\"Offers\"}]}") } }
		}
	};
}
