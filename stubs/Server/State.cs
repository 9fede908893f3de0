// Stand-in for the broker backend the app talks to; not the real server.
// In-memory state: accounts, symbols with a deterministic random-walk quote feed, and the trading engine.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace DorlaZo.StandIn.Server;

using static J;

sealed class Acct
{
	public long Login; public string Password = "", Email = "", Name = "", Group = "demo\\standard", Server = "", Currency = "USD";
	public int Leverage = 100; public double Balance, Credit;
	public bool TwoFa; public string? Totp, PendingTotp; public string DmPolicy = "everyone";
	public Dictionary<string, string> Settings = new();
}
sealed class User { public string Email = "", Password = "", Name = ""; public List<long> Logins = new(); }
sealed class Session { public long Login; public DateTime RefreshExp; public bool Revoked; }
sealed class Sym
{
	public string Name = "", Description = "", Category = "Forex", Base = "USD", Quote = "USD";
	public int Digits = 5; public double ContractSize = 100000, Price, Spread = 10, DailyVol = 0.005, Commission, SwapLong, SwapShort, MinLot = 0.01, MaxLot = 50, LotStep = 0.01;
	public double Mid, Bid, Ask, Open, High, Low; public DateTime Time, Day; public Random Rng = null!;
	public double Point => Math.Pow(10, -Digits);
}
sealed class Ord
{
	public int Ticket; public long Login; public string Symbol = "", Type = ""; public double Lots, OpenPrice, ClosePrice, StopLoss, TakeProfit, Profit, Swap, Commission;
	public DateTime? OpenTime, CloseTime; public string? Comment; public int Digits; public long? CopyMaster; public int? CopyOf;
	public bool IsPending => Type.Contains(' '); public bool IsPosition => Type is "Buy" or "Sell"; public bool IsBuy => Type.StartsWith("Buy");
	public Ord Clone() => (Ord)MemberwiseClone();
}
sealed class Alert { public int Id; public long Login; public string Symbol = "", Direction = "Above"; public double Price; public string? Note; public DateTime CreatedAt; public bool Triggered; public DateTime? TriggeredAt; public double? FiredAt; }
sealed class Conn { public long Login; public bool QuoteHub; public readonly HashSet<string> Subs = new(StringComparer.OrdinalIgnoreCase); public readonly Channel<string> Out = Channel.CreateUnbounded<string>(); }
sealed record Mail(string Email, string Subject, string Code, DateTime Time);

sealed partial class State
{
	public readonly SemaphoreSlim Gate = new(1, 1);
	public readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
	public TimeSpan AccessLife = BackendStandIn.DefaultAccessTokenLifetime, RefreshLife = TimeSpan.FromDays(30), TickInterval = BackendStandIn.DefaultTickInterval;
	public CancellationToken Stopping;
	public string ServerName = "DorlaZo-Demo", BrokerName = "DorlaZo Markets";
	public readonly JsonObject Seed;
	public readonly List<User> Users = new();
	public readonly Dictionary<long, Acct> Accts = new();
	public readonly Dictionary<string, Session> Sessions = new();
	public readonly Dictionary<string, string> RefreshIdx = new();
	public readonly List<Sym> SymList = new();
	public readonly Dictionary<string, Sym> Syms = new(StringComparer.OrdinalIgnoreCase);
	public readonly List<Ord> Open = new(), Hist = new();
	public readonly List<Alert> Alerts = new();
	public readonly Dictionary<int, Conn> Conns = new();
	public readonly List<Mail> Outbox = new();
	int _ticket = 70001, _id = 1000, _conn;
	public int NextId() => ++_id;
	public int AddConn(Conn c) { Conns[++_conn] = c; return _conn; }
	CancellationTokenSource? _tick; DateTime _swapDay;

	public State(string json)
	{
		Seed = JsonNode.Parse(json)!.AsObject();
		ServerName = (string?)Seed["server"] ?? ServerName; BrokerName = (string?)Seed["broker"] ?? BrokerName;
		var now = DateTime.UtcNow;
		foreach (var s in Seed["symbols"]!.Deserialize<List<Sym>>(BackendStandIn.Json)!)
		{
			s.Rng = new Random(Hash(s.Name)); s.Mid = s.Price; s.Day = now.Date;
			Quote(s, s.Price, now); s.Open = s.High = s.Low = s.Bid;
			SymList.Add(s); Syms[s.Name] = s;
		}
		foreach (var u in Arr(Seed["users"]))
		{
			var user = u.Deserialize<User>(BackendStandIn.Json)!;
			foreach (var a in u["accounts"].Deserialize<List<Acct>>(BackendStandIn.Json)!) { a.Email = user.Email; a.Server = ServerName; a.Name = user.Name; user.Logins.Add(a.Login); Accts[a.Login] = a; }
			Users.Add(user);
		}
		foreach (var h in Arr(Seed["history"])) // closed deals; profit follows from the prices
		{
			var o = h.Deserialize<Ord>(BackendStandIn.Json)!; var sy = Syms[o.Symbol]; o.Ticket = _ticket++; o.Digits = sy.Digits;
			o.OpenTime = now.AddDays(-(double)h["daysAgo"]!); o.CloseTime = o.OpenTime.Value.AddHours((double)h["hours"]!);
			o.Profit = R2(PnL(Accts[o.Login], sy, o.IsBuy, o.OpenPrice, o.ClosePrice, o.Lots)); o.Commission = R2(-sy.Commission * o.Lots); Hist.Add(o);
		}
		foreach (var a in Accts.Values) // initial deposit, so that the history adds up to the seeded balance
			Hist.Add(new Ord { Ticket = _ticket++, Login = a.Login, Type = "Balance", Profit = R2(a.Balance - Hist.Where(o => o.Login == a.Login).Sum(o => o.Profit + o.Commission)), OpenTime = now.AddDays(-60), CloseTime = now.AddDays(-60), Comment = "Initial deposit" });
		foreach (var p in Arr(Seed["positions"])) // open at the live price plus an offset
		{
			var o = p.Deserialize<Ord>(BackendStandIn.Json)!; var sy = Syms[o.Symbol]; o.Ticket = _ticket++; o.Digits = sy.Digits; o.OpenTime = now.AddHours(-(double)p["hoursAgo"]!);
			o.OpenPrice = Math.Round((o.IsBuy ? sy.Ask : sy.Bid) + (double)p["offset"]!, sy.Digits);
			if (o.IsPosition) o.Commission = R2(-sy.Commission * o.Lots);
			Open.Add(o); Reprice(o);
		}
		foreach (var x in Arr(Seed["alerts"]))
		{
			var al = x.Deserialize<Alert>(BackendStandIn.Json)!; var sy = Syms[al.Symbol];
			al.Id = NextId(); al.CreatedAt = now.AddHours(-2); al.Price = Math.Round(sy.Bid * (1 + (double)x["pct"]! / 100), sy.Digits); Alerts.Add(al);
		}
		LoadMore(now);
	}

	static int Hash(string s) { unchecked { int h = (int)2166136261; foreach (var c in s) h = (h ^ c) * 16777619; return h & 0x7fffffff; } }
	public static int Hash(params object[] parts) => Hash(string.Join("|", parts));

	// ---------- money ----------
	public double ToUsd(double amt, string ccy)
	{
		if (ccy == "USD" || amt == 0) return amt;
		if (Syms.TryGetValue(ccy + "USD", out var s)) return amt * s.Mid;
		if (Syms.TryGetValue("USD" + ccy, out s)) return amt / s.Mid;
		return amt;
	}
	public double ToAcct(Acct a, double usd) => a.Currency == "USD" ? usd : usd / ToUsd(1, a.Currency);
	public double PnL(Acct a, Sym s, bool buy, double open, double close, double lots) => ToAcct(a, ToUsd((close - open) * (buy ? 1 : -1) * lots * s.ContractSize, s.Quote));
	public double MarginOf(Acct a, Sym s, double lots, double price) => ToAcct(a, ToUsd(lots * s.ContractSize * price, s.Quote)) / Math.Max(1, a.Leverage);

	public void Reprice(Ord o)
	{
		if (!o.IsPosition) { var q = Syms[o.Symbol]; o.ClosePrice = o.IsBuy ? q.Ask : q.Bid; return; }
		var s = Syms[o.Symbol]; o.ClosePrice = o.IsBuy ? s.Bid : s.Ask;
		o.Profit = R2(PnL(Accts[o.Login], s, o.IsBuy, o.OpenPrice, o.ClosePrice, o.Lots));
	}

	public (double Equity, double Margin) Metrics(Acct a)
	{
		double eq = a.Balance + a.Credit, m = 0;
		foreach (var o in Open) if (o.Login == a.Login && o.IsPosition) { eq += o.Profit + o.Swap + o.Commission; m += MarginOf(a, Syms[o.Symbol], o.Lots, o.OpenPrice); }
		return (R2(eq), R2(m));
	}

	public object AcctDto(Acct a)
	{
		var (eq, m) = Metrics(a);
		return new { login = a.Login, name = a.Name, group = a.Group, server = a.Server, leverage = a.Leverage, balance = R2(a.Balance), credit = a.Credit, equity = eq, margin = m, freeMargin = R2(eq - m), marginLevel = m > 0 ? R2(eq / m * 100) : 0, currency = a.Currency, email = a.Email, twoFactorEnabled = a.TwoFa };
	}
	public object QuoteDto(Sym s) => new { symbol = s.Name, description = s.Description, category = s.Category, swapLong = s.SwapLong, swapShort = s.SwapShort, bid = s.Bid, ask = s.Ask, digits = s.Digits, spread = (int)Math.Round((s.Ask - s.Bid) / s.Point), time = s.Time, timeMs = Ms(s.Time), high = s.High, low = s.Low, open = s.Open, change = Math.Round(s.Bid - s.Open, s.Digits), changePct = Math.Round((s.Bid - s.Open) / s.Open * 100, 3) };
	public List<Ord> OpenOf(long login) => Open.Where(o => o.Login == login).OrderBy(o => o.Ticket).ToList();

	// ---------- pushes to the hubs ----------
	static string Frame(string target, object? arg) => JsonSerializer.Serialize(new { target, args = new[] { arg } }, BackendStandIn.Json);
	public void Push(long login, string target, object? arg)
	{
		string? f = null;
		foreach (var c in Conns.Values) if (c.Login == login && !c.QuoteHub) c.Out.Writer.TryWrite(f ??= Frame(target, arg));
	}
	public static void Send(Conn c, string target, object? arg) => c.Out.Writer.TryWrite(Frame(target, arg));
	public void PushAccount(Acct a) => Push(a.Login, "AccountUpdate", AcctDto(a));
	void PushOrder(Ord o, string action) => Push(o.Login, "OrderUpdate", new { action, order = o });

	// ---------- trading ----------
	static readonly string[] Kinds = { "Buy", "Sell", "Buy Limit", "Sell Limit", "Buy Stop", "Sell Stop" };

	/// <summary>Order type from a lenient request: MT code 0-5 in cmd/type, or words in type/orderType/kind/side/direction, or isBuy/isSell.</summary>
	public static string? OrderType(JsonElement r)
	{
		if (Num(r, "cmd", "type") is { } n && n is >= 0 and <= 5) return Kinds[(int)n];
		var all = string.Concat(new[] { "type", "orderType", "kind", "side", "direction" }.Select(k => Str(r, k))).ToLowerInvariant()
			+ (Bool(r, "isSell") is { } s ? s ? "sell" : "buy" : Bool(r, "isBuy") is { } b ? b ? "buy" : "sell" : "");
		bool buy = all.Contains("buy") || all.Contains("long"), sell = all.Contains("sell") || all.Contains("short");
		var d = buy == sell ? null : buy ? "Buy" : "Sell";
		return d == null ? null : all.Contains("limit") ? d + " Limit" : all.Contains("stop") ? d + " Stop" : d;
	}

	public string? PlaceFromJson(Acct a, JsonElement r, out Ord? o)
	{
		o = null;
		if (OrderType(r) is not { } type) return "Order type (Buy/Sell/Buy Limit/Sell Limit/Buy Stop/Sell Stop) is missing";
		var lots = Num(r, "lots", "volume", "quantity");
		return lots is not > 0 ? "Volume is missing" : Place(a, Str(r, "symbol") ?? "", type, lots.Value,
			Num(r, "price", "openPrice") ?? 0, Num(r, "stopLoss", "sl") ?? 0, Num(r, "takeProfit", "tp") ?? 0, Str(r, "comment"), out o);
	}

	string? CheckLots(Sym s, double lots)
	{
		if (lots < s.MinLot - 1e-9 || lots > s.MaxLot + 1e-9) return $"Volume must be between {s.MinLot} and {s.MaxLot} lots";
		var k = lots / s.LotStep; return Math.Abs(k - Math.Round(k)) > 1e-6 ? $"Volume must be a multiple of {s.LotStep}" : null;
	}
	static string? CheckStops(bool buy, double px, double sl, double tp) =>
		(buy ? sl > 0 && sl >= px || tp > 0 && tp <= px : sl > 0 && sl <= px || tp > 0 && tp >= px) ? "Invalid stops" : null;
	static string? CheckPending(string type, Sym s, double price) =>
		type switch { "Buy Limit" => price < s.Ask, "Sell Limit" => price > s.Bid, "Buy Stop" => price > s.Ask, _ => price < s.Bid } ? null : $"Wrong {type} price for the current quote";

	public string? Place(Acct a, string symbol, string type, double lots, double price, double sl, double tp, string? comment, out Ord? o, long? copyMaster = null, int? copyOf = null)
	{
		o = null;
		if (!Syms.TryGetValue(symbol, out var s)) return $"Unknown symbol '{symbol}'";
		if (Array.IndexOf(Kinds, type) < 0) return $"Unknown order type '{type}'";
		if (CheckLots(s, lots) is { } le) return le;
		lots = Math.Round(lots, 2);
		bool buy = type.StartsWith("Buy"), pending = type.Contains(' ');
		if (pending && price <= 0) return "A pending order needs a price";
		if (pending && CheckPending(type, s, price) is { } pe) return pe;
		double entry = pending ? Math.Round(price, s.Digits) : buy ? s.Ask : s.Bid;
		if (CheckStops(buy, entry, sl, tp) is { } se) return se;
		if (!pending)
		{
			var (eq, m) = Metrics(a);
			if (eq - m - MarginOf(a, s, lots, entry) - s.Commission * lots < 0) return "Not enough money";
		}
		o = new Ord { Ticket = _ticket++, Login = a.Login, Symbol = s.Name, Type = type, Lots = lots, OpenPrice = entry, StopLoss = Math.Round(sl, s.Digits), TakeProfit = Math.Round(tp, s.Digits), OpenTime = DateTime.UtcNow, Comment = comment, Digits = s.Digits, CopyMaster = copyMaster, CopyOf = copyOf };
		if (!pending) o.Commission = R2(-ToAcct(a, s.Commission * lots));
		Reprice(o); Open.Add(o);
		PushOrder(o, "opened"); PushAccount(a);
		if (!pending && copyMaster == null) CopyOnOpen(a, o);
		return null;
	}

	public string? Close(Acct a, Ord o, double? lots, string? reason = null, double? at = null)
	{
		if (!Open.Contains(o) || o.Login != a.Login) return "Order not found";
		if (o.IsPending) return DeletePending(a, o);
		var s = Syms[o.Symbol];
		var vol = lots is > 0 ? Math.Round(lots.Value, 2) : o.Lots;
		if (vol > o.Lots + 1e-9) return "Volume exceeds the position";
		bool partial = vol < o.Lots - 1e-9;
		if (partial && (CheckLots(s, vol) ?? CheckLots(s, Math.Round(o.Lots - vol, 2))) is { } le) return le;
		double px = at ?? (o.IsBuy ? s.Bid : s.Ask), orig = o.Lots;
		var c = partial ? o.Clone() : o;
		if (partial) { c.Ticket = _ticket++; c.Lots = vol; c.Commission = R2(o.Commission * vol / orig); o.Commission = R2(o.Commission - c.Commission); c.Swap = R2(o.Swap * vol / orig); o.Swap = R2(o.Swap - c.Swap); o.Lots = Math.Round(o.Lots - vol, 2); }
		c.ClosePrice = px; c.CloseTime = DateTime.UtcNow; c.Profit = R2(PnL(a, s, c.IsBuy, c.OpenPrice, px, vol));
		if (reason != null) c.Comment = ((c.Comment ?? "") + " " + reason).Trim();
		a.Balance = R2(a.Balance + c.Profit + c.Commission + c.Swap);
		if (!partial) Open.Remove(o); else Reprice(o);
		Hist.Add(c);
		PushOrder(c, "closed");
		if (partial) PushOrder(o, "updated");
		PushAccount(a);
		if (o.CopyMaster == null) CopyOnClose(a, o, vol, orig);
		else FeeOnLegClose(c);
		return null;
	}

	public string? DeletePending(Acct a, Ord o)
	{
		if (!Open.Contains(o) || o.Login != a.Login) return "Order not found";
		if (!o.IsPending) return "Not a pending order";
		Open.Remove(o); o.CloseTime = DateTime.UtcNow;
		PushOrder(o, "deleted"); PushAccount(a);
		return null;
	}

	public string? Modify(Acct a, Ord o, double price, double sl, double tp)
	{
		if (!Open.Contains(o) || o.Login != a.Login) return "Order not found";
		var s = Syms[o.Symbol];
		if (o.IsPending && price > 0)
		{
			if (CheckPending(o.Type, s, price) is { } pe) return pe;
			o.OpenPrice = Math.Round(price, s.Digits);
		}
		if (CheckStops(o.IsBuy, o.IsPending ? o.OpenPrice : o.IsBuy ? s.Bid : s.Ask, sl, tp) is { } se) return se;
		o.StopLoss = Math.Round(Math.Max(0, sl), s.Digits); o.TakeProfit = Math.Round(Math.Max(0, tp), s.Digits);
		PushOrder(o, "modified");
		if (o.CopyMaster == null && o.IsPosition) CopyOnModify(a, o);
		return null;
	}

	public string? CloseBy(Acct a, Ord o, Ord opp)
	{
		if (!Open.Contains(o) || !Open.Contains(opp) || o.Login != a.Login || opp.Login != a.Login) return "Order not found";
		if (!o.IsPosition || !opp.IsPosition || o.Symbol != opp.Symbol || o.IsBuy == opp.IsBuy) return "Close by needs two opposite positions on the same symbol";
		var vol = Math.Min(o.Lots, opp.Lots); var px = opp.OpenPrice;
		return Close(a, o, vol, $"[by #{opp.Ticket}]", px) ?? Close(a, opp, vol, $"[by #{o.Ticket}]", px);
	}

	// ---------- quote feed ----------
	void Quote(Sym s, double mid, DateTime now)
	{
		s.Mid = mid;
		s.Bid = Math.Round(mid - s.Spread * s.Point / 2, s.Digits); s.Ask = Math.Round(s.Bid + s.Spread * s.Point, s.Digits);
		if (now.Date != s.Day) { s.Day = now.Date; s.Open = s.High = s.Low = s.Bid; }
		s.High = Math.Max(s.High, s.Bid); s.Low = s.Low == 0 ? s.Bid : Math.Min(s.Low, s.Bid); s.Time = now;
	}
	static double Gauss(Random r) => Math.Sqrt(-2 * Math.Log(1 - r.NextDouble())) * Math.Cos(2 * Math.PI * r.NextDouble());

	public void Tick()
	{
		var now = DateTime.UtcNow; var sig = Math.Sqrt(Math.Max(0.05, TickInterval.TotalSeconds) / 86400);
		if (_swapDay != now.Date) // daily rollover: swap per lot per day, in account currency
		{
			if (_swapDay != default) foreach (var o in Open.Where(o => o.IsPosition)) { var s = Syms[o.Symbol]; o.Swap = R2(o.Swap + ToAcct(Accts[o.Login], o.Lots * (o.IsBuy ? s.SwapLong : s.SwapShort))); }
			_swapDay = now.Date;
		}
		foreach (var s in SymList)
		{
			var mid = s.Mid * Math.Exp(s.DailyVol * sig * Gauss(s.Rng));
			Quote(s, mid + (s.Price - mid) * 0.0005, now);
		}
		AfterPrices(SymList);
	}

	public void SetPrice(string symbol, double bid) { var s = Syms[symbol]; Quote(s, bid + s.Spread * s.Point / 2, DateTime.UtcNow); AfterPrices(new[] { s }); }

	void AfterPrices(IReadOnlyCollection<Sym> changed)
	{
		var names = changed.Select(x => x.Name).ToHashSet();
		foreach (var o in Open.Where(o => names.Contains(o.Symbol)).ToList())
		{
			if (!Open.Contains(o)) continue;
			var s = Syms[o.Symbol]; var a = Accts[o.Login];
			if (o.IsPending)
			{
				bool hit = o.Type switch { "Buy Limit" => s.Ask <= o.OpenPrice, "Buy Stop" => s.Ask >= o.OpenPrice, "Sell Limit" => s.Bid >= o.OpenPrice, _ => s.Bid <= o.OpenPrice };
				if (!hit) { Reprice(o); continue; }
				var (eq, m) = Metrics(a);
				if (eq - m - MarginOf(a, s, o.Lots, o.OpenPrice) < 0) { o.Comment = ((o.Comment ?? "") + " [no money]").Trim(); DeletePending(a, o); continue; }
				o.Type = o.IsBuy ? "Buy" : "Sell"; o.OpenPrice = o.IsBuy ? s.Ask : s.Bid; o.OpenTime = DateTime.UtcNow; o.Commission = R2(-ToAcct(a, s.Commission * o.Lots));
				Reprice(o); PushOrder(o, "opened"); PushAccount(a);
				if (o.CopyMaster == null) CopyOnOpen(a, o);
				continue;
			}
			Reprice(o);
			double px = o.IsBuy ? s.Bid : s.Ask;
			if (o.StopLoss > 0 && (o.IsBuy ? px <= o.StopLoss : px >= o.StopLoss)) Close(a, o, null, "[sl]");
			else if (o.TakeProfit > 0 && (o.IsBuy ? px >= o.TakeProfit : px <= o.TakeProfit)) Close(a, o, null, "[tp]");
			else PushOrder(o, "updated"); // the position's live P/L
		}
		foreach (var al in Alerts.Where(x => !x.Triggered && names.Contains(x.Symbol)).ToList())
		{
			var bid = Syms[al.Symbol].Bid;
			if (al.Direction == "Above" ? bid < al.Price : bid > al.Price) continue;
			al.Triggered = true; al.TriggeredAt = DateTime.UtcNow; al.FiredAt = bid;
			Push(al.Login, "PriceAlert", new { id = al.Id, symbol = al.Symbol, direction = al.Direction, triggerPrice = al.Price, price = bid, note = al.Note, time = al.TriggeredAt });
		}
		foreach (var a in Open.Where(o => o.IsPosition).Select(o => Accts[o.Login]).Distinct().ToList())
		{
			for (var (eq, m) = Metrics(a); m > 0 && eq / m * 100 < 50; (eq, m) = Metrics(a)) // stop-out at 50 % margin level
				Close(a, Open.Where(o => o.Login == a.Login && o.IsPosition).MinBy(o => o.Profit)!, null, "[so]");
			PushAccount(a);
		}
		CheckHalts();
		foreach (var c in Conns.Values)
			foreach (var s in changed)
				if (c.Subs.Contains(s.Name)) Send(c, "Quote", QuoteDto(s));
	}

	public void StartTicker()
	{
		var ct = (_tick = new CancellationTokenSource()).Token;
		_ = Task.Run(async () =>
		{
			using var t = new PeriodicTimer(TickInterval);
			while (await t.WaitForNextTickAsync(ct).AsTask().ContinueWith(x => !x.IsCanceled && x.Result))
			{
				await Gate.WaitAsync();
				try { Tick(); } catch (Exception e) { Console.Error.WriteLine("stand-in tick: " + e.Message); } finally { Gate.Release(); }
			}
		});
	}
	public void StopTicker() => _tick?.Cancel();

	// ---------- bars (deterministic: walked back from the live price with a per-symbol/timeframe/bar seed) ----------
	public static int TfSeconds(string tf) => tf.ToUpperInvariant() switch
	{ "M1" => 60, "M5" => 300, "M15" => 900, "M30" => 1800, "H1" => 3600, "H4" => 14400, "D1" => 86400, "W1" => 604800, "MN1" or "MN" => 2592000, _ => 0 };
	public List<double[]> Bars(Sym s, int sec, int n)
	{
		var nowS = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); long cur = nowS / sec * sec;
		var rng = new Random(Hash(s.Name, sec, cur));
		double sig = s.DailyVol * Math.Sqrt(sec / 86400.0), close = s.Bid;
		var bars = new List<double[]>(n);
		for (int i = 0; i < n; i++)
		{
			var open = i == 0 ? s.Open > 0 && sec >= 86400 ? s.Open : close / Math.Exp(sig * Gauss(rng)) : close / Math.Exp(sig * Gauss(rng));
			double hi = Math.Max(open, close) * (1 + Math.Abs(Gauss(rng)) * sig * 0.4), lo = Math.Min(open, close) * (1 - Math.Abs(Gauss(rng)) * sig * 0.4);
			if (i == 0 && sec >= 86400) { hi = Math.Max(hi, s.High); lo = Math.Min(lo, s.Low > 0 ? s.Low : lo); }
			bars.Add(new[] { cur - (long)i * sec, Math.Round(open, s.Digits), Math.Round(hi, s.Digits), Math.Round(lo, s.Digits), Math.Round(close, s.Digits), 100 + rng.Next(900) * Math.Sqrt(sec / 60.0) });
			close = open;
		}
		bars.Reverse();
		return bars;
	}
	public double ChangePct(Sym s, int days) { var b = Bars(s, 86400, days + 1); return Math.Round((s.Bid - b[0][4]) / b[0][4] * 100, 3); }
}
